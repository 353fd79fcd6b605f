using System.Drawing;
using System.Globalization;
using QuaroVio.Core.Idiomas;
using ZXing;
using ZXing.OneD;

namespace QuaroVio.Core.Cover;

/// <summary>As cores, o nome e o logotipo da gráfica no cabeçalho da ordem de produção e das folhas de separação.</summary>
public sealed class CoverBranding
{
    public string CompanyName { get; set; } = "";
    public Color Primary { get; set; } = Color.FromArgb(255, 107, 0);
    public Color Accent { get; set; } = Color.FromArgb(71, 85, 105);
    public string? LogoPath { get; set; }
}

/// <summary>Desenha as folhas de separação e a ordem de produção.</summary>
public sealed class CoverPageBuilder
{
    public bool OcultarData { get; set; }
    public bool OcultarHora { get; set; }
    public bool ExibirCodigoDeBarras { get; set; }
    public CoverBranding Branding { get; set; } = new();

    /// <summary>
    /// Folha de separação: a faixa com a cor da gráfica, o título em letra grande e as linhas
    /// abaixo (nome, arquivo, texto do operador).
    /// </summary>
    public void DrawSeparator(Graphics g, RectangleF area, string titulo, IEnumerable<string> linhas)
    {
        using var faixa = new SolidBrush(Branding.Primary);
        g.FillRectangle(faixa, area.Left, area.Top, area.Width, area.Height * 0.04f);

        float y = area.Top + area.Height * 0.08f;
        using var grande = new Font(FontFamily.GenericSansSerif, Math.Max(8f, area.Width * 0.045f), FontStyle.Bold, GraphicsUnit.World);
        using var normal = new Font(FontFamily.GenericSansSerif, Math.Max(6f, area.Width * 0.025f), FontStyle.Regular, GraphicsUnit.World);
        using var tinta = new SolidBrush(Color.Black);
        var limite = new SizeF(area.Width, area.Height);
        if (!string.IsNullOrWhiteSpace(titulo))
        {
            g.DrawString(titulo, grande, tinta, new RectangleF(area.Left, y, area.Width, area.Height - (y - area.Top)));
            y += g.MeasureString(titulo, grande, limite).Height + area.Height * 0.02f;
        }
        foreach (var linha in linhas.Where(l => !string.IsNullOrWhiteSpace(l)))
        {
            if (y >= area.Bottom) break;
            g.DrawString(linha, normal, tinta, new RectangleF(area.Left, y, area.Width, area.Bottom - y));
            y += g.MeasureString(linha, normal, limite).Height;
        }
    }

