using System.IO;
using System.Text;
using QuaroVio.Core.Printing;
using QuaroVio.Core.Models;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using QuaroVio.Core.Cover;

namespace QuaroVio.Core.Pdf;

/// <summary>
/// Pré-visualização folha-a-folha: a mesma composição do <see cref="PrintEngine"/> renderizada da 1.ª à última folha do que
/// será impresso, com a face da folha duplex dobrada no canto em vista enviesada e a espiral desenhada na borda que vira
/// — para comunicar ao atendente exatamente como o papel sairá.
/// </summary>
public sealed class SheetPreviewService
{
    // Mesma margem de segurança que o PrintEngine usa (≈ margem rígida da impressora) — partilhada aqui para
    // o preview caber exactamente onde a impressão cabe.
    private const float HardwareMargin = 16f;
    private const double A4WidthHundredths = 827d;
    private const double A4HeightHundredths = 1169d;
    private readonly IPdfRenderer _renderer;
    private readonly SheetComposer _composer;

    // Anel da espiral, proporcional ao lado menor da folha.
    private const float RingRatio = 0.045f;

    // Cache LRU pela chave: reabrir um pedido e rever as mesmas folhas não as volta a renderizar.
    private readonly Dictionary<string, SheetPreview> _cache = new();
    private readonly LinkedList<string> _order = new();
    private readonly object _gate = new();

    public int MaxCacheEntries { get; init; } = 40;
    public int PreviewDpi { get; init; } = 120;

    public SheetPreviewService(IPdfRenderer renderer, CoverPageBuilder? coverBuilder = null)
    {
        _renderer = renderer;
        _composer = new SheetComposer(coverBuilder);
    }

    /// <summary>Planeia as folhas pelo mesmo caminho da impressão. <paramref name="duplex"/> indica se o duplex está ativo.</summary>
    private static List<SheetPlan>? PlanSheets(DocumentItem item, out bool duplex)
    {
        duplex = false;
        if (item.PageCount == 0) return null;
        var profile = item.Settings;
        duplex = PrintEngine.IsDuplexActive(profile);
        return SheetPlanner.PlanProfile(profile, item.PageCount, duplex);
    }

    /// <summary>Total de faces (para o contador e a navegação da janela).</summary>
    public int CountSides(DocumentItem item) => PlanSheets(item, out _)?.Count ?? 0;

