/*
 * Provides the easing curves and the blending that turn two pages into an in-between page at a
 * fraction u from 0 to 1. Blend interpolates page size and background and hands the object lists
 * to BlendList, which pairs objects by Link and type. TryBlend then interpolates geometry, paint,
 * text, image and group data, recursing into groups through BlendList. Objects that cannot be
 * paired or blended fade out from the first page and in from the second, and values that cannot be
 * interpolated switch from the first page to the second at u = 0.5.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

// ---------------------------------------------------------------------------
// Transizioni: curve di andamento e fusione tra due pagine (posizioni,
// dimensioni, colori, tracciati) per generare i fotogrammi intermedi.
// ---------------------------------------------------------------------------
static class Tween
{
    /// <summary>
    /// Indexed by Ease mode: 0 is a cut that callers never blend, and 1 is linear.
    /// </summary>
    public static readonly string[] EaseNames = { "Nessuna (stacco)", "Lineare", "Ease in (parte piano)", "Ease out (arriva piano)", "Ease in-out (piano ai due capi)" };

    // curva di Bezier cubica da (0,0) a (1,1): cerca per bisezione il
    // parametro che da' x = t e ne restituisce la y
    static double Bez(double x1, double y1, double x2, double y2, double t)
    {
        // When x1 and x2 lie in 0..1 the curve's x grows with the parameter, so bisection, with up
        // to 40 halvings or until x is within 1e-7 of t, finds the parameter whose y is the eased
        // value.
        double lo = 0, hi = 1, p = t;
        for (int i = 0; i < 40; i++)
        {
            double x = 3 * (1 - p) * (1 - p) * p * x1 + 3 * (1 - p) * p * p * x2 + p * p * p;
            if (Math.Abs(x - t) < 1e-7) break;
            if (x < t) lo = p; else hi = p;
            p = (lo + hi) / 2;
        }
        return 3 * (1 - p) * (1 - p) * p * y1 + 3 * (1 - p) * p * p * y2 + p * p * p;
    }

    public static double Ease(int mode, double t)
    {
        t = Math.Max(0, Math.Min(1, t));
        switch (mode)
        {
            // These control points are the standard CSS ease-in, ease-out and ease-in-out curves;
            // mode 1 and any unknown mode stay linear.
            case 2: return Bez(0.42, 0, 1, 1, t);
            case 3: return Bez(0, 0, 0.58, 1, t);
            case 4: return Bez(0.42, 0, 0.58, 1, t);
            default: return t;
        }
    }

    static double L(double a, double b, double u) { return a + (b - a) * u; }

    /// <summary>
    /// Rounds and clamps to 0..255 for colour channels.
    /// </summary>
    static int I(double v) { return (int)Math.Max(0, Math.Min(255, Math.Round(v))); }

    static Color LC(Color a, Color b, double u)
    {
        // Alpha is interpolated along with the three colour channels.
        return Color.FromArgb(I(L(a.A, b.A, u)), I(L(a.R, b.R, u)), I(L(a.G, b.G, u)), I(L(a.B, b.B, u)));
    }

    // angolo per la via piu' breve
    static double LAngle(double a, double b, double u)
    {
        // The difference is folded into -180..180, so 350 to 10 turns by +20, giving 360 at u 0.5,
        // left outside 0..360.
        double d = b - a;
        while (d > 180) d -= 360;
        while (d < -180) d += 360;
        return a + d * u;
    }

    static PaintDef BlendPaint(PaintDef a, PaintDef b, double u)
    {
        if (a.Kind == PaintKind.None && b.Kind == PaintKind.None) return PaintDef.None();
        if (a.Kind == PaintKind.Solid && b.Kind == PaintKind.Solid) return PaintDef.Solid(LC(a.C, b.C, u));
        // A missing paint becomes the other side's colour with scaled alpha, so a fill or stroke
        // fades in or out instead of popping.
        if (a.Kind == PaintKind.None && b.Kind == PaintKind.Solid) return PaintDef.Solid(Color.FromArgb(I(b.C.A * u), b.C));
        if (a.Kind == PaintKind.Solid && b.Kind == PaintKind.None) return PaintDef.Solid(Color.FromArgb(I(a.C.A * (1 - u)), a.C));
        // Gradients of the same kind and stop count blend angle, stop positions and colours; their
        // other fields come from b, and any other pair switches at halfway.
        if (a.Kind == b.Kind && (a.Kind == PaintKind.Linear || a.Kind == PaintKind.Radial) && a.Stops.Count == b.Stops.Count)
        {
            PaintDef r = b.Clone();
            r.Angle = LAngle(a.Angle, b.Angle, u);
            for (int i = 0; i < r.Stops.Count; i++)
            {
                r.Stops[i].Pos = L(a.Stops[i].Pos, b.Stops[i].Pos, u);
                r.Stops[i].C = LC(a.Stops[i].C, b.Stops[i].C, u);
            }
            return r;
        }
        return (u < 0.5 ? a : b).Clone();
    }

    static bool SameStructure(PathData a, PathData b)
    {
        // Node-by-node blending needs the same number of subpaths, the same node count per subpath
        // and the same closed flags; a null path fails.
        if (a == null || b == null || a.Subs.Count != b.Subs.Count) return false;
        for (int i = 0; i < a.Subs.Count; i++)
            if (a.Subs[i].Nodes.Count != b.Subs[i].Nodes.Count || a.Subs[i].Closed != b.Subs[i].Closed) return false;
        return true;
    }

    static PointF LP(PointF a, PointF b, double u)
    {
        return new PointF((float)L(a.X, b.X, u), (float)L(a.Y, b.Y, u));
    }

    static PathData BlendPath(PathData a, PathData b, double u)
    {
        // Requires SameStructure(a, b). Other node data comes from the clone of b, while each
        // point and its in and out handles are interpolated.
        PathData r = b.Clone();
        for (int s = 0; s < r.Subs.Count; s++)
            for (int i = 0; i < r.Subs[s].Nodes.Count; i++)
            {
                Node n = r.Subs[s].Nodes[i];
                Node na = a.Subs[s].Nodes[i];
                Node nb = b.Subs[s].Nodes[i];
                n.P = LP(na.P, nb.P, u);
                n.In = LP(na.In, nb.In, u);
                n.Out = LP(na.Out, nb.Out, u);
            }
        return r;
    }

    public static Page Blend(Page a, Page b, double u)
    {
        // Size and background blend; margins, columns, name, Dt, Ease and master come from the target
        // page.
        var p = new Page
        {
            W = L(a.W, b.W, u), H = L(a.H, b.H, u),
            MTop = b.MTop, MBottom = b.MBottom, MLeft = b.MLeft, MRight = b.MRight,
            Cols = b.Cols, Gutter = b.Gutter, Bg = LC(a.Bg, b.Bg, u), UseMaster = b.UseMaster,
            Name = b.Name, Dt = b.Dt, Ease = b.Ease, MasterIdx = b.MasterIdx
        };
        p.Items = BlendList(a.Items, b.Items, u);
        return p;
    }

    // abbina gli oggetti per Link e tipo; quelli senza corrispondenza
    // compaiono o svaniscono con l'opacita'
    static List<Obj> BlendList(List<Obj> la, List<Obj> lb, double u)
    {
        var res = new List<Obj>();
        var used = new HashSet<Obj>();
        foreach (Obj ob in lb)
        {
            // Link 0 never matches; the first unused source with the same Link and exact type is
            // taken, so duplicates pair in list order.
            Obj match = ob.Link == 0 ? null
                : la.FirstOrDefault(x => x.Link == ob.Link && !used.Contains(x) && x.GetType() == ob.GetType());
            Obj mixed;
            // When TryBlend fails the source stays unused, so it fades out below while the target
            // fades in: a crossfade.
            if (match != null && TryBlend(match, ob, u, out mixed))
            {
                used.Add(match);
                res.Add(mixed);
            }
            else
            {
                Obj c = ob.Clone();
                // Example: at u 0.25 a new object shows at quarter opacity, and an object leaving
                // shows at three quarters.
                c.Opacity *= u;
                res.Add(c);
            }
        }
        var gone = new List<Obj>();
        foreach (Obj o in la)
        {
            if (used.Contains(o)) continue;
            Obj c = o.Clone();
            c.Opacity *= 1 - u;
            gone.Add(c);
        }
        // Fading objects come before the target page's objects in the list.
        res.InsertRange(0, gone);
        return res;
    }

    static bool TryBlend(Obj a, Obj b, double u, out Obj result)
    {
        result = null;
        // Starts from a clone of b, so anything not set below comes from the target.
        Obj c = b.Clone();
        c.X = L(a.X, b.X, u);
        c.Y = L(a.Y, b.Y, u);
        c.W = L(a.W, b.W, u);
        c.H = L(a.H, b.H, u);
        c.Rot = LAngle(a.Rot, b.Rot, u);
        c.Opacity = L(a.Opacity, b.Opacity, u);
        c.FlipH = u < 0.5 ? a.FlipH : b.FlipH;
        c.FlipV = u < 0.5 ? a.FlipV : b.FlipV;
        c.Hidden = u < 0.5 ? a.Hidden : b.Hidden;

        var sa = a as ShapeObj;
        var sb = b as ShapeObj;
        // The casts to b's type rely on both objects having the same type, which BlendList and
        // BlendObj check.
        if (sa != null)
        {
            var sc = (ShapeObj)c;
            // Same primitive kind: radius and inner interpolate, while the side count switches at
            // halfway.
            if (sa.Kind == sb.Kind && sa.Kind != ShapeKind.Path)
            {
                sc.Radius = L(sa.Radius, sb.Radius, u);
                sc.Inner = L(sa.Inner, sb.Inner, u);
                sc.Sides = u < 0.5 ? sa.Sides : sb.Sides;
            }
            else
            {
                // Otherwise both shapes become path data; a structure mismatch returns false, so
                // the caller crossfades.
                PathData pa = sa.Kind == ShapeKind.Path ? sa.Path : PathOf(sa);
                PathData pb = sb.Kind == ShapeKind.Path ? sb.Path : PathOf(sb);
                if (!SameStructure(pa, pb)) return false;
                sc.Kind = ShapeKind.Path;
                sc.Path = BlendPath(pa, pb, u);
            }
            if (sa.Kind == ShapeKind.Path && sb.Kind == ShapeKind.Path)
            {
                if (!SameStructure(sa.Path, sb.Path)) return false;
                sc.Path = BlendPath(sa.Path, sb.Path, u);
            }
            sc.Fill = BlendPaint(sa.Fill, sb.Fill, u);
            sc.Stroke = new StrokeStyle
            {
                P = BlendPaint(sa.Stroke.P, sb.Stroke.P, u),
                W = L(sa.Stroke.W, sb.Stroke.W, u),
                Cap = sb.Stroke.Cap, Join = sb.Stroke.Join, Dash = sb.Stroke.Dash
            };
        }

        var ta = a as TextObj;
        var tb = b as TextObj;
        if (ta != null)
        {
            var tc = (TextObj)c;
            tc.Size = L(ta.Size, tb.Size, u);
            tc.LineSp = L(ta.LineSp, tb.LineSp, u);
            tc.Track = L(ta.Track, tb.Track, u);
            tc.Fill = BlendPaint(ta.Fill, tb.Fill, u);
            // Text content and styling switch at halfway; before it they come from a, with spans
            // deep-copied.
            if (u < 0.5)
            {
                tc.Text = ta.Text;
                tc.Font = ta.Font;
                tc.Bold = ta.Bold;
                tc.Italic = ta.Italic;
                tc.Underline = ta.Underline;
                tc.Align = ta.Align;
                tc.VAlign = ta.VAlign;
                tc.Spans = ta.Spans.Select(s => s.Clone()).ToList();
            }
        }

        var ia = a as ImageObj;
        var ib = b as ImageObj;
        if (ia != null)
        {
            // Objects showing different images are never blended.
            if (ia.ImgId != ib.ImgId) return false;
            var ic = (ImageObj)c;
            ic.Zoom = L(ia.Zoom, ib.Zoom, u);
            ic.OffX = L(ia.OffX, ib.OffX, u);
            ic.OffY = L(ia.OffY, ib.OffY, u);
        }

        var ga = a as GroupObj;
        var gb = b as GroupObj;
        if (ga != null)
        {
            var gc = (GroupObj)c;
            gc.Kids = BlendList(ga.Kids, gb.Kids, u);
            if (gc.Kids.Count > 0)
            {
                // Opacity is saved before Refit and put back after it, so the blended value is
                // what remains.
                double op = gc.Opacity;
                gc.Refit();
                gc.Opacity = op;
            }
        }

        result = c;
        return true;
    }

    public static Obj BlendObj(Obj a, Obj b, double u)
    {
        // The type check comes first because TryBlend casts b to a's type.
        if (a.GetType() != b.GetType()) return null;
        Obj c;
        return TryBlend(a, b, u, out c) ? c : null;
    }

    static PathData PathOf(ShapeObj s)
    {
        // The GraphicsPath is disposed once converted.
        using (GraphicsPath gp = s.GetPath())
            return PathData.FromGraphicsPath(gp);
    }
}
