using System.Drawing;
using System.Drawing.Drawing2D;
using QuaroVio.Core.Cover;
using QuaroVio.Core.Models;
using QuaroVio.Core.Printing;

namespace QuaroVio.Core.Pdf;

/// <summary>
/// Desenha uma face da folha, a mesma na impressão e na prévia: as páginas nas posições do
/// <see cref="SheetPlan"/> (giro, escala, espaço e borda entre as páginas de uma folha com várias),
/// a marca d'água, a folha de separação e as folhas de texto. A folha em branco fica em branco; a
/// folha já impressa só aparece na prévia, porque a máquina não imprime nada nela.
/// </summary>
public sealed class SheetComposer
{
    private readonly CoverPageBuilder? _capa;

    public SheetComposer(CoverPageBuilder? capa) => _capa = capa;

    /// <summary>
    /// Desenha a face em <paramref name="area"/> (em centésimos de polegada, já sem a margem da
    /// impressora). <paramref name="previa"/> desenha para a tela; <paramref name="direto"/> tenta
    /// o desenho direto no HDC da impressora antes do bitmap. Devolve a escala das páginas em % do
    /// tamanho natural, ou null quando a face não tem páginas ou elas saem em escalas diferentes.
    /// </summary>
    public int? Draw(Graphics g, RectangleF area, SheetPlan plan, IPdfDocument doc, DocumentItem item,
                     PrintProfile profile, bool previa, bool direto)
    {
        var titulo = string.Join(" · ", new[] { item.OrderNumber, item.CustomerName }.Where(s => !string.IsNullOrWhiteSpace(s)));
        switch (plan.Kind)
        {
            case SheetKind.Blank:
                return null;
            case SheetKind.Cover when _capa is not null:
                _capa.DrawSeparator(g, area, titulo, [item.FileName]);
                return null;
            case SheetKind.Cover or SheetKind.TextBlock:
                Texto(g, area, titulo, item.FileName);
                return null;
            case SheetKind.Inserida when !previa:
                return null;
        }

        var escala = Paginas(g, area, plan, doc, profile, previa, direto);
        if (plan.Kind != SheetKind.Inserida && !string.IsNullOrWhiteSpace(profile.WatermarkText))
            MarcaDagua(g, area, profile.WatermarkText);
        return escala;
    }

    private static int? Paginas(Graphics g, RectangleF area, SheetPlan plan, IPdfDocument doc, PrintProfile profile, bool previa, bool direto)
    {
        int cols = Math.Max(1, plan.Columns), rows = Math.Max(1, plan.Rows);
        bool varias = cols * rows > 1;
        // O espaço entre as páginas vem em mm; a área está em centésimos de polegada.
        float gap = varias ? (float)(profile.NUpGapMm / 25.4 * 100) : 0f;
        float cw = (area.Width - gap * (cols - 1)) / cols, ch = (area.Height - gap * (rows - 1)) / rows;
        bool cinza = profile.ColorMode == ColorMode.Grayscale;
        var fatores = new List<double>();

        for (int i = 0; i < plan.Slots.Count && i < cols * rows; i++)
        {
            var slot = plan.Slots[i];
            if (slot.PageIndex < 0 || slot.PageIndex >= doc.PageCount) continue;
            var celula = new RectangleF(area.Left + i % cols * (cw + gap), area.Top + i / cols * (ch + gap), cw, ch);
            var pagina = doc.Pages[slot.PageIndex];
            int quartos = (profile.RotateDegrees / 90 + slot.RotateQuarters) & 3;
            double pw = pagina.WidthPt, ph = pagina.HeightPt;
            if (quartos % 2 == 1) (pw, ph) = (ph, pw);
            // Rotação automática: página deitada em célula em pé (ou o contrário) gira um quarto.
            if (pw > ph * 1.02 && cw < ch || ph > pw * 1.02 && cw > ch)
            {
                quartos = (quartos + 1) & 3;
                (pw, ph) = (ph, pw);
            }

            // Pontos viram centésimos de polegada pelo fator da escala.
            double fator = EscalaDoDesenho.Fator(profile.ScaleMode, profile.ZoomPercent, pw, ph, cw, ch);
            fatores.Add(fator);
            float w = (float)(pw * fator), h = (float)(ph * fator);
            var destino = new RectangleF(celula.Left + (cw - w) / 2, celula.Top + (ch - h) / 2, w, h);

            var antes = g.Save();
            g.SetClip(celula, CombineMode.Intersect);
            if (!(direto && Direto(g, doc, slot.PageIndex, destino, quartos, cinza)))
            {
                using var bmp = doc.RenderPage(slot.PageIndex, Px(w, profile.RenderDpi), Px(h, profile.RenderDpi), quartos, cinza, !previa);
                g.DrawImage(bmp, destino);
            }
            g.Restore(antes);

            if (varias && profile.NUpDrawBorder)
            {
                using var borda = new Pen(Color.Black, 1f);
                g.DrawRectangle(borda, destino.X, destino.Y, destino.Width, destino.Height);
            }
        }
        return EscalaDoDesenho.PorcentagemDaFolha(fatores);
    }

