/*
 * Builds three 200x100 pages and two masters, saves and reloads the document, then checks the
 * master strip on each page. Page 1 keeps the default master, page 2 picks the added one through
 * MasterIdx, and page 3 turns masters off. The same point is sampled in the screen render and in
 * each PDF page, and the SVG of pages 1 and 2 is searched for the strip colours. All findings go
 * to file + ".txt".
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;

internal static class MasterSelfTest {
  public static void Run(string file) {
    StringBuilder rep = new StringBuilder();
    Doc d = new Doc();
    d.Pages.Clear();
    // tre pagine: la prima usa il master, la seconda ne usa un'altro,
    // la terza non usa nessun master
    for (int i = 0; i < 3; i++) d.Pages.Add(new Page { W = 200, H = 100,
      UseMaster = true });
    // master 0: il primo disegna una striscia verde in alto
    Page ms = new Page { W = 200, H = 100, Bg = Color.Transparent };
    d.Masters.Add(ms);
    ShapeObj striscia = new ShapeObj { Kind = ShapeKind.Rect, X = 0, Y = 0,
      W = 200, H = 30, Fill = PaintDef.Solid(Color.Green),
      Stroke = new StrokeStyle() };
    d.AssignIds(striscia);
    // Green goes on d.Master and blue on the added ms, which the reload check expects to find at
    // index 1.
    d.Master.Items.Add(striscia);
    // master 1: striscia blu in alto
    ShapeObj striscia2 = new ShapeObj { Kind = ShapeKind.Rect, X = 0, Y = 0,
      W = 200, H = 30, Fill = PaintDef.Solid(Color.Blue),
      Stroke = new StrokeStyle() };
    d.AssignIds(striscia2);
    ms.Items.Add(striscia2);
    d.Pages[1].MasterIdx = 1;
    d.Pages[2].UseMaster = false;

    // salvataggio e riapertura
    Doc d2 = Doc.Load(Save(d, file + ".ndz"));
    rep.AppendLine("riaperto: " + d2.Masters.Count + " master (atteso 2), "
      + "pagina 2 usa " + d2.Pages[1].MasterIdx + " (atteso 1)");
    // -------- resa schermo: pixel verde/blu in alto a sinistra ------------
    for (int i = 0; i < 3; i++) {
      using (Bitmap bmp = Engine.RenderPage(d2, d2.Pages[i], 1.0,
          new DrawOpts(), false)) {
        // Point (100,10) falls inside the 200x30 strip, so it shows the master colour or, on page
        // 3, the page background.
        Color c = bmp.GetPixel(100, 10);
        rep.AppendLine("pagina " + (i + 1) + ": " + c.R + "," + c.G + ","
          + c.B + (i == 0 ? " (verde)" : i == 1 ? " (blu)" : " (bianco: senza master)"));
      }
    }
    // -------- pdf e svg ----------------------------------------------------
    PdfOut.Write(d2, file + ".pdf", new PdfOptions());
    for (int i = 0; i < 3; i++) {
      using (Bitmap bv = PdfVec.Render(file + ".pdf", 400, i)) {
        // Scales by the rendered width over the 200-pt page: at 400 pixels wide, (100,10) becomes
        // (200,20).
        Color c = bv.GetPixel((int) (100 * bv.Width / 200.0),
          (int) (10 * bv.Width / 200.0));
        rep.AppendLine("pdf pagina " + (i + 1) + ": " + c.R + "," + c.G + "," + c.B);
      }
    }
    string s1 = SvgOut.Write(d2, d2.Pages[0], 1, false);
    string s2 = SvgOut.Write(d2, d2.Pages[1], 2, false);
    rep.AppendLine("svg: p1 verde " + (s1.ToLower().Contains("#008000") ||
      s1.ToLower().Contains("00ff00")) + ", p2 blu " + s2.ToLower().Contains("#0000ff"));
    File.WriteAllText(file + ".txt", rep.ToString());
  }

  private static String Save(Doc d, String path) {
    d.Save(path);
    return path;
  }
}
