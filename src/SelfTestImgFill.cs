/*
 * Checks that a shape filled with an image is clipped to its outline on screen, in PDF and in SVG.
 * A 200x200 red-to-blue gradient is encoded as PNG, added to the document and used as the fill of
 * a polygon shape. The document is saved and reloaded, and every output is produced from the
 * reloaded copy. The report gets two sample pixels inside the shape, one outside it, and whether
 * the SVG holds a clip path and an image.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

// Prova isolata: una forma riempita con immagine si vede ritagliata alla
// forma in tutti e tre gli output.
internal static class SelfTestImgFill {
    public static void Run(string file) {
        StringBuilder report = new StringBuilder();
        Doc doc = new Doc();
        Page page = doc.Pages[0];
        page.W = 300; page.H = 300;
        // un'immagine 200x200 rosso->blu sfumata
        using (Bitmap bmp = new Bitmap(200, 200))
        using (Graphics g = Graphics.FromImage(bmp)) {
            // An angle of 0 makes the gradient run left to right, red on the left and blue on the
            // right.
            using (var br = new System.Drawing.Drawing2D.LinearGradientBrush(
                       new Rectangle(0, 0, 200, 200), Color.Red, Color.Blue, 0f)) {
                g.FillRectangle(br, 0, 0, 200, 200);
            }
            byte[] png;
            using (MemoryStream ms = new MemoryStream()) {
                bmp.Save(ms, ImageFormat.Png);
                // The PNG bytes are copied out while the bitmap is still alive, before the using
                // blocks dispose it.
                png = ms.ToArray();
            }
            ShapeObj sh = new ShapeObj { Kind = ShapeKind.Polygon, Sides = 5, Inner = 0.45,
                                         X = 50, Y = 50, W = 200, H = 200 };
            // AddImage stores the bytes in the document, and the id it returns is what the image
            // fill refers to.
            sh.Fill = new PaintDef { Kind = PaintKind.Image, ImgId = doc.AddImage(png), Fit = FitMode.Fill };
            sh.Stroke = new StrokeStyle();
            doc.AssignIds(sh);
            page.Items.Add(sh);
        }
        string path = Save(doc, file + ".ndz");
        Doc re = Doc.Load(path);
        Page rp = re.Pages[0];
        // schermo
        using (Bitmap sbmp = Engine.RenderPage(re, rp, 1.0, new DrawOpts(), false)) {
            // At zoom 1.0 page units map to pixels. The shape's bounds span 50 to 250 on both
            // axes, so x 100 and x 200 at y 150 fall inside those bounds, while 20,20 lies outside
            // them.
            Color left = sbmp.GetPixel(100, 150);   // dentro la forma, verso il rosso
            Color right = sbmp.GetPixel(200, 150);  // dentro la forma, verso il blu
            Color outside = sbmp.GetPixel(20, 20);  // fuori dalla forma
            report.AppendLine("schermo: sinistra " + left.R + "," + left.B + " destra " + right.R + "," + right.B +
                              " (atteso rosso->blu); fuori forma " + outside.R + "," + outside.G + "," + outside.B + " (atteso bianco)");
        }
        // PDF
        PdfOut.Write(re, file + ".pdf", new PdfOptions());
        using (Bitmap rb = Vec.Render(file + ".pdf", 0)) {
            // Sample coordinates are scaled from the 300-point page to the rendered width: a
            // 600-pixel render gives 2, so the left sample is read at 200,300.
            double per = rb.Width / 300.0;  // pagina larga 300 pt
            Color left = rb.GetPixel((int)(100 * per), (int)(150 * per));
            Color right = rb.GetPixel((int)(200 * per), (int)(150 * per));
            Color outside = rb.GetPixel((int)(20 * per), (int)(20 * per));
            report.AppendLine("pdf: sinistra " + left.R + "," + left.B + " destra " + right.R + "," + right.B +
                              "; fuori forma " + outside.R + "," + outside.G + "," + outside.B);
        }
        // SVG: clip-path + image
        string svg = SvgOut.Write(re, rp, 1, false);
        // Only the presence of a clip path and an image element is checked, not their geometry.
        report.AppendLine("svg: clipPath=" + svg.Contains("clipPath") + " image=" + svg.Contains("<image"));
        File.WriteAllText(file + ".txt", report.ToString());
    }
    private static string Save(Doc d, string path) { d.Save(path); return path; }
}
