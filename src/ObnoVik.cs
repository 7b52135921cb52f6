/*
 * Provides the shape-combining operations of a drawing document and the paint, stroke and path
 * models that shapes are built from, together with their JSON round trip. A boolean operation
 * flattens the selection to vector leaves, with text taken as an outline, and converts them to
 * polygons through PolyBool. It then rebuilds the result as Path shapes whose nodes are relative
 * to a bounding box placed at X/Y, and swaps them into the page item list. PaintDef, StrokeStyle
 * and PathData each offer Clone, ToObj and FromObj. ToObj builds dictionaries and lists ready for
 * Js.Write, and FromObj reads them back through Js accessors that fall back to defaults. PathData
 * also converts to and from GDI+ GraphicsPath for drawing and bounds.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using System.IO.Compression;
using System.Web.Script.Serialization;

internal static class OpsPath {
  // Costruisce uno Shape path dagli anelli (gia' in coordinate canvas) ricavando
  // i nodi e il riquadro, e copiando riempimento, tratto e opacita'
  // dalla forma sorgente.
  static ShapeObj MakePath(Doc d, IEnumerable<PointF[]> rings, ShapeObj style,
      string name) {
    // The rings are materialized once because they are enumerated several times: by the four
    // Min/Max scans and again by the loop.
    List<PointF[]> rs = rings.ToList();
    if (rs.Count == 0) return null;
    // Bounds span every ring. For example, rings covering (10,20) to (50,60) give X=10, Y=20 and
    // W=H=40, and each node is shifted so that (10,20) becomes (0,0).
    float minX = rs.Min(r => r.Min(p => p.X));
    float minY = rs.Min(r => r.Min(p => p.Y));
    float maxX = rs.Max(r => r.Max(p => p.X));
    float maxY = rs.Max(r => r.Max(p => p.Y));
    PathData pd = new PathData();
    foreach (PointF[] r in rs) {
      // Every ring becomes a closed subpath of straight segments, because the Node constructor
      // sets both handles on the point.
      SubPath s = new SubPath(); s.Closed = true;
      foreach (PointF q in r)
        s.Nodes.Add(new Node(new PointF(q.X - minX, q.Y - minY)));
      pd.Subs.Add(s);
    }
    ShapeObj res = new ShapeObj();
    res.Kind = ShapeKind.Path;
    res.Path = pd;
    res.X = minX; res.Y = minY;
    // The 0.01 floor keeps a flat ring from producing a zero-sized box.
    res.W = Math.Max(0.01, maxX - minX);
    res.H = Math.Max(0.01, maxY - minY);
    res.Fill = style.Fill.Clone(); res.Stroke = style.Stroke.Clone();
    res.Opacity = style.Opacity; res.Name = name; res.EvenOdd = false;
    // The ids are assigned here, so every returned shape already has one before the caller inserts
    // it.
    d.AssignIds(res);
    return res;
  }
  // Foglie vettoriali della selezione (i gruppi vengono espansi). Il testo
  // passa dal contorno; le linee restano fuori.
  static List<Obj> Leaves(Page p, List<Obj> sel, Doc d, int pageNo, int pages,
      out List<Obj> topLevel) {
    // The top-level objects are handed back to Run, which needs them to remove the selection and
    // find its z position.
    topLevel = Ops.TopLevelOrdered(p, sel);
    List<Obj> res = new List<Obj>();
    foreach (Obj o in topLevel) {
      // Flatten expands groups, so each leaf is tested on its own; objects that are neither text
      // nor area shapes are skipped.
      foreach (Obj f in Doc.Flatten(new Obj[] { o })) {
        TextObj tx = f as TextObj;
        if (tx != null) {
          // A text that yields no outline (null) adds nothing.
          ShapeObj ts = Ops.TextToShape(d, tx, pageNo, pages);
          if (ts != null) res.Add(ts);
        } else if (f is ShapeObj && ((ShapeObj)f).Kind != ShapeKind.Line)
          res.Add(f);
      }
    }
    return res;
  }

  // Unione/Sottrazione/Intersezione/Esclusivo fra due o piu' forme.
  // Le forme risultanti prendono il posto della selezione nello z-order.
  public static List<Obj> Run(Doc d, Page p, List<Obj> sel, int op, int pageNo,
      int pages, out string error) {
    error = null;
    List<Obj> topLevel;
    List<Obj> leaves = Leaves(p, sel, d, pageNo, pages, out topLevel);
    // This check counts leaves before polygon conversion; the check at 85 repeats it after shapes
    // without area have been dropped.
    if (leaves.Count < 2) {
      error = "Seleziona almeno due forme (rettangoli, ellissi, "
        + "poligoni, tracciati o testo).";
      return null;
    }
    List<PolyShape> shapes = new List<PolyShape>();
    List<ShapeObj> srcObjs = new List<ShapeObj>();
    foreach (Obj o in leaves) {
      // srcObjs is kept parallel to shapes so that a polygon index also picks the style of its
      // source. The cast is valid because Leaves only returns ShapeObj.
      PolyShape ps = PolyBool.FromObj(o, 0.05);
      if (ps != null) { shapes.Add(ps); srcObjs.Add((ShapeObj)o); }
    }
    if (shapes.Count < 2) {
      error = "Le forme selezionate non hanno un'area (le linee non si possono unire).";
      return null;
    }
    if (shapes.Count > 30) {
      error = "Troppe forme: massimo 30 alla volta.";
      return null;
    }
    List<PolyRegion> res = PolyBool.Run(shapes, op);
    List<Obj> created = new List<Obj>();
    if (res.Count == 0) {
      // Op 2 is the intersection, so an empty result there means the shapes do not overlap.
      error = (op == 2) ? "Le forme non si sovrappongono." : "Il risultato e' vuoto.";
      return null;
    }
    // Each region takes the style of the source whose index TopIndex returns for its mask. That
    // index is clamped to the last source.
    if (op == 3) {  // pezzi separati: ogni regione diventa una forma
      foreach (PolyRegion rg in res) {
        ShapeObj so = MakePath(d,
          rg.Outer.Concat(rg.Holes),
          srcObjs[Math.Min(srcObjs.Count - 1,
                           PolyBool.TopIndex(rg.Mask))],
          "Pezzo");
        if (so != null) created.Add(so);
      }
    } else {
      // The names are indexed by op, so this branch expects op 0, 1 or 2. Subtraction styles
      // itself after the first source, while the others use the last.
      string[] names = { "Unione", "Sottrazione", "Intersezione" };
      ShapeObj so = MakePath(d,
        res.SelectMany(r => r.Outer.Concat(r.Holes)),
        op == 1 ? srcObjs[0] : srcObjs[srcObjs.Count - 1],
        names[op]);
      if (so != null) created.Add(so);
    }
    // z is the index of the topmost selected object. For example, with selected items at 2, 5 and
    // 7 out of 10, z=7; after removal 7 items remain and z=min(7, 7-3+1)=5. The result therefore
    // lands just above what was below the topmost selected object.
    int z = topLevel.Max(o2 => p.Items.IndexOf(o2));
    foreach (Obj o in topLevel) p.Items.Remove(o);
    z = Math.Min(p.Items.Count, z - topLevel.Count + 1);
    p.Items.InsertRange(Math.Max(0, z), created);
    return created;
  }

  // Ogni forma selezionata con piu' sottopercorsi diventa tante forme indipendenti.
  public static List<Obj> BreakApart(Doc d, Page p, List<Obj> sel) {
    List<Obj> outp = new List<Obj>();
    // Non-shapes, lines and shapes with fewer than two subpaths go into the output unchanged.
    foreach (Obj o in Ops.TopLevelOrdered(p, sel)) {
      ShapeObj s = o as ShapeObj;
      if (s == null || s.Kind == ShapeKind.Line) { outp.Add(o); continue; }
      // The conversion works on a clone, so the original object stays untouched until it is
      // removed.
      ShapeObj src = (ShapeObj)s.Clone();
      src.ToPath();  // rettangoli ed ellissi diventano tracciato
      if (src.Path == null || src.Path.Subs.Count < 2) { outp.Add(o); continue; }
      // The parts are inserted at the original index in subpath order, so together they take the
      // source's place in the z-order.
      int z = p.Items.IndexOf(o);
      p.Items.RemoveAt(z);
      List<Obj> parts = new List<Obj>();
      foreach (SubPath sp in src.Path.Subs) {
        ShapeObj ns = new ShapeObj();
        ns.Kind = ShapeKind.Path;
        ns.Path = new PathData(); ns.Path.Subs.Add(sp.Clone());
        // Each part starts with the source's whole box and transform; Refit then shrinks the box
        // to the part's own subpath.
        ns.X = src.X; ns.Y = src.Y; ns.W = src.W; ns.H = src.H;
        ns.Rot = src.Rot; ns.FlipH = src.FlipH; ns.FlipV = src.FlipV;
        ns.Fill = src.Fill.Clone(); ns.Stroke = src.Stroke.Clone();
        ns.Opacity = src.Opacity; ns.Name = "Parte"; ns.EvenOdd = false;
        Refit(ns);
        d.AssignIds(ns);
        parts.Add(ns); 
      }
      p.Items.InsertRange(z, parts);
      outp.AddRange(parts);
    }
    return outp;
  }

  // Riporta il riquadro locale del tracciato all'origine e sposta X/Y
  // in modo che la forma resti ferma sulla pagina.
  static void Refit(ShapeObj sh) {
    RectangleF b = sh.Path.Bounds();
    // A path with neither width nor height (for example a single point) keeps its current box.
    if (b.Width < 0.0001f && b.Height < 0.0001f) return;
    PointF off = new PointF(b.X, b.Y);
    Matrix m = sh.LocalMatrix();
    PointF[] pts = new PointF[] { off };
    m.TransformPoints(pts);
    PointF o = pts[0];
    m.Dispose();
    sh.Path.Transform(delegate(PointF q) {
      return new PointF(q.X - off.X, q.Y - off.Y);
    });
    sh.W = Math.Max(0.01, b.Width); sh.H = Math.Max(0.01, b.Height);
    sh.X = 0; sh.Y = 0;
    Matrix m2 = sh.LocalMatrix();
    PointF[] pts2 = new PointF[] { new PointF(0, 0) };
    m2.TransformPoints(pts2);
    PointF o2 = pts2[0];
    m2.Dispose();
    sh.X = o.X - o2.X; sh.Y = o.Y - o2.Y;
  }
}
internal static class Js {
  // Il serializer e' creato a ogni uso: ha bisogno di un limite di profondita'
  // e un limite in byte molto generosi (progetti grandi), e condividerlo fra thread non
  // e' sicuro. Le pubbliche restano statiche per non cambiare i chiamanti.
  static JavaScriptSerializer Ser() {
    // MaxJsonLength is raised to the int maximum and RecursionLimit to 400, on a new instance for
    // each call.
    return new JavaScriptSerializer {
      MaxJsonLength = Int32.MaxValue, RecursionLimit = 400
    };
  }
  public static object Parse(string s) { return Ser().DeserializeObject(s); }
  public static string Write(object o) { return Ser().Serialize(o); }

  public static Dictionary<string, object> Obj(object o) {
    return o as Dictionary<string, object>;
  }
  /// <summary>
  /// An object[] already satisfies IList&lt;object&gt; and is returned by the first test. An
  /// ArrayList is copied into a new list, and anything else yields null.
  /// </summary>
  public static IList<object> Arr(object o) {
    IList<object> l = o as IList<object>;
    if (l != null) return l;
    ArrayList al = o as ArrayList;
    if (al != null) return al.Cast<object>().ToList();
    return o as object[];
  }
  /// <summary>
  /// Null, or a value that Convert cannot turn into a double (for example a non-numeric string),
  /// gives def. Strings are parsed with the invariant culture, so "1.5" reads the same under any
  /// locale.
  /// </summary>
  public static double Num(object o, double def) {
    if (o == null) return def;
    try { return Convert.ToDouble(o, CultureInfo.InvariantCulture); }
    catch { return def; }
  }
  /// <summary>
  /// Math.Round uses banker's rounding, so 2.5 becomes 2 and 3.5 becomes 4.
  /// </summary>
  public static int Int(object o, int def) { return (int)Math.Round(Num(o, def)); }
  /// <summary>
  /// Only a real boolean counts; a string such as "true" falls back to def.
  /// </summary>
  public static bool Bool(object o, bool def) {
    return (o is bool) ? (bool)o : def;
  }
  public static string Str(object o, string def) {
    return (o == null) ? def : Convert.ToString(o, CultureInfo.InvariantCulture);
  }
  public static object Get(Dictionary<string, object> d, string k) {
    object v;
    return (d != null && d.TryGetValue(k, out v)) ? v : null;
  }
  /// <summary>
  /// The format is #RRGGBBAA with alpha last, in lowercase hex. For example, red at alpha 128 gives
  /// "#ff000080".
  /// </summary>
  public static string Col(Color c) {
    return "#" + c.R.ToString("x2") + c.G.ToString("x2")
      + c.B.ToString("x2") + c.A.ToString("x2");
  }
  /// <summary>
  /// The first character is skipped without being checked. Seven characters give an opaque colour,
  /// nine or more also read the alpha, and text shorter than seven or with bad hex returns def.
  /// </summary>
  public static Color ColOf(object o, Color def) {
    string s = Str(o, null);
    if (s == null || s.Length < 7) return def;
    try {
      int r = Convert.ToInt32(s.Substring(1, 2), 16),
          g = Convert.ToInt32(s.Substring(3, 2), 16),
          b = Convert.ToInt32(s.Substring(5, 2), 16),
          a = (s.Length >= 9) ? Convert.ToInt32(s.Substring(7, 2), 16) : 255;
      return Color.FromArgb(a, r, g, b);
    } catch { return def; }
  }
  /// <summary>
  /// Numbers are rounded to three decimals before being written to JSON.
  /// </summary>
  public static double R(double v) { return Math.Round(v, 3); }
}

// Effetti su ogni oggetto (sfocatura, alone, ombre interna ed esterna),
// scritti nel progetto.
internal static class FxJson {
  /// <summary>
  /// Writes keys only for active or non-negligible effects, so a blur of 0.01 or less is omitted
  /// and readers must supply defaults for missing keys. The same dictionary is returned so that
  /// calls can be chained.
  /// </summary>
  public static Dictionary<string, object> AddFx(
      this Dictionary<string, object> d, Obj o) {
    if (o.Blur > 0.01) d["blur"] = Js.R(o.Blur);
    if (o.Feather > 0.01) d["feather"] = Js.R(o.Feather);
    if (o.InShadow) d["ish"] = new Dictionary<string, object> {
      { "c", Js.Col(o.InColor) }, { "dx", Js.R(o.InDx) },
      { "dy", Js.R(o.InDy) }, { "b", Js.R(o.InBlur) },
      { "o", Js.R(o.InOpacity) } };
    if (o.Shadow) d["sh"] = new Dictionary<string, object> {
      { "c", Js.Col(o.ShColor) }, { "dx", Js.R(o.ShDx) },
      { "dy", Js.R(o.ShDy) }, { "b", Js.R(o.ShBlur) },
      { "o", Js.R(o.ShOpacity) } };
    return d;
  }
}
internal static class Units {
  /// <summary>
  /// Uses 72 points and 25.4 mm per inch, so 1 pt is about 0.3528 mm and FromMm(210) is about 595.3
  /// pt.
  /// </summary>
  public const double MmPerPt = 25.4 / 72.0;

  public static double ToMm(double pt) { return pt * MmPerPt; }
  public static double FromMm(double mm) { return mm / MmPerPt; }
}
// Fermata di un gradiente: posizione (0..1) e colore.
internal class GradStop {
  public double Pos;
  public Color C;
  public GradStop(double p, Color c) { Pos = p; C = c; }
}
// Riempimento di una forma o colore di un tratto.
internal class PaintDef {
  public int Kind;        // 0 nessuno, 1 pieno, 2 lineare, 3 radiale, 4 immagine
  public Color C = Color.Black;
  /// <summary>
  /// Every new paint starts with a white-to-black pair of stops, even a solid one.
  /// </summary>
  public List<GradStop> Stops = new List<GradStop> {
    new GradStop(0, Color.White), new GradStop(1, Color.Black) };
  public double Angle;    // Gradiente lineare (gradi)
  /// <summary>
  /// The offsets and Zoom are copied by Clone, but ToObj and FromObj carry them only for image
  /// paints.
  /// </summary>
  public double OffX;
  public double OffY;

  public string ImgId = "";
  public int Fit = FitMode.Fill;
  public double Zoom = 1;

  public static PaintDef None() { PaintDef p = new PaintDef(); p.Kind = PaintKind.None; return p; }
  public static PaintDef Solid(Color c) {
    PaintDef p = new PaintDef(); p.Kind = PaintKind.Solid; p.C = c; return p;
  }
  public PaintDef Clone() {
    PaintDef p = new PaintDef(); p.Kind = Kind; p.C = C; p.Angle = Angle;
    p.ImgId = ImgId; p.Fit = Fit; p.Zoom = Zoom; p.OffX = OffX; p.OffY = OffY;
    p.Stops = Stops.Select(s => new GradStop(s.Pos, s.C)).ToList(); return p;
  }
  /// <summary>
  /// For kinds other than solid and image, including None, this returns the first stop; a new None
  /// paint therefore reports white through its default stops. Black is returned only when the list
  /// is empty.
  /// </summary>
  public Color Main {
    get { return Kind == PaintKind.Solid ? C : Kind == PaintKind.Image ? Color.Gray : Stops.Count > 0 ? Stops[0].C : Color.Black; }
  }

  /// <summary>
  /// k, c and a are always written, even for None; stops are written only for gradients and image
  /// settings only for images.
  /// </summary>
  public Dictionary<string, object> ToObj() {
    Dictionary<string, object> d = new Dictionary<string, object> {
      { "k", Kind }, { "c", Js.Col(C) }, { "a", Angle }
    };
    if (Kind == PaintKind.Linear || Kind == PaintKind.Radial)
      d["s"] = Stops.Select(s => (object)new object[] { Js.R(s.Pos),
        Js.Col(s.C) }).ToList();
    if (Kind == PaintKind.Image) {
      d["img"] = ImgId; d["fit"] = Fit;
      d["zoom"] = Js.R(Zoom); d["ox"] = Js.R(OffX); d["oy"] = Js.R(OffY);
    }
    return d;
  }
  /// <summary>
  /// A non-dictionary input gives a None paint.
  /// </summary>
  public static PaintDef FromObj(object o) {
    Dictionary<string, object> d = Js.Obj(o);
    if (d == null) return None();
    PaintDef p = new PaintDef();
    p.Kind = Js.Int(Js.Get(d, "k"), 0);
    p.C = Js.ColOf(Js.Get(d, "c"), Color.Black);
    p.Angle = Js.Num(Js.Get(d, "a"), 0);
    if (p.Kind == PaintKind.Image) {
      p.ImgId = Js.Str(Js.Get(d, "img"), "");
      p.Fit = Js.Int(Js.Get(d, "fit"), FitMode.Fill);
      p.Zoom = Js.Num(Js.Get(d, "zoom"), 1);
      p.OffX = Js.Num(Js.Get(d, "ox"), 0); p.OffY = Js.Num(Js.Get(d, "oy"), 0);
    }
    // Stops are read whenever "s" is present, whatever the kind. Each entry is a [position,
    // colour] pair, and a list of fewer than two stops is replaced by the default pair.
    IList<object> st = Js.Arr(Js.Get(d, "s"));
    if (st != null) {
      p.Stops = new List<GradStop>();
      foreach (object so in st) {
        IList<object> sa = Js.Arr(so);
        p.Stops.Add(new GradStop(Js.Num(sa[0], 0), Js.ColOf(sa[1], Color.Black)));
      }
      if (p.Stops.Count < 2) p.Stops = new List<GradStop> {
        new GradStop(0, Color.White), new GradStop(1, Color.Black) };
    }
    return p;
  }
}
// Stile di un tratto.
internal class StrokeStyle {
  /// <summary>
  /// A new stroke has no paint, so it is not Active until a paint is set.
  /// </summary>
  public PaintDef P = PaintDef.None();
  public double W = 1.0;
  public int Cap, Join;
  public string Dash = "";  // Trattino, "" = continuo

  public StrokeStyle Clone() {
    StrokeStyle s = new StrokeStyle(); s.P = P.Clone(); s.W = W;
    s.Cap = Cap; s.Join = Join; s.Dash = Dash; return s;
  }
  public bool Active { get { return P.Kind != PaintKind.None && W > 0; } }
  // Lunghezze del trattino (null = continuo)
  public float[] DashArray() {
    // Numeri separati da spazi o virgole, letti con la cultura invariante.
    List<float> vals = new List<float>();
    foreach (string t in (Dash ?? "").Split(
        new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)) {
      float v;
      if (float.TryParse(t, NumberStyles.Float,
          CultureInfo.InvariantCulture, out v) && v > 0) vals.Add(v);
    }
    if (vals.Count % 2 == 1) vals.AddRange(vals.ToList());
    return vals.Count > 0 ? vals.ToArray() : null;
  }
  public Dictionary<string, object> ToObj() {
    return new Dictionary<string, object> {
      { "p", P.ToObj() }, { "w", W }, { "cap", Cap }, { "join", Join },
      { "dash", Dash }
    };
  }
  public static StrokeStyle FromObj(object o) {
    Dictionary<string, object> d = Js.Obj(o);
    StrokeStyle s = new StrokeStyle();
    if (d == null) return s;
    s.P = PaintDef.FromObj(Js.Get(d, "p"));
    s.W = Js.Num(Js.Get(d, "w"), 1);
    s.Cap = Js.Int(Js.Get(d, "cap"), 0);
    s.Join = Js.Int(Js.Get(d, "join"), 0);
    s.Dash = Js.Str(Js.Get(d, "dash"), "");
    return s;
  }
}
// Nodo di un percorso vettoriale (come i punti di ancoraggio in Illustrator).
internal class Node {
  /// <summary>
  /// The handles are absolute points in the same space as P, not offsets; HasIn and HasOut compare
  /// them with P within 0.0001.
  /// </summary>
  public PointF P;
  public PointF In, Out;   // Maniglie; se sono nel punto il segmento e' retto
  public bool Smooth;

  /// <summary>
  /// A new node has both handles on its point, which makes it a corner with straight neighbouring
  /// segments.
  /// </summary>
  public Node(PointF p) { P = p; In = p; Out = p; }
  public Node Clone() { Node n = new Node(P); n.In = In; n.Out = Out; n.Smooth = Smooth; return n; }
  public bool HasIn { get { return Math.Abs(In.X - P.X) > 0.0001 || Math.Abs(In.Y - P.Y) > 0.0001; } }
  public bool HasOut { get { return Math.Abs(Out.X - P.X) > 0.0001 || Math.Abs(Out.Y - P.Y) > 0.0001; } }
}

// Sottopercorso: serie di nodi, chiuso oppure no.
internal class SubPath {
  public List<Node> Nodes = new List<Node>();
  public bool Closed;

  public SubPath Clone() {
    SubPath s = new SubPath(); s.Nodes = Nodes.Select(n => n.Clone()).ToList(); s.Closed = Closed; return s;
  }
}

// Tracciato vettoriale: piu' sottopercorsi (ogni buco e' un sottopercorso chiuso).
internal class PathData {
  public List<SubPath> Subs = new List<SubPath>();

  public PathData Clone() {
    PathData p = new PathData(); p.Subs = Subs.Select(s => s.Clone()).ToList(); return p;
  }
  /// <summary>
  /// A path counts as empty when it has no subpaths or when every subpath has zero nodes.
  /// </summary>
  public bool Empty { get { return Subs.Count == 0 || Subs.All(s => s.Nodes.Count == 0); } }

  // Trasforma tutti i punti del tracciato; f viene chiamata con i punti locali.
  public void Transform(Func<PointF, PointF> f) {
    foreach (SubPath s in Subs) foreach (Node n in s.Nodes) {
      n.P = f(n.P); n.In = f(n.In); n.Out = f(n.Out);
    }
  }
  /// <summary>
  /// A closed subpath of n nodes draws n segments, the last one wrapping back to node 0 through the
  /// modulo, while an open one draws n-1. A segment is a straight line only when a.Out and b.In
  /// both sit on their anchors. The caller must dispose the returned path.
  /// </summary>
  public GraphicsPath ToGraphicsPath(bool evenOdd = false) {
    // Alternate is the even-odd fill rule and Winding the nonzero rule.
    GraphicsPath gp = new GraphicsPath(evenOdd ? FillMode.Alternate : FillMode.Winding);
    foreach (SubPath s in Subs) {
      if (s.Nodes.Count == 0) continue;
      gp.StartFigure();
      int n = s.Nodes.Count;
      int segs = s.Closed ? n : n - 1;
      for (int i = 0; i < segs; i++) {
        Node a = s.Nodes[i], b = s.Nodes[(i + 1) % n];
        if (!a.HasOut && !b.HasIn) gp.AddLine(a.P, b.P);
        else gp.AddBezier(a.P, a.Out, b.In, b.P);
      }
      if (s.Closed) gp.CloseFigure();
    }
    return gp;
  }
  public RectangleF Bounds() {
    using (GraphicsPath gp = ToGraphicsPath(false)) {
      // A path with no points gives RectangleF.Empty instead of calling GetBounds.
      if (gp.PointCount == 0) return RectangleF.Empty;
      return gp.GetBounds();
    }
  }
  // GraphicsPath -> PathData (anche i tracciati con cubici rimangono editabili)
  public static PathData FromGraphicsPath(GraphicsPath gp) {
    PathData pd = new PathData();
    if (gp.PointCount == 0) return pd;
    PointF[] pts = gp.PathPoints;
    byte[] ty = gp.PathTypes;
    SubPath cur = null;
    for (int i = 0; i < pts.Length; i++) {
      // The mask 7 strips the marker and close flags, leaving only the point type.
      int t = ty[i] & 7;
      if (t == 0) { cur = new SubPath(); cur.Nodes.Add(new Node(pts[i])); pd.Subs.Add(cur); }
      else if (t == 1) cur.Nodes.Add(new Node(pts[i]));
      else if (t == 3 && i + 2 < pts.Length) {
        cur.Nodes[cur.Nodes.Count - 1].Out = pts[i];
        Node nn = new Node(pts[i + 2]); nn.In = pts[i + 1];
        // The index skips the rest of the triple, so the close flag below is read from the curve's
        // end point.
        cur.Nodes.Add(nn); i += 2;
      }
      if ((ty[i] & (int)PathPointType.CloseSubpath) != 0 && cur != null) {
        cur.Closed = true;
        if (cur.Nodes.Count > 1) {
          Node first = cur.Nodes[0], last = cur.Nodes[cur.Nodes.Count - 1];
          // When the figure ends on its start point within 0.001, the duplicate last node is
          // dropped because Closed already draws the wrap segment, and its incoming handle moves
          // to the first node.
          if (Math.Abs(first.P.X - last.P.X) < 0.001 && Math.Abs(first.P.Y - last.P.Y) < 0.001) {
            if (last.HasIn) first.In = last.In;   // mantiene la maniglia d'ingresso
            cur.Nodes.RemoveAt(cur.Nodes.Count - 1);
          }
        }
      }
    }
    return pd;
  }

  /// <summary>
  /// Each subpath is written as {c: closed, n: [[px, py, inX, inY, outX, outY, smooth 0/1], ...]},
  /// with coordinates rounded to three decimals.
  /// </summary>
  public object ToObj() {
    return Subs.Select(s => (object)new Dictionary<string, object> {
      { "c", s.Closed },
      { "n", s.Nodes.Select(n => (object)new object[] { Js.R(n.P.X), Js.R(n.P.Y),
        Js.R(n.In.X), Js.R(n.In.Y), Js.R(n.Out.X), Js.R(n.Out.Y),
        n.Smooth ? 1 : 0 }).ToList() } }).ToList();
  }
  public static PathData FromObj(object o) {
    PathData pd = new PathData();
    IList<object> L = Js.Arr(o);
    if (L == null) return pd;
    foreach (object so in L) {
      Dictionary<string, object> sd = Js.Obj(so);
      // A missing or non-boolean "c" reads as an open subpath; node entries follow the seven-value
      // layout written by ToObj.
      SubPath s = new SubPath(); s.Closed = Js.Bool(Js.Get(sd, "c"), false);
      foreach (object no in Js.Arr(Js.Get(sd, "n"))) {
        IList<object> n = Js.Arr(no);
        Node nd = new Node(new PointF((float)Js.Num(n[0], 0), (float)Js.Num(n[1], 0)));
        nd.In = new PointF((float)Js.Num(n[2], 0), (float)Js.Num(n[3], 0));
        nd.Out = new PointF((float)Js.Num(n[4], 0), (float)Js.Num(n[5], 0));
        nd.Smooth = Js.Num(n[6], 0) > 0;
        s.Nodes.Add(nd);
      }
      pd.Subs.Add(s);
    }
    return pd;
  }
}