    public SheetPreview? Render(DocumentItem item, int sideIndex, int maxEdgePixels = 760, CancellationToken ct = default)
    {
        if (item.PageCount == 0) return null;
        // The key is built from the requested index before clamping, so a clamped request caches
        // under its own key.
        var key = BuildKey(item, sideIndex, maxEdgePixels);
        lock (_gate)
        {
            // A hit moves the key to the end of the recency list, so eviction always removes the
            // least recently used entry.
            if (_cache.TryGetValue(key, out var hit)) { Touch(key); return hit; }
        }
        if (ct.IsCancellationRequested) return null;

        try
        {
            var plans = PlanSheets(item, out var duplex);
            if (plans is null || plans.Count == 0) return null;
            // Out-of-range requests are clamped to the first or last side instead of failing, so
            // the returned preview's index may differ from the one asked for.
            sideIndex = Math.Clamp(sideIndex, 0, plans.Count - 1);
            var profile = item.Settings;
            var plan = plans[sideIndex];

            // DPI menor para a pré-visualização (reduz tempo/RAM).
            var previewProfile = profile.Clone();
            previewProfile.RenderDpi = PreviewDpi;

            using var doc = _renderer.Open(item.FilePath, item.Password);
            if (ct.IsCancellationRequested) return null;

            // Orientação decidida como no motor (única fonte da verdade).
            bool landscape = SheetPlanner.Orientacoes(plans, profile, doc.Pages, duplex)[sideIndex];
            var front = RenderSide(doc, item, previewProfile, plan, landscape, maxEdgePixels, out var escala);
            try
            {
                if (ct.IsCancellationRequested) return null;
                // In duplex two sides share one sheet, so an odd side count rounds up: 5 sides
                // give 3 sheets, the last back being empty.
                int totalSheets = duplex ? (plans.Count + 1) / 2 : plans.Count;
                // Sides 0 and 1 are sheet 1, sides 2 and 3 are sheet 2, and so on; odd indices are
                // backs.
                int currentSheet = duplex ? sideIndex / 2 + 1 : sideIndex + 1;
                bool isBack = duplex && sideIndex % 2 == 1;
                var lado = profile.Imposition == ImpositionMode.SaddleStitchBooklet ? profile.BookletDuplex : profile.Duplex;
                // Long-edge flip binds on the long side of the rendered face: in portrait that is
                // the left edge, in landscape the top. Any other duplex value gives the opposite
                // edge.
                bool bindTop = landscape ? lado == System.Drawing.Printing.Duplex.Vertical : lado != System.Drawing.Printing.Duplex.Vertical;
                // With top binding the back face comes out upside down relative to the front, so
                // it is turned 180° to show it the way the paper will be held.
                if (duplex && isBack && bindTop) front.RotateFlip(RotateFlipType.Rotate180FlipNone);

                var png = Frame(front, duplex, bindTop);
                var sheetTitle = duplex
                    ? $"Folha {currentSheet} de {totalSheets} ({(isBack ? "verso" : "frente")})"
                    : $"Folha {currentSheet} de {totalSheets}";
                var preview = new SheetPreview(png, sideIndex, plans.Count, currentSheet, totalSheets, isBack, duplex, landscape,
                    plan.Kind, sheetTitle, BuildCaption(plan, duplex, profile), escala);
                lock (_gate)
                {
                    // LRU por nº de entradas
                    _cache[key] = preview;
                    // Two threads can both miss and render the same key; the second write replaces
                    // the value and moves the key to the end, so it is listed once.
                    _order.Remove(key);
                    _order.AddLast(key);
                    while (_order.Count > MaxCacheEntries)
                    {
                        // Eviction removes from the front of the list, which holds the oldest or
                        // least recently touched keys.
                        if (_order.First is { } first) { _cache.Remove(first.Value); _order.RemoveFirst(); }
                    }
                }
                return preview;
            }
            finally
            {
                // The bitmap is disposed here because Frame has already copied it into PNG bytes,
                // which are what the cache keeps.
                front.Dispose();
            }
        }
        catch
        {
            // qualquer falha de raster/planeio degrada para "sem miniatura"
            return null;
        }
    }

