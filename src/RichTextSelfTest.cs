/*
 * Exercises a text object whose characters carry styled runs. Two runs are applied, then clones of
 * the object are edited with SetText to check that run starts and lengths follow insertions and
 * deletions. The original is laid out with TextLayout to report line count, height and where each
 * inner line ends under justified alignment. It is then saved, reloaded and rendered to PNG, PDF
 * and SVG to check that run styles survive and that red text reaches each output. Every check
 * writes a line with its expected value to a .txt report beside the other outputs.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;

// Prova isolata del testo a tratti: stili sui singoli caratteri, ricalcolo
// dopo inserimento e cancellazione, giustificazione interna alle linee,
// persistenza nel formato .ndz.
internal static class RichTextSelfTest {
    public static void Run(string file) {
        StringBuilder report = new StringBuilder();
        Doc doc = new Doc();
        Page page = doc.Pages[0];
        page.W = 400; page.H = 300;
        TextObj t = new TextObj {
            Text = "Uno due tre quattro cinque sei sette otto nove dieci undici dodici",
            X = 20, Y = 20, W = 220, H = 120, Size = 16, AutoH = false,
            Fill = PaintDef.Solid(Color.Black), Align = 3,
        };
        // due stili diversi su parole in punti distinti
        t.StyleRange(4, 3, delegate(TextSpan s) { s.Bold = 1; s.Fill = PaintDef.Solid(Color.Red); });
        // Run offsets are character indexes: the first run (index 4, length 3) covers "due" and
        // this one (index 8, length 3) covers "tre".
        t.StyleRange(8, 3, delegate(TextSpan s) { s.Size = 30; });
        doc.AssignIds(t);
        page.Items.Add(t);
        // Two StyleRange calls on separate ranges are expected to leave exactly two runs.
        report.AppendLine("tratti: " + t.Spans.Count + " (atteso 2)");
        // inserimento: le posizioni dei tratti seguono il testo
        TextObj more = (TextObj)t.Clone();
        // Each edit works on a Clone, so every case starts from the same two runs of t; prepending
        // "XX" should shift both starts by 2, from 4 and 8 to 6 and 10.
        more.SetText("XX" + more.Text);
        report.AppendLine("dopo inserimento di 2 caratteri: tratto1 inizia a " + more.Spans[0].Start +
                          " (atteso 6), tratto2 a " + more.Spans[1].Start + " (atteso 10)");
        // cancellazione che taglia un tratto
        TextObj del = (TextObj)t.Clone();
        // Removing "Uno " (4 characters) moves the first run from 4 to 0, the new start of the
        // text.
        del.SetText(del.Text.Remove(0, 4));
        report.AppendLine("dopo cancellazione dei primi 4: tratto1 a " + del.Spans[0].Start + " (atteso 0)");
        // parola allungata dal tratto
        TextObj grow = (TextObj)t.Clone();
        // Index 7 is the end of "due", so "ZZ" typed there is expected to join the first run and
        // grow its length from 3 to 5.
        grow.SetText(grow.Text.Insert(7, "ZZ"));
        report.AppendLine("scrivendo subito dopo 'due': lunghezza tratto1 " + grow.Spans[0].Len + " (atteso 5)");
        // impaginazione vera
        TextLayout lay = TextLayout.Compute(t, TextLayout.Resolve(t.Text, 1, 1));
        report.AppendLine("righe: " + lay.Lines.Count + ", altezza " + Math.Round(lay.Height) + ", rich=" + lay.Rich);
        // riempimento in giustificata: ogni riga interna finisce vicino al bordo destro
        for (int i = 0; i < lay.Lines.Count - 1; i++) {
            TextLine ln = lay.Lines[i];
            TextSeg last = ln.Segs[ln.Segs.Count - 1];
            // A line ends at its last segment's X plus that segment's width, which is compared
            // with the box width of 220.
            report.AppendLine("riga " + i + " finisce a x=" + Math.Round(last.X + last.W) + " (giustificata: atteso circa 220)");
        }
        // persistenza: save e riapertura
        Doc re = Doc.Load(Save(doc, file + ".ndz"));
        TextObj rt = (TextObj)re.Pages[0].Items[0];
        // The null test on Fill keeps the red check from failing on a run that has no fill of its
        // own.
        report.AppendLine("riaperto: tratti " + rt.Spans.Count +
                          ", primo bold=" + rt.Spans[0].Bold + " rosso=" + (rt.Spans[0].Fill != null && rt.Spans[0].Fill.C.R == 255) +
                          ", secondo size=" + rt.Spans[1].Size + ", allineamento " + rt.Align);
        // parole scritte in rosso finiscono anche sul disegno PNG
        using (Bitmap bmp = Engine.RenderPage(re, re.Pages[0], 2.0, new DrawOpts(), false)) {
            bmp.Save(file + ".png");
            int red = 0;
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++) {
                    Color c = bmp.GetPixel(x, y);
                    // A pixel counts as red when R is above 200 and both G and B are below 80, so
                    // near-red shades are counted too, not only pure red.
                    if (c.R > 200 && c.G < 80 && c.B < 80) red++;
                }
            report.AppendLine("pixel rossi sul disegno: " + red + " (atteso > 0)");
        }
        // e sul PDF
        PdfOut.Write(re, file + ".pdf", new PdfOptions());
        // The PDF's first page is rasterised back into a bitmap so the same red-pixel count can be
        // applied to it.
        using (Bitmap rb = Vec.Render(file + ".pdf", 0)) {
            int red = 0;
            for (int y = 0; y < rb.Height; y++)
                for (int x = 0; x < rb.Width; x++) {
                    Color c = rb.GetPixel(x, y);
                    if (c.R > 200 && c.G < 80 && c.B < 80) red++;
                }
            report.AppendLine("pixel rossi nel PDF: " + red + " (atteso > 0)");
        }
        string svg = SvgOut.Write(re, re.Pages[0], 1, false);
        // Splitting on "<path" gives one more piece than there are occurrences: 3 paths give 4
        // pieces and a count of 3. Red is accepted in either hex or rgb() form after lowercasing.
        report.AppendLine("svg: " + (svg.Split(new string[] { "<path" }, StringSplitOptions.None).Length - 1) +
                          " tracciati, contiene rosso=" + (svg.ToLower().Contains("#ff0000") || svg.ToLower().Contains("rgb(255,0,0)")));
        File.WriteAllText(file + ".txt", report.ToString());
    }
    private static string Save(Doc d, string path) { d.Save(path); return path; }
}