    private static int Px(float centesimos, int dpi) => Math.Max(1, (int)Math.Round(centesimos / 100f * dpi));

    /// <summary>A página desenhada pelo motor direto no HDC, na posição de dispositivo do destino.</summary>
    private static bool Direto(Graphics g, IPdfDocument doc, int pagina, RectangleF destino, int quartos, bool cinza)
    {
        var cantos = new[] { destino.Location, new PointF(destino.Right, destino.Bottom) };
        g.TransformPoints(CoordinateSpace.Device, CoordinateSpace.World, cantos);
        var hdc = g.GetHdc();
        try
        {
            return doc.DesenharDireto(hdc, pagina, (int)cantos[0].X, (int)cantos[0].Y,
                (int)(cantos[1].X - cantos[0].X), (int)(cantos[1].Y - cantos[0].Y), quartos, cinza);
        }
        finally { g.ReleaseHdc(hdc); }
    }

    /// <summary>Folha de texto simples: o título em cima e as linhas abaixo, no centro da área.</summary>
    private static void Texto(Graphics g, RectangleF area, string titulo, params string[] linhas)
    {
        using var fonte = new Font(FontFamily.GenericSansSerif, Math.Max(6f, area.Width * 0.04f), FontStyle.Bold, GraphicsUnit.World);
        using var formato = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        var texto = string.Join("\n", new[] { titulo }.Concat(linhas).Where(l => !string.IsNullOrWhiteSpace(l)));
        g.DrawString(texto, fonte, Brushes.Black, area, formato);
    }

    /// <summary>A marca d'água na diagonal da área, em cinza translúcido, encolhida para caber.</summary>
    private static void MarcaDagua(Graphics g, RectangleF area, string texto)
    {
        var antes = g.Save();
        using var fonte = new Font(FontFamily.GenericSansSerif, Math.Min(area.Width, area.Height) * 0.12f, FontStyle.Bold, GraphicsUnit.World);
        using var tinta = new SolidBrush(Color.FromArgb(70, 128, 128, 128));
        var tamanho = g.MeasureString(texto, fonte);
        float diagonal = (float)Math.Sqrt(area.Width * area.Width + area.Height * area.Height);
        g.TranslateTransform(area.Left + area.Width / 2, area.Top + area.Height / 2);
        g.RotateTransform(-(float)(Math.Atan2(area.Height, area.Width) * 180 / Math.PI));
        float encolhe = Math.Min(1f, diagonal * 0.8f / Math.Max(1f, tamanho.Width));
        g.ScaleTransform(encolhe, encolhe);
        g.DrawString(texto, fonte, tinta, -tamanho.Width / 2, -tamanho.Height / 2);
        g.Restore(antes);
    }
}
