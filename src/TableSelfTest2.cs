using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;

internal static class TableSelfTest2 {
  public static void Run(string file) {
    StringBuilder rep = new StringBuilder();
    Doc d = new Doc();
    Page pg = d.Pages[0];
    pg.W = 400;
    pg.H = 300;
    TableObj t = TableObj.Create(3, 3, 300, 30);
    t.X = 40; t.Y = 60;
    t.Size = 14;
    d.AssignIds(t);
    pg.Items.Add(t);
    // The second cell of row 0 is empty because the merged cell covers it.
    t.FromTsv("Titolo unito\t\tX\nA\tB\tC\nD\tE\tF");
    // unione: la cella (0,0) si estende a destra su due colonne
    t.FmtEdit(0,0).CS = 2;
    // stile per singola cella: (1,1) grassetto e rossa, (2,2) allineata a destra
    t.FmtEdit(1,1).Bold = 1;
    t.FmtEdit(1,1).Color = Js.Col(Color.Red);
    t.FmtEdit(2,2).Align = 2;
    t.FmtEdit(2,2).Size = 22;
    // celle disegnate: nessuna sovrapposta tra la cella unita e le altre
    int nc = t.Expand().OfType<ShapeObj>().Count();
    rep.AppendLine("celle disegnate con un'unione di 2 colonne: " + nc + " (atteso 8 di 9)");
    // unione su 2 righe: (1,0) si estende verso il basso
    t.FmtEdit(1,0).RS = 2;
    nc = t.Expand().OfType<ShapeObj>().Count();
    rep.AppendLine("con unione su 2 righe anche in (1,0): " + nc + " (atteso 7)");
    // Resets the row span so only the column merge is saved.
    t.FmtEdit(1,0).RS = 1;
    // tabella ruotata: le coordinate di pagina ruotano coi rettangoli
    t.Rot = 20;
    RectangleF r12 = t.CellRect(1, 2);
    int row, col;
    // The report shows whether CellAtPage maps the centre of CellRect(1,2) back to (1,2) with Rot
    // 20.
    t.CellAtPage(new PointF(r12.X + r12.Width / 2, r12.Y + r12.Height / 2), out row, out col);
    rep.AppendLine("tabella ruotata di 20 gradi: il punto al centro della cella (1,2) "
      + "ricade nella cella (" + row + "," + col + ")");
    t.CellAtPage(t.CellRect(0,1).Location, out row, out col);   // sul bordo, non conta
    RectangleF ru = t.CellRect(0,0);   // la cella unita
    t.CellAtPage(new PointF(ru.X + ru.Width / 2, ru.Y + ru.Height / 2), out row, out col);
    rep.AppendLine("centro della cella unita ricade nella cella (" + row + "," + col
      + ") (atteso 0,0)");

    // salvataggio e riapertura
    Doc d2 = Doc.Load(Save(d, file + ".ndz"));
    TableObj t2 = (TableObj) d2.Pages[0].Items[0];
    rep.AppendLine("riaperto: rot " + t2.Rot + ", unione " + t2.ColSpanOf(0,0)
      + ", cella (1,1) bold " + t2.Fmt(1,1).Bold + " rosso " + t2.Fmt(1,1).Color
      + ", cella (2,2) size " + t2.Fmt(2,2).Size);

    // -------- resa: testo rosso nella cella ------------------------------
    using (Bitmap bmp = Engine.RenderPage(d2, d2.Pages[0], 2, new DrawOpts(), false)) {
      bmp.Save(file + ".png");
      int rossi = 0;
      for (int y = 0; y < bmp.Height; y++)
        for (int x = 0; x < bmp.Width; x++) {
          Color pc = bmp.GetPixel(x, y);
          // Any strongly red pixel on the page is counted as text from cell (1,1), the only cell
          // given a red colour.
          if (pc.R > 200 && pc.G < 80 && pc.B < 80) rossi++;
        }
      rep.AppendLine("testo rosso della cella (1,1): " + rossi + " pixel (> 0)");
    }
    File.WriteAllText(file + ".txt", rep.ToString());
  }

  private static String Save(Doc d, String path) {
    d.Save(path);
    return path;
  }
}
