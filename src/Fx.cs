/*
 * Renders one object into an offscreen premultiplied ARGB bitmap that covers the area its effects
 * can reach, then applies blur, feather, drop shadow and inner shadow to the raw pixels before the
 * result is drawn back. Draw reads the target's scale and hands it to Compose, which runs the
 * raster pipeline and returns null when the bitmap would be empty or oversized; Draw then falls
 * back to plain drawing. Gaussian blur is approximated by three box blurs over B,G,R,A byte
 * arrays. CellFmt holds table-cell formatting in which -1, zero or empty fields mean unset.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// Image effects: the object is rendered to a bitmap, the pixels are
// filtered, and the resulting bitmap is what gets drawn.
internal static class FxEngine
{
  // ---- gaussian blur: 3 box passes. Separable and running-sum based, so
  // cost is independent of the sigma — a 40px blur costs the same as a 1px one.
  private static int[] BoxSizes(double sigma)
  {
    // Picks three odd box widths whose combined variance approximates the gaussian. For sigma 2:
    // wIdeal is sqrt(17), about 4.12, which floors to 4 and drops to odd 3, so wu is 5. m is
    // (48-27-36-9)/(-16) = 1.5, which rounds to 2, giving widths [3,5,5].
    int n = 3;
    double wIdeal = Math.Sqrt(12 * sigma * sigma / n + 1);
    int wl = (int)Math.Floor(wIdeal); if (wl % 2 == 0) wl--;
    int wu = wl + 2;
    double m = (12 * sigma * sigma - n * wl * wl - 4 * n * wl - 3 * n) / (-4.0 * wl - 4);
    int mi = (int)Math.Round(m);
    var sz = new int[n];
    for (int i = 0; i < n; i++) sz[i] = i < mi ? wl : wu;
    return sz;
  }

  /// <summary>
  /// One box pass along rows (horiz) or columns, using a prefix sum per line. Near an edge the
  /// window is clipped but the sum is still divided by the full width d, so edge pixels fade toward
  /// transparent.
  /// </summary>
  private static void Pass(byte[] src, byte[] dst, int w, int h, int r, bool horiz)
  {
    int len = horiz ? w : h, lines = horiz ? h : w;
    // Slot 0 is never written, so it stays 0 as the empty prefix for every line. The other slots
    // are overwritten line by line.
    var acc = new long[(len + 1) * 4];
    int d = 2 * r + 1;
    for (int L = 0; L < lines; L++)
    {
      for (int k = 0; k < len; k++)
      {
        int si = (horiz ? L * w + k : k * w + L) * 4;
        for (int c = 0; c < 4; c++) acc[(k + 1) * 4 + c] = acc[k * 4 + c] + src[si + c];
      }
      for (int k = 0; k < len; k++)
      {
        int a = Math.Max(0, k - r), b = Math.Min(len, k + r + 1);
        int di = (horiz ? L * w + k : k * w + L) * 4;
        for (int c = 0; c < 4; c++)
          dst[di + c] = (byte)((acc[b * 4 + c] - acc[a * 4 + c]) / d);
      }
    }
  }

  private static byte[] Pixels(Bitmap bmp)
  {
    // For 32bpp formats the stride equals Width*4, so a single contiguous copy covers the whole
    // image. Bytes come out as premultiplied B,G,R,A.
    var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
    var px = new byte[bmp.Width * bmp.Height * 4];
    Marshal.Copy(data.Scan0, px, 0, px.Length);
    bmp.UnlockBits(data);
    return px;
  }

  private static Bitmap FromPixels(byte[] px, int w, int h)
  {
    var b = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
    var data = b.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
    Marshal.Copy(px, 0, data.Scan0, px.Length);
    b.UnlockBits(data);
    return b;
  }

  public static byte[] BlurPixels(byte[] px, int w, int h, double sigma)
  {
    // Returns a new array even when no blur is applied, so callers may mutate the result.
    if (sigma < 0.4) return (byte[])px.Clone();
    var a = (byte[])px.Clone();
    var bb = new byte[px.Length];
    int[] sz = BoxSizes(sigma);
    for (int i = 0; i < sz.Length; i++)
    {
      // Width 5 gives r 2. Each iteration runs horizontal into bb and then vertical back into a,
      // so a ends up holding the result.
      int r = Math.Max(0, (sz[i] - 1) / 2);
      if (r == 0) continue;
      Pass(a, bb, w, h, r, true);
      Pass(bb, a, w, h, r, false);
    }
    return a;
  }

  public static Bitmap Blur(Bitmap src, double sigma)
  {
    return FromPixels(BlurPixels(Pixels(src), src.Width, src.Height, sigma), src.Width, src.Height);
  }

  public static Bitmap Shadow(Bitmap src, Color col, double opacity, double sigma)
  {
    int w = src.Width, h = src.Height;
    var px = Pixels(src);
    var tint = new byte[px.Length];
    // The source colour is ignored and only its alpha shapes the shadow. With alpha 200 and op
    // 0.5, s is 100, so a red of 255 is written as premultiplied 100.
    double op = Math.Max(0, Math.Min(1, opacity)) * (col.A / 255.0);
    for (int i = 0; i < w * h; i++)
    {
      int s = (int)Math.Round(px[i * 4 + 3] * op);
      tint[i * 4 + 0] = (byte)(col.B * s / 255);
      tint[i * 4 + 1] = (byte)(col.G * s / 255);
      tint[i * 4 + 2] = (byte)(col.R * s / 255);
      tint[i * 4 + 3] = (byte)s;
    }
    return FromPixels(BlurPixels(tint, w, h, sigma), w, h);
  }

  // ---- feather: soften the SHAPE edges only (never the texture inside) ----
  // The alpha mask is blurred and remapped with a smoothstep, so edges ease
  // out while the interior keeps its own colour.
  public static byte[] Feathered(byte[] px, int w, int h, double sigma)
  {
    var mask = new byte[px.Length];
    for (int i = 0; i < w * h; i++)
    {
      byte a = px[i * 4 + 3];
      mask[i * 4 + 0] = mask[i * 4 + 1] = mask[i * 4 + 2] = mask[i * 4 + 3] = a;
    }
    var sm = BlurPixels(mask, w, h, sigma);
    var res = (byte[])px.Clone();
    for (int i = 0; i < w * h; i++)
    {
      // Maps blurred alpha from the range 128..255 onto 0..1, so half-covered edge pixels vanish
      // and the edge eases inward. A value of 191 gives t = 0.498, which the smoothstep on the
      // next line turns into about 0.497.
      double t = Math.Max(0, Math.Min(1, (sm[i * 4 + 3] / 255.0 - 0.5) * 2));
      t = t * t * (3 - 2 * t);
      // All four channels are scaled together, which keeps the pixels correctly premultiplied.
      for (int c = 0; c < 4; c++) res[i * 4 + c] = (byte)(px[i * 4 + c] * t);
    }
    return res;
  }

  // inner shadow: shadow of the INVERTED silhouette, kept where the shape is
  public static byte[] InnerShadow(byte[] px, int w, int h, Color col, double opacity, double sigma, int dx, int dy)
  {
    var inv = new byte[px.Length];
    for (int i = 0; i < w * h; i++)
    {
      // Inverted alpha marks everything outside the shape. Blurring it lets the outside bleed into
      // the border.
      byte a = (byte)(255 - px[i * 4 + 3]);
      inv[i * 4 + 0] = inv[i * 4 + 1] = inv[i * 4 + 2] = inv[i * 4 + 3] = a;
    }
    var sm = BlurPixels(inv, w, h, sigma);
    var res = new byte[px.Length];
    double op = Math.Max(0, Math.Min(1, opacity)) * (col.A / 255.0);
    for (int y = 0; y < h; y++)
      for (int x = 0; x < w; x++)
      {
        // Samples the mask at (x-dx, y-dy), so the shadow appears shifted by the offset.
        int sx = x - dx, sy = y - dy;
        // outside the bitmap counts as fully outside the shape
        double inMask = (sx < 0 || sy < 0 || sx >= w || sy >= h) ? 1.0
          : sm[(sy * w + sx) * 4 + 3] / 255.0;
        // Multiplying by the pixel's own alpha keeps the shadow inside the shape.
        double k = inMask * op * (px[(y * w + x) * 4 + 3] / 255.0);
        int o = (y * w + x) * 4;
        res[o + 0] = (byte)(col.B * k);
        res[o + 1] = (byte)(col.G * k);
        res[o + 2] = (byte)(col.R * k);
        res[o + 3] = (byte)(255 * k);
      }
    return res;
  }

  public static Bitmap FromPx(byte[] px, int w, int h) { return FromPixels(px, w, h); }
  public static byte[] Px(Bitmap b) { return Pixels(b); }

  // Area the effects can reach: the object's bounds padded for blur and
  // shadow, widened by the shadow offset.
  public static RectangleF Region(Obj ob)
  {
    var bb = ob.PageBounds();
    // With Blur 2 and a shadow blur of 4, pad is 6+3+12 = 21 page units on every side.
    float pad = (float)(3 * ob.Blur + 3 + (ob.Shadow ? 3 * ob.ShBlur : 0));
    var r = RectangleF.Inflate(bb, pad, pad);
    if (ob.Shadow)
    {
      var s = r;
      s.Offset((float)ob.ShDx, (float)ob.ShDy);
      r = RectangleF.Union(r, s);
    }
    return r;
  }

  public static void Draw(Graphics g, Doc doc, Obj ob, double alpha, DrawOpts o)
  {
    // Rasterising at the device scale keeps the offscreen bitmap as sharp as direct drawing.
    float scale = ScaleOf(g);
    var reg = Region(ob);
    using (var bm = Compose(doc, ob, alpha, o, reg, scale))
    {
      // With no bitmap, the object is drawn without any effects.
      if (bm == null) { Engine.DrawObjCore(g, doc, ob, alpha, o); return; }
      var st = g.Save();
      g.InterpolationMode = InterpolationMode.HighQualityBilinear;
      g.PixelOffsetMode = PixelOffsetMode.Half;
      g.DrawImage(bm, reg);
      g.Restore(st);
    }
  }

  /// <summary>
  /// Renders at alpha 1 and the caller's scale. The caller owns the bitmap, which may be null.
  /// </summary>
  public static Bitmap Image(Doc doc, Obj ob, double scale, DrawOpts o, out RectangleF reg)
  {
    reg = Region(ob);
    return Compose(doc, ob, 1.0, o, reg, (float)scale);
  }

  private static float ScaleOf(Graphics g)
  {
    var m = g.Transform;
    var e = m.Elements;
    // Takes the length of the transformed x unit vector. Scales of 0.01 or less fall back to 1.
    double s = Math.Sqrt(e[0] * e[0] + e[1] * e[1]);
    return (float)(s > 0.01 ? s : 1);
  }

  private static Bitmap Compose(Doc doc, Obj ob, double alpha, DrawOpts o,
                                RectangleF reg, float s)
  {
    const double MAXDIM = 3500;
    // Caps each side at 3500 px by lowering s. A region 1000 wide at s 5 gets s 3.5.
    if (reg.Width * s > MAXDIM) s = (float)(MAXDIM / reg.Width);
    if (reg.Height * s > MAXDIM) s = (float)(MAXDIM / reg.Height);
    int w = (int)Math.Ceiling(reg.Width * s), h = (int)Math.Ceiling(reg.Height * s);
    if (w < 1 || h < 1 || w > 6000 || h > 6000) return null;
    var bm = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
    using (var g = Graphics.FromImage(bm))
    {
      g.Clear(Color.Transparent);
      // GDI+ prepends by default, so the translate applies first and the point (reg.X, reg.Y)
      // lands at the bitmap origin.
      g.ScaleTransform(s, s);
      g.TranslateTransform(-reg.X, -reg.Y);
      g.SmoothingMode = SmoothingMode.AntiAlias;
      g.InterpolationMode = InterpolationMode.HighQualityBicubic;
      g.PixelOffsetMode = PixelOffsetMode.HighQuality;
      g.TextRenderingHint = TextRenderingHint.AntiAlias;
      Engine.DrawObjCore(g, doc, ob, alpha, o);
    }
    // The blur sigma is converted to pixels. Cloning ensures blurred is always a separate bitmap
    // that can be disposed independently.
    Bitmap blurred = ob.Blur > 0.01 ? Blur(bm, ob.Blur * s) : (Bitmap)bm.Clone();
    if (ob.Feather > 0.01)
    {
      // The feather sigma is half the feather width in pixels, with a floor of 0.5.
      var px = Feathered(Pixels(blurred), w, h, Math.Max(0.5, ob.Feather * s / 2.0));
      blurred.Dispose();
      blurred = FromPixels(px, w, h);
    }
    var outp = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
    using (var g2 = Graphics.FromImage(outp))
    {
      g2.Clear(Color.Transparent);
      g2.PixelOffsetMode = PixelOffsetMode.Half;
      // Layer order is drop shadow beneath, then the object, then the inner shadow on top.
      if (ob.Shadow)
      {
        using (var sh = Shadow(blurred, ob.ShColor, ob.ShOpacity, ob.ShBlur * s))
          g2.DrawImageUnscaled(sh, (int)Math.Round(ob.ShDx * s), (int)Math.Round(ob.ShDy * s));
      }
      g2.DrawImageUnscaled(blurred, 0, 0);
      if (ob.InShadow)
      {
        using (var ish = FromPixels(InnerShadow(Pixels(blurred), w, h, ob.InColor, ob.InOpacity,
            Math.Max(0.4, ob.InBlur * s / 2.0), (int)Math.Round(ob.InDx * s), (int)Math.Round(ob.InDy * s)), w, h))
          g2.DrawImageUnscaled(ish, 0, 0);
      }
    }
    // Only the intermediates are freed. outp belongs to the caller.
    blurred.Dispose();
    bm.Dispose();
    return outp;
  }
}


/// <summary>
/// Bold and Align use -1, Size uses zero or less, and Color and Font use "" to mean unset.
/// IsDefault is true only when every field is unset and both spans are 1.
/// </summary>
internal class CellFmt
{
  public int RS = 1;    // row span
  public int CS = 1;    // column span
  public int Bold = -1;
  public int Align = -1;
  public double Size;
  public string Color = "";
  public string Font = "";
  public CellFmt Clone() { return (CellFmt)MemberwiseClone(); }
  public bool IsDefault { get { return RS == 1 && CS == 1 && Bold < 0 && Align < 0 && Size <= 0 && Color == "" && Font == ""; } }
}
