using System;
using System.Drawing;
using System.IO;
using System.Text;

internal static class FxSelfTest {
  /// <summary>
  /// Takes page coordinates and doubles them, so it matches only the scale-2 render below.
  /// </summary>
  private sealed class PixelReader {
    public Bitmap bmp;
    internal Color At(int x, int y) {
      return bmp.GetPixel(x * 2, y * 2);}
  }


  public static void Run(string file) {
    StringBuilder rep = new StringBuilder();
    Doc d = new Doc();
    Page pg = d.Pages[0];
    pg.W = 300;
    pg.H = 200;
    // rettangolo con ombra nera, cerchio con bordo sfocato
    ShapeObj rect = new ShapeObj { Kind = ShapeKind.Rect, X = 30, Y = 30,
      W = 80, H = 60, Fill = PaintDef.Solid(Color.Red),
      Stroke = new StrokeStyle(), Shadow = true, ShDx = 12, ShDy = 12,
      ShBlur = 4, ShOpacity = 0.8 };
    ShapeObj cerchio = new ShapeObj { Kind = ShapeKind.Ellipse, X = 180, Y = 40,
      W = 80, H = 80, Fill = PaintDef.Solid(Color.Blue),
      Stroke = new StrokeStyle(), Blur = 6 };
    ShapeObj chiaro = new ShapeObj { Kind = ShapeKind.Ellipse, X = 180, Y = 130,
      W = 60, H = 60, Fill = PaintDef.Solid(Color.Blue),
      Stroke = new StrokeStyle() };
    foreach (Obj o in new Obj[] { rect, cerchio, chiaro }) { d.AssignIds(o);
      pg.Items.Add(o); }

    // salvataggio e riapertura
    Doc d2 = Doc.Load(Save(d, file + ".ndz"));
    Page pg2 = d2.Pages[0];
    ShapeObj rect2 = (ShapeObj) pg2.Items[0];
    ShapeObj cerchio2 = (ShapeObj) pg2.Items[1];
    rep.AppendLine("riaperto: ombra " + rect2.Shadow + " dx " + rect2.ShDx
      + " blur " + rect2.ShBlur + " op " + rect2.ShOpacity
      + "; sfocatura cerchio " + cerchio2.Blur);

    // -------- resa: pixel sui bordi ---------------------------------------
    Func<int,int,Color> pixelAt = null;
    PixelReader reader = new PixelReader();
    // Created outside a using so the finally block disposes it even if saving or sampling throws.
    reader.bmp = Engine.RenderPage(d2, pg2, 2, new DrawOpts(), false);
    try {
      reader.bmp.Save(file + ".png");
      if (pixelAt == null) pixelAt = new Func<int,int,Color>(reader.At);
      // un punto in basso a destra del rettangolo: dentro l'ombra e fuori
      Color dentro = pixelAt(60,60);   // dentro il rettangolo: rosso pieno
      // The rectangle spans 30..110 by 30..90, and its shadow, shifted by 12, spans 42..122 by
      // 42..102. This point lies only in the shadow.
      Color ombra = pixelAt(115,95);   // dentro l'ombra, fuori dal rettangolo
      Color fuori = pixelAt(150,150);  // lontano da tutto: bianco
      rep.AppendLine("dentro il rettangolo: " + dentro.R + "," + dentro.G
        + "," + dentro.B + " (rosso); ombra sotto a destra: " + ombra.R + ","
        + ombra.G + "," + ombra.B + " (scuro, non bianco); lontano: "
        + fuori.R + "," + fuori.G + "," + fuori.B + " (bianco)");
      // il cerchio blu: bordo sfocato (transizione tra blu e bianco),
      // centro pieno
      Color bordo = pixelAt(180,80);
      Color centro = pixelAt(220,80);
      // confronto col cerchio senza sfocatura: il bordo resta nitido
      // Left edge of the sharp circle, whose centre is 210,160.
      Color bordoNitido = pixelAt(180,160);
      rep.AppendLine("cerchio sfocato: bordo " + bordo.R + "," + bordo.G
        + "," + bordo.B + " (sfumato, non bianco ne' blu pieno), centro "
        + centro.R + "," + centro.G + "," + centro.B
        + " (blu); cerchio nitido: bordo " + bordoNitido.R + "," + bordoNitido.G + ","
        + bordoNitido.B + " (blu pieno)");
      // pixel di transizione sulla riga in cui attraversa il bordo del
      // cerchio: lo sfocato ne ha in mezzo quanto serve
      int trans = 0; int transNitido = 0;
      // These are bitmap pixels: x 330..389 are page 165..194.5, row 160 is page y 80, and row 320
      // is page y 160. Both rows cross a circle edge at bitmap x 360. A red channel between 30 and
      // 225 is neither blue nor white.
      for (int x = 330; x < 390; x++) {
        Color p = reader.bmp.GetPixel(x,160);
        if (p.R > 30 && p.R < 225) trans++; }
      for (int x = 330; x < 390; x++) {
        Color p = reader.bmp.GetPixel(x,320);
        if (p.R > 30 && p.R < 225) transNitido++; }
      rep.AppendLine("pixel di transizione sul bordo: sfocato " + trans
        + " contro nitido " + transNitido + " (sfocato deve essere molto di piu')");
    } finally {
      if (reader.bmp != null) reader.bmp.Dispose();
    }
    // confronto col pdf e con l'svg: l'ombra nel pdf e i filtri nell'svg
    {
      PdfOut.Write(d2, file + ".pdf", new PdfOptions());
      Bitmap bv = Vec.Render(file + ".pdf", 0);
      try {
        // la pagina larga 300 pt resa sui punti del pdf
        double sx = bv.Width / 300.0;
        Color ombra = bv.GetPixel((int) (115 * sx), (int) (95 * sx));
        rep.AppendLine("pdf: ombra " + ombra.R + "," + ombra.G
          + "," + ombra.B + " (scuro)");
      } finally { if (bv != null) bv.Dispose(); }
      string svg = SvgOut.Write(d2, pg2, 1, false);
      // Counts "<filter" occurrences as the split pieces minus one; two are expected, one for the
      // shadow and one for the blur.
      rep.AppendLine("svg: filtri " + (svg.Split(new[] { "<filter" },
        StringSplitOptions.None).Length - 1) + " (atteso 2), feGaussianBlur "
        + svg.Contains("feGaussianBlur") + ", feOffset " + svg.Contains("feOffset"));
    }
    File.WriteAllText(file + ".txt", rep.ToString());
  }

  private static String Save(Doc d, String path) {
    d.Save(path);
    return path;
  }
}
