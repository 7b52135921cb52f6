/*
 * Edits the stacking order and geometry of a page's selection: grouping, ordering, alignment,
 * distribution, flipping, path conversion, text to outlines and copying. Most operations first
 * reduce the selection to the page's direct items in page order through TopLevelOrdered, so
 * selected objects outside p.Items are dropped and relative stacking is kept. Geometry changes go
 * through Obj.Move and read PageBounds. Copies and new shapes get fresh ids from the Doc.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>Operazioni sulla selezione: ordine, allineamento, gruppi, testo in curve, copia.</summary>
internal static class Ops
{
    /// <summary>Formati carta (mm).</summary>
    public static readonly string[] PageNames = { "A4", "A5", "A3", "A6", "Lettera (US)", "Quadrato 210 mm", "Personalizzato" };
    /// <summary>
    /// Each entry holds width then height in millimetres, indexed like PageNames. The final name
    /// has no entry here.
    /// </summary>
    public static readonly double[][] PageMm = { new[] { 210.0, 297 }, new[] { 148.0, 210 }, new[] { 297.0, 420 }, new[] { 105.0, 148 },
        new[] { 215.9, 279.4 }, new[] { 210.0, 210 } };

    /// <summary>Elementi di primo livello della pagina (un gruppo conta come uno).</summary>
    public static List<Obj> TopLevelOrdered(Page p, IEnumerable<Obj> sel)
    {
        var set = new HashSet<Obj>(sel);
        // The result follows p.Items order, not selection order, and the HashSet keeps each
        // membership test constant-time.
        return p.Items.Where(set.Contains).ToList();
    }

    public static GroupObj Group(Doc d, Page p, List<Obj> sel)
    {
        var top = TopLevelOrdered(p, sel);
        // Returns null for fewer than two top-level items.
        if (top.Count < 2) return null;
        int at = top.Max(o => p.Items.IndexOf(o));
        var g = new GroupObj { Name = "Gruppo" };
        foreach (var o in top) { g.Kids.Add(o); p.Items.Remove(o); }
        d.AssignIds(g);
        // Example: items [A,B,C,D,E] with B and D selected gives at=3. After removal the list is
        // [A,C,E], at becomes min(3-2+1, 3)=2, and the result is [A,C,G,E], so the group takes the
        // topmost selected item's place.
        at = Math.Min(at - top.Count + 1, p.Items.Count);
        p.Items.Insert(Math.Max(0, at), g);
        g.Refit();
        return g;
    }

    public static List<Obj> Ungroup(Page p, List<Obj> sel)
    {
        var outSel = new List<Obj>();
        foreach (var o in TopLevelOrdered(p, sel))
        {
            var g = o as GroupObj;
            if (g == null) { outSel.Add(o); continue; }
            int i = p.Items.IndexOf(g);
            p.Items.RemoveAt(i);
            // The children replace the group at its index in their stored order. Non-group items
            // pass through into the returned selection unchanged.
            p.Items.InsertRange(i, g.Kids);
            outSel.AddRange(g.Kids);
        }
        return outSel;
    }

    /// <summary>Porta in primo piano / in fondo / avanti di uno / indietro di uno, mantenendo l'ordine relativo.</summary>
    public static void ToFront(Page p, List<Obj> sel) { foreach (var o in TopLevelOrdered(p, sel)) { p.Items.Remove(o); p.Items.Add(o); } }
    /// <summary>
    /// The k-th selected item is reinserted at index k, so the selection forms the bottom of the
    /// stack in its original order.
    /// </summary>
    public static void ToBack(Page p, List<Obj> sel) { int k = 0; foreach (var o in TopLevelOrdered(p, sel)) { p.Items.Remove(o); p.Items.Insert(k++, o); } }
    public static void Forward(Page p, List<Obj> sel)
    {
        var t = TopLevelOrdered(p, sel);
        // This walks from the topmost item down, and an item moves only when the one above it is
        // unselected. Example: [A,B,C] with A and B selected becomes [A,C,B], then [C,A,B].
        for (int k = t.Count - 1; k >= 0; k--)
        {
            int i = p.Items.IndexOf(t[k]);
            if (i < p.Items.Count - 1 && !t.Contains(p.Items[i + 1])) { p.Items.RemoveAt(i); p.Items.Insert(i + 1, t[k]); }
        }
    }
    public static void Backward(Page p, List<Obj> sel)
    {
        var t = TopLevelOrdered(p, sel);
        foreach (var o in t)
        {
            int i = p.Items.IndexOf(o);
            // This mirrors Forward, walking bottom-up so that a selected block at the bottom stays
            // in place.
            if (i > 0 && !t.Contains(p.Items[i - 1])) { p.Items.RemoveAt(i); p.Items.Insert(i - 1, o); }
        }
    }

    /// <summary>Allinea rispetto alla selezione (o alla pagina con un solo elemento).</summary>
    public static void Align(Page p, List<Obj> sel, int mode)
    {
        var t = TopLevelOrdered(p, sel);
        if (t.Count == 0) return;
        // A single item aligns to the page rectangle. Several items align to the union of their
        // bounds.
        RectangleF u = t.Count == 1 ? new RectangleF(0, 0, (float)p.W, (float)p.H)
            : t.Select(o => o.PageBounds()).Aggregate(RectangleF.Union);
        foreach (var o in t)
        {
            var b = o.PageBounds();
            double dx = 0, dy = 0;
            // Modes 0 to 5 are left, horizontal centre, right, top, vertical centre and bottom.
            // Any other value moves by zero. Example for mode 1: u spans 10..110 with centre 60, b
            // spans 30..50 with centre 40, so dx=20.
            switch (mode)
            {
                case 0: dx = u.Left - b.Left; break;
                case 1: dx = u.Left + u.Width / 2 - (b.Left + b.Width / 2); break;
                case 2: dx = u.Right - b.Right; break;
                case 3: dy = u.Top - b.Top; break;
                case 4: dy = u.Top + u.Height / 2 - (b.Top + b.Height / 2); break;
                case 5: dy = u.Bottom - b.Bottom; break;
            }
            o.Move(dx, dy);
        }
    }

    /// <summary>Distribuisce centri con passo uguale (almeno 3 elementi). horizontal=true orizzontale.</summary>
    public static void Distribute(Page p, List<Obj> sel, bool horizontal)
    {
        var t = TopLevelOrdered(p, sel);
        if (t.Count < 3) return;
        var ord = t.OrderBy(o => { var b = o.PageBounds(); return horizontal ? b.Left + b.Width / 2 : b.Top + b.Height / 2; }).ToList();
        var first = ord[0].PageBounds();
        var last = ord[ord.Count - 1].PageBounds();
        double a0 = horizontal ? first.Left + first.Width / 2 : first.Top + first.Height / 2;
        double a1 = horizontal ? last.Left + last.Width / 2 : last.Top + last.Height / 2;
        for (int i = 1; i < ord.Count - 1; i++)
        {
            var b = ord[i].PageBounds();
            double c = horizontal ? b.Left + b.Width / 2 : b.Top + b.Height / 2;
            // The outermost items stay put and the inner centres are spaced evenly. Example:
            // centres 0, 10, 90 give want=45 for the middle item, so it moves by 35.
            double want = a0 + (a1 - a0) * i / (ord.Count - 1);
            if (horizontal) ord[i].Move(want - c, 0); else ord[i].Move(0, want - c);
        }
    }

    public static void Flip(List<Obj> sel, bool horizontal)
    {
        if (sel.Count == 0) return;
        // This uses the raw selection rather than TopLevelOrdered, mirroring every object about
        // the centre of the union of bounds.
        var u = sel.Select(o => o.PageBounds()).Aggregate(RectangleF.Union);
        double cx = u.Left + u.Width / 2, cy = u.Top + u.Height / 2;
        foreach (var o in sel) FlipObj(o, horizontal, cx, cy);
    }
    static void FlipObj(Obj o, bool horizontal, double cx, double cy)
    {
        var g = o as GroupObj;
        // Groups flip each child about the same centre and are then refitted.
        if (g != null) { foreach (var k in g.Kids) FlipObj(k, horizontal, cx, cy); g.Refit(); return; }
        double ox = o.X + o.W / 2, oy = o.Y + o.H / 2;
        // The centre is reflected to 2·cx−ox. Example: cx=100 with X=20 and W=40 gives ox=40, so
        // the new X is 140, which mirrors the span 20..60 to 140..180. The rotation is negated
        // because mirroring reverses the sense of the angle.
        if (horizontal) { o.X = 2 * cx - ox - o.W / 2; o.FlipH = !o.FlipH; o.Rot = -o.Rot; }
        else { o.Y = 2 * cy - oy - o.H / 2; o.FlipV = !o.FlipV; o.Rot = -o.Rot; }
    }

    /// <summary>Converte gli oggetti selezionati in percorsi modificabili.</summary>
    public static void ToPaths(List<Obj> sel) { foreach (var o in sel) { var s = o as ShapeObj; if (s != null && s.Kind != ShapeKind.Path) s.ToPath(); } }

    /// <summary>Testo → percorso: contorni veri, mantenendo posizione, forma e riempimento.</summary>
    public static ShapeObj TextToShape(Doc d, TextObj t, int pageNo, int pages)
    {
        // The layout uses the text as resolved for the given page number and page count.
        var lay = TextLayout.Compute(t, TextLayout.Resolve(t.ShownText, pageNo, pages));
        using (var gp = TextLayout.ToPath(t, lay)) // coordinate locali del testo
        {
            // Returns null when the text produces no outline points.
            if (gp.PointCount == 0) return null;
            var pd = PathData.FromGraphicsPath(gp);
            var b = pd.Bounds();
            // The path is shifted so that its bounds start at the origin, and the shape's W and H
            // are the bounds' size.
            pd.Transform(p => new PointF(p.X - b.X, p.Y - b.Y));
            using (var m = t.LocalMatrix())
            {
                var sh = new ShapeObj
                {
                    Kind = ShapeKind.Path, Path = pd, W = b.Width, H = b.Height,
                    Fill = t.Fill.Clone(), Stroke = new StrokeStyle(), Opacity = t.Opacity, Name = "Testo (curve)", EvenOdd = false
                };
                // pagina dell'angolo: stessa trasformazione del testo
                var pl = new[] { new PointF(b.X, b.Y) }; m.TransformPoints(pl);
                // The shape copies the text's rotation and flips. Then, with X and Y at zero, the
                // local origin is mapped to z, and X and Y are offset so that this origin lands on
                // pl, the page position of the glyph bounds' corner under the text's transform.
                sh.Rot = t.Rot; sh.FlipH = t.FlipH; sh.FlipV = t.FlipV;
                sh.X = 0; sh.Y = 0;
                using (var sm = sh.LocalMatrix())
                {
                    var z = new[] { new PointF(0, 0) }; sm.TransformPoints(z);
                    sh.X = pl[0].X - z[0].X; sh.Y = pl[0].Y - z[0].Y;
                }
                // The shape is returned without being inserted into any page.
                d.AssignIds(sh);
                return sh;
            }
        }
    }

    /// <summary>Copia anche oggetti di altri documenti: id nuovi, ancore azzerate.</summary>
    public static void CopyTo(Page dst, IEnumerable<Obj> src, Doc d, double dx, double dy)
    {
        foreach (var s in src)
        {
            var o = s.Clone();
            ReId(d, o);
            o.Move(dx, dy);
            // Copies are appended on top of the destination page, shifted by dx and dy.
            dst.Items.Add(o);
        }
    }
    public static void ReId(Doc d, Obj o)
    {
        // Each copy gets a new id from d, and Link and NextId are reset to 0, so no reference
        // carries over from the source. Group children are re-identified recursively.
        o.Id = d.NewId();
        o.Link = 0;
        var t = o as TextObj; if (t != null) t.NextId = 0;
        var g = o as GroupObj;
        if (g != null) foreach (var k in g.Kids) ReId(d, k);
    }
}
