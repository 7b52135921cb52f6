/*
 * Imports PDF or AI pages as full-page images, exports the document to PDF, PNG or SVG, inserts
 * tables and builds their side-panel controls, and builds the offline translation menu. Each
 * export first commits any pending canvas edit. It then shows an options dialog whose buttons set
 * a local ok flag, asks for a file or folder, and calls a writer under the wait cursor, reporting
 * any exception in a message box. The table panel binds getter and setter lambdas to the TableObj
 * and a shared TableProps helper. Each setter marks the document dirty and calls OnDocChanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

/// <summary>Editor vettoriale in WinForms GDI: finestra principale, menu, strumenti, barra opzioni, pannello destro dinamico.</summary>
internal partial class DesignForm : Form
{
  /// <summary>
  /// Fills TrLangs with pairs of language code and display label; BuildTranslateMenu reads element
  /// 0 as the code passed to TranslateTexts and element 1 as the menu text.
  /// </summary>
  static DesignForm()
  {
    TrLangs = new[] { new[] { "it", "Italiano" }, new[] { "en", "Inglese" }, new[] { "fr", "Francese" },
      new[] { "de", "Tedesco" }, new[] { "es", "Spagnolo" }, new[] { "pt", "Portoghese" } };
  }

  // ------------------------------ import PDF (ogni pagina come immagine vettoriale) ------------------------------
  void ImportPdfPages()
  {
    // An empty stored lastDir becomes null, so the dialog falls back to its default folder instead
    // of receiving an empty path.
    using (var d = new OpenFileDialog { Filter = "PDF e AI|*.pdf;*.ai", InitialDirectory = Cfg.GetStr("lastDir", "") == "" ? null : Cfg.GetStr("lastDir", "") })
    {
      if (d.ShowDialog(this) != DialogResult.OK) return;
      Cursor = Cursors.WaitCursor;
      try
      {
        // A 55-page file imports only pages 0..39, and the status line then reports 40.
        var n = Vec.PageCount(d.FileName); if (n > 40) n = 40;          // importa al massimo 40 pagine
        // The undo snapshot is taken once, before the loop, rather than per page; an exception
        // partway through leaves the pages already appended in Doc.
        PushUndoFull();
        for (var i = 0; i < n; i++)
        {
          // The bitmap lives only long enough for its PNG bytes to be stored in Doc through
          // AddImage; the using disposes it on each iteration.
          using (var bmp = Vec.RenderPage(d.FileName, i, 2000))
          {
            // The page takes the PDF page's own size in pt (an A4 gives 595 x 842), and the image
            // fills it exactly.
            var ps = PdfVec.PageSize(d.FileName, i);
            var p = new Page { W = ps.Width, H = ps.Height };
            // The image sits at the page origin with the page's exact size, and its name counts
            // from 1, so page index 0 becomes "Pagina PDF 1".
            var io = new ImageObj { X = 0, Y = 0, W = p.W, H = p.H, ImgId = Doc.AddImage(BitmapToPng(bmp)), Fit = 0, Name = "Pagina PDF " + (i + 1) };
            // Ids are assigned before the object joins the page's item list.
            Doc.AssignIds(io);
            p.Items.Add(io);
            Doc.Pages.Add(p);
          }
        }
        // Selects the last page, which is the last imported one when n > 0; with n = 0 it selects
        // whatever page was already last.
        dirty = true; strip.ClearAll(); SelectPage(Doc.Pages.Count - 1); UpdateTitle();
        status.Text = n + " pagine importate come immagini.";
      }
      catch (Exception exc) { MessageBox.Show(this, exc.Message, "ObnoVik"); }
      finally { Cursor = Cursors.Default; }
    }
  }

  // ------------------------------ esportazioni ------------------------------
  void ExportPdf()
  {
    // Flushes any in-progress canvas edit so the export sees the latest text.
    cv.CommitEdit();
    var opt = UI.Dialog("Esporta PDF", 440, 300);
    opt.Controls.Add(UI.Lbl("Qualita' delle immagini", 16, 16, 200, Th.Dim, Th.F9));
    var q = new DropBtn { Left = 16, Top = 38, Width = 400 };
    q.Items.AddRange(new[] { "Massima (senza perdita, file piu' grande)", "Alta (JPEG 92)", "Media (JPEG 80)", "Bassa (JPEG 60)" });
    q.Index = 1; opt.Controls.Add(q);
    opt.Controls.Add(UI.Lbl("Abbondanza (mm)", 16, 90, 140, Th.Dim, Th.F9));
    var bleed = UI.Num(160, 87, 70, 0, 20, 0, 1); opt.Controls.Add(bleed);
    var crop = new CheckBox { Text = "Segni di taglio", Left = 250, Top = 88, Width = 160, ForeColor = Th.Text }; opt.Controls.Add(crop);
    opt.Controls.Add(new Label { Left = 16, Top = 130, Width = 400, Height = 70, ForeColor = Th.Dim, Font = Th.F8,
      Text = "Il testo viene convertito in curve: l'aspetto e' identico su qualsiasi computer, ma non e' selezionabile ne' ricercabile. Gli oggetti, le sfumature e le trasparenze restano vettoriali." });
    // Only the Esporta button sets ok; Annulla or closing the window leaves it false, and the
    // method returns before any file dialog.
    var ok = false;
    opt.Controls.Add(new TxtBtn("Esporta...", () => { ok = true; opt.Close(); }, 110, 28) { Left = 220, Top = 220, Primary = true });
    opt.Controls.Add(new TxtBtn("Annulla", () => opt.Close(), 90, 28) { Left = 336, Top = 220 });
    opt.ShowDialog(this); if (!ok) return;

    using (var d = new SaveFileDialog { Filter = "PDF|*.pdf", FileName = Doc.Title + ".pdf", InitialDirectory = Cfg.GetStr("lastDir", "") == "" ? null : Cfg.GetStr("lastDir", "") })
    {
      if (d.ShowDialog(this) != DialogResult.OK) return;
      Cursor = Cursors.WaitCursor;
      try
      {
        // Indexes line up with the four drop items: "Media" (index 2) gives 80, and index 0, the
        // lossless item, gives 0.
        var qs = new[] { 0, 92, 80, 60 };
        // Bleed is entered in millimetres and converted by Units.FromMm; the options are kept in
        // the pdfOpts field after the write.
        pdfOpts = new PdfOptions { JpegQuality = qs[q.Index], Title = Doc.Title, Bleed = Units.FromMm((double)bleed.Value), CropMarks = crop.Checked };
        PdfOut.Write(Doc, d.FileName, pdfOpts);
        status.Text = "PDF salvato: " + d.FileName + " (" + Doc.Pages.Count + " pagine)";
      }
      catch (Exception ex) { MessageBox.Show(this, ex.Message, "ObnoVik"); }
      finally { Cursor = Cursors.Default; }
    }
  }

  void ExportPng()
  {
    // Commits the pending edit before the dialog, as ExportPdf does.
    cv.CommitEdit();
    var opt = UI.Dialog("Esporta PNG", 400, 230);
    var res = new DropBtn { Left = 16, Top = 38, Width = 360 };
    res.Items.AddRange(new[] { "72 dpi (1 pt = 1 pixel)", "150 dpi", "300 dpi" }); res.Index = 1;
    opt.Controls.Add(UI.Lbl("Risoluzione", 16, 16, 200, Th.Dim, Th.F9)); opt.Controls.Add(res);
    var mode = new DropBtn { Left = 16, Top = 94, Width = 360 };
    mode.Items.AddRange(new[] { "Solo la pagina corrente", "Tutte le pagine (una cartella)" }); mode.Index = 0;
    opt.Controls.Add(UI.Lbl("Pagine", 16, 72, 200, Th.Dim, Th.F9)); opt.Controls.Add(mode);
    bool ok = false;
    opt.Controls.Add(new TxtBtn("Esporta...", () => { ok = true; opt.Close(); }, 110, 28) { Left = 160, Top = 150, Primary = true });
    opt.Controls.Add(new TxtBtn("Annulla", () => opt.Close(), 90, 28) { Left = 276, Top = 150 });
    // As in ExportPdf, ok is true only when Esporta closed the dialog.
    opt.ShowDialog(this); if (!ok) return;
    // Scale is pixels per point: at 150 dpi it is about 2.083, so a 595 x 842 pt page comes out at
    // roughly 1240 x 1754 px.
    double[] pxPerPt = { 72.0 / 72.0, 150.0 / 72.0, 300.0 / 72.0 };                                  // px per punto
    var scale = pxPerPt[res.Index];
    Cursor = Cursors.WaitCursor;
    try
    {
      // Index 0 exports only the current page to one file; index 1 writes every page into a chosen
      // folder.
      if (mode.Index == 0)
      {
        using (var d = new SaveFileDialog { Filter = "PNG|*.png", FileName = Doc.Title + "_" + (PageIdx + 1) + ".png" })
        {
          // Returning here still runs the finally block, which restores the cursor.
          if (d.ShowDialog(this) != DialogResult.OK) return;
          // DrawOpts carries the 1-based page number and total count for the renderer.
          using (var bmp = Engine.RenderPage(Doc, CurPage, scale, new DrawOpts { PageNo = PageIdx + 1, PageCount = Doc.Pages.Count }, false))
            bmp.Save(d.FileName, System.Drawing.Imaging.ImageFormat.Png);
        }
      }
      else
      {
        using (var d = new FolderBrowserDialog { Description = "Cartella in cui salvare i PNG" })
        {
          if (d.ShowDialog(this) != DialogResult.OK) return;
          // Each file name gets a three-digit page number: page 7 is saved as Title_007.png, so
          // names sort in page order up to 999.
          for (var i = 0; i < Doc.Pages.Count; i++)
            using (var bmp = Engine.RenderPage(Doc, Doc.Pages[i], scale, new DrawOpts { PageNo = i + 1, PageCount = Doc.Pages.Count }, false))
              bmp.Save(Path.Combine(d.SelectedPath, Doc.Title + "_" + (i + 1).ToString("000") + ".png"), System.Drawing.Imaging.ImageFormat.Png);
        }
      }
      // The same message is used for the single-page and all-pages modes.
      status.Text = "PNG salvati.";
    }
    catch (Exception ex) { MessageBox.Show(this, ex.Message, "ObnoVik"); }
    finally { Cursor = Cursors.Default; }
  }

  void ExportSvg()
  {
    cv.CommitEdit();
    using (var d = new SaveFileDialog { Filter = "SVG|*.svg", FileName = Doc.Title + "_" + (PageIdx + 1) + ".svg" })
    {
      if (d.ShowDialog(this) != DialogResult.OK) return;
      try
      {
        var err = "";
        SyncFrames();
        // With animation on and more than one page, AnimCss writes the whole document and may
        // report a message in err; otherwise only the current page is written and err stays empty.
        // The file is UTF-8 without a byte-order mark.
        File.WriteAllText(d.FileName, Doc.Anim && Doc.Pages.Count > 1 ? AnimCss.Write(Doc, false, out err) : SvgOut.Write(Doc, CurPage, PageIdx + 1, false), new System.Text.UTF8Encoding(false));
        // The animation test is repeated so the message matches the writer chosen above, and err
        // is appended only when non-empty.
        status.Text = (Doc.Anim && Doc.Pages.Count > 1 ? "SVG animato salvato: " : "SVG salvato: ") + d.FileName + " (il testo e' convertito in curve)" + (err.Length > 0 ? " - " + err : "") + ".";
      }
      catch (Exception ex) { MessageBox.Show(this, ex.Message, "ObnoVik"); }
    }
  }

  // ------------------------------ tabella ------------------------------
  void InsertTable()
  {
    cv.CommitEdit();
    // The dialog starts from 4 rows and 3 columns.
    var rows = 4; var cols = 3;
    using (var f = new Form { Text = "Inserisci tabella", StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ClientSize = new Size(300, 120), BackColor = Th.Bg1, ForeColor = Th.Text })
    {
      f.Controls.Add(UI.Lbl("Righe", 16, 18, 80, Th.Text, Th.F9));
      // Rows are limited to 1..100 and columns to 1..30, with no decimals.
      var nr = UI.Num(110, 14, 80, 1, 100, rows, 0); f.Controls.Add(nr);
      f.Controls.Add(UI.Lbl("Colonne", 16, 50, 80, Th.Text, Th.F9));
      var nc = UI.Num(110, 46, 80, 1, 30, cols, 0); f.Controls.Add(nc);
      var ok = new Button { Text = "Inserisci", DialogResult = DialogResult.OK, Left = 110, Top = 84, Width = 80 };
      var ca = new Button { Text = "Annulla", DialogResult = DialogResult.Cancel, Left = 200, Top = 84, Width = 80 };
      f.Controls.Add(ok); f.Controls.Add(ca); f.AcceptButton = ok; f.CancelButton = ca;
      // Cancelling returns before PushUndo, so nothing is recorded or added.
      if (f.ShowDialog(this) != DialogResult.OK) return;
      rows = (int)nr.Value; cols = (int)nc.Value;
    }
    PushUndo();
    var pg = CurPage;
    // Width is the space between the margins, clamped to 120..460 pt: a 595 pt page with 36 pt
    // margins gives 523, capped at 460; a 200 pt page with 50 pt margins gives 100, raised to 120.
    var w = Math.Max(120, Math.Min(pg.W - pg.MLeft - pg.MRight, 460));
    var t = TableObj.Create(rows, cols, w, 28);
    // The table is placed at the top-left margin corner of the current page.
    t.X = pg.MLeft; t.Y = pg.MTop; t.Name = "Tabella"; Doc.AssignIds(t);
    pg.Items.Add(t); dirty = true; UpdateTitle();
    // The new table becomes the selection before the change notification, so the panel can be
    // rebuilt for it.
    cv.SetSel(new Obj[] { t }); OnDocChanged();
    status.Text = "Tabella inserita: doppio clic su una cella per scrivere (Tab = cella dopo), oppure incolla il contenuto nel pannello (colonne separate da tab, come da Excel).";
  }
  void BuildTableProps(TableObj t)
  {
    // righe e colonne
    var a = Sec("TABELLA", true);
    var box = new TextBox { Multiline = true, AcceptsTab = true, WordWrap = false, BackColor = Th.Bg3, ForeColor = Th.Text, BorderStyle = BorderStyle.FixedSingle, ScrollBars = ScrollBars.Both, Font = Th.F9 };
    // One TableProps instance holds the form, table and text box, so the TSV handlers, the cell
    // getters and the cell setters share the same selected cell.
    var tp = new TableProps { form = this, t = t, tb = box };
    // The updating guard stops the refresher below, which rewrites the box, from feeding back
    // into FromTsv and setting dirty.
    side.Add(a, box, 110); box.TextChanged += tp.OnTsvChanged;
    // SyncTsv is registered among the refreshers so the box is rewritten from the table when the
    // panel refreshes.
    refreshers.Add(tp.SyncTsv);
    side.Add(a, new Label { Text = "Una riga per riga, colonne separate da tab (si puo' incollare da Excel). Doppio clic su una cella per scrivere direttamente sul foglio.", ForeColor = Th.Dim, Font = Th.F8, AutoSize = false }, 46);
    // The grid is resized only when the count actually changes. Each row's undo entry is pushed by
    // the Add* helper, so the setters below push none of their own.
    AddNum(a, "Righe", 1, 100, 0, () => t.Rows, v => { if (v != t.Rows) { t.Resize((int)v, t.Cols); dirty = true; OnDocChanged(); } });
    AddNum(a, "Colonne", 1, 30, 0, () => t.Cols, v => { if (v != t.Cols) { t.Resize(t.Rows, (int)v); dirty = true; OnDocChanged(); } });
    // Header rows are capped at the current row count: asking for 5 on a 3-row table stores 3.
    AddNum(a, "Righe di intestazione", 0, 5, 0, () => t.HeaderRows, v => { t.HeaderRows = (int)Math.Min(v, t.Rows); dirty = true; OnDocChanged(); });
    AddNum(a, "Altezza minima righe (pt)", 8, 400, 1, tp.GetRowHeight, v => { tp.SetRowHeight(v); dirty = true; OnDocChanged(); });
    // The width is floored at 20 pt before SetWidth.
    AddNum(a, "Larghezza totale (pt)", 20, 5000, 1, () => t.W, v => { tp.SetWidth(Math.Max(v, 20)); dirty = true; OnDocChanged(); });
    // testo
    var b = Sec("TESTO DELLA TABELLA", true);
    var fnames = FontNames();
    // Array.IndexOf returns -1 when the table's font is not among the installed names.
    AddDrop(b, "Carattere", fnames, () => Array.IndexOf(fnames, t.Font), v => { t.Font = fnames[v]; dirty = true; OnDocChanged(); }, false);
    AddSlider(b, "Dimensione", 4, 120, 0.5, " pt", () => t.Size, v => { t.Size = v; dirty = true; OnDocChanged(); }, 12);
    AddSlider(b, "Margine nelle celle", 0, 30, 0.5, " pt", () => t.Pad, v => { t.Pad = v; dirty = true; OnDocChanged(); }, 5);
    AddCheck(b, "Grassetto", () => t.Bold, v => { t.Bold = v; dirty = true; OnDocChanged(); }, false);
    AddDrop(b, "Allineamento", new[] { "Sinistra", "Centro", "Destra" }, () => t.Align, v => { t.Align = v; dirty = true; OnDocChanged(); }, false);
    AddColor(b, "Colore del testo", () => t.TextColor, c => { t.TextColor = c; dirty = true; OnDocChanged(); });
    // colori e bordi
    var c2 = Sec("COLORI E BORDI", true);
    AddColor(c2, "Intestazione: sfondo", () => t.HeaderFill, c => { t.HeaderFill = c; dirty = true; OnDocChanged(); });
    AddColor(c2, "Intestazione: testo", () => t.HeaderText, c => { t.HeaderText = c; dirty = true; OnDocChanged(); });
    AddColor(c2, "Righe: sfondo", () => t.BodyFill, c => { t.BodyFill = c; dirty = true; OnDocChanged(); });
    AddColor(c2, "Righe alternate", () => t.AltFill, c => { t.AltFill = c; dirty = true; OnDocChanged(); });
    AddColor(c2, "Colore dei bordi", () => t.BorderColor, c => { t.BorderColor = c; dirty = true; OnDocChanged(); });
    AddSlider(c2, "Spessore dei bordi", 0, 8, 0.25, " pt", () => t.BorderW, v => { t.BorderW = v; dirty = true; OnDocChanged(); }, 0.75);
    // cella singola
    var c3 = Sec("CELLA SINGOLA", true);
    side.Add(c3, new Label { Text = "Scegli la cella con riga e colonna, poi cambia il suo aspetto o unisci celle vicine.", ForeColor = Th.Dim, Font = Th.F8, AutoSize = false }, 30);
    // Row and column spinners are 1-based and read and write the selection through tp.
    AddNum(c3, "Riga", 1, 100, 0, tp.GetSelRow, tp.SetSelRow);
    AddNum(c3, "Colonna", 1, 30, 0, tp.GetSelCol, tp.SetSelCol);
    // The spinners allow rows and columns beyond the table's size; the setters clamp them to the
    // last row and column. Missing formats yield a fresh default CellFmt.
    Func<CellFmt> cellFmt = tp.cellFmt = tp.CurrentFmt;
    AddNum(c3, "Unisci su quante righe", 1, 100, 0, () => cellFmt().RS, v => { tp.SetRowSpan(v); dirty = true; OnDocChanged(); });
    AddNum(c3, "Unisci su quante colonne", 1, 30, 0, () => cellFmt().CS, v => { tp.SetColSpan(v); dirty = true; OnDocChanged(); });
    // Item 0 ("Come la tabella") stores -1, "Si" stores 1 and "No" stores 0.
    AddDrop(c3, "Grassetto", new[] { "Come la tabella", "Si", "No" }, tp.GetCellBold, v => { tp.SetCellBold(v); dirty = true; OnDocChanged(); }, false);
    // The drop index is the stored value + 1: stored -1 shows item 0, and stored 0..2 shows items 1..3.
    AddDrop(c3, "Allineamento", new[] { "Come la tabella", "Sinistra", "Centro", "Destra" }, () => cellFmt().Align < 0 ? 0 : cellFmt().Align + 1, v => { t.FmtEdit(tp.selR, tp.selC).Align = v - 1; dirty = true; OnDocChanged(); }, false);
    // Per the label, 0 means the cell uses the table's size; the value is written directly to the
    // selected cell's format.
    AddNum(c3, "Dimensione (0 = come la tabella)", 0, 200, 1, () => cellFmt().Size, v => { t.FmtEdit(tp.selR, tp.selC).Size = v; dirty = true; OnDocChanged(); });
    AddColor(c3, "Colore del testo", tp.GetCellColor, c => { tp.SetCellColor(c); dirty = true; OnDocChanged(); });
    AddColor(c3, "Sfondo della cella", tp.GetCellFill, c => { tp.SetCellFill(c); dirty = true; OnDocChanged(); });
    // ResetCell clears the selected cell's colour and style overrides.
    AddButton(c3, "Toglie colore e stile di questa cella", tp.ResetCell, false);
  }

  // ------------------------------ traduzione (offline) ------------------------------
  System.Windows.Forms.ToolStripMenuItem BuildTranslateMenu()
  {
    var root = new ToolStripMenuItem("Traduci i testi (offline)");
    var pg = new ToolStripMenuItem("della pagina (o della selezione) in");
    var doc = new ToolStripMenuItem("di tutto il documento in");
    foreach (var lg in TrLangs)
    {
      // The code is copied into a local so each menu item's lambda keeps its own language.
      var code = lg[0];
      // The page item passes false and the document item passes true as TranslateTexts' second
      // argument.
      pg.DropDownItems.Add(Mi(lg[1], () => TranslateTexts(code, false), Keys.None));
      doc.DropDownItems.Add(Mi(lg[1], () => TranslateTexts(code, true), Keys.None));
    }
    root.DropDownItems.Add(pg); root.DropDownItems.Add(doc);
    return root;
  }
  static void CollectTexts(IEnumerable<Obj> items, List<TextObj> into)
  {
    foreach (var o in items)
    {
      // Text objects are collected only if they contain at least one letter, so null text or text
      // like "123" is skipped; groups are searched recursively through Kids, and other objects are
      // ignored.
      var t = o as TextObj; if (t != null) { if (t.Text != null && t.Text.Any(char.IsLetter)) into.Add(t); continue; }
      var g = o as GroupObj; if (g != null) CollectTexts(g.Kids, into);
    }
  }

  /// <summary>
  /// Snapshot record: the Json text plus the scope, page index, view page, next-id counter and
  /// WasEditingMaster flag stored alongside it.
  /// </summary>
  class UndoState
  {
    public UndoScope Scope;
    public string Json;
    public int PageIndex;
    public int ViewPage;
    public int NextId;
    public bool WasEditingMaster;
  }

  /// <summary>
  /// Holds a frame's bounding rectangle B and its rotation Rot.
  /// </summary>
  class FrameSnap
  {
    public RectangleF B;
    public double Rot;
  }
}
