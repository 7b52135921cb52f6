/// <summary>
/// Builds a 300 by 150 page with two rectangles, one with an inner shadow and one with feathered
/// edges, and checks that both effects survive saving and reopening and then appear in raster, SVG
/// and PDF output. Every output is produced from the reloaded document, so the report reflects what
/// was stored in the file, not the objects still in memory. All readings go into one report saved
/// as .txt next to the .ndz, .png and .pdf files that share the same base path.
/// </summary>
internal static class FxSelfTest2
{
    public static void Run(string file)
    {
        var sb = new System.Text.StringBuilder();
        var d = new Doc();
        var pg = d.Pages[0];
        pg.W = 300; pg.H = 150;
        var a = new ShapeObj { Kind = ShapeKind.Rect, X = 20, Y = 20, W = 100, H = 100, Fill = PaintDef.Solid(System.Drawing.Color.Orange), Stroke = new StrokeStyle(), InShadow = true, InDx = 8, InDy = 8, InBlur = 6, InOpacity = 0.9 };
        var b = new ShapeObj { Kind = ShapeKind.Rect, X = 170, Y = 20, W = 100, H = 100, Fill = PaintDef.Solid(System.Drawing.Color.Blue), Stroke = new StrokeStyle(), Feather = 20 };
        foreach (var o in new Obj[] { a, b }) { d.AssignIds(o); pg.Items.Add(o); }
        // Save returns the path it wrote, so the reload reads exactly that file.
        var back = Doc.Load(Save(d, file + ".ndz"));
        var a2 = (ShapeObj)back.Pages[0].Items[0];
        var b2 = (ShapeObj)back.Pages[0].Items[1];
        sb.AppendLine("riaperto: ombra interna " + a2.InShadow + " dx " + a2.InDx + "; sfumatura " + b2.Feather);
        // At turns page coordinates into bitmap pixels by doubling them, matching the zoom of 2.0
        // passed to RenderPage, so At(24, 70) reads pixel (48, 140).
        System.Func<int, int, System.Drawing.Color> At = null;
        { var bmp = Engine.RenderPage(back, back.Pages[0], 2.0, new DrawOpts(), false);
        try { bmp.Save(file + ".png"); At = (x, y) => bmp.GetPixel(x * 2, y * 2);

        // Zoom 2, riquadro A da x 20 a 120, y da 20 a 120.
        var left = At(24, 70);    // vicino al bordo sinistro (ombra a sinistra): scuro
        var center = At(80, 80);  // centro: colore
        var right = At(116, 70);  // vicino al bordo destro (qui l'ombra è a sinistra): colore
        sb.AppendLine("ombra interna: vicino al lato sinistro " + left.R + "," + left.G + "," + left.B + " (scuro), centro " + center.R + "," + center.G + "," + center.B + " (arancio), lato destro " + right.R + "," + right.G + "," + right.B + " (arancio: l'ombra e' sul lato sinistro/alto)");
        // Sfumatura: riquadro B da x 170 a 270.
        var onBorder = At(172, 70);   // vicino al bordo: quasi bianco
        var inside = At(220, 70);     // interno: blu pieno
        sb.AppendLine("sfumatura dei bordi: sul bordo " + onBorder.R + "," + onBorder.G + "," + onBorder.B + " (quasi bianco), centro " + inside.R + "," + inside.G + "," + inside.B + " (blu)");
        } finally { if (bmp != null) bmp.Dispose(); } }
        // SVG e PDF con gli stessi filtri
        var svg = SvgOut.Write(back, back.Pages[0], 1, false);
        // This only looks for the filter names in the SVG text; their parameters are not checked.
        sb.AppendLine("svg: feComponentTransfer " + svg.Contains("feComponentTransfer") + ", feOffset " + svg.Contains("feOffset"));
        PdfOut.Write(back, file + ".pdf", new PdfOptions());
        using (var pdf = PdfVec.Render(file + ".pdf", 600, 0))
        {
            // k comes from the actual width of the PDF raster, not a fixed value, so if the raster
            // is 600 pixels wide, k is 2 and the sample is taken at (440, 140).
            double k = pdf.Width / 300.0;
            var inFill = pdf.GetPixel((int)(220 * k), (int)(70 * k));
            sb.AppendLine("pdf: centro del riquadro sfumato " + inFill.R + "," + inFill.G + "," + inFill.B);
        }
        System.IO.File.WriteAllText(file + ".txt", sb.ToString());
    }
    static string Save(Doc d, string path) { d.Save(path); return path; }
}
