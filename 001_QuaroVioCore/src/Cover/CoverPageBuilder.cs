using System.Drawing;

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
        var largura = new SizeF(area.Width, area.Height);
        if (!string.IsNullOrWhiteSpace(titulo))
        {
            g.DrawString(titulo, grande, tinta, new RectangleF(area.Left, y, area.Width, area.Height - (y - area.Top)));
            y += g.MeasureString(titulo, grande, largura).Height + area.Height * 0.02f;
        }
        foreach (var linha in linhas.Where(l => !string.IsNullOrWhiteSpace(l)))
        {
            if (y >= area.Bottom) break;
            g.DrawString(linha, normal, tinta, new RectangleF(area.Left, y, area.Width, area.Bottom - y));
            y += g.MeasureString(linha, normal, largura).Height;
        }
    }
}
