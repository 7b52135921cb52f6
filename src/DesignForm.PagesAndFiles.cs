/*
 * Manages pages, whole documents and the rows of the properties side panel for the design form. In
 * animation mode each page is a frame, and objects on the first page are mirrored onto later
 * frames through shared Link values. SyncFrames compares the first page against the snapshot that
 * TakeFrameSnap stores in frameSnap, and it refreshes that snapshot on every call. Panel rows
 * register a refresher that writes model values back into the control while the updating flag is
 * set, and they send user changes through Edit, which pushes undo before the change runs. Saving
 * picks the native, PDF or SVG writer from filePath, pdfSource, svgSource and the file extension.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

partial class DesignForm : Form {
  /// <summary>
  /// Copies changes made on the first frame onto its twins on later frames. Example: an object
  /// whose snapshot box starts at X 10 is moved to X 30. Any twin whose bounds and rotation still
  /// equal the snapshot follows it. A twin that was already moved on its own frame no longer
  /// matches the snapshot and is left where it is.
  /// </summary>
  void SyncFrames() {
    // The snapshot is dropped so that the next call in animation mode takes a fresh baseline
    // through the branch below, not a stale comparison.
    if (!Doc.Anim || Doc.Pages.Count == 0) { frameSnap = null; return; }
    // There is no baseline for a missing snapshot or a different first page, so the call only
    // records the current state and propagates nothing.
    if (frameSnap == null || frameSnapPage != Doc.Pages[0]) { TakeFrameSnap(); return; }
    bool changed = false;
    foreach (Obj o in Doc.Pages[0].Items) {
      // An unlinked object becomes the root of its own link group, so its twins can be found by
      // its Id.
      if (o.Link == 0) o.Link = o.Id;
      RectangleF nb = o.PageBounds();
      // An object with no snapshot entry was added to the first frame since the last snapshot. It
      // is copied to every later frame that does not already hold a twin.
      FrameSnap s; if (!frameSnap.TryGetValue(o.Link, out s)) {
        for (int k = 1; k < Doc.Pages.Count; k++) {
          var pg = Doc.Pages[k];
          if (pg.Items.Any(x => x.Link == o.Link)) continue;     // gia' presente su questa pagina: non sovrascrivere
          // ReId gives the clone a new id, and CopyLinks then restores the link values on the
          // clone and its kids so they stay twins of the source.
          var cp = o.Clone(); Ops.ReId(Doc, cp); CopyLinks(o, cp); pg.Items.Add(cp); changed = true;
        }
      } else if (!SameBox(s.B, nb) || !Near(s.Rot, o.Rot)) {
        // Twins are touched only when the box or the rotation differs from the snapshot.
        for (int k = 1; k < Doc.Pages.Count; k++)
          foreach (Obj c in Doc.Pages[k].Items)
            if (c.Link == o.Link && SameBox(c.PageBounds(), s.B) && Near(c.Rot, s.Rot)) {
              // A group is shifted by the change in page bounds: 30 - 10 moves it 20 to the right.
              // Any other object copies position and rotation, and it is resized only when its
              // width or height actually differs.
              if (c is GroupObj) c.Move(nb.X - s.B.X, nb.Y - s.B.Y);
              else { c.X = o.X; c.Y = o.Y; if (!Near(c.W, o.W) || !Near(c.H, o.H)) c.SetSize(o.W, o.H); c.Rot = o.Rot; }
              changed = true;
            }
      }
    }
    // The snapshot is always refreshed, so the next call compares against the state just synced
    // and not against older edits.
    TakeFrameSnap();
    // The page strip is cleared and repainted only when some later frame was changed.
    if (changed) { strip.ClearAll(); strip.Invalidate(); }
  }

  /// <summary>
  /// Gives b the link root of a (a.Link, or a.Id when a is unlinked), then walks group kids in
  /// pairs by index, stopping at the shorter kid list.
  /// </summary>
  static void CopyLinks(Obj a, Obj b) {
    b.Link = a.Link == 0 ? a.Id : a.Link;
    GroupObj ga = a as GroupObj, gb = b as GroupObj;
    if (ga != null && gb != null) for (int i = 0; i < ga.Kids.Count && i < gb.Kids.Count; i++) CopyLinks(ga.Kids[i], gb.Kids[i]);
  }

  /// <summary>
  /// Entering animation mode turns spread view off. userSpread remembers whether the strip had
  /// spread on, and that flag alone decides whether leaving animation turns spread back on for both
  /// the strip and the canvas. The final TakeFrameSnap gives SyncFrames a baseline.
  /// </summary>
  void ApplyAnimView() {
    if (Doc.Anim) {
      if (strip.Spread) { userSpread = true; strip.Spread = false; }   // spread corrente: piena larghezza, riattivato all'uscita
      cv.Spread = false;
    } else if (userSpread) { userSpread = false; strip.Spread = true; cv.Spread = true; }
    strip.AnimMode = Doc.Anim;
    cv.FitPage(); strip.Invalidate(); UpdatePageStripLayout(); PositionCollapsedPageStrip();
    TakeFrameSnap();
  }

  /// <summary>
  /// Before cloning, Doc.NextId is raised to one past the highest id in the source page, including
  /// group kids. Example: ids 5 and 9 with NextId 7 give NextId 10.
  /// </summary>
  Page CloneFrame(Page src) {
    Action<IEnumerable<Obj>> mark = null;
    mark = os => { foreach (var o in os) { if (o.Id >= Doc.NextId) Doc.NextId = o.Id + 1; if (o is GroupObj g) mark(g.Kids); } };
    mark(src.Items);
    var p = src.Clone();
    foreach (Obj o in p.Items) Ops.ReId(Doc, o);          // nuovo id: niente stato di selezione/link dell'originale
    Action<IList<Obj>, IList<Obj>> copyLinks = null; copyLinks = (a, b) => { for (int i = 0; i < a.Count && i < b.Count; i++) { b[i].Link = a[i].Link == 0 ? a[i].Id : a[i].Link; if (a[i] is GroupObj ga && b[i] is GroupObj gb) copyLinks(ga.Kids, gb.Kids); } };
    // Each object is matched to its source by index, so every object in the clone gets the link
    // root of the object it was copied from.
    copyLinks(src.Items, p.Items);                        // nel documento d'animazione: gli oggetti devono restare gemelli tra i fotogrammi
    return p;
  }

  /// <summary>
  /// A full undo snapshot is pushed before the new page exists. The copy is inserted right after
  /// the current page and then selected.
  /// </summary>
  void DuplicatePage() {
    PushUndoFull();
    // Animation documents use CloneFrame so the new frame's objects stay twins. Other documents
    // clone the page plainly and give every object a new id.
    var p = Doc.Anim ? CloneFrame(Doc.Pages[PageIdx]) : Doc.Pages[PageIdx].Clone();
    if (!Doc.Anim) foreach (Obj o in p.Items) Ops.ReId(Doc, o);  // nel doc di animazione link e gemelli vanno conservati
    Doc.Pages.Insert(PageIdx + 1, p);
    dirty = true; SelectPage(PageIdx + 1); UpdateTitle();
  }

  void DeletePage() { DeletePage(PageIdx); }

  /// <summary>
  /// An out-of-range index is ignored and the last remaining page cannot be deleted. Confirmation
  /// is asked only for a page that has items, and No is the default button.
  /// </summary>
  public void DeletePage(int index) {
    if (index < 0 || index >= Doc.Pages.Count) return;
    if (Doc.Pages.Count <= 1) { MessageBox.Show(this, "Il documento deve avere almeno una pagina.", "ObnoVik"); return; }
    // Pending canvas editing is committed before the undo snapshot, so that snapshot includes it.
    cv.CommitEdit();
    if (Doc.Pages[index].Items.Count > 0 && MessageBox.Show(this, "Eliminare la pagina " + (index + 1) + " e tutti gli elementi che contiene?", "Elimina pagina", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
    PushUndoFull();
    Doc.Pages.RemoveAt(index);
    // Example with 3 pages and the current page at 2: deleting page 0 selects page 1, because the
    // list shifts down. Deleting page 2 selects min(2, 1) = 1.
    dirty = true; strip.ClearAll(); SelectPage(index < PageIdx ? PageIdx - 1 : Math.Min(PageIdx, Doc.Pages.Count - 1)); UpdateTitle();
  }

  /// <summary>Sposta una pagina trascinata nella fascia in basso</summary>
  public void MovePage(int from, int to) {
    // No range check is made here. Because the page is removed before it is inserted, `to` is an
    // index in the shortened list: A,B,C moved from 0 to 2 gives B,C,A.
    var p = Doc.Pages[from]; Doc.Pages.RemoveAt(from); Doc.Pages.Insert(to, p);
    // The current page index follows the moved page, and it is set directly on the form and on the
    // canvas without going through SelectPage.
    PageIdx = to; cv.PageIdx = to; dirty = true; strip.ClearAll(); PositionCollapsedPageStrip(); UpdateTitle(); UpdateStatus();
  }

  /// <summary>
  /// A new menu is built on each call, and its items act on the current page.
  /// </summary>
  public void PageMenu(Control c, Point pt) {
    var m = new ContextMenuStrip { Renderer = new DarkRenderer(), BackColor = Th.Bg2, ForeColor = Th.Text, ShowImageMargin = false };
    m.Items.Add("Aggiungi pagina dopo", null, (s, e) => AddPage());
    m.Items.Add("Duplica pagina", null, (s, e) => DuplicatePage());
    m.Items.Add("Elimina pagina", null, (s, e) => DeletePage());
    // Dispose is posted with BeginInvoke, not called inside Closed, so it runs only after the
    // closing event has finished.
    m.Closed += (s, e) => BeginInvoke(new Action(m.Dispose));
    m.Show(c, pt);
  }

  /// <summary>
  /// Pending edits are committed before switching between a page and its master.
  /// </summary>
  void ToggleMaster() {
    cv.CommitEdit();
    EditingMaster = !EditingMaster;
    // The page's master index is clamped into the masters list: MasterIdx 3 with 2 masters edits
    // master 1.
    if (EditingMaster) Doc.EditIdx = Math.Max(0, Math.Min(Doc.Pages[PageIdx].MasterIdx, Doc.Masters.Count - 1));
    // The master being edited takes the current page size on every toggle, in both directions.
    Doc.EditMaster.W = Doc.Pages[PageIdx].W; Doc.EditMaster.H = Doc.Pages[PageIdx].H;
    Doc.EditMaster.Bg = Color.Transparent;                 // lo sfondo della pagina fa da fondale, non una lastra opaca
    // The selection is cleared because selected objects belong to the surface that is being left.
    cv.EditingMaster = EditingMaster; cv.SetSel(new Obj[0]); cv.FitPage(); strip.Invalidate(); BuildProps(); UpdateStatus();
    status.Text = EditingMaster ? "Modifica della pagina master: gli oggetti compaiono dietro a tutte le pagine. Usa {p} e {n} nei testi per il numero di pagina." : "";
  }

  /// <summary>
  /// Margins, columns and gutter of the current page are copied to every page inside one
  /// whole-document undo step.
  /// </summary>
  void ApplyMarginsAll() {
    var s = Doc.Pages[PageIdx];
    Edit(() => {
      foreach (var p in Doc.Pages) { p.MTop = s.MTop; p.MBottom = s.MBottom; p.MLeft = s.MLeft; p.MRight = s.MRight; p.Cols = s.Cols; p.Gutter = s.Gutter; }
    }, true);
  }

  /// <summary>
  /// Returns true when the caller may go on. Yes returns the result of Save(false), so a failed or
  /// cancelled save stops the caller.
  /// </summary>
  bool ConfirmDiscard() {
    if (!dirty) return true;
    var r = MessageBox.Show(this, "Salvare le modifiche al documento?", "ObnoVik", MessageBoxButtons.YesNoCancel);
    if (r == DialogResult.Cancel) return false;
    if (r == DialogResult.Yes) return Save(false);
    return true;
  }

  void NewDoc() {
    if (!ConfirmDiscard()) return;
    using var f = UI.Dialog("Nuovo documento", 420, 340);
    bool animMode = false;
    TxtBtn bDoc = null, bAnim = null;
    var pDoc = new Panel { Left = 0, Top = 56, Width = 420, Height = 180, BackColor = Th.Bg1 };
    var pAnim = new Panel { Left = 0, Top = 56, Width = 420, Height = 180, BackColor = Th.Bg1, Visible = false };
    // setMode captures bDoc and bAnim, which are still null here. They are assigned on the next
    // lines, before any click can call it. The two panels share the same position, and setMode
    // shows only one of them.
    Action<bool> setMode = a => { animMode = a; bDoc.Primary = !a; bAnim.Primary = a; bDoc.Invalidate(); bAnim.Invalidate(); pDoc.Visible = !a; pAnim.Visible = a; };
    bDoc = new TxtBtn("Documento", () => setMode(false), 190, 30) { Left = 16, Top = 14, Primary = true };
    bAnim = new TxtBtn("SVG animato", () => setMode(true), 190, 30) { Left = 210, Top = 14 };
    f.Controls.Add(bDoc); f.Controls.Add(bAnim); f.Controls.Add(pDoc); f.Controls.Add(pAnim);
    // Modalita' Documento
    var pre = new DropBtn { Left = 16, Top = 24, Width = 380 };
    pre.Items.AddRange(Ops.PageNames); pre.Index = 0;
    pDoc.Controls.Add(UI.Lbl("Formato", 16, 0, 200, Th.Dim, Th.F9));
    pDoc.Controls.Add(pre);
    pDoc.Controls.Add(UI.Lbl("Pagine", 16, 74, 80, Th.Dim, Th.F9));
    var n = UI.Num(100, 71, 70, 1, 200, 4, 0); pDoc.Controls.Add(n);

    var ori = new DropBtn { Left = 200, Top = 68, Width = 196 };
    ori.Items.AddRange(new[] { "Verticale", "Orizzontale" }); ori.Index = 0;
    pDoc.Controls.Add(ori);
    pDoc.Controls.Add(UI.Lbl("Margini (mm)", 16, 118, 100, Th.Dim, Th.F9));
    var m = UI.Num(120, 115, 70, 0, 100, 12, 1); pDoc.Controls.Add(m);
    var lbW = UI.Lbl("Larghezza (mm)", 200, 74, 100, Th.Dim, Th.F9); var cw = UI.Num(310, 71, 86, 10, 3000, 210, 1);
    var lbH = UI.Lbl("Altezza (mm)", 200, 118, 100, Th.Dim, Th.F9); var chh = UI.Num(310, 115, 86, 10, 3000, 297, 1);
    foreach (Control c in new Control[] { lbW, cw, lbH, chh }) { c.Visible = false; pDoc.Controls.Add(c); }
    // The last preset is the custom one, which shows the width and height fields. Orientation is
    // hidden for custom and for square presets, where the two mm sides are equal.
    pre.Changed += (s, e) => { bool cc = pre.Index == Ops.PageNames.Length - 1; lbW.Visible = cw.Visible = lbH.Visible = chh.Visible = cc; ori.Visible = !cc && Ops.PageMm[pre.Index][0] != Ops.PageMm[pre.Index][1]; };
    // Modalita' SVG animato
    pAnim.Controls.Add(UI.Lbl("Formato", 16, 0, 200, Th.Dim, Th.F9));
    pAnim.Controls.Add(UI.Lbl("Personalizzato", 16, 26, 380, Th.Text, Th.F9));
    pAnim.Controls.Add(UI.Lbl("Larghezza (px)", 16, 74, 110, Th.Dim, Th.F9));
    var aw = UI.Num(130, 71, 90, 16, 8000, 800, 0); pAnim.Controls.Add(aw);
    pAnim.Controls.Add(UI.Lbl("Altezza (px)", 16, 118, 110, Th.Dim, Th.F9));
    var ah = UI.Num(130, 115, 90, 16, 8000, 600, 0); pAnim.Controls.Add(ah);

    var dc = new DialogClosure { f = f };
    f.Controls.Add(new TxtBtn("Crea", dc.Accept, 90, 28) { Left = 216, Top = 256, Primary = true });
    f.Controls.Add(new TxtBtn("Annulla", dc.Cancel, 90, 28) { Left = 312, Top = 256 });
    // The Tag holds the confirm callback (true = Crea), as the self-test drives it.
    f.Tag = (Action<bool>)(a => { if (a) dc.Accept(); else dc.Cancel(); }); f.ShowDialog(this);
    if (!dc.ok) return;
    // The new document's pages are emptied so that only the pages built below remain.
    var d = new Doc(); d.Pages.Clear();
    if (animMode) {
      d.Anim = true;
      // Example: 800 x 600 px becomes 600 x 450 pt.
      double wpx = (double)aw.Value * 0.75, hpx = (double)ah.Value * 0.75;     // le px dell'animazione sono CSS px, le unita' del documento sono i pt
      // An animation frame has zero margins and uses no master.
      d.Pages.Add(new Page { W = wpx, H = hpx, MTop = 0, MBottom = 0, MLeft = 0, MRight = 0, UseMaster = false });
      LoadDoc(d, null);
      status.Text = "Nuova animazione " + aw.Value + " x " + ah.Value + " px: disegna il primo fotogramma, poi aggiungi pagine (fotogrammi) e imposta il tempo dal precedente. Ctrl+S o Esporta SVG la salva animata.";
    } else {
      bool custom = pre.Index == Ops.PageNames.Length - 1;
      double w = custom ? Units.FromMm((double)cw.Value) : Units.FromMm(Ops.PageMm[pre.Index][0]);
      double h = custom ? Units.FromMm((double)chh.Value) : Units.FromMm(Ops.PageMm[pre.Index][1]);
      // Landscape swaps the preset sides: 210 x 297 mm becomes 297 x 210.
      if (!custom && ori.Index == 1) { double tmp = w; w = h; h = tmp; }
      double mm = Units.FromMm((double)m.Value);
      // Creates n identical pages with the same margin on all four sides.
      for (int i = 0; i < (int)n.Value; i++) d.Pages.Add(new Page { W = w, H = h, MTop = mm, MBottom = mm, MLeft = mm, MRight = mm });
      LoadDoc(d, null);
    }
  }

  /// <summary>
  /// Resets file paths, import sources, undo, redo, selection and master editing for the incoming
  /// document. The final ApplyAnimView sets the view for the document's mode and takes the frame
  /// snapshot.
  /// </summary>
  void LoadDoc(Doc d, string path) {
    Doc = d; filePath = path; pdfSource = null; svgSource = null; dirty = false; undo.Clear(); redo.Clear(); PageIdx = 0; EditingMaster = false;
    cv.Doc = Doc; cv.PageIdx = 0; cv.EditingMaster = false; cv.DuplicateOffset = new PointF(12, 12);
    cv.SetSel(new Obj[0]); strip.ClearAll(); PositionCollapsedPageStrip(); cv.FitPage(); UpdateTitle(); BuildProps(); UpdateStatus(); ApplyAnimView();
  }

  /// <summary>
  /// The file is routed by extension: .ndz loads natively, SVG and IDML have their own openers, and
  /// any other file is imported into a fresh empty document.
  /// </summary>
  void OpenDoc() {
    if (!ConfirmDiscard()) return;
    var f = new OpenFileDialog {
      Filter = "Documenti ObnoVik, InDesign IDML, PDF e SVG (*.ndz;*.idml;*.pdf;*.svg)|*.ndz;*.idml;*.pdf;*.svg|Documento ObnoVik (*.ndz)|*.ndz|InDesign IDML (*.idml)|*.idml|PDF (*.pdf)|*.pdf|SVG (*.svg)|*.svg|Tutti i file importabili|*.ndz;*.idml;*.svg;*.svgz;*.ai;*.pdf;*.png;*.jpg;*.jpeg",
      InitialDirectory = Cfg.GetStr("lastDir", "") == "" ? null : Cfg.GetStr("lastDir", "")
    };
    try {
      if (f.ShowDialog(this) != DialogResult.OK) return;
      // The folder is remembered before loading, so it is kept even when loading fails.
      Cfg.Set("lastDir", Path.GetDirectoryName(f.FileName));
      try {
        if (f.FileName.EndsWith(".ndz", StringComparison.OrdinalIgnoreCase)) LoadDoc(Doc.Load(f.FileName), f.FileName);
        else if (IsSvgPath(f.FileName)) OpenSvgDocument(f.FileName);   // SVG: gli oggetti restano modificabili e devono riesportare intatti
        else if (f.FileName.EndsWith(".idml", StringComparison.OrdinalIgnoreCase)) OpenIdmlDocument(f.FileName);
        else { LoadDoc(new Doc(), null); ImportFile(f.FileName, null); }  // AI/PDF/immagine come nuovo documento
      } catch (Exception ex) { MessageBox.Show(this, ex.Message, "ObnoVik"); }
    } finally { f.Dispose(); }
  }

  static bool IsSvgPath(string p) { string x = Path.GetExtension(p).ToLowerInvariant(); return x == ".svg" || x == ".svgz"; }

  /// <summary>
  /// When this saves over the SVG the document was opened from, that file is first copied once to
  /// "name (originale).svg". Later saves leave the copy alone.
  /// </summary>
  bool SaveSvg(string path) {
    try {
      cv.CommitEdit(); Cursor = Cursors.WaitCursor;
      // due SVG distinti non devono sovrascriversi: l'originale viene copiato al primo salvataggio
      if (svgSource != null && string.Equals(path, svgSource, StringComparison.OrdinalIgnoreCase) && File.Exists(path)) {
        string origCopy = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + " (originale)" + Path.GetExtension(path));
        if (!File.Exists(origCopy)) File.Copy(path, origCopy);
      }
      string note = "";
      // Frames are synced first so the written later frames match the current first frame.
      SyncFrames();
      // A multi-frame animation is written with AnimCss, which may return a note. Otherwise only
      // the current page is written, with its index clamped, as UTF-8 without a BOM.
      File.WriteAllText(path, Doc.Anim && Doc.Pages.Count > 1 ? AnimCss.Write(Doc, true, out note) : SvgOut.Write(Doc, Doc.Pages[Math.Min(PageIdx, Doc.Pages.Count - 1)], PageIdx + 1, true), new UTF8Encoding(false));
      // Records the file as the SVG source, so a later Ctrl+S writes back to it.
      svgSource = path;
      Cfg.Set("lastDir", Path.GetDirectoryName(path)); dirty = false; UpdateTitle();
      status.Text = "SVG salvato: " + path + (Doc.Pages.Count > 1 && !Doc.Anim ? " (solo la pagina corrente)" : "") + (note.Length > 0 ? " - " + note : "");
      return true;
    } catch (Exception ex) { MessageBox.Show(this, ex.Message, "ObnoVik"); return false; }
    finally { Cursor = Cursors.Default; }
  }

  /// <summary>
  /// Follows the same pattern as SaveSvg: it keeps a one-time "(originale).pdf" copy when
  /// overwriting the imported PDF, then records the file as the PDF source.
  /// </summary>
  bool SavePdf(string path) {
    try {
      Cursor = Cursors.WaitCursor;
      // due PDF distinti non devono sovrascriversi: il sorgente viene copiato al primo salvataggio
      if (pdfSource != null && string.Equals(path, pdfSource, StringComparison.OrdinalIgnoreCase) && File.Exists(path)) {
        string origCopy = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + " (originale).pdf");
        if (!File.Exists(origCopy)) File.Copy(path, origCopy);
      }
      // When pdfOpts exists, its Title is overwritten in place. Otherwise a default options object
      // is used for this save only.
      var o = pdfOpts ?? new PdfOptions();
      o.Title = Doc.Title;
      PdfOut.Write(Doc, path, o);
      pdfSource = path;
      Cfg.Set("lastDir", Path.GetDirectoryName(path)); dirty = false; UpdateTitle();
      status.Text = "PDF salvato: " + path + " (" + Doc.Pages.Count + " pagine)";
      return true;
    } catch (Exception ex) { MessageBox.Show(this, ex.Message, "ObnoVik"); return false; }
    finally { Cursor = Cursors.Default; }
  }

  /// <summary>
  /// ask forces the file dialog. Without ask, a document imported from a PDF or SVG that has no
  /// native path is written straight back to that source.
  /// </summary>
  bool Save(bool ask) {
    cv.CommitEdit();
    string p = filePath;
    bool asPdf = filePath == null && pdfSource != null;
    bool asSvg = filePath == null && svgSource != null;
    // Ctrl+S su documento importato: si torna allo stesso PDF/SVG senza chiedere
    if (asPdf && !ask) return SavePdf(pdfSource);
    if (asSvg && !ask) return SaveSvg(svgSource);
    if (ask || p == null) {
      var f = new SaveFileDialog {
        Filter = "Documento ObnoVik (*.ndz)|*.ndz|PDF (*.pdf)|*.pdf|SVG (*.svg)|*.svg",
        FilterIndex = asPdf ? 2 : asSvg ? 3 : 1, FileName = asPdf ? Path.GetFileName(pdfSource) : asSvg ? Path.GetFileName(svgSource) : Doc.Title + ".ndz",
        InitialDirectory = Cfg.GetStr("lastDir", "") == "" ? null : Cfg.GetStr("lastDir", "")
      };
      try { if (f.ShowDialog(this) != DialogResult.OK) return false; p = f.FileName; } finally { f.Dispose(); }
    }
    // The chosen extension decides the writer. Anything other than .pdf or .svg is saved natively.
    if (p.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) return SavePdf(p);
    if (p.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)) return SaveSvg(p);
    try {
      // The title follows the file name, so "report.ndz" sets the title to "report". A native save
      // also clears both import sources.
      Doc.Title = Path.GetFileNameWithoutExtension(p);
      Doc.Save(p); filePath = p; pdfSource = null; svgSource = null; Cfg.Set("lastDir", Path.GetDirectoryName(p)); dirty = false; UpdateTitle();
      return true;
    } catch (Exception ex) { MessageBox.Show(this, ex.Message, "ObnoVik"); return false; }
  }

  static string[] FontNames() {
    // Installed font names are read once, sorted, and cached in a static field.
    if (fontNames == null) fontNames = new System.Drawing.Text.InstalledFontCollection().Families.Select(f => f.Name).OrderBy(n => n).ToArray();
    return fontNames;
  }

  /// <summary>
  /// Builds a key for the panel layout the selection needs. Example: a single shape gives
  /// "shape:&lt;kind number&gt;:&lt;fill kind&gt;:&lt;stroke paint kind&gt;". An empty selection
  /// gives "page", or "pagem" while editing a master.
  /// </summary>
  string KeyOf() {
    List<Obj> sel = cv.Sel;
    if (sel.Count == 0) return "page" + (EditingMaster ? "m" : "");
    List<Obj> all = Doc.Flatten(sel).ToList();
    if (sel.Count == 1 && sel[0] is ShapeObj) { var s = (ShapeObj)sel[0]; return "shape:" + (int)s.Kind + ":" + s.Fill.Kind + ":" + s.Stroke.P.Kind; }
    if (sel.Count == 1 && sel[0] is TextObj) return "text:" + ((TextObj)sel[0]).Fill.Kind;
    if (sel.Count == 1 && sel[0] is ImageObj) return "image";
    if (sel.All(o => o is ShapeObj)) return "shapes";
    return "mixed";
  }

  /// <summary>
  /// The panel is rebuilt only when the layout key or the selected list changes. Otherwise the
  /// existing rows are refreshed in place.
  /// </summary>
  void BuildPropsIfNeeded() { if (KeyOf() != sideKey || !cv.Sel.SequenceEqual(sideSel)) BuildProps(); else RefreshProps(); }

  /// <summary>
  /// updating is raised while refreshers write values, so the rows' change handlers skip those
  /// writes and no undo steps are recorded.
  /// </summary>
  void RefreshProps() { updating = true; foreach (var r in refreshers) r(); updating = false; }

  object Sec(string t, bool open = true) { return side.AddSection(t, open); }

  void Edited(string key) {
    PushUndoCoalesced(key);
    dirty = true; UpdateTitle(); cv.Invalidate();
    // Stopping and then starting the timer restarts its interval, so it fires only after the last
    // edit in a burst.
    settle.Stop(); settle.Start();
  }

  /// <summary>
  /// Edit for the panel rows: one coalesced undo entry per key (a slider drag or a live colour
  /// change is one step), and text editing stays open, so a style can apply to the selected part
  /// of a text.
  /// </summary>
  void Edit(Action a, bool wholeDocument, string key) {
    // Undo is pushed before the action runs, so the entry holds the state from before the edit.
    if (wholeDocument) PushUndoFull(); else PushUndoCoalesced(key);
    a();
    OnDocChanged();
  }

  /// <summary>
  /// The label doubles as the undo coalescing key. With rebuild set, the whole panel is rebuilt
  /// after each edit.
  /// </summary>
  void AddDrop(object sec, string label, string[] items, Func<int> get, Action<int> set, bool rebuild = false) {
    var p = new Panel { BackColor = Th.Bg1 };
    p.Controls.Add(UI.Lbl(label, 6, 6, 100, Th.Text, Th.F8));
    var dd = new DropBtn { Left = 110, Top = 2, Width = 214 }; dd.Items.AddRange(items);
    side.Add(sec, p, 34);
    p.Controls.Add(dd);
    dd.Changed += (s, e) => { if (updating) return; Edit(() => set(dd.Index), false, label); if (rebuild) BuildProps(); };
    // A value outside the items range shows the first item.
    refreshers.Add(() => { int v = get(); dd.Index = v < 0 || v >= items.Length ? 0 : v; });
  }

  PSlider AddSlider(object sec, string label, double min, double max, double step, string unit, Func<double> get, Action<double> set, double def = 0) {
    var sl = new PSlider { Label = label, Min = min, Max = max, Step = step, Unit = unit, Default = def };
    side.Add(sec, sl, 42);
    // Starting a drag pushes an entry under the same key that the value changes use, so the whole
    // drag undoes as one step.
    sl.DragStart += (s, e) => PushUndoCoalesced(label);
    sl.ValueChanged += (s, e) => { if (updating) return; Edit(() => set(sl.Val), false, label); };
    // The refresher skips the slider while it is being dragged, so a refresh does not move the
    // knob under the pointer.
    refreshers.Add(() => { if (!sl.Drag) sl.Set(get()); });
    return sl;
  }

  ColorBtn AddColor(object sec, string label, Func<Color> get, Action<Color> set) {
    var p = new Panel { BackColor = Th.Bg1 };
    p.Controls.Add(UI.Lbl(label, 6, 6, 100, Th.Text, Th.F8));
    // The swatch list is taken from the document when the row is built.
    var cb = new ColorBtn { Left = 110, Top = 4, Width = 70, Swatches = Doc.Swatches };
    p.Controls.Add(cb);
    side.Add(sec, p, 34);
    cb.ColorChanged += (s, e) => { if (updating) return; Edit(() => set(cb.Color), false, label); };
    refreshers.Add(() => cb.Color = get());
    return cb;
  }

  void AddCheck(object sec, string text, Func<bool> get, Action<bool> set, bool rebuild = false) {
    var cb = new CheckBox { Text = text, ForeColor = Th.Text, Font = Th.F8, AutoSize = false };
    side.Add(sec, cb, 26);
    cb.CheckedChanged += (s, e) => { if (updating) return; Edit(() => set(cb.Checked), false, text); if (rebuild) BuildProps(); };
    refreshers.Add(() => cb.Checked = get());
  }

  void AddButton(object sec, string text, Action a, bool primary = false) {
    var p = new Panel { BackColor = Th.Bg1 };
    // A button row registers no refresher, and its action is not wrapped in Edit.
    p.Controls.Add(new TxtBtn(text, a, 316, 28) { Left = 0, Top = 0, Primary = primary });
    side.Add(sec, p, 34);
  }

  void AddNum(object sec, string label, double min, double max, int dec, Func<double> get, Action<double> set) {
    var p = new Panel { BackColor = Th.Bg1 };
    p.Controls.Add(UI.Lbl(label, 6, 6, 150, Th.Text, Th.F8));
    var n = UI.Num(180, 3, 90, (decimal)min, (decimal)max, 0, dec);
    p.Controls.Add(n);
    side.Add(sec, p, 34);
    n.ValueChanged += (s, e) => { if (updating) return; Edit(() => set((double)n.Value), false, label); };
    // The model value is clamped to the control range before it is assigned, because NumericUpDown
    // rejects values outside that range. Example: range 0 to 100 with a value of 150 shows 100.
    refreshers.Add(() => n.Value = (decimal)Math.Max((double)n.Minimum, Math.Min((double)n.Maximum, get())));
  }

  /// <summary>
  /// Returns PNG bytes from LoadAsPng, or null on cancel or error. On both null paths a BuildProps
  /// call is posted through BeginInvoke.
  /// </summary>
  byte[] PickImagePng() {
    var f = new OpenFileDialog { Filter = "Immagini, SVG, AI e PDF|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.svg;*.svgz;*.ai;*.pdf|Tutti i file|*.*", InitialDirectory = Cfg.GetStr("lastDir", "") == "" ? null : Cfg.GetStr("lastDir", "") };
    try {
      if (f.ShowDialog(this) != DialogResult.OK) { BeginInvoke(new Action(() => BuildProps())); return null; }
      Cfg.Set("lastDir", Path.GetDirectoryName(f.FileName));
      try {
        return LoadAsPng(f.FileName);
      } catch (Exception ex) { MessageBox.Show(this, ex.Message, "ObnoVik"); BeginInvoke(new Action(() => BuildProps())); return null; }
    } finally { f.Dispose(); }
  }
}
