/*
 * Builds a text box with three paragraphs, styles the first and third one by one, and checks the
 * layout. Alignment is read from each line's X and spacing from the Y step between lines. It then
 * checks how per-paragraph formats are renumbered when a paragraph is added at the top or the
 * first one is removed, and that the formats survive saving and reopening. The report is written
 * to .txt beside the .ndz and .png files.
 */
using System;
using System.Linq;

internal static class ParaSelfTest
{
    public static void Run(string file)
    {
        var sb = new System.Text.StringBuilder();
        var d = new Doc();
        var pg = d.Pages[0];
        pg.W = 300; pg.H = 300;
        const string txt = "Titolo\nUna riga di testo normale\nUltimo paragrafo";
        var t = new TextObj { Text = txt, X = 10, Y = 10, W = 280, H = 200, Size = 16, AutoH = false };
        d.AssignIds(t);
        pg.Items.Add(t);
        // StylePara picks a paragraph by index; Align 1 and 2 are checked below only through the X
        // of the matching line.
        t.StylePara(0, p => { p.Align = 1; p.LineSp = 2; });                 // titolo centrato
        t.StylePara(2, p => { p.Align = 2; p.SpaceBefore = 20; });           // terzo destra e più sopra

        TextLayout L = TextLayout.Compute(t, t.Text);
        sb.AppendLine("righe: " + L.Lines.Count + "; x riga 0 (centrata) " + Math.Round(L.Lines[0].X) + " (>0), riga 1 (sinistra) " + Math.Round(L.Lines[1].X) + " (0), riga 2 (destra) " + Math.Round(L.Lines[2].X) + " (>0)");
        sb.AppendLine("passo riga 0->1: " + Math.Round(L.Lines[1].Y - L.Lines[0].Y, 1) + " (atteso " + Math.Round(16 * 2.0, 1) + "); riga 1->2: " + Math.Round(L.Lines[2].Y - L.Lines[1].Y, 1) + " (atteso " + Math.Round(16 * 1.2 + 20, 1) + ")");

        // Stati ereditati sui paragrafi nuovi/scomparsi
        var t2 = (TextObj)t.Clone();
        t2.SetText("Nuova prima riga\n" + t2.Text);
        sb.AppendLine("dopo aver aggiunto un paragrafo in testa i formati scorrono: " + string.Join(",", t2.Paras.Select(p => p.Idx).ToArray()) + " (atteso 0,1,3: i due paragrafi nuovi ereditano il formato)");
        var t3 = (TextObj)t.Clone();
        t3.SetText(t3.Text.Substring(t3.Text.IndexOf('\n') + 1));
        sb.AppendLine("dopo aver tolto il primo paragrafo: " + string.Join(",", t3.Paras.Select(p => p.Idx).ToArray()) + " (atteso 1)");

        var back = Doc.Load(Save(d, file + ".ndz"));
        var tb = (TextObj)back.Pages[0].Items[0];
        // Paras is read by list position, so Paras[1] is expected to be the format stored for
        // paragraph 2, the one that has SpaceBefore.
        sb.AppendLine("riaperto: " + tb.Paras.Count + " formati, centro " + tb.Paras[0].Align + ", spazio sopra " + tb.Paras[1].SpaceBefore);
        var bmp = Engine.RenderPage(back, back.Pages[0], 1.5, new DrawOpts(), false);
        try { bmp.Save(file + ".png"); } finally { if (bmp != null) bmp.Dispose(); }
        System.IO.File.WriteAllText(file + ".txt", sb.ToString());
    }
    static string Save(Doc d, string path) { d.Save(path); return path; }
}