    /// <summary>
    /// Renderiza uma face com <see cref="SheetComposer.Draw"/> sobre o mesmo campo útil que a impressão.
    /// Devolve a escala aplicada para a legenda poder avisar.
    /// </summary>
    private Bitmap RenderSide(IPdfDocument doc, DocumentItem item, PrintProfile previewProfile, SheetPlan plan, bool landscape, int maxEdgePixels, out int? escalaAplicada)
    {
        var (sheetW, sheetH) = SheetSizeHundredths(previewProfile, landscape);
        // Integer divided by double gives a fractional factor: for A4 portrait at 760 px, 760 /
        // 1169 ≈ 0.65, so the bitmap is about 538 × 760.
        double factor = maxEdgePixels / Math.Max(sheetW, sheetH);
        int w = Math.Max(1, (int)Math.Round(sheetW * factor));
        int h = Math.Max(1, (int)Math.Round(sheetH * factor));
        escalaAplicada = null;

        var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        try
        {
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                // After this transform the drawing units are hundredths of an inch, which keeps
                // HardwareMargin in the same units as the printer path.
                g.ScaleTransform((float)(w / sheetW), (float)(h / sheetH));
                // mesma margem rígida do PrintEngine: o preview nunca mostra conteúdo que a impressão não imprime
                var tileArea = new RectangleF(HardwareMargin, HardwareMargin, (float)sheetW - 2 * HardwareMargin, (float)sheetH - 2 * HardwareMargin);
                escalaAplicada = _composer.Draw(g, tileArea, plan, doc, item, previewProfile, true, false);
            }
        }
        catch { bmp.Dispose(); throw; }   // sem a face desenhada, o bitmap não sai daqui
        return bmp;
    }

    /// <summary>Frente em plano ou, em duplex, folha com o canto dobrado e a espiral marcada.</summary>
    private static byte[] Frame(Bitmap front, bool duplex, bool bindTop)
    {
        // The spiral needs room outside the sheet, so the padding grows with the ring. A 538 × 760
        // face gives ring ≈ 24.2 and pad = ceil(36.3) = 37, while plain sheets keep the minimum of
        // 22.
        float ring = duplex ? Math.Min(front.Width, front.Height) * RingRatio : 0f;
        int pad = (int)Math.Ceiling(Math.Max(22f, ring * 1.25f + 6f));
        int w = front.Width + pad * 2, h = front.Height + pad * 2;
        using var canvas = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(canvas))
        {
            g.Clear(Color.Transparent);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;

            var sheet = new Rectangle(pad, pad, front.Width, front.Height);
            DrawSoftShadow(g, w, h, 9, sg =>
            {
                using var sh = new SolidBrush(Color.FromArgb(150, 26, 34, 44));
                sg.FillRectangle(sh, sheet.X, sheet.Y + 4, sheet.Width, sheet.Height);
            });

            if (duplex)
            {
                DrawCurledSheet(g, w, h, sheet, front);
                DrawSpiralBinding(g, sheet, bindTop);
            }
            else DrawFlatSheet(g, sheet, front);
        }
        using var buf = new MemoryStream();
        canvas.Save(buf, ImageFormat.Png);
        return buf.ToArray();
    }

    private static void DrawFlatSheet(Graphics g, Rectangle sheet, Bitmap front)
    {
        g.DrawImage(front, sheet);
        using var border = new Pen(Color.FromArgb(176, 182, 190), 1f);
        g.DrawRectangle(border, sheet.X, sheet.Y, sheet.Width - 1, sheet.Height - 1);
    }

    /// <summary>
    /// A face vista em perspectiva, com o canto inferior direito dobrado para trás revelando o verso do papel.
    /// </summary>
    private static void DrawCurledSheet(Graphics g, int canvasW, int canvasH, Rectangle sheet, Bitmap front)
    {
        // The fold is kept between 18 and 90 px so tiny thumbnails still show a curl and large
        // ones do not lose too much of the face.
        float fold = Math.Clamp(Math.Min(sheet.Width, sheet.Height) * 0.19f, 18f, 90f);
        float right = sheet.Right, bottom = sheet.Bottom;
        // O dobrador (flap) é o canto dobrado sobre a face: dois vértices nas bordas e a ponta dobrada para dentro.
        var fold0 = new PointF(right - fold, bottom);       // vértice do dobrador sobre o rodapé
        var fold1 = new PointF(right, bottom - fold);       // vértice do dobrador sobre a coluna direita
        var fold2 = new PointF(right - fold + fold * 0.06f, bottom - fold + fold * 0.06f); // ponta interior do dobrador
        float curve = fold * 0.42f * 0.35f;
        var fold0Ctrl = new PointF((fold0.X + fold2.X) / 2f - curve, (fold0.Y + fold2.Y) / 2f + curve);
        var fold1Ctrl = new PointF((fold1.X + fold2.X) / 2f + curve, (fold1.Y + fold2.Y) / 2f - curve);

        using var flap = new GraphicsPath();
        AddQuadratic(flap, fold0, fold0Ctrl, fold2);
        AddQuadratic(flap, fold2, fold1Ctrl, fold1);
        flap.CloseFigure();

        using var sheetPath = new GraphicsPath();
        // The sheet polygon skips the corner between fold1 and fold0, so the page content is
        // clipped where the flap covers it.
        sheetPath.AddPolygon(new[] { new PointF(sheet.Left, sheet.Top), new PointF(sheet.Right, sheet.Top), fold1, fold0, new PointF(sheet.Left, sheet.Bottom) });
        // The texture origin starts at the canvas origin, so it is shifted to the sheet's corner
        // to line up with the face.
        using (var tex = new TextureBrush(front)) { tex.TranslateTransform(sheet.X, sheet.Y); g.FillPath(tex, sheetPath); }
        using (var edge = new Pen(Color.FromArgb(176, 182, 190), 1f)) g.DrawPath(edge, sheetPath);

        DrawSoftShadow(g, canvasW, canvasH, 6, sg =>
        {
            using var sh = new SolidBrush(Color.FromArgb(120, 22, 30, 40));
            var st = sg.Save();
            sg.TranslateTransform(-fold * 0.05f, -fold * 0.05f);
            sg.FillPath(sh, flap);
            sg.Restore(st);
        });

        using (var backFace = new LinearGradientBrush(new PointF((fold0.X + fold1.X) / 2f, (fold0.Y + fold1.Y) / 2f), fold2,
            Color.FromArgb(252, 252, 253), Color.FromArgb(186, 194, 205)))
            g.FillPath(backFace, flap);
        using (var crease = new Pen(Color.FromArgb(146, 154, 164), 1.1f)) g.DrawLine(crease, fold0, fold1);
        using (var flapEdge = new Pen(Color.FromArgb(176, 184, 194), 1f)) g.DrawPath(flapEdge, flap);
    }

    /// <summary>
    /// Espiral: anéis com contorno cinza-escuro, anel interno mais claro e um brilho em arco,
    /// com o corte do anel preenchido sobre a borda.
    /// <paramref name="bindTop"/> põe a espiral na borda superior; caso contrário, na borda esquerda.
    /// </summary>
    private static void DrawSpiralBinding(Graphics g, Rectangle sheet, bool bindTop)
    {
        float ring = Math.Min(sheet.Width, sheet.Height) * RingRatio;
        // Below 4 px the rings would be unreadable smudges, so none are drawn.
        if (ring < 4f) return;
        // anéis distribuídos por toda a borda, passo de cerca de 2,45× o anel
        float pitch = ring * 2.45f;
        float along = bindTop ? sheet.Width : sheet.Height;
        // At least three rings are always drawn. Ring centres run from 1.5 rings in to 1.5 rings
        // before the far edge, so the first and last never hang off the corners.
        int count = Math.Max(3, (int)Math.Round((along - ring * 3f) / pitch) + 1);
        float space = along - ring * 3f;
        float step = count > 1 ? space / (count - 1) : 0f;

        using var outer = new Pen(Color.FromArgb(108, 116, 126), Math.Max(1.4f, ring * 0.14f));
        using var inner = new Pen(Color.FromArgb(156, 164, 174), Math.Max(1f, ring * 0.07f));
        using var glint = new Pen(Color.FromArgb(226, 230, 235), Math.Max(1f, ring * 0.06f));
        using var filling = new SolidBrush(Color.FromArgb(168, 175, 184));
        for (int i = 0; i < count; i++)
        {
            float along0 = ring * 1.5f + i * step;
            float x = bindTop ? sheet.Left + along0 : sheet.Left;
            float y = bindTop ? sheet.Top : sheet.Top + along0;
            RectangleF ringRect, gap;
            if (bindTop)
            {
                ringRect = new RectangleF(x - ring * 0.62f, y - ring * 1.05f, ring * 1.24f, ring * 2.1f);
                gap = new RectangleF(x - ring * 0.17f, y + ring * 0.35f, ring * 0.34f, ring * 0.6f);
            }
            else
            {
                ringRect = new RectangleF(x - ring * 1.05f, y - ring * 0.62f, ring * 2.1f, ring * 1.24f);
                gap = new RectangleF(x + ring * 0.35f, y - ring * 0.17f, ring * 0.6f, ring * 0.34f);
            }
            g.FillEllipse(filling, gap); // o corte do anel no papel
            g.DrawEllipse(outer, ringRect);
            g.DrawEllipse(inner, RectangleF.Inflate(ringRect, -ring * 0.09f, -ring * 0.09f));
            g.DrawArc(glint, ringRect, bindTop ? 185f : 95f, 80f);
        }
    }

    private static void AddQuadratic(GraphicsPath path, PointF p0, PointF ctrl, PointF p2)
    {
        // A quadratic Bézier converted to the cubic GDI+ needs: each cubic control point lies two
        // thirds of the way from its end point to the quadratic control.
        const float T = 2f / 3f;
        var c1 = new PointF(p0.X + T * (ctrl.X - p0.X), p0.Y + T * (ctrl.Y - p0.Y));
        var c2 = new PointF(p2.X + T * (ctrl.X - p2.X), p2.Y + T * (ctrl.Y - p2.Y));
        path.AddBezier(p0, c1, c2, p2);
    }

    /// <summary>Sombra suave: forma desenhada num buffer pequeno e ampliada com filtro, sem depender de blur nativo do GDI+.</summary>
    private static void DrawSoftShadow(Graphics g, int canvasW, int canvasH, int blurDivisor, Action<Graphics> drawShape)
    {
        // Drawing at 1/divisor size and scaling back up blurs the shape by about the divisor in
        // pixels; the floor of 2 keeps the bitmap valid on tiny canvases.
        int w = Math.Max(2, canvasW / blurDivisor), h = Math.Max(2, canvasH / blurDivisor);
        using var small = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using (var sg = Graphics.FromImage(small))
        {
            sg.SmoothingMode = SmoothingMode.AntiAlias;
            sg.ScaleTransform(1f / blurDivisor, 1f / blurDivisor);
            drawShape(sg);
        }
        var prev = g.InterpolationMode;
        g.InterpolationMode = InterpolationMode.HighQualityBilinear; // a ampliação bilinear suaviza o contorno
        g.DrawImage(small, new Rectangle(0, 0, canvasW, canvasH));
        // The interpolation mode is restored because the caller set high-quality bicubic for the
        // sheet drawing that follows.
        g.InterpolationMode = prev;
    }

    private static string BuildCaption(SheetPlan plan, bool duplex, PrintProfile profile)
    {
        var parts = new List<string>();
        switch (plan.Kind)
        {
            case SheetKind.Cover: parts.Add("capa de separação"); break;
            case SheetKind.Blank: parts.Add("folha em branco"); break;
            case SheetKind.Inserida: parts.Add(string.IsNullOrWhiteSpace(plan.Bandeja) ? "folha já impressa, só alimentada" : "folha já impressa, puxada da " + plan.Bandeja); break;
        }
        if (duplex)
        {
            var lado = profile.Imposition == ImpositionMode.SaddleStitchBooklet ? profile.BookletDuplex : profile.Duplex;
            parts.Add(lado == System.Drawing.Printing.Duplex.Horizontal ? "vira pelo lado menor" : "vira pelo lado maior");
            parts.Add("a espiral marca a borda que vira");
        }
        if (plan.Kind == SheetKind.Content && !string.IsNullOrWhiteSpace(plan.Bandeja)) parts.Add("papel da " + plan.Bandeja);
        if (profile.Imposition == ImpositionMode.SaddleStitchBooklet) parts.Add("livreto");
        else if (profile.NUp != NUpLayout.One) parts.Add($"{(int)profile.NUp} por folha");
        if (!string.IsNullOrWhiteSpace(profile.WatermarkText)) parts.Add("com marca d'água");
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Dimensões da folha em **centésimos de polegada**, vindas do catálogo da impressora escolhida.
    /// Sem impressora ou papel escolhido = A4.
    /// </summary>
    private static (double largura, double altura) SheetSizeHundredths(PrintProfile profile, bool landscape)
    {
        double largura = A4WidthHundredths, altura = A4HeightHundredths;
        if (!string.IsNullOrWhiteSpace(profile.PrinterName) && !string.IsNullOrWhiteSpace(profile.PaperSize))
        {
            var paper = PaperMatch.Achar(PrinterCatalog.Describe(profile.PrinterName)?.PaperSizes, profile.PaperSize);
            if (paper is { WidthHundredthsInch: > 0, HeightHundredthsInch: > 0 })
            {
                largura = paper.WidthHundredthsInch;
                altura = paper.HeightHundredthsInch;
            }
        }
        // The sizes are reordered by length, so the paper's own orientation in the catalogue does
        // not matter.
        return landscape ? (Math.Max(largura, altura), Math.Min(largura, altura)) : (Math.Min(largura, altura), Math.Max(largura, altura));
    }

    /// <summary>Invalida renderizações de um ficheiro.</summary>
    public void Invalidate(string filePath)
    {
        lock (_gate)
        {
            // The "|" after the path keeps one file's keys from matching another file whose path
            // only starts the same way.
            foreach (var k in _cache.Keys.Where(k => k.StartsWith(filePath + "|", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                _cache.Remove(k);
                var node = _order.Find(k);
                if (node is not null) _order.Remove(node);
            }
        }
    }

    public void Clear()
    {
        lock (_gate) { _cache.Clear(); _order.Clear(); }
    }

    private void Touch(string key)
    {
        // Find is a linear scan of the list; it runs under the caller's lock.
        var node = _order.Find(key);
        if (node is null) return;
        _order.Remove(node);
        _order.AddLast(node);
    }

    private static string BuildKey(DocumentItem item, int sideIndex, int maxEdge)
    {
        var p = item.Settings;
        var sb = new StringBuilder();
        sb.Append(item.FilePath).Append('|');
        long ticks;
        // The file's write time is part of the key, so saving a new version misses the cache. If
        // reading the time fails it becomes 0, which still differs from a real write time.
        try { var fi = new FileInfo(item.FilePath); ticks = fi.LastWriteTimeUtc.Ticks; }
        catch { ticks = 0; }
        sb.Append(ticks).Append('|').Append(sideIndex).Append('|').Append(maxEdge).Append('|');
        sb.Append(p.PrinterName).Append('|').Append(p.PaperSize).Append('|');
        sb.Append((int)p.Duplex).Append('|').Append((int)p.BookletDuplex).Append('|').Append((int)p.Imposition).Append('|').Append((int)p.NUp).Append('|');
        sb.Append((int)p.ColorMode).Append('|').Append((int)p.ScaleMode).Append('|').Append(p.ZoomPercent).Append('|').Append(p.RotateDegrees).Append('|').Append(p.ForcePortrait?.ToString() ?? "auto").Append('|');
        sb.Append(p.PageRange).Append('|').Append((int)p.Parity).Append('|').Append(p.InsertSeparatorSheet).Append('|').Append(p.WatermarkText).Append('|');
        // The order number and customer name are part of the key because the composer receives the
        // whole item and may draw them on cover sheets.
        sb.Append(p.NUpGapMm).Append('|').Append(p.NUpDrawBorder).Append('|').Append(item.OrderNumber).Append('|').Append(item.CustomerName).Append('|');
        // Os passos da montagem (organizador) mudam as folhas, então entram na chave.
        foreach (var s in p.Montagem ?? []) sb.Append((int)s.Tipo).Append(',').Append(s.Paginas).Append(',').Append(s.Bandeja).Append(',').Append(s.Folhas).Append(';');
        return sb.ToString();
    }
}
