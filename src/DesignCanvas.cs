/*
 * Displays one document page, or a side-by-side pair of pages, between rulers, with zoom, pan and
 * scrollbars, and turns mouse and keyboard input into edits. The edits cover selection, move,
 * scale, rotate, new shapes, pen paths, node editing, guides, panning an image inside its frame,
 * table cells and in-place text editing across linked frames. Page points map to screen pixels as
 * Ruler + Pan + point × Zoom, and ToScreen and ToPage are the only conversions. A gesture is
 * stored in `drag`: OnMouseDown chooses it, OnMouseMove advances it and OnMouseUp finishes it.
 * Each edit is wrapped in Begin and Done, so BeginChange fires once per gesture, and Fire repaints
 * and raises Changed. Text editing keeps caret and anchor as indexes into the whole chained text
 * and draws them from cached per-frame layouts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

/// <summary>Canvas di lavoro: righelli, zoom/pan, disegno degli oggetti.</summary>
class DesignCanvas : Control
{
    /// <summary>
    /// Width in pixels of the top and left ruler strips. Every screen mapping, the clip rectangle
    /// and the scrollbar bounds are offset by this value.
    /// </summary>
    const int Ruler = 22;
    /// <summary>
    /// Pixel slack kept around the pages when a scrollbar is shown. UpdateScrollbars holds the
    /// spread's left edge (Pan.X plus the SpreadL shift) and Pan.Y within FLMargin − range …
    /// FLMargin, so the page can scroll this far past either edge and no further.
    /// </summary>
    const int FLMargin = 30;
    public Doc Doc;
    /// <summary>
    /// Index into Doc.Pages. The Page property returns null when it is out of range, so callers can
    /// leave it stale without indexing errors.
    /// </summary>
    public int PageIdx;
    public Tool Tool = Tool.Select;
    /// <summary>
    /// The current selection in page order of clicking. SetSel replaces the whole list. That also
    /// ends content mode unless the lone selection is the content object, and it clears the
    /// node-editing state.
    /// </summary>
    public List<Obj> Sel = new List<Obj>();
    public double Zoom = 1.0;          // px schermo per punto
    public PointF Pan;                 // screen = origin + Pan + pagePtUnits*Zoom
    public bool Snap = true;
    public bool ShowGrid, ShowGuides = true, ShowMargins = true;
    public bool GuidesLocked;
    /// <summary>
    /// Grid spacing in page points. SnapVal and DrawGrid use it only while ShowGrid is on. SnapVal
    /// also requires it to be positive.
    /// </summary>
    public double GridPt = 14.1732;
    public bool Spread; // visualizza due pagine affiancate
    public event Action<int> PageSwitch; // cambio di pagina richiesto dal canvas
    /// <summary>
    /// Raised by TransferAcrossSpread after objects have moved onto the partner page, so a page
    /// list can refresh both pages.
    /// </summary>
    public event Action PageContentMoved;

    /// <summary>
    /// Resolves to the master page while EditingMaster is set, otherwise to the page at PageIdx. It
    /// is null when there is no document or the index is out of range. Drawing, hit testing and the
    /// mouse handlers stop early on null.
    /// </summary>
    public Page Page => Doc == null ? null : EditingMaster ? Doc.EditMaster :
        (PageIdx < 0 || PageIdx >= Doc.Pages.Count) ? null : Doc.Pages[PageIdx];

    /// <summary>
    /// Pages pair as (1,2), (3,4), … and page 0 stands alone, so the pair start is the odd index at
    /// or below i. For example 4 → 3, 3 → 3, 1 → 1, and 0 or any negative index → 0.
    /// </summary>
    static int SpreadStartOf(int i) => i <= 0 ? 0 : (i % 2 == 1 ? i : i - 1);
    public bool SameSpread(int a, int b) => SpreadStartOf(a) == SpreadStartOf(b);
    /// <summary>
    /// The other page of the current pair, or −1. It is −1 when spread view is off, in the master
    /// editor, on page 0, or when the partner would lie beyond the last page. For example PageIdx 2
    /// gives partner 1, and PageIdx 3 gives 4 only if the document has at least five pages.
    /// </summary>
    public int PartnerIdx
    {
        get
        {
            if (!Spread || EditingMaster || Doc == null || PageIdx <= 0) return -1;
            int s = SpreadStartOf(PageIdx);
            int p = PageIdx == s ? s + 1 : s;
            return p < Doc.Pages.Count ? p : -1;
        }
    }
    // origine x della pagina rispetto alla pagina vista (la prima di coppia sta a sinistra)
    double OffsetOf(int i)
    {
        // The first page of a pair sits at x 0 and the second starts at the first page's width.
        // With page 1 of width 595, OffsetOf(1) = 0 and OffsetOf(2) = 595. ChangePage subtracts
        // two of these to keep the spread still on screen.
        int s = SpreadStartOf(i);
        return i == s ? 0 : Doc.Pages[s].W;
    }
    /// <summary>
    /// Left edge of the spread in the current page's coordinates. It is minus the partner's width
    /// when the partner is drawn on the left, else 0. Scroll and fit maths add it so they work on
    /// the whole spread, not just the current page.
    /// </summary>
    double SpreadL { get { int p = PartnerIdx; return p >= 0 && p < PageIdx ? -Doc.Pages[p].W : 0; } }
    /// <summary>
    /// Total spread width. SpreadH below is the taller of the two pages, since both pages are
    /// top-aligned at y 0.
    /// </summary>
    double SpreadW => Page.W + (PartnerIdx >= 0 ? Doc.Pages[PartnerIdx].W : 0);
    double SpreadH => PartnerIdx >= 0 ? Math.Max(Page.H, Doc.Pages[PartnerIdx].H) : Page.H;

    /// <summary>Cambio di pagina: nella stessa coppia affiancata scorre la vista mantenendo
    /// zoom e posizione, altrimenti adatta la pagina alla vista.</summary>
    public void ChangePage(int n, bool wasMaster)
    {
        // Scrolling in place needs spread view, a switch between two real pages of the same pair,
        // and a previous view that was not the master. Every other change fits the new page. Page
        // coordinates restart at the new page's left edge, so Pan.X grows by the offset difference
        // in pixels. For example, going from page 1 (width 595) to page 2 at zoom 0.5 gives d =
        // 595, and Pan.X grows by 297.5 px.
        bool scroll = Spread && !wasMaster && n != PageIdx && n > 0 && PageIdx > 0 && SameSpread(n, PageIdx);
        double d = scroll ? OffsetOf(n) - OffsetOf(PageIdx) : 0;
        PageIdx = n;
        if (scroll) { Pan = new PointF(Pan.X + (float)(d * Zoom), Pan.Y); RefreshViewport(); }
        else FitPage();
    }
    /// <summary>
    /// Clones of the selection taken when a scale or rotate handle is grabbed. ScaleSel and
    /// RotateSel rebuild every frame from these originals, so rounding never accumulates across
    /// mouse moves.
    /// </summary>
    List<Obj> origs = new List<Obj>();
    /// <summary>
    /// Snap targets in page points, one list per axis. BuildSnap refills them at the start of each
    /// gesture, leaving out the objects being dragged.
    /// </summary>
    List<double> snapX = new List<double>(), snapY = new List<double>();
    /// <summary>
    /// Snapped lines to draw in the overlay. A point with Y = NaN is a vertical line at X, and one
    /// with X = NaN is a horizontal line at Y.
    /// </summary>
    List<PointF> snapMarks = new List<PointF>();
    int nodeIdx = -1;
    /// <summary>
    /// Nodes of the path being drawn with the pen, in page coordinates. FinishPen, Escape and
    /// PenCancel empty it.
    /// </summary>
    List<Node> penNodes = new List<Node>();
    /// <summary>
    /// Offset last used by an Alt-drag duplicate. CommitMove overwrites it whenever copies were
    /// made.
    /// </summary>
    public PointF DuplicateOffset = new PointF(12f, 12f);

    public event Action Changed, SelectionChanged, ToolDone;
    public event Action<Rectangle> ImageRequest;
    public event Action<string> Status;
    /// <summary>Modalità contenuto immagine: trascina l'immagine nel riquadro, stessa area e rotazione
    /// del contenitore, nessuno snap, Ctrl+rotella ingrandisce, Esc/doppio clic esce.</summary>
    Obj contentImg;
    /// <summary>
    /// Content offsets at the moment a Content drag began. MoveContent adds the whole drag to these
    /// rather than to the current values, so each move is absolute.
    /// </summary>
    double ox0, oy0;
    public bool EditingMaster; // editor master, tutti gli input sulla pagina master
    /// <summary>
    /// dragGuide is the preview guide that follows the pointer. sourceGuide is the existing guide
    /// being moved, and it is null when a new guide is pulled out of a ruler.
    /// </summary>
    Guide dragGuide, sourceGuide;
    /// <summary>
    /// Marquee rectangle in page points, normalised on every move so its width and height are never
    /// negative.
    /// </summary>
    RectangleF marquee;
    enum Drag { None, Move, Scale, Rotate, Marquee, Create, Pan, Guide, NodeAnchor, NodeIn, NodeOut, PenHandle, Content }
    Drag drag;
    PointF dragStart, dragLast;
    /// <summary>
    /// Index of the grabbed handle in HandlePts order: 0–3 corners, 4–7 side midpoints, 8 rotation.
    /// </summary>
    int handle;
    /// <summary>
    /// True between Begin and Done. Begin runs on every mouse move of a gesture but raises
    /// BeginChange only once, and the mouse-up code uses the flag to tell a real edit from a plain
    /// click.
    /// </summary>
    bool changeStarted;

    // spostamento: immagine fissa della vista e contorno durante il trascinamento
    Bitmap movePageCache;
    /// <summary>
    /// capturingMovePage is set while the snapshot is painted: it bypasses the blit shortcut and
    /// leaves the overlay out of the bitmap. movingOutline turns on once the drag passes its
    /// threshold. duplicateMove records whether Alt was down at that moment.
    /// </summary>
    bool capturingMovePage, movingOutline, duplicateMove;
    /// <summary>
    /// moveBounds is the union of the unlocked originals' page bounds at mouse down. moveDelta is
    /// the drag offset including snap. Only these two are changed until CommitMove applies the
    /// delta.
    /// </summary>
    RectangleF moveBounds;
    PointF moveDelta;

    DarkScroll pageHScroll, pageVScroll;
    Panel scrollCorner;
    /// <summary>
    /// Guard flag. While UpdateScrollbars sets scrollbar state, the Scrolled handlers must not
    /// write Pan back from a half-updated value.
    /// </summary>
    bool updatingScrollbars;
    /// <summary>
    /// True while the space bar is held, which turns any left drag into a pan.
    /// </summary>
    bool space;
    /// <summary>
    /// Last pointer position in screen pixels. It drives the ruler indicators and the cursor chosen
    /// when space is released.
    /// </summary>
    Point mouse;
    /// <summary>
    /// Head frame of the text chain being edited, or null. Its Text holds the whole chain's text,
    /// so caret indexes refer to it.
    /// </summary>
    TextObj editing;

    public event Action BeginChange;

    public DesignCanvas()
    {
        // Double buffering with AllPaintingInWmPaint avoids flicker. Selectable together with
        // TabStop lets the canvas take focus, which it needs to receive keys.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Th.Bg0;
        TabStop = true;
        pageHScroll = new DarkScroll(false) { Visible = false, Height = 10 };
        pageVScroll = new DarkScroll(true) { Visible = false, Width = 10 };
        scrollCorner = new Panel { Visible = false, BackColor = Th.Bg1 };
        // Inverse of the mapping UpdateScrollbars feeds to SetState: scroll value v places the
        // spread's left edge at FLMargin − v, and SpreadL × Zoom is then taken off to get Pan.X.
        // For example, v = 0 puts the spread FLMargin px right of the ruler.
        pageHScroll.Scrolled += (s, e) => { if (!updatingScrollbars) { Pan = new PointF((float)(FLMargin - pageHScroll.Value - SpreadL * Zoom), Pan.Y); Invalidate(); } };
        pageVScroll.Scrolled += (s, e) => { if (!updatingScrollbars) { Pan = new PointF(Pan.X, (float)(FLMargin - pageVScroll.Value)); Invalidate(); } };
        Controls.Add(pageHScroll); Controls.Add(pageVScroll); Controls.Add(scrollCorner);
    }

    /// <summary>
    /// Scrollbars must be laid out before the repaint, because UpdateScrollbars may clamp or centre
    /// Pan.
    /// </summary>
    public void RefreshViewport() { UpdateScrollbars(); Invalidate(); }

    void UpdateScrollbars()
    {
        // Nothing is laid out without a page or when the control is no bigger than the rulers, so
        // the scrollbars keep their previous state.
        var pg = Page; if (pg == null || Width <= Ruler || Height <= Ruler) return;
        int vw = pageVScroll.Width, hh = pageHScroll.Height;
        double cw = SpreadW, ch = SpreadH, pl = SpreadL;
        // una barra visibile riduce lo spazio per l'altra: si ricalcola finché la scelta è stabile
        bool needH = false, needV = false;
        for (int pass = 0; pass < 3; pass++)
        {
            int viewW = Math.Max(1, Width - Ruler - (needV ? vw : 0)), viewH = Math.Max(1, Height - Ruler - (needH ? hh : 0));
            // A bar is needed when the spread plus a margin on both sides is wider (or taller)
            // than the view left after the other bar. Showing one bar can make the other
            // necessary, hence the passes.
            bool h = cw * Zoom + 2 * FLMargin > viewW, v = ch * Zoom + 2 * FLMargin > viewH;
            if (h == needH && v == needV) break; needH = h; needV = v;
        }
        // Final viewport size after the bars have been chosen. Bounds, ranges and centring below
        // all use it.
        int innerW = Math.Max(1, Width - Ruler - (needV ? vw : 0)), innerH = Math.Max(1, Height - Ruler - (needH ? hh : 0));
        updatingScrollbars = true;
        try
        {
            pageHScroll.Visible = needH; pageVScroll.Visible = needV; scrollCorner.Visible = needH && needV;
            pageHScroll.Bounds = new Rectangle(Ruler, Height - hh, innerW, hh);
            pageVScroll.Bounds = new Rectangle(Width - vw, Ruler, vw, innerH);
            scrollCorner.Bounds = new Rectangle(Width - vw, Height - hh, vw, hh);
            int r;
            if (needH)
            {
                // Range r is the overflow in pixels. For example, a spread 1190 pt wide at zoom 1
                // with 30 px margins in an 800 px view gives r = 450. The spread's left edge p is
                // then held between −420 and 30, and the scroll value FLMargin − p runs from 0 to
                // 450.
                r = Math.Max(0, (int)Math.Ceiling(cw * Zoom + 2 * FLMargin - innerW));
                double p = Math.Max(FLMargin - r, Math.Min(FLMargin, Pan.X + pl * Zoom));
                Pan.X = (float)(p - pl * Zoom); pageHScroll.SetState(r + innerW, innerW, FLMargin - p);
            }
            else Pan.X = (float)((innerW - cw * Zoom) / 2 - pl * Zoom);
            if (needV)
            {
                r = Math.Max(0, (int)Math.Ceiling(ch * Zoom + 2 * FLMargin - innerH));
                // The vertical case has no SpreadL term because both pages start at y 0. The same
                // clamp applies: Pan.Y stays within FLMargin − r … FLMargin.
                Pan.Y = Math.Max(FLMargin - r, Math.Min(FLMargin, Pan.Y));
                pageVScroll.SetState(r + innerH, innerH, FLMargin - Pan.Y);
            }
            else Pan.Y = (float)((innerH - ch * Zoom) / 2);
        }
        finally { updatingScrollbars = false; }
    }

    /// <summary>
    /// ToScreen and ToPage are exact inverses. For example, with Ruler 22, Pan (30, 30) and Zoom 2,
    /// page point (10, 5) maps to screen (72, 62), and ToPage maps it back.
    /// </summary>
    public PointF ToScreen(PointF p) => new PointF((float)(Ruler + Pan.X + p.X * Zoom),
        (float)(Ruler + Pan.Y + p.Y * Zoom));
    public PointF ToPage(Point s) => new PointF((float)((s.X - Ruler - Pan.X) / Zoom),
        (float)((s.Y - Ruler - Pan.Y) / Zoom));

    public void FitPage()
    {
        // Fits the whole spread with about 30 px free on each side, centres it and then lets
        // UpdateScrollbars finalise Pan. Without a page it does nothing.
        var pg = Page; if (pg == null) return;
        double pw = SpreadW, ph = SpreadH;
        // The available area never goes below 50 px, so a tiny control still gets a positive zoom.
        // The zoom itself is floored at 0.05.
        double aw = Math.Max(50, Width - Ruler - 60), ah = Math.Max(50, Height - Ruler - 60);
        Zoom = Math.Max(0.05, Math.Min(aw / pw, ah / ph));
        Pan = new PointF((float)((Width - Ruler - pw * Zoom) / 2 - SpreadL * Zoom), (float)((Height - Ruler - ph * Zoom) / 2));
        RefreshViewport();
    }

    public void ZoomAt(double factor, Point center)
    {
        PointF pp = ToPage(center);
        // View zoom is held within 0.03 … 32. Pan is then recomputed so the page point that was
        // under the pointer stays under it.
        Zoom = Math.Max(0.03, Math.Min(32, Zoom * factor));
        Pan = new PointF((float)(center.X - Ruler - pp.X * Zoom),
                         (float)(center.Y - Ruler - pp.Y * Zoom));
        RefreshViewport();
        if (Status != null) Status("Zoom " + (int)(Zoom * 100) + "%");
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Zoom 1 with an empty Pan is the state of a view never fitted, so the first resize fits
        // the page. Later resizes keep zoom and only relayout.
        if (Zoom == 1.0 && Pan.IsEmpty) FitPage(); else RefreshViewport();
    }

    // ---------- selezione ----------
    public void SetSel(params Obj[] l) { SetSel((IEnumerable<Obj>)l); }
    public void SetSel(IEnumerable<Obj> l)
    {
        // The list is copied, so later changes to the caller's sequence do not reach the
        // selection.
        Sel = l.ToList();
        // Content mode survives only if its object remains the sole selection. Node-editing state
        // is always cleared, which is why EnterNode sets nodeObj again after calling SelectOnly.
        if (contentImg != null && (Sel.Count != 1 || Sel[0] != contentImg)) contentImg = null;
        nodeObj = null; nodeSub = null; nodeSel = null;
        Invalidate();
        if (SelectionChanged != null) SelectionChanged();
    }
    public void SelectOnly(Obj o) => SetSel(o == null ? new Obj[0] : new[] { o });

    RectangleF SelBounds()
    {
        // The axis-aligned union of every selected object's page bounds, or Empty when nothing is
        // selected. Multi-selection handles use it.
        if (Sel.Count == 0) return RectangleF.Empty;
        return Sel.Select(o => o.PageBounds()).Aggregate(RectangleF.Union);
    }

    /// <summary>
    /// Only a single non-group object gets handles on its own rotated corners. Groups and
    /// multi-selections use the axis-aligned SelBounds box.
    /// </summary>
    static bool Single(List<Obj> s) => s.Count == 1 && !(s[0] is GroupObj);

    // ---------- hit test e snap ----------
    bool HitObj(Obj o, PointF pt, double tol)
    {
        // Hidden objects are never hit, and groups are hit through any of their children. The
        // point is moved into the object's local frame so rotation and flips are respected.
        if (o.Hidden) return false;
        if (o is GroupObj gr) return gr.Kids.Any(k => HitObj(k, pt, tol));
        PointF lp = o.ToLocal(pt);
        if (o is ShapeObj sh)
        {
            using (var gp = sh.GetPath())
            {
                if (gp.PointCount == 0) return false;
                // The interior counts only for filled shapes other than lines. Everything else is
                // hit only on its outline, widened to the larger of twice the tolerance and the
                // active stroke width.
                if (sh.Kind != ShapeKind.Line && sh.Fill.Kind != PaintKind.None && gp.IsVisible(lp)) return true;
                double w = Math.Max(tol * 2, sh.Stroke.Active ? sh.Stroke.W : 0);
                using (var p = new Pen(Color.Black, (float)w))
                    if (gp.IsOutlineVisible(lp, p)) return true;
                return false;
            }
        }
        // Objects that are not shapes are hit anywhere inside their local box, enlarged by the
        // tolerance on every side.
        return lp.X >= -tol && lp.Y >= -tol && lp.X <= o.W + tol && lp.Y <= o.H + tol;
    }

    Obj HitTop(PointF pt)
    {
        // Scans from the end of Items, so the object drawn last (topmost) wins. Locked items are
        // skipped, and the tolerance is 3 screen pixels converted to points.
        var items = Page.Items;
        for (int i = items.Count - 1; i >= 0; i--)
            if (!items[i].Locked && HitObj(items[i], pt, 3 / Zoom)) return items[i];
        return null;
    }

    void BuildSnap(List<Obj> exclude)
    {
        // Targets are the page edges, the page centre, the margin lines, every column edge, every
        // guide, and the left, centre and right (top, middle and bottom) of each visible object
        // not being dragged.
        snapX.Clear(); snapY.Clear();
        var pg = Page;
        snapX.AddRange(new double[] { 0, pg.W, pg.W / 2, pg.MLeft, pg.W - pg.MRight });
        snapY.AddRange(new double[] { 0, pg.H, pg.H / 2, pg.MTop, pg.H - pg.MBottom });
        if (pg.Cols > 1)
        {
            // Column width is the text area minus the gutters, split evenly. For example W 595,
            // both margins 40, 3 columns and gutter 10 give cw = (595 − 80 − 20) / 3 = 165, so
            // columns start at 40, 215 and 390.
            double cw = (pg.W - pg.MLeft - pg.MRight - (pg.Cols - 1) * pg.Gutter) / pg.Cols;
            for (int i = 0; i < pg.Cols; i++)
            {
                double x = pg.MLeft + i * (cw + pg.Gutter);
                snapX.Add(x);
                snapX.Add(x + cw);
            }
        }
        foreach (var gu in pg.Guides) (gu.Vertical ? snapX : snapY).Add(gu.Pos);
        foreach (var o in pg.Items)
        {
            if (exclude.Contains(o) || o.Hidden) continue;
            var r = o.PageBounds();
            snapX.AddRange(new double[] { r.Left, r.Left + r.Width / 2f, r.Right });
            snapY.AddRange(new double[] { r.Top, r.Top + r.Height / 2f, r.Bottom });
        }
    }

    PointF SnapRect(RectangleF r, bool useX = true, bool useY = true)
    {
        // Marks are cleared even when snapping is off, so stale lines vanish. The result is the
        // offset to add to the rectangle, per axis.
        snapMarks.Clear();
        if (!Snap) return PointF.Empty;
        // Tolerance is 7 screen pixels expressed in points. Each axis tests the rectangle's left,
        // centre and right (top, middle and bottom) against every target and keeps the single
        // closest match.
        double tol = 7 / Zoom, bestX = double.MaxValue, bestY = double.MaxValue, dx = 0, dy = 0;
        double? mx = null, my = null;
        if (useX)
            foreach (double v in new double[] { r.Left, r.Left + r.Width / 2f, r.Right })
                foreach (double s in snapX)
                {
                    double d = s - v;
                    // The strict comparison keeps the first of equally near matches. dx is signed,
                    // so adding it moves the edge exactly onto the target.
                    if (Math.Abs(d) < tol && Math.Abs(d) < bestX) { bestX = Math.Abs(d); dx = d; mx = s; }
                }
        if (useY)
            foreach (double v in new double[] { r.Top, r.Top + r.Height / 2f, r.Bottom })
                foreach (double s in snapY)
                {
                    double d = s - v;
                    if (Math.Abs(d) < tol && Math.Abs(d) < bestY) { bestY = Math.Abs(d); dy = d; my = s; }
                }
        if (mx.HasValue) snapMarks.Add(new PointF((float)mx.Value, float.NaN));
        if (my.HasValue) snapMarks.Add(new PointF(float.NaN, (float)my.Value));
        // An axis with no target within tolerance yields 0, so the rectangle is left unchanged on
        // that axis. At most one mark is stored per axis.
        return new PointF((float)dx, (float)dy);
    }

    double SnapVal(double v, bool isX)
    {
        if (!Snap) return v;
        // bd starts at the 7-pixel tolerance and shrinks to the nearest target found. For example,
        // at zoom 2 only targets within 3.5 pt can capture the value.
        double best = v, bd = 7 / Zoom;
        foreach (double s in isX ? snapX : snapY)
        {
            double d = Math.Abs(s - v);
            if (d < bd) { bd = d; best = s; }
        }
        if (ShowGrid && GridPt > 0)
        {
            // The nearest grid line replaces the result only when it is closer than both the best
            // target and the tolerance.
            double gs = Math.Round(v / GridPt) * GridPt;
            if (Math.Abs(gs - v) < bd) best = gs;
        }
        return best;
    }

    // ---------- disegno ----------
    protected override void OnPaint(PaintEventArgs e)
    {
        // During an outline move the saved snapshot replaces the whole paint. Objects stay at
        // their old place until mouse up, and only the dashed box moves.
        if (movingOutline && movePageCache != null && !capturingMovePage)
        {
            e.Graphics.DrawImageUnscaled(movePageCache, 0, 0);
            DrawMoveOutline(e.Graphics);
            return;
        }
        Graphics g = e.Graphics;
        g.Clear(Th.Bg0);
        var pg = Page; if (pg == null) return;
        var st = g.Save();
        // Page content is clipped to the viewport, leaving out the rulers and any visible
        // scrollbar. After the translate and scale below, all drawing is in page points.
        g.SetClip(new Rectangle(Ruler, Ruler, Width - Ruler - (pageVScroll.Visible ? pageVScroll.Width : 0), Height - Ruler - (pageHScroll.Visible ? pageHScroll.Height : 0)));
        g.TranslateTransform((float)(Ruler + Pan.X), (float)(Ruler + Pan.Y));
        g.ScaleTransform((float)Zoom, (float)Zoom);

        // ombra pagina
        int partner = PartnerIdx;
        // ox is the partner page's origin in current page coordinates: minus its width when it
        // sits on the left, the current page's width when it sits on the right.
        double ox = partner >= 0 ? (partner < PageIdx ? -Doc.Pages[partner].W : pg.W) : 0;
        using (var sh = new SolidBrush(Color.FromArgb(70, 0, 0, 0)))
        {
            // The shadow offset is 4 screen pixels whatever the zoom, because it is divided by
            // Zoom inside the scaled transform.
            g.FillRectangle(sh, (float)(4 / Zoom), (float)(4 / Zoom), (float)pg.W, (float)pg.H);
            if (partner >= 0) g.FillRectangle(sh, (float)(ox + 4 / Zoom), (float)(4 / Zoom),
                (float)Doc.Pages[partner].W, (float)Doc.Pages[partner].H);
        }
        // Draft is passed to the page renderer while moving or scaling.
        var opt = new DrawOpts { PageNo = PageIdx + 1, PageCount = Doc.Pages.Count,
            Draft = drag == Drag.Move || drag == Drag.Scale };
        // pagina adiacente affiancata: ogni metà clippata al proprio lato
        bool pl = partner >= 0 && partner < PageIdx;
        if (partner >= 0)
        {
            var psp = g.Save(); g.TranslateTransform((float)ox, 0);
            var ppg = Doc.Pages[partner];
            // Each page of a pair is clipped to its own side of the shared edge, using very large
            // rectangles as half-planes. Content overflowing one page therefore cannot paint over
            // the neighbour.
            g.IntersectClip(pl ? new RectangleF(-100000, -100000, 100000 + (float)ppg.W, 200000)
                               : new RectangleF(0, -100000, 100000, 200000));
            Engine.DrawPage(g, Doc, ppg, new DrawOpts { PageNo = partner + 1, PageCount = Doc.Pages.Count, Draft = opt.Draft }, true);
            g.Restore(psp);
            psp = g.Save(); g.TranslateTransform((float)ox, 0); DrawPageBorder(g, ppg); g.Restore(psp);
        }
        if (partner >= 0)
        {
            var psp = g.Save();
            g.IntersectClip(pl ? new RectangleF(0, -100000, 100000, 200000)
                               : new RectangleF(-100000, -100000, 100000 + (float)pg.W, 200000));
            Engine.DrawPage(g, Doc, pg, opt, true);
            g.Restore(psp);
        }
        else Engine.DrawPage(g, Doc, pg, opt, true);
        DrawGuides(g, pg);
        if (ShowGrid) DrawGrid(g, pg);
        // segnala i riquadri di testo in overflow
        foreach (var ov in Doc.Flatten(pg.Items).OfType<TextObj>())
        {
            if (ov.Hidden || !ov.Overflows()) continue;
            PointF[] o = ov.Corners();
            float s = (float)(1 / Zoom), m = 10 * s;
            PointF tip = o[2];
            using (var b = new SolidBrush(Color.FromArgb(220, 214, 40, 40))) g.FillRectangle(b, tip.X - m, tip.Y - m, m, m);
            using (var p = new Pen(Color.White, s)) { g.DrawLine(p, tip.X - m * 0.8f, tip.Y - m * 0.5f, tip.X - m * 0.2f, tip.Y - m * 0.5f); g.DrawLine(p, tip.X - m * 0.5f, tip.Y - m * 0.8f, tip.X - m * 0.5f, tip.Y - m * 0.2f); }
        }

        // editing testo: selezione e cursore
        DrawTextEdit(g);

        DrawPageBorder(g, pg);
        // The overlay is drawn after the page transform is restored, because it works in screen
        // pixels. It is left out of the move snapshot so handles are not baked into the bitmap.
        // Rulers are drawn last, outside the clip.
        g.Restore(st);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (!capturingMovePage) DrawOverlay(g);
        g.ResetClip();
        DrawRulers(g, pg);
    }

    void DrawPageBorder(Graphics g, Page pg)
    {
        // Antialiasing is switched off so the one-pixel lines stay crisp: white just outside the
        // page edge and black just inside, visible on light and dark content. The previous mode is
        // restored.
        var pv = g.SmoothingMode; g.SmoothingMode = SmoothingMode.None;
        float px = (float)(1 / Zoom);
        using (var white = new Pen(Color.White, px)) g.DrawRectangle(white, -px / 2, -px / 2, (float)pg.W + px, (float)pg.H + px);
        using (var black = new Pen(Color.Black, px)) g.DrawRectangle(black, px / 2, px / 2, (float)pg.W - px, (float)pg.H - px);
        g.SmoothingMode = pv;
    }

    void DrawMoveOutline(Graphics g)
    {
        // Drawn directly in screen pixels on top of the cached bitmap. The pen is green for an Alt
        // duplicate and blue for a plain move.
        var r = moveBounds; r.Offset(moveDelta.X, moveDelta.Y);
        PointF p = ToScreen(r.Location); float w = (float)(r.Width * Zoom), h = (float)(r.Height * Zoom);
        using (var fill = new SolidBrush(Color.FromArgb(32, 50, 180, 255))) g.FillRectangle(fill, p.X, p.Y, w, h);
        using (var pen = new Pen(duplicateMove ? Color.FromArgb(255, 112, 230, 160) : Color.FromArgb(255, 40, 190, 255), 2f) { DashStyle = DashStyle.Dash })
            g.DrawRectangle(pen, p.X, p.Y, w, h);
    }

    void CaptureMovePage()
    {
        // The previous bitmap is disposed before a new one is made at the control's current size,
        // at least 1×1.
        movePageCache?.Dispose(); movePageCache = new Bitmap(Math.Max(1, Width), Math.Max(1, Height));
        // Runs the normal OnPaint into the bitmap with capturingMovePage set, which bypasses the
        // blit shortcut and leaves out the overlay. finally clears the flag even if painting
        // throws.
        using (var bg = Graphics.FromImage(movePageCache)) { capturingMovePage = true; try { OnPaint(new PaintEventArgs(bg, new Rectangle(0, 0, Width, Height))); } finally { capturingMovePage = false; } }
    }
    /// <summary>
    /// Ends the outline move and frees the snapshot. OnPaint then draws normally again.
    /// </summary>
    void ClearMovePage() { movingOutline = false; duplicateMove = false; movePageCache?.Dispose(); movePageCache = null; }

    void DrawGuides(Graphics g, Page pg)
    {
        // Line widths of 1/Zoom give one screen pixel at any zoom. Margins are magenta and column
        // boxes blue-violet. Guides are cyan and span −5000 … 9000 page points, beyond any page.
        float px = (float)(1 / Zoom);
        if (ShowMargins)
        {
            using (var p = new Pen(Color.FromArgb(160, 255, 80, 160), px))
                g.DrawRectangle(p, (float)pg.MLeft, (float)pg.MTop, (float)(pg.W - pg.MLeft - pg.MRight),
                    (float)(pg.H - pg.MTop - pg.MBottom));
            if (pg.Cols > 1)
            {
                double cw = (pg.W - pg.MLeft - pg.MRight - (pg.Cols - 1) * pg.Gutter) / pg.Cols;
                using (var p = new Pen(Color.FromArgb(120, 120, 120, 255), px))
                    for (int i = 0; i < pg.Cols; i++)
                    {
                        double x = pg.MLeft + i * (cw + pg.Gutter);
                        g.DrawRectangle(p, (float)x, (float)pg.MTop, (float)cw,
                            (float)(pg.H - pg.MTop - pg.MBottom));
                    }
            }
        }
        if (ShowGuides)
        {
            using (var p = new Pen(Color.FromArgb(200, 0, 190, 230), px))
                foreach (var gu in pg.Guides)
                {
                    // The guide being moved is hidden while dragged, and DrawOverlay shows its
                    // dragGuide preview instead.
                    if (gu == sourceGuide && drag == Drag.Guide) continue;
                    if (gu.Vertical) g.DrawLine(p, (float)gu.Pos, -5000, (float)gu.Pos, 9000);
                    else g.DrawLine(p, -5000, (float)gu.Pos, 9000, (float)gu.Pos);
                }
        }
    }

    void DrawGrid(Graphics g, Page pg)
    {
        // The grid is skipped when a cell would be under 6 pixels on screen, because it would only
        // darken the page.
        if (GridPt * Zoom < 6) return;
        using (var p = new Pen(Color.FromArgb(40, 128, 128, 128), (float)(1 / Zoom)))
        {
            for (double x = 0; x <= pg.W; x += GridPt) g.DrawLine(p, (float)x, 0, (float)x, (float)pg.H);
            for (double y = 0; y <= pg.H; y += GridPt) g.DrawLine(p, 0, (float)y, (float)pg.W, (float)y);
        }
    }

    void DrawOverlay(Graphics g)
    {
        // snap lines
        using (var p = new Pen(Color.FromArgb(255, 255, 0, 160), 1f) { DashStyle = DashStyle.Dash })
        foreach (var m in snapMarks)
            if (float.IsNaN(m.Y))
            {
                // Snap marks are drawn across the whole control height or width, so they also
                // cross the rulers.
                var sp = ToScreen(new PointF(m.X, 0)); g.DrawLine(p, sp.X, 0, sp.X, Height);
            }
            else { var sp = ToScreen(new PointF(0, m.Y)); g.DrawLine(p, 0, sp.Y, Width, sp.Y); }

        // modalità contenuto: l'immagine intera semitrasparente nella posizione che avrà nel riquadro
        if (contentImg != null) DrawContentGhost(g);
        // highlight selection
        foreach (var o in Sel)
            DrawPoly(g, o is GroupObj ? RectPts(o.PageBounds()) : o.Corners(), Th.Accent, 1.2f);
        // Handles appear only with the Select tool, outside text editing and outside content mode.
        // Groups are outlined by their axis-aligned bounds, while other objects get their rotated
        // corner polygon.
        if (Sel.Count > 0 && Tool == Tool.Select && editing == null && contentImg == null) DrawHandles(g);
        if (Tool == Tool.Node && nodeObj != null) DrawNodes(g);

        if (drag == Drag.Marquee)
        {
            var sp = ToScreen(marquee.Location);
            var sp2 = ToScreen(new PointF(marquee.Right, marquee.Bottom));
            using (var f = new SolidBrush(Color.FromArgb(40, 58, 134, 255))) g.FillRectangle(f, sp.X, sp.Y, sp2.X - sp.X, sp2.Y - sp.Y);
            using (var p = new Pen(Th.Accent)) g.DrawRectangle(p, sp.X, sp.Y, sp2.X - sp.X, sp2.Y - sp.Y);
        }
        if (Tool == Tool.Pen && penNodes.Count > 0) DrawPen(g);
        // The rectangle being dragged out by a creation tool is previewed as the outline of its
        // corners.
        if (drag == Drag.Create && creating != null) DrawPoly(g, creating.Corners(), Th.Sel, 1.2f);
        if (drag == Drag.Guide && dragGuide != null)
            using (var p = new Pen(Color.FromArgb(220, 0, 190, 230)))
            {
                var sp = ToScreen(dragGuide.Vertical ? new PointF((float)dragGuide.Pos, 0)
                    : new PointF(0, (float)dragGuide.Pos));
                if (dragGuide.Vertical) g.DrawLine(p, sp.X, 0, sp.X, Height);
                else g.DrawLine(p, 0, sp.Y, Width, sp.Y);
            }
    }

    /// <summary>
    /// Corners in the order top-left, top-right, bottom-right, bottom-left. HandlePts relies on
    /// this order to number the side handles.
    /// </summary>
    PointF[] RectPts(RectangleF r) => new[] {
        new PointF(r.Left, r.Top), new PointF(r.Right, r.Top), new PointF(r.Right, r.Bottom), new PointF(r.Left, r.Bottom) };

    void DrawPoly(Graphics g, PointF[] pagePts, Color c, float w)
    {
        // Converts page points to screen pixels before drawing, so the pen width stays in screen
        // pixels.
        var sp = pagePts.Select(ToScreen).ToArray();
        using (var p = new Pen(c, w)) g.DrawPolygon(p, sp);
    }

    // handles: 0..3 angoli, 4..7 lati, 8 rotazione (in coordinate pagina lungo asse sopra il top)
    PointF[] HandlePts()
    {
        // Handles 0–3 are the corners and 4–7 the midpoints of sides 0–1, 1–2, 2–3 and 3–0. For an
        // unrotated box that is top, right, bottom and left.
        PointF[] c;
        if (Single(Sel)) c = Sel[0].Corners();
        else c = RectPts(SelBounds());
        var h = new PointF[9];
        for (int i = 0; i < 4; i++) h[i] = c[i];
        for (int i = 0; i < 4; i++) h[4 + i] = new PointF((c[i].X + c[(i + 1) % 4].X) / 2, (c[i].Y + c[(i + 1) % 4].Y) / 2);
        // The rotation handle is placed 24 screen pixels beyond the top midpoint, away from the
        // centre, so it follows the object's rotation.
        PointF topMid = h[4], center = new PointF((c[0].X + c[2].X) / 2, (c[0].Y + c[2].Y) / 2);
        float dx = topMid.X - center.X, dy = topMid.Y - center.Y;
        float len = (float)Math.Sqrt(dx * dx + dy * dy);
        // A zero-size box has no direction from centre to top, so the handle is placed straight
        // up.
        if (len < 0.001f) { dx = 0; dy = -1; len = 1; }
        h[8] = new PointF((float)(topMid.X + dx / len * 24f / Zoom), (float)(topMid.Y + dy / len * 24f / Zoom));
        return h;
    }

    void DrawHandles(Graphics g)
    {
        // The rotation handle is a circle joined to the top midpoint by a line. The eight resize
        // handles are 8-pixel squares.
        var h = HandlePts().Select(ToScreen).ToArray();
        using (var p = new Pen(Th.Accent)) g.DrawLine(p, h[4], h[8]);
        for (int i = 0; i < 8; i++)
        {
            g.FillRectangle(Brushes.White, h[i].X - 4, h[i].Y - 4, 8, 8);
            using (var p = new Pen(Th.Accent)) g.DrawRectangle(p, h[i].X - 4, h[i].Y - 4, 8, 8);
        }
        g.FillEllipse(Brushes.White, h[8].X - 5, h[8].Y - 5, 10, 10);
        using (var p = new Pen(Th.Accent)) g.DrawEllipse(p, h[8].X - 5, h[8].Y - 5, 10, 10);
    }

    int HitHandle(Point p)
    {
        if (Sel.Count == 0 || Tool != Tool.Select) return -1;
        var h = HandlePts();
        // Checked from 8 down, so the rotation handle wins where handles overlap, as on tiny
        // objects. A hit is within 6 screen pixels on both axes.
        for (int i = 8; i >= 0; i--)
        {
            var sp = ToScreen(h[i]);
            if (Math.Abs(sp.X - p.X) <= 6 && Math.Abs(sp.Y - p.Y) <= 6) return i;
        }
        return -1;
    }

    // ---------- nodi ----------
    PointF NodeToPage(PointF p)
    {
        // Node coordinates are in nodeObj's local frame. Its local matrix carries them to page
        // points, and NodeFromPage below is the inverse.
        using (var m = nodeObj.LocalMatrix()) { var v = new[] { p }; m.TransformPoints(v); return v[0]; }
    }
    PointF NodeFromPage(PointF p) => nodeObj.ToLocal(p);

    void DrawNodes(Graphics g)
    {
        // Each handle is a line from its anchor to a 6-pixel dot. The selected anchor is filled
        // orange, every other anchor white.
        foreach (var sub in nodeObj.Path.Subs)
            foreach (var n in sub.Nodes)
            {
                var a = ToScreen(NodeToPage(n.P));
                bool sel = n == nodeSel;
                if (n.HasIn)
                {
                    var q = ToScreen(NodeToPage(n.In));
                    using (var p = new Pen(Color.FromArgb(160, 255, 255, 255))) g.DrawLine(p, a, q);
                    g.FillEllipse(Brushes.White, q.X - 3, q.Y - 3, 6, 6);
                }
                if (n.HasOut)
                {
                    var q = ToScreen(NodeToPage(n.Out));
                    using (var p = new Pen(Color.FromArgb(160, 255, 255, 255))) g.DrawLine(p, a, q);
                    g.FillEllipse(Brushes.White, q.X - 3, q.Y - 3, 6, 6);
                }
                g.FillRectangle(sel ? Brushes.Orange : Brushes.White, a.X - 4, a.Y - 4, 8, 8);
                using (var p = new Pen(Th.Accent)) g.DrawRectangle(p, a.X - 4, a.Y - 4, 8, 8);
            }
    }

    // ---------- penna ----------
    void DrawPen(Graphics g)
    {
        // The preview works on cloned nodes. The matrix puts each point at Ruler + Pan + p × Zoom,
        // the same mapping as ToScreen.
        using (var p = new Pen(Th.Sel, 1.5f))
        {
            var sub = new SubPath { Nodes = penNodes.Select(n => n.Clone()).ToList() };
            if (!penDragging)
            {
                var pd = new PathData { Subs = { sub } };
                using (var gp = pd.ToGraphicsPath())
                {
                    using (var m = new Matrix())
                    {
                        m.Translate((float)(Ruler + Pan.X), (float)(Ruler + Pan.Y));
                        m.Scale((float)Zoom, (float)Zoom, MatrixOrder.Prepend);
                        gp.Transform(m);
                    }
                    if (gp.PointCount > 1) g.DrawPath(p, gp);
                }
                // While the button is up, a dashed line runs from the last node to the pointer.
                // During a handle drag only the path is drawn.
                var last = penNodes[penNodes.Count - 1];
                using (var rb = new Pen(Color.FromArgb(120, 255, 200, 60), 1f) { DashStyle = DashStyle.Dash })
                    g.DrawLine(rb, ToScreen(last.P), ToScreen(penMouse));
            }
            else
            {
                var pd = new PathData { Subs = { sub } };
                using (var gp = pd.ToGraphicsPath())
                {
                    using (var m = new Matrix())
                    {
                        m.Translate((float)(Ruler + Pan.X), (float)(Ruler + Pan.Y));
                        m.Scale((float)Zoom, (float)Zoom, MatrixOrder.Prepend);
                        gp.Transform(m);
                    }
                    if (gp.PointCount > 1) g.DrawPath(p, gp);
                }
            }
            // Handles are drawn for any node that has them, so the handles just dragged out stay
            // visible.
            foreach (var n in penNodes)
            {
                var a = ToScreen(n.P);
                g.FillRectangle(Brushes.White, a.X - 3, a.Y - 3, 6, 6);
                if (n.HasOut) { var q = ToScreen(n.Out); g.DrawLine(Pens.Gray, a, q); g.FillEllipse(Brushes.White, q.X - 3, q.Y - 3, 6, 6); }
                if (n.HasIn) { var q = ToScreen(n.In); g.DrawLine(Pens.Gray, a, q); g.FillEllipse(Brushes.White, q.X - 3, q.Y - 3, 6, 6); }
            }
        }
    }


    void DrawRulers(Graphics g, Page pg)
    {
        // The rulers are filled over everything, covering page content that overflowed the clip.
        using (var b = new SolidBrush(Th.Bg2))
        {
            g.FillRectangle(b, 0, 0, Width, Ruler);
            g.FillRectangle(b, 0, 0, Ruler, Height);
        }
        using (var line = new Pen(Th.Dim))
        using (var br = new SolidBrush(Th.Dim))
        {
            // passo del righello in mm scelto in base allo zoom
            double[] steps = { 1, 2, 5, 10, 20, 50, 100, 200, 500 }; // mm
            double step = 1;
            foreach (var s in steps)
            {
                step = s;
                // Takes the first step whose screen spacing s × 2.8346 × Zoom reaches 38 px, or
                // 500 mm if none does. At zoom 1, 10 mm gives about 28 px, which is too small, and
                // 20 mm gives about 57 px, so the step is 20.
                if (s * 2.8346 * Zoom >= 38) break;
            }
            double stepPt = step / Units.MmPerPt;
            // The range starts 20 points before the page coordinate at the ruler's inner edge, so
            // a label whose tick is just off-screen is still drawn.
            double x0 = (0 - Pan.X) / Zoom - 20, x1 = (Width - Ruler - Pan.X) / Zoom;
            double y0 = (0 - Pan.Y) / Zoom - 20, y1 = (Height - Ruler - Pan.Y) / Zoom;
            for (double x = Math.Floor(x0 / stepPt) * stepPt; x <= x1; x += stepPt)
            {
                var sp = ToScreen(new PointF((float)x, 0));
                // Ticks that would land in the corner square or over the other ruler are skipped.
                if (sp.X < Ruler) continue;
                g.DrawLine(line, sp.X, Ruler - 8, sp.X, Ruler);
                g.DrawString(Math.Round(x * Units.MmPerPt).ToString(), Th.F8, br, sp.X + 2, 1);
            }
            for (double y = Math.Floor(y0 / stepPt) * stepPt; y <= y1; y += stepPt)
            {
                var sp = ToScreen(new PointF(0, (float)y));
                if (sp.Y < Ruler) continue;
                g.DrawLine(line, Ruler - 8, sp.Y, Ruler, sp.Y);
                // Vertical ruler labels are rotated 90° about a point just below their tick.
                var st = g.Save();
                g.TranslateTransform(1, sp.Y + 2);
                g.RotateTransform(90);
                g.DrawString(Math.Round(y * Units.MmPerPt).ToString(), Th.F8, br, 0, -12);
                g.Restore(st);
            }
            // indicatore mouse
            using (var pen = new Pen(Th.Accent))
            {
                // Accent lines on both rulers follow the pointer.
                g.DrawLine(pen, mouse.X, 0, mouse.X, Ruler);
                g.DrawLine(pen, 0, mouse.Y, Ruler, mouse.Y);
            }
        }
        using (var line = new Pen(Th.Line))
        { g.DrawLine(line, 0, Ruler, Width, Ruler); g.DrawLine(line, Ruler, 0, Ruler, Height); }
    }

    protected override bool IsInputKey(Keys k)
    {
        // The key code alone, so Shift+arrow reaches the nudge too.
        switch (k & Keys.KeyCode)
        {
            case Keys.Left: case Keys.Right: case Keys.Up:
            case Keys.Down: case Keys.Tab:
                return true;
        }
        return base.IsInputKey(k);
    }

    void Begin()
    {
        // Only the first Begin of a gesture raises BeginChange. Later calls do nothing until Done
        // clears the flag.
        if (!changeStarted) { changeStarted = true; if (BeginChange != null) BeginChange(); }
    }
    void Done() { changeStarted = false; }
    /// <summary>
    /// Every committed edit repaints and notifies Changed listeners.
    /// </summary>
    void Fire() { Invalidate(); if (Changed != null) Changed(); }

    Guide HitGuide(Point p)
    {
        // Guides can be grabbed only when shown and unlocked, with the Select tool, and with the
        // pointer inside the viewport and over the page area.
        if (!ShowGuides || GuidesLocked || Tool != Tool.Select || p.X < Ruler || p.Y < Ruler) return null;
        var pg = Page; if (pg == null) return null;
        PointF pt = ToPage(p);
        if (pt.X < 0 || pt.X > pg.W || pt.Y < 0 || pt.Y > pg.H) return null;
        // Later guides win. A guide is hit within 5 screen pixels across its line.
        for (int i = pg.Guides.Count - 1; i >= 0; i--)
        {
            var g = pg.Guides[i];
            PointF sp = ToScreen(g.Vertical ? new PointF((float)g.Pos, 0) : new PointF(0, (float)g.Pos));
            if (Math.Abs(g.Vertical ? p.X - sp.X : p.Y - sp.Y) <= 5) return g;
        }
        return null;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Focus is taken first so keyboard input follows the click.
        Focus();
        // While text is being edited, a click on one of the chain's frames is handled by text
        // editing. A click anywhere else commits the edit and goes on as a normal click.
        if (editing != null && EditMouseDown(e)) return;
        if (editing != null) CommitEdit();
        var pg = Page; if (pg == null) return;
        mouse = e.Location;
        PointF pt = ToPage(e.Location);
        dragLast = dragStart = pt;
        // Middle or right button, the Hand tool, or a held space bar starts a pan. dragLast then
        // holds screen pixels, not page points.
        if (e.Button == MouseButtons.Middle || e.Button == MouseButtons.Right
            || Tool == Tool.Hand || space) { drag = Drag.Pan; dragLast = e.Location; Cursor = Cursors.Hand; return; }
        if (e.Location.X < Ruler || e.Location.Y < Ruler)
        {
            bool vert = e.Location.X < Ruler;
            // A click in the corner square between the rulers does nothing. A click in the left
            // ruler starts a vertical guide and one in the top ruler a horizontal guide.
            if (e.Location.X < Ruler && e.Location.Y < Ruler) return;
            sourceGuide = null;
            dragGuide = new Guide { Vertical = vert, Pos = vert ? pt.X : pt.Y };
            drag = Drag.Guide;
            return;
        }
        if (e.Button == MouseButtons.Left && HitGuide(e.Location) is Guide existing)
        {
            // The existing guide is copied into dragGuide. It keeps its position until mouse up,
            // so releasing off the page can remove it.
            sourceGuide = existing; dragGuide = new Guide { Vertical = existing.Vertical, Pos = existing.Pos };
            drag = Drag.Guide; Cursor = existing.Vertical ? Cursors.SizeWE : Cursors.SizeNS; return;
        }
        // clic che cade solo sulla pagina affiancata: la rende attiva prima di agire
        if (e.Button == MouseButtons.Left && Spread && PageSwitch != null && Tool != Tool.Zoom)
        {
            int p = PartnerIdx;
            if (p >= 0 && HitHandle(e.Location) < 0)
            {
                // pox is the partner page's left edge in current page coordinates. A click only on
                // the partner activates it. A click on a handle or on the current page stays here.
                var ppg = Doc.Pages[p]; double pox = p < PageIdx ? -ppg.W : pg.W;
                bool onP = pt.X >= pox && pt.X <= pox + ppg.W && pt.Y >= 0 && pt.Y <= ppg.H;
                bool onC = pt.X >= 0 && pt.X <= pg.W && pt.Y >= 0 && pt.Y <= pg.H;
                if (onP && !onC)
                {
                    PageSwitch(p); // sincronizza canvas e lista prima di agire
                    // The page origin changed with the switch, so the click is converted again
                    // before acting on it.
                    pg = Page; pt = ToPage(e.Location); dragLast = dragStart = pt;
                }
            }
        }
        if (Tool == Tool.Zoom)
        {
            // Alt alone zooms out by 0.6, and anything else zooms in by 1.7, about the click
            // point.
            ZoomAt(ModifierKeys == Keys.Alt ? 0.6 : 1.7, e.Location);
            return;
        }
        switch (Tool)
        {
            case Tool.Select: MouseDownSelect(e, pt); break;
            case Tool.Node: MouseDownNode(e, pt); break;
            case Tool.Pen: MouseDownPen(e, pt); break;
            case Tool.Rect: case Tool.Ellipse: case Tool.Polygon: case Tool.Line:
            case Tool.Text: case Tool.Image:
                // Creation tools snap their start point to the page, the guides and every visible
                // object, since nothing is excluded yet.
                BuildSnap(new List<Obj>());
                drag = Drag.Create;
                createStart = new PointF((float)SnapVal(pt.X, true), (float)SnapVal(pt.Y, false));
                creating = MakeCreating(createStart, createStart);
                break;
        }
    }

    PointF createStart;
    Obj creating;

    Obj MakeCreating(PointF a, PointF b)
    {
        // The box is normalised, and a line keeps its direction through the flips. For example, a
        // drag from (100, 50) to (40, 80) gives x 40, y 50, w 60, h 30, FlipH true and FlipV
        // false.
        double x = Math.Min(a.X, b.X), y = Math.Min(a.Y, b.Y);
        double w = Math.Abs(b.X - a.X), h = Math.Abs(b.Y - a.Y);
        var sh = new ShapeObj { X = x, Y = y, W = w, H = h, Kind = ShapeKind.Rect };
        if (Tool == Tool.Line) { sh.Kind = ShapeKind.Line; sh.FlipH = b.X < a.X; sh.FlipV = b.Y < a.Y; }
        return sh;
    }

    void MouseDownSelect(MouseEventArgs e, PointF pt)
    {
        if (contentImg != null)
        {
            // In content mode, a click on the frame or on the visible extent of the image, which
            // may reach past the frame, drags the image. A double click there leaves the mode.
            var im = Doc.GetImage(CId(contentImg));
            var ip = contentImg.ToLocal(pt);
            bool onBox = ip.X >= 0 && ip.Y >= 0 && ip.X <= contentImg.W && ip.Y <= contentImg.H;
            bool onImg = im != null && Engine.ImageDest(contentImg.W, contentImg.H, CFit(contentImg),
                CZoom(contentImg), COx(contentImg), COy(contentImg), im).Contains(ip);
            if (e.Clicks == 2 && (onBox || onImg)) { ExitContent(); return; }
            if (onBox || onImg)
            {
                drag = Drag.Content; dragStart = pt; ox0 = COx(contentImg); oy0 = COy(contentImg);
                Cursor = Cursors.SizeAll; return;
            }
            // A click outside ends content mode and is then handled as an ordinary selection
            // click.
            ExitContent(); // clic fuori: chiude e ricade sulla normale selezione
        }
        int h = HitHandle(e.Location);
        if (h >= 0)
        {
            handle = h;
            // Originals are cloned here, before anything changes, for ScaleSel and RotateSel to
            // rebuild from.
            origs = Sel.Select(o => o.Clone()).ToList();
            BuildSnap(Sel);
            drag = h == 8 ? Drag.Rotate : Drag.Scale;
            return;
        }
        var hit = HitTop(pt);
        // Shift must be the only modifier. With Shift, the click toggles the object in the
        // selection.
        bool shift = ModifierKeys == Keys.Shift;
        if (hit != null)
        {
            if (shift)
            {
                var s = Sel.ToList();
                if (s.Contains(hit)) s.Remove(hit); else s.Add(hit);
                SetSel(s);
                // When Shift removes the object, no drag starts.
                if (!s.Contains(hit)) return;
            }
            else if (!Sel.Contains(hit)) SelectOnly(hit);
            origs = Sel.Select(o => o.Clone()).ToList();
            BuildSnap(Sel);
            drag = Drag.Move;
            duplicateMove = false;
            // Locked objects are left out of the outline box, since CommitMove does not move them.
            moveBounds = origs.Where(o => !o.Locked).Select(o => o.PageBounds()).Aggregate(RectangleF.Union);
            moveDelta = PointF.Empty;
            // A double click cancels the move and opens the editor that fits the object.
            if (e.Clicks == 2) { drag = Drag.None; EditOnDoubleClick(hit, pt); }
        }
        else
        {
            // A miss starts a marquee. Without Shift the selection is cleared first, so the
            // marquee replaces it.
            if (!shift) SetSel(new Obj[0]);
            drag = Drag.Marquee;
            marquee = new RectangleF(pt, SizeF.Empty);
        }
    }

    void EditOnDoubleClick(Obj o, PointF pt)
    {
        // Images and image-filled shapes other than lines toggle content mode. Tables edit the
        // clicked cell and text frames open text editing. Other shapes switch to the Node tool and
        // raise ToolDone so the host can update.
        if (o is ImageObj || (o is ShapeObj sc && sc.Kind != ShapeKind.Line && sc.Fill.Kind == PaintKind.Image))
        {
            if (contentImg == o) ExitContent(); else EnterContent(o);
        }
        else if (o is TableObj tb) BeginCellEdit(tb, pt);
        else if (o is TextObj t) BeginEdit(t);
        else if (o is ShapeObj sh)
        {
            Tool = Tool.Node;
            if (ToolDone != null) ToolDone();
            EnterNode(sh);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Text editing handles moves first: selection drags and the I-beam over frames.
        if (EditMouseMove(e)) return;
        mouse = e.Location;
        PointF pt = ToPage(e.Location);
        var pg = Page; if (pg == null) return;

        if (drag == Drag.Pan)
        {
            // Pan adds the screen movement since the last event. UpdateScrollbars then clamps it.
            Pan = new PointF(Pan.X + e.X - dragLast.X, Pan.Y + e.Y - dragLast.Y);
            dragLast = e.Location;
            RefreshViewport();
            return;
        }

        switch (drag)
        {
            case Drag.Move: MoveSel(pt); break;
            case Drag.Scale: ScaleSel(pt); break;
            case Drag.Rotate: RotateSel(pt); break;
            case Drag.Marquee:
                marquee = new RectangleF(Math.Min(dragStart.X, pt.X), Math.Min(dragStart.Y, pt.Y),
                    Math.Abs(pt.X - dragStart.X), Math.Abs(pt.Y - dragStart.Y));
                Invalidate(); break;
            case Drag.Create:
                PointF np = new PointF((float)SnapVal(pt.X, true), (float)SnapVal(pt.Y, false));
                // Shift makes both sides equal to the longer one, keeping the drag direction. For
                // example, from (0, 0) to (30, −10) the end point becomes (30, −30). Lines are
                // exempt.
                if (ModifierKeys == Keys.Shift && Tool != Tool.Line)
                {
                    float d = Math.Max(Math.Abs(np.X - createStart.X), Math.Abs(np.Y - createStart.Y));
                    np = new PointF(createStart.X + Math.Sign(np.X - createStart.X) * d,
                        createStart.Y + Math.Sign(np.Y - createStart.Y) * d);
                }
                creating = MakeCreating(createStart, np);
                Invalidate(); break;
            case Drag.Guide:
                dragGuide.Pos = dragGuide.Vertical ? pt.X : pt.Y;
                Invalidate(); break;
            case Drag.NodeAnchor: case Drag.NodeIn: case Drag.NodeOut:
                DragNode(pt); break;
            case Drag.Content: MoveContent(pt); break;
            case Drag.PenHandle: PenDrag(pt); break;
            default:
                // With the pen idle, the rubber band follows the pointer. It repaints only when a
                // path is in progress.
                if (Tool == Tool.Pen) { penMouse = pt; if (penNodes.Count > 0) Invalidate(); }
                Cursor = CursorFor(e.Location);
                break;
        }
        // Pointer position is reported in millimetres, rounded to 0.1.
        if (Status != null) Status("X " + Math.Round(Units.ToMm(pt.X), 1) + "  Y " + Math.Round(Units.ToMm(pt.Y), 1) + " mm");
        // While idle only the ruler strips are repainted, for the pointer indicators.
        if (drag == Drag.None) { Invalidate(new Rectangle(0, 0, Width, Ruler)); Invalidate(new Rectangle(0, 0, Ruler, Height)); }
    }

    Cursor CursorFor(Point p)
    {
        // Priority order: pan, rulers, guides, then tool cursors, then Select handles.
        if (Tool == Tool.Hand || space) return Cursors.Hand;
        if (p.X < Ruler || p.Y < Ruler) return p.X < Ruler ? Cursors.VSplit : Cursors.HSplit;
        if (HitGuide(p) is Guide gu) return gu.Vertical ? Cursors.SizeWE : Cursors.SizeNS;
        if (Tool == Tool.Zoom) return Cursors.Cross;
        if (Tool != Tool.Select) return Cursors.Cross;
        int h = HitHandle(p);
        if (h >= 0)
            switch (h)
            {
                // Rotation shows a hand. Opposite corners share a diagonal cursor, handles 4 and 6
                // resize vertically and 5 and 7 horizontally.
                case 8: return Cursors.Hand;
                case 0: case 2: return Cursors.SizeNWSE;
                case 1: case 3: return Cursors.SizeNESW;
                case 4: case 6: return Cursors.SizeNS;
                default: return Cursors.SizeWE;
            }
        return Cursors.Default;
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        // A text selection drag only ends here and releases mouse capture. Nothing else is
        // finished.
        if (selDrag) { selDrag = false; Capture = false; return; }
        PointF pt = ToPage(e.Location);
        var pg = Page; if (pg == null) return;
        Drag wasDrag = drag;
        // One more MoveSel with the release point, so the committed delta matches where the button
        // went up.
        if (drag == Drag.Move && movingOutline) MoveSel(pt);
        drag = Drag.None;
        snapMarks.Clear();
        Cursor = CursorFor(e.Location);
        switch (wasDrag)
        {
            case Drag.Marquee:
                // Selects every visible, unlocked item on the page whose bounds touch the marquee.
                // With Shift the result is added to the current selection.
                var sel = pg.Items.Where(o => !o.Hidden && !o.Locked && marquee.IntersectsWith(o.PageBounds())).ToList();
                if (ModifierKeys == Keys.Shift) sel = Sel.Union(sel).ToList();
                SetSel(sel);
                break;
            case Drag.Create:
                FinishCreate(pt);
                break;
            case Drag.Guide:
                // A moved guide released off the page is deleted, and one moved more than 0.01 pt
                // is updated. A new guide is added only if released past the ruler strip it came
                // from. Each case is one undo step.
                var gu = dragGuide; var src = sourceGuide; dragGuide = sourceGuide = null;
                if (src != null)
                {
                    bool remove = pt.X < 0 || pt.X > pg.W || pt.Y < 0 || pt.Y > pg.H;
                    if (remove) { Begin(); pg.Guides.Remove(src); Fire(); Done(); }
                    else if (Math.Abs(src.Pos - gu.Pos) > 0.01) { Begin(); src.Pos = gu.Pos; Fire(); Done(); }
                    else Invalidate();
                }
                else if ((gu.Vertical && e.X > Ruler) || (!gu.Vertical && e.Y > Ruler))
                { Begin(); pg.Guides.Add(gu); Fire(); Done(); }
                else Invalidate();
                Cursor = CursorFor(e.Location);
                break;
            case Drag.Move:
                // movingOutline is still false after a click that never passed the 3-pixel
                // threshold, so nothing is committed.
                if (movingOutline) CommitMove(moveDelta, duplicateMove);
                ClearMovePage();
                Fire();
                break;
            case Drag.Scale: case Drag.Rotate:
                // If the drag never passed its threshold, no change started and nothing is fired.
                if (changeStarted) { Done(); Fire(); }
                break;
            case Drag.NodeAnchor: case Drag.NodeIn: case Drag.NodeOut:
                if (changeStarted) { Done(); Fire(); }
                break;
            case Drag.PenHandle:
                // The pen node stays. Only the handle drag ends, and the rubber band returns.
                penDragging = false; Invalidate();
                break;
            case Drag.Content:
                if (changeStarted) { Done(); Fire(); }
                break;
        }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // Ctrl+wheel in content mode scales the image inside its frame by 1.06 per notch, held
        // within 0.1 … 8. Any other wheel zooms the view by 1.15 about the pointer.
        if (contentImg != null && ModifierKeys == Keys.Control)
        {
            Begin();
            CSet(contentImg, CFit(contentImg), Math.Max(0.1, Math.Min(8, CZoom(contentImg) * (e.Delta > 0 ? 1.06 : 1 / 1.06))),
                COx(contentImg), COy(contentImg));
            Done(); Fire();
        }
        else ZoomAt(e.Delta > 0 ? 1.15 : 1 / 1.15, e.Location);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        // A double click with at least two pen nodes finishes an open path.
        if (Tool == Tool.Pen && penNodes.Count > 1) FinishPen(false);
    }

    public void SetSpacePan(bool pressed)
    {
        // Repeated key-down events do nothing. On release the cursor is chosen for the last
        // pointer position.
        if (space == pressed) return;
        space = pressed;
        Cursor = space || drag == Drag.Pan ? Cursors.Hand : CursorFor(mouse);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // While text is edited, keys go to EditKey through ProcessCmdKey, so this handler stays
        // out of it.
        if (editing != null) return;
        if (e.KeyCode == Keys.Space) { SetSpacePan(true); e.Handled = true; }
        else if (contentImg != null && e.KeyCode == Keys.Escape) { ExitContent(); e.Handled = true; }
        else if (Tool == Tool.Pen)
        {
            if (e.KeyCode == Keys.Return && penNodes.Count > 1) { FinishPen(false); e.Handled = true; }
            else if (e.KeyCode == Keys.Escape) { penNodes.Clear(); Invalidate(); e.Handled = true; }
        }
        else if (Tool == Tool.Node && nodeSel != null && e.KeyCode == Keys.Delete) { DeleteNode(); e.Handled = true; }
        else
        {
            if (Sel.Count == 0) return;
            // A nudge moves by step/Zoom × max(1, Zoom): one screen pixel at zooms below 1, one
            // point at zoom 1 or more. For example, at zoom 0.5 one press moves 2 pt and at zoom 4
            // it moves 1 pt. Shift multiplies by 10.
            double step = e.Shift ? 10 : 1, dx = 0, dy = 0;
            switch (e.KeyCode)
            {
                case Keys.Left: dx = -step; break;
                case Keys.Right: dx = step; break;
                case Keys.Up: dy = -step; break;
                case Keys.Down: dy = step; break;
                default: return;
            }
            e.Handled = true;
            Begin();
            foreach (var o in Sel)
                if (!o.Locked) o.Move(dx / Zoom * Math.Max(1, Zoom), dy / Zoom * Math.Max(1, Zoom));
            Done(); Fire();
        }
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Space) SetSpacePan(false);
    }

    void ReplaceSel(List<Obj> news)
    {
        // Passes each rebuilt clone to CopyFrom on the live object at the same index, so the page
        // and selection keep their own instances. This depends on origs having been cloned from
        // Sel in the same order.
        for (int i = 0; i < Sel.Count && i < news.Count; i++) Sel[i].CopyFrom(news[i]);
    }

    void MoveSel(PointF pt)
    {
        // Deltas are measured from the mouse-down point, not from the last event.
        double dx = pt.X - dragStart.X, dy = pt.Y - dragStart.Y;
        // Nothing happens until the pointer has moved 3 screen pixels (sum of both axes), so a
        // plain click never becomes a move.
        if (!movingOutline && Math.Abs(dx) + Math.Abs(dy) < 3 / Zoom) return;
        if (!movingOutline)
        {
            // Alt at the moment the threshold is passed decides duplicate versus move for the
            // whole drag.
            duplicateMove = (ModifierKeys & Keys.Alt) != 0;
            CaptureMovePage();
            movingOutline = true;
        }
        if (ModifierKeys == Keys.Shift)
        {
            // Shift keeps only the larger axis of movement.
            if (Math.Abs(dx) > Math.Abs(dy)) dy = 0; else dx = 0;
        }
        var r = moveBounds;
        r.Offset((float)dx, (float)dy);
        // Snap is tested on the moved outline, and the correction is folded into moveDelta.
        // Objects themselves are not touched until CommitMove.
        PointF snapped = SnapRect(r);
        moveDelta = new PointF((float)(dx + snapped.X), (float)(dy + snapped.Y));
        Invalidate(); // overlay del contorno sull'immagine fissa
    }

    void CommitMove(PointF delta, bool duplicate)
    {
        Begin();
        if (duplicate)
        {
            var copies = new List<Obj>();
            // Copies get new ids and are inserted directly above their originals in stacking
            // order. Locked objects are neither copied nor moved.
            foreach (var o in Ops.TopLevelOrdered(Page, Sel))
            {
                if (o.Locked) continue;
                var c = o.Clone(); Ops.ReId(Doc, c); c.Move(delta.X, delta.Y);
                Page.Items.Insert(Page.Items.IndexOf(o) + 1, c); copies.Add(c);
            }
            // After a duplicate the copies become the selection.
            if (copies.Count > 0) { DuplicateOffset = delta; SetSel(copies); }
        }
        else foreach (var o in Sel) if (!o.Locked) o.Move(delta.X, delta.Y);
        // Runs after every committed move, so objects pushed across the shared edge change page in
        // the same undo step.
        TransferAcrossSpread();
        Done();
    }

    // Spostamento tra pagine affiancate: un oggetto il cui centro esce dalla pagina
    // passa alla pagina accanto; il resto resta dov'è (può sforarla).
    void TransferAcrossSpread()
    {
        // Needs a visible partner and a selection. Only unlocked objects that are direct items of
        // the current page can move across.
        int p = PartnerIdx; if (p < 0 || Sel.Count == 0) return;
        var pg = Page; var ppg = Doc.Pages[p]; bool onLeft = p < PageIdx;
        double ox = onLeft ? -ppg.W : pg.W;
        var moved = new List<Obj>();
        foreach (var o in Sel.ToList())
        {
            if (o.Locked || !pg.Items.Contains(o)) continue;
            var r = o.PageBounds(); double mid = r.Left + r.Width / 2f;
            // An object stays if its horizontal centre is still on the current page side. That
            // means at or right of 0 when the partner is on the left, and at or left of the page
            // width when it is on the right.
            if (onLeft ? mid >= 0 : mid <= pg.W) continue;
            // Shifted into the partner's coordinates. For example, with the partner on the right
            // and a current width of 595, a centre at 700 becomes 105.
            pg.Items.Remove(o); o.Move(-ox, 0); ppg.Items.Add(o); moved.Add(o);
        }
        if (moved.Count == 0) return;
        var rest = Sel.Where(o => !moved.Contains(o)).ToList();
        // If everything crossed, the view switches to the partner page and selects the moved
        // objects there. Otherwise the objects left behind stay selected.
        if (rest.Count == 0) { PageSwitch(p); SetSel(moved); } else SetSel(rest);
        if (PageContentMoved != null) PageContentMoved();
    }


    void ScaleSel(PointF pt)
    {
        // A 2-pixel threshold: grabbing a handle without moving makes no change and no undo step.
        if (!changeStarted && Math.Abs(pt.X - dragStart.X) + Math.Abs(pt.Y - dragStart.Y) < 2 / Zoom) return;
        Begin();
        bool single = Single(origs);
        var news = origs.Select(o => o.Clone()).ToList();
        // Ctrl also scales font size, Shift alone keeps proportions, and Alt alone scales about
        // the centre.
        bool font = (ModifierKeys & Keys.Control) != 0;
        bool keepRatio = ModifierKeys == Keys.Shift, center = ModifierKeys == Keys.Alt;
        if (single)
        {
            var o = origs[0];
            // The snapped pointer is taken into the object's local frame, so a rotated object
            // resizes along its own axes.
            PointF lp = o.ToLocal(new PointF((float)SnapVal(pt.X, true), (float)SnapVal(pt.Y, false)));
            double W = o.W, H = o.H;
            double nw = W, nh = H;
            switch (handle)
            {
                // New size per handle from the local pointer. For example, with handle 2
                // (bottom-right) and W 100, a pointer at local (150, 80) gives 150 × 80. With
                // handle 0 and pointer (−20, 10), the box grows to (W + 20) × (H − 10).
                case 0: nw = W - lp.X; nh = H - lp.Y; break;
                case 1: nw = lp.X; nh = H - lp.Y; break;
                case 2: nw = lp.X; nh = lp.Y; break;
                case 3: nw = W - lp.X; nh = lp.Y; break;
                case 4: nh = H - lp.Y; break;
                case 5: nw = lp.X; break;
                case 6: nh = lp.Y; break;
                case 7: nw = W - lp.X; break;
            }
            // Both sides move when scaling about the centre, so the change doubles: dragging the
            // right edge 10 pt widens the object by 20.
            if (center) { nw = W + (nw - W) * 2; nh = H + (nh - H) * 2; }
            if (keepRatio && handle < 4)
            {
                // A corner with Shift uses the larger of the two factors on both axes. A side
                // handle takes the factor of the axis it drags.
                double u = Math.Max(Math.Abs(nw / W), Math.Abs(nh / H));
                nw = W * u; nh = H * u;
            }
            else if (keepRatio && W > 0 && H > 0)
            {
                double u = handle == 4 || handle == 6 ? nh / H : nw / W;
                nw = W * u; nh = H * u;
            }
            // Sizes are floored at 1 pt, so dragging past the opposite edge shrinks to the floor
            // instead of mirroring.
            nw = Math.Max(1, nw); nh = Math.Max(1, nh);
            PointF anchor;
            // The anchor is the local point opposite the grabbed handle, and it must stay fixed on
            // the page.
            switch (handle)
            {
                case 0: anchor = new PointF((float)W, (float)H); break;
                case 1: anchor = new PointF(0, (float)H); break;
                case 2: anchor = new PointF(0, 0); break;
                case 3: anchor = new PointF((float)W, 0); break;
                case 4: anchor = new PointF((float)W / 2, (float)H); break;
                case 5: anchor = new PointF(0, (float)H / 2); break;
                case 6: anchor = new PointF((float)W / 2, 0); break;
                default: anchor = new PointF((float)W, (float)H / 2); break;
            }
            if (center) anchor = new PointF((float)W / 2, (float)H / 2);
            PointF p0;
            // p0 is the anchor's page position before resizing.
            using (var m = o.LocalMatrix()) { var v = new[] { anchor }; m.TransformPoints(v); p0 = v[0]; }
            var s = news[0];
            s.SetSize(nw, nh);
            if (font)
            {
                double fx = nw / W, fy = nh / H;
                double f = handle == 4 || handle == 6 ? fy : handle == 5 || handle == 7 ? fx : (fx + fy) / 2;
                s.ScaleFont(f);
                if (s is TextObj tf) tf.AutoH = false;
            }
            // punto di ancoraggio nelle nuove dimensioni
            PointF anchor2 = new PointF((float)(anchor.X * nw / W), (float)(anchor.Y * nh / H));
            // These assignments run in order, and for each handle the last one that applies sets
            // the final anchor. It is the opposite corner or side midpoint in the new size, or the
            // centre in centre mode.
            if (handle == 4 || handle == 6) anchor2 = new PointF((float)(nw / 2), anchor2.Y);
            if (handle == 5 || handle == 7) anchor2 = new PointF(anchor2.X, (float)(nh / 2));
            if (handle == 4 || handle == 6) anchor2 = new PointF((float)(nw / 2), handle == 4 ? (float)nh : 0);
            if (handle == 5 || handle == 7) anchor2 = new PointF(handle == 5 ? 0 : (float)nw, (float)(nh / 2));
            if (handle < 4) anchor2 = new PointF(handle == 0 || handle == 3 ? (float)nw : 0,
                handle == 0 || handle == 1 ? (float)nh : 0);
            if (center) anchor2 = new PointF((float)nw / 2, (float)nh / 2);
            // The object is positioned at the origin first to find where the new anchor would
            // land. It is then shifted so that point hits p0, which keeps the anchor still even
            // when the object is rotated.
            s.X = 0; s.Y = 0;
            using (var m = s.LocalMatrix()) { var v = new[] { anchor2 }; m.TransformPoints(v); s.X = p0.X - v[0].X; s.Y = p0.Y - v[0].Y; }
        }
        else
        {
            // Several objects scale as one axis-aligned box about the point opposite the handle.
            var fb = origs.Select(o => o.PageBounds()).Aggregate(RectangleF.Union);
            PointF anchor;
            switch (handle)
            {
                case 0: anchor = new PointF(fb.Right, fb.Bottom); break;
                case 1: anchor = new PointF(fb.Left, fb.Bottom); break;
                case 2: anchor = new PointF(fb.Left, fb.Top); break;
                case 3: anchor = new PointF(fb.Right, fb.Top); break;
                case 4: anchor = new PointF(fb.Left + fb.Width / 2, fb.Bottom); break;
                case 5: anchor = new PointF(fb.Left, fb.Top + fb.Height / 2); break;
                case 6: anchor = new PointF(fb.Left + fb.Width / 2, fb.Top); break;
                default: anchor = new PointF(fb.Right, fb.Top + fb.Height / 2); break;
            }
            double fx = 1, fy = 1;
            PointF p = new PointF((float)SnapVal(pt.X, true), (float)SnapVal(pt.Y, false));
            // The factor is the signed distance from pointer to anchor over the box size, with a
            // negative divisor for handles on the left or top. For example, a box from x 100 with
            // width 200 on handle 5 (right) with the pointer at 500 gives fx = (500 − 100) / 200 =
            // 2.
            if (handle != 4 && handle != 6 && fb.Width > 0)
                fx = (p.X - anchor.X) / ((handle == 0 || handle == 3 || handle == 7) ? -fb.Width : fb.Width);
            if (handle != 5 && handle != 7 && fb.Height > 0)
                fy = (p.Y - anchor.Y) / ((handle == 0 || handle == 1 || handle == 4) ? -fb.Height : fb.Height);
            if (handle == 4 || handle == 6) fx = keepRatio ? fy : 1;
            if (handle == 5 || handle == 7) fy = keepRatio ? fx : 1;
            if (keepRatio && handle < 4) { double u = Math.Max(Math.Abs(fx), Math.Abs(fy)); fx = u; fy = u; }
            // Factors are floored at 0.01, so the group can neither collapse nor mirror.
            fx = Math.Max(0.01, fx); fy = Math.Max(0.01, fy);
            // The font factor follows the dragged axis for side handles and is the mean of both
            // axes for corners.
            double ff = handle == 4 || handle == 6 ? fy : handle == 5 || handle == 7 ? fx : (fx + fy) / 2;
            foreach (var o in news)
            {
                o.ScaleAbout(anchor.X, anchor.Y, fx, fy);
                if (font) o.ScaleFont(ff);
            }
        }
        ReplaceSel(news);
        Fire();
    }

    void RotateSel(PointF pt)
    {
        if (!changeStarted && Math.Abs(pt.X - dragStart.X) + Math.Abs(pt.Y - dragStart.Y) < 2 / Zoom) return;
        Begin();
        RectangleF fb = origs.Select(o => o.PageBounds()).Aggregate(RectangleF.Union);
        // A single object turns about its own centre, and a group about the centre of the union
        // box.
        PointF pivot = Single(origs) ? origs[0].Center
            : new PointF(fb.Left + fb.Width / 2, fb.Top + fb.Height / 2);
        double a1 = Math.Atan2(dragStart.Y - pivot.Y, dragStart.X - pivot.X);
        double a2 = Math.Atan2(pt.Y - pivot.Y, pt.X - pivot.X);
        // The angle added is the change in direction from the pivot to the pointer, measured from
        // the mouse-down point, in degrees.
        double add = (a2 - a1) * 180 / Math.PI;
        if (ModifierKeys == Keys.Shift)
        {
            // step di 15° sull'angolo assoluto, non sullo spostamento incrementale
            double cur = Single(origs) ? origs[0].Rot : 0;
            // Shift rounds the resulting absolute angle to 15°. For example, starting at 10° and
            // dragging 22° gives round(32 / 15) × 15 − 10 = 20°, so the object ends at 30°. For
            // groups cur is 0, so the added angle itself is rounded.
            add = Math.Round((cur + add) / 15.0) * 15.0 - cur;
        }
        var news = origs.Select(o => o.Clone()).ToList();
        foreach (var o in news) o.RotateAbout(pivot.X, pivot.Y, add);
        ReplaceSel(news);
        Fire();
        // The status shows the first rebuilt object's final rotation.
        if (Status != null) Status("Rotazione " + Math.Round(news[0].Rot, 1) + "°");
    }

    void FinishCreate(PointF pt)
    {
        var co = creating; creating = null;
        var pg = Page;
        // A drag counts as a click when both sides are under 4 screen pixels. A preview that is
        // not a shape also counts as a click.
        double min = 4 / Zoom;
        bool tiny = !(co is ShapeObj d0) || d0.W < min && d0.H < min;
        if (Tool == Tool.Text)
        {
            Begin();
            // A click makes a 200 × 40 auto-height frame at the click point. A drag uses the
            // dragged box with a fixed height. Text editing opens at once.
            var t = new TextObj { X = tiny ? createStart.X : co.X, Y = tiny ? createStart.Y : co.Y,
                W = tiny ? 200 : co.W, H = tiny ? 40 : co.H, AutoH = tiny, Text = "" };
            t.Name = "Testo"; Doc.AssignIds(t);
            pg.Items.Add(t);
            Done(); SelectOnly(t); Fire();
            BeginEdit(t);
        }
        else if (Tool == Tool.Image)
        {
            // The image tool only raises ImageRequest with the box truncated to whole points. A
            // click sends a zero-size box at the click point, and the handler decides what to
            // create.
            var r = new Rectangle((int)(tiny ? createStart.X : co.X), (int)(tiny ? createStart.Y : co.Y),
                                  (int)(tiny ? 0 : co.W), (int)(tiny ? 0 : co.H));
            if (ImageRequest != null) ImageRequest(r);
        }
        else
        {
            var d = co as ShapeObj;
            // A click with rectangle, ellipse or polygon makes a 100 × 100 shape at the click
            // point. A click with the line tool creates nothing.
            if (tiny) // un semplice clic crea la forma con la dimensione predefinita
            {
                if (Tool == Tool.Rect || Tool == Tool.Ellipse || Tool == Tool.Polygon)
                { d.W = d.H = 100; d.X = createStart.X; d.Y = createStart.Y; }
                else return;
            }
            Begin();
            // Sizes are floored at 0.5 pt, and the flips from MakeCreating keep a line's
            // direction.
            var sh = new ShapeObj { X = d.X, Y = d.Y, W = Math.Max(0.5, d.W), H = Math.Max(0.5, d.H),
                FlipH = d.FlipH, FlipV = d.FlipV };
            switch (Tool)
            {
                case Tool.Rect: sh.Kind = ShapeKind.Rect; sh.Name = "Rettangolo"; break;
                case Tool.Ellipse: sh.Kind = ShapeKind.Ellipse; sh.Name = "Ellisse"; break;
                case Tool.Polygon: sh.Kind = ShapeKind.Polygon; sh.Name = "Poligono"; break;
                case Tool.Line: sh.Kind = ShapeKind.Line; sh.Name = "Linea"; sh.Fill = PaintDef.None(); sh.Stroke.W = 2; break;
            }
            if (Tool == Tool.Line && sh.W < 0.5 && sh.H < 0.5) return;
            Doc.AssignIds(sh); pg.Items.Add(sh);
            Done(); SelectOnly(sh); Fire();
            // ToolDone lets the host switch back to its default tool after a shape is created.
            if (ToolDone != null) ToolDone();
        }
    }

    /// <summary>
    /// penMouse is the pointer position in page points for the rubber band. penDragging is true
    /// while the handle of the newest node is being dragged out.
    /// </summary>
    PointF penMouse;
    bool penDragging;

    void MouseDownPen(MouseEventArgs e, PointF pt)
    {
        // Pen clicks snap to the page, the guides and every visible object.
        BuildSnap(new List<Obj>());
        PointF p = new PointF((float)SnapVal(pt.X, true), (float)SnapVal(pt.Y, false));
        // With at least three nodes, a click within 8 screen pixels of the first node closes the
        // path instead of adding a node.
        if (penNodes.Count > 2)
        {
            var first = ToScreen(penNodes[0].P);
            if (Math.Abs(first.X - e.X) < 8 && Math.Abs(first.Y - e.Y) < 8)
            { FinishPen(true); return; }
        }
        // Every click adds a node and starts a handle drag, so click-and-drag makes a curve point.
        penNodes.Add(new Node(p));
        penDragging = true;
        drag = Drag.PenHandle;
        Invalidate();
    }

    void PenDrag(PointF pt)
    {
        var n = penNodes[penNodes.Count - 1];
        float dx = pt.X - n.P.X, dy = pt.Y - n.P.Y;
        // A drag under 2 screen pixels collapses both handles onto the anchor, giving a corner.
        if (Math.Abs(dx) + Math.Abs(dy) < 2 / Zoom)
        { n.Out = n.In = n.P; n.Smooth = false; }
        else
        {
            // The out-handle follows the pointer and the in-handle mirrors it, so the node is
            // smooth with equal handle lengths.
            n.Out = new PointF(n.P.X + dx, n.P.Y + dy);
            n.In = new PointF(n.P.X - dx, n.P.Y - dy);
            n.Smooth = true;
        }
        Invalidate();
    }

    void FinishPen(bool closed)
    {
        // Fewer than two nodes make no path, and the pending nodes are discarded.
        if (penNodes.Count < 2) { penNodes.Clear(); Invalidate(); return; }
        var nodes = penNodes.ToList(); penNodes.Clear();
        var sub = new SubPath { Nodes = nodes, Closed = closed };
        var pd = new PathData { Subs = { sub } };
        // origine del tracciato nell'angolo del suo riquadro
        var b = pd.Bounds();
        double ox = b.X, oy = b.Y;
        pd.Transform(p => new PointF((float)(p.X - ox), (float)(p.Y - oy)));
        var o = new ShapeObj { Kind = ShapeKind.Path, Path = pd, X = ox, Y = oy,
            W = Math.Max(0.5, b.Width), H = Math.Max(0.5, b.Height), Name = "Tracciato",
            Fill = closed ? PaintDef.Solid(Color.FromArgb(200, 200, 205)) : PaintDef.None() };
        o.Stroke.W = 2;
        Begin();
        Doc.AssignIds(o);
        Page.Items.Add(o);
        Done(); SelectOnly(o); Fire();
    }

    /// <summary>
    /// nodeObj is the path under node editing, nodeSub the sub-path of the selected node, and
    /// nodeSel the selected node or null.
    /// </summary>
    ShapeObj nodeObj;
    SubPath nodeSub;
    Node nodeSel;

    public void EnterNode(ShapeObj sh)
    {
        // le forme che non sono tracciati vengono convertite
        if (sh.Kind != ShapeKind.Path)
        {
            // Shapes that are not paths are converted in their own undo step before node editing
            // starts.
            Begin();
            sh.ToPath();
            Done();
        }
        // A conversion that produces no path data leaves node mode closed.
        if (sh.Path == null) return;
        nodeObj = sh;
        nodeSel = null;
        SelectOnly(sh);
        nodeObj = sh; // SelectOnly azzera lo stato dei nodi, reimpostalo dopo
        Invalidate();
    }

    void MouseDownNode(MouseEventArgs e, PointF pt)
    {
        // Without an active path, a click only enters node mode on the topmost shape under it.
        if (nodeObj == null || !Sel.Contains(nodeObj))
        {
            var hit = HitTop(pt);
            if (hit is ShapeObj sh) EnterNode(sh);
            return;
        }
        foreach (var sub in nodeObj.Path.Subs)
            foreach (var n in sub.Nodes)
            {
                // le maniglie del nodo selezionato hanno la precedenza sull'ancora
                foreach (var which in new[] { 1, 2 })
                {
                    // Only the selected node's handles can be grabbed, and they are tested before
                    // any anchor, so a handle lying over an anchor is reachable.
                    if (n != nodeSel) continue;
                    bool has = which == 1 ? n.HasIn : n.HasOut;
                    if (!has) continue;
                    PointF hp = ToScreen(NodeToPage(which == 1 ? n.In : n.Out));
                    if (Math.Abs(hp.X - e.X) < 6 && Math.Abs(hp.Y - e.Y) < 6)
                    { nodeSub = sub; nodeSel = n; drag = which == 1 ? Drag.NodeIn : Drag.NodeOut; return; }
                }
                PointF sp = ToScreen(NodeToPage(n.P));
                // Anchors are hit within 7 screen pixels. A double click on one toggles it between
                // smooth and corner.
                if (Math.Abs(sp.X - e.X) < 7 && Math.Abs(sp.Y - e.Y) < 7)
                {
                    if (e.Clicks == 2) { Begin(); ToggleSmooth(n); Done(); Fire(); return; }
                    nodeSub = sub; nodeSel = n; drag = Drag.NodeAnchor; Invalidate(); return;
                }
            }
        // A double click away from every node inserts a node on the nearest segment.
        if (e.Clicks == 2) { AddNodeAt(pt); return; }
        // fuori dai nodi: un clic su un'altra forma passa a quella, altrimenti deseleziona il nodo
        var hit2 = HitTop(pt) as ShapeObj;
        if (hit2 != null && hit2 != nodeObj) EnterNode(hit2);
        else { nodeSel = null; Invalidate(); }
    }

    void ToggleSmooth(Node n)
    {
        // A node with any handle becomes a corner by collapsing both handles onto it.
        if (n.HasIn || n.HasOut) { n.In = n.Out = n.P; n.Smooth = false; return; }
        var sub = nodeObj.Path.Subs.First(s => s.Nodes.Contains(n));
        int i = sub.Nodes.IndexOf(n);
        // Indexes wrap, so the first node of a sub-path uses the last node as its previous
        // neighbour even when the path is open.
        var prev = sub.Nodes[(i + sub.Nodes.Count - 1) % sub.Nodes.Count];
        var next = sub.Nodes[(i + 1) % sub.Nodes.Count];
        float dx = next.P.X - prev.P.X, dy = next.P.Y - prev.P.Y;
        float len = (float)Math.Sqrt(dx * dx + dy * dy);
        if (len < 0.001f) return;
        // New handles run parallel to the previous-to-next chord, each a sixth of its length. For
        // example, with neighbours at (0, 0) and (60, 0) and the node at (30, 20), the handles go
        // to (20, 20) and (40, 20).
        float h = len / 6f;
        n.Out = new PointF(n.P.X + dx / len * h, n.P.Y + dy / len * h);
        n.In = new PointF(n.P.X - dx / len * h, n.P.Y - dy / len * h);
        n.Smooth = true;
    }

    void DragNode(PointF pt)
    {
        // The pointer is snapped in page space and then taken into the path's local frame.
        PointF lp = NodeFromPage(new PointF((float)SnapVal(pt.X, true), (float)SnapVal(pt.Y, false)));
        var n = nodeSel;
        if (n == null) return;
        Begin();
        if (drag == Drag.NodeAnchor)
        {
            // Moving an anchor carries both of its handles by the same offset, so the curve shape
            // around it is kept.
            float dx = lp.X - n.P.X, dy = lp.Y - n.P.Y;
            n.P = lp; n.In = new PointF(n.In.X + dx, n.In.Y + dy); n.Out = new PointF(n.Out.X + dx, n.Out.Y + dy);
        }
        else if (drag == Drag.NodeOut)
        {
            n.Out = lp;
            // On a smooth node the opposite handle turns to stay collinear but keeps its own
            // length. A zero-length opposite handle is left alone.
            if (n.Smooth)
            {
                float dx = n.P.X - lp.X, dy = n.P.Y - lp.Y;
                float hin = (float)Math.Sqrt((n.In.X - n.P.X) * (n.In.X - n.P.X) + (n.In.Y - n.P.Y) * (n.In.Y - n.P.Y));
                float d = (float)Math.Sqrt(dx * dx + dy * dy);
                if (d > 0.001f && hin > 0) n.In = new PointF(n.P.X + dx / d * hin, n.P.Y + dy / d * hin);
            }
        }
        else
        {
            n.In = lp;
            if (n.Smooth)
            {
                float dx = n.P.X - lp.X, dy = n.P.Y - lp.Y;
                float hout = (float)Math.Sqrt((n.Out.X - n.P.X) * (n.Out.X - n.P.X) + (n.Out.Y - n.P.Y) * (n.Out.Y - n.P.Y));
                float d = (float)Math.Sqrt(dx * dx + dy * dy);
                if (d > 0.001f && hout > 0) n.Out = new PointF(n.P.X + dx / d * hout, n.P.Y + dy / d * hout);
            }
        }
        // After each change the object box is refitted to the new path bounds.
        RefitPath();
        Fire();
    }

    void RefitPath()
    {
        // The path is shifted so its bounds start at (0, 0) and the object takes the bounds' size.
        // The object is then moved so the geometry stays at the same page position, rotation
        // included. Degenerate bounds smaller than 0.001 pt both ways are left as they are.
        var o = nodeObj;
        var fb = o.Path.Bounds();
        if (fb.Width < 0.001f && fb.Height < 0.001f) return;
        PointF off = new PointF(fb.X, fb.Y);
        double nw = Math.Max(0.5, fb.Width), nh = Math.Max(0.5, fb.Height);
        PointF pageCorner;
        // pageCorner is where the old bounds' corner sits on the page, and the re-anchored
        // object's origin must land there.
        using (var m = o.LocalMatrix()) { var v = new[] { off }; m.TransformPoints(v); pageCorner = v[0]; }
        o.Path.Transform(p => new PointF(p.X - off.X, p.Y - off.Y));
        o.W = nw; o.H = nh; o.X = 0; o.Y = 0;
        // riancora l'oggetto allo stesso punto della pagina
        using (var m = o.LocalMatrix())
        {
            var v = new[] { new PointF(0, 0) }; m.TransformPoints(v);
            o.X = pageCorner.X - v[0].X; o.Y = pageCorner.Y - v[0].Y;
        }
    }

    void DeleteNode()
    {
        // Removing a node also removes its sub-path when that empties it. If the whole path is
        // then empty, the object is deleted from the page and the selection cleared. Otherwise the
        // box is refitted.
        var sub = nodeObj.Path.Subs.FirstOrDefault(s => s.Nodes.Contains(nodeSel));
        if (sub == null) return;
        Begin();
        sub.Nodes.Remove(nodeSel); nodeSel = null;
        if (sub.Nodes.Count == 0) nodeObj.Path.Subs.Remove(sub);
        if (nodeObj.Path.Empty) { Page.Items.Remove(nodeObj); nodeObj = null; SetSel(new Obj[0]); }
        else RefitPath();
        Done(); Fire();
    }

    void AddNodeAt(PointF pt)
    {
        // A coarse pass samples 19 inner points of every segment to find the closest. The click
        // must lie within 8 screen pixels of the curve, and the last segment of a closed sub-path
        // wraps back to the first node.
        PointF lp = NodeFromPage(pt);
        double best = 1e9;
        SubPath bs = null;
        int bi = -1;
        foreach (var sub in nodeObj.Path.Subs)
        {
            int n = sub.Nodes.Count;
            int segs = sub.Closed ? n : n - 1;
            for (int i = 0; i < segs; i++)
            {
                var a = sub.Nodes[i]; var b = sub.Nodes[(i + 1) % n];
                for (int s = 1; s < 20; s++)
                {
                    var q = Bez(a.P, a.Out, b.In, b.P, s / 20.0);
                    double d = Math.Sqrt((q.X - lp.X) * (q.X - lp.X) + (q.Y - lp.Y) * (q.Y - lp.Y));
                    if (d < best) { best = d; bs = sub; bi = i; }
                }
            }
        }
        if (bs == null || best > 8 / Zoom) return;
        Begin();
        int nn = bs.Nodes.Count;
        var A = bs.Nodes[bi]; var B = bs.Nodes[(bi + 1) % nn];
        // suddivide il segmento al parametro t più vicino al clic
        double t0 = 0.5, best2 = 1e9;
        // A finer pass samples 99 parameters on the chosen segment to find the split point t0.
        for (int s = 1; s < 100; s++)
        {
            var q = Bez(A.P, A.Out, B.In, B.P, s / 100.0);
            double d = Math.Sqrt((q.X - lp.X) * (q.X - lp.X) + (q.Y - lp.Y) * (q.Y - lp.Y));
            if (d < best2) { best2 = d; t0 = s / 100.0; }
        }
        // De Casteljau subdivision at t0: the new node sits on the curve at m6 with handles m4 and
        // m5. The neighbours' handles shrink to m1 and m3, so the curve keeps its exact shape.
        var lerp = new Func<PointF, PointF, double, PointF>((p, q, d) =>
            new PointF((float)(p.X + (q.X - p.X) * d), (float)(p.Y + (q.Y - p.Y) * d)));
        var m1 = lerp(A.P, A.Out, t0);
        var m2 = lerp(A.Out, B.In, t0);
        var m3 = lerp(B.In, B.P, t0);
        var m4 = lerp(m1, m2, t0);
        var m5 = lerp(m2, m3, t0);
        var m6 = lerp(m4, m5, t0);
        var newNode = new Node(m6) { In = m4, Out = m5, Smooth = true };
        A.Out = m1; B.In = m3;
        bs.Nodes.Insert(bi + 1, newNode);
        nodeSel = newNode;
        Done(); Fire();
    }

    static PointF Bez(PointF a, PointF b, PointF c, PointF d, double t)
    {
        // Cubic Bézier in Bernstein form. t = 0 gives a, t = 1 gives d, and t = 0.5 gives (a + 3b
        // + 3c + d) / 8.
        double u = 1 - t;
        return new PointF((float)(u * u * u * a.X + 3 * u * u * t * b.X + 3 * u * t * t * c.X + t * t * t * d.X),
            (float)(u * u * u * a.Y + 3 * u * u * t * b.Y + 3 * u * t * t * c.Y + t * t * t * d.Y));
    }

    // ---------- editing doppio clic ----------
    void AutoHeight(TextObj t)
    {
        // Applies only to auto-height frames with no next linked frame. The height becomes the
        // laid-out text height, but never less than one line (size × line spacing).
        if (!t.AutoH || t.NextId != 0) return;
        var L = TextLayout.Compute(t, TextLayout.Resolve(t.Text, 1, 1));
        t.H = Math.Max(t.Size * t.LineSp, L.Height);
    }

    /// <summary>
    /// A table cell is edited through a child TextBox placed over the cell. editTable, editR and
    /// editC name the cell being edited.
    /// </summary>
    TextBoxBase editBox;
    TableObj editTable;
    int editR, editC;

    public void BeginCellEdit(TableObj tb, PointF pt)
    {
        // Any edit already open is committed first. The box covers the cell on screen, at least 60
        // × 24 px, and its pixel font size is the table size × Zoom held within 6 … 40.
        CommitEdit();
        tb.CellAtPage(pt, out int r, out int cc);
        var rc = tb.CellRect(r, cc);
        var sp = ToScreen(rc.Location);
        var sp2 = ToScreen(new PointF(rc.Right, rc.Bottom));
        editTable = tb; editR = r; editC = cc;
        // One Begin covers the whole cell edit. CommitEdit calls Done, so every keystroke in the
        // cell is one undo step.
        Begin();
        editBox = new TextBox
        {
            Multiline = true, Left = (int)sp.X, Top = (int)sp.Y, Width = Math.Max(60, (int)(sp2.X - sp.X)),
            Height = Math.Max(24, (int)(sp2.Y - sp.Y)), BackColor = Color.FromArgb(250, 250, 240), ForeColor = Color.Black,
            BorderStyle = BorderStyle.FixedSingle, Text = tb.Cell(r, cc).Replace("\n", "\r\n"),
            Font = new Font(tb.Font, (float)Math.Max(6, Math.Min(40, tb.Size * Zoom)), GraphicsUnit.Pixel),
            AcceptsReturn = true, ScrollBars = ScrollBars.None
        };
        Controls.Add(editBox);
        editBox.Focus(); editBox.SelectAll();
        editBox.LostFocus += (s, e) => CommitEdit();
        editBox.KeyDown += (s, e) =>
        {
            if (e.KeyCode == Keys.Escape) { e.Handled = true; e.SuppressKeyPress = true; CommitEdit(); }
            else if (e.KeyCode == Keys.Tab)
            {
                e.Handled = true; e.SuppressKeyPress = true;
                // Tab moves right and Shift+Tab left, wrapping across rows. For example, Tab in
                // the last column of a 3-column table goes to column 0 of the next row. Moving
                // before the first or past the last row just commits.
                var tbx = editTable; int rr = editR, cx = editC + (e.Shift ? -1 : 1);
                if (cx >= tbx.Cols) { cx = 0; rr++; }
                if (cx < 0) { cx = tbx.Cols - 1; rr--; }
                CommitEdit();
                if (rr >= 0 && rr < tbx.Rows)
                {
                    var next = tbx.CellRect(rr, cx);
                    BeginCellEdit(tbx, new PointF(next.X + next.Width / 2, next.Y + next.Height / 2));
                }
            }
        };
        editBox.TextChanged += (s, e) =>
        {
            if (editTable == null) return;
            // Each keystroke writes the cell back with plain "\n" line breaks, so the canvas shows
            // the text live.
            editTable.SetCell(editR, editC, editBox.Text.Replace("\r\n", "\n"));
            Invalidate();
        };
    }

    /// <summary>
    /// True during text editing or table cell editing. Host code can use it to avoid acting on keys
    /// meant for the editor.
    /// </summary>
    public bool IsEditingText => editing != null || editTable != null;

    // ---------- CONTENUTO IMMAGINE ----------
    static string CId(Obj o) => o is ImageObj im ? im.ImgId : o is ShapeObj sh ? sh.Fill.ImgId : "";
    /// <summary>
    /// These accessors read image placement from an image object's own fields or from a shape's
    /// fill. Any other object gets defaults (Fill mode, zoom 1, offsets 0), and CSet leaves it
    /// unchanged.
    /// </summary>
    static int CFit(Obj o) => o is ImageObj im ? im.Fit : o is ShapeObj sh ? sh.Fill.Fit : FitMode.Fill;
    static double CZoom(Obj o) => o is ImageObj im ? im.Zoom : o is ShapeObj sh ? sh.Fill.Zoom : 1;
    static double COx(Obj o) => o is ImageObj im ? im.OffX : o is ShapeObj sh ? sh.Fill.OffX : 0;
    static double COy(Obj o) => o is ImageObj im ? im.OffY : o is ShapeObj sh ? sh.Fill.OffY : 0;
    static void CSet(Obj o, int fit, double zoom, double ox, double oy)
    {
        if (o is ImageObj im) { im.Fit = fit; im.Zoom = zoom; im.OffX = ox; im.OffY = oy; }
        else if (o is ShapeObj sh) { sh.Fill.Fit = fit; sh.Fill.Zoom = zoom; sh.Fill.OffX = ox; sh.Fill.OffY = oy; }
    }

    void EnterContent(Obj im)
    {
        // The selection is set directly instead of through SetSel, so SelectionChanged is not
        // raised and node state is not touched.
        contentImg = im;
        Sel = new List<Obj> { im };
        Cursor = Cursors.SizeAll;
        if (Status != null) Status("Contenuto: trascina per spostare l'immagine nel riquadro,"
            + " Ctrl+rotellina = ingrandisci, Esc o doppio clic = esci.");
        Invalidate();
    }
    void ExitContent()
    {
        // Only the mode ends. The selection and the image placement are kept.
        contentImg = null;
        Cursor = Cursors.Default;
        if (Status != null) Status("");
        Invalidate();
    }
    void MoveContent(PointF pt)
    {
        var o = contentImg;
        // Zero-size frames cannot be panned, since offsets are divided by the frame size.
        if (o == null || o.W < 1e-6 || o.H < 1e-6) return;
        if (!changeStarted && Math.Abs(pt.X - dragStart.X) + Math.Abs(pt.Y - dragStart.Y) < 2 / Zoom) return;
        Begin();
        PointF v;
        using (var m = o.LocalMatrix())
        {
            // The drag vector is taken through the inverted local matrix as a vector, so a rotated
            // frame's image moves along the frame's own axes.
            m.Invert();
            var d = new[] { new PointF(pt.X - dragStart.X, pt.Y - dragStart.Y) };
            m.TransformVectors(d);
            v = d[0];
        }
        // Offsets are fractions of the frame size: a 50-pt local drag in a 200-pt frame adds 0.25.
        // Fit mode 0 is replaced by FitMode.Fill once the image is panned.
        CSet(o, CFit(o) == 0 ? FitMode.Fill : CFit(o), CZoom(o), ox0 + v.X / o.W, oy0 + v.Y / o.H);
        Fire();
    }
    void DrawContentGhost(Graphics g)
    {
        // Shows the whole image at 35 % opacity at its placement relative to the frame, then the
        // frame outline in orange on top. Nothing is drawn if the image cannot be loaded.
        var o = contentImg; var im = Doc.GetImage(CId(o));
        if (im == null) return;
        RectangleF d = Engine.ImageDest(o.W, o.H, CFit(o), CZoom(o), COx(o), COy(o), im);
        var st = g.Save();
        using (var m = new Matrix())
        {
            m.Translate((float)(Ruler + Pan.X), (float)(Ruler + Pan.Y));
            m.Scale((float)Zoom, (float)Zoom);
            // The local matrix is prepended, so drawing coordinates are the frame's local points:
            // local → page → screen.
            using (var lm = o.LocalMatrix()) m.Multiply(lm, MatrixOrder.Prepend);
            g.Transform = m;
        }
        using (var attr = new System.Drawing.Imaging.ImageAttributes())
        {
            attr.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix { Matrix33 = 0.35f });
            // The transform maps the image's pixels onto the destination and the image is drawn
            // unscaled: libgdiplus misplaces a scaled three-point DrawImage.
            var si = g.Save();
            // dm maps image pixels onto the destination rectangle d. For example, a 1000 px wide
            // image placed 200 pt wide is scaled by 0.2 on x.
            using (var dm = new Matrix(d.Width / im.Width, 0, 0, d.Height / im.Height, d.X, d.Y)) { dm.Multiply(g.Transform, MatrixOrder.Append); g.Transform = dm; }
            g.DrawImage(im, new Rectangle(0, 0, im.Width, im.Height), 0, 0, im.Width, im.Height, GraphicsUnit.Pixel, attr);
            g.Restore(si);
        }
        using (var p = new Pen(Color.FromArgb(255, 255, 160, 0), (float)(2 / Zoom)))
        {
            if (o is ShapeObj sh) { using (var gp = sh.GetPath()) g.DrawPath(p, gp); }
            else g.DrawRectangle(p, 0, 0, (float)o.W, (float)o.H);
        }
        g.Restore(st);
    }

    public void PenCancel()
    {
        // Drops the unfinished pen path without creating anything.
        penNodes.Clear();
        Invalidate();
    }

    public void ClearNodeMode()
    {
        // Leaves node mode without changing the selection.
        nodeObj = null;
        nodeSel = null;
        Invalidate();
    }

    public void BeginEdit(TextObj clicked)
    {
        CommitEdit();
        // Editing always works on the head of the linked chain, so one index space covers every
        // frame. editFrame remembers the frame that was clicked.
        var head = ThreadFlow.Head(Doc, clicked);
        editing = head;
        editFrame = clicked;
        lcache.Clear();
        RefreshChain();
        // Caret at the end and anchor at 0, so the whole text starts selected.
        caret = (head.Text ?? "").Length;
        anchor = 0;
        pending = null;
        wantX = float.NaN;
        caretOn = true;
        selDrag = false;
        // The blink timer is created once and reused. It flips the caret every 530 ms and stops
        // itself when editing ends.
        if (blink == null)
        {
            blink = new System.Windows.Forms.Timer { Interval = 530 };
            blink.Tick += (s, e) =>
            {
                if (editing == null) blink.Stop();
                else { caretOn = !caretOn; InvalidateCaret(); }
            };
        }
        blink.Stop(); blink.Start();
        // Begin here pairs with the Done in CommitEdit, so the whole text session is one undo
        // step.
        Begin();
        Focus();
        Invalidate();
        if (EditMoved != null) EditMoved();
    }

    public void CommitEdit()
    {
        if (editTable != null)
        {
            // The cell editor is removed and disposed along with the Font made in BeginCellEdit.
            editTable = null;
            var box = editBox; editBox = null;
            if (box != null) { Controls.Remove(box); Font bf = box.Font; box.Dispose(); bf.Dispose(); }
            Done(); Fire(); Focus();
            return;
        }
        if (editing == null) return;
        var t = editing;
        editing = null;
        // The renderer's chain reference is cleared so frames draw normally again.
        Engine.EditChain = null;
        editChain = new List<TextObj>();
        if (blink != null) blink.Stop();
        selDrag = false;
        pending = null;
        lcache.Clear();
        t.Text = t.Text ?? "";
        // A new frame left blank is removed, but only if it has no next frame, is a direct item of
        // the page and is not linked by another frame.
        if (t.Text.Trim().Length == 0 && t.NextId == 0 && Page.Items.Contains(t) && !ThreadFlow.IsLinked(Doc, t))
        {
            Page.Items.Remove(t);
            SetSel(new Obj[0]);
        }
        AutoHeight(t);
        Done(); Fire();
        Focus();
        if (EditMoved != null) EditMoved();
    }

    void RefreshChain()
    {
        // Thread flow is recomputed first, so each frame's shown text and flow offset match the
        // edited text before the chain is read.
        ThreadFlow.Update(Doc);
        editChain = ThreadFlow.Chain(Doc, editing);
        Engine.EditChain = editChain;
    }

    // chiude l'editing quando il focus lascia il canvas per un controllo non collegato
    void LeaveEdit()
    {
        // The check runs later through BeginInvoke, and it does nothing if a different frame is
        // being edited by then.
        var t = editing; if (t == null) return;
        BeginInvoke(new Action(() =>
        {
            // The check is deferred until focus has settled. Editing stays open if focus came
            // back, a drop button or the colour dialog is open, no .NET control has focus while
            // this form is active, or focus is in KeepPanel or a drop-down.
            if (editing != t || Focused || DropBtn.IsOpen || ColorDlg.IsOpen) return;
            // The focused control of the active form, the managed equivalent of user32 GetFocus.
            // Without a window manager (Mono under Xvfb) no form is active, so this form is used.
            Control fw = Form.ActiveForm ?? FindForm();
            while (fw is ContainerControl && ((ContainerControl)fw).ActiveControl != null) fw = ((ContainerControl)fw).ActiveControl;
            if (fw == null && Form.ActiveForm == FindForm()) return;
            // Walks up from the focused control. Focus inside KeepPanel or any drop-down keeps
            // editing open.
            for (var c = fw; c != null; c = c.Parent)
                if (KeepPanel != null && ReferenceEquals(c, KeepPanel) || c is ToolStripDropDown) return;
            CommitEdit();
        }));
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        // Losing focus only schedules the check, so moving to a toolbar panel does not end the
        // edit.
        if (editing != null) LeaveEdit();
    }

    // editing testo: gli indici sono riferiti all'intero flusso della catena di riquadri;
    // editFrame è il riquadro su cui si è cliccato.
    TextObj editFrame;
    /// <summary>
    /// Frames of the edited chain in flow order, as given by ThreadFlow.Chain. CommitEdit empties
    /// the list.
    /// </summary>
    List<TextObj> editChain = new List<TextObj>();
    /// <summary>
    /// caret and anchor are indexes into the head frame's text. The selection runs from SelA to
    /// SelB, and equal values mean no selection.
    /// </summary>
    int caret, anchor;
    /// <summary>
    /// Remembered x for Up and Down, so the caret keeps its column across short lines. NaN means
    /// take it from the current caret.
    /// </summary>
    float wantX = float.NaN;
    bool caretOn = true;
    bool selDrag;
    /// <summary>
    /// Layout per frame, kept with the signature it was computed for. BeginEdit and CommitEdit
    /// clear it.
    /// </summary>
    Dictionary<TextObj, KeyValuePair<string, TextLayout>> lcache = new Dictionary<TextObj, KeyValuePair<string, TextLayout>>();
    /// <summary>
    /// Style to apply to the next typed text, set by a style toggle with no selection. Any caret
    /// move or selection change clears it.
    /// </summary>
    Action<TextSpan> pending;
    System.Windows.Forms.Timer blink;
    public Control KeepPanel;   // non commettere quando il focus va qui
    public Action EditMoved;

    /// <summary>
    /// A frame's first index in the chain text, or 0 when it has no flow text of its own.
    /// </summary>
    static int Off(TextObj f) => f.FlowText != null ? f.FlowOff : 0;
    int TLen => editing == null ? 0 : (editing.Text ?? "").Length;
    int SelA => Math.Min(caret, anchor);
    int SelB => Math.Max(caret, anchor);

    string LSig(TextObj f)
        => f.ShownText.Length + "|" + f.ShownText.GetHashCode() + "|" + f.W + "|" + f.H + "|" + f.Size + "|" + f.Font + "|" + f.Bold + f.Italic
            + f.Underline + f.Align + "|" + f.LineSp + "|" + f.Track + "|" + f.VAlign + "|" + f.AutoH
            + Js.Write(f.ShownSpans.Select(x => x.ToObj()).ToList()) + Js.Write(f.ShownParas.Select(x => x.ToObj()).ToList());

    TextLayout LayoutFor(TextObj f)
    {
        string sig = LSig(f); KeyValuePair<string, TextLayout> c;
        if (lcache.TryGetValue(f, out c) && c.Key == sig) return c.Value;
        // WantCX asks the layout for per-character x positions, which caret and selection drawing
        // need. finally resets it so other layouts are not affected.
        TextLayout.WantCX = true; TextLayout L; try { L = TextLayout.Compute(f, f.ShownText); } finally { TextLayout.WantCX = false; }
        lcache[f] = new KeyValuePair<string, TextLayout>(sig, L);
        return L;
    }

    TextObj FrameOf(int idx, out int local)
    {
        for (int i = 0; i < editChain.Count; i++)
        {
            var f = editChain[i];
            // A frame owns an index if the next frame starts after it, and the last frame owns
            // everything beyond. For example, with offsets 0, 120 and 300, index 150 is in the
            // second frame at local 30. Local is held within the frame's shown text.
            if (i == editChain.Count - 1 || idx < Off(editChain[i + 1])) { local = Math.Max(0, Math.Min(f.ShownText.Length, idx - Off(f))); return f; }
        }
        // An empty chain falls back to the edited frame itself with local 0.
        local = 0; return editChain.Count > 0 ? editChain[0] : editing;
    }

    static int LineAt(TextLayout L, int loc)
    {
        int li = 0;
        // Takes the last line that starts at or before loc, so a position on a line break belongs
        // to the line before it.
        for (int i = 0; i < L.Lines.Count; i++) if (L.Lines[i].Start <= loc) li = i;
        return li;
    }
    void CaretGeom(int idx, out TextObj fr, out float x, out float y0, out float y1)
    {
        // x comes from the per-character positions when they exist, else from the line's start x.
        // The caret spans from the line's top to the next line's top, or to the layout height on
        // the last line.
        int loc; fr = FrameOf(idx, out loc);
        var L = LayoutFor(fr);
        if (L.Lines.Count == 0) { x = 0; y0 = 0; y1 = (float)fr.Size; return; }
        int li = LineAt(L, loc); var ln = L.Lines[li];
        int col = Math.Max(0, Math.Min(ln.Len, loc - ln.Start));
        x = ln.CX != null && col < ln.CX.Length ? ln.CX[col] : ln.X;
        y0 = ln.Y;
        y1 = li + 1 < L.Lines.Count ? L.Lines[li + 1].Y : (float)L.Height;
        // Very short spans, as on an empty last line, are widened to one font size so the caret
        // stays visible.
        if (y1 - y0 < 2) y1 = y0 + (float)fr.Size;
    }
    int IndexAtLocal(TextObj fr, PointF p)
    {
        var L = LayoutFor(fr);
        if (L.Lines.Count == 0) return Off(fr);
        int li = 0;
        for (int i = 0; i < L.Lines.Count; i++) if (p.Y >= L.Lines[i].Y) li = i;
        var ln = L.Lines[li];
        int best = 0; float bd = float.MaxValue;
        if (ln.CX != null)
            for (int i = 0; i <= ln.Len && i < ln.CX.Length; i++)
            { float d = Math.Abs(ln.CX[i] - p.X); if (d < bd) { bd = d; best = i; } }
        return Off(fr) + ln.Start + best;
    }
    TextObj FrameAt(PointF pt)
    {
        foreach (var f in editChain)
        {
            // Only frames on the current page count. A frame is hit within 4 screen pixels of its
            // local box, in chain order.
            if (!Page.Items.Contains(f)) continue;
            var p = f.ToLocal(pt); double tol = 4 / Zoom;
            if (p.X >= -tol && p.Y >= -tol && p.X <= f.W + tol && p.Y <= f.H + tol) return f;
        }
        return null;
    }

    public PointF[] EditCaretPage(int idx)
    {
        // The caret's two end points in page coordinates, through the frame's local matrix.
        // Rotated frames get a slanted caret.
        CaretGeom(idx, out var fr, out float x, out float y0, out float y1);
        var pts = new[] { new PointF(x, y0), new PointF(x, y1) };
        using (var m = fr.LocalMatrix()) m.TransformPoints(pts);
        return pts;
    }
    void InvalidateCaret()
    {
        try
        {
            // Only the caret's screen box grown by 8 px is repainted on each blink. If the
            // geometry fails, the whole control is repainted instead.
            var pts = EditCaretPage(caret);
            var a = ToScreen(pts[0]); var b = ToScreen(pts[1]);
            var r = Rectangle.Round(RectangleF.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)));
            Invalidate(Rectangle.Inflate(r, 8, 8));
        }
        catch { Invalidate(); }
    }
    void EditChanged()
    { if (blink != null) { blink.Stop(); blink.Start(); } caretOn = true; Invalidate(); if (EditMoved != null) EditMoved(); }

    void MoveCaret(int idx, bool extend)
    {
        // The caret is held within 0 … text length. Without extend the selection collapses onto
        // it.
        caret = Math.Max(0, Math.Min(TLen, idx));
        if (!extend) anchor = caret;
        pending = null; EditChanged();
    }

    int PrevIdx(int i)
    {
        string s = editing.Text ?? "";
        // Surrogate pairs are stepped over as one unit, so the caret never sits inside a pair.
        // NextIdx below does the same going forward.
        return i >= 2 && char.IsLowSurrogate(s[i - 1]) && char.IsHighSurrogate(s[i - 2]) ? i - 2 : i - 1;
    }
    int NextIdx(int i)
    {
        string s = editing.Text ?? "";
        return i + 2 <= s.Length && char.IsHighSurrogate(s[i]) && char.IsLowSurrogate(s[i + 1]) ? i + 2 : i + 1;
    }
    int WordLeft(int i)
    {
        // Skips whitespace, then the word before it. For example, with the caret after "foo  bar",
        // it moves to the start of "bar", and a second press moves to the start of "foo".
        string s = editing.Text ?? "";
        while (i > 0 && char.IsWhiteSpace(s[i - 1])) i--;
        while (i > 0 && !char.IsWhiteSpace(s[i - 1])) i--;
        return i;
    }
    int WordRight(int i)
    {
        // Skips the rest of the current word, then the whitespace after it, so the caret lands at
        // the start of the next word.
        string s = editing.Text ?? "";
        while (i < s.Length && !char.IsWhiteSpace(s[i])) i++;
        while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        return i;
    }
    void SelectWord(int idx)
    {
        string s = editing.Text ?? "";
        idx = Math.Min(idx, s.Length);
        // Selects the run of non-whitespace around the index. On whitespace both ends stay put and
        // the selection is empty.
        int a = idx, b = idx;
        while (a > 0 && !char.IsWhiteSpace(s[a - 1])) a--;
        while (b < s.Length && !char.IsWhiteSpace(s[b])) b++;
        anchor = a; caret = b; pending = null; EditChanged();
    }
    void SelectPara(int idx)
    {
        string s = editing.Text ?? "";
        idx = Math.Min(idx, s.Length);
        // From just after the previous newline to just before the next one, so the newline itself
        // is not selected.
        int a = idx == 0 ? 0 : s.LastIndexOf('\n', idx - 1) + 1;
        int b = s.IndexOf('\n', idx); if (b < 0) b = s.Length;
        anchor = a; caret = b; pending = null; EditChanged();
    }
    void MoveVertical(int dir, bool extend)
    {
        TextObj fr; float x, y0, y1;
        CaretGeom(caret, out fr, out x, out y0, out y1);
        // The first vertical move saves the caret x, and later moves keep aiming at it.
        if (float.IsNaN(wantX)) wantX = x;
        float want = wantX;
        int loc; FrameOf(caret, out loc);
        var L = LayoutFor(fr);
        int li = L.Lines.Count == 0 ? 0 : LineAt(L, loc);
        int ni = li + dir;
        // passa alla riga del frame precedente/seguente alla stessa x
        int fi = editChain.IndexOf(fr);
        TextObj tgt = fr;
        if (ni < 0)
        {
            // Above the first line the caret moves to the previous frame's last line. From the
            // first frame it goes to the start of the text.
            if (fi > 0) { tgt = editChain[fi - 1]; L = LayoutFor(tgt); ni = L.Lines.Count - 1; }
            else { MoveCaret(0, extend); wantX = want; return; }
        }
        else if (ni >= L.Lines.Count)
        {
            // Below the last line the caret moves to the next frame only if that frame shows text,
            // else to the end of the text.
            if (fi >= 0 && fi + 1 < editChain.Count && editChain[fi + 1].ShownText.Length > 0) { tgt = editChain[fi + 1]; L = LayoutFor(tgt); ni = 0; }
            else { MoveCaret(TLen, extend); wantX = want; return; }
        }
        if (ni < 0 || ni >= L.Lines.Count) return;
        var ln = L.Lines[ni];
        int best = 0; float bd = float.MaxValue;
        if (ln.CX != null)
            for (int i = 0; i <= ln.Len && i < ln.CX.Length; i++)
            { float d = Math.Abs(ln.CX[i] - want); if (d < bd) { bd = d; best = i; } }
        MoveCaret(Off(tgt) + ln.Start + best, extend);
        // MoveCaret clears wantX through EditChanged's path, so it is set again here to keep the
        // column for the next press.
        wantX = want;
    }
    void LineEdge(bool end, bool extend)
    {
        int loc; TextObj fr = FrameOf(caret, out loc);
        var L = LayoutFor(fr);
        if (L.Lines.Count == 0) return;
        var ln = L.Lines[LineAt(L, loc)];
        // Home goes to the start of the visual line, End to its end before any break.
        MoveCaret(Off(fr) + ln.Start + (end ? ln.Len : 0), extend);
    }

    void ReplaceRange(int a, int b, string ins)
    {
        var t = editing; if (t == null) return;
        string s = t.Text ?? "";
        // Bounds are held within the text and b never falls below a. An empty range with empty
        // text does nothing.
        a = Math.Max(0, Math.Min(s.Length, a)); b = Math.Max(a, Math.Min(s.Length, b));
        if (a == b && ins.Length == 0) return;
        t.SetText(s.Substring(0, a) + ins + s.Substring(b));
        // The caret lands after the inserted text with no selection. The pending style, if any, is
        // applied to the inserted characters.
        caret = anchor = a + ins.Length;
        wantX = float.NaN;
        if (pending != null && ins.Length > 0) t.StyleRange(a, ins.Length, pending);
        AutoHeight(t);
        // The chain is refreshed after the height change, so later frames show the reflowed text.
        RefreshChain();
        EditChanged();
    }

    public void EditInsert(string s)
    {
        if (editing == null || string.IsNullOrEmpty(s)) return;
        // CRLF and lone CR become "\n", the only line break the stored text uses.
        ReplaceRange(SelA, SelB, s.Replace("\r\n", "\n").Replace('\r', '\n'));
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        // Printable characters are typed. Control characters go on to EditKey through
        // ProcessCmdKey.
        if (editing != null && !char.IsControl(e.KeyChar)) { EditInsert(e.KeyChar.ToString()); e.Handled = true; return; }
        base.OnKeyPress(e);
    }

    void CopySelection(bool cut)
    {
        int a = SelA, b = SelB;
        if (b <= a) return;
        string txt = (editing.Text ?? "").Substring(a, b - a);
        // The clipboard gets CRLF line breaks. If the clipboard cannot be set, a cut stops before
        // deleting, so no text is lost.
        try { Clipboard.SetText(txt.Replace("\n", "\r\n")); } catch { return; }
        if (cut) ReplaceRange(a, b, "");
    }
    void PasteText()
    {
        // Clipboard errors are ignored, and a failed paste does nothing.
        try { if (Clipboard.ContainsText()) EditInsert(Clipboard.GetText()); } catch { }
    }
    /// <summary>Imposta la selezione del testo in editing (ancora, cursore).</summary>
    public void EditSelect(int a, int b)
    {
        if (editing == null) return;
        // Both ends are held within the text. Host code can use this to restore a selection saved
        // with EditState.
        anchor = Math.Max(0, Math.Min(TLen, a));
        caret = Math.Max(0, Math.Min(TLen, b));
        pending = null;
        EditChanged();
    }
    /// <summary>Stato dell'editing come "cursore,ancora", vuoto fuori dall'editing.</summary>
    public string EditState => editing == null ? "" : caret + "," + anchor;

    // kind: 0 grassetto, 1 corsivo, 2 sottolineato
    void ToggleStyle(int kind)
    {
        var t = editing; if (t == null) return;
        // The current state is read from the first selected character, or from the character
        // before the caret, and the opposite value is set.
        var eff = EffAt(t, SelB > SelA ? SelA : Math.Max(0, caret - 1));
        bool on = kind == 0 ? eff.Bold == 1 : kind == 1 ? eff.Italic == 1 : eff.Underline == 1;
        int nv = on ? 0 : 1;
        Action<TextSpan> set = sp =>
        {
            if (kind == 0) sp.Bold = nv; else if (kind == 1) sp.Italic = nv; else sp.Underline = nv;
        };
        if (SelB > SelA) StyleSel(set);
        else { var prev = pending; pending = sp => { if (prev != null) prev(sp); set(sp); }; EditChanged(); }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Runs before the normal key events, so editing keys such as Ctrl+C or arrows are handled
        // before any menu shortcut sees them.
        if (editing != null && Focused && EditKey(keyData)) return true;
        return base.ProcessCmdKey(ref msg, keyData);
    }

    public bool EditKey(Keys keyData)
    {
        if (editing == null) return false;
        var k = keyData & Keys.KeyCode;
        bool ctrl = (keyData & Keys.Control) != 0, shift = (keyData & Keys.Shift) != 0, alt = (keyData & Keys.Alt) != 0;
        // Alt combinations are left to the host.
        if (alt) return false;
        int a = SelA, b = SelB; bool hasSel = b > a;
        if (ctrl)
        {
            switch (k)
            {
                case Keys.A: anchor = 0; caret = TLen; pending = null; EditChanged(); return true;
                case Keys.C: CopySelection(false); return true;
                case Keys.X: CopySelection(true); return true;
                case Keys.V: PasteText(); return true;
                case Keys.B: ToggleStyle(0); return true;
                case Keys.I: ToggleStyle(1); return true;
                case Keys.U: ToggleStyle(2); return true;
                // Undo and redo first close the session so it becomes one undo step. Returning
                // false then lets the host run the command.
                case Keys.Y: case Keys.Z: CommitEdit(); return false;
                case Keys.Left: MoveCaret(WordLeft(caret), shift); return true;
                case Keys.Right: MoveCaret(WordRight(caret), shift); return true;
                case Keys.Home: MoveCaret(0, shift); return true;
                case Keys.End: MoveCaret(TLen, shift); return true;
                case Keys.Back: if (hasSel) ReplaceRange(a, b, ""); else ReplaceRange(WordLeft(caret), caret, ""); return true;
                case Keys.Delete: if (hasSel) ReplaceRange(a, b, ""); else ReplaceRange(caret, WordRight(caret), ""); return true;
            }
            return false;
        }
        switch (k)
        {
            case Keys.Escape: CommitEdit(); return true;
            case Keys.Left:
                // With a selection and no Shift, Left and Right collapse to its start or end
                // instead of moving.
                if (!shift && hasSel) MoveCaret(a, false); else MoveCaret(PrevIdx(caret), shift); return true;
            case Keys.Right:
                if (!shift && hasSel) MoveCaret(b, false); else MoveCaret(NextIdx(caret), shift); return true;
            case Keys.Up: MoveVertical(-1, shift); return true;
            case Keys.Down: MoveVertical(1, shift); return true;
            case Keys.Home: LineEdge(false, shift); return true;
            case Keys.End: LineEdge(true, shift); return true;
            case Keys.Delete:
                if (hasSel) ReplaceRange(a, b, ""); else if (caret < TLen) ReplaceRange(caret, NextIdx(caret), "");
                return true;
            case Keys.Back:
                if (hasSel) ReplaceRange(a, b, ""); else if (caret > 0) ReplaceRange(PrevIdx(caret), caret, "");
                return true;
            case Keys.Return: ReplaceRange(a, b, "\n"); return true;
            // Tab, Page Up and Page Down are swallowed so they do not move focus or scroll while
            // typing.
            case Keys.Tab: case Keys.Prior: case Keys.Next:
                return true;
        }
        return false;
    }

    // ---------- mouse editing ----------
    bool EditMouseDown(MouseEventArgs e, bool forceShift = false)
    {
        // Returns false for clicks outside every chain frame, and OnMouseDown then commits the
        // edit. Three clicks select the paragraph, two the word, and one places the caret and
        // starts a captured selection drag.
        if (editing == null || e.Button != MouseButtons.Left) return false;
        PointF pt = ToPage(e.Location);
        var f = FrameAt(pt);
        if (f == null) return false;
        editFrame = f;
        int idx = IndexAtLocal(f, f.ToLocal(pt));
        bool shift = forceShift || (ModifierKeys & Keys.Shift) != 0;
        wantX = float.NaN;
        if (e.Clicks >= 3) SelectPara(idx);
        else if (e.Clicks == 2) SelectWord(idx);
        else { MoveCaret(idx, shift); selDrag = true; Capture = true; }
        return true;
    }
    /// <summary>Clic di editing dato in coordinate pagina.</summary>
    public bool EditClickPage(PointF page, int clicks, bool shift)
    {
        // A synthetic left click at the screen point of a page position, with Shift forced when
        // requested.
        PointF s = ToScreen(page);
        return EditMouseDown(new MouseEventArgs(MouseButtons.Left, clicks, (int)Math.Round(s.X), (int)Math.Round(s.Y), 0), shift);
    }
    public void EditDragPage(PointF page)
    {
        // When the pointer leaves every frame, the last clicked frame keeps extending the
        // selection.
        var f = FrameAt(page) ?? editFrame;
        if (editing != null && f != null) MoveCaret(IndexAtLocal(f, f.ToLocal(page)), true);
    }

    bool EditMouseMove(MouseEventArgs e)
    {
        if (editing == null) return false;
        mouse = e.Location;
        PointF pt = ToPage(e.Location);
        // During a selection drag every move extends the selection. Over a frame only the cursor
        // changes.
        if (selDrag) { EditDragPage(pt); return true; }
        if (FrameAt(pt) != null) { Cursor = Cursors.IBeam; return true; }
        return false;
    }

    // ---------- attributi e stile carattere della barra strumenti ----------
    /// <summary>Vero se il testo indicato è in editing e c'è una selezione.</summary>
    public bool EditingSel(TextObj t) => editing != null && ReferenceEquals(editing, t) && SelB > SelA;

    /// <summary>Posizione del cursore nel flusso in editing, 0 fuori dall'editing.</summary>
    public int EditPos(TextObj t) => editing != null && ReferenceEquals(editing, t) ? caret : 0;

    /// <summary>Applica uno stile carattere alla selezione del testo in editing.</summary>
    public void StyleSelection(Action<TextSpan> set) => StyleSel(set);

    void StyleSel(Action<TextSpan> set)
    {
        // Only acts with a non-empty selection. Height and thread flow are recomputed, since style
        // can change the layout.
        var t = editing; if (t == null || SelB <= SelA) return;
        t.StyleRange(SelA, SelB - SelA, set);
        AutoHeight(t);
        RefreshChain();
        Invalidate();
        if (EditMoved != null) EditMoved();
    }

    static TextSpan EffAt(TextObj t, int pos)
    {
        // Starts from the frame's own style and applies every span covering pos in list order, so
        // a later span overrides an earlier one. A null font, a size of 0 or less, a negative flag
        // or a NaN tracking value leaves the inherited value.
        var eff = new TextSpan { Font = t.Font, Size = t.Size, Bold = t.Bold ? 1 : 0, Italic = t.Italic ? 1 : 0, Underline = t.Underline ? 1 : 0, Track = Double.NaN };
        foreach (var sp in t.Spans)
            if (pos >= sp.Start && pos < sp.Start + sp.Len)
            {
                if (sp.Font != null) eff.Font = sp.Font;
                if (sp.Size > 0) eff.Size = sp.Size;
                if (sp.Bold >= 0) eff.Bold = sp.Bold;
                if (sp.Italic >= 0) eff.Italic = sp.Italic;
                if (sp.Underline >= 0) eff.Underline = sp.Underline;
                if (!Double.IsNaN(sp.Track)) eff.Track = sp.Track;
            }
        return eff;
    }
    /// <summary>valori efficaci della selezione attuale per il dialogo stile carattere (null se senza selezione).</summary>
    public TextSpan SelEff(TextObj t) => EditingSel(t) ? EffAt(t, SelA) : null;

    void DrawTextEdit(Graphics g)
    {
        if (editing == null || Page == null) return;
        // The caret is drawn only with no selection and in the blink's on phase. Its frame is
        // found before the loop.
        int a = SelA, b = SelB; float px = (float)(1 / Zoom);
        TextObj cf = null; float cx = 0, ct = 0, cb = 0;
        if (a == b && caretOn) CaretGeom(caret, out cf, out cx, out ct, out cb);
        foreach (var f in editChain)
        {
            if (!Page.Items.Contains(f)) continue;
            var st = g.Save();
            // Assigned, not multiplied in: libgdiplus misplaces the canvas's clip after MultiplyTransform.
            using (var m = f.LocalMatrix()) { m.Multiply(g.Transform, MatrixOrder.Append); g.Transform = m; }
            var L = LayoutFor(f); int fo = Off(f);
            // selezione
            if (b > a)
            {
                using (var sb = new SolidBrush(Color.FromArgb(95, 58, 134, 255)))
                    for (int l = 0; l < L.Lines.Count; l++)
                    {
                        var ln = L.Lines[l]; if (ln.CX == null) continue;
                        int ls = fo + ln.Start, le = ls + ln.Len;
                        int from = Math.Max(a, ls), to = Math.Min(b, le);
                        // When the selection carries on past a line's end, a stub of 0.3 × font
                        // size is added to show the line break is selected.
                        bool nl = b > le && !(a > le); // frammento terminale newline
                        if (to <= from && !nl) continue;
                        float y1 = (l + 1 < L.Lines.Count ? L.Lines[l + 1].Y : (float)L.Height) - ln.Y;
                        if (y1 < 2) y1 = (float)f.Size;
                        // The selection's ends are held within the line's characters before their
                        // x positions are looked up. A sliver at least 1 pt wide always shows.
                        float x0 = ln.CX[Math.Max(0, Math.Min(ln.Len, from - ls))];
                        float x1 = ln.CX[Math.Max(0, Math.Min(ln.Len, to - ls))] + (nl ? (float)f.Size * 0.3f : 0);
                        g.FillRectangle(sb, x0, ln.Y, Math.Max(x1 - x0, 1f), y1);
                    }
            }
            if (ReferenceEquals(f, cf))
                using (var p = new Pen(Color.White, 3 * px))
                using (var p2 = new Pen(Color.Black, 1.2f * px))
                {
                    // A wide white line under a thin black one keeps the caret visible on both
                    // light and dark backgrounds.
                    g.DrawLine(p, cx, ct, cx, cb);
                    g.DrawLine(p2, cx, ct, cx, cb);
                }
            g.Restore(st);
        }
    }
}
