/*
 * Models a table as a single page object: cell texts, per-cell fills and formats live in flat
 * row-major arrays of length Rows*Cols, with column widths and source row heights alongside.
 * EffRows grows the source heights to fit measured text and caches the result against a signature
 * string, and the geometry, Expand, sizing and bounds methods all read those effective heights.
 * Covered marks cells hidden under a merge, so drawing and hit testing work from each merge's
 * top-left anchor cell. Expand turns the grid into rectangle and text objects rotated about the
 * table centre, while serialization, TSV paste and Resize rebuild all arrays together so their
 * lengths stay equal.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

/// <summary>Tabelle (semplici, come in Word/Excel) — come oggetto unico, e non come celle posate
/// separatamente.</summary>
/// <remarks>
/// La tabella e' un oggetto a se' (come una griglia o uno schema), spostabile, modificabile con doppio clic
/// su qualunque cella. Si puo' scrivere direttamente. L'export PDF produce veri rettangoli + testo,
/// e non un'immagine — quindi celle selezionabili e un testo che resta nitido. Unione di
/// celle, sfondo e formato per cella: e' una tabella Word di base, gia' ben piu' di
/// quanto serve in un quaderno.
/// </remarks>
internal class TableObj : Obj {
    public override string Type { get { return "table"; } }

    public int Rows = 3, Cols = 3;
    /// <summary>
    /// Flat index r*Cols + c: in a 3x3 table cell (1,2) is index 5; Cells, Fmts and CellFills must
    /// always have exactly Rows*Cols entries.
    /// </summary>
    public string[] Cells = new string[9];     // [r*Cols + c]
    public CellFmt[] Fmts = new CellFmt[9];    // null = niente di speciale
    public string[] CellFills = new string[9]; // "#rrggbb" per cella, "" = automatico
    public double[] ColW = { 100, 100, 100 };
    public double[] RowH = { 28, 28, 28 };
    public string Font = "Segoe UI";
    public double Size = 12, Pad = 5;
    public bool Bold = false;
    public int Align = 0;                      // allineamento predefinito delle celle (0 sinistra, 1 centro, 2 destra)
    public Color TextColor = Color.Black;
    /// <summary>
    /// Rows with index below HeaderRows take the header fill and text colour and are bold by
    /// default; Resize caps it at the row count.
    /// </summary>
    public int HeaderRows = 1;
    public Color HeaderFill = Color.FromArgb(38, 70, 83);
    public Color HeaderText = Color.White;
    public Color BodyFill = Color.White;
    public Color AltFill = Color.FromArgb(240, 242, 245);
    public Color BorderColor = Color.FromArgb(160, 165, 175);
    public double BorderW = 0.75;

    /// <summary>
    /// The default arrays of 9 match the 3x3 grid; filling them with "" keeps Cell and FillOf from
    /// seeing null, and Fit then sets W to 300 and H to 84.
    /// </summary>
    public TableObj() {
        for (int i = 0; i < Cells.Length; i++) Cells[i] = "";
        for (int i = 0; i < CellFills.Length; i++) CellFills[i] = "";
        Fit();
    }
    public CellFmt Fmt(int r, int c) { int i = r * Cols + c; return (i < 0 || i >= Fmts.Length) ? null : Fmts[i]; }
    /// <summary>La cella modificabile — creata su richiesta (la maggior parte delle celle non ha nulla).</summary>
    public CellFmt FmtEdit(int r, int c) {
        // Clearing eff makes EffRows remeasure, since font, size or span changes on the returned
        // format can change row heights.
        int i = r * Cols + c; if (Fmts[i] == null) Fmts[i] = new CellFmt(); eff = null;
        return Fmts[i];
    }
    /// <summary>Unione: quante righe/colonne occupa la cella (1 = cella semplice).</summary>
    public int RowSpanOf(int r, int c) { CellFmt f = Fmt(r, c); return f == null ? 1 : Math.Max(1, Math.Min(f.RS, Rows - r)); }
    public int ColSpanOf(int r, int c) { CellFmt f = Fmt(r, c); return f == null ? 1 : Math.Max(1, Math.Min(f.CS, Cols - c)); }
    /// <summary>
    /// Scans row-major so anchors are met before the cells they cover; a covered cell is skipped
    /// and cannot start its own merge. Anchor (0,0) with RS 2 and CS 2 marks (0,1), (1,0) and
    /// (1,1), never itself.
    /// </summary>
    bool[,] Covered() { // celle coperte da un'unione (non mostrate)
        bool[,] cov = new bool[Rows, Cols];
        for (int r = 0; r < Rows; r++)
            for (int c = 0; c < Cols; c++) {
                if (cov[r, c]) continue;
                int rs = RowSpanOf(r, c), cs = ColSpanOf(r, c);
                for (int i = 0; i < rs; i++) for (int j = 0; j < cs; j++) if (i + j > 0) cov[r + i, c + j] = true;
            }
        return cov;
    }

    /// <summary>
    /// Counts are clamped to 1–100 rows and 1–30 columns, and the total width is shared evenly: w =
    /// 300 over 4 columns gives 75 each.
    /// </summary>
    public static TableObj Create(int rows, int cols, double w, double rowH) {
        rows = Math.Max(1, Math.Min(100, rows)); cols = Math.Max(1, Math.Min(30, cols));
        var t = new TableObj { Rows = rows, Cols = cols };
        t.Cells = Enumerable.Repeat("", rows * cols).ToArray();
        t.CellFills = Enumerable.Repeat("", rows * cols).ToArray();
        t.Fmts = new CellFmt[rows * cols];
        t.ColW = Enumerable.Repeat(w / cols, cols).ToArray();
        t.RowH = Enumerable.Repeat(rowH, rows).ToArray();
        t.Fit(); return t;
    }
    /// <summary>
    /// H is taken from the source heights only while no effective heights are cached; otherwise the
    /// H set by EffRows is kept.
    /// </summary>
    void Fit() { W = ColW.Sum(); if (eff == null) H = RowH.Sum(); }
    public string Cell(int r, int c) { return (r < 0 || r >= Rows || c < 0 || c >= Cols) ? "" : (Cells[r * Cols + c] ?? ""); }
    /// <summary>
    /// Out-of-range positions are ignored, null is stored as "", and the height cache is dropped
    /// because the text may need more room.
    /// </summary>
    public void SetCell(int r, int c, string v) { if (r >= 0 && r < Rows && c >= 0 && c < Cols) { Cells[r * Cols + c] = v ?? ""; eff = null; } }
    /// <summary>Sfondo personalizzato di una cella, null = automatico (intestazione/alternato/corpo).</summary>
    public Color? FillOf(int r, int c) {
        // An empty entry means automatic fill; an unreadable colour string falls back to white.
        string h = CellFills[r * Cols + c]; return string.IsNullOrEmpty(h) ? (Color?)null : Js.ColOf(h, Color.White);
    }
    /// <summary>
    /// Cached effective row heights and the signature they were computed for; null forces a
    /// remeasure.
    /// </summary>
    double[] eff;
    string effSig;

    /// <summary>
    /// Joins every input that changes measured text heights (size, fonts, padding, widths, heights,
    /// texts, formats, rotation) so a change invalidates the cache even when eff was not cleared.
    /// </summary>
    string Sig() {
        var sb = new System.Text.StringBuilder();
        sb.Append(Rows).Append('x').Append(Cols).Append(Font).Append(Size).Append(Pad).Append(Bold).Append(HeaderRows);
        foreach (double w in ColW) sb.Append('|').Append(w);
        foreach (double h in RowH) sb.Append('/').Append(h);
        foreach (string v in Cells) sb.Append('\u0001').Append(v);
        foreach (CellFmt f in Fmts) if (f != null) sb.Append('\u0002').Append(f.RS).Append(f.CS).Append(f.Bold).Append(f.Size).Append(f.Font).Append(f.Align);
        sb.Append(Rot);
        return sb.ToString();
    }

    /// <summary>Altezze EFFETTIVE delle righe: almeno quanto chiede il testo piu' lungo della
    /// riga (a capo compresi). Memorizzate.</summary>
    public double[] EffRows() {
        string s = Sig();
        if (eff != null && effSig == s) return eff; // memorizzate
        var er = new double[Rows];
        var cov = Covered();
        for (int r = 0; r < Rows; r++) er[r] = RowH[r];
        // prima le celle SENZA unione (la riga prende quanto chiedono)
        for (int r = 0; r < Rows; r++)
            for (int c = 0; c < Cols; c++) {
                // First pass handles cells spanning one row only; cells spanning several columns
                // are included, measured across their total width.
                if (cov[r, c] || RowSpanOf(r, c) != 1) continue;
                string txt = Cell(r, c); if (txt.Length == 0) continue;
                // The box is zero-sized here because AutoH lets the layout grow the height from
                // the text at the span's width.
                var tc = CellText(r, c, 0, 0, 0, 0); tc.AutoH = true;
                var lay = TextLayout.Compute(tc, txt);
                // A row keeps the larger of its source height and text plus padding: RowH 28, text
                // height 40, Pad 5 gives 50.
                er[r] = Math.Max(er[r], lay.Height + 2 * Pad);
            }
        // poi le unioni: lo spazio in piu' va all'ultima riga dell'unione
        for (int r = 0; r < Rows; r++)
            for (int c = 0; c < Cols; c++) {
                int rs = RowSpanOf(r, c);
                if (cov[r, c] || rs == 1) continue;
                string txt = Cell(r, c); if (txt.Length == 0) continue;
                var tc = CellText(r, c, 0, 0, 0, 0); tc.AutoH = true;
                var lay = TextLayout.Compute(tc, txt);
                // The available height uses the rows already grown by the first pass, so a merge
                // only adds what is still missing.
                double avail = 0; for (int i = 0; i < rs; i++) avail += er[r + i];
                double need = lay.Height + 2 * Pad;
                // The shortfall goes to the merge's last row: rows of 20 and 20 with a need of 55
                // turn the second row into 35.
                if (need > avail) er[r + rs - 1] += need - avail;
            }
        eff = er; effSig = s;
        // Updating H here means anything reading the bounds sees the table already enlarged by its
        // text.
        H = er.Sum(); // ingombro reale (spostamento, allineamenti, livelli la vedono gia' ingrandita)
        return er;
    }

    // Geometria
    public void CellAtPage(PointF pt, out int r, out int c) {
        // Works in table-local coordinates, so rotation is undone before walking the row and
        // column edges.
        PointF p = ToLocal(pt);
        double y = p.Y, x = p.X;
        double[] er = EffRows();
        // A point past the last edge keeps the last row or column, and a negative coordinate stops
        // at the first, so any point maps to some cell.
        double acc = 0; r = Rows - 1;
        for (int i = 0; i < Rows; i++) { if (y < acc + er[i]) { r = i; break; } acc += er[i]; }
        acc = 0; c = Cols - 1;
        for (int j = 0; j < Cols; j++) { if (x < acc + ColW[j]) { c = j; break; } acc += ColW[j]; }
        // Cella COPERTA da un'unione: risalire alla cella che la porta
        var cov = Covered();
        // A covered hit is moved up and left to the nearest uncovered anchor whose span reaches
        // the hit cell, so clicks land on the merge's owner.
        if (cov[r, c])
            for (int rr = r; rr >= 0; rr--)
                for (int cc = c; cc >= 0; cc--)
                    if (!cov[rr, cc] && rr + RowSpanOf(rr, cc) > r && cc + ColSpanOf(rr, cc) > c) { r = rr; c = cc; return; }
    }
    /// <summary>
    /// The cell box, across its whole span, is built in local coordinates, its four corners are
    /// transformed by LocalMatrix, and the axis-aligned box around them is returned; under rotation
    /// it is larger than the cell.
    /// </summary>
    public RectangleF CellRect(int r, int c) {
        double[] er = EffRows();
        double x = 0, y = 0;
        for (int j = 0; j < c; j++) x += ColW[j];
        for (int i = 0; i < r; i++) y += er[i];
        double w = 0, h = 0;
        for (int j = 0; j < ColSpanOf(r, c); j++) w += ColW[c + j];
        for (int i = 0; i < RowSpanOf(r, c); i++) h += er[r + i];
        var pts = new[] { new PointF((float)x, (float)y), new PointF((float)(x + w), (float)y), new PointF((float)(x + w), (float)(y + h)), new PointF((float)x, (float)(y + h)) };
        using (System.Drawing.Drawing2D.Matrix m = LocalMatrix()) m.TransformPoints(pts);
        float mnx = pts.Min(q => q.X), mny = pts.Min(q => q.Y), mxx = pts.Max(q => q.X), mxy = pts.Max(q => q.Y);
        return new RectangleF(mnx, mny, mxx - mnx, mxy - mny);
    }

    /// <summary>Il testo di una cella come livello — per la visualizzazione e per misurare l'altezza
    /// che chiede.</summary>
    TextObj CellText(int r, int c, double x, double y, double w, double h) {
        // Per-cell formats override the table defaults only when set: empty Font or Color, Size of
        // zero or less, and Bold or Align below zero all mean inherit.
        bool head = r < HeaderRows;
        CellFmt f = Fmt(r, c);
        double wa = 0;
        // The text width is the span's total column width minus padding on both sides, at least 1.
        for (int i = 0; i < ColSpanOf(r, c); i++) wa += ColW[c + i]; // cella unita: larghezza totale
        Color tc = head ? HeaderText : TextColor;
        if (f != null && f.Color.Length > 0) tc = Js.ColOf(f.Color, tc);
        return new TextObj { Text = Cell(r, c), Font = (f != null && f.Font.Length > 0) ? f.Font : Font,
            Size = (f != null && f.Size > 0) ? f.Size : Size,
            Bold = (f != null && f.Bold >= 0) ? f.Bold > 0 : (Bold || head), // il formato della cella ha la precedenza
            Align = (f != null && f.Align >= 0) ? f.Align : Align,
            Fill = PaintDef.Solid(tc),
            X = x, Y = y, W = Math.Max(1, wa - 2 * Pad), H = Math.Max(1, h), AutoH = false, VAlign = 1, LineSp = 1.2 };
    }

    /// <summary>Traduzione in oggetti grafici (sfondo + bordo + testo) per l'editor E per la stampa.</summary>
    public List<Obj> Expand() {
        // This clears the table's own flip flags as a side effect; each Expand call resets them.
        FlipH = FlipV = false; // una tabella non si specchia; la Rot invece resta
        double[] er = EffRows();
        var outp = new List<Obj>();
        var cov = Covered();
        // Cells are first laid out unrotated from X and Y; rotation is applied to the finished
        // list at the end.
        double y = Y;
        for (int r = 0; r < Rows; r++) {
            double x = X;
            for (int c = 0; c < Cols; c++) {
                if (!cov[r, c]) {
                    double w = 0, h = 0;
                    for (int i = 0; i < ColSpanOf(r, c); i++) w += ColW[c + i];
                    for (int i = 0; i < RowSpanOf(r, c); i++) h += er[r + i];
                    var custom = FillOf(r, c);
                    // Body rows alternate counted from the first body row: with HeaderRows 1, row
                    // 1 gets BodyFill, row 2 AltFill, row 3 BodyFill.
                    Color fill = custom ?? ((r < HeaderRows) ? HeaderFill : ((r - HeaderRows) % 2 == 1 ? AltFill : BodyFill));
                    // A fully transparent fill gives no fill, and a zero border width or
                    // transparent border colour gives an empty stroke.
                    outp.Add(new ShapeObj { Kind = ShapeKind.Rect, X = x, Y = y, W = w, H = h,
                        Fill = fill.A == 0 ? PaintDef.None() : PaintDef.Solid(fill),
                        Stroke = (BorderW > 0 && BorderColor.A > 0) ? new StrokeStyle { P = PaintDef.Solid(BorderColor), W = BorderW } : new StrokeStyle() });
                    // The text box is inset by Pad on top and left, and its height loses padding
                    // on both edges.
                    if (Cell(r, c).Length > 0) outp.Add(CellText(r, c, x + Pad, y + Pad, w, h - 2 * Pad));
                }
                // x advances by this column's width even for covered cells, so every column starts
                // at the same x in each row.
                x += ColW[c];
            }
            y += er[r];
        }
        // Rotazione della tabella: ogni oggetto prodotto ruota attorno al centro della tabella, perche' anche le CELLE
        // ruotino.
        if (Math.Abs(Rot) > 1e-6) {
            // The pivot uses W and H, where H already holds the effective height from EffRows
            // above.
            double pcx = X + W / 2, pcy = Y + H / 2;
            foreach (Obj o in outp) o.RotateAbout(pcx, pcy, Rot);
        }
        return outp;
    }

    public override void SetSize(double w, double h) {
        // Widths scale by the same ratio, keeping their proportions.
        if (W > 1e-6) { double f = w / W; for (int c = 0; c < Cols; c++) ColW[c] *= f; }
        // l'altezza chiesta si misura sull'EFFETTIVA (comprende il bisogno automatico del testo); il rapporto si applica
        // alle righe SORGENTE
        double[] er = EffRows();
        double te = er.Sum();
        // The ratio is taken against the effective total but applied to source heights, each at
        // least 4. Source 28 and 28 with effective 28 and 50 (total 78) and h = 156 give f = 2 and
        // sources 56 and 56.
        if (te > 1e-6) { double f = h / te; for (int r = 0; r < Rows; r++) RowH[r] = Math.Max(4, RowH[r] * f); }
        eff = null;
        // The final H is remeasured and may differ from h: in the example the text needs only 50,
        // so rows stay 56 and 56 and H becomes 112.
        W = w; H = EffRows().Sum();
    }
    public override void ScaleAbout(double cx, double cy, double sx, double sy) {
        // Forces H to include text-driven growth so the centre and scaled height start from the
        // real size.
        EffRows(); // assicurarsi che l'altezza tenga conto dell'adattamento automatico prima di ingrandire la griglia
        double ncx = cx + (X + W / 2 - cx) * sx, ncy = cy + (Y + H / 2 - cy) * sy;
        // Absolute scale factors keep a mirroring scale from producing a negative size; the table
        // keeps its orientation.
        double newW = Math.Max(1, W * Math.Abs(sx)), newH = Math.Max(1, H * Math.Abs(sy)); // specchio = dimensione invariata
        SetSize(newW, newH);
        // Uses W and H after SetSize, which may differ from newW and newH, to keep the scaled centre.
        X = ncx - W / 2; Y = ncy - H / 2;
    }
    /// <summary>
    /// Only the table-wide size and padding scale; sizes set in individual cell formats stay as
    /// they are.
    /// </summary>
    public override void ScaleFont(double f) { Size = Math.Max(1, Size * f); Pad *= f; eff = null; }
    /// <summary>
    /// EffRows runs first so the base bounds use the current effective H.
    /// </summary>
    public override RectangleF PageBounds() { EffRows(); return base.PageBounds(); }

    public override void CopyFrom(Obj o) {
        // Arrays and formats are copied element by element, so edits to one table leave the
        // other's cells untouched.
        base.CopyFrom(o); var t = (TableObj)o;
        Rows = t.Rows; Cols = t.Cols;
        Cells = (string[])t.Cells.Clone(); CellFills = (string[])t.CellFills.Clone();
        Fmts = t.Fmts.Select(f => f == null ? null : f.Clone()).ToArray();
        ColW = (double[])t.ColW.Clone(); RowH = (double[])t.RowH.Clone();
        Font = t.Font; Size = t.Size; Pad = t.Pad; Bold = t.Bold; Align = t.Align; TextColor = t.TextColor; HeaderRows = t.HeaderRows;
        HeaderFill = t.HeaderFill; HeaderText = t.HeaderText; BodyFill = t.BodyFill; AltFill = t.AltFill;
        BorderColor = t.BorderColor; BorderW = t.BorderW;
        eff = null;
    }
    public override Obj Clone() { var t = new TableObj(); t.CopyFrom(this); CopyBase(t); return t; }

    public override Dictionary<string, object> ToObj() {
        var d = base.ToObj();
        d["rows"] = Rows; d["cols"] = Cols;
        d["cells"] = Cells.Select(s => (object)(s ?? "")).ToList();
        d["cf"] = CellFills.Select(s => (object)(s ?? "")).ToList();
        // The formats list is written only when some format differs from its default; default or
        // missing entries become 0 so indexes stay aligned with the cells.
        if (Fmts.Any(f => f != null && !f.IsDefault))
            d["fm"] = Fmts.Select(f => (f == null || f.IsDefault) ? (object)0 :
                new Dictionary<string, object> { { "rs", f.RS }, { "cs", f.CS }, { "b", f.Bold }, { "al", f.Align },
                    { "sz", Js.R(f.Size) }, { "c", f.Color }, { "f", f.Font } }).ToList();
        d["cw"] = ColW.Select(v => (object)Js.R(v)).ToList();
        d["rh"] = RowH.Select(v => (object)Js.R(v)).ToList();
        d["font"] = Font; d["size"] = Js.R(Size); d["pad"] = Js.R(Pad); d["b"] = Bold; d["al"] = Align;
        d["tc"] = Js.Col(TextColor); d["hr"] = HeaderRows; d["hf"] = Js.Col(HeaderFill);
        d["ht"] = Js.Col(HeaderText); d["bf"] = Js.Col(BodyFill); d["af"] = Js.Col(AltFill);
        d["bc"] = Js.Col(BorderColor); d["bw"] = Js.R(BorderW);
        return d;
    }
    protected override void ReadSpecific(Dictionary<string, object> d) {
        // Counts are clamped to the same ranges as Create, and every array is reallocated to the
        // new size before being filled.
        Rows = Math.Max(1, Math.Min(100, Js.Int(Js.Get(d, "rows"), 1))); Cols = Math.Max(1, Math.Min(30, Js.Int(Js.Get(d, "cols"), 1)));
        Cells = new string[Rows * Cols]; CellFills = new string[Rows * Cols];
        var L = Js.Arr(Js.Get(d, "cells")); var LF = Js.Arr(Js.Get(d, "cf"));
        for (int i = 0; i < Cells.Length; i++) {
            // Missing or short lists are padded with defaults: "" for texts and fills, 100 for
            // widths, 28 for heights.
            Cells[i] = (L != null && i < L.Count) ? Js.Str(L[i], "") : "";
            CellFills[i] = (LF != null && i < LF.Count) ? Js.Str(LF[i], "") : "";
        }
        Fmts = new CellFmt[Rows * Cols];
        var LFM = Js.Arr(Js.Get(d, "fm"));
        if (LFM != null) for (int i = 0; i < Fmts.Length && i < LFM.Count; i++) {
            var fd = Js.Obj(LFM[i]);
            // Entries that are not objects, such as the 0 written for default formats, leave that
            // cell without a format.
            if (fd == null) continue;
            Fmts[i] = new CellFmt { RS = Js.Int(Js.Get(fd, "rs"), 1), CS = Js.Int(Js.Get(fd, "cs"), 1), Bold = Js.Int(Js.Get(fd, "b"), -1), Align = Js.Int(Js.Get(fd, "al"), -1),
                Size = Js.Num(Js.Get(fd, "sz"), 0), Color = Js.Str(Js.Get(fd, "c"), ""), Font = Js.Str(Js.Get(fd, "f"), "") };
        }
        ColW = new double[Cols]; RowH = new double[Rows];
        var lw = Js.Arr(Js.Get(d, "cw")); var lr = Js.Arr(Js.Get(d, "rh"));
        for (int c = 0; c < Cols; c++) ColW[c] = (lw != null && c < lw.Count) ? Js.Num(lw[c], 100) : 100;
        for (int r = 0; r < Rows; r++) RowH[r] = (lr != null && r < lr.Count) ? Js.Num(lr[r], 28) : 28;
        Font = Js.Str(Js.Get(d, "font"), "Segoe UI"); Size = Js.Num(Js.Get(d, "size"), 12); Pad = Js.Num(Js.Get(d, "pad"), 5);
        Bold = Js.Bool(Js.Get(d, "b"), false); Align = Js.Int(Js.Get(d, "al"), 0); TextColor = Js.ColOf(Js.Get(d, "tc"), Color.Black); HeaderRows = Js.Int(Js.Get(d, "hr"), 1);
        HeaderFill = Js.ColOf(Js.Get(d, "hf"), HeaderFill); HeaderText = Js.ColOf(Js.Get(d, "ht"), HeaderText);
        BodyFill = Js.ColOf(Js.Get(d, "bf"), BodyFill); AltFill = Js.ColOf(Js.Get(d, "af"), AltFill);
        BorderColor = Js.ColOf(Js.Get(d, "bc"), BorderColor); BorderW = Js.Num(Js.Get(d, "bw"), 0.75);
        eff = null;
        // H starts as the source height sum and is enlarged later by EffRows when text needs more
        // room.
        W = ColW.Sum(); H = RowH.Sum();
    }

    /// <summary>Copia e incolla: un TSV (tabulazioni/a capo), diretto, come Excel/Word.</summary>
    public string ToTsv() {
        var sb = new System.Text.StringBuilder();
        for (int r = 0; r < Rows; r++) {
            if (r > 0) sb.Append('\n');
            // Tabs and newlines inside a cell become spaces, so the output always has exactly Rows
            // lines of Cols fields.
            for (int c = 0; c < Cols; c++) { if (c > 0) sb.Append('\t'); sb.Append(Cell(r, c).Replace("\t", " ").Replace("\n", " ")); }
        }
        return sb.ToString();
    }
    public void FromTsv(string tsv) {
        // Carriage returns are dropped and trailing empty lines removed, keeping at least one:
        // "a\tb\nc\n" gives 2 rows and 2 columns, with cell (1,1) empty.
        var L = (tsv ?? "").Replace("\r", "").Split('\n').ToList();
        while (L.Count > 1 && L[L.Count - 1].Length == 0) L.RemoveAt(L.Count - 1);
        // Rows are capped at 100 and columns at 30, the column count taken from the widest line.
        int rows = Math.Min(100, L.Count), cols = Math.Min(30, Math.Max(1, L.Max(l => l.Split('\t').Length)));
        // Resize keeps formats, fills and widths of the overlapping area; every cell text within
        // the new size is then overwritten.
        Resize(rows, cols);
        for (int r = 0; r < Rows; r++) {
            string[] f = L[r].Split('\t');
            for (int c = 0; c < Cols; c++) Cells[r * Cols + c] = (c < f.Length) ? f[c] : "";
        }
        eff = null;
    }

    public void Resize(int rows, int cols) {
        rows = Math.Max(1, Math.Min(100, rows)); cols = Math.Max(1, Math.Min(30, cols));
        // An unchanged size returns without touching the arrays or the cache.
        if (rows == Rows && cols == Cols) return;
        var nc = new string[rows * cols]; var nfill = new string[rows * cols]; var nfmt = new CellFmt[rows * cols];
        for (int r = 0; r < rows; r++) for (int c = 0; c < cols; c++) {
            // Old values are read with the old Cols and written with the new cols, so each cell
            // keeps its row and column when the width changes.
            nc[r * cols + c] = (r < Rows && c < Cols) ? Cells[r * Cols + c] : "";
            nfill[r * cols + c] = (r < Rows && c < Cols) ? CellFills[r * Cols + c] : "";
            nfmt[r * cols + c] = (r < Rows && c < Cols) ? Fmts[r * Cols + c] : null;
        }
        // New columns and rows get the average of the old ones: widths 100 and 50 give a new third
        // column of 75.
        double avgW = ColW.Average(), avgH = RowH.Average();
        double[] nw = new double[cols], nr = new double[rows];
        for (int c = 0; c < cols; c++) nw[c] = (c < Cols) ? ColW[c] : avgW;
        for (int r = 0; r < rows; r++) nr[r] = (r < Rows) ? RowH[r] : avgH;
        Rows = rows; Cols = cols; Cells = nc; CellFills = nfill; Fmts = nfmt; ColW = nw; RowH = nr;
        // Copied formats may keep spans past the new edges; RowSpanOf and ColSpanOf clamp them
        // when read.
        HeaderRows = Math.Min(HeaderRows, rows);
        eff = null;
        Fit();
    }
}
