/*
 * Defines the page-object model: the abstract Obj holds the shared box geometry, flags and visual
 * effects, ShapeObj adds vector shapes, and TextSpan and ParaFmt hold text formatting overrides.
 * Each type serializes to a JD dictionary with short keys through the Js helpers. Loading goes
 * through Obj.FromObj, which picks a subclass from the "t" tag and then runs ReadBase followed by
 * ReadSpecific. All geometry comes from LocalMatrix, which maps the local box (0..W, 0..H) onto
 * the page by rotating and flipping about the box centre. Corners, PageBounds and ToLocal are
 * derived from that matrix.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq; using JD = System.Collections.Generic.Dictionary<string, object>;

// ============================================================
//  Model
// ============================================================
abstract class Obj
{
    /// <summary>
    /// Id and Link are copied by CopyBase (used by Clone) but not by CopyFrom, so CopyFrom keeps
    /// the receiver's identity.
    /// </summary>
    public int Id;
    public int Link;
    public string Name = "";
    /// <summary>
    /// W and H default to 100, the same fallback ReadBase uses when the keys are missing.
    /// </summary>
    public double X, Y, W = 100, H = 100, Rot, Opacity = 1;
    public bool FlipH, FlipV, Locked, Hidden;
    public abstract string Type { get; }
    public abstract Obj Clone();
    public bool Shadow; public Color ShColor = Color.Black; public double ShDx = 4, ShDy = 4, ShBlur = 6, ShOpacity = 0.5;
    public double Blur;
    public bool InShadow; public Color InColor = Color.Black; public double InDx = 2, InDy = 2, InBlur = 4, InOpacity = 0.6;
    public double Feather;
    /// <summary>
    /// Blur and feather at or below 0.01 count as off.
    /// </summary>
    public bool HasFx { get { return Shadow || InShadow || Blur > .01 || Feather > .01; } }
    /// <summary>
    /// Copies from o into this, the opposite direction to CopyBase.
    /// </summary>
    public void CopyFx(Obj o)
    {
        Shadow = o.Shadow; ShColor = o.ShColor; ShDx = o.ShDx; ShDy = o.ShDy; ShBlur = o.ShBlur; ShOpacity = o.ShOpacity;
        Blur = o.Blur;
        InShadow = o.InShadow; InColor = o.InColor; InDx = o.InDx; InDy = o.InDy; InBlur = o.InBlur; InOpacity = o.InOpacity;
        Feather = o.Feather;
    }
    /// <summary>
    /// Copies this object's fields into o, including Id and Link, and then its effects through
    /// o.CopyFx(this).
    /// </summary>
    protected void CopyBase(Obj o)
    {
        o.Id = Id; o.Link = Link; o.Name = Name; o.X = X; o.Y = Y; o.W = W; o.H = H; o.Rot = Rot;
        o.FlipH = FlipH; o.FlipV = FlipV; o.Locked = Locked; o.Hidden = Hidden; o.Opacity = Opacity;
        o.CopyFx(this);
    }
    public virtual JD ToObj()
    {
        // Numbers are rounded through Js.R, and FxJson.AddFx appends the effect entries to the
        // same dictionary.
        return FxJson.AddFx(new JD { { "t", Type }, { "id", Id }, { "lk", Link }, { "name", Name }, { "x", Js.R(X) }, { "y", Js.R(Y) }, { "w", Js.R(W) }, { "h", Js.R(H) }, { "rot", Js.R(Rot) }, { "fh", FlipH }, { "fv", FlipV }, { "lock", Locked }, { "hid", Hidden }, { "op", Js.R(Opacity) } }, this);
    }
    protected void ReadBase(JD d)
    {
        Id = Js.Int(Js.Get(d, "id"), 0); Link = Js.Int(Js.Get(d, "lk"), 0); Name = Js.Str(Js.Get(d, "name"), ""); X = Js.Num(Js.Get(d, "x"), 0); Y = Js.Num(Js.Get(d, "y"), 0);
        W = Js.Num(Js.Get(d, "w"), 100); H = Js.Num(Js.Get(d, "h"), 100); Rot = Js.Num(Js.Get(d, "rot"), 0);
        FlipH = Js.Bool(Js.Get(d, "fh"), false); FlipV = Js.Bool(Js.Get(d, "fv"), false);
        Locked = Js.Bool(Js.Get(d, "lock"), false); Hidden = Js.Bool(Js.Get(d, "hid"), false);
        Opacity = Js.Num(Js.Get(d, "op"), 1);
        ReadFx(d);
    }
    void ReadFx(JD d)
    {
        Blur = Js.Num(Js.Get(d, "blur"), 0); Feather = Js.Num(Js.Get(d, "feather"), 0);
        // An inner shadow is switched on only by the presence of an "ish" object. When it is
        // absent, InShadow keeps its current value, which is false on a freshly created object.
        var ish = Js.Obj(Js.Get(d, "ish"));
        if (ish != null)
        {
            InShadow = true; InColor = Js.ColOf(Js.Get(ish, "c"), Color.Black); InDx = Js.Num(Js.Get(ish, "dx"), 2);
            InDy = Js.Num(Js.Get(ish, "dy"), 2); InBlur = Js.Num(Js.Get(ish, "b"), 4); InOpacity = Js.Num(Js.Get(ish, "o"), .6);
        }
        var sh = Js.Obj(Js.Get(d, "sh"));
        if (sh != null)
        {
            Shadow = true; ShColor = Js.ColOf(Js.Get(sh, "c"), Color.Black); ShDx = Js.Num(Js.Get(sh, "dx"), 4);
            ShDy = Js.Num(Js.Get(sh, "dy"), 4); ShBlur = Js.Num(Js.Get(sh, "b"), 6); ShOpacity = Js.Num(Js.Get(sh, "o"), .5);
        }
    }
    /// <summary>
    /// Returns null for a missing or unknown "t" tag. The base fields are read before ReadSpecific,
    /// so subclasses can rely on W and H being set.
    /// </summary>
    public static Obj FromObj(JD d)
    {
        Obj o;
        switch (Js.Str(Js.Get(d, "t"), ""))
        {
            case "shape": o = new ShapeObj(); break;
            case "text": o = new TextObj(); break;
            case "image": o = new ImageObj(); break;
            case "group": o = new GroupObj(); break;
            case "table": o = new TableObj(); break;
            default: return null;
        }
        o.ReadBase(d); o.ReadSpecific(d);
        return o;
    }
    protected abstract void ReadSpecific(JD d);

    // geometry
    public PointF Center { get { return new PointF((float)(X + W / 2), (float)(Y + H / 2)); } }
    /// <summary>
    /// Matrix calls prepend by default, so points pass through these steps in reverse order: shift
    /// the centre to the origin, flip, rotate, then move to the page centre. Example: X=0, Y=0,
    /// W=100, H=50, Rot=90 sends local (0,0) to (-50,-25), then to (25,-50), then to (75,-25). The
    /// caller must dispose the returned matrix.
    /// </summary>
    public Matrix LocalMatrix()
    {
        var m = new Matrix();
        m.Translate((float)(X + W / 2), (float)(Y + H / 2));
        m.Rotate((float)Rot);
        m.Scale(FlipH ? -1 : 1, FlipV ? -1 : 1);
        m.Translate((float)(-W / 2), (float)(-H / 2));
        return m;
    }
    // Corners in page coords, with flip/rotation applied
    public PointF[] Corners()
    {
        // Corners are listed in the order top-left, top-right, bottom-right, bottom-left of the
        // unrotated box.
        var pts = new[] { new PointF(0, 0), new PointF((float)W, 0), new PointF((float)W, (float)H), new PointF(0, (float)H) };
        using (var m = LocalMatrix()) m.TransformPoints(pts);
        return pts;
    }
    public virtual RectangleF PageBounds()
    {
        var c = Corners();
        // Gives the axis-aligned bounds of the rotated box. A 100x50 box rotated 90 degrees yields
        // 50x100 bounds around the same centre.
        float x1 = c.Min(p => p.X), y1 = c.Min(p => p.Y), x2 = c.Max(p => p.X), y2 = c.Max(p => p.Y);
        return new RectangleF(x1, y1, x2 - x1, y2 - y1);
    }
    public PointF ToLocal(PointF page)
    {
        using (var m = LocalMatrix())
        {
            // The flip scales are ±1, so the matrix can always be inverted. A page point inside
            // the object maps into 0..W, 0..H.
            m.Invert();
            var p = new[] { page };
            m.TransformPoints(p);
            return p[0];
        }
    }
    public virtual void Move(double dx, double dy) { X += dx; Y += dy; }
    public virtual void ScaleAbout(double cx, double cy, double sx, double sy)
    {
        // Only the centre is scaled about the pivot, and the size uses absolute factors, so
        // negative factors do not set the flip flags. Example: X=10, W=20, cx=0, sx=2 moves the
        // centre from 20 to 40, makes W 40 and sets X to 20.
        double newCx = cx + (X + W / 2 - cx) * sx, newCy = cy + (Y + H / 2 - cy) * sy;
        // Sizes are clamped to at least 0.1.
        SetSize(Math.Max(0.1, W * Math.Abs(sx)), Math.Max(0.1, H * Math.Abs(sy)));
        X = newCx - W / 2; Y = newCy - H / 2;
    }
    public virtual void RotateAbout(double cx, double cy, double deg)
    {
        double rad = deg * Math.PI / 180, cr = Math.Cos(rad), sr = Math.Sin(rad);
        double dx = (X + W / 2 - cx), dy = (Y + H / 2 - cy);
        double nx = dx * cr - dy * sr, ny = dx * sr + dy * cr;
        // IEEERemainder keeps Rot within -180..180. For example, 170 + 20 becomes -170.
        X = cx + nx - W / 2; Y = cy + ny - H / 2; Rot = Math.IEEERemainder(Rot + deg, 360);
    }
    /// <summary>
    /// This is virtual so that ShapeObj can rescale its path points.
    /// </summary>
    public virtual void SetSize(double w, double h) { W = w; H = h; }
    public virtual void CopyFrom(Obj o)
    {
        CopyFx(o);
        X = o.X; Y = o.Y; W = o.W; H = o.H; Rot = o.Rot; FlipH = o.FlipH; FlipV = o.FlipV;
        Locked = o.Locked; Hidden = o.Hidden; Opacity = o.Opacity; Name = o.Name;
    }
    /// <summary>
    /// The base implementation does nothing.
    /// </summary>
    public virtual void ScaleFont(double f) { }
}

enum ShapeKind { Rect, Ellipse, Line, Polygon, Path }
class ShapeObj : Obj
{
    public ShapeKind Kind = ShapeKind.Rect;
    public PaintDef Fill = PaintDef.Solid(Color.FromArgb(200, 200, 205));
    public StrokeStyle Stroke = new StrokeStyle { P = PaintDef.Solid(Color.Black), W = 1 };
    public double Radius;
    public int Sides = 5;
    public double Inner = 0.5;
    /// <summary>
    /// Path is used for drawing only when Kind is Path.
    /// </summary>
    public PathData Path;
    public bool EvenOdd;
    public override string Type { get { return "shape"; } }
    public override void CopyFrom(Obj o)
    {
        base.CopyFrom(o);
        var s = (ShapeObj)o;
        Kind = s.Kind; Fill = s.Fill.Clone(); Stroke = s.Stroke.Clone(); Radius = s.Radius; Sides = s.Sides; Inner = s.Inner;
        Path = s.Path == null ? null : s.Path.Clone(); EvenOdd = s.EvenOdd;
    }
    public override Obj Clone()
    {
        var o = new ShapeObj { Kind = Kind, Fill = Fill.Clone(), Stroke = Stroke.Clone(), Radius = Radius, Sides = Sides, Inner = Inner, Path = Path == null ? null : Path.Clone(), EvenOdd = EvenOdd };
        CopyBase(o); return o;
    }
    public override void SetSize(double w, double h)
    {
        // Path points are scaled by the ratio of new to old size before W and H change. Going from
        // W=100 to 50 halves every x. The guard skips the division when the old size is near zero.
        if (Kind == ShapeKind.Path && Path != null && W > 1e-6 && H > 1e-6)
        {
            float sx = (float)(w / W), sy = (float)(h / H);
            Path.Transform(p => new PointF(p.X * sx, p.Y * sy));
        }
        W = w; H = h;
    }

    public GraphicsPath GetPath()
    {
        var gp = new GraphicsPath(EvenOdd ? FillMode.Alternate : FillMode.Winding);
        float w = (float)W, h = (float)H;
        switch (Kind)
        {
            case ShapeKind.Rect:
                // The corner radius is clamped to half the shorter side. With w=40, h=20 and
                // Radius 15, r becomes 10, giving semicircular ends.
                float r = (float)Math.Min(Radius, Math.Min(w, h) / 2);
                if (r <= 0.01f) gp.AddRectangle(new RectangleF(0, 0, w, h));
                else { gp.AddArc(0, 0, 2 * r, 2 * r, 180, 90); gp.AddArc(w - 2 * r, 0, 2 * r, 2 * r, 270, 90); gp.AddArc(w - 2 * r, h - 2 * r, 2 * r, 2 * r, 0, 90); gp.AddArc(0, h - 2 * r, 2 * r, 2 * r, 90, 90); gp.CloseFigure(); }
                break;
            case ShapeKind.Ellipse:
                // A zero-sized ellipse is skipped, which leaves an empty path.
                if (w > 0 && h > 0) gp.AddEllipse(0, 0, w, h);
                break;
            case ShapeKind.Line:
                gp.AddLine(0, 0, w, h);
                break;
            case ShapeKind.Polygon:
                // At least 3 sides are used. An Inner value below 0.999 makes a star with 2n
                // vertices that alternate between the outer radius and Inner. Example: Sides=5,
                // Inner=0.5 gives 10 points 36 degrees apart, starting at the top, with every odd
                // point at half radius.
                int n = Math.Max(3, Sides);
                bool star = Inner < 0.999;
                var pts = new List<PointF>();
                int count = star ? n * 2 : n;
                for (int i = 0; i < count; i++)
                {
                    double a = -Math.PI / 2 + i * 2 * Math.PI / count;
                    double r2 = (star && i % 2 == 1) ? Inner : 1.0;
                    pts.Add(new PointF((float)(w / 2 + Math.Cos(a) * r2 * w / 2), (float)(h / 2 + Math.Sin(a) * r2 * h / 2)));
                }
                gp.AddPolygon(pts.ToArray());
                break;
            case ShapeKind.Path:
                // The empty path is disposed and a new one is built from PathData. With a null
                // Path the method returns the empty path.
                if (Path != null) { gp.Dispose(); return Path.ToGraphicsPath(EvenOdd); }
                break;
        }
        return gp;
    }
    public void ToPath()
    {
        // Freezes the current geometry into editable path data and does nothing if the shape is
        // already a path.
        if (Kind == ShapeKind.Path) return;
        using (var gp = GetPath()) Path = PathData.FromGraphicsPath(gp);
        Kind = ShapeKind.Path;
    }
    public override JD ToObj()
    {
        var d = base.ToObj();
        d["kind"] = (int)Kind; d["fill"] = Fill.ToObj(); d["stroke"] = Stroke.ToObj(); d["rad"] = Js.R(Radius); d["sides"] = Sides; d["inner"] = Js.R(Inner);
        d["eo"] = EvenOdd; if (Path != null) d["path"] = Path.ToObj();
        return d;
    }
    protected override void ReadSpecific(JD d)
    {
        Kind = (ShapeKind)Js.Int(Js.Get(d, "kind"), 0);
        Fill = PaintDef.FromObj(Js.Get(d, "fill"));
        Stroke = StrokeStyle.FromObj(Js.Get(d, "stroke"));
        Radius = Js.Num(Js.Get(d, "rad"), 0); Sides = Js.Int(Js.Get(d, "sides"), 5); Inner = Js.Num(Js.Get(d, "inner"), .5);
        EvenOdd = Js.Bool(Js.Get(d, "eo"), false);
        // When the key is missing, the existing Path is kept, which is null on a freshly created
        // object.
        if (Js.Get(d, "path") != null) Path = PathData.FromObj(Js.Get(d, "path"));
    }
}

/// <summary>
/// A run of Len characters starting at Start. Each attribute left at its marker value falls back to
/// the paragraph default.
/// </summary>
class TextSpan
{
    public int Start, Len;
    public string Font;                    // null = paragraph default
    public double Size;                    // 0 = default
    public double Track = double.NaN;      // NaN = default
    public int Bold = -1, Italic = -1, Underline = -1; // -1 = default
    public PaintDef Fill;                  // null = default
    public bool IsDefault { get { return Font == null && Size <= 0 && double.IsNaN(Track) && Bold < 0 && Italic < 0 && Underline < 0 && Fill == null; } }
    public TextSpan Clone() { return new TextSpan { Start = Start, Len = Len, Font = Font, Size = Size, Track = Track, Bold = Bold, Italic = Italic, Underline = Underline, Fill = Fill == null ? null : Fill.Clone() }; }
    /// <summary>
    /// NaN needs its own check because NaN never equals NaN. Fills are compared by their serialized
    /// text.
    /// </summary>
    public bool SameStyle(TextSpan o) { return Font == o.Font && Size == o.Size && (Track == o.Track || double.IsNaN(Track) && double.IsNaN(o.Track)) && Bold == o.Bold && Italic == o.Italic && Underline == o.Underline && (Fill == null) == (o.Fill == null) && (Fill == null || Js.Write(Fill.ToObj()) == Js.Write(o.Fill.ToObj())); }
    public object ToObj()
    {
        var d = new JD { { "s", Start }, { "n", Len } };
        if (Font != null) d["font"] = Font;
        if (Size > 0) d["size"] = Js.R(Size);
        if (!double.IsNaN(Track)) d["tr"] = Js.R(Track);
        if (Bold >= 0) d["b"] = Bold;
        if (Italic >= 0) d["i"] = Italic;
        if (Underline >= 0) d["u"] = Underline;
        if (Fill != null) d["fill"] = Fill.ToObj();
        return d;
    }
    public static TextSpan FromObj(object o)
    {
        var d = Js.Obj(o); if (d == null) return null;
        // Font is read only when the key exists, so a missing key keeps the null default.
        var s = new TextSpan { Start = Js.Int(Js.Get(d, "s"), 0), Len = Js.Int(Js.Get(d, "n"), 0), Font = Js.Get(d, "font") != null ? Js.Str(Js.Get(d, "font"), null) : null, Size = Js.Num(Js.Get(d, "size"), 0), Bold = Js.Int(Js.Get(d, "b"), -1), Italic = Js.Int(Js.Get(d, "i"), -1), Underline = Js.Int(Js.Get(d, "u"), -1) };
        if (Js.Get(d, "tr") != null) s.Track = Js.Num(Js.Get(d, "tr"), 0);
        if (Js.Get(d, "fill") != null) s.Fill = PaintDef.FromObj(Js.Get(d, "fill"));
        return s;
    }
}
/// <summary>
/// Formatting overrides for the paragraph at index Idx.
/// </summary>
class ParaFmt
{
    public int Idx;
    public double LineSp;
    public double SpaceBefore;
    /// <summary>
    /// MemberwiseClone is enough here because every field is a value type.
    /// </summary>
    public ParaFmt Clone() { return (ParaFmt)MemberwiseClone(); }
    public bool IsDefault { get { return Align < 0 && LineSp <= 0 && SpaceBefore <= 0; } }
    public int Align = -1;           // -1 = default
    /// <summary>
    /// Only values that differ from the defaults are written. FromObj restores the defaults for any
    /// missing keys.
    /// </summary>
    public object ToObj() { var d = new JD { { "i", Idx } }; if (Align >= 0) d["al"] = Align; if (LineSp > 0) d["ls"] = Js.R(LineSp); if (SpaceBefore > 0) d["sb"] = Js.R(SpaceBefore); return d; }
    public static ParaFmt FromObj(object o) { var d = Js.Obj(o); if (d == null) return null; return new ParaFmt { Idx = Js.Int(Js.Get(d, "i"), 0), Align = Js.Int(Js.Get(d, "al"), -1), LineSp = Js.Num(Js.Get(d, "ls"), 0), SpaceBefore = Js.Num(Js.Get(d, "sb"), 0) }; }
}
