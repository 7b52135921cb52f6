/*
 * Checks a table object end to end: a 3x3 table is filled from tab-separated text, grown by a long
 * cell, coloured, saved and reloaded. The reloaded table is rendered at scale 2 and sampled for
 * header, fill and row colours and for dark text pixels. A resized clone is then checked for kept
 * content, and the page goes to PDF and SVG. Every result line is written to file + ".txt".
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;

internal static class TableSelfTest {
  private sealed class PixelReader {
    public Bitmap bmp;
    /// <summary>
    /// Doubles both coordinates because the page is rendered at scale 2, so callers pass page
    /// points.
    /// </summary>
    internal Color At(int x, int y) { return bmp.GetPixel(x * 2, y * 2); }
  }


  public static void Run(string file) {
    StringBuilder rep = new StringBuilder();
    Doc d = new Doc();
    Page pg = d.Pages[0];
    pg.W = 400;
    pg.H = 300;
    // una tabella 3x3 riempita dal testo tabulato
    TableObj t = TableObj.Create(3, 3, 300, 30);
    t.X = 20; t.Y = 20;
    t.Size = 14;
    d.AssignIds(t);
    pg.Items.Add(t);
    // Rows are split on \n and cells on \t; the ToTsv comparison below expects exactly this string
    // back.
    t.FromTsv("Nome\tQta\tPrezzo\nMele\t3\t1,50\nPere\t10\t2,20");
    rep.AppendLine("celle dal testo tabulato: " + t.Rows + "x" + t.Cols
      + ", cella(1,0)=" + t.Cell(1,0) + ", ricomposto uguale: "
      + (t.ToTsv() == "Nome\tQta\tPrezzo\nMele\t3\t1,50\nPere\t10\t2,20"));

    // testo lungo nella cella che va a capo
    double h0 = t.PageBounds().Height;
    t.SetCell(2, 0, "Una descrizione molto lunga che deve andare a capo dentro la cella perche' non ci sta in una riga sola");
    double h1 = t.PageBounds().Height;
    rep.AppendLine("altezza con testo lungo: " + Math.Round(h0) + " -> "
      + Math.Round(h1) + " (deve crescere)");
    t.SetCell(2, 0, "Pere");

    // colori delle celle
    t.CellFills[4] = Js.Col(Color.Yellow);   // cella (1,1)

    // salvataggio e riapertura
    Doc d2 = Doc.Load(Save(d, file + ".ndz"));
    TableObj t2 = (TableObj) d2.Pages[0].Items[0];
    rep.AppendLine("riaperto: " + t2.Rows + "x" + t2.Cols + ", " + t2.Cell(1, 2)
      + ", intestazione " + t2.HeaderRows + ", cella gialla "
      + (t2.FillOf(1, 1) != null));

    // -------- resa: pixel nelle celle ------------------------------------
    Func<int,int,Color> pixelAt = null;
    PixelReader reader = new PixelReader();
    reader.bmp = Engine.RenderPage(d2, d2.Pages[0], 2, new DrawOpts(), false);
    try {
      reader.bmp.Save(file + ".png");
      if (pixelAt == null) pixelAt = new Func<int,int,Color>(reader.At);
      Color intest = pixelAt(24,24);    // intestazione: sfondo blu scuro
      Color gialla = pixelAt(125,62);   // cella (1,1): gialla
      Color alt = pixelAt(24,85);       // riga dispari: grigio chiaro
      rep.AppendLine("sfondo intestazione " + intest.R + "," + intest.G
        + "," + intest.B + " (blu scuro); cella gialla " + gialla.R + ","
        + gialla.G + "," + gialla.B + "; riga alternata " + alt.R + ","
        + alt.G + "," + alt.B + " (grigio chiaro)");
      // pixel scuri del testo nelle celle
      int scuri = 0;
      // These loops read the bitmap directly, so the bounds are pixels: page x 24..100 and y
      // 50..78 at scale 2.
      for (int y = 100; y < 156; y++)
        for (int x = 48; x < 200; x++)
          if (reader.bmp.GetPixel(x,y).GetBrightness() < 0.4f) scuri++;
      rep.AppendLine("testo nelle celle: " + scuri + " pixel scuri (> 0)");
    } finally {
      if (reader.bmp != null) reader.bmp.Dispose();
    }

    // ridimensionare la tabella: il contenuto si conserva
    TableObj t3 = (TableObj) t2.Clone();
    // The resize runs on a clone of t2; the check expects old cell (1,0) to keep "Mele" and the
    // added cell (4,3) to be empty.
    t3.Resize(5, 4);
    rep.AppendLine("ridimensionata a 5x4: " + t3.Rows + "x" + t3.Cols
      + ", contenuto conservato " + (t3.Cell(1,0) == "Mele" && t3.Cell(4,3) == ""));

    // pdf e svg
    PdfOut.Write(d2, file + ".pdf", new PdfOptions());
    using (Bitmap bv = PdfVec.Render(file + ".pdf", 800, 0)) {
      // At 800 pixels wide the 400-pt page gives sc = 2, so (24,24) maps to (48,48).
      double sc = bv.Width / 400.0;
      Color intest = bv.GetPixel((int) (24 * sc), (int) (24 * sc));
      rep.AppendLine("pdf: intestazione " + intest.R + "," + intest.G + "," + intest.B);
    }
    string svg = SvgOut.Write(d2, d2.Pages[0], 1, false);
    rep.AppendLine("svg: rettangoli "
      + (svg.Split(new[] { "<path" }, StringSplitOptions.None).Length - 1)
      + " tracciati (celle e testi)");
    File.WriteAllText(file + ".txt", rep.ToString());
  }

  private static String Save(Doc d, String path) {
    d.Save(path);
    return path;
  }
}
