/*
 * Renders one page of a document model as a standalone SVG string. Write builds two buffers, one
 * for shared definitions (gradients, clip paths, filters) and one for drawn content, fills them
 * through WriteContent, and Wrap joins them into the svg root. Every object passes through Obj,
 * which wraps effects in a filter group, then ObjCore, which recurses through groups and tables
 * and emits leaves as paths or clipped images. One int[] counter is passed by reference through
 * all calls so every generated id in defs is unique within the output.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

static class SvgOut
{
    const char Q = '"';
    static CultureInfo IC = CultureInfo.InvariantCulture;
    /// <summary>
    /// Exposes the internal number format so other writers print coordinates the same way.
    /// </summary>
    public static string Num(double v) => N(v);
    /// <summary>
    /// Lets callers render a single object into their own defs and body buffers; they must pass
    /// their own shared gid counter to keep ids unique.
    /// </summary>
    public static void WriteLeaf(Doc doc, Obj o, double alpha, StringBuilder defs, StringBuilder body, int[] gid, int pageNo, int pages) =>
        Obj(doc, o, alpha, defs, body, gid, pageNo, pages);

    /// <summary>
    /// Rounds to at most three decimals with a culture-neutral dot; a tiny negative such as -0.0004
    /// formats as "-0" and is normalised to "0".
    /// </summary>
    static string N(double v) { string s = v.ToString("0.###", IC); return s == "-0" ? "0" : s; }
    /// <summary>
    /// Emits only RGB; alpha is never encoded here, so callers carry transparency through separate
    /// opacity attributes.
    /// </summary>
    static string Col(Color c) { return "#" + c.R.ToString("x2") + c.G.ToString("x2") + c.B.ToString("x2"); }

    public static string Write(Doc doc, Page pg, int pageNo, bool noBackground = false)
    {
        // Called before any content is emitted, so text objects are laid out against its result.
        ThreadFlow.Update(doc);
        var defs = new StringBuilder();
        var body = new StringBuilder();
        // A one-element array acts as a counter shared by reference; every id prefix (g, fx, c)
        // draws from it, so g1, fx2 and c3 never collide.
        int[] gid = { 0 };
        WriteContent(doc, pg, pageNo, noBackground, defs, body, gid);
        return Wrap(pg, defs, body);
    }

    public static void WriteContent(Doc doc, Page pg, int pageNo, bool noBackground, StringBuilder defs, StringBuilder body, int[] gid)
    {
        // The background rectangle is drawn first so everything else paints over it.
        if (!noBackground) body.Append("<rect width=\"" + N(pg.W) + "\" height=\"" + N(pg.H) + "\" fill=\"" + Col(pg.Bg) + "\"/>\n");
        Page mp = doc.MasterOf(pg);
        // Master page items go into the body before the page's own items, so page content stacks
        // above them.
        if (mp != null) foreach (Obj o in mp.Items) Obj(doc, o, 1, defs, body, gid, pageNo, doc.Pages.Count);
        foreach (Obj o in pg.Items) Obj(doc, o, 1, defs, body, gid, pageNo, doc.Pages.Count);
    }

    /// <summary>
    /// Width and height are in points while the viewBox uses the same numbers unitless, so one user
    /// unit renders as one point.
    /// </summary>
    static string Wrap(Page pg, StringBuilder defs, StringBuilder body) =>
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" width=\"" + N(pg.W) + "pt\" height=\"" + N(pg.H) + "pt\" viewBox=\"0 0 " + N(pg.W) + " " + N(pg.H) + "\">\n<defs>" + defs + "</defs>\n" + body + "</svg>\n";

    static string PaintAttr(string attr, PaintDef p, RectangleF r, StringBuilder defs, int[] gid, double alpha)
    {
        // Image fills return none here because ObjCore draws them separately as a clipped image
        // beneath the path.
        if (p.Kind == PaintKind.None || p.Kind == PaintKind.Image) return attr + "=\"none\" ";
        // Opacity is the colour's own alpha times the inherited alpha, e.g. A=128 with alpha 0.5
        // gives 0.251; the attribute is omitted when both are fully opaque.
        if (p.Kind == PaintKind.Solid) return attr + "=\"" + Col(p.C) + "\" " + (p.C.A < 255 || alpha < 1 ? attr + "-opacity=\"" + N(p.C.A / 255.0 * alpha) + "\" " : "");
        string id = "g" + (++gid[0]);
        // Stops are sorted by position because SVG reads stop offsets in document order.
        var stops = p.Stops.OrderBy(s => s.Pos).ToList();
        string ss = string.Concat(stops.Select(s => "<stop offset=\"" + N(s.Pos) + "\" stop-color=\"" + Col(s.C) + "\" stop-opacity=\"" + N(s.C.A / 255.0 * alpha) + "\"/>"));
        if (p.Kind == PaintKind.Linear)
        {
            double ang = p.Angle * Math.PI / 180, cx = Math.Cos(ang), cy = Math.Sin(ang);
            // Half the extent of the rectangle projected onto the gradient direction; at 0 degrees
            // with width 100, cx=1 and cy=0 give half=50, so the line runs from the centre minus
            // 50 to the centre plus 50 on x.
            double half = (Math.Abs(cx) * r.Width + Math.Abs(cy) * r.Height) / 2;
            float mx = r.X + r.Width / 2, my = r.Y + r.Height / 2;
            defs.Append("<linearGradient id=\"" + id + "\" gradientUnits=\"userSpaceOnUse\" x1=\"" + N(mx - cx * half) + "\" y1=\"" + N(my - cy * half) + "\" x2=\"" + N(mx + cx * half) + "\" y2=\"" + N(my + cy * half) + "\">" + ss + "</linearGradient>\n");
        }
        else defs.Append("<radialGradient id=\"" + id + "\" gradientUnits=\"userSpaceOnUse\" cx=\"0\" cy=\"0\" r=\"1\" gradientTransform=\"matrix(" + N(r.Width / 2 * 1.4142) + " 0 0 " + N(r.Height / 2 * 1.4142) + " " + N(r.X + r.Width / 2) + " " + N(r.Y + r.Height / 2) + ")\">" + ss + "</radialGradient>\n");
        return attr + "=\"url(#" + id + ")\" ";
    }

    static string PathD(GraphicsPath gp)
    {
        var sb = new StringBuilder();
        var pts = gp.PathPoints; var types = gp.PathTypes;
        for (int i = 0; i < pts.Length; i++)
        {
            // The low three bits of a GDI+ path point type give the kind: 0 starts a figure, 1 is
            // a line point, 3 is a Bezier point.
            int t = types[i] & 7;
            if (t == 0) sb.Append("M" + N(pts[i].X) + " " + N(pts[i].Y));
            else if (t == 1) sb.Append("L" + N(pts[i].X) + " " + N(pts[i].Y));
            else if (t == 3 && i + 2 < pts.Length) { sb.Append("C" + N(pts[i].X) + " " + N(pts[i].Y) + " " + N(pts[i + 1].X) + " " + N(pts[i + 1].Y) + " " + N(pts[i + 2].X) + " " + N(pts[i + 2].Y)); i += 2; }
            // The 0x80 flag marks the last point of a closed figure; it is tested after any skip
            // so it reads the Bezier's end point.
            if ((types[i] & 0x80) != 0) sb.Append("Z");
        }
        return sb.ToString();
    }

    static void Obj(Doc doc, Obj o, double alpha, StringBuilder defs, StringBuilder body, int[] gid, int pageNo, int pages)
    {
        if (o.Hidden) return;
        if (o.HasFx)
        {
            // Content is rendered into a private buffer first so an object that produces nothing
            // gets no filter at all.
            var inner = new StringBuilder();
            ObjCore(doc, o, alpha, defs, inner, gid, pageNo, pages);
            if (inner.Length == 0) return;
            RectangleF fr = FxEngine.Region(o);
            string fid = "fx" + (++gid[0]);
            var f = new StringBuilder();
            // The filter region is given in user space from FxEngine.Region, so effects reaching
            // past the object's bounds are not cut off by the default region.
            f.Append("<filter id=" + Q + fid + Q + " filterUnits=" + Q + "userSpaceOnUse" + Q + " x=" + Q + N(fr.X) + Q + " y=" + Q + N(fr.Y) + Q + " width=" + Q + N(fr.Width) + Q + " height=" + Q + N(fr.Height) + Q + " color-interpolation-filters=" + Q + "sRGB" + Q + ">");
            string src = "SourceGraphic";
            if (o.Feather > .01)
            {
                // The blurred alpha is remapped by 2a-1, so alpha 0.5 becomes 0 and 0.75 becomes
                // 0.5; the source is then masked by this, fading its edges inward.
                f.Append("<feGaussianBlur in=" + Q + "SourceAlpha" + Q + " stdDeviation=" + Q + N(o.Feather / 2) + Q + " result=" + Q + "fa" + Q + "/><feComponentTransfer in=" + Q + "fa" + Q + " result=" + Q + "fm" + Q + "><feFuncA type=" + Q + "linear" + Q + " slope=" + Q + "2" + Q + " intercept=" + Q + "-1" + Q + "/></feComponentTransfer>" +
                         "<feComposite in=" + Q + "SourceGraphic" + Q + " in2=" + Q + "fm" + Q + " operator=" + Q + "in" + Q + " result=" + Q + "ft" + Q + "/>");
                src = "ft";
            }
            // Each stage reads from src and renames it, so blur applies after feathering and the
            // shadow is cast from the already blurred result.
            if (o.Blur > .01) { f.Append("<feGaussianBlur in=" + Q + src + Q + " stdDeviation=" + Q + N(o.Blur) + Q + " result=" + Q + "b" + Q + "/>"); src = "b"; }
            if (o.Shadow)
            {
                // A standard deviation of zero disables the blur in SVG, so it is held at 0.01
                // minimum; the shadow is merged beneath the current result.
                f.Append("<feGaussianBlur in=" + Q + src + Q + " stdDeviation=" + Q + N(Math.Max(.01, o.ShBlur)) + Q + " result=" + Q + "sb" + Q + "/><feOffset in=" + Q + "sb" + Q + " dx=" + Q + N(o.ShDx) + Q + " dy=" + Q + N(o.ShDy) + Q + " result=" + Q + "so" + Q + "/>" +
                         "<feFlood flood-color=" + Q + "#" + o.ShColor.R.ToString("x2") + o.ShColor.G.ToString("x2") + o.ShColor.B.ToString("x2") + Q + " flood-opacity=" + Q + N(o.ShOpacity * o.ShColor.A / 255.0) + Q + "/><feComposite in2=" + Q + "so" + Q + " operator=" + Q + "in" + Q + " result=" + Q + "sc" + Q + "/>" +
                         "<feMerge result=" + Q + "withsh" + Q + "><feMergeNode in=" + Q + "sc" + Q + "/><feMergeNode in=" + Q + src + Q + "/></feMerge>");
                src = "withsh";
            }
            if (o.InShadow)
            {
                // The alpha table "1 0" inverts coverage, so the blurred, offset outside area
                // becomes the inner shadow; it is tinted, clipped back to the shape's alpha and
                // merged on top.
                f.Append("<feComponentTransfer in=" + Q + src + Q + " result=" + Q + "ia0" + Q + "><feFuncA type=" + Q + "table" + Q + " tableValues=" + Q + "1 0" + Q + "/></feComponentTransfer><feGaussianBlur in=" + Q + "ia0" + Q + " stdDeviation=" + Q + N(Math.Max(.01, o.InBlur / 2)) + Q + " result=" + Q + "ib" + Q + "/><feOffset in=" + Q + "ib" + Q + " dx=" + Q + N(o.InDx) + Q + " dy=" + Q + N(o.InDy) + Q + " result=" + Q + "io" + Q + "/>" +
                         "<feFlood flood-color=" + Q + "#" + o.InColor.R.ToString("x2") + o.InColor.G.ToString("x2") + o.InColor.B.ToString("x2") + Q + " flood-opacity=" + Q + N(o.InOpacity * o.InColor.A / 255.0) + Q + "/><feComposite in2=" + Q + "io" + Q + " operator=" + Q + "in" + Q + "/><feComposite in2=" + Q + src + Q + " operator=" + Q + "in" + Q + " result=" + Q + "ic" + Q + "/><feMerge><feMergeNode in=" + Q + src + Q + "/><feMergeNode in=" + Q + "ic" + Q + "/></feMerge>");
            }
            f.Append("</filter>\n");
            defs.Append(f.ToString());
            body.Append("<g filter=" + Q + "url(#" + fid + ")" + Q + ">\n" + inner + "</g>\n");
        }
        else ObjCore(doc, o, alpha, defs, body, gid, pageNo, pages);
    }

    static void ObjCore(Doc doc, Obj o, double alpha, StringBuilder defs, StringBuilder body, int[] gid, int pageNo, int pages)
    {
        if (o.Hidden) return;
        // Opacity multiplies down the tree, so a 0.5 child inside a 0.5 group draws at 0.25.
        double a = alpha * o.Opacity;
        // Groups and tables emit no element of their own; their children carry their own
        // transforms and receive the combined alpha.
        if (o is GroupObj g) foreach (Obj k in g.Kids) Obj(doc, k, a, defs, body, gid, pageNo, pages);
        else if (o is TableObj tbl) foreach (Obj k in tbl.Expand()) Obj(doc, k, a, defs, body, gid, pageNo, pages);
        else
        {
            Matrix m = o.LocalMatrix();
            // The matrix is disposed in finally so early returns below still release it.
            try
            {
                float[] e = m.Elements;
                string T = "transform=" + Q + "matrix(" + N(e[0]) + " " + N(e[1]) + " " + N(e[2]) + " " + N(e[3]) + " " + N(e[4]) + " " + N(e[5]) + ")" + Q;
                // Paints are sized in the object's local frame, from its origin to its width and
                // height, matching the transform applied to the path.
                RectangleF r = new RectangleF(0, 0, (float)o.W, (float)o.H);
                if (o is ShapeObj s)
                {
                    var path = s.GetPath();
                    try
                    {
                        if (path.PointCount == 0) return;
                        if (s.Kind != ShapeKind.Line && s.Fill.Kind == PaintKind.Image)
                        {
                            Bitmap im = doc.GetImage(s.Fill.ImgId);
                            byte[] raw;
                            // The image is drawn only when both the decoded bitmap and its stored
                            // bytes exist; otherwise the shape still gets its path with a none
                            // fill.
                            if (im != null && doc.Images.TryGetValue(s.Fill.ImgId, out raw))
                            {
                                RectangleF dst = Engine.ImageDest(s.W, s.H, s.Fill.Fit, s.Fill.Zoom, s.Fill.OffX, s.Fill.OffY, im);
                                string cid = "c" + (++gid[0]);
                                defs.Append("<clipPath id=\"" + cid + "\"><path d=\"" + PathD(path) + "\"/></clipPath>\n");
                                // Group opacity is used because an image element takes no
                                // fill-opacity.
                                body.Append("<g " + T + " clip-path=\"url(#" + cid + ")\"" + (a < 1 ? " opacity=\"" + N(a) + "\"" : "") + "><image x=\"" + N(dst.X) + "\" y=\"" + N(dst.Y) + "\" width=\"" + N(dst.Width) + "\" height=\"" + N(dst.Height) + "\" preserveAspectRatio=\"none\" xlink:href=\"data:image/png;base64," + Convert.ToBase64String(raw) + "\"/></g>\n");
                            }
                        }
                        string fillA = s.Kind == ShapeKind.Line ? "fill=\"none\" " : PaintAttr("fill", s.Fill, r, defs, gid, a);
                        string strokeA = s.Stroke.Active
                            ? (PaintAttr("stroke", s.Stroke.P, r, defs, gid, a) + "stroke-width=\"" + N(s.Stroke.W) + "\" stroke-linecap=\"" + new[] { "butt", "round", "square" }[s.Stroke.Cap] + "\" stroke-linejoin=\"" + new[] { "miter", "round", "bevel" }[s.Stroke.Join] + "\" " + (s.Stroke.DashArray() != null ? "stroke-dasharray=\"" + string.Join(" ", s.Stroke.DashArray().Select(v => N(v)).ToArray()) + "\" " : ""))
                            : "stroke=\"none\" ";
                        body.Append("<path d=\"" + PathD(path) + "\" " + fillA + strokeA + (s.EvenOdd ? "fill-rule=\"evenodd\" " : "") + T + "/>\n");
                    }
                    finally { path.Dispose(); }
                }
                else if (o is TextObj t)
                {
                    // Placeholders in the text are resolved per page using the page number and
                    // total count before layout.
                    TextLayout lay = TextLayout.Compute(t, TextLayout.Resolve(t.ShownText, pageNo, pages));
                    foreach (TextPart part in TextLayout.Parts(t, lay))
                    {
                        var path = part.Path;
                        try
                        {
                            if (path.PointCount == 0) continue;
                            // The gradient box uses the larger of the frame and layout heights so
                            // text that overflows the frame still receives the full gradient.
                            body.Append("<path d=\"" + PathD(path) + "\" " + PaintAttr("fill", part.Fill, new RectangleF(0, 0, (float)t.W, (float)Math.Max(t.H, lay.Height)), defs, gid, a) + T + "/>\n");
                        }
                        finally { path.Dispose(); }
                    }
                }
                else if (o is ImageObj im2)
                {
                    Bitmap im = doc.GetImage(im2.ImgId);
                    byte[] raw;
                    if (im == null || !doc.Images.TryGetValue(im2.ImgId, out raw)) return;
                    RectangleF dst = Engine.ImageDest(im2, im);
                    string cid = "c" + (++gid[0]);
                    // The clip rectangle is the object's frame in local coordinates, hiding any
                    // part of the fitted image that falls outside it.
                    defs.Append("<clipPath id=\"" + cid + "\"><rect width=\"" + N(im2.W) + "\" height=\"" + N(im2.H) + "\"/></clipPath>\n");
                    body.Append("<g " + T + " clip-path=\"url(#" + cid + ")\"" + (a < 1 ? " opacity=\"" + N(a) + "\"" : "") + "><image x=\"" + N(dst.X) + "\" y=\"" + N(dst.Y) + "\" width=\"" + N(dst.Width) + "\" height=\"" + N(dst.Height) + "\" preserveAspectRatio=\"none\" xlink:href=\"data:image/png;base64," + Convert.ToBase64String(raw) + "\"/></g>\n");
                }
            }
            finally { m.Dispose(); }
        }
    }
}
