/*
 * Draws glyph outlines as GDI+ paths and provides a Windows Forms control for editing them with
 * the mouse and keyboard. Point coordinates are font units with y pointing up; they map to the
 * screen through Scale, OX and OY, with y flipped, and FX/FY undo that mapping. Every edit is
 * bracketed by Begin, which raises BeginEdit at most once until `began` is reset, and Touch, which
 * marks the glyph and font as edited, raises Changed and repaints. Mouse gestures keep their state
 * in flags set in OnMouseDown, used in OnMouseMove and all cleared in OnMouseUp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// Disegno dei contorni dei glifi come GraphicsPath.
internal static class FontDraw
{
    /// Ricostruisce il contorno del glifo come GraphicsPath (quadratiche convertite in cubiche).
    public static System.Drawing.Drawing2D.GraphicsPath Path(Glyph g, double scale, double ox, double oy)
    {
        // Winding fill fills every area whose winding number is nonzero, so contours running in
        // the same direction merge, while an inner contour running the opposite way leaves a hole.
        var gp = new System.Drawing.Drawing2D.GraphicsPath(System.Drawing.Drawing2D.FillMode.Winding);
        AddTo(gp, g.Contours, scale, ox, oy);
        return gp;
    }
    public static void AddTo(System.Drawing.Drawing2D.GraphicsPath gp, System.Collections.Generic.List<System.Collections.Generic.List<GPt>> contours, double scale, double ox, double oy)
    {
        // X and Y turn font units into screen pixels. Y subtracts because font y grows upward and
        // screen y grows downward; with scale 0.2 and oy 300, a y of 500 lands at pixel 200.
        Func<double, float> X = v => (float)(ox + v * scale);
        Func<double, float> Y = v => (float)(oy - v * scale);
        // GraphicsPath.AddLine and AddBezier need an explicit start point, so cx/cy hold the
        // current pen position in font units.
        double cx = 0, cy = 0;
        bool open = false;
        foreach (var c in FontFile.QuadToCubic(contours))
        {
            // An 'M' closes any figure still open before starting a new one, so each contour
            // becomes its own closed figure. Any op other than 'M' and 'L' is drawn as a cubic
            // with controls P[0..3] and end point P[4..5].
            if (c.Op == 'M') { if (open) gp.CloseFigure(); gp.StartFigure(); cx = c.P[0]; cy = c.P[1]; open = true; }
            else if (c.Op == 'L') { gp.AddLine(X(cx), Y(cy), X(c.P[0]), Y(c.P[1])); cx = c.P[0]; cy = c.P[1]; }
            else { gp.AddBezier(X(cx), Y(cy), X(c.P[0]), Y(c.P[1]), X(c.P[2]), Y(c.P[3]), X(c.P[4]), Y(c.P[5])); cx = c.P[4]; cy = c.P[5]; }
        }
        // The loop only closes a figure when the next 'M' arrives, so the last contour is closed
        // here.
        if (open) gp.CloseFigure();
    }
}

/// <summary>
/// Holds a glyph together with a contour list, an advance and an edited flag; nothing in this code
/// fills or reads it.
/// </summary>
internal class GlyphSnap
{
    public Glyph G;
    public System.Collections.Generic.List<System.Collections.Generic.List<GPt>> Contours;
    public int Adv;
    public bool Edited;
}
 

// ---------------- Canvas di modifica del tratto (zoom con la rotellina, pan) ----------------
/// Canvas vettoriale del tratto. I trascinamenti di spostamento punto/avanzamento sono
/// applicati in tempo reale usando il delta logico accumulato.
internal class GlyphCanvas : System.Windows.Forms.Control
{
    public FontFile Font;
    private Glyph g;
    public Glyph G
    {
        get { return g; }
        // The selection holds point objects from the previous glyph, so it is emptied before the
        // view is refitted to the new glyph.
        set { g = value; sel.Clear(); FitView(); Invalidate(); }
    }
    /// <summary>
    /// Scale is screen pixels per font unit; OX/OY is the screen position of the font origin.
    /// </summary>
    public double Scale = 0.2;
    public double OX = 60, OY = 300;
    public System.Collections.Generic.HashSet<GPt> Sel { get { return sel; } }

    public event Action BeginEdit, Changed, SelectionChanged;
    public event Action<string> Hint;
    private System.Collections.Generic.HashSet<GPt> sel = new System.Collections.Generic.HashSet<GPt>();

    // interazione
    private GPt dragPt; private System.Drawing.PointF dragStart;
    /// <summary>
    /// Font-unit positions of every selected point at mouse-down. Drags add the total delta to
    /// these originals instead of stepping incrementally, so rounding never accumulates.
    /// </summary>
    private System.Collections.Generic.Dictionary<GPt, System.Drawing.PointF> dragOrig;
    /// <summary>
    /// Gesture flags; at most one gesture runs at a time, and OnMouseUp clears them all.
    /// </summary>
    private bool dragging, dragAdv, panning, rubber, spaceDown;
    private System.Drawing.Point panStart; private double panOX, panOY;
    private System.Drawing.Rectangle rubberRect;
    private int advStart;
    /// <summary>
    /// True once BeginEdit has been raised for the current gesture or command.
    /// </summary>
    private bool began;

    public GlyphCanvas()
    {
        SetStyle(System.Windows.Forms.ControlStyles.UserPaint | System.Windows.Forms.ControlStyles.Selectable |
                 System.Windows.Forms.ControlStyles.AllPaintingInWmPaint | System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = true; BackColor = Th.Bg0; DoubleBuffered = true;
    }
    protected override bool IsInputKey(System.Windows.Forms.Keys k)
    {
        // Arrow keys would normally move focus between controls; claiming them routes them to
        // OnKeyDown for nudging points.
        if (k == System.Windows.Forms.Keys.Left || k == System.Windows.Forms.Keys.Right || k == System.Windows.Forms.Keys.Up || k == System.Windows.Forms.Keys.Down) return true;
        return base.IsInputKey(k);
    }
    public void FitView()
    {
        // Skipped while there is no font or while the control is still narrower than 10 px, before
        // layout.
        if (Font == null || Width < 10) return;
        double span = Font.Ascent - Font.Descent; if (span <= 0) span = Font.UnitsPerEm;
        // The ascent-to-descent span, padded by 10%, fills 78% of the height. With Height 500 and
        // a span of 1000 this gives 390 / 1100 ≈ 0.355 px per unit, never below 0.01.
        Scale = Math.Max(0.01, (Height * 0.78) / (span * 1.1));
        double adv = g != null ? g.Adv : Font.UnitsPerEm * 0.6;
        // The advance is centred horizontally; without a glyph, 0.6 em is used. The midpoint
        // between ascent and descent sits at half height.
        OX = (Width - adv * Scale) / 2; OY = Height * 0.5 + (Font.Ascent + Font.Descent) / 2 * Scale;
        Invalidate();
    }
    protected override void OnResize(EventArgs e) { base.OnResize(e); FitView(); }

    /// <summary>
    /// S maps a point to the screen; FX and FY are its exact inverse, used for hints and wheel
    /// zoom.
    /// </summary>
    private System.Drawing.PointF S(GPt p) { return new System.Drawing.PointF((float)(OX + p.X * Scale), (float)(OY - p.Y * Scale)); }
    private double FX(float sx) { return (sx - OX) / Scale; }
    private double FY(float sy) { return (OY - sy) / Scale; }

    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
    {
        // Layers are painted in order: guides, advance line, labels, filled outline, handle lines,
        // points and rubber band, so points end up above the outline.
        System.Drawing.Graphics gr = e.Graphics; gr.Clear(Th.Bg0);
        gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var tDim = new System.Drawing.SolidBrush(Th.Dim))
        {
            if (Font == null || g == null) { gr.DrawString("Apri un font e scegli un carattere a sinistra.", Th.F11, tDim, 20, 20); return; }
            // linee guida orizzontali: baseline, ascendente, discendente
            float w = Width;
            using (var pBase = new System.Drawing.Pen(Th.Line))
            {
                double[] levels = { Font.Descent, 0, Font.Ascent };
                foreach (double lvl in levels)
                {
                    // Each guide level is in font units; the baseline (0) gets the Dim colour so
                    // it stands out from ascent and descent.
                    float ly = (float)(OY - lvl * Scale);
                    using (var pl = new System.Drawing.Pen(lvl == 0 ? Th.Dim : Th.Line))
                        gr.DrawLine(pl, 0, ly, w, ly);
                }
                gr.DrawLine(pBase, (float)OX, 0, (float)OX, Height); // linea verticale x=0
            }
            // linea di avanzamento
            float ex = (float)(OX + g.Adv * Scale);
            // The dashed line at x = Adv marks the advance width that OnMouseDown lets the user
            // drag.
            using (var pAdv = new System.Drawing.Pen(Th.Accent) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                gr.DrawLine(pAdv, ex, 0, ex, Height);
            gr.DrawString("linea di base", Th.F8, tDim, 4, (float)(OY - 14));
            gr.DrawString("ascendente", Th.F8, tDim, 4, (float)(OY - Font.Ascent * Scale - 14));
            gr.DrawString("discendente", Th.F8, tDim, 4, (float)(OY - Font.Descent * Scale - 14));

            // contorno pieno
            using (var path = FontDraw.Path(g, Scale, OX, OY))
            {
                // The fill is semi-transparent (alpha 90) so guides stay visible under the glyph.
                using (var br = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(90, 160, 190, 255))) gr.FillPath(br, path);
                using (var p = new System.Drawing.Pen(System.Drawing.Color.FromArgb(230, 235, 245), 1.2f)) gr.DrawPath(p, path);
            }
            // maniglie: linee tra maniglie e punti adiacenti
            using (var pH = new System.Drawing.Pen(System.Drawing.Color.FromArgb(120, 255, 160, 80)))
            {
                foreach (var ring in g.Contours)
                {
                    int n = ring.Count;
                    for (int i = 0; i < n; i++)
                    {
                        // Only off-curve points get handle lines; neighbours are taken cyclically,
                        // so the first and last points of a ring are connected.
                        if (ring[i].On) continue;
                        GPt a = ring[(i + n - 1) % n], b = ring[(i + 1) % n];
                        if (a.On) gr.DrawLine(pH, S(a), S(ring[i]));
                        if (b.On) gr.DrawLine(pH, S(b), S(ring[i]));
                    }
                }
            }
            // contorni/punti
            foreach (var ring in g.Contours)
                for (int i = 0; i < ring.Count; i++)
                {
                    GPt p = ring[i]; System.Drawing.PointF sp = S(p);
                    // The selection colour overrides the on-curve / off-curve colour.
                    System.Drawing.Color c = sel.Contains(p) ? Th.Sel : (p.On ? Th.Accent : System.Drawing.Color.FromArgb(255, 150, 70));
                    using (var b = new System.Drawing.SolidBrush(c))
                    {
                        if (p.On)
                        {
                            // On-curve points are drawn as 7 px squares and off-curve points as
                            // circles. Index 0 of each ring also gets a white frame, marking where
                            // the contour starts.
                            gr.FillRectangle(b, sp.X - 3.5f, sp.Y - 3.5f, 7, 7);
                            if (i == 0) using (var pp = new System.Drawing.Pen(System.Drawing.Color.White)) gr.DrawRectangle(pp, sp.X - 5.5f, sp.Y - 5.5f, 11, 11);
                        }
                        else gr.FillEllipse(b, sp.X - 3.5f, sp.Y - 3.5f, 7, 7);
                    }
                }
            // rettangolo di rubber band
            if (rubber) using (var pr = new System.Drawing.Pen(Th.Accent) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash }) gr.DrawRectangle(pr, rubberRect);
        }
    }
    // ---------------- Hit-test e interazione ----------------
    private GPt HitPoint(System.Drawing.Point m)
    {
        if (g == null) return null;
        // Searches all points within 8.5 px using squared distances to avoid square roots. Because
        // the test is <=, a later point wins a tie, which matters when points overlap.
        GPt best = null; double bd = 8.5 * 8.5;
        foreach (var ring in g.Contours)
            foreach (var p in ring)
            {
                System.Drawing.PointF sp = S(p);
                double d = (sp.X - m.X) * (sp.X - m.X) + (sp.Y - m.Y) * (sp.Y - m.Y);
                if (d <= bd) { bd = d; best = p; }
            }
        return best;
    }
    /// <summary>
    /// Ring and Index name the segment's start point, or its off-curve control for curves. T is the
    /// position along it in 0..1, Dist is in pixels, and Quad marks a curve.
    /// </summary>
    private class SegHit { public System.Collections.Generic.List<GPt> Ring; public int Index; public double T; public double Dist; public bool Quad; }
    // restituisce il segmento retta/curva più vicino e la distanza; T e posizione normalizzata
    private SegHit HitSegment(System.Drawing.Point m)
    {
        // A straight segment is a pair of consecutive on-curve points. A curve exists at every
        // off-curve point; when a neighbour is also off-curve, their midpoint acts as the implied
        // on-curve end.
        SegHit best = null;
        if (g == null) return null;
        foreach (var ring in g.Contours)
        {
            int n = ring.Count;
            for (int i = 0; i < n; i++)
            {
                GPt a = ring[i], b = ring[(i + 1) % n];
                if (a.On && b.On)
                {
                    double t; double d = DistSeg(m, S(a), S(b), out t);
                    if (best == null || d < best.Dist) best = new SegHit { Ring = ring, Index = i, T = t, Dist = d, Quad = false };
                }
                if (!a.On)
                {
                    GPt p0 = ring[(i + n - 1) % n];
                    GPt A = p0.On ? p0 : new GPt((p0.X + a.X) / 2, (p0.Y + a.Y) / 2, true);
                    GPt B = b.On ? b : new GPt((a.X + b.X) / 2, (a.Y + b.Y) / 2, true);
                    System.Drawing.PointF p0p = S(A), acp = S(a), bcp = S(B);
                    // campiona la curva
                    System.Drawing.PointF prev = p0p;
                    // Each curve is approximated by 24 chords. T is rebuilt from the chord index
                    // and the fraction along it: chord k = 5 with tt = 0.5 gives 4.5 / 24 =
                    // 0.1875.
                    const int N = 24;
                    for (int k = 1; k <= N; k++)
                    {
                        double t = k / (double)N; double u = 1 - t;
                        var pt = new System.Drawing.PointF((float)(u * u * p0p.X + 2 * u * t * acp.X + t * t * bcp.X),
                                                           (float)(u * u * p0p.Y + 2 * u * t * acp.Y + t * t * bcp.Y));
                        double tt; double d = DistSeg(m, prev, pt, out tt);
                        double pos = (k - 1 + tt) / N;
                        if (best == null || d < best.Dist) best = new SegHit { Ring = ring, Index = i, T = pos, Dist = d, Quad = true };
                        prev = pt;
                    }
                }
            }
        }
        // A hit is accepted only within 8 px of the nearest segment or chord; otherwise the result
        // is null.
        return best != null && best.Dist <= 8 ? best : null;
    }
    private static double DistSeg(System.Drawing.Point m, System.Drawing.PointF a, System.Drawing.PointF b, out double t)
    {
        double vx = b.X - a.X, vy = b.Y - a.Y, ll = vx * vx + vy * vy;
        // Projects m onto a-b and clamps t to 0..1. A segment of near-zero length uses t = 0, the
        // distance to a. For a(0,0), b(10,0), m(5,3): t = 0.5, distance 3.
        t = ll < 1e-9 ? 0 : ((m.X - a.X) * vx + (m.Y - a.Y) * vy) / ll;
        t = Math.Max(0, Math.Min(1, t));
        double dx = a.X + t * vx - m.X, dy = a.Y + t * vy - m.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }
    /// <summary>
    /// Listeners get one BeginEdit per gesture, however many moves follow, until a caller resets
    /// `began`.
    /// </summary>
    private void Begin() { if (!began) { began = true; if (BeginEdit != null) BeginEdit(); } }
    /// <summary>
    /// Runs after every modification: it sets g.Edited and Font.Dirty, raises Changed and repaints.
    /// </summary>
    private void Touch() { if (g != null) { g.Edited = true; if (Font != null) Font.Dirty = true; } if (Changed != null) Changed(); Invalidate(); }

    protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e)
    {
        // Focus is taken so keyboard nudges and Space-panning reach this control after a click.
        Focus(); base.OnMouseDown(e);
        if (g == null) return;
        // The middle button, or the left button while Space is held, pans. The starting offsets
        // are saved so moves can add the total pixel delta.
        if (e.Button == System.Windows.Forms.MouseButtons.Middle || (e.Button == System.Windows.Forms.MouseButtons.Left && spaceDown))
        { panning = true; panStart = e.Location; panOX = OX; panOY = OY; Cursor = System.Windows.Forms.Cursors.SizeAll; return; }
        if (e.Button != System.Windows.Forms.MouseButtons.Left) return;
        // Reset on each press so the next modification raises BeginEdit again.
        began = false;
        // doppio clic = crea/rimuove punto di controllo (curva<->angolo)
        if (e.Clicks >= 2)
        {
            GPt hp = HitPoint(e.Location);
            // A double click on a point flips it between on-curve and control point. On a segment
            // it inserts a point; if nothing is hit, it falls through to normal click handling.
            if (hp != null) { Begin(); hp.On = !hp.On; Touch(); return; }
            SegHit sh = HitSegment(e.Location);
            if (sh != null) { Begin(); InsertAt(sh); Touch(); return; }
        }
        float ex = (float)(OX + g.Adv * Scale);
        GPt ptr = HitPoint(e.Location);
        // The advance line is grabbed only when no point is within the hit radius and the click is
        // within 5 px of the line.
        if (ptr == null && Math.Abs(e.X - ex) <= 5) { dragAdv = true; advStart = g.Adv; dragStart = e.Location; return; }
        if (ptr != null)
        {
            // Shift alone toggles the point. A plain click on an already selected point keeps the
            // selection, so the whole group drags together.
            if (System.Windows.Forms.Control.ModifierKeys == System.Windows.Forms.Keys.Shift) { if (!sel.Remove(ptr)) sel.Add(ptr); }
            else if (!sel.Contains(ptr)) { sel.Clear(); sel.Add(ptr); }
            dragPt = ptr; dragStart = e.Location;
            dragOrig = new System.Collections.Generic.Dictionary<GPt, System.Drawing.PointF>();
            // The originals are taken after the selection is updated, so the drag moves exactly
            // the current selection.
            foreach (var p in sel) dragOrig[p] = new System.Drawing.PointF((float)p.X, (float)p.Y);
            dragging = true;
            if (SelectionChanged != null) SelectionChanged();
            Invalidate();
        }
        else
        {
            // An empty-area click starts a rubber band and, unless Shift is held, clears the
            // selection.
            if (System.Windows.Forms.Control.ModifierKeys != System.Windows.Forms.Keys.Shift) sel.Clear();
            rubber = true; rubberRect = new System.Drawing.Rectangle(e.Location, System.Drawing.Size.Empty);
            dragStart = e.Location; Invalidate();
            if (SelectionChanged != null) SelectionChanged();
        }
    }
    protected override void OnMouseMove(System.Windows.Forms.MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (g == null) return;
        // Panning adds the pixel delta to the saved offsets and leaves Scale unchanged.
        if (panning) { OX = panOX + (e.X - panStart.X); OY = panOY + (e.Y - panStart.Y); Invalidate(); return; }
        if (dragAdv)
        {
            // The new advance is the start value plus the pixel delta converted to units, rounded
            // and clamped at 0. At Scale 0.5, a 30 px drag adds 60 units.
            int v = (int)Math.Round(advStart + (e.X - dragStart.X) / Scale); if (v < 0) v = 0;
            if (v != g.Adv) { Begin(); g.Adv = v; Touch(); }
            return;
        }
        if (dragging)
        {
            double dx = Math.Round((e.X - dragStart.X) / Scale);
            // dy is negated because screen y grows downward; both deltas are whole font units.
            double dy = Math.Round(-(e.Y - dragStart.Y) / Scale);
            if (System.Windows.Forms.Control.ModifierKeys == System.Windows.Forms.Keys.Control)
            { if (Math.Abs(dx) > Math.Abs(dy)) dy = 0; else dx = 0; }
            // Checking `began` means that once a drag has moved, a return to zero delta still
            // rewrites the points back to their originals.
            if (dx != 0 || dy != 0 || began)
            {
                Begin();
                foreach (var kv in dragOrig)
                { kv.Key.X = Math.Round(kv.Value.X + dx); kv.Key.Y = Math.Round(kv.Value.Y + dy); }
                Touch();
            }
            return;
        }
        if (rubber)
        {
            // The rectangle is normalised so dragging in any direction works.
            rubberRect = System.Drawing.Rectangle.FromLTRB(Math.Min((int)dragStart.X, e.X), Math.Min((int)dragStart.Y, e.Y), Math.Max((int)dragStart.X, e.X), Math.Max((int)dragStart.Y, e.Y));
            foreach (var ring in g.Contours)
                foreach (var p in ring)
                {
                    System.Drawing.PointF sp = S(p);
                    bool inside = rubberRect.Contains(System.Drawing.Point.Round(sp));
                    // Points inside are added. Points outside are removed unless Shift is held, so
                    // Shift only extends the selection.
                    if (inside) sel.Add(p); else if (System.Windows.Forms.Control.ModifierKeys != System.Windows.Forms.Keys.Shift) sel.Remove(p);
                }
            Invalidate();
            if (SelectionChanged != null) SelectionChanged();
            return;
        }
        // cursori e tooltip
        float ex = (float)(OX + g.Adv * Scale);
        // Cursor precedence is point, then advance line, then Space-pan, then default. The hint
        // shows the pointer's font coordinates.
        Cursor = HitPoint(e.Location) != null ? System.Windows.Forms.Cursors.Hand : (Math.Abs(e.X - ex) <= 5 ? System.Windows.Forms.Cursors.SizeWE : (spaceDown ? System.Windows.Forms.Cursors.SizeAll : System.Windows.Forms.Cursors.Default));
        if (Hint != null) Hint("x " + Math.Round(FX(e.X)) + "   y " + Math.Round(FY(e.Y)));
    }
    protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Ends every gesture and resets `began` so the next one raises BeginEdit.
        rubber = panning = dragAdv = dragging = false; began = false;
        Cursor = System.Windows.Forms.Cursors.Default; Invalidate();
    }
    protected override void OnMouseWheel(System.Windows.Forms.MouseEventArgs e)
    {
        // Each 120-unit wheel notch scales by 1.15; a Delta of 240 gives 1.3225. Scale is then
        // clamped to 0.02..40.
        double f = Math.Pow(1.15, e.Delta / 120.0);
        // The font coordinate under the cursor is taken before rescaling and OX/OY are solved so
        // it stays under the cursor.
        double mx = FX(e.X), my = FY(e.Y);
        Scale = Math.Max(0.02, Math.Min(40, Scale * f));
        OX = e.X - mx * Scale; OY = e.Y + my * Scale;
        Invalidate();
    }
    protected override void OnKeyDown(System.Windows.Forms.KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (g == null) return;
        // Holding Space turns left drags into panning until OnKeyUp or focus loss.
        if (e.KeyCode == System.Windows.Forms.Keys.Space) { spaceDown = true; e.Handled = true; return; }
        // Shift makes arrow nudges 10 units instead of 1.
        int step = e.Shift ? 10 : 1;
        if (e.KeyCode == System.Windows.Forms.Keys.Delete || e.KeyCode == System.Windows.Forms.Keys.Back)
        { DeleteSelected(); e.Handled = true; return; }
        if (e.Control && e.KeyCode == System.Windows.Forms.Keys.A)
        {
            foreach (var ring in g.Contours) foreach (var p in ring) sel.Add(p);
            Invalidate(); if (SelectionChanged != null) SelectionChanged(); e.Handled = true; return;
        }
        if (e.KeyCode == System.Windows.Forms.Keys.Escape) { sel.Clear(); Invalidate(); if (SelectionChanged != null) SelectionChanged(); return; }
        // Delete, Ctrl+A and Escape are handled before this, so only arrows need a selection.
        if (sel.Count == 0) return;
        if (e.KeyCode == System.Windows.Forms.Keys.Left || e.KeyCode == System.Windows.Forms.Keys.Right ||
            e.KeyCode == System.Windows.Forms.Keys.Up || e.KeyCode == System.Windows.Forms.Keys.Down)
        {
            int dx = e.KeyCode == System.Windows.Forms.Keys.Left ? -step : (e.KeyCode == System.Windows.Forms.Keys.Right ? step : 0);
            // Up adds to y because font y grows upward.
            int dy = e.KeyCode == System.Windows.Forms.Keys.Up ? step : (e.KeyCode == System.Windows.Forms.Keys.Down ? -step : 0);
            // Resetting `began` before and after makes each key press a separate edit with its own
            // BeginEdit.
            began = false; Begin();
            foreach (var p in sel) { p.X += dx; p.Y += dy; }
            began = false; Touch(); e.Handled = true;
        }
    }
    protected override void OnKeyUp(System.Windows.Forms.KeyEventArgs e)
    { base.OnKeyUp(e); if (e.KeyCode == System.Windows.Forms.Keys.Space) { spaceDown = false; e.Handled = true; } }
    /// <summary>
    /// A KeyUp for Space may never arrive once focus is lost, so the pan mode is cleared here.
    /// </summary>
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); spaceDown = false; }

    public void DeleteSelected()
    {
        if (g == null || sel.Count == 0) return;
        began = false; Begin();
        // Selected points are removed from every ring.
        foreach (var ring in g.Contours.ToList()) ring.RemoveAll(p => sel.Contains(p));
        // rimuove contorni vuoti/piccoli
        for (int i = g.Contours.Count - 1; i >= 0; i--) if (g.Contours[i].Count < 2) g.Contours.RemoveAt(i);
        sel.Clear(); began = false; Touch();
        if (SelectionChanged != null) SelectionChanged();
    }
    private void InsertAt(SegHit h)
    {
        // New points are rounded to whole units, and the new on-curve point becomes the only
        // selection.
        var ring = h.Ring; int i = h.Index, n = ring.Count;
        if (!h.Quad)
        {
            // punto fra ring[i] e ring[i+1]
            GPt a = ring[i], b = ring[(i + 1) % n];
            // A straight segment gets an on-curve point at fraction T. When i is the last index,
            // Insert at i + 1 appends, which still falls between the last and first point of the
            // ring.
            GPt m = new GPt(Math.Round(a.X + (b.X - a.X) * h.T), Math.Round(a.Y + (b.Y - a.Y) * h.T), true);
            ring.Insert(i + 1, m); sel.Clear(); sel.Add(m);
        }
        else
        {
            // taglia la curva quadratica al parametro scelto (de Casteljau)
            GPt acur = ring[i], p0 = ring[(i + n - 1) % n], bn = ring[(i + 1) % n];
            GPt A = p0.On ? p0 : new GPt(Math.Round((p0.X + acur.X) / 2), Math.Round((p0.Y + acur.Y) / 2), true);
            GPt B = bn.On ? bn : new GPt(Math.Round((acur.X + bn.X) / 2), Math.Round((acur.Y + bn.Y) / 2), true);
            double t = h.T; // nuovo punto (0..1 lungo il tratto)
            // De Casteljau split at t: q1 lies on A–control, q2 on control–B, and m on q1–q2. For
            // A(0,0), control(100,100), B(200,0) at t = 0.5 this gives q1(50,50), q2(150,50),
            // m(100,50).
            GPt q1 = new GPt(Math.Round(A.X + (acur.X - A.X) * t), Math.Round(A.Y + (acur.Y - A.Y) * t), false);
            GPt q2 = new GPt(Math.Round(acur.X + (B.X - acur.X) * t), Math.Round(acur.Y + (B.Y - acur.Y) * t), false);
            GPt m = new GPt(Math.Round(q1.X + (q2.X - q1.X) * t), Math.Round(q1.Y + (q2.Y - q1.Y) * t), true);
            List<GPt> mid = new List<GPt>();
            // When a neighbour is off-curve, its implied midpoint is added explicitly, so both
            // halves keep the original curve's end points.
            if (!p0.On) mid.Add(A);   // sostituisce il punto implicito con uno esplicito
            mid.Add(q1); mid.Add(m); mid.Add(q2);
            if (!bn.On) mid.Add(B);
            // The original control point at i is replaced by the sequence of new points.
            ring.RemoveAt(i); ring.InsertRange(i, mid); // rimuove il punto originale e inserisce i nuovi
            sel.Clear(); sel.Add(m);
        }
    }
    public void AddRect()
    {
        if (g == null) return;
        began = false; Begin();
        // The rectangle spans 25%–75% of the advance horizontally and runs from the baseline to
        // half an em.
        double u = Font.UnitsPerEm, left = Math.Round(g.Adv * 0.25), right = Math.Round(g.Adv * 0.75), base_ = 0, top = Math.Round(u * 0.5);
        // The corners run top-left, top-right, bottom-right, bottom-left, which is clockwise with
        // y pointing up.
        g.Contours.Add(new List<GPt> { new GPt(left, top, true), new GPt(right, top, true), new GPt(right, base_, true), new GPt(left, base_, true) });
        began = false; Touch();
    }
    public void AddEllipse()
    {
        if (g == null) return;
        began = false; Begin();
        // The centre is at half the advance and a quarter em high; the radii are a quarter of the
        // advance and a quarter em.
        double u = Font.UnitsPerEm, cx = Math.Round(g.Adv / 2.0), cy = Math.Round(u * 0.25);
        double rx = Math.Round(g.Adv * 0.25), ry = Math.Round(u * 0.25);
        var ring = new List<GPt>();
        // On a circle, the tangents at two points 45° apart meet on the bisector at radius r /
        // cos(22.5°) ≈ 1.0824 r. The ellipse is a scaled circle, so that spot is used as each
        // control point.
        double k = 1 / Math.Cos(Math.PI / 8);
        for (int i = 0; i < 8; i++)
        {
            // Angles decrease, so the eight on-curve points run clockwise with y up. Each control
            // point sits 22.5° past its on-curve point, the last one between the final and first
            // on-curve points.
            double ang = -i * Math.PI / 4;
            ring.Add(new GPt(Math.Round(cx + rx * Math.Cos(ang)), Math.Round(cy + ry * Math.Sin(ang)), true));
            double a2 = ang - Math.PI / 8;
            ring.Add(new GPt(Math.Round(cx + rx * k * Math.Cos(a2)), Math.Round(cy + ry * k * Math.Sin(a2)), false));
        }
        g.Contours.Add(ring);
        began = false; Touch();
    }
    public void ReverseSelected()
    {
        if (g == null) return;
        // Every ring holding at least one selected point is reversed whole. Reversing changes its
        // winding direction and moves which point is at index 0.
        var rings = g.Contours.Where(r => r.Any(p => sel.Contains(p))).ToList();
        if (rings.Count == 0) return;
        began = false; Begin();
        foreach (var r in rings) r.Reverse();
        began = false; Touch();
    }
    public void RoundAll()
    {
        if (g == null) return;
        began = false; Begin();
        foreach (var ring in g.Contours) foreach (var p in ring) { p.X = Math.Round(p.X); p.Y = Math.Round(p.Y); }
        began = false; Touch();
    }
    public void Mirror(bool horizontal)
    {
        if (g == null) return;
        began = false; Begin();
        // Points are reflected about the centre of the bounds g.Bounds reports, so the glyph stays
        // in place: x becomes xmin + xmax − x.
        double xmin, ymin, xmax, ymax; g.Bounds(out xmin, out ymin, out xmax, out ymax);
        foreach (var ring in g.Contours)
        {
            foreach (var p in ring) { if (horizontal) p.X = xmin + xmax - p.X; else p.Y = ymin + ymax - p.Y; }
            // A reflection flips each ring's direction, so each ring is reversed to restore its
            // original orientation.
            ring.Reverse(); // ripristina l'orientamento dei contorni
        }
        began = false; Touch();
    }
    public void ShiftAll(double dx)
    {
        if (g == null) return;
        began = false; Begin();
        // Moves every point by dx font units; the advance is left unchanged.
        foreach (var ring in g.Contours) foreach (var p in ring) p.X += dx;
        began = false; Touch();
    }
    /// <summary>
    /// Only repaints, for changes made to the glyph from outside the control.
    /// </summary>
    public void Notify() { Invalidate(); }
}
