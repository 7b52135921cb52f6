/*
 * Builds the design window's command toolbar and implements its editing commands, undo and redo,
 * geometry fields, keyboard shortcuts and page navigation. Many commands run through Edit, which
 * commits any text edit in progress on the canvas, pushes an undo snapshot, runs the change, then
 * refreshes the title and panels and prunes the selection. Undo entries are JSON snapshots of the
 * whole document, the edited master or one page. Undo and Redo each capture the current state in
 * the same scope before restoring, so the two stacks mirror each other. The X, Y, width, height
 * and rotation fields are filled from the selection under the updating flag and write back through
 * ApplyGeometry, whose undo entries PushUndoCoalesced merges.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

partial class DesignForm : Form {
  /// <summary>
  /// Lays controls left to right using a running x offset that every helper closure captures and
  /// advances.
  /// </summary>
  Panel BuildOptionsBar() {
    Panel bar = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Th.Bg2 };
    // For example, the first button sits at x 8 and the second at 43, because each button advances
    // x by 35 and each separator by 9.
    int x = 8;
    Action<string, string, Action> b = delegate (string iconId, string tipText, Action act) {
      IconBtn btn = new IconBtn(iconId, tipText, tips, act, 32) { Left = x, Top = 7 };
      bar.Controls.Add(btn); x += 35;
    };
    // The separator is a 1-pixel-wide label drawn in the stroke colour, which works as a thin
    // vertical divider between button groups.
    Action sep = delegate () {
      Label l = new Label { Left = x + 2, Top = 9, Width = 1, Height = 28, BackColor = Th.Stroke }; bar.Controls.Add(l); x += 9;
    };
    b("undo", "Annulla (Ctrl+Z)", Undo); b("redo", "Ripristina (Ctrl+Y)", Redo); sep();
    b("copy", "Copia (Ctrl+C)", CopySel); b("paste", "Incolla (Ctrl+V)", Paste); b("dup", "Duplica (Ctrl+D)", DuplicateSel); b("del", "Elimina (Canc)", DeleteSel); sep();
    b("group", "Raggruppa (Ctrl+G)", GroupSel); b("ungroup", "Separa gruppo", UngroupSel);
    // Z-order, align, distribute and flip all act on the current selection inside Edit, so each
    // click becomes one undoable step.
    b("front", "Porta in primo piano", delegate () { Edit(delegate () { Ops.ToFront(CurPage, cv.Sel); }, false); });
    b("back", "Porta sullo sfondo", delegate () { Edit(delegate () { Ops.ToBack(CurPage, cv.Sel); }, false); }); sep();
    // The align modes are numbered 0 to 5 in the order left, horizontal centre, right, top,
    // vertical middle, bottom.
    b("al_left", "Allinea a sinistra", delegate () { Edit(delegate () { Ops.Align(CurPage, cv.Sel, 0); }, false); });
    b("al_center", "Allinea al centro", delegate () { Edit(delegate () { Ops.Align(CurPage, cv.Sel, 1); }, false); });
    b("al_right", "Allinea a destra", delegate () { Edit(delegate () { Ops.Align(CurPage, cv.Sel, 2); }, false); });
    b("al_top", "Allinea in alto", delegate () { Edit(delegate () { Ops.Align(CurPage, cv.Sel, 3); }, false); });
    b("al_middle", "Allinea al centro verticale", delegate () { Edit(delegate () { Ops.Align(CurPage, cv.Sel, 4); }, false); });
    b("al_bottom", "Allinea in basso", delegate () { Edit(delegate () { Ops.Align(CurPage, cv.Sel, 5); }, false); });
    b("dist_h", "Distribuisci in orizzontale (3 o piu' oggetti)", delegate () { Edit(delegate () { Ops.Distribute(CurPage, cv.Sel, true); }, false); });
    b("dist_v", "Distribuisci in verticale", delegate () { Edit(delegate () { Ops.Distribute(CurPage, cv.Sel, false); }, false); });
    b("flip_h", "Specchia in orizzontale", delegate () { Edit(delegate () { Ops.Flip(cv.Sel, true); }, false); });
    b("flip_v", "Specchia in verticale", delegate () { Edit(delegate () { Ops.Flip(cv.Sel, false); }, false); }); sep();
    // The boolean operations pass an index from 0 to 3 to PathOp, which manages its own undo
    // instead of going through Edit.
    b("pb_union", "Unisci le forme selezionate in una sola", delegate () { PathOp(0); });
    b("pb_minus", "Sottrai: toglie le forme sopra dalla forma sotto", delegate () { PathOp(1); });
    b("pb_intersect", "Interseca: tiene solo la parte comune", delegate () { PathOp(2); });
    b("pb_divide", "Dividi: spezza le forme sovrapposte in tutti i pezzi", delegate () { PathOp(3); });
    b("pb_break", "Scomponi: separa i sotto-tracciati (e i fori) in oggetti distinti", delegate () { BreakApart(); }); sep();
			// Each pair places a 16-pixel label and then the number box, and advances x by 16 + w
			// + 4, which is 84 for a width of 64. The box range and two decimals match the limits
			// that Clamp enforces.
			Func<string, int, NumericUpDown> pair = delegate (string lbl, int w) {
			  Label l = new Label { Text = lbl, Left = x, Top = 16, Width = 16, ForeColor = Th.Text, TextAlign = ContentAlignment.MiddleRight }; bar.Controls.Add(l);
			  NumericUpDown n = new NumericUpDown { Left = x + 16, Top = 12, Width = w, Minimum = -99999, Maximum = 99999, DecimalPlaces = 2, BackColor = Th.Panel, ForeColor = Th.Text, TabStop = false };
			  x += 16 + w + 4; bar.Controls.Add(n); return n;
			}; nX = pair("X", 64); nY = pair("Y", 64); nW = pair("L", 64); nH = pair("A", 64); nRot = pair("°", 54);
    // One handler serves all five fields, and ApplyGeometry uses the sender to tell whether
    // position, size or rotation changed.
    EventHandler ch = delegate (object s, EventArgs e) { ApplyGeometry(s); };
    nX.ValueChanged += ch; nY.ValueChanged += ch; nW.ValueChanged += ch; nH.ValueChanged += ch; nRot.ValueChanged += ch;
    sep();
    // The toggle buttons keep their own Checked state, and their actions copy it to the canvas, so
    // the button and the canvas flag stay in step.
    snapBtn = new IconBtn("snap", "Calamita (guide, margini e altri oggetti)", tips, delegate () { cv.Snap = snapBtn.Checked; }, 32) { Left = x, Top = 7, Toggle = true, Checked = true }; bar.Controls.Add(snapBtn); x += 35;
    gridBtn = new IconBtn("grid", "Griglia", tips, delegate () { cv.ShowGrid = gridBtn.Checked; cv.Invalidate(); }, 32) { Left = x, Top = 7, Toggle = true }; bar.Controls.Add(gridBtn); x += 35;
    guidesBtn = new IconBtn("guides", "Mostra guide, margini e colonne", tips, delegate () {
      cv.ShowGuides = cv.ShowMargins = guidesBtn.Checked; cv.Invalidate();
    }, 32) { Left = x, Top = 7, Toggle = true, Checked = true }; bar.Controls.Add(guidesBtn); x += 35;
    lockGuidesBtn = new IconBtn("guides_lock", "Guide bloccate: impedisce di spostare o eliminare le guide trascinandole", tips, delegate () {
      SetGuidesLocked(lockGuidesBtn.Checked);
    }, 32) { Left = x, Top = 7, Toggle = true, Checked = Cfg.GetInt("guidesLocked", 0) == 1 }; bar.Controls.Add(lockGuidesBtn); x += 35;
    bar.Controls.Add(new IconBtn("fit", "Adatta la pagina", tips, delegate () { cv.FitPage(); }, 32) { Left = x, Top = 7 });
    return bar;
  }

  /// <summary>
  /// Persists the lock and pushes it to the canvas, the menu item and the toolbar button. The null
  /// checks allow this to run before those controls exist.
  /// </summary>
  void SetGuidesLocked(bool locked) {
    Cfg.Set("guidesLocked", locked ? 1 : 0);
    if (cv != null) { cv.GuidesLocked = locked; cv.Invalidate(); }
    if (lockGuidesMenu != null) lockGuidesMenu.Checked = locked;
    if (lockGuidesBtn != null) { lockGuidesBtn.Checked = locked; lockGuidesBtn.Invalidate(); }
  }

  /// <summary>
  /// Commits pending text, abandons any pen path in progress and leaves node mode before the tool
  /// changes, so no half-finished edit carries over into the new tool.
  /// </summary>
  void SetTool(Tool t) {
    if (cv != null) {
      cv.CommitEdit(); cv.PenCancel();
      if (t != Tool.Node) cv.ClearNodeMode();
      cv.Tool = t;
      cv.Cursor = t == Tool.Select ? Cursors.Default : (t == Tool.Hand ? Cursors.Hand : Cursors.Cross);
      // Switching to the node tool enters node editing right away when exactly one shape is
      // selected. Otherwise node mode waits for a selection.
      if (t == Tool.Node && cv.Sel.Count == 1 && cv.Sel[0] is ShapeObj) cv.EnterNode((ShapeObj)cv.Sel[0]);
      cv.Invalidate();
    }
    // Exactly one tool button ends up checked, the one whose key equals the new tool.
    foreach (KeyValuePair<Tool, IconBtn> kv in toolBtns) { kv.Value.Checked = kv.Key == t; kv.Value.Invalidate(); }
  }

  /// <summary>
  /// Spread mode changes what the canvas and the strip show, so the page is refitted and the
  /// strip's layout and position are recomputed.
  /// </summary>
  public void SetSpread(bool on) {
    cv.CommitEdit(); cv.Spread = on; cv.FitPage(); strip.Invalidate();
    UpdatePageStripLayout();
    PositionCollapsedPageStrip();
  }

  /// <summary>
  /// The collapsed strip floats at the bottom left, sized to one page thumbnail. The expanded strip
  /// docks to the bottom at a height of 118.
  /// </summary>
  public void UpdatePageStripLayout() {
    if (strip == null || bottomBar == null || toolBar == null) return;
    SuspendLayout();
    if (strip.Collapsed) {
      strip.Dock = DockStyle.None;
      strip.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
      strip.Size = new Size(strip.SinglePageWidth, strip.CollapsedHeight);
    } else {
      // Under Mono setting Anchor drops the dock, so it is left alone on a strip already docked.
      if (strip.Dock != DockStyle.Bottom) strip.Anchor = AnchorStyles.None;
      strip.Dock = DockStyle.Bottom;
      strip.Height = 118;
    }
    // Layout is suspended while Dock, Anchor and Size change together, so the form lays out once
    // with the final values.
    ResumeLayout(true);
    if (strip.Collapsed) {
      PositionCollapsedPageStrip();
      // The collapsed strip is not docked, so it is brought to the front to draw over the work
      // area.
      strip.BringToFront();
    } else {
      // WinForms docks controls in z-order, so bringing the work area to the front has it laid out
      // after the docked strip, taking the space that is left.
      workArea.BringToFront();
      PerformLayout();
    }
    cv.Invalidate(); side.Invalidate();
  }

  /// <summary>
  /// Sits the collapsed strip at the left edge with its bottom touching the bottom bar's top. For
  /// example, with bottomBar.Top at 600 and a strip height of 40, its top is 560.
  /// </summary>
  void PositionCollapsedPageStrip() {
    if (strip == null || !strip.Collapsed || bottomBar == null || toolBar == null) return;
    strip.Width = strip.SinglePageWidth;
    strip.Location = new Point(0, bottomBar.Top - strip.Height);
  }

  /// <summary>
  /// Records which page was in view, the next object id and the master-editing flag alongside the
  /// JSON, so that a restore also returns the view and the id counter.
  /// </summary>
  UndoState CaptureUndo(UndoScope scope, int pageIndex) {
    UndoState s = new UndoState();
    s.Scope = scope;
    s.PageIndex = pageIndex;
    s.ViewPage = PageIdx;
    s.NextId = Doc.NextId;
    s.WasEditingMaster = EditingMaster;
    s.Json = scope == UndoScope.Document ? Doc.StateJson()
      : (scope == UndoScope.Master ? Js.Write(Doc.EditMaster.ToObj()) : Js.Write(Doc.Pages[pageIndex].ToObj()));
    return s;
  }
  /// <summary>
  /// When a master is being edited, or the page did not come from an editable PDF, the whole
  /// document is snapshotted. Otherwise only the current page is.
  /// </summary>
  void PushUndo() { PushUndo(EditingMaster || !CurPage.FromEditablePdf ? UndoScope.Document : UndoScope.Page); }
  void PushUndoFull() { PushUndo(UndoScope.Document); }
  /// <summary>
  /// The stack keeps at most 80 entries, dropping the oldest first, and any new entry clears the
  /// redo history.
  /// </summary>
  void PushUndo(UndoScope scope) { undo.Add(CaptureUndo(scope, PageIdx)); if (undo.Count > 80) undo.RemoveAt(0); redo.Clear(); }
  public void PushUndoPublic() { PushUndoFull(); }

  /// <summary>
  /// The Document scope reloads everything. The Master scope replaces the master at EditIdx,
  /// clamped into range. The Page scope replaces the one recorded page.
  /// </summary>
  void Restore(UndoState s) {
    if (s.Scope == UndoScope.Document) Doc.LoadState(Js.Obj(Js.Parse(s.Json)), false);
    else if (s.Scope == UndoScope.Master) {
      Doc.Masters[Math.Max(0, Math.Min(Doc.EditIdx, Doc.Masters.Count - 1))] = Page.FromObj(Js.Parse(s.Json));
      Doc.NextId = s.NextId;
    } else {
      Doc.Pages[s.PageIndex] = Page.FromObj(Js.Parse(s.Json)); Doc.NextId = s.NextId;
    }
    // The view page is clamped because a document restore can leave fewer pages. The selection and
    // the strip's cached thumbnails are reset, because they may refer to objects that were
    // replaced.
    PageIdx = Math.Max(0, Math.Min(Doc.Pages.Count - 1, s.ViewPage)); cv.PageIdx = PageIdx; cv.Doc = Doc; cv.EditingMaster = EditingMaster = s.WasEditingMaster; cv.SetSel(new Obj[0]); strip.ClearAll();
    PositionCollapsedPageStrip();
    cv.Invalidate(); dirty = true; UpdateTitle(); BuildProps(); TakeFrameSnap();
  }
  /// <summary>
  /// The current state is captured in the scope and page of the entry being undone, so the matching
  /// redo entry restores exactly the same region.
  /// </summary>
  void Undo() { cv.CommitEdit(); if (undo.Count == 0) return; UndoState prev = undo[undo.Count - 1]; redo.Add(CaptureUndo(prev.Scope, prev.PageIndex)); undo.RemoveAt(undo.Count - 1); Restore(prev); }
  void Redo() { if (redo.Count == 0) return; UndoState next = redo[redo.Count - 1]; undo.Add(CaptureUndo(next.Scope, next.PageIndex)); redo.RemoveAt(redo.Count - 1); Restore(next); }

  /// <summary>Applica una modifica al documento: registra l'undo, esegue la modifica,
  /// aggiorna titolo e pannelli e tiene nella selezione solo gli oggetti ancora presenti
  /// nella pagina corrente (anche dentro un gruppo).</summary>
  public void Edit(Action a, bool wholeDocument = false) {
    cv.CommitEdit();
    if (wholeDocument) PushUndoFull(); else PushUndo();
    a();
    OnDocChanged();
    // Keeps only the selected objects that are still top-level on the current page or direct
    // children of a top-level group there. Objects deleted or replaced by the action drop out.
    cv.SetSel(cv.Sel.Where(delegate (Obj o) { return CurPage.Items.Contains(o) || CurPage.Items.OfType<GroupObj>().Any(delegate (GroupObj gr) { return gr.Kids.Contains(o); }); }).ToList());
  }

  void OnDocChanged() {
    dirty = true;
    // Stopping and restarting the settle timer restarts its interval on every change, so its tick
    // comes only after edits pause.
    UpdateTitle(); settle.Stop(); settle.Start();
    UpdateGeometryFields(); RefreshProps(); cv.Invalidate();
  }

  void OnSelectionChanged() {
    // A new selection (undo and redo clear it too) ends the coalescing of panel edits.
    lastKey = "";
    BuildPropsIfNeeded();
    UpdateGeometryFields(); UpdateStatus();
  }

  void ToggleAnim() {
    // Animation mode is a document-wide flag, so a full snapshot is taken before it flips.
    PushUndoFull();
    Doc.Anim = !Doc.Anim;
    ApplyAnimView();
    dirty = true;
    BuildProps(); UpdateStatus();
    status.Text = Doc.Anim ? "Animazione attiva: ogni pagina e' un fotogramma; imposta il tempo dal fotogramma precedente nel pannello a destra. Esporta SVG la salva animata." : "Animazione spenta: le pagine tornano pagine.";
  }

  public void PreviewAnim() {
    cv.CommitEdit(); SyncFrames();
    // A preview needs at least two pages, because each page is one frame.
    if (Doc.Pages.Count < 2) { MessageBox.Show(this, "Servono almeno due pagine (fotogrammi): aggiungi pagine dal menu Pagina.", "ObnoVik"); return; }
    using (AnimPreviewForm f = new AnimPreviewForm(Doc)) f.ShowDialog(this);
  }

  void UpdateStatus() {
    // The page number is shown 1-based, and the page size is rounded to whole millimetres.
    pageInfo.Text = (EditingMaster ? "Pagina master" : ((Doc.Anim ? "Fotogramma " : "Pagina ") + (PageIdx + 1) + " di " + Doc.Pages.Count))
      + "   |   " + Math.Round(Units.ToMm(CurPage.W)) + " x " + Math.Round(Units.ToMm(CurPage.H)) + " mm"
      + "   |   " + cv.Sel.Count + " selezionati";
  }

  void UpdateTitle() {
    // The file name comes from the saved path first, then the PDF source, then the SVG source, and
    // an asterisk marks unsaved changes.
    Text = "ObnoVik - " + Doc.Title + (filePath != null ? " (" + Path.GetFileName(filePath) + ")" : (pdfSource != null ? " (" + Path.GetFileName(pdfSource) + ")" : (svgSource != null ? " (" + Path.GetFileName(svgSource) + ")" : ""))) + (dirty ? " *" : "");
  }

  /// <summary>
  /// A single non-group object reports its own X, Y, W and H. Several objects, or a group, report
  /// the union of their page bounds. For example, boxes at (0,0,10,10) and (20,5,10,10) give
  /// (0,0,30,15).
  /// </summary>
  RectangleF SelRect() {
    if (cv.Sel.Count == 0) return RectangleF.Empty;
    if (cv.Sel.Count == 1 && !(cv.Sel[0] is GroupObj)) { Obj o0 = cv.Sel[0]; return new RectangleF((float)o0.X, (float)o0.Y, (float)o0.W, (float)o0.H); }
    return cv.Sel.Select(delegate (Obj o) { return o.PageBounds(); }).Aggregate(delegate (RectangleF a, RectangleF b) { return RectangleF.Union(a, b); });
  }

  void UpdateGeometryFields() {
    // The updating flag makes ApplyGeometry ignore the ValueChanged events fired while the fields
    // are filled in here.
    updating = true;
    bool has = cv.Sel.Count > 0;
    foreach (NumericUpDown n in new NumericUpDown[] { nX, nY, nW, nH, nRot }) n.Enabled = has;
    if (has) {
      RectangleF r = SelRect();
      nX.Value = Clamp(Units.ToMm(r.X)); nY.Value = Clamp(Units.ToMm(r.Y)); nW.Value = Clamp(Units.ToMm(r.Width)); nH.Value = Clamp(Units.ToMm(r.Height));
      nRot.Value = Clamp(cv.Sel.Count == 1 ? cv.Sel[0].Rot : 0);
      // Rotation can be edited only for a single object that is not a group.
      nRot.Enabled = cv.Sel.Count == 1 && !(cv.Sel[0] is GroupObj);
    }
    updating = false; UpdateStatus();
  }
  /// <summary>
  /// Rounds to two decimals and clamps to ±99999, the range of the number boxes. Setting a Value
  /// outside Minimum and Maximum throws, so 123456.7 becomes 99999 and 3.14159 becomes 3.14.
  /// </summary>
  static Decimal Clamp(double v) { return (Decimal)Math.Max(-99999, Math.Min(99999, Math.Round(v, 2))); }

  void ApplyGeometry(object sender) {
    if (updating || cv.Sel.Count == 0) return;
    PushUndoCoalesced("geo");
    RectangleF r = SelRect();
    // Field values are in millimetres and are converted back to document units before they are
    // applied.
    double nx = Units.FromMm((double)nX.Value), ny = Units.FromMm((double)nY.Value);
    double nw = Units.FromMm((double)nW.Value), nh = Units.FromMm((double)nH.Value);
    if (sender == nRot) {
      if (cv.Sel.Count == 1) cv.Sel[0].Rot = (double)nRot.Value;
    } else if (cv.Sel.Count == 1 && !(cv.Sel[0] is GroupObj)) {
      Obj o = cv.Sel[0];
      // For a single object, a change to X or Y writes both coordinates, and a change to width or
      // height writes both sizes, with a floor of 0.5 units. Setting a text's height by hand turns
      // off its automatic height.
      if (sender == nX || sender == nY) { o.X = nx; o.Y = ny; }
      else { o.SetSize(Math.Max(0.5, nw), Math.Max(0.5, nh)); if (o is TextObj && sender == nH) ((TextObj)o).AutoH = false; }
    } else {
      if (sender == nX || sender == nY) {
        // Several objects move together by the offset between the typed position and the current
        // union box.
        foreach (Obj o in cv.Sel) o.Move(nx - r.X, ny - r.Y);
      } else {
        // Scale factors are the typed size over the current size, and a zero-sized side keeps a
        // factor of 1. For example, a width of 100 changed to 150 gives 1.5, applied about the
        // box's top-left corner with a floor of 0.01.
        double sx = r.Width > 0 ? nw / r.Width : 1, sy = r.Height > 0 ? nh / r.Height : 1;
        foreach (Obj o in cv.Sel) o.ScaleAbout(r.X, r.Y, Math.Max(0.01, sx), Math.Max(0.01, sy));
      }
    }
    dirty = true; UpdateTitle(); cv.Invalidate();
    settle.Stop(); settle.Start();
  }

  public void PushUndoCoalesced(string key) {
    // A repeat of the same key within 1500 ms of the previous push only slides the window forward,
    // so edits at 0, 1000 and 2000 ms produce one undo entry.
    if (key == lastKey && (DateTime.Now - lastPush).TotalMilliseconds < 1500) { lastPush = DateTime.Now; }
    else { lastKey = key; lastPush = DateTime.Now; PushUndo(); }
  }

  /// <summary>
  /// The internal clipboard holds clones, so later edits to the originals do not change what gets
  /// pasted.
  /// </summary>
  void CopySel() { cv.CommitEdit(); clipboard = Ops.TopLevelOrdered(CurPage, cv.Sel).Select(delegate (Obj o) { return o.Clone(); }).ToList(); }
  void Paste() {
    if (clipboard.Count == 0) {
      // With nothing copied internally, the command falls back to an image on the system clipboard
      // and places it as a bitmap.
      if (Clipboard.ContainsImage()) { using (Image img = Clipboard.GetImage()) PlaceBitmap(new Bitmap(img), null, "Immagine", ""); }
      return;
    }
    Edit(delegate () {
      List<Obj> add = new List<Obj>();
      // Each paste clones again and assigns fresh ids, so repeated pastes give independent
      // objects, each shifted 12 units right and down from the copied position.
      foreach (Obj src in clipboard) { Obj c = src.Clone(); Ops.ReId(Doc, c); c.Move(12, 12); CurPage.Items.Add(c); add.Add(c); }
      cv.SetSel(add);
    }, false);
  }
  void DuplicateSel() {
    if (cv.Sel.Count == 0) return;
    Edit(delegate () {
      List<Obj> add = new List<Obj>();
      PointF off = cv.DuplicateOffset;
      // Duplicates get new ids and the canvas's duplicate offset, and they become the new
      // selection.
      foreach (Obj src in Ops.TopLevelOrdered(CurPage, cv.Sel)) { Obj c = src.Clone(); Ops.ReId(Doc, c); c.Move(off.X, off.Y); CurPage.Items.Add(c); add.Add(c); }
      cv.SetSel(add);
    }, false);
  }
  void DeleteSel() {
    if (cv.Sel.Count == 0) return;
    // Iterates over a copy of the selection while removing objects from the page.
    // A selected object inside a top-level group is removed from that group.
    Edit(delegate () { foreach (Obj o in cv.Sel.ToList()) { CurPage.Items.Remove(o); foreach (GroupObj gr in CurPage.Items.OfType<GroupObj>()) gr.Kids.Remove(o); } cv.SetSel(new Obj[0]); }, false);
  }
  /// <summary>
  /// Grouping needs at least two selected objects, and the new group becomes the only selection
  /// when Ops.Group returns one.
  /// </summary>
  void GroupSel() { if (cv.Sel.Count < 2) return; Edit(delegate () { GroupObj g = Ops.Group(Doc, CurPage, cv.Sel); if (g != null) cv.SelectOnly(g); }, false); }
  void UngroupSel() { Edit(delegate () { cv.SetSel(Ops.Ungroup(CurPage, cv.Sel)); }, false); }

  /// <summary>Booleane sulle forme (indice 0..3 = unisci/sottrai/interseca/dividi).
  /// L'undo resta registrato solo se l'operazione riesce.</summary>
  void PathOp(int op) {
    // The undo entry is pushed before the operation, and it is removed again if the operation
    // returns nothing, so a failed operation leaves no empty step behind.
    cv.CommitEdit();
    if (cv.Sel.Count < 2) { status.Text = "Seleziona almeno due forme."; return; }
    string err = null; List<Obj> outp = null;
    PushUndo();
    try { Cursor = Cursors.WaitCursor; outp = OpsPath.Run(Doc, CurPage, cv.Sel, op, PageIdx + 1, Doc.Pages.Count, out err); }
    catch (Exception ex) { err = ex.Message; }
    finally { Cursor = Cursors.Default; }
    // A failure shows the reported error, or a generic message when none was given. Divide reports
    // how many pieces it created.
    if (outp == null) { if (undo.Count > 0) undo.RemoveAt(undo.Count - 1); status.Text = err ?? "Operazione non riuscita."; }
    else { dirty = true; UpdateTitle(); cv.SetSel(outp); OnDocChanged(); status.Text = (op == 3 ? outp.Count + " pezzi creati." : "Fatto."); }
  }

  /// <summary>Scomponi: spezza ogni forma selezionata nei suoi sotto-tracciati e fori.</summary>
  void BreakApart() {
    // Break-apart keeps its undo entry without any check of the result.
    cv.CommitEdit(); if (cv.Sel.Count == 0) return;
    PushUndo();
    List<Obj> outp = OpsPath.BreakApart(Doc, CurPage, cv.Sel);
    dirty = true; UpdateTitle(); cv.SetSel(outp); OnDocChanged(); status.Text = outp.Count + " oggetti.";
  }
  /// <summary>
  /// Each object's lock is inverted on its own, so in a mixed selection the locked objects unlock
  /// and the unlocked ones lock.
  /// </summary>
  void ToggleLock() { Edit(delegate () { foreach (Obj o in cv.Sel) o.Locked = !o.Locked; }, false); }

  /// <summary>Trasforma i testi selezionati in tracciati.</summary>
  void TextToCurves() {
    // The texts are collected before Edit runs, because the replacements change the selection
    // while the loop is going.
    List<TextObj> ts = cv.Sel.OfType<TextObj>().ToList(); if (ts.Count == 0) return;
    Edit(delegate () {
      foreach (TextObj t in ts) {
        // The outline takes the text's place, on the page or in its group; a text with no outline
        // stays. SelectOnly runs once per text, so only the last outline ends up selected.
        ShapeObj shp = Ops.TextToShape(Doc, t, PageIdx + 1, Doc.Pages.Count); if (shp == null) continue;
        // The owning list is either the page's top-level items or the children of the top-level
        // group that holds the text, so the outline keeps the text's position in the stacking
        // order.
        List<Obj> owner = CurPage.Items.Contains(t) ? CurPage.Items : CurPage.Items.OfType<GroupObj>().First(delegate (GroupObj gr) { return gr.Kids.Contains(t); }).Kids;
        owner[owner.IndexOf(t)] = shp; cv.SelectOnly(shp);
      }
    }, false);
  }

  void OnFormKeyDown(object s, KeyEventArgs e) {
    // Shortcuts are ignored while text is being typed on the canvas or in a text or number field.
    if (cv.IsEditingText || ActiveControl is TextBox || ActiveControl is NumericUpDown) return;
    // Holding Space turns on temporary hand panning, and SuppressKeyPress stops the space from
    // reaching other controls.
    if (e.KeyCode == Keys.Space) { cv.SetSpacePan(true); e.Handled = true; e.SuppressKeyPress = true; return; }
    // With the node tool active, Delete is left unhandled here.
    if (e.KeyCode == Keys.Delete && cv.Tool != Tool.Node) { DeleteSel(); e.Handled = true; return; }
    if ((e.KeyCode == Keys.PageUp || e.KeyCode == Keys.PageDown) && !e.Control && !e.Alt) {
      // The strip picks the target page for Page Up or Page Down. A negative result means there is
      // no page to move to.
      int navTarget = strip.NavTarget(e.KeyCode == Keys.PageUp ? -1 : 1);
      if (navTarget >= 0) SelectPage(navTarget);
      e.Handled = true; e.SuppressKeyPress = true; return;
    }
    // Single-letter tool keys work only without Ctrl or Alt, leaving those combinations to menu
    // shortcuts. Unmatched keys return without setting Handled.
    if (e.Control || e.Alt) return;
    switch (e.KeyCode) {
      case Keys.V: SetTool(Tool.Select); break; case Keys.A: SetTool(Tool.Node); break; case Keys.H: SetTool(Tool.Hand); break;
      case Keys.T: SetTool(Tool.Text); break;
      case Keys.L: SetTool(Tool.Ellipse); break;
      case Keys.M: SetTool(Tool.Rect); break; case Keys.P: SetTool(Tool.Pen); break;
      case Keys.OemBackslash: SetTool(Tool.Line); break;
      case Keys.Z: SetTool(Tool.Zoom); break; case Keys.I: SetTool(Tool.Image); break;
      default: return;
    }
    e.Handled = true;
  }
  void OnFormKeyUp(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Space) cv.SetSpacePan(false); }

  public void SelectPage(int i) {
    // Selecting a page always leaves master editing, and the previous master state is passed to
    // the canvas's ChangePage.
    cv.CommitEdit(); SyncFrames(); EditingMaster = false;
    PageIdx = Math.Max(0, Math.Min(Doc.Pages.Count - 1, i));
    bool wasMaster = cv.EditingMaster; cv.EditingMaster = false;
    cv.ChangePage(PageIdx, wasMaster);
    cv.SetSel(new Obj[0]); strip.EnsureVisible(PageIdx);
    PositionCollapsedPageStrip();
    strip.Invalidate(); BuildProps(); UpdateStatus();
  }
  public void AddPage() {
    PushUndoFull();
    Page src = CurPage;
    // A new page copies the current page's size, margins, columns, background, master and timing
    // settings, but none of its objects.
    Page np = new Page { W = src.W, H = src.H, MTop = src.MTop, MBottom = src.MBottom, MLeft = src.MLeft, MRight = src.MRight, Cols = src.Cols, Gutter = src.Gutter, Bg = src.Bg, UseMaster = src.UseMaster, MasterIdx = src.MasterIdx, Dt = src.Dt };
    // In animation mode the new frame starts as a clone of the current frame, easing included, so
    // motion can continue from it.
    if (Doc.Anim) { np = CloneFrame(src); np.Ease = src.Ease; }
    // The page is inserted right after the current one and then selected.
    Doc.Pages.Insert(PageIdx + 1, np);
    dirty = true; SelectPage(PageIdx + 1); UpdateTitle();
  }

  /// <summary>
  /// Takes a snapshot only in animation mode, recording the bounds and rotation of each first-page
  /// object, keyed by its link id.
  /// </summary>
  void TakeFrameSnap() {
    frameSnap = null; frameSnapPage = null;
    if (!Doc.Anim || Doc.Pages.Count == 0) return;
    Page tmpl = Doc.Pages[0];
    frameSnap = new Dictionary<int, FrameSnap>();
    frameSnapPage = tmpl;
    foreach (Obj o in tmpl.Items) {
      // An object with no link is given its own id as its link, so it has a key to be matched by.
      if (o.Link == 0) o.Link = o.Id;
      frameSnap[o.Link] = new FrameSnap { B = o.PageBounds(), Rot = o.Rot };
    }
  }

  /// <summary>
  /// Values within 0.01 count as equal, and SameBox applies this tolerance to each of the four box
  /// values.
  /// </summary>
  static bool Near(double a, double b) { return Math.Abs(a - b) < 0.01; }
  static bool SameBox(RectangleF a, RectangleF b) { return Near(a.X, b.X) && Near(a.Y, b.Y) && Near(a.Width, b.Width) && Near(a.Height, b.Height); }
}
