/*
 * This control draws a horizontal strip of page thumbnails with two states. Expanded, it shows
 * every page in a scrolling row. Collapsed, it shows only the current page or its spread, with a
 * command row underneath. All geometry comes from one walk: ShownPages picks the indices, and XOf
 * adds up CellW widths and gaps and subtracts scroll. IndexAt, TrashRect, drag hit-testing and
 * OnPaint all reuse that walk, so changing a width or a gap moves every hit area along with the
 * drawing. Mouse handlers turn clicks into calls on F. A drag keeps dragIdx, dropSlot, down and
 * moved alive from OnMouseDown through OnMouseMove to OnMouseUp. Thumbnails are rendered lazily
 * during painting and cached per Page until Invalidate(Page) or ClearAll discards them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

// Striscia miniature delle pagine, sempre visibile dentro la miniatura.
internal class PageStrip : Control {
    public DesignForm F;
    /// <summary>
    /// Tab is the width of the left toggle tab. RightTab is both the width of the right mode strip
    /// and the left margin before the first cell. NavH is the height of the collapsed command row.
    /// A cell is TH + 6 pixels tall.
    /// </summary>
    const int TH = 92, Tab = 26, RightTab = 34, NavH = 26; // RightTab: striscia di modalità, specchiata
    static readonly Color StripBg = Color.FromArgb(86, 91, 103);
    static readonly Color CellBg = Color.FromArgb(52, 56, 66);
    static readonly Color CellSel = Color.FromArgb(96, 102, 118);
    static readonly Color TabBg = Color.FromArgb(58, 62, 72);
    ToolTip tt = new ToolTip();
    /// <summary>
    /// A value of -1 means none for all three. dropSlot ranges from 0 to Pages.Count, where Count
    /// means after the last page.
    /// </summary>
    int dragIdx = -1, trashHover = -1, dropSlot = -1;
    /// <summary>
    /// With Spread on, page 0 stands alone and pages 1-2, 3-4 and so on form pairs. AnimMode hides
    /// the mode strip and ignores clicks on it.
    /// </summary>
    public bool Spread, AnimMode;
    TextBox pageBox; // casella numero pagina della barra, affiancata ai controlli
    /// <summary>
    /// scroll is a pixel offset subtracted from every cell x and is never allowed below 0. down and
    /// moved implement the drag threshold in OnMouseMove.
    /// </summary>
    int scroll; Point down; bool moved;
    /// <summary>
    /// Each bitmap is owned here and disposed when its entry is dropped, so entries must never be
    /// removed without disposing them.
    /// </summary>
    Dictionary<Page, Bitmap> thumbs = new Dictionary<Page, Bitmap>();
    public bool Collapsed;

    public PageStrip() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer, true);
        // If reading the configuration fails, both flags keep their default of false.
        try { Collapsed = Cfg.GetInt("stripCollapsed", 0) == 1; Spread = Cfg.GetInt("spread", 0) == 1; } catch { }
        // The box is shown only while collapsed. SyncPageBox places it over command slot 1 and
        // fills in the 1-based page number.
        pageBox = new TextBox { TextAlign = HorizontalAlignment.Center, BorderStyle = BorderStyle.None,
            BackColor = CellBg, ForeColor = Color.White, Font = Th.F8, Visible = false, MaxLength = 5 };
        pageBox.KeyDown += delegate(object s, KeyEventArgs e) {
            // Enter jumps to the typed page. Escape restores the real page number and moves focus
            // to Parent, which also triggers the Leave resync.
            if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; GoToTyped(); }
            else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; SyncPageBox(true); Parent.Focus(); }
        };
        // Leaving the box discards any half-typed number by rewriting the current page.
        pageBox.Leave += delegate { SyncPageBox(true); };
        pageBox.Enter += delegate { pageBox.SelectAll(); };
        Controls.Add(pageBox);
    }
    void GoToTyped() {
        int n;
        // Out-of-range numbers are clamped rather than rejected. In a 7-page document, 12 selects
        // index 6 and 0 selects index 0. Text that is not a number selects nothing and is simply
        // overwritten by the resync.
        if (F != null && F.Doc != null && int.TryParse(pageBox.Text.Trim(), out n)) {
            n = Math.Max(1, Math.Min(F.Doc.Pages.Count, n));
            F.SelectPage(n - 1);
        }
        SyncPageBox(true);
    }
    /// <summary>
    /// With force false, the text is left alone while the box has focus, so repaints and toggles do
    /// not overwrite what the user is typing. The box height is taken from the measured height of a
    /// "0" and centred vertically in the slot.
    /// </summary>
    void SyncPageBox(bool force) {
        if (F == null || F.Doc == null) return;
        pageBox.Visible = Collapsed;
        if (!Collapsed) return;
        Rectangle nb = NavBtn(1);
        int th = TextRenderer.MeasureText("0", pageBox.Font).Height;
        pageBox.Bounds = new Rectangle(nb.X + 2, nb.Y + (nb.Height - th) / 2, nb.Width - 4, th);
        if (force || !pageBox.Focused) pageBox.Text = (Math.Min(F.PageIdx, F.Doc.Pages.Count - 1) + 1).ToString();
    }

    /// <summary>
    /// Dropping the cached bitmap makes the next paint render this page again. A null page only
    /// repaints.
    /// </summary>
    public void Invalidate(Page p) {
        if (p != null) { Bitmap b; if (thumbs.TryGetValue(p, out b)) { b.Dispose(); thumbs.Remove(p); } }
        Invalidate();
    }
    public void ClearAll() { foreach (Bitmap b in thumbs.Values) b.Dispose(); thumbs.Clear(); Invalidate(); }

    /// <summary>
    /// The width follows the page's aspect ratio, is at least 40, and has 10 pixels of padding
    /// added. For example, W 210 and H 297 give 92*210/297 ≈ 65, so the cell is 75 wide.
    /// </summary>
    int CellW(Page p) { return (int)Math.Max(40, TH * p.W / p.H) + 10; }
    // Inizio di riga: 0, poi 1, 3, 5 ... cioè la riga pagine pari inizia alla pagina dispari precedente
    static int SpreadStart(int i) { return i <= 0 ? 0 : ((i % 2 == 1) ? i : i - 1); }
    // La pagina dispari i e la successiva in doppia vista sono un'unica unità
    bool Joined(int i) { return Spread && i >= 1 && (i % 2 == 1) && F.Doc != null && i + 1 < F.Doc.Pages.Count; }
    // Pagine mostrate: tutte nella riga a scorrimento, oppure solo la corrente (o la sua coppia) a striscia ridotta
    List<int> ShownPages() {
        // Collapsed, the list holds one or two indices. In spread mode, PageIdx 4 gives
        // SpreadStart 3 and the list [3, 4]. PageIdx 0 gives just [0], and a last odd page with no
        // partner appears alone. Expanded, the list holds every index. Without a document it is
        // empty.
        var L = new List<int>();
        if (F == null || F.Doc == null) return L;
        if (Collapsed) {
            int idx = Math.Min(F.PageIdx, F.Doc.Pages.Count - 1);
            if (Spread) { int s = SpreadStart(idx); L.Add(s); if (s > 0 && s + 1 < F.Doc.Pages.Count) L.Add(s + 1); }
            else L.Add(idx);
        } else for (int i = 0; i < F.Doc.Pages.Count; i++) L.Add(i);
        return L;
    }
    /// <summary>
    /// A 6-pixel gap follows each cell, except after the left half of a joined pair, so the two
    /// halves touch. With three 75-wide cells, no spread and scroll 0, the cells start at 34, 115
    /// and 196. An index that is not shown gets the x just past the last shown cell plus its gap.
    /// </summary>
    int XOf(int idx) {
        int x = RightTab;
        foreach (int i in ShownPages()) {
            if (i == idx) return x - scroll;
            x += CellW(F.Doc.Pages[i]) + (Joined(i) ? 0 : 6);
        }
        return x - scroll;
    }
    /// <summary>
    /// The 18x18 button sits in the bottom-right corner of the cell, 21 pixels in from its right
    /// edge. The cell spans y 6 to 104, and the button spans 83 to 101.
    /// </summary>
    Rectangle TrashRect(int idx) {
        return new Rectangle(XOf(idx) + CellW(F.Doc.Pages[idx]) - 21, 83, 18, 18);
    }
    /// <summary>
    /// Only x is tested. The result is a page index, or Pages.Count for the 60-pixel "+" zone after
    /// the last cell (expanded only), or -1 for empty space. The "end" formula must stay identical
    /// to the one OnPaint uses to draw the "+" button.
    /// </summary>
    int IndexAt(int mx) {
        foreach (int i in ShownPages()) {
            int x = XOf(i);
            if (mx >= x && mx < x + CellW(F.Doc.Pages[i])) return i;
        }
        if (!Collapsed) {
            List<int> vis = ShownPages();
            int end = vis.Count == 0 ? RightTab : XOf(vis[vis.Count - 1]) + CellW(F.Doc.Pages[vis[vis.Count - 1]]) + 6;
            if (mx >= end && mx < end + 60) return F.Doc.Pages.Count;   // pulsante "+ nuova pagina"
        }
        return -1;
    }
    /// <summary>
    /// x is turned back into content coordinates by adding scroll. A cell hidden under the left tab
    /// is scrolled to start 8 pixels past the tab. A cell running past the mode strip is scrolled
    /// to end 8 pixels before it. Collapsed mode always resets scroll to 0.
    /// </summary>
    public void EnsureVisible(int i) {
        if (Collapsed) { scroll = 0; Invalidate(); return; }
        int x = XOf(i) + scroll, w = CellW(F.Doc.Pages[i]);
        if (x < scroll + Tab) scroll = Math.Max(0, x - Tab - 8);
        else if (x + w > scroll + Width - RightTab) scroll = x + w - Width + RightTab + 8;
        Invalidate();
    }

    /// <summary>
    /// With the constants above this is 92 + 26 + 26 = 144 pixels.
    /// </summary>
    public int CollapsedHeight { get { return TH + 26 + NavH; } }   // miniatura + riga comandi, come nel pannello attrezzi
    /// <summary>
    /// This is 42 plus the widths of the shown cells without gaps, or 122 when there are no pages.
    /// Expanded, it sums every page.
    /// </summary>
    public int SinglePageWidth {
        get { int w = 42; if (F == null || F.Doc == null || F.Doc.Pages.Count == 0) return w + 80;
            foreach (int i in ShownPages()) w += CellW(F.Doc.Pages[i]); return w; }
    }

    // Riga comandi come quella degli attrezzi (◀ pagina ▶): da sinistra dopo la modalità, spazio uniforme
    Rectangle NavBtn(int k) { // 0 ◀ · 1 numero pagina · 2 ▶ · 3 ▾
        // Slot 0 is the left arrow and slot 2 the right arrow, both 20x20 at the row ends. With
        // Width 200, left is 34, right is 192 and avail is 192 - 34 - 46 = 112. Without spread,
        // slot 1 spans x 57 with width 112, and slot 3 is empty. With spread, the group of box and
        // menu button is 60 wide and centred at cx = 57 + 26 = 83, so the box gets 40 pixels and
        // the menu button starts at 123.
        int left = RightTab, right = Width - 8, y = Height - NavH + 3, h = 20, bw = 20;
        int gap = 3;
        // The floor of 24 keeps the middle slot from getting a zero or negative width when the
        // control is very narrow.
        int avail = Math.Max(24, right - left - 2 * (bw + gap));
        if (k == 0) return new Rectangle(left, y, bw, h);
        if (k == 2) return new Rectangle(right - bw, y, bw, h);
        if (!Spread) return k == 1 ? new Rectangle(left + bw + gap, y, avail, h) : Rectangle.Empty;
        int pw = Math.Min(40, avail), gw = Math.Min(avail, pw + bw);
        int cx = left + bw + gap + (avail - gw) / 2;   // coppia di pagine centrata tra le frecce
        return k == 1 ? new Rectangle(cx, y, gw - bw, h) : new Rectangle(cx + gw - bw, y, bw, h);
    }
    /// <summary>
    /// The menu has one entry per spread unit, the same units NavTarget steps through. In spread
    /// mode with 6 pages, the entries are the cover, pages 2-3, pages 4-5 and page 6 alone, because
    /// the final odd page has no partner.
    /// </summary>
    void ShowPageMenu() {
        if (F == null || F.Doc == null) return;
        int n = F.Doc.Pages.Count, cur = Math.Min(F.PageIdx, n - 1);
        var cm = new ContextMenuStrip { Renderer = new DarkRenderer(), BackColor = Th.Bg2, ForeColor = Th.Text,
            ShowImageMargin = false, Font = Th.F9 };
        for (int i = 0; i < n; ) {
            int first = i;
            string label = Spread && i > 0 && i + 1 < n ? "Pagine " + (i + 1) + " - " + (i + 2)
                : (Spread && i == 0 && n > 1 ? "Copertina (pagina 1)" : "Pagina " + (i + 1));
            var mi = new ToolStripMenuItem(label) { Checked = Spread ? SpreadStart(cur) == i : cur == i, CheckOnClick = false };
            // first is a copy taken per iteration, so each item keeps its own page even though i
            // keeps advancing.
            mi.Click += delegate { F.SelectPage(first); };
            cm.Items.Add(mi);
            i += (Spread && i > 0 && i + 1 < n) ? 2 : 1;
        }
        Rectangle r = NavBtn(3);
        // Disposal is posted with BeginInvoke so the menu is not disposed while its own Closed
        // event is still running.
        cm.Closed += delegate { BeginInvoke(new Action(cm.Dispose)); };
        cm.Show(this, new Point(r.Right, r.Top), ToolStripDropDownDirection.AboveLeft);
    }
    // Pagina del «gruppo» precedente (-1) o successivo (+1): in doppia vista avanza di una riga (2 pagine), la copertina da sola
    public int NavTarget(int dir) {
        // The result is -1 when there is nothing in that direction; painting then greys the arrow
        // and clicks ignore it. In spread mode with 6 pages and PageIdx 4, start is 3, so -1 goes
        // to 1 and +1 goes to 5. From the cover (start 0), +1 goes to 1. From start 1, -1 goes
        // back to 0.
        if (F == null || F.Doc == null) return -1;
        int n = F.Doc.Pages.Count, idx = Math.Min(F.PageIdx, n - 1);
        if (!Spread) { int t = idx + dir; return t >= 0 && t < n ? t : -1; }
        int start = SpreadStart(idx);
        int v = dir < 0 ? (start == 0 ? -1 : (start == 1 ? 0 : start - 2)) : (start == 0 ? 1 : start + 2);
        return v >= 0 && v < n ? v : -1;
    }
    // Striscia delle modalità sulla destra: due metà, doppia pagina sopra / singola sotto
    Rectangle ModeCell(bool dbl) { return new Rectangle(Width - RightTab, Height - (dbl ? 44 : 86), RightTab, 40); }
    /// <summary>
    /// scroll is reset because cell positions and gaps change with the mode. The setting is stored
    /// before F.SetSpread is called.
    /// </summary>
    void SetSpreadMode(bool on) {
        if (Spread == on) return;
        Spread = on;
        try { Cfg.Set("spread", Spread ? 1 : 0); } catch { }
        scroll = 0;
        if (F != null) F.SetSpread(Spread);
        Invalidate();
    }
    /// <summary>
    /// The play button is a Tab-wide, 30-pixel-tall area at the foot of the left tab. It counts
    /// only when PlayShown holds, which requires a strip taller than 80 pixels.
    /// </summary>
    Rectangle PlayRect { get { return new Rectangle(0, Height - RightTab, Tab, 30); } }  // pulsante play
    bool PlayShown { get { return F != null && F.Doc != null && F.Doc.Anim && Height > 80; } }  // striscia alta = con pulsante
    /// <summary>
    /// F.UpdatePageStripLayout runs before SyncPageBox, so the box is placed using the size after
    /// relayout.
    /// </summary>
    void Toggle() {
        Collapsed = !Collapsed; scroll = 0;
        try { Cfg.Set("stripCollapsed", Collapsed ? 1 : 0); } catch { }
        if (F != null) F.UpdatePageStripLayout();
        SyncPageBox(false);
        Invalidate();
    }
    /// <summary>
    /// Each wheel notch scrolls 100 pixels in its sign's direction, clamped at 0. Collapsed mode
    /// has nothing to scroll.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e) {
        if (Collapsed) return;
        scroll = Math.Max(0, scroll - Math.Sign(e.Delta) * 100);
        Invalidate();
    }
    /// <summary>
    /// Hit areas are tested in a fixed order: left tab, collapsed command row, mode strip, then
    /// cells. An earlier area wins where they overlap.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) {
        Focus();
        if (e.X < Tab) {
            if (PlayShown && PlayRect.Contains(e.Location)) F.PreviewAnim();
            else Toggle();
        }
        else if (Collapsed && e.Y >= Height - NavH) {
            if (NavBtn(0).Contains(e.Location)) { int t = NavTarget(-1); if (t >= 0) F.SelectPage(t); }
            else if (NavBtn(2).Contains(e.Location)) { int t = NavTarget(1); if (t >= 0) F.SelectPage(t); }
            else if (NavBtn(3).Contains(e.Location)) ShowPageMenu();
        }
        else if (!Collapsed && !AnimMode && e.X >= Width - RightTab) {
            // By the code, the spread cell is the lower one at Height - 44, and the single-page
            // cell sits above it at Height - 86.
            if (ModeCell(true).Contains(e.Location)) SetSpreadMode(true);
            else if (ModeCell(false).Contains(e.Location)) SetSpreadMode(false);
        }
        else {
            int i = IndexAt(e.X);
            if (i < 0) return;
            // Pages.Count is the value IndexAt returns for the "+" zone after the last cell.
            if (i == F.Doc.Pages.Count) { F.AddPage(); return; }   // dopo l'ultima: si aggiunge una pagina
            // Deletion needs a left click and at least two pages, the same condition under which
            // OnPaint draws the trash button.
            if (e.Button == MouseButtons.Left && F.Doc.Pages.Count > 1 && TrashRect(i).Contains(e.Location)) {
                F.DeletePage(i);   // pulsante cestino sul bordo della miniatura
                trashHover = -1; Invalidate(); return;
            }
            if (e.Button == MouseButtons.Right) { F.SelectPage(i); F.PageMenu(this, e.Location); return; }
            F.SelectPage(i);
            // Only the expanded strip records a drag source. moved stays false until the 8-pixel
            // threshold is crossed.
            dragIdx = Collapsed ? -1 : i; down = e.Location; moved = false;   // striscia ridotta: niente trascinamento
        }
    }
    protected override void OnMouseMove(MouseEventArgs e) {
        int th = -1;
        // Trash hover is not tracked while a drag is in progress, or when only one page exists.
        if (F != null && F.Doc != null && F.Doc.Pages.Count > 1 && e.X >= Tab && dragIdx < 0) {
            int i = IndexAt(e.X);
            if (i >= 0 && i < F.Doc.Pages.Count && TrashRect(i).Contains(e.Location)) th = i;
        }
        if (th != trashHover) { trashHover = th; Invalidate(); }
        // Tooltip delle due metà sulla striscia di destra delle modalità (in alto: doppia pagina, sotto: singola)
        bool cell = !Collapsed && !AnimMode && e.X >= Width - RightTab;
        string tip = !cell ? "" : (ModeCell(true).Contains(e.Location) ? "Vista a doppia pagina con copertina"
            : (ModeCell(false).Contains(e.Location) ? "Vista a pagina singola" : ""));
        tt.SetToolTip(this, tip);
        if (tip.Length > 0 && dragIdx < 0) Cursor = Cursors.Hand;
        // In the collapsed command row, the method returns early, so none of the drag code below
        // runs there.
        if (Collapsed && e.Y >= Height - NavH && e.X >= Tab) {
            Cursor = Cursors.Hand;
            tt.SetToolTip(this, NavBtn(0).Contains(e.Location) ? "Pagina precedente"
                : (NavBtn(2).Contains(e.Location) ? "Pagina successiva"
                : (NavBtn(1).Contains(e.Location) ? "Scrivi il numero di pagina e premi Invio"
                : (NavBtn(3).Contains(e.Location) ? "Elenco delle pagine" : ""))));
            return;   // fascia comandi a riga singola: niente tooltip di pagina né trascinamento
        }
        if (e.X < Tab) tt.SetToolTip(this, PlayShown && PlayRect.Contains(e.Location) ? "Anteprima animazione (play)" : "");
        if (e.X < Tab || th >= 0) Cursor = Cursors.Hand; else if (dragIdx < 0) Cursor = Cursors.Default;
        if (dragIdx < 0 || e.Button != MouseButtons.Left) return;
        // Only horizontal travel counts. Once moved is set, the threshold no longer applies for
        // the rest of the drag.
        if (!moved && Math.Abs(e.X - down.X) < 8) return;
        moved = true;
        Cursor = Cursors.SizeWE;
        // Each move event near either edge shifts the view by 20 pixels. The left side never goes
        // below 0.
        if (e.X > Width - 30) scroll += 20; else if (e.X < Tab + 30 && scroll > 0) scroll = Math.Max(0, scroll - 20);
        // The slot is the first page whose horizontal midpoint lies right of the cursor. With
        // cells at 34 and 115, both 75 wide, a cursor at x 100 gives slot 1, because 100 is at
        // least 71 and below 152. Past every midpoint, the slot is Pages.Count.
        int slot = F.Doc.Pages.Count;
        for (int i = 0; i < F.Doc.Pages.Count; i++)
            if (e.X < XOf(i) + CellW(F.Doc.Pages[i]) / 2) { slot = i; break; }
        if (slot != dropSlot) { dropSlot = slot; Invalidate(); }
    }
    protected override void OnMouseUp(MouseEventArgs e) {
        int from = dragIdx, to = dropSlot;
        bool wasMoved = moved;
        // Drag state is cleared before any checks, so every release ends the drag, whether or not
        // a move follows.
        dragIdx = -1; dropSlot = -1; moved = false;
        Cursor = Cursors.Default;
        Invalidate();
        if (!wasMoved || from < 0 || to < 0 || F == null || F.Doc == null || from >= F.Doc.Pages.Count) return;
        // A slot to the right of the source is reduced by one because removing the source shifts
        // later pages left. From 1 to slot 4 gives index 3. Slots equal to from or from + 1
        // produce no move and no undo entry.
        int ins = to > from ? to - 1 : to;
        if (ins == from) return;
        F.PushUndoPublic();
        F.MovePage(from, ins);
    }
    /// <summary>
    /// Leaving clears the trash highlight but keeps any drag state until the mouse button is
    /// released.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { trashHover = -1; Cursor = Cursors.Default; Invalidate(); base.OnMouseLeave(e); }
    // Numero di pagina in stile bold con bordo bianco (testo in primo piano)
    static void DrawPageNumber(Graphics g, string label, Point pos) {
        // The label is drawn eight times in white at every one-pixel offset, then once in black on
        // top, which leaves a white outline.
        for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++)
            if (dx != 0 || dy != 0) TextRenderer.DrawText(g, label, Th.F8B, new Point(pos.X + dx, pos.Y + dy), Color.White);
        TextRenderer.DrawText(g, label, Th.F8B, pos, Color.Black);
    }
    /// <summary>
    /// Paint order matters. Spread frames are drawn after the cells so they sit on top. The mode
    /// strip and the left tab come last, covering cells that scroll underneath them.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.Clear(StripBg);
        if (F == null || F.Doc == null) return;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        List<int> vis = ShownPages();
        foreach (int i in vis) {
            int x = XOf(i);
            Page p = F.Doc.Pages[i];
            int cw = CellW(p);
            // Only cells fully outside the area between the left tab and the right edge are
            // skipped. Partially hidden ones are drawn and then covered by the tabs.
            if (x > Width || x + cw < Tab) continue;   // riga con scorrimento: fuori vista
            // Selezionata (o compagna di selezione in doppia vista, se non sta modificando il prototipo)
            bool selected = i == F.PageIdx && !F.EditingMaster;
            // In spread mode, both pages of the selected unit are highlighted, and the cover
            // highlights alone because its SpreadStart is 0.
            bool paired = Spread && !F.EditingMaster && SpreadStart(i) == SpreadStart(F.PageIdx);
            Rectangle cell = new Rectangle(x, 6, cw, TH + 6);
            using (SolidBrush bg = new SolidBrush(selected || paired ? CellSel : CellBg)) g.FillRectangle(bg, cell);
            Bitmap th;
            if (!thumbs.TryGetValue(p, out th)) {
                // The scale makes the rendered page TH - 6 = 86 pixels tall. A page of height 297
                // gives k ≈ 0.29. The page position and count are passed to the render, and the
                // resulting bitmap stays cached until invalidated.
                double k = (TH - 6) / p.H;
                th = Engine.RenderPage(F.Doc, p, k, new DrawOpts { PageNo = i + 1, PageCount = F.Doc.Pages.Count, Draft = true }, false);
                thumbs[p] = th;
            }
            g.DrawImage(th, x + (cw - th.Width) / 2, 9, th.Width, th.Height);
            // Contorno: pagina selezionata (azzurro spesso) o altra pagina;
            // in doppia vista fronte e retro formano UN unico spariglio, con cornice disegnata più sotto
            if (Spread) {
                // Halves of a joined pair get no frame of their own; the shared frame is drawn
                // after this loop.
                if (!Joined(i) && !(i > 0 && Joined(i - 1))) {
                    using (Pen pen = new Pen(selected ? Th.Sel : Color.FromArgb(40, 44, 52), selected ? 2 : 1))
                        g.DrawRectangle(pen, cell);
                }
            } else using (Pen pen = new Pen(selected ? Th.Sel : Color.FromArgb(40, 44, 52), selected ? 2 : 1))
                g.DrawRectangle(pen, cell);
            // Collapsed, the label includes the total, for example "3 / 7".
            DrawPageNumber(g, (i + 1) + (Collapsed ? " / " + F.Doc.Pages.Count : ""), new Point(x + 4, TH - 4));

            // Pulsante cestino sul bordo della miniatura: un clic per eliminare la pagina
            if (F.Doc.Pages.Count > 1) {
                Rectangle tr = TrashRect(i);
                // The background turns red-tinted and more opaque while the cursor hovers over
                // this trash button.
                using (SolidBrush br = new SolidBrush(trashHover == i ? Color.FromArgb(190, 146, 48, 55) : Color.FromArgb(155, 32, 35, 43)))
                    g.FillRectangle(br, tr);
                using (Pen pen = new Pen(Color.White, 1.35f) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
                    // These strokes draw the lid, handle, tapered sides, base and two inner ribs
                    // of a bin, relative to the 18x18 rectangle.
                    g.DrawLine(pen, tr.X + 4, tr.Y + 5, tr.X + 14, tr.Y + 5);
                    g.DrawLine(pen, tr.X + 7, tr.Y + 3, tr.X + 11, tr.Y + 3);
                    g.DrawLine(pen, tr.X + 5, tr.Y + 7, tr.X + 6, tr.Y + 15);
                    g.DrawLine(pen, tr.X + 13, tr.Y + 7, tr.X + 12, tr.Y + 15);
                    g.DrawLine(pen, tr.X + 6, tr.Y + 15, tr.X + 12, tr.Y + 15);
                    g.DrawLine(pen, tr.X + 8, tr.Y + 8, tr.X + 8, tr.Y + 13);
                    g.DrawLine(pen, tr.X + 10, tr.Y + 8, tr.X + 10, tr.Y + 13);
                }
            }
        }
        if (Spread) {
            // Doppia vista: fronte + retro formano UN unico spariglio (stessa cornice per intero, evidenziata se selezionato)
            for (int i = 1; i + 1 < F.Doc.Pages.Count; i += 2) {
                if (!vis.Contains(i)) continue;
                int x1 = XOf(i), x2 = XOf(i + 1) + CellW(F.Doc.Pages[i + 1]);
                bool selp = !F.EditingMaster && SpreadStart(F.PageIdx) == i;
                using (Pen pen = new Pen(selp ? Th.Sel : Color.FromArgb(40, 44, 52), selp ? 2 : 1))
                    g.DrawRectangle(pen, new Rectangle(x1, 6, x2 - x1, TH + 6));
                if (!selp)   // linea di piega al centro, dove le pagine sono unite
                    using (Pen pen = new Pen(Color.FromArgb(40, 44, 52)))
                        g.DrawLine(pen, x1 + CellW(F.Doc.Pages[i]), 6, x1 + CellW(F.Doc.Pages[i]), TH + 12);
            }
        }
        if (!Collapsed) {
            // Pulsante "+" in fondo: visibile anche con molte pagine (la striscia scorre), aggiunge una pagina dopo l'ultima
            int end = vis.Count == 0 ? RightTab : XOf(vis[vis.Count - 1]) + CellW(F.Doc.Pages[vis[vis.Count - 1]]) + 6;
            Rectangle nr = new Rectangle(end, 8, 60, TH + 4);
            using (Pen pen = new Pen(Color.FromArgb(150, 155, 168)) { DashStyle = DashStyle.Dash }) g.DrawRectangle(pen, nr);
            using (Pen pen = new Pen(Color.FromArgb(190, 195, 208), 2)) {
                // The plus sign is centred at 30 and 48 pixels inside the dashed box, with arms 8
                // pixels long.
                g.DrawLine(pen, nr.X + 30 - 8, nr.Y + 48, nr.X + 30 + 8, nr.Y + 48);
                g.DrawLine(pen, nr.X + 30, nr.Y + 48 - 8, nr.X + 30, nr.Y + 48 + 8);
            }
        }
        if (dropSlot >= 0 && dragIdx >= 0 && !Collapsed) {
            // Segnalatore di inserimento: barra verticale bianca larga, con bordo blu, ben visibile
            int n = F.Doc.Pages.Count;
            // The marker sits 3 pixels left of the target cell, in the middle of the 6-pixel gap,
            // or 3 pixels past the last cell for slot Count.
            int ix = dropSlot < n ? XOf(dropSlot) - 3 : XOf(n - 1) + CellW(F.Doc.Pages[n - 1]) + 3;
            g.SmoothingMode = SmoothingMode.None;
            using (SolidBrush white = new SolidBrush(Color.White)) g.FillRectangle(white, ix - 4, 4, 8, TH + 10);
            using (SolidBrush blue = new SolidBrush(Color.FromArgb(0, 120, 255))) g.FillRectangle(blue, ix - 2, 6, 4, TH + 6);
        }
        if (Collapsed) {
            // Riga comandi come quella del pannello degli attrezzi: ◀ · pagina · ▶ · ▾, larga direttamente sotto la miniatura
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Called from painting so the box follows resizes, without force so text being typed
            // survives.
            SyncPageBox(false);
            for (int k = 0; k < 4; k++) {
                // In single mode, NavBtn(3) is Rectangle.Empty, so its click test in OnMouseDown
                // can never match.
                if (k == 3 && !Spread) continue;   // modalità singola: niente elenco a più voci
                Rectangle r = NavBtn(k);
                // Slots 1 and 3 always look enabled. The arrows are greyed when NavTarget finds no
                // page in their direction.
                bool enabled = (k == 1 || k == 3) || NavTarget(k == 0 ? -1 : 1) >= 0;
                using (SolidBrush b = new SolidBrush(CellBg)) g.FillRectangle(b, r);
                using (Pen pen = new Pen(Color.FromArgb(40, 44, 52))) g.DrawRectangle(pen, r);
                Color ac = enabled ? Color.FromArgb(225, 230, 240) : Color.FromArgb(105, 110, 124);
                // Slot 1 gets its background and border only; the text box is shown on top of it.
                if (k == 1) continue;   // la casella con il numero di pagina, vedi SyncPageBox (in sovrimpressione)
                using (Pen pen = new Pen(ac, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
                    // s mirrors the chevron: -1 points left for the previous arrow, 1 points right
                    // for the next.
                    float x = r.X + r.Width / 2f, y = r.Y + r.Height / 2f, s = (k == 0) ? -1 : 1;
                    if (k == 3) { g.DrawLine(pen, x - 4, y - 2, x, y + 2); g.DrawLine(pen, x, y + 2, x + 4, y - 2); }
                    else { g.DrawLine(pen, x - 2 * s, y - 5, x + 2 * s, y); g.DrawLine(pen, x + 2 * s, y, x - 2 * s, y + 5); }
                }
            }
            g.SmoothingMode = SmoothingMode.None;
        }
        // Striscia laterale delle modalità: due celle cliccabili, doppia pagina sopra e singola sotto;
        // nascosta a striscia ridotta e in animazione
        if (!Collapsed && !AnimMode) {
            using (SolidBrush b = new SolidBrush(TabBg)) g.FillRectangle(b, Width - RightTab, 0, RightTab, Height);
            using (Pen pen = new Pen(Color.FromArgb(40, 44, 52))) g.DrawLine(pen, Width - RightTab, 0, Width - RightTab, Height);
            g.SmoothingMode = SmoothingMode.None;
            int cx = Width - 17;
            // The active mode's cell gets a filled inset and an icon in the selection colour. Two
            // side-by-side rectangles mean spread, one means single.
            foreach (bool dbl in new bool[] { false, true }) {
                Rectangle r = ModeCell(dbl);
                bool active = Spread == dbl;
                int cy = r.Y + r.Height / 2;
                Color mc = active ? Th.Sel : Color.FromArgb(215, 220, 230);
                if (active) using (SolidBrush b = new SolidBrush(Color.FromArgb(70, 76, 90))) g.FillRectangle(b, r.X + 2, r.Y + 2, r.Width - 4, r.Height - 4);
                using (Pen pen = new Pen(mc, 2f)) {
                    if (dbl) { g.DrawRectangle(pen, cx - 11, cy - 8, 10, 16); g.DrawRectangle(pen, cx + 1, cy - 8, 10, 16); }
                    else g.DrawRectangle(pen, cx - 6, cy - 8, 12, 16);
                }
            }
        }
        // Linguetta di estensione/retrazione: quadrato attivabile, tutto a sinistra indipendentemente dalla modalità
        using (SolidBrush b = new SolidBrush(TabBg)) g.FillRectangle(b, 0, 0, Tab, Height);
        // The left tab is drawn last in full height so scrolled cells never show through it.
        using (Pen pen = new Pen(Color.FromArgb(40, 44, 52))) g.DrawLine(pen, Tab, 0, Tab, Height);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The chevron points right while collapsed and left while expanded.
        float ty = Height / 2f, cmx = 13;
        using (Pen pen = new Pen(Color.FromArgb(215, 220, 230), 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
            if (Collapsed) { g.DrawLine(pen, cmx - 3, ty - 7, cmx + 3, ty); g.DrawLine(pen, cmx + 3, ty, cmx - 3, ty + 7); }
            else { g.DrawLine(pen, cmx + 3, ty - 7, cmx - 3, ty); g.DrawLine(pen, cmx - 3, ty, cmx + 3, ty + 7); }
        }
        // The circle diameter is the rectangle width minus 6 pixels. The triangle is centred on it
        // at a fixed x of 14.
        if (PlayShown) {   // play dell'animazione, in fondo alla linguetta
            Rectangle r = PlayRect;
            using (SolidBrush b = new SolidBrush(Color.FromArgb(60, 140, 255))) g.FillEllipse(b, r.X + 3, r.Y + 3, r.Width - 6, r.Width - 6);
            float px = 14, py = r.Y + 3 + (r.Width - 6) / 2f;
            using (SolidBrush b = new SolidBrush(Color.White)) g.FillPolygon(b,
                new PointF[] { new PointF(px - 4, py - 5.5f), new PointF(px + 5, py), new PointF(px - 4, py + 5.5f) });
        }
        TextRenderer.DrawText(g, "", Th.F8, new Point(0, 0), Th.Dim);
    }
}
