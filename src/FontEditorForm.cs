/*
 * Builds the main window of a font editor: a button bar, a searchable glyph grid on the left, a
 * property panel on the right, a text preview at the bottom and the GlyphCanvas that does the
 * point editing in the middle. A loaded FontFile is handed to the grid and the canvas, and the
 * selected glyph lives in cv.G. Before the canvas changes a glyph it raises BeginEdit, which
 * snapshots the glyph into the undo history. Afterwards Changed refreshes the panel, grid, preview
 * and title. The updating flag stops code-driven writes to the panel controls from being taken as
 * user edits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// A simple font editor. It opens TrueType and OpenType fonts (also WOFF, WOFF2 and TTC), lets you change
/// the points of each glyph, add rectangles and ellipses, and saves a new .ttf / .otf / .woff / .woff2.
/// </summary>
class FontEditorForm : Form {
	/// <summary>
	/// Null until a font has loaded; most handlers return early while it is null.
	/// </summary>
	FontFile font;
	GlyphGrid grid;
	GlyphCanvas cv;
	TextBox search, family, style, previewText;
	Panel preview;
	NumericUpDown nAdv, nLsb;
	Label info, hint;
	/// <summary>
	/// True while SyncPanel or OpenFont write values into the panel controls, so the ValueChanged
	/// and Leave handlers skip those writes instead of pushing undo entries and marking the font
	/// dirty.
	/// </summary>
	bool updating;
	ToolTip tips = new ToolTip { InitialDelay = 300 };
	/// <summary>
	/// History stacks whose last element is the top. Each entry belongs to one glyph, so undo can
	/// jump between glyphs.
	/// </summary>
	List<GlyphSnap> undo = new List<GlyphSnap>(), redo = new List<GlyphSnap>();
	/// <summary>
	/// Keyed by glyph id, it holds the first snapshot PushUndo takes of each glyph after a font
	/// opens, which is the state RevertGlyph goes back to.
	/// </summary>
	Dictionary<int, GlyphSnap> originals = new Dictionary<int, GlyphSnap>();

	public FontEditorForm(string path) {
		Text = "Editor di font - ObnoVik"; Width = 1320; Height = 820; MinimumSize = new Size(900, 560);
		BackColor = Th.Bg1; ForeColor = Th.Text; Font = Th.F9; StartPosition = FormStartPosition.CenterParent;
		KeyPreview = true; AllowDrop = true;
		try { Icon = Res.AppIcon; } catch { }

		// top bar
		var bar = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Th.Bg2 };
		// Running left edge shared with the tb closure; each button moves it right by its
		// preferred width plus 6, and the extra 12s leave gaps between groups.
		int bx = 8;
		Func<string, Action, string, Button> tb = delegate (string t, Action a, string tip) {
			var b = new Button { Text = t, Left = bx, Top = 8, Height = 30, AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = Th.Bg3, ForeColor = Th.Text, Padding = new Padding(8, 0, 8, 0) };
			b.FlatAppearance.BorderSize = 0; b.Click += delegate { a(); };
			// PerformLayout makes PreferredSize reflect the auto-sized text before the next
			// button's position is computed from it.
			tips.SetToolTip(b, tip); bar.Controls.Add(b); b.PerformLayout(); bx += b.PreferredSize.Width + 6;
			return b;
		};
		tb("Apri font...", OpenDialog, "Apre un font TTF, OTF, WOFF, WOFF2 o TTC");
		tb("Salva con nome...", SaveDialog, "Salva in TTF, OTF (CFF), WOFF o WOFF2");
		bx += 12;
		tb("Annulla", Undo, "Ctrl+Z");
		tb("Ripristina", Redo, "Ctrl+Y");
		bx += 12;
		// cv is created further down; these delegates read the field when clicked, so they only
		// need it to exist by then.
		tb("Rettangolo", delegate { cv.AddRect(); }, "Aggiunge un rettangolo al glifo");
		tb("Ellisse", delegate { cv.AddEllipse(); }, "Aggiunge un'ellisse al glifo");
		tb("Inverti direzione", delegate { cv.ReverseSelected(); }, "Inverte il verso del contorno del punto selezionato (serve per fare i buchi)");
		tb("Specchia ↔", delegate { cv.Mirror(true); }, "Specchia il glifo in orizzontale");
		tb("Specchia ↕", delegate { cv.Mirror(false); }, "Specchia il glifo in verticale");
		tb("Arrotonda", delegate { cv.RoundAll(); }, "Arrotonda tutti i punti a valori interi");
		tb("Adatta vista", delegate { cv.FitView(); }, "Riporta zoom e posizione");
		tb("Ripristina glifo", RevertGlyph, "Torna alla versione del glifo come era all'apertura");

		// left: glyph list
		var left = new Panel { Dock = DockStyle.Left, Width = 330, BackColor = Th.Bg1 };
		search = new TextBox { Dock = DockStyle.Top, BackColor = Th.Bg3, ForeColor = Th.Text, BorderStyle = BorderStyle.FixedSingle };
		tips.SetToolTip(search, "Cerca un carattere (anche scrivendolo), un codice come U+0041 o 41, oppure un nome");
		grid = new GlyphGrid { Dock = DockStyle.Fill };
		// Docking runs in reverse order of addition, so search, added last, takes the top edge
		// first and the grid fills what remains.
		left.Controls.Add(grid); left.Controls.Add(search);
		grid.Picked += delegate (int gid) { SelectGlyph(gid); };
		search.TextChanged += delegate { ApplyFilter(); };

		// right: properties + preview
		var right = new Panel { Dock = DockStyle.Right, Width = 250, BackColor = Th.Bg1, Padding = new Padding(10) };
		BuildRight(right);

		var bottom = new Panel { Dock = DockStyle.Bottom, Height = 130, BackColor = Th.Bg1 };
		previewText = new TextBox { Dock = DockStyle.Top, BackColor = Th.Bg3, ForeColor = Th.Text, BorderStyle = BorderStyle.FixedSingle, Text = "Hamburgefonstiv 0123 AaBbCc" };
		preview = new Panel { Dock = DockStyle.Fill, BackColor = Th.Bg0 };
		preview.Paint += PreviewPaint;
		previewText.TextChanged += delegate { preview.Invalidate(); };
		hint = new Label { Dock = DockStyle.Bottom, Height = 20, ForeColor = Th.Dim, Font = Th.F8, TextAlign = ContentAlignment.MiddleLeft, Text = "" };
		bottom.Controls.Add(preview); bottom.Controls.Add(previewText); bottom.Controls.Add(hint);

		cv = new GlyphCanvas { Dock = DockStyle.Fill };
		// The bar is added last so it is docked first and spans the full width; BringToFront puts
		// the Fill canvas first in order so it is laid out last and gets the leftover centre.
		Controls.Add(cv); Controls.Add(bottom); Controls.Add(right); Controls.Add(left); Controls.Add(bar);
		cv.BringToFront();

		// The snapshot must be taken before the canvas mutates the glyph, otherwise undo would
		// restore the already-edited state.
		cv.BeginEdit += PushUndo;
		cv.Changed += delegate { SyncPanel(); grid.Invalidate(); preview.Invalidate(); UpdateTitle(); };
		cv.Hint += delegate (string t) { hint.Text = t; };
		cv.SelectionChanged += delegate { };
		KeyDown += delegate (object s, KeyEventArgs e) {
			// KeyPreview lets the form see keys first; Ctrl+Z and Ctrl+Y are only taken over when
			// focus is not in a text box or number field, which keep their own text undo.
			if (ActiveControl == cv || (!(ActiveControl is TextBox) && !(ActiveControl is NumericUpDown))) {
				if (e.Control && e.KeyCode == Keys.Z) { Undo(); e.Handled = true; }
				else if (e.Control && e.KeyCode == Keys.Y) { Redo(); e.Handled = true; }
			}
		};
		DragEnter += delegate (object s, DragEventArgs e) { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
		DragDrop += delegate (object s, DragEventArgs e) {
			var files = e.Data.GetData(DataFormats.FileDrop) as string[];
			if (files == null || files.Length == 0) return;
			// Asks before discarding unsaved edits; only the first dropped file is opened.
			if (font != null && font.Dirty) if (MessageBox.Show(this, "Ci sono modifiche non salvate. Aprire un altro font?", "Editor di font", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
			OpenFont(files[0]);
		};
		FormClosing += delegate (object s, FormClosingEventArgs e) {
			if (font != null && font.Dirty) if (MessageBox.Show(this, "Ci sono modifiche non salvate. Chiudere comunque?", "Editor di font", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) e.Cancel = true;
		};
		// The command-line font is loaded only once the form has been shown.
		if (!string.IsNullOrEmpty(path)) Shown += delegate { OpenFont(path); };
		UpdateTitle();
	}

	/// <summary>
	/// Stacks controls top-down with a running y: labels take 18 pixels, text boxes 30, number
	/// fields 32. The number fields accept -20000 to 20000.
	/// </summary>
	void BuildRight(Panel p) {
		int y = 8;
		Func<string, Label> lab = delegate (string t) { var l = new Label { Text = t, Left = 10, Top = y, Width = 220, ForeColor = Th.Dim, Font = Th.F8 }; p.Controls.Add(l); y += 18; return l; };
		Func<TextBox> txt = delegate { var t = new TextBox { Left = 10, Top = y, Width = 224, BackColor = Th.Bg3, ForeColor = Th.Text, BorderStyle = BorderStyle.FixedSingle }; p.Controls.Add(t); y += 30; return t; };
		Func<NumericUpDown> num = delegate { var n = new NumericUpDown { Left = 10, Top = y, Width = 224, Minimum = -20000, Maximum = 20000, BackColor = Th.Bg3, ForeColor = Th.Text, BorderStyle = BorderStyle.FixedSingle }; p.Controls.Add(n); y += 32; return n; };

		lab("FONT");
		info = new Label { Left = 10, Top = y, Width = 224, Height = 54, ForeColor = Th.Text }; p.Controls.Add(info); y += 58;
		lab("Famiglia"); family = txt();
		lab("Stile (Regular, Bold, Italic...)"); style = txt();
		// Renaming happens when a field loses focus, not on every keystroke, and always passes
		// both fields.
		EventHandler rename = delegate {
			if (updating || font == null) return;
			font.Rename(family.Text, style.Text); UpdateTitle();
		};
		family.Leave += rename; style.Leave += rename;

		y += 6; lab("GLIFO"); var gname = lab(""); gname.ForeColor = Th.Text; gname.Name = "gname"; gname.Height = 34;
		y += 18; lab("Larghezza (avanzamento)"); nAdv = num();
		lab("Margine sinistro"); nLsb = num();
		nAdv.ValueChanged += delegate {
			if (updating || cv.G == null) return;
			// The snapshot comes before the new advance is written, so undo restores the old
			// width.
			PushUndo(); cv.G.Adv = (int)nAdv.Value; cv.G.Edited = true; font.Dirty = true;
			cv.Notify(); grid.Invalidate(); preview.Invalidate(); UpdateTitle();
		};
		nLsb.ValueChanged += delegate {
			// Moves every point sideways so the left edge of the bounding box equals the typed
			// margin. For example, xmin 40 and a value of 50 give d = 10, and each point's X grows
			// by 10. Glyphs with no contours and a zero shift add no undo entry.
			if (updating || cv.G == null || cv.G.Contours.Count == 0) return;
			double xmin, ymin, xmax, ymax; cv.G.Bounds(out xmin, out ymin, out xmax, out ymax);
			double d = (double)nLsb.Value - xmin;
			if (d == 0) return;
			PushUndo();
			foreach (var c in cv.G.Contours) foreach (var pt in c) pt.X += d;
			cv.G.Edited = true; font.Dirty = true;
			cv.Notify(); grid.Invalidate(); preview.Invalidate(); UpdateTitle();
		};

		var tip = new Label {
			Left = 10, Top = y + 6, Width = 226, Height = 330, ForeColor = Th.Dim, Font = Th.F8,
			Text = "Clic su un punto = selezione (Maiusc per piu' punti), trascina per spostare; Ctrl mentre trascini blocca un asse.\r\n" +
				"Trascina su un'area vuota per selezionare un gruppo.\r\n" +
				"Doppio clic su un punto = cambia tra punto sulla curva (quadrato) e controllo (cerchio); doppio clic su una linea = aggiunge un punto.\r\n" +
				"Canc elimina i punti, le frecce li spostano (Maiusc = 10).\r\n" +
				"Trascina la linea tratteggiata blu per cambiare la larghezza.\r\n" +
				"Rotellina = zoom, tasto centrale o Spazio+trascina = sposta la vista.\r\n\r\n" +
				"Salvando in TTF, OTF o WOFF i glifi non toccati restano identici."
		};
		p.Controls.Add(tip);
		// SyncPanel finds the glyph name label through this Tag.
		p.Tag = gname;
	}

	void OpenDialog() {
		if (font != null && font.Dirty) if (MessageBox.Show(this, "Ci sono modifiche non salvate. Aprire un altro font?", "Editor di font", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
		using (var d = new OpenFileDialog { Filter = "Font (*.ttf;*.otf;*.woff;*.woff2;*.ttc)|*.ttf;*.otf;*.woff;*.woff2;*.ttc|Tutti i file|*.*", Title = "Apri un font" }) {
			if (d.ShowDialog(this) == DialogResult.OK) OpenFont(d.FileName);
		}
	}

	public void OpenFont(string path) {
		try {
			font = FontFile.Load(path);
			// The history and originals refer to glyph objects of the previous font, so they are
			// dropped. If Load throws, font has not been replaced yet.
			undo.Clear(); redo.Clear(); originals.Clear();
			cv.Font = font; grid.Font = font; cv.G = null;
			ApplyFilter();
			updating = true;
			family.Text = font.Family; style.Text = font.Style;
			updating = false;
			info.Text = Path.GetFileName(path) + "\r\n" + font.Glyphs.Count + " glifi, " + font.UnitsPerEm + " unita'/em\r\n" + (font.IsCff ? "contorni CFF (OpenType)" : "contorni TrueType");
			// Starts on the glyph mapped to code 65 when present, otherwise on the lowest glyph id
			// in the cmap, otherwise on glyph 0.
			int gid = font.Cmap.Count > 0 ? (font.Cmap.ContainsKey(65) ? font.Cmap[65] : font.Cmap.Values.Min()) : 0;
			SelectGlyph(gid);
			grid.EnsureVisible(gid);
			preview.Invalidate(); UpdateTitle();
		} catch (Exception ex) { MessageBox.Show(this, "Non riesco ad aprire il font:\r\n" + ex.Message, "Editor di font", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
	}

	void SaveDialog() {
		if (font == null) return;
		// The default format follows the source extension (.woff2, .woff), else otf for CFF
		// outlines and ttf otherwise; FilterIndex is 1-based, matching the filter order.
		string def = IsWoff2(font.Source) ? "woff2" : (IsWoff(font.Source) ? "woff" : (font.IsCff ? "otf" : "ttf"));
		using (var d = new SaveFileDialog {
			Title = "Salva il font", Filter = "TrueType (*.ttf)|*.ttf|OpenType CFF (*.otf)|*.otf|WOFF - web (*.woff)|*.woff|WOFF2 - web compresso (*.woff2)|*.woff2", FilterIndex = (def == "otf" ? 2 : def == "woff" ? 3 : def == "woff2" ? 4 : 1),
			FileName = Path.GetFileNameWithoutExtension(font.Source) + "-modificato", OverwritePrompt = true
		}) {
			if (d.ShowDialog(this) != DialogResult.OK) return;
			string ext = d.FilterIndex == 2 ? "otf" : (d.FilterIndex == 3 ? "woff" : (d.FilterIndex == 4 ? "woff2" : "ttf"));
			string path = d.FileName;
			// The extension is forced to match the chosen filter: "a.ttf" saved with the OTF
			// filter becomes "a.otf".
			if (!path.EndsWith("." + ext, StringComparison.OrdinalIgnoreCase)) path = Path.ChangeExtension(path, ext);
			try {
				font.Save(path, ext);
				// Dirty is cleared only after Save returns without throwing.
				font.Dirty = false; UpdateTitle();
				string note = (ext == "otf" && !font.IsCff) ? "\r\nI contorni TrueType sono stati convertiti in CFF." : ((ext == "ttf" && font.IsCff) ? "\r\nI contorni CFF sono stati convertiti in TrueType (curve quadratiche)." : "");
				MessageBox.Show(this, "Salvato: " + path + note, "Editor di font", MessageBoxButtons.OK, MessageBoxIcon.Information);
			} catch (Exception ex) { MessageBox.Show(this, "Non riesco a salvare:\r\n" + ex.Message, "Editor di font", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
		}
	}

	static bool IsWoff2(string p) { return p != null && p.EndsWith(".woff2", StringComparison.OrdinalIgnoreCase); }
	static bool IsWoff(string p) { return p != null && p.EndsWith(".woff", StringComparison.OrdinalIgnoreCase); }

	void UpdateTitle() { Text = "Editor di font - ObnoVik" + (font != null ? " - " + Path.GetFileName(font.Source) + (font.Dirty ? " *" : "") : ""); }

	/// <summary>
	/// Fills grid.Items with matching glyph ids, or every id when the query is empty, then reloads
	/// the grid.
	/// </summary>
	void ApplyFilter() {
		grid.Items.Clear();
		if (font == null) { grid.Reload(); return; }
		string q = search.Text.Trim();
		if (q.Length == 0) grid.Items.AddRange(Enumerable.Range(0, font.Glyphs.Count));
		else {
			int cp = -1;
			// One character or a surrogate pair is taken as that character, so "4" searches
			// U+0034, not hex 4.
			if (q.Length == 1 || (q.Length == 2 && char.IsHighSurrogate(q[0]))) cp = char.ConvertToUtf32(q, 0);
			else {
				string h = q.StartsWith("U+", StringComparison.OrdinalIgnoreCase) ? q.Substring(2) : q;
				int v;
				// Longer input, with an optional U+ prefix, is read as up to six hex digits: "41"
				// and "U+41" both give 65.
				if (h.Length <= 6 && int.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out v)) cp = v;
			}
			// A glyph matches by code point or by a case-insensitive name substring, so "41" also
			// lists glyphs whose name contains "41".
			foreach (var g in font.Glyphs) if ((cp >= 0 && g.Unicodes.Contains(cp)) || g.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) grid.Items.Add(g.Id);
		}
		grid.Reload();
	}

	void SelectGlyph(int gid) {
		// Out-of-range ids are ignored.
		if (font == null || gid < 0 || gid >= font.Glyphs.Count) return;
		grid.Selected = gid;
		cv.G = font.Glyphs[gid];
		SyncPanel();
		grid.Invalidate();
	}

	void SyncPanel() {
		Glyph g = cv.G;
		if (g == null) return;
		updating = true;
		// Values are clamped because NumericUpDown.Value throws outside Minimum and Maximum.
		nAdv.Value = Math.Max(nAdv.Minimum, Math.Min(nAdv.Maximum, g.Adv));
		double xmin, ymin, xmax, ymax; g.Bounds(out xmin, out ymin, out xmax, out ymax);
		// The margin shown is the rounded bounding-box xmin, the same quantity the nLsb handler
		// shifts.
		nLsb.Value = Math.Max(nLsb.Minimum, Math.Min(nLsb.Maximum, (decimal)Math.Round(xmin)));
		var lab = (Label)nAdv.Parent.Tag;
		// The character itself is only shown for code points 33 to 0xD7FF.
		lab.Text = "#" + g.Id + "  " + g.Name + (g.Unicodes.Count > 0 ? "\r\nU+" + g.Unicodes[0].ToString("X4") + (g.Unicodes[0] > 32 && g.Unicodes[0] < 0xD800 ? "  \"" + char.ConvertFromUtf32(g.Unicodes[0]) + "\"" : "") : "")
			+ (g.Composite ? "\r\n(glifo composto: modificandolo diventa semplice)" : "");
		updating = false;
	}

	/// <summary>
	/// Contours are cloned so later edits cannot alter the stored copy; G keeps the glyph reference
	/// for restoring.
	/// </summary>
	GlyphSnap Snap(Glyph g) { return new GlyphSnap { G = g, Contours = g.CloneContours(), Adv = g.Adv, Edited = g.Edited }; }
	void PushUndo() {
		Glyph g = cv.G; if (g == null) return;
		if (!originals.ContainsKey(g.Id)) originals[g.Id] = Snap(g);
		// At most 300 undo entries are kept, dropping the oldest; any new edit empties redo.
		undo.Add(Snap(g)); if (undo.Count > 300) undo.RemoveAt(0); redo.Clear();
	}
	void Restore(GlyphSnap s) { s.G.Contours = s.Contours; s.G.Adv = s.Adv; s.G.Edited = s.Edited; }
	/// <summary>
	/// The current state of the same glyph goes onto the other stack before restoring, so Undo and
	/// Redo mirror each other. If the glyph is not the one shown, it is selected; otherwise the
	/// point selection is cleared.
	/// </summary>
	void Undo() { if (undo.Count == 0) return; var s = undo[undo.Count - 1]; undo.RemoveAt(undo.Count - 1); redo.Add(Snap(s.G)); Restore(s); if (cv.G != s.G) SelectGlyph(s.G.Id); else cv.Sel.Clear(); AfterHistory(); }
	void Redo() { if (redo.Count == 0) return; var s = redo[redo.Count - 1]; redo.RemoveAt(redo.Count - 1); undo.Add(Snap(s.G)); Restore(s); if (cv.G != s.G) SelectGlyph(s.G.Id); else cv.Sel.Clear(); AfterHistory(); }
	/// <summary>
	/// The font is marked dirty after any history step, even one that returns to the saved state.
	/// </summary>
	void AfterHistory() { font.Dirty = true; SyncPanel(); cv.Notify(); grid.Invalidate(); preview.Invalidate(); UpdateTitle(); }
	void RevertGlyph() {
		Glyph g = cv.G; if (g == null || !originals.ContainsKey(g.Id)) return;
		// PushUndo makes the revert undoable. Restore hands over the stored contour list, so it is
		// cloned again to keep the original untouched by later edits and allow repeated reverts.
		PushUndo(); Restore(originals[g.Id]); g.Contours = g.CloneContours(); cv.Sel.Clear(); AfterHistory();
	}

	void PreviewPaint(object sender, PaintEventArgs e) {
		var gr = e.Graphics; gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
		gr.Clear(Th.Bg0);
		if (font == null) return;
		// Scales so ascent minus descent fills 55% of the panel height, using UnitsPerEm when that
		// span is zero. For example, height 100, ascent 800, descent -200 gives 0.055 and a
		// baseline at 10 + 44 = 54.
		double scale = (preview.Height * 0.55) / (font.Ascent - font.Descent == 0 ? font.UnitsPerEm : font.Ascent - font.Descent);
		double x = 10, baseline = 10 + font.Ascent * scale;
		using (var br = new SolidBrush(Th.Text)) {
			foreach (char ch in previewText.Text) {
				int gid;
				// Each UTF-16 char is looked up directly; unmapped ones draw glyph 0.
				if (!font.Cmap.TryGetValue(ch, out gid)) gid = 0;
				if (gid >= font.Glyphs.Count) continue;
				var g = font.Glyphs[gid];
				using (var path = FontDraw.Path(g, scale, x, baseline)) gr.FillPath(br, path);
				x += g.Adv * scale;
				// Drawing stops once the pen passes the right edge.
				if (x > preview.Width) break;
			}
		}
	}
}
