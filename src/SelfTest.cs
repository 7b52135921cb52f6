/*
 * Builds a three-page sample brochure in code, saves it in the application's own format, reloads
 * it, and exports the reloaded copy as a PDF, one PNG per page, and an SVG of the second page. The
 * pages are created by the newPage lambda, so they all share the same size and margins. Every
 * object gets its ids from doc.AssignIds before it is added to a page or to the master. The
 * exports deliberately read from doc2 rather than from doc, so the test only passes if the saved
 * file round-trips correctly. A final text file records the page count and the object count of
 * page one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

/// <summary>Ciclo autonomo di verifica (parametro --selftest): crea un documento d'esempio, lo salva,
/// lo ricarica ed esporta PDF, PNG per pagina e SVG.</summary>
internal static class SelfTest {
    /// <summary>
    /// Spaces the colour stops evenly from 0 to 1. For example, three colours get offsets 0, 0.5
    /// and 1, a single colour gets offset 0 (avoiding a division by zero), and no colours give an
    /// empty stop list.
    /// </summary>
    static PaintDef Grad(int kind, double angle, params Color[] cols) {
        var p = new PaintDef { Kind = kind, Angle = angle, Stops = new List<GradStop>() };
        for (int i = 0; i < cols.Length; i++) p.Stops.Add(new GradStop(cols.Length == 1 ? 0 : (double)i / (cols.Length - 1), cols[i]));
        return p;
    }

    public static void Run(string dir) {
        Directory.CreateDirectory(dir);
        var doc = new Doc { Title = "Brochure di esempio" };
        // Empties the page list so the document ends up holding exactly the three pages added
        // below.
        doc.Pages.Clear();
        // Sets up an A4 page (210 by 297 mm) with 15 mm margins on every side, all converted into
        // document units.
        double W = Units.FromMm(210), H = Units.FromMm(297), m = Units.FromMm(15);
        Func<Page> newPage = () => new Page { W = W, H = H, MTop = m, MBottom = m, MLeft = m, MRight = m };

        // Pagina 1: copertina con gradienti e tracciati
        var p1 = newPage();
        p1.Bg = Color.FromArgb(18, 20, 28);
        doc.Pages.Add(p1);
        // The background rectangle covers the full width and the top 62% of the page, with a
        // three-stop linear gradient at 60 degrees.
        var bg = new ShapeObj { Kind = ShapeKind.Rect, X = 0, Y = 0, W = W, H = H * 0.62, Fill = Grad(PaintKind.Linear, 60, Color.FromArgb(58, 134, 255), Color.FromArgb(131, 56, 236), Color.FromArgb(255, 0, 128)), Name = "Fondo" }; bg.Stroke = new StrokeStyle();
        doc.AssignIds(bg); p1.Items.Add(bg);
        // The radial fill fades from white at alpha 200 to fully transparent white, giving a soft
        // glow over the background.
        var circ = new ShapeObj { Kind = ShapeKind.Ellipse, X = W * 0.45, Y = H * 0.12, W = W * 0.5, H = W * 0.5, Fill = Grad(PaintKind.Radial, 0, Color.FromArgb(200, 255, 255, 255), Color.FromArgb(0, 255, 255, 255)), Name = "Cerchio" }; circ.Stroke = new StrokeStyle();
        doc.AssignIds(circ); p1.Items.Add(circ);
        var star = new ShapeObj { Kind = ShapeKind.Polygon, Sides = 5, Inner = 0.42, X = m, Y = H * 0.5, W = 120, H = 120, Rot = 15, Fill = PaintDef.Solid(Color.FromArgb(255, 204, 0)), Name = "Stella" };
        // Changes the stroke the ShapeObj already carries instead of replacing it, unlike the two
        // shapes above, which get a new StrokeStyle.
        star.Stroke.W = 3; star.Stroke.P = PaintDef.Solid(Color.White);
        doc.AssignIds(star); p1.Items.Add(star);
        var title = new TextObj { Text = "ObnoVik", X = m, Y = H * 0.66, W = W - 2 * m, H = 80, Size = 56, Bold = true, Fill = PaintDef.Solid(Color.White), Name = "Titolo" };
        doc.AssignIds(title); p1.Items.Add(title);
        // The subtitle starts 76 units below the title's top, just inside the title's 80-unit
        // height.
        var sub = new TextObj { Text = "Impaginazione e grafica vettoriale: SVG, AI e PDF multipagina", X = m, Y = H * 0.66 + 76, W = W - 2 * m, H = 60, Size = 20, Fill = PaintDef.Solid(Color.FromArgb(180, 190, 210)), Name = "Sottotitolo" };
        doc.AssignIds(sub); p1.Items.Add(sub);

        // Pagina 2: tre colonne di testo
        var p2 = newPage();
        p2.Cols = 3; p2.Gutter = 14;
        doc.Pages.Add(p2);
        double colW = (W - 2 * m - 2 * 14) / 3;
        string longText = "Questo testo scorre in una colonna. Le cornici di testo vanno a capo automaticamente e si possono ridimensionare. Il PDF finale mantiene tracciati, sfumature e trasparenze in vettoriale, e puoi scegliere abbondanza e segni di taglio.";
        for (int i = 0; i < 3; i++) {
            // Only the first column starts with a heading followed by a blank line. Each column's
            // X steps by one column width plus one gutter.
            var tc = new TextObj { Text = (i == 0 ? "Titolo di sezione\n\n" : "") + longText, X = m + i * (colW + 14), Y = m + 60, W = colW, H = 300, AutoH = false, Size = 11, LineSp = 1.35, Align = 0, Fill = PaintDef.Solid(Color.FromArgb(30, 30, 40)), Name = "Colonna " + (i + 1) };
            doc.AssignIds(tc); p2.Items.Add(tc);
        }
        var head = new TextObj { Text = "Interno", X = m, Y = m, W = W - 2 * m, H = 44, Size = 30, Bold = true, Fill = PaintDef.Solid(Color.FromArgb(131, 56, 236)) };
        doc.AssignIds(head); p2.Items.Add(head);
        // tracciato a cuore
        var pd = new PathData();
        var sp = new SubPath { Closed = true };
        // The heart is a closed path of four nodes. The three upper nodes are smooth, with In/Out
        // handles, and they trace the lobes.
        var n1 = new Node(new PointF(0, 60)) { Smooth = true }; n1.Out = new PointF(0, 10); n1.In = new PointF(0, 110);
        var n2 = new Node(new PointF(100, 0)) { Smooth = true }; n2.In = new PointF(50, 0); n2.Out = new PointF(150, 0);
        var n3 = new Node(new PointF(200, 60)) { Smooth = true }; n3.In = new PointF(200, 10); n3.Out = new PointF(200, 110);
        // With no handles set, this node forms the sharp bottom tip of the heart.
        var n4 = new Node(new PointF(100, 120));
        sp.Nodes.AddRange(new[] { n1, n2, n3, n4 }); pd.Subs.Add(sp);
        // The node coordinates span 0..200 by 0..120, which matches the W and H given to the
        // shape.
        var heart = new ShapeObj { Kind = ShapeKind.Path, Path = pd, X = m, Y = H * 0.55, W = 200, H = 120, Fill = Grad(PaintKind.Linear, 0, Color.FromArgb(255, 107, 107), Color.FromArgb(255, 217, 61)), Name = "Tracciato" };
        heart.Stroke.W = 2; heart.Stroke.P = PaintDef.Solid(Color.FromArgb(60, 60, 80));
        doc.AssignIds(heart); p2.Items.Add(heart);

        // numero di pagina nel modello e pagina finale
        var num = new TextObj { Text = "Pagina {p} di {n}", X = m, Y = H - m + 4, W = W - 2 * m, H = 14, Size = 9, Align = 2, Fill = PaintDef.Solid(Color.Gray), Name = "Numero" };
        doc.AssignIds(num); doc.Master.Items.Add(num);
        // The master is given the same size as the pages.
        doc.Master.W = W; doc.Master.H = H;
        var p3 = newPage();
        p3.Bg = Color.FromArgb(245, 245, 250);
        doc.Pages.Add(p3);
        var fine = new TextObj { Text = "Grazie", X = m, Y = H / 2 - 30, W = W - 2 * m, H = 60, Size = 48, Align = 1, Bold = true, Fill = PaintDef.Solid(Color.FromArgb(58, 134, 255)) };
        doc.AssignIds(fine); p3.Items.Add(fine);

        // salva, ricarica, esporta
        string ndz = Path.Combine(dir, "esempio_brochure.ndz");
        doc.Save(ndz);
        // Everything that follows uses the reloaded copy, so the exports check what was actually
        // persisted.
        var doc2 = Doc.Load(ndz);
        PdfOut.Write(doc2, Path.Combine(dir, "esempio_brochure.pdf"), new PdfOptions { Title = "Brochure di esempio" });

        // raster GDI per pagina
        for (int i = 0; i < doc2.Pages.Count; i++) {
            // Passes the 1-based page number and the total page count so the master's page-number
            // text resolves. The bitmap is disposed once it has been saved.
            using (var bmp = Engine.RenderPage(doc2, doc2.Pages[i], 1.0, new DrawOpts { PageNo = i + 1, PageCount = doc2.Pages.Count }, false))
                bmp.Save(Path.Combine(dir, "gdi_p" + (i + 1) + ".png"), ImageFormat.Png);
        }
        File.WriteAllText(Path.Combine(dir, "pagina2.svg"), SvgOut.Write(doc2, doc2.Pages[1], 2, false));
        // For the document built above, page one holds five objects.
        File.WriteAllText(Path.Combine(dir, "ok.txt"), "pagine " + doc2.Pages.Count + " oggetti p1 " + doc2.Pages[0].Items.Count);
    }
}