    /// <summary>
    /// A ordem de produção numa página: a faixa e o nome da gráfica, o número do pedido em letra
    /// grande, cliente, data e operador, a configuração comum, os arquivos com as suas diferenças,
    /// os materiais, os acabamentos, as observações e, se pedido, o código de barras do número.
    /// </summary>
    public void DrawReceipt(Graphics g, RectangleF area, ReceiptData data)
    {
        using var faixa = new SolidBrush(Branding.Primary);
        g.FillRectangle(faixa, area.Left, area.Top, area.Width, area.Height * 0.02f);

        var margem = area.Width * 0.05f;
        var x = area.Left + margem;
        var largura = area.Width - 2 * margem;
        float y = area.Top + area.Height * 0.04f;
        // O Code 128 só leva ASCII: um título de pasta com acento no lugar do número fica sem código.
        var comCodigo = ExibirCodigoDeBarras && !string.IsNullOrWhiteSpace(data.OrderNumber) && data.OrderNumber.All(char.IsAscii);
        // Com o código, as linhas param acima da faixa dele, no pé da folha.
        var fundo = comCodigo ? area.Bottom - margem - area.Height * 0.06f : area.Bottom;
        using var grande = new Font(FontFamily.GenericSansSerif, Math.Max(8f, area.Width * 0.05f), FontStyle.Bold, GraphicsUnit.World);
        using var titulo = new Font(FontFamily.GenericSansSerif, Math.Max(7f, area.Width * 0.028f), FontStyle.Bold, GraphicsUnit.World);
        using var normal = new Font(FontFamily.GenericSansSerif, Math.Max(6f, area.Width * 0.02f), FontStyle.Regular, GraphicsUnit.World);
        using var pequena = new Font(FontFamily.GenericSansSerif, Math.Max(5f, area.Width * 0.016f), FontStyle.Regular, GraphicsUnit.World);
        using var tinta = new SolidBrush(Color.Black);
        using var fraca = new SolidBrush(Branding.Accent);
        using var destaque = new SolidBrush(Branding.Primary);

        void Linha(string texto, Font fonte, Brush pincel, float recuo = 0)
        {
            if (string.IsNullOrWhiteSpace(texto) || y >= fundo) return;
            var caixa = new RectangleF(x + recuo, y, largura - recuo, fundo - y);
            g.DrawString(texto, fonte, pincel, caixa);
            y += g.MeasureString(texto, fonte, new SizeF(caixa.Width, caixa.Height)).Height;
        }

        void Secao(string nome)
        {
            y += normal.Size * 0.6f;
            Linha(Idioma.T(nome).ToUpper(CultureInfo.CurrentCulture), titulo, destaque);
        }

        if (!string.IsNullOrWhiteSpace(Branding.LogoPath) && File.Exists(Branding.LogoPath))
        {
            using var logo = Image.FromFile(Branding.LogoPath);
            var alto = area.Height * 0.06f;
            var largo = alto * logo.Width / Math.Max(1, logo.Height);
            g.DrawImage(logo, area.Right - margem - largo, y, largo, alto);
        }

        Linha(Branding.CompanyName, normal, fraca);
        var cabecalho = Idioma.T(data.Previsto ? "ORDEM DE PRODUÇÃO (PREVISTA)" : "ORDEM DE PRODUÇÃO");
        Linha(string.IsNullOrWhiteSpace(data.Label) ? cabecalho : $"{cabecalho}  ·  {data.Label}", titulo, tinta);
        if (!string.IsNullOrWhiteSpace(data.OrderNumber))
            Linha(Idioma.F("Pedido {0}", data.OrderNumber), grande, tinta);
        Linha(data.CustomerName ?? "", titulo, tinta);

        var quando = new List<string>();
        if (!OcultarData) quando.Add(data.When.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture));
        if (!OcultarHora) quando.Add(data.When.ToString("HH:mm", CultureInfo.CurrentCulture));
        if (!string.IsNullOrWhiteSpace(data.UserName)) quando.Add(data.UserName);
        if (data.Machines > 1) quando.Add(Idioma.F("{0} máquinas", data.Machines));
        Linha(string.Join("  ·  ", quando), normal, fraca);

        if (data.Config.Count > 0)
        {
            Secao("Configuração");
            foreach (var campo in data.Config)
                Linha($"{Idioma.T(campo.Label)}: {Idioma.T(campo.Value)}", normal, campo.Quiet ? fraca : tinta);
        }

        Secao(data.Lines.Count == 1 ? "Arquivo" : "Arquivos");
        foreach (var l in data.Lines)
        {
            var folhas = l.Sheets == 1 ? Idioma.T("1 folha") : Idioma.F("{0} folhas", l.Sheets);
            var copias = l.Copies == 1 ? Idioma.T("1 cópia") : Idioma.F("{0} cópias", l.Copies);
            Linha($"{l.FileName}  —  {folhas}  ·  {copias}", normal, l.Ok ? tinta : destaque);
            Linha(l.Ok ? Idioma.T(l.Differences) : $"{Idioma.T("não saiu")}: {l.Error}  {Idioma.T(l.Differences)}", pequena, fraca, margem * 0.5f);
        }

        if (data.Materials.Count > 0)
        {
            Secao("Materiais");
            foreach (var m in data.Materials)
                Linha($"{m.Name}: {m.Quantity} {m.Unit}" + (string.IsNullOrWhiteSpace(m.Detail) ? "" : $"  ({m.Detail})"), normal, tinta);
        }

        if (data.Finishing.Count > 0)
        {
            Secao("Acabamento");
            Linha(string.Join("  ·  ", data.Finishing), normal, tinta);
        }

        if (!string.IsNullOrWhiteSpace(data.Notes))
        {
            Secao("Observações");
            Linha(data.Notes, normal, tinta);
        }

        if (comCodigo)
        {
            // Code 128 do número do pedido, no pé da folha: cada módulo escuro vira uma barra.
            var barras = new Code128Writer().encode(data.OrderNumber!.Trim(), BarcodeFormat.CODE_128, 0, 1);
            var alto = area.Height * 0.06f;
            var modulo = Math.Min(largura / barras.Width, area.Width * 0.004f);
            var topo = area.Bottom - margem - alto;
            for (var i = 0; i < barras.Width; i++)
                if (barras[i, 0])
                    g.FillRectangle(tinta, x + i * modulo, topo, modulo, alto);
        }
    }
}
