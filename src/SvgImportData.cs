/*
 * Turns an SVG file into a flat list of editable shapes: Load opens the document and walks its
 * tree with a throwaway renderer that only accumulates transforms. Each drawable element becomes
 * an SvgShape holding a document-space path, a text run or a bitmap. A shared Ctx carries the
 * output list, the current rectangular clip, the active mask and a set of labels for features that
 * were dropped or approximated. Walk saves and restores the clip and mask around each element, so
 * they reach only its descendants. Paint reduces fills and strokes to a flat description,
 * remapping linear gradient stops onto the shape's bounding box, and SvgRenderer reuses Open to
 * rasterize a whole document.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Svg;

// Lettura degli SVG con il pacchetto Svg (NuGet): il pacchetto analizza e disegna, qui si
// trasforma il suo albero in forme piatte modificabili (SvgShape) e si conta quello che resta fuori.
class SvgStop { public double Pos; public Color C; public double Alpha = 1; }
/// <summary>
/// Kind stays at its default when there is no paint, otherwise it holds a PaintKind value. Angle is
/// in degrees from Atan2, and stop positions are clamped to 0..1 along the shape's bounding box.
/// </summary>
class SvgPaint { public int Kind; public Color C; public double Alpha = 1; public double Angle; public List<SvgStop> Stops = new List<SvgStop>(); }
/// <summary>
/// Each entry is filled in one of three ways: Image with ImgRect, the text fields, or Path with
/// paints and stroke settings, all in document coordinates. Anchor, Cap and Join are codes: 0 for
/// the SVG default, 1 for middle or round, 2 for end, square or bevel.
/// </summary>
class SvgShape
{
  public Bitmap Image; public RectangleF ImgRect;
  public string Text, Font; public double FontSize, TextX, TextY; public bool Bold, Italic; public int Anchor;
  public GraphicsPath Path; public SvgPaint Fill, Stroke; public double StrokeWidth = 1, Opacity = 1; public int Cap, Join; public double[] Dash; public bool EvenOdd;
}
static class SvgImportData
{
  // Apre un .svg o un .svgz (riconosciuto dai byte gzip, non dall'estensione). Un XML non valido
  // diventa un messaggio del programma, che i chiamanti mostrano nella finestra di avviso.
  internal static SvgDocument Open(string path)
  {
    // The whole file is read so its first two bytes can be checked for the gzip signature; a file
    // of two bytes or fewer goes on as plain XML.
    byte[] b = File.ReadAllBytes(path);
    if (b.Length > 2 && b[0] == 0x1f && b[1] == 0x8b)
      using (var gz = new GZipStream(new MemoryStream(b), CompressionMode.Decompress)) using (var ms = new MemoryStream()) { gz.CopyTo(ms); b = ms.ToArray(); }
    // BaseUri come in SvgDocument.Open(path): le immagini con un percorso relativo al file restano leggibili.
    try { var d = SvgDocument.Open<SvgDocument>(new MemoryStream(b)); d.BaseUri = new Uri(Path.GetFullPath(path)); return d; }
    catch (System.Xml.XmlException ex) { throw new Exception("Il file SVG " + Path.GetFileName(path) + " non e' leggibile: l'XML non e' valido (" + ex.Message + ")."); }
  }

  // Nome dell'elemento per l'avviso: SvgForeignObject -> foreignobject.
  static string Tag(SvgElement e) { return e.GetType().Name.Replace("Svg", "").Replace("Element", "").ToLowerInvariant(); }

  /// <summary>
  /// The package's private parent field, read by reflection; WalkUse writes it to make a referenced
  /// element a child of its use for the duration of the walk.
  /// </summary>
  static readonly FieldInfo ParentField = typeof(SvgElement).GetField("_parent", BindingFlags.NonPublic | BindingFlags.Instance);

  /// <summary>
  /// State shared by the whole walk. Clip is an axis-aligned rectangle in document space that
  /// nested clips only narrow. MaskM is the transform in force where Mask was declared, and Skipped
  /// keeps each warning label once, sorted.
  /// </summary>
  class Ctx
  {
    public ISvgRenderer R; public List<SvgShape> Out = new List<SvgShape>(); public SortedSet<string> Skipped = new SortedSet<string>();
    public RectangleF? Clip; public SvgMask Mask; public Matrix MaskM;
  }

  public static List<SvgShape> Load(string path)
  {
    var doc = Open(path);
    // The 1x1 bitmap only provides a renderer whose transform stack and unit conversions the walk
    // reads; nothing is drawn on it.
    using (var bmp = new Bitmap(1, 1)) using (var r = Svg.SvgRenderer.FromImage(bmp))
    {
      r.SetBoundable(doc);
      var c = new Ctx { R = r };
      // Starts at full opacity, and group opacities multiply into it on the way down.
      Walk(doc, c, 1);
      // Empty when nothing was skipped, otherwise a sorted list such as "non importati: filtri,
      // maschere".
      Vec.LastWarning = c.Skipped.Count == 0 ? "" : "non importati: " + string.Join(", ", c.Skipped);
      return c.Out;
    }
  }

  // Visita un elemento con le trasformazioni del pacchetto (ISvgTransformable.PushTransforms: transform,
  // viewBox del documento e dei simboli, x/y di use); op e' l'opacita' dei gruppi che lo contengono.
  static void Walk(SvgElement e, Ctx c, double op)
  {
    // These elements are reached only through references. A symbol is walked only while WalkUse
    // has made a use its parent.
    if (e is SvgDefinitionList || e is SvgPaintServer || e is SvgClipPath || e is SvgMask || e is SvgMarker || e is SvgGradientStop || (e is SvgSymbol && !(e.Parent is SvgUse))) return;
    var v = e as SvgVisualElement;
    // A hidden element drops its whole subtree.
    if (v != null && (!v.Visible || v.Display == "none")) return;
    // Non-visual elements other than fragments: descriptive ones are ignored silently, and
    // anything else is reported by its tag.
    if (v == null && !(e is SvgFragment)) { if (e is SvgUnknownElement || e is SvgDescription || e is SvgTitle || e is SvgDocumentMetadata || e.GetType().Name == "SvgStyle" || e is SvgScript) return; c.Skipped.Add(Tag(e)); return; }
    var t = (ISvgTransformable)e;
    // Saved so that a clip or mask set below affects only this element and its descendants; the
    // finally block restores them even when a child throws.
    var oldClip = c.Clip; var oldMask = c.Mask; var oldMaskM = c.MaskM;
    // Every Map method reads the combined matrix from c.R.Transform, so it must be pushed before
    // them.
    t.PushTransforms(c.R);
    try
    {
      if (v != null && v.Filter != null) c.Skipped.Add("filtri");
      if (v != null && v.ClipPath != null) ApplyClip(v, c);
      string mask;
      // Read from the raw attribute: url('#m1') becomes #m1 for the lookup. MaskM records the
      // transform here so ApplyMask can place the mask later.
      if (e.TryGetAttribute("mask", out mask) && mask.StartsWith("url(")) { c.Mask = e.OwnerDocument.GetElementById(mask.Substring(4).TrimEnd(')').Trim('\'', '"')) as SvgMask; c.MaskM = c.R.Transform; }
      // Clamped to 0..1 and multiplied in, so 0.5 inside 0.5 gives 0.25; text applies its own
      // opacity in AddText instead.
      if (v != null && !(e is SvgFragment) && !(e is SvgTextBase)) op *= Math.Max(0, Math.Min(1, v.Opacity));
      if (e is SvgUse) WalkUse((SvgUse)e, c, op);
      else if (e is SvgTextBase) MapText((SvgTextBase)e, c, op);
      else if (e is SvgImage) MapImage((SvgImage)e, c, op);
      // Di uno switch vale solo la prima alternativa (quella che non e' foreignObject, come in Illustrator).
      else if (e is SvgSwitch) { var k = e.Children.FirstOrDefault(x => x is SvgVisualElement && !(x is SvgForeignObject)); if (k != null) Walk(k, c, op); }
      else if (e is SvgGroup || e is SvgFragment || e is SvgSymbol || e.GetType().Name == "SvgAnchor") foreach (var k in e.Children) Walk(k, c, op);
      else if (e is SvgPathBasedElement) MapPath(v, c, op);
      else c.Skipped.Add(Tag(e));
    }
    finally { t.PopTransforms(c.R); c.Clip = oldClip; c.Mask = oldMask; c.MaskM = oldMaskM; }
  }

  // Come SvgUse.RenderChildren del pacchetto: scala del viewBox di riferimento e stili ereditati dall'use.
  static void WalkUse(SvgUse u, Ctx c, double op)
  {
    // The reference is resolved by id in the owning document, and a missing or non-visual target
    // draws nothing.
    var el = u.ReferencedElement == null ? null : u.OwnerDocument.GetElementById(u.ReferencedElement.ToString()) as SvgVisualElement;
    if (el == null || el.ParentsAndSelf.Contains(u)) return;
    float ew = u.Width.ToDeviceValue(c.R, UnitRenderingType.Horizontal, u), eh = u.Height.ToDeviceValue(c.R, UnitRenderingType.Vertical, u);
    var vb = el is SvgSymbol ? ((SvgSymbol)el).ViewBox : SvgViewBox.Empty;
    var m = c.R.Transform;
    // The symbol's viewBox is stretched onto the use's size and prepended, so it acts before the
    // current transform; a 10x10 viewBox used at 20x40 scales by 2 and 4.
    if (ew > 0 && eh > 0 && vb != SvgViewBox.Empty && Math.Abs(ew - vb.Width) > float.Epsilon && Math.Abs(eh - vb.Height) > float.Epsilon) c.R.ScaleTransform(ew / vb.Width, eh / vb.Height, MatrixOrder.Prepend);
    var parent = el.Parent;
    // Reparenting makes inherited styles come from the use, and child paths are invalidated so
    // they are rebuilt under it; the finally block restores parent, paths and transform.
    ParentField.SetValue(el, u); el.InvalidateChildPaths();
    try { Walk(el, c, op); }
    finally { ParentField.SetValue(el, parent); el.InvalidateChildPaths(); c.R.Transform = m; }
  }

  // Ritaglio: se ne tiene il rettangolo d'ingombro; una forma tutta fuori si scarta, un'immagine
  // a cavallo si ritaglia, un tracciato a cavallo resta intero (avviso).
  static void ApplyClip(SvgVisualElement v, Ctx c)
  {
    var cp = v.OwnerDocument.GetElementById(v.ClipPath.ToString()) as SvgClipPath;
    if (cp == null) return;
    var gp = new GraphicsPath();
    var m = c.R.Transform;
    // With objectBoundingBox units the clip children use 0..1 coordinates, so the unit square is
    // first mapped onto the element's bounds.
    if (cp.ClipPathUnits == SvgCoordinateUnits.ObjectBoundingBox) { var bb = v.Bounds; m.Translate(bb.X, bb.Y); m.Scale(bb.Width, bb.Height); }
    foreach (var k in cp.Children.OfType<SvgVisualElement>())
    {
      var p = k.Path(c.R); if (p == null || p.PointCount == 0) continue;
      // The clone keeps the package's cached path untouched; each child's own transform acts
      // first, then the clip matrix.
      p = (GraphicsPath)p.Clone(); var km = m.Clone(); if (k.Transforms != null) km.Multiply(k.Transforms.GetMatrix()); p.Transform(km); gp.AddPath(p, false);
    }
    if (gp.PointCount == 0) return;
    var r = gp.GetBounds();
    // The clip only shrinks: (0,0,100,100) intersected with (50,50,100,100) leaves (50,50,50,50).
    c.Clip = c.Clip.HasValue ? RectangleF.Intersect(c.Clip.Value, r) : r;
  }

  // Vero se la forma resta (almeno in parte) dentro il ritaglio in corso.
  static bool InClip(RectangleF b, Ctx c)
  {
    if (!c.Clip.HasValue) return true;
    var k = c.Clip.Value;
    // Edges that only touch count as inside, so a shape lying exactly on the clip border is kept.
    return b.Right >= k.Left && b.Left <= k.Right && b.Bottom >= k.Top && b.Top <= k.Bottom;
  }

  static void MapPath(SvgVisualElement v, Ctx c, double op)
  {
    var p = v.Path(c.R);
    if (p == null || p.PointCount == 0) return;
    p = (GraphicsPath)p.Clone();
    var m = c.R.Transform;
    // Bounds before transforming feed objectBoundingBox gradients; the transformed bounds are used
    // for clipping and for spreading gradients.
    var local = p.GetBounds();
    p.Transform(m);
    var b = p.GetBounds();
    if (!InClip(b, c)) return;
    // A shape that crosses the clip by more than half a unit is kept whole, with only a warning.
    if (c.Clip.HasValue && !RectangleF.Inflate(c.Clip.Value, 0.5f, 0.5f).Contains(b)) c.Skipped.Add("ritagli parziali");
    if (c.Mask != null) c.Skipped.Add("maschere");
    string mk;
    foreach (var a in new[] { "marker-start", "marker-mid", "marker-end" }) if (v.TryGetAttribute(a, out mk) && mk != "none") c.Skipped.Add("marcatori");
    var s = new SvgShape { Path = p, Opacity = op, EvenOdd = v.FillRule == SvgFillRule.EvenOdd };
    s.Fill = Paint(v.Fill, v, v.FillOpacity, m, local, b, true, c);
    s.Stroke = Paint(v.Stroke, v, v.StrokeOpacity, m, local, b, false, c);
    // Stroke widths and dashes follow the average scale, so under a non-uniform scale the stroke
    // is an approximation.
    double k = Scale(m);
    s.StrokeWidth = v.StrokeWidth.ToDeviceValue(c.R, UnitRenderingType.Other, v) * k;
    s.Cap = v.StrokeLineCap == SvgStrokeLineCap.Round ? 1 : v.StrokeLineCap == SvgStrokeLineCap.Square ? 2 : 0;
    s.Join = v.StrokeLineJoin == SvgStrokeLineJoin.Round ? 1 : v.StrokeLineJoin == SvgStrokeLineJoin.Bevel ? 2 : 0;
    // A dash array made only of zeros is treated as a solid line.
    if (v.StrokeDashArray != null && v.StrokeDashArray.Count > 0 && v.StrokeDashArray.Any(u => u.Value > 0)) s.Dash = v.StrokeDashArray.Select(u => u.ToDeviceValue(c.R, UnitRenderingType.Other, v) * k).ToArray();
    c.Out.Add(s);
  }

  // Scala media della matrice (radice del determinante): per spessori e corpi del testo.
  static double Scale(Matrix m) { var e = m.Elements; return Math.Sqrt(Math.Abs(e[0] * e[3] - e[1] * e[2])); }

  /// <summary>
  /// None leaves Kind at its default. An unset paint means black for fills and nothing for strokes,
  /// and a deferred reference that cannot be resolved uses its fallback. Patterns become solid gray
  /// with a warning.
  /// </summary>
  static SvgPaint Paint(SvgPaintServer ps, SvgVisualElement owner, float opacity, Matrix m, RectangleF local, RectangleF box, bool fill, Ctx c)
  {
    var p = new SvgPaint();
    if (ps == null || ps == SvgPaintServer.None) return p;
    if (ps == SvgPaintServer.NotSet) { if (fill) { p.Kind = PaintKind.Solid; p.C = Color.Black; p.Alpha = opacity; } return p; }
    var srv = ps is SvgDeferredPaintServer ? SvgDeferredPaintServer.TryGet<SvgPaintServer>(ps, owner) : ps;
    if (srv == null && ps is SvgDeferredPaintServer) srv = ((SvgDeferredPaintServer)ps).FallbackServer;
    var col = srv as SvgColourServer;
    // Colour alpha is split from RGB and folded into Alpha: fill-opacity 0.5 with colour alpha 128
    // gives about 0.25.
    if (col != null) { if (col == SvgPaintServer.None) return p; p.Kind = PaintKind.Solid; p.C = Color.FromArgb(255, col.Colour); p.Alpha = opacity * col.Colour.A / 255.0; return p; }
    var g = srv as SvgGradientServer;
    if (g == null) { c.Skipped.Add("motivi (pattern)"); p.Kind = PaintKind.Solid; p.C = Color.Gray; p.Alpha = opacity; return p; }
    var sg = g;
    // Follows inheritance until a gradient with stops is found, stopping on a self-reference.
    // Units, transform and endpoints still come from g.
    while (sg.Stops.Count == 0 && sg.InheritGradient != null) { var h = SvgDeferredPaintServer.TryGet<SvgGradientServer>(sg.InheritGradient, owner); if (h == null || h == sg) break; sg = h; }
    foreach (var st in sg.Stops)
    {
      var sc = st.GetColor(owner);
      // Offsets may be percentages or fractions: 50% and 0.5 both give 0.5, and values outside
      // 0..1 are clamped.
      double pos = st.Offset.Type == SvgUnitType.Percentage ? st.Offset.Value / 100 : st.Offset.Value;
      p.Stops.Add(new SvgStop { Pos = Math.Max(0, Math.Min(1, pos)), C = Color.FromArgb(255, sc), Alpha = opacity * st.StopOpacity * sc.A / 255.0 });
    }
    p.Kind = g is SvgRadialGradientServer ? PaintKind.Radial : PaintKind.Linear;
    var lg = g as SvgLinearGradientServer;
    if (lg == null) return p;
    // Estremi del gradiente nello spazio del documento: unita' del riquadro dell'oggetto o dell'utente,
    // gradientTransform, poi la trasformazione dell'elemento.
    var gm = m.Clone();
    if (g.GradientUnits == SvgCoordinateUnits.ObjectBoundingBox) { gm.Translate(local.X, local.Y); gm.Scale(local.Width, local.Height); }
    gm.Multiply(g.GradientTransform == null ? new Matrix() : g.GradientTransform.GetMatrix());
    // In objectBoundingBox units coordinates stay fractions (50% becomes 0.5). Otherwise the
    // package converts them as horizontal or vertical lengths.
    Func<SvgUnit, bool, float> U = (u, hz) => g.GradientUnits == SvgCoordinateUnits.ObjectBoundingBox ? (u.Type == SvgUnitType.Percentage ? u.Value / 100 : u.Value) : u.ToDeviceValue(c.R, hz ? UnitRenderingType.Horizontal : UnitRenderingType.Vertical, owner);
    var pts = new[] { new PointF(U(lg.X1, true), U(lg.Y1, false)), new PointF(U(lg.X2, true), U(lg.Y2, false)) };
    gm.TransformPoints(pts);
    double dx = pts[1].X - pts[0].X, dy = pts[1].Y - pts[0].Y;
    // Coinciding endpoints leave the angle at 0 and the stops as declared.
    if (dx == 0 && dy == 0) return p;
    p.Angle = Math.Atan2(dy, dx) * 180 / Math.PI;
    // Il programma stende il gradiente sull'ingombro della forma lungo l'angolo (come SvgOut):
    // le posizioni delle fermate si riportano su quell'asse.
    double len = Math.Sqrt(dx * dx + dy * dy), ux = dx / len, uy = dy / len;
    // half is half the box's extent along the gradient direction, so the axis from sx,sy crosses
    // the whole box, and a and bb are where the declared endpoints fall on it. For box
    // (0,0,100,50) and a gradient from (0,25) to (50,25): ux=1, half=50, a=0, bb=0.5.
    double half = (Math.Abs(ux) * box.Width + Math.Abs(uy) * box.Height) / 2;
    if (half <= 0) return p;
    double sx = box.X + box.Width / 2 - ux * half, sy = box.Y + box.Height / 2 - uy * half;
    double a = ((pts[0].X - sx) * ux + (pts[0].Y - sy) * uy) / (2 * half), bb = ((pts[1].X - sx) * ux + (pts[1].Y - sy) * uy) / (2 * half);
    // Stops are mapped linearly between a and bb, so in that example a stop at 1 lands at 0.5.
    foreach (var st in p.Stops) st.Pos = Math.Max(0, Math.Min(1, a + st.Pos * (bb - a)));
    return p;
  }

  static void MapText(SvgTextBase t, Ctx c, double op)
  {
    // Only a positive, axis-aligned scale keeps text as text; anything else becomes the glyph
    // outline through MapPath.
    var m = c.R.Transform; var e = m.Elements;
    // Un testo ruotato o inclinato non ha equivalente in TextObj: diventa il suo contorno.
    if (Math.Abs(e[1]) > 1e-4 || Math.Abs(e[2]) > 1e-4 || e[0] <= 0 || e[3] <= 0) { MapPath(t, c, op); return; }
    // Only tspans with their own x or y start a separate run; the rest stay in the parent's text.
    var spans = t.Children.OfType<SvgTextSpan>().Where(s => s.X.Count > 0 || s.Y.Count > 0).ToList();
    if (spans.Count == 0) { AddText(t, t.Text, t, c, op); return; }
    // With positioned spans, the parent keeps only its direct character content, so span text is
    // not repeated.
    string own = string.Concat(t.Nodes.OfType<SvgContentNode>().Select(n => n.Content));
    AddText(t, own, t, c, op);
    foreach (var s in spans) AddText(s, s.Text, t, c, op);
  }

  static void AddText(SvgTextBase t, string text, SvgTextBase parent, Ctx c, double op)
  {
    // Whitespace runs collapse to single spaces and the ends are trimmed; null or blank text adds
    // nothing.
    text = string.Join(" ", (text ?? "").Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
    if (text.Length == 0) return;
    var m = c.R.Transform;
    // Anchor point: the element's first x, else the parent's, else 0, plus the first dx, and y
    // likewise; later list values are not read.
    var pos = new[] { new PointF(
      (t.X.Count > 0 ? t.X[0] : parent.X.Count > 0 ? parent.X[0] : new SvgUnit(0)).ToDeviceValue(c.R, UnitRenderingType.Horizontal, t) + (t.Dx.Count > 0 ? t.Dx[0].ToDeviceValue(c.R, UnitRenderingType.Horizontal, t) : 0),
      (t.Y.Count > 0 ? t.Y[0] : parent.Y.Count > 0 ? parent.Y[0] : new SvgUnit(0)).ToDeviceValue(c.R, UnitRenderingType.Vertical, t) + (t.Dy.Count > 0 ? t.Dy[0].ToDeviceValue(c.R, UnitRenderingType.Vertical, t) : 0)) };
    m.TransformPoints(pos);
    // Clipping is decided on the anchor point alone.
    if (c.Clip.HasValue && !c.Clip.Value.Contains(pos[0])) return;
    var w = t.FontWeight;
    // Only the first family is kept, without quotes; generic families and an empty name fall back
    // to Arial.
    string fam = (t.FontFamily ?? "").Split(',')[0].Trim().Trim('\'', '"');
    var s = new SvgShape
    {
      Text = text, Font = fam.Length == 0 || fam == "serif" || fam == "sans-serif" || fam == "monospace" ? "Arial" : fam,
      FontSize = t.FontSize.ToDeviceValue(c.R, UnitRenderingType.Vertical, t) * Scale(m),
      Bold = w == SvgFontWeight.Bold || w == SvgFontWeight.Bolder || w == SvgFontWeight.W600 || w == SvgFontWeight.W700 || w == SvgFontWeight.W800 || w == SvgFontWeight.W900,
      Italic = t.FontStyle == SvgFontStyle.Italic || t.FontStyle == SvgFontStyle.Oblique,
      TextX = pos[0].X, TextY = pos[0].Y, Anchor = t.TextAnchor == SvgTextAnchor.Middle ? 1 : t.TextAnchor == SvgTextAnchor.End ? 2 : 0,
      Opacity = op * Math.Max(0, Math.Min(1, t.Opacity))
    };
    // A size that is zero or negative after conversion becomes 16.
    if (s.FontSize <= 0) s.FontSize = 16;
    // A square of the font size above the baseline serves as the text's box for gradient fills.
    var b = new RectangleF(pos[0].X, pos[0].Y - (float)s.FontSize, (float)s.FontSize, (float)s.FontSize);
    s.Fill = Paint(t.Fill, t, t.FillOpacity, m, b, b, true, c);
    if (t.Stroke != null && t.Stroke != SvgPaintServer.None) c.Skipped.Add("contorni dei testi");
    c.Out.Add(s);
  }

  static void MapImage(SvgImage im, Ctx c, double op)
  {
    // A null result and a non-Image result are reported under different labels.
    var src = im.GetImage() as Image;
    if (src == null) { c.Skipped.Add(im.GetImage() == null ? "immagini esterne o illeggibili" : "immagini SVG annidate"); return; }
    float x = im.X.ToDeviceValue(c.R, UnitRenderingType.Horizontal, im), y = im.Y.ToDeviceValue(c.R, UnitRenderingType.Vertical, im);
    float w = im.Width.ToDeviceValue(c.R, UnitRenderingType.Horizontal, im), h = im.Height.ToDeviceValue(c.R, UnitRenderingType.Vertical, im);
    // A missing width or height takes the bitmap's pixel size.
    if (w <= 0) w = src.Width; if (h <= 0) h = src.Height;
    // preserveAspectRatio: con un allineamento (il predefinito) l'immagine sta intera e centrata.
    if (im.AspectRatio == null || im.AspectRatio.Align != SvgPreserveAspectRatio.none)
    {
      // Meet scaling: a 200x100 bitmap in a 100x100 box gets k=0.5, becomes 100x50 and moves down
      // by 25.
      float k = Math.Min(w / src.Width, h / src.Height);
      x += (w - src.Width * k) / 2; y += (h - src.Height * k) / 2; w = src.Width * k; h = src.Height * k;
    }
    // The source is copied into a 32-bit ARGB bitmap that the shape owns, so the mask, flips and
    // crop can change its pixels.
    var bmp = new Bitmap(src.Width, src.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
    using (var g = Graphics.FromImage(bmp)) g.DrawImage(src, 0, 0, src.Width, src.Height);
    var m = c.R.Transform;
    if (c.Mask != null) ApplyMask(bmp, new RectangleF(x, y, w, h), m, c);
    var e = m.Elements;
    // A rotation keeps only the axis-aligned box of the two transformed corners.
    if (Math.Abs(e[1]) > 1e-4 || Math.Abs(e[2]) > 1e-4) c.Skipped.Add("rotazione delle immagini");
    var pts = new[] { new PointF(x, y), new PointF(x + w, y + h) };
    m.TransformPoints(pts);
    // A mirrored matrix mirrors the pixels, since the rectangle below is normalized.
    if (e[0] < 0) bmp.RotateFlip(RotateFlipType.RotateNoneFlipX);
    if (e[3] < 0) bmp.RotateFlip(RotateFlipType.RotateNoneFlipY);
    var r = RectangleF.FromLTRB(Math.Min(pts[0].X, pts[1].X), Math.Min(pts[0].Y, pts[1].Y), Math.Max(pts[0].X, pts[1].X), Math.Max(pts[0].Y, pts[1].Y));
    if (!InClip(r, c)) return;
    if (c.Clip.HasValue && !c.Clip.Value.Contains(r))
    {
      // Ritaglio rettangolare: si tengono solo i pixel dentro il riquadro.
      var k = RectangleF.Intersect(r, c.Clip.Value);
      // The clip is converted to pixels in proportion: r (0,0,100,100) over a 200x200 bitmap with
      // clip (50,0,100,100) keeps 100 pixel columns starting at x=100.
      var px = Rectangle.Round(new RectangleF((k.X - r.X) / r.Width * bmp.Width, (k.Y - r.Y) / r.Height * bmp.Height, k.Width / r.Width * bmp.Width, k.Height / r.Height * bmp.Height));
      px.Intersect(new Rectangle(0, 0, bmp.Width, bmp.Height));
      if (px.Width < 1 || px.Height < 1) return;
      // The cropped copy replaces the bitmap, which is disposed, and the rectangle shrinks to the
      // visible part.
      var cut = bmp.Clone(px, bmp.PixelFormat); bmp.Dispose(); bmp = cut; r = k;
    }
    c.Out.Add(new SvgShape { Image = bmp, ImgRect = r, Opacity = op });
  }

  // La maschera (luminanza per alfa) si disegna con il pacchetto sui pixel dell'immagine e ne
  // moltiplica l'alfa.
  static void ApplyMask(Bitmap bmp, RectangleF rect, Matrix imgM, Ctx c)
  {
    using (var mb = new Bitmap(bmp.Width, bmp.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
    {
      using (var mr = Svg.SvgRenderer.FromImage(mb))
      {
        var inv = imgM.Clone(); inv.Invert();
        // Mask coordinates go through the transform at the mask's element, then back through the
        // inverse of the image transform into image space. They are then shifted and scaled onto
        // the bitmap's pixel grid.
        var t = c.MaskM.Clone();
        t.Multiply(inv, MatrixOrder.Append);
        t.Translate(-rect.X, -rect.Y, MatrixOrder.Append);
        t.Scale(bmp.Width / rect.Width, bmp.Height / rect.Height, MatrixOrder.Append);
        mr.SetBoundable(c.Mask.OwnerDocument);
        mr.Transform = t;
        // Only visual children of the mask are drawn.
        foreach (var k in c.Mask.Children.OfType<SvgVisualElement>()) k.RenderElement(mr);
      }
      var rc = new Rectangle(0, 0, bmp.Width, bmp.Height);
      var fmt = System.Drawing.Imaging.PixelFormat.Format32bppArgb;
      var bd = bmp.LockBits(rc, System.Drawing.Imaging.ImageLockMode.ReadWrite, fmt); var md = mb.LockBits(rc, System.Drawing.Imaging.ImageLockMode.ReadOnly, fmt);
      try
      {
        int n = bmp.Width * bmp.Height; var px = new int[n]; var mp = new int[n];
        System.Runtime.InteropServices.Marshal.Copy(bd.Scan0, px, 0, n); System.Runtime.InteropServices.Marshal.Copy(md.Scan0, mp, 0, n);
        for (int i = 0; i < n; i++)
        {
          Color p = Color.FromArgb(px[i]), q = Color.FromArgb(mp[i]);
          // Luminance times mask alpha: an opaque gray of 128 gives about 0.502, so a pixel alpha
          // of 200 becomes 100.
          double lum = (0.2125 * q.R + 0.7154 * q.G + 0.0721 * q.B) / 255 * q.A / 255;
          // Keeps the pixel's RGB and replaces only its alpha.
          px[i] = Color.FromArgb((int)Math.Round(p.A * lum), p).ToArgb();
        }
        // Only the image bitmap is written back; the mask bitmap is read-only.
        System.Runtime.InteropServices.Marshal.Copy(px, 0, bd.Scan0, n);
      }
      finally { bmp.UnlockBits(bd); mb.UnlockBits(md); }
    }
  }
}

// Disegno di un SVG come immagine (immagine piazzata, riempimento con immagine): tutto dal pacchetto.
class SvgRenderer
{
  /// <summary>
  /// Size taken from the document's dimensions when it is opened.
  /// </summary>
  public double Width, Height;
  SvgDocument doc;
  public SvgRenderer(string path)
  {
    doc = SvgImportData.Open(path);
    var sz = doc.GetDimensions();
    Width = sz.Width; Height = sz.Height;
  }
  public Bitmap Render(int maxSide)
  {
    // The longer side becomes maxSide: 200x100 with maxSide 50 gives k=0.25 and 50x25. Max(1, ...)
    // avoids dividing by zero and drawing zero pixels.
    double k = maxSide / Math.Max(1, Math.Max(Width, Height));
    return doc.Draw((int)Math.Max(1, Math.Round(Width * k)), (int)Math.Max(1, Math.Round(Height * k)));
  }
}
