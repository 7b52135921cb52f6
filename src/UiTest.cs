/*
 * Drives the real DesignForm from outside: it shows the form off-screen, reaches its private
 * canvas and commands through reflection, and works on live document objects. Each step writes its
 * observed result next to the expected value into a StringBuilder, which is saved as a text file
 * at the end. The sections run in order on shared state: grouping and undo, then page and master
 * handling with a save/load round trip, then path booleans on a scratch page, and finally images
 * exported to PDF and sampled back as pixels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

/// <summary>Ciclo autonomo (--selftest-ui): testa gli strumenti con oggetti veri del documento.</summary>
internal static class UiTest {
    /// <summary>
    /// With no arguments, this looks up the parameterless overload by name. With arguments, it
    /// looks up by name alone, so an overloaded method causes an AmbiguousMatchException. A method
    /// that is not found raises an exception instead of being skipped.
    /// </summary>
    static object Call(object o, string name, params object[] a) {
        MethodInfo m = a.Length == 0 ? o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                                     : o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (m == null) throw new Exception("metodo mancante " + name);
        return m.Invoke(o, a);
    }

    public static void Run(string file) {
        var sb = new StringBuilder();
        var form = new DesignForm(new string[0]);
        // Moves the form off-screen after showing it and pumps the message queue so the form
        // finishes loading before it is used.
        form.Show(); form.Location = new Point(-5000, -5000); Application.DoEvents();
        // Reads the private field "cv". If that field is renamed, GetField returns null and this
        // line throws.
        var cv = (DesignCanvas)typeof(DesignForm).GetField("cv", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        Action<string> Log = s => sb.AppendLine(s);
        var doc = form.Doc;
        var pg = form.CurPage;
        // Creates a shape, gives it fresh ids and adds it straight to the current page, without
        // going through the undo history.
        Func<double, double, double, double, ShapeObj> Add = (x, y, w, h) => {
            var s = new ShapeObj { X = x, Y = y, W = w, H = h };
            doc.AssignIds(s); pg.Items.Add(s); return s; };

        // --- Gruppo, separazione, allineamento, specchio, annulla e ripristina
        var a = Add(50, 50, 100, 80); var b = Add(200, 100, 60, 60); var c = Add(120, 300, 40, 40);
        cv.SetSel(a, b, c);
        Call(form, "GroupSel");
        Log("gruppo: oggetti in pagina " + pg.Items.Count + " (atteso 1)");
        Call(form, "UngroupSel");
        Log("separa: " + pg.Items.Count + " (atteso 3)");
        cv.SetSel(a, b, c);
        // Runs each operation through form.Edit so it becomes an undoable step for the Undo and
        // Redo calls below.
        form.Edit(() => Ops.Align(pg, cv.Sel, 0), false);
        Log("allinea sinistra: x " + a.X + " " + b.X + " " + c.X);
        form.Edit(() => Ops.Distribute(pg, cv.Sel, false), false);
        form.Edit(() => Ops.Flip(cv.Sel, true), false);
        Log("specchia: flipH " + a.FlipH);
        Call(form, "Undo");
        Log("annulla: flip " + ((ShapeObj)form.CurPage.Items[0]).FlipH + " (atteso False)");
        Call(form, "Redo");
        Log("ripristina: flip " + ((ShapeObj)form.CurPage.Items[0]).FlipH);
        // Three more undos, after the redo, walk back past the flip toward the earlier edits. The
        // log records how many items remain.
        for (int i = 0; i < 3; i++) Call(form, "Undo");
        Log("annulla x3: elementi " + form.CurPage.Items.Count);

        // --- Gestione pagine, master e salvataggio
        Call(form, "AddPage"); Call(form, "AddPage");
        Log("pagine dopo 2 aggiunte: " + doc.Pages.Count);
        Call(form, "DuplicatePage");
        Log("duplica: " + doc.Pages.Count);
        Call(form, "DeletePage");
        Log("elimina: " + doc.Pages.Count);
        Call(form, "ToggleMaster"); Log("master attiva: " + form.EditingMaster);
        var num = new TextObj { Text = "pag {p}/{n}", X = 20, Y = 20, W = 100, H = 20 };
        // Adds the text to form.CurPage between the two ToggleMaster calls, and the log then
        // counts doc.Master.Items. This relies on CurPage being the master while EditingMaster is
        // on.
        doc.AssignIds(num); form.CurPage.Items.Add(num);
        Call(form, "ToggleMaster");
        Log("master elementi: " + doc.Master.Items.Count);
        string ndz = file + ".ndz";
        doc.Save(ndz);
        var doc2 = Doc.Load(ndz);
        Log("salva/apri: pagine " + doc2.Pages.Count + " master " + doc2.Master.Items.Count);
        // Writes the PDF from the document in memory, not from the reloaded copy.
        PdfOut.Write(doc, file + ".pdf", new PdfOptions());
        Log("pdf " + new FileInfo(file + ".pdf").Length + " byte");

        // --- Booleane sui tracciati: quadrati sovrapposti 100x100 in x 0..150, y 0..150, sovrapposti 50..100 -> unione 17500, differenza 7500, interseca 2500, dividi 7500+2500+7500
        Func<ShapeObj, double> area = s => {
            // Applies the shoelace formula to the anchor points only, ignoring the curve handles.
            // Signed areas add up across subpaths before the absolute value is taken, so a hole
            // wound the other way subtracts. For example, the square (0,0), (100,0), (100,100),
            // (0,100) gives t = 20000, so its area is 10000.
            double sum = 0.0;
            foreach (var sp in s.Path.Subs) {
                double t = 0;
                var nodes = sp.Nodes;
                for (int i = 0; i < nodes.Count; i++) {
                    PointF p = nodes[i].P, q = nodes[(i + 1) % nodes.Count].P;
                    t += (double)p.X * q.Y - (double)q.X * p.Y;
                }
                sum += t / 2;
            }
            return Math.Abs(sum);
        };
        // Unlike Add, this shape is not placed on the current page. The loop puts it on the
        // scratch page pg2.
        Func<double, double, double, double, ShapeObj> MkPath = (x, y, w, h) => { var s2 = new ShapeObj { X = x, Y = y, W = w, H = h }; doc.AssignIds(s2); return s2; };
        var pg2 = new Page();
        for (int op = 0; op < 4; op++) {
            pg2.Items.Clear();
            // Two 100x100 squares that overlap in a 50x50 region of 2500. Their union is 10000 +
            // 10000 - 2500 = 17500, and each side alone (as left by subtract) is 7500.
            var f1 = MkPath(0, 0, 100, 100); var f2 = MkPath(50, 50, 100, 100);
            pg2.Items.Add(f1); pg2.Items.Add(f2);
            string err;
            // The operation index 0..3 matches the order of the name and expected-value arrays
            // used in the log.
            var res = OpsPath.Run(doc, pg2, new List<Obj> { f1, f2 }, op, 1, 1, out err);
            Log("booleana " + new[] { "unisci", "sottrai", "interseca", "dividi" }[op] + ": oggetti " + (res == null ? err : res.Count + ", aree " + string.Join("+", res.Select(o => Math.Round(area((ShapeObj)o)).ToString())))
                + "  (atteso " + new[] { "17500", "7500", "2500", "7500+2500+7500" }[op] + ")");
        }
        // Caso: sottrazione con buco (ciambella attesa)
        pg2.Items.Clear();
        var big = MkPath(0, 0, 200, 200); big.Kind = ShapeKind.Ellipse;
        var small = MkPath(50, 50, 100, 100); small.Kind = ShapeKind.Ellipse;
        pg2.Items.Add(big); pg2.Items.Add(small);
        string err2;
        var donut = OpsPath.Run(doc, pg2, new List<Obj> { big, small }, 1, 1, 1, out err2);
        // The ellipses have radii 100 and 50, so the expected ring area is π·(10000 - 2500) ≈
        // 23562.
        Log("ciambella: sotto-tracciati " + ((ShapeObj)donut[0]).Path.Subs.Count + " area " + Math.Round(area((ShapeObj)donut[0])) + " (atteso " + Math.Round(Math.PI * (10000 - 2500)) + ")");
        var parts = OpsPath.BreakApart(doc, pg2, donut);
        Log("scomponi: " + parts.Count + " oggetti (atteso 2)");

        // --- Immagini: gradiente e PNG trasparente
        using (var b1 = new Bitmap(200, 100)) {
            using (Graphics g = Graphics.FromImage(b1)) {
                using (var brs = new LinearGradientBrush(new Rectangle(0, 0, 200, 100), Color.Red, Color.Blue, 0f)) g.FillRectangle(brs, 0, 0, 200, 100);
            }
            // Encodes the bitmap as PNG bytes, registers those bytes with doc.AddImage, and places
            // the image at x 100..300 and height 100 on the first page at the given y.
            Action<Bitmap, double> Drop = (b2, y) => {
                using (var ms = new MemoryStream()) {
                    b2.Save(ms, ImageFormat.Png);
                    var io = new ImageObj { X = 100, Y = y, W = 200, H = 100, Fit = 0, ImgId = doc.AddImage(ms.ToArray()) };
                    doc.AssignIds(io); doc.Pages[0].Items.Add(io);
                }
            };
            Drop(b1, 400);
            using (var b2 = new Bitmap(200, 100, PixelFormat.Format32bppArgb)) {
                // Starts from a fully transparent 32-bit ARGB canvas, so everything outside the
                // green ellipse keeps alpha 0.
                using (Graphics g = Graphics.FromImage(b2)) { g.Clear(Color.Transparent); g.FillEllipse(Brushes.Green, 10, 10, 180, 80); }
                Drop(b2, 550);
            }
        }
        // PDF rasterizzato con salvataggio JPEG per le foto
        doc.Pages[0].Items.RemoveAll(o => o is ShapeObj);
        PdfOut.Write(doc, file + "_img.pdf", new PdfOptions { JpegQuality = 92 });
        // scale is pixels per document unit. The image spans x 100..300, so 110 and 290 sample its
        // two ends. 200,590 lies inside the green ellipse, and 105,555 lies in its transparent
        // corner.
        using (var bm = Vec.Render(file + "_img.pdf", 0)) {
            double scale = bm.Width / doc.Pages[0].W;
            // A y of 450 is the vertical middle of the gradient image, which spans y 400..500.
            Color left = bm.GetPixel((int)(110 * scale), (int)(450 * scale));
            Color right = bm.GetPixel((int)(290 * scale), (int)(450 * scale));
            Color center = bm.GetPixel((int)(200 * scale), (int)(590 * scale));
            Color corner = bm.GetPixel((int)(105 * scale), (int)(555 * scale));
            Log("immagine JPEG: sinistra " + left.R + "," + left.B + " destra " + right.R + "," + right.B + " (atteso rosso->blu); png trasp: centro verde " + center.G + " angolo rgb " + corner.R + "," + corner.G + "," + corner.B + " (atteso bianco, la pagina)");
        }
        // Saves the collected log next to the other outputs and then closes the form.
        File.WriteAllText(file + ".txt", sb.ToString());
        form.Close();
    }
}
