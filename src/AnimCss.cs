/*
 * Turns a multi-page document into one looping SVG, animated with CSS keyframes and SMIL
 * visibility toggles. Write flattens each page into leaves and chains leaves that share a Link
 * across consecutive pages into runs. It splits each run wherever Compat says a step cannot be
 * expressed by transform, opacity and solid colour alone. Each segment is rendered once and moved
 * by keyframes. Each tweened split also gets pre-rendered intermediate frames from Tween.BlendObj,
 * each shown in its own time slice of the cycle given by AnimSvg.Starts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Text;

// Animazione in CSS: niente scripting, niente programmi sul lettore. Ogni forma mobile vive
// in un <g> con la sua classe; keyframes di `transform` e, per le uniformi, anche di `fill`.
static class AnimCss
{
    static CultureInfo IC = CultureInfo.InvariantCulture;

    /// <summary>
    /// A chain of linked objects, where A and B are the first and last page indices and Objs holds
    /// one object per page, so the object on page p is Objs[p - A].
    /// </summary>
    class Run { public int A, B, Order; public List<Obj> Objs = new List<Obj>(); }
    /// <summary>
    /// One keyframe: T is its time in the cycle in ms, Tf the CSS transform, Col the colour
    /// declarations, Op the opacity, and Timing the easing of the interval that starts at this key.
    /// </summary>
    class KF { public long T; public string Tf, Col, Timing; public double Op; }

    /// <summary>
    /// Formats with up to five decimals in invariant culture, mapping negative zero to "0".
    /// </summary>
    static string N(double v) { string s = v.ToString("0.#####", IC); return s == "-0" ? "0" : s; }
    static string Pct(long t, long total) { return (t * 100.0 / total).ToString("0.#####", IC) + "%"; }

    /// <summary>
    /// Collects visible leaves as clones whose Opacity is multiplied by the opacity of each
    /// enclosing group, and a hidden group drops its whole subtree. For example, a leaf at 0.5
    /// inside a group at 0.4 comes out at 0.2.
    /// </summary>
    static void Flatten(List<Obj> items, double alpha, List<Obj> res)
    {
        foreach (Obj o in items)
        {
            if (o.Hidden) continue;
            GroupObj g = o as GroupObj;
            if (g != null) Flatten(g.Kids, alpha * o.Opacity, res);
            else { Obj c = o.Clone(); c.Opacity = alpha * o.Opacity; res.Add(c); }
        }
    }

    /// <summary>
    /// Modes 2, 3 and 4 give the ease-in, ease-out and ease-in-out curves, and any other mode is
    /// linear.
    /// </summary>
    static string EaseCss(int mode)
    {
        switch (mode)
        {
            case 2: return "cubic-bezier(.42,0,1,1)";
            case 3: return "cubic-bezier(0,0,.58,1)";
            case 4: return "cubic-bezier(.42,0,.58,1)";
            default: return "linear";
        }
    }

    // --- compatibilità del passo ----------------------------------------------------

    static bool SamePaint(PaintDef a, PaintDef b)
    {
        // Kinds other than gradients and images, solid included, match whatever their colour,
        // since solid colour is carried by the colour keyframes.
        if (a.Kind != b.Kind) return false;
        if (a.Kind == PaintKind.Linear || a.Kind == PaintKind.Radial)
        {
            if (Math.Abs(a.Angle - b.Angle) > 1e-6 || a.Stops.Count != b.Stops.Count) return false;
            for (int i = 0; i < a.Stops.Count; i++)
                if (Math.Abs(a.Stops[i].Pos - b.Stops[i].Pos) > 1e-6 || a.Stops[i].C != b.Stops[i].C) return false;
        }
        if (a.Kind == PaintKind.Image)
            return a.ImgId == b.ImgId && a.Fit == b.Fit && Math.Abs(a.Zoom - b.Zoom) < 1e-6
                && Math.Abs(a.OffX - b.OffX) < 1e-6 && Math.Abs(a.OffY - b.OffY) < 1e-6;
        return true;
    }
    static bool SameD(double a, double b) { return Math.Abs(a - b) < 1e-6; }
    /// <summary>
    /// True when b can be reached from a by moving, scaling, rotating and recolouring the rendered
    /// element, so no intermediate frames are needed. A size change is refused when either shape
    /// has an active stroke or a rounded rect, since scaling would also stretch the stroke width or
    /// corner radius. Paths must be scaled copies: every node and handle, divided by the object's
    /// width and height, must agree within 1e-3. Types other than shape, text or image are never
    /// compatible.
    /// </summary>
    static bool Compat(Obj a, Obj b)
    {
        if (a.GetType() != b.GetType() || a.FlipH != b.FlipH || a.FlipV != b.FlipV) return false;
        bool sameSize = SameD(a.W, b.W) && SameD(a.H, b.H);
        ShapeObj sa = a as ShapeObj, sb = b as ShapeObj;
        if (sa != null)
        {
            if (sa.Kind != sb.Kind || sa.EvenOdd != sb.EvenOdd) return false;
            if (!SamePaint(sa.Fill, sb.Fill) || !SamePaint(sa.Stroke.P, sb.Stroke.P)
                || sa.Stroke.Cap != sb.Stroke.Cap || sa.Stroke.Join != sb.Stroke.Join || sa.Stroke.Dash != sb.Stroke.Dash) return false;
            if (!sameSize && (sa.Stroke.Active || sb.Stroke.Active || (sa.Kind == ShapeKind.Rect && (sa.Radius > 0 || sb.Radius > 0)))) return false;
            if (sa.Kind == ShapeKind.Rect && !SameD(sa.Radius, sb.Radius)) return false;
            if (sa.Kind == ShapeKind.Polygon && (sa.Sides != sb.Sides || !SameD(sa.Inner, sb.Inner))) return false;
            if (sa.Kind == ShapeKind.Path)
            {
                if (sa.Path == null || sb.Path == null || sa.Path.Subs.Count != sb.Path.Subs.Count) return false;
                // The 1e-6 floor keeps zero-width or zero-height objects from dividing by zero.
                double sx = Math.Max(1e-6, a.W), sy = Math.Max(1e-6, a.H), tx = Math.Max(1e-6, b.W), ty = Math.Max(1e-6, b.H);
                for (int i = 0; i < sa.Path.Subs.Count; i++)
                {
                    SubPath p = sa.Path.Subs[i], q = sb.Path.Subs[i];
                    if (p.Nodes.Count != q.Nodes.Count || p.Closed != q.Closed) return false;
                    for (int k = 0; k < p.Nodes.Count; k++)
                        if (Math.Abs(p.Nodes[k].P.X / sx - q.Nodes[k].P.X / tx) > 1e-3 || Math.Abs(p.Nodes[k].P.Y / sy - q.Nodes[k].P.Y / ty) > 1e-3
                            || Math.Abs(p.Nodes[k].In.X / sx - q.Nodes[k].In.X / tx) > 1e-3 || Math.Abs(p.Nodes[k].In.Y / sy - q.Nodes[k].In.Y / ty) > 1e-3
                            || Math.Abs(p.Nodes[k].Out.X / sx - q.Nodes[k].Out.X / tx) > 1e-3 || Math.Abs(p.Nodes[k].Out.Y / sy - q.Nodes[k].Out.Y / ty) > 1e-3) return false;
                }
            }
            return true;
        }
        TextObj ta = a as TextObj, tb = b as TextObj;
        if (ta != null)
            return sameSize && ta.Text == tb.Text && ta.Font == tb.Font && SameD(ta.Size, tb.Size) && ta.Bold == tb.Bold
                && ta.Italic == tb.Italic && ta.Underline == tb.Underline && ta.Align == tb.Align && ta.VAlign == tb.VAlign
                && SameD(ta.LineSp, tb.LineSp) && SameD(ta.Track, tb.Track) && SamePaint(ta.Fill, tb.Fill);
        ImageObj ia = a as ImageObj, ib = b as ImageObj;
        if (ia != null)
            return sameSize && ia.ImgId == ib.ImgId && ia.Fit == ib.Fit && SameD(ia.Zoom, ib.Zoom)
                && SameD(ia.OffX, ib.OffX) && SameD(ia.OffY, ib.OffY);
        return false;
    }
    static PaintDef FillOf(Obj o)
    {
        ShapeObj s = o as ShapeObj; if (s != null) return s.Fill;
        TextObj t = o as TextObj; return t != null ? t.Fill : null;
    }
    static string Rgb(Color c) { return "rgb(" + c.R + "," + c.G + "," + c.B + ")"; }

    // Colore iniziale su fill/stroke. Se la pagina lo cambia, anche qui serve un keyframe.
    static string ColorDecl(Obj o)
    {
        PaintDef f = FillOf(o);
        ShapeObj s = o as ShapeObj;
        StringBuilder r = new StringBuilder();
        // Only solid paints produce declarations, with alpha mapped to an opacity, so A=128 gives
        // 0.50196. Gradients and images give nothing, so their colour never animates.
        if (f != null && f.Kind == PaintKind.Solid)
            r.Append("fill:" + Rgb(f.C) + ";fill-opacity:" + N(f.C.A / 255.0) + ";");
        if (s != null && s.Stroke.Active && s.Stroke.P.Kind == PaintKind.Solid)
            r.Append("stroke:" + Rgb(s.Stroke.P.C) + ";stroke-opacity:" + N(s.Stroke.P.C.A / 255.0)
                + ";stroke-width:" + N(s.Stroke.W) + ";");
        return r.ToString();
    }

    // --- scrittura ------------------------------------------------------------------

    public static string Write(Doc doc, bool noBackground, out string note)
    {
        // Needs at least one page, because the first page sets the SVG size and the background.
        // starts[i] is the time of page i in the cycle and total is the cycle length, both used as
        // milliseconds.
        int n = doc.Pages.Count; Page first = doc.Pages[0];
        long total; long[] starts = AnimSvg.Starts(doc, out total);

        // Partecipa chi ha un passo verso di sé.
        Func<int, bool> part = k => k > 0 && k < n && doc.Pages[k].Ease != 0 && doc.Pages[k].Dt > 0;

        // Piatti per pagina.
        List<List<Obj>> flat = new List<List<Obj>>();
        for (int i = 0; i < n; i++) { List<Obj> r = new List<Obj>(); Flatten(doc.Pages[i].Items, 1.0, r); flat.Add(r); }

        // Catene: stessa Link, nello stesso ordine, dentro ciascun passo.
        List<Run> runs = new List<Run>();
        // prev maps each object of the previous page to its run, so a run can only continue from
        // the page just before.
        var prev = new Dictionary<Obj, Run>();
        for (int i = 0; i < n; i++)
        {
            HashSet<Run> used = new HashSet<Run>();
            var cur = new Dictionary<Obj, Run>();
            foreach (Obj o in flat[i])
            {
                Run r = null;
                // An object with a nonzero Link joins the first unused run whose previous object
                // has the same Link and type. On a tweened step the pair must also blend, tested
                // at the midpoint. Link 0 and unmatched objects start a new run, and used stops
                // two objects on one page from joining the same run.
                if (i > 0 && o.Link != 0)
                    foreach (var kv in prev)
                        if (!used.Contains(kv.Value) && kv.Key.Link == o.Link && kv.Key.GetType() == o.GetType()
                            && (!part(i) || Tween.BlendObj(kv.Key, o, 0.5) != null)) { r = kv.Value; break; }
                if (r != null) { r.B = i; r.Objs.Add(o); used.Add(r); }
                else { r = new Run { A = i, B = i, Order = runs.Count }; r.Objs.Add(o); runs.Add(r); }
                cur[o] = r;
            }
            prev = cur;
        }

        // frameMs: si allunga finché i fotogrammi intermedi non superano 1500 in tutto.
        double fps = Math.Max(5, Math.Min(60, doc.Fps)), frameMs = 1000.0 / fps;
        // Counts the intermediate frames that incompatible tweened steps would need, steps minus
        // one per step. Each pass lengthens the frame by 25%, for at most 40 passes, until the
        // count is 1500 or less. For example, at 30 fps a 1000 ms step gives 30 steps and 29
        // frames.
        for (int pass = 0; pass < 40; pass++)
        {
            int kfs = 0;
            foreach (Run r in runs)
                for (int i = r.A; i < r.B; i++)
                    if (part(i + 1) && !Compat(r.Objs[i - r.A], r.Objs[i + 1 - r.A]))
                        kfs += Math.Max(1, (int)Math.Round(doc.Pages[i + 1].Dt / frameMs)) - 1;
            if (kfs <= 1500) break;
            frameMs *= 1.25;
        }

        StringBuilder dec = new StringBuilder(), body = new StringBuilder(), css = new StringBuilder();
        int[] xf = new int[] { 0 };
        int nCls = 0, nRuns = 0, nFrames = 0;
        if (!noBackground)
        {
            body.Append("<rect class=\"bg\" width=\"" + N(first.W) + "\" height=\"" + N(first.H) + "\" fill=\"" + Hex(first.Bg) + "\"/>\n");
            // The background fill is animated only when some page differs. Each page's key eases
            // into the next page when that step is tweened and otherwise holds with step-end, and
            // the 100% key repeats the last page.
            if (doc.Pages.Any(p => p.Bg != first.Bg))
            {
                css.Append(".bg{animation:bgK " + total + "ms infinite}\n@keyframes bgK{");
                for (int i = 0; i < n; i++)
                    css.Append(Pct(starts[i], total) + "{fill:" + Rgb(doc.Pages[i].Bg) + ";animation-timing-function:"
                        + (part(i + 1) ? EaseCss(doc.Pages[i + 1].Ease) : "step-end") + "}");
                css.Append("100%{fill:" + Rgb(doc.Pages[n - 1].Bg) + "}}\n");
            }
        }

        // Master items are written once and unanimated, and only when every page uses the master.
        if (doc.Pages.All(p => p.UseMaster))
            foreach (Obj o in doc.Master.Items) SvgOut.WriteLeaf(doc, o, 1.0, dec, body, xf, 1, n);

        foreach (Run run in runs)
        {
            int a = run.A, bIdx = run.B;
            Func<int, Obj> G = f => run.Objs[f - a];

            var brk = new List<int>();
            var jump = new HashSet<int>();
            // brk holds each page where the object stops being compatible with the previous one,
            // so a new segment begins there. jump holds the breaks reached by a tween, which need
            // intermediate frames.
            for (int i = a; i < bIdx; i++) if (!Compat(G(i), G(i + 1))) { brk.Add(i + 1); if (part(i + 1)) jump.Add(i + 1); }
            var gstart = new List<int>(); gstart.Add(a); gstart.AddRange(brk);
            for (int gi = 0; gi < gstart.Count; gi++)
            {
                int A = gstart[gi], last = gi + 1 < gstart.Count ? gstart[gi + 1] - 1 : bIdx;
                bool fromP = false, intoP = false;
                // A run that starts with a tweened step begins one page earlier (fromP) so it can
                // fade in from opacity 0. A segment on page 0 is visible from the cycle start.
                long t0; if (A == 0) t0 = 0; else if (A == a) { if (part(A)) { fromP = true; t0 = starts[A - 1]; } else t0 = starts[A]; } else t0 = starts[A];
                long t1;
                // The last page stays visible to the cycle end. A run followed by a tweened page
                // stays until that page starts (intoP) while fading out. A segment followed by a
                // tweened break stays only as long as one intermediate frame, e.g. Dt 1000 ms in
                // 30 steps gives round(1000/30) = 33 ms, and the blended frames follow.
                if (last == bIdx)
                {
                    if (last == n - 1) t1 = total;
                    else if (part(last + 1)) { intoP = true; t1 = starts[last + 1]; }
                    else t1 = starts[last + 1];
                }
                else t1 = jump.Contains(last + 1) ? starts[last] + Math.Max(1, (long)Math.Round((double)doc.Pages[last + 1].Dt / Math.Max(1, (int)Math.Round(doc.Pages[last + 1].Dt / frameMs)))) : starts[last + 1];

                // The segment is rendered once at page A with opacity 1, because opacity comes
                // from the keyframes or the group attribute. An empty render drops the segment.
                Obj atA = G(A).Clone(); atA.Opacity = 1;
                StringBuilder real = new StringBuilder();
                SvgOut.WriteLeaf(doc, atA, 1.0, dec, real, xf, A + 1, n);
                string content = real.ToString();
                if (content.Length == 0) continue;

                // Fotogrammi.
                var kf = new List<KF>();
                double ths = G(A).Rot, cxs = G(A).X + G(A).W / 2, cys = G(A).Y + G(A).H / 2;
                double rot = ths;
                double ws = Math.Max(1e-6, G(A).W), hs = Math.Max(1e-6, G(A).H);
                // Builds the transform that moves the shape at A onto o. It undoes A's centre and
                // rotation, scales by the width and height ratios, rotates to ang and moves to o's
                // centre. It relies on transform-origin 0 0 on the class, so these steps work in
                // document units.
                Func<Obj, double, double, KF> atF = (o, ang, opMul) =>
                {
                    double cx = o.X + o.W / 2, cy = o.Y + o.H / 2;
                    return new KF
                    {
                        Tf = "translate(" + N(cx) + "px," + N(cy) + "px) rotate(" + N(ang) + "deg) scale(" + N(o.W / ws) + "," + N(o.H / hs) + ") rotate(" + N(-ths) + "deg) translate(" + N(-cxs) + "px," + N(-cys) + "px)",
                        Col = ColorDecl(o), Op = o.Opacity * opMul
                    };
                };
                if (fromP)
                {
                    // The fade-in key sits at the previous page start with opacity 0 and eases
                    // with the step into A.
                    KF k0 = atF(G(A), rot, 0); k0.T = starts[A - 1]; k0.Timing = EaseCss(doc.Pages[A].Ease);
                    kf.Add(k0);
                }
                KF k = atF(G(A), rot, 1); k.T = starts[A]; kf.Add(k);
                for (int i = A; i < last; i++)
                {
                    // Each key's Timing governs the interval up to the next key. It is an easing
                    // curve when that step is tweened, and otherwise step-end, which holds the
                    // value until the next page.
                    kf[kf.Count - 1].Timing = part(i + 1) ? EaseCss(doc.Pages[i + 1].Ease) : "step-end";
                    // Rotation accumulates by the shortest signed difference, so CSS never spins
                    // the long way. Going from 170 to -170 degrees gives dr = -340 + 360 = 20, so
                    // rot reaches 190.
                    double dr = G(i + 1).Rot - G(i).Rot; while (dr > 180) dr -= 360; while (dr <= -180) dr += 360;
                    rot += dr;
                    KF k2 = atF(G(i + 1), rot, 1); k2.T = starts[i + 1]; kf.Add(k2);
                }
                if (intoP)
                {
                    // The fade-out key keeps the last geometry, reaches opacity 0 at the next page
                    // start and eases with that step.
                    kf[kf.Count - 1].Timing = EaseCss(doc.Pages[last + 1].Ease);
                    KF k1 = atF(G(last), rot, 0); k1.T = starts[last + 1]; kf.Add(k1);
                }
                else kf[kf.Count - 1].Timing = "step-end";
                // Coda fino alla fine del ciclo, uguale all'ultima chiave.
                KF lap = new KF { T = total, Tf = kf[kf.Count - 1].Tf, Col = kf[kf.Count - 1].Col, Op = kf[kf.Count - 1].Op, Timing = "linear" };
                // Chiavi nello stesso istante (passo di cut): tiene l'ultima. Niente keyframe a zero millisecondi di distanza.
                var dedup = new List<KF>();
                foreach (KF x in kf)
                {
                    if (dedup.Count > 0 && dedup[dedup.Count - 1].T == x.T) dedup[dedup.Count - 1] = x; else dedup.Add(x);
                }
                // The lap key holds the final state up to 100%. If the last key already sits at
                // total, it only gets linear timing, because no interval follows it.
                if (dedup[dedup.Count - 1].T < total) dedup.Add(lap); else dedup[dedup.Count - 1].Timing = "linear";
                // Opacity changes count as transform animation because both share the t keyframes.
                // Colour goes into separate c keyframes on the group's children, which are the
                // rendered elements.
                bool animTransform = dedup.Select(q => q.Tf).Distinct().Count() > 1 || dedup.Select(q => q.Op).Distinct().Count() > 1;
                bool animCol = dedup.Select(q => q.Col).Distinct().Count() > 1;
                string kcls = "";
                // When neither transform nor opacity changes, the first key's opacity becomes a
                // static attribute, left out when it is effectively 1.
                double staticOp = dedup[0].Op;
                if (animTransform || animCol)
                {
                    int ki = ++nCls; kcls = "o" + ki; nRuns++;
                    if (animTransform)
                    {
                        css.Append(".o" + ki + "{transform-origin:0 0;animation:t" + ki + " " + total + "ms infinite}\n@keyframes t" + ki + "{");
                        foreach (KF x in dedup) css.Append(Pct(x.T, total) + "{transform:" + x.Tf + ";opacity:" + N(x.Op) + ";animation-timing-function:" + x.Timing + "}");
                        css.Append("}\n");
                    }
                    if (animCol)
                    {
                        css.Append(".o" + ki + ">*{animation:c" + ki + " " + total + "ms infinite}\n@keyframes c" + ki + "{");
                        foreach (KF x in dedup) css.Append(Pct(x.T, total) + "{" + x.Col + "animation-timing-function:" + x.Timing + "}");
                        css.Append("}\n");
                    }
                }

                string vis1 = "", vis2 = "";
                // Only segments that are not shown for the whole cycle get wrapped in a group that
                // is hidden by default and switched on by VisAnim.
                if (t0 > 0 || t1 < total) { vis1 = "<g visibility=\"hidden\">\n" + VisAnim(t0, t1, total); vis2 = "</g>\n"; }
                body.Append(vis1);
                body.Append("<g" + (kcls.Length > 0 ? " class=\"" + kcls + "\"" : "") + (animTransform ? "" : staticOp < 0.9999 ? " opacity=\"" + N(staticOp) + "\"" : "") + ">\n" + content + "</g>\n");
                body.Append(vis2);

                // Fotogrammi intermedi, dove la forma cambia sul serio.
                if (last < bIdx && jump.Contains(last + 1))
                {
                    Page toP = doc.Pages[last + 1];
                    // Frame fi of steps covers Dt*fi/steps to Dt*(fi+1)/steps after the last
                    // page's start, and the final frame ends at the next page's start. With Dt
                    // 1000 and 30 steps, frame 1 runs from 33 to 67 ms. The shape is blended at
                    // the eased fraction fi/steps, while frame 0 is the segment's own element.
                    int steps = Math.Max(1, (int)Math.Round(toP.Dt / frameMs));
                    for (int fi = 1; fi < steps; fi++)
                    {
                        long fs = starts[last] + (long)Math.Round((double)toP.Dt * fi / steps);
                        long fe = fi + 1 < steps ? starts[last] + (long)Math.Round((double)toP.Dt * (fi + 1) / steps) : starts[last + 1];
                        // Slices that round to zero length, and blends that fail, are skipped, so
                        // fewer than steps - 1 frames may be written.
                        if (fe <= fs) continue;
                        Obj mid = Tween.BlendObj(G(last), G(last + 1), Tween.Ease(toP.Ease, (double)fi / steps));
                        if (mid == null) continue;
                        body.Append("<g visibility=\"hidden\">\n" + VisAnim(fs, fe, total));
                        SvgOut.WriteLeaf(doc, mid, 1.0, dec, body, xf, last + 1, n);
                        body.Append("</g>\n");
                        nFrames++;
                    }
                }
            }
        }

        // Summary for the caller, empty when nothing is animated. The rate shown is the frame rate
        // after the lengthening passes.
        note = (nRuns > 0 ? nRuns + " oggetti animati con CSS" : "") + (nFrames > 0 ? (nRuns > 0 ? ", " : "") + nFrames + " fotogrammi intermedi per le forme che cambiano (" + Math.Round(1000.0 / frameMs) + " al secondo)" : "");
        // Lo stato del documento in un <metadata>, per poterlo riaprire.
        string meta = "<metadata><nd:doc xmlns:nd=\"urn:obnovik\">"
            + Convert.ToBase64String(new UTF8Encoding(false).GetBytes(Js.Write(doc.StateObj(true))))
            + "</nd:doc></metadata>\n";

        // Width and height are in points with a viewBox in document units, so one unit renders as
        // one point.
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"
            + "<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" width=\"" + N(first.W) + "pt\" height=\"" + N(first.H)
            + "pt\" viewBox=\"0 0 " + N(first.W) + " " + N(first.H) + "\" data-nice-anim=\"2\">\n" + meta + "<style>\n" + css + "</style>\n<defs>" + dec + "</defs>\n" + body + "</svg>\n";
    }

    static string Hex(Color c) { return "#" + c.R.ToString("x2") + c.G.ToString("x2") + c.B.ToString("x2"); }
    // Visibilità su tempo ciclico, in modo *discreto*: niente interpolazioni a visibile/nascosto.
    static string VisAnim(long vs, long ve, long total)
    {
        // Discrete SMIL holds each value from its key time until the next, so the element is
        // visible from vs up to ve in each cycle. For vs 1000, ve 3000 and total 4000 the key
        // times are 0;0.25;0.75;1 with values hidden;visible;hidden;hidden.
        var kt = new List<string>(); var kv = new List<string>();
        kt.Add("0"); kv.Add(vs == 0 ? "visible" : "hidden");
        if (vs > 0) { kt.Add(N((double)vs / total)); kv.Add("visible"); }
        if (ve < total) { kt.Add(N((double)ve / total)); kv.Add("hidden"); }
        kt.Add("1"); kv.Add(ve < total ? "hidden" : "visible");
        return "<animate attributeName=\"visibility\" calcMode=\"discrete\" dur=\"" + total + "ms\" repeatCount=\"indefinite\" keyTimes=\""
            + string.Join(";", kt) + "\" values=\"" + string.Join(";", kv) + "\"/>\n";
    }
}
