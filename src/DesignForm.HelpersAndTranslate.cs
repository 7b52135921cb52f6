/*
 * Nested helpers give DesignForm's callbacks the state they need, and TranslateTexts translates
 * text objects. ImportPlacer, the dialog closures and TranslateMenuItem each hold a few fields
 * that one action reads when it runs. TableProps pairs getters and setters over one TableObj. They
 * convert between the indices the form shows (1-based or shifted) and the table's own values, and
 * clamp sizes to the grid. TranslateTexts gathers targets, guesses the source language and offers
 * to fetch missing parts. It then runs a TranslateWorker on a background task and applies the
 * results through Edit, with the translating flag and the job's progress form carried across the
 * awaits.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;

internal partial class DesignForm : Form
{
	/// <summary>
	/// Places imported objects on the current page. One object is added as is; otherwise they are
	/// wrapped in a GroupObj named after the file, e.g. "logo" for "art/logo.svg". Ids are assigned
	/// before the object joins the page, and it then becomes the only selection.
	/// </summary>
	sealed class ImportPlacer
	{
		public List<Obj> kids; public DesignForm form;
		public string path;
		public void Place() {
			Obj obj;
			if (kids.Count == 1) obj=kids[0];
			else{var g=new GroupObj{Name=Path.GetFileNameWithoutExtension(path)};
				g.Kids.AddRange(kids);g.Refit();obj=g;}
			form.Doc.AssignIds(obj);
			form.CurPage.Items.Add(obj);
			form.cv.SelectOnly(obj);
		}
	}
	/// <summary>
	/// FromBase subtracts bx and by. ToPage scales by k and adds ox and oy. Num writes a length
	/// scaled by k. With k = 2, ox = 10 and oy = 5, ToPage((3, 4)) gives (16, 13) and Num(1.23456f)
	/// gives "2.469".
	/// </summary>
	sealed class SvgTransform
	{
		public float bx, by;
		public double k, ox, oy;
		public PointF ToPage(PointF p)  => new PointF((float)(ox + p.X * k), (float)(oy + p.Y * k));
		public PointF FromBase(PointF p)  => new PointF(p.X - bx, p.Y - by);
		/// <summary>
		/// Invariant culture keeps the decimal separator a dot whatever the system locale, and
		/// "0.###" drops trailing zeros, so 1.5 prints "1.5" and 2.0 prints "2".
		/// </summary>
		public string Num(float v)  => (v * k).ToString("0.###",
			System.Globalization.CultureInfo.InvariantCulture);
	}
	/// <summary>
	/// ok starts false and only Accept sets it, before closing, so after the form closes the caller
	/// can tell an accepted close from any other.
	/// </summary>
	sealed class DialogClosure
	{
		public Form f; public bool ok;
		public void Accept() { ok = true; f.Close(); }
		public void Cancel() => f.Close();
	}
	/// <summary>
	/// Same Accept and Cancel behaviour as DialogClosure.
	/// </summary>
	sealed class OptionsDialogClosure
	{
		public Form f; public bool ok;
		public void Accept() { ok = true; f.Close(); }
		public void Cancel() => f.Close();
	}
	/// <summary>
	/// selR and selC are the 0-based selected cell read by every per-cell accessor, and fnames is
	/// the font list that the font index refers to.
	/// </summary>
	sealed class TableProps
	{
		public TextBox tb;
		public string[] fnames;
		public int selR, selC;
		public Func<CellFmt> cellFmt;
		public DesignForm form;
		public TableObj t;
		/// <summary>
		/// Skips changes while form.updating is set. Otherwise it calls Edited, then rebuilds the
		/// table from the box text with CRLF turned into LF, the same form SyncTsv compares against
		/// ToTsv.
		/// </summary>
		public void OnTsvChanged(object s, EventArgs e) {
			if (form.updating) return;
			form.Edited("tsv");
			t.FromTsv(tb.Text.Replace("\r\n", "\n"));
			form.UpdateGeometryFields();
		}
		// Se la griglia è cambiata, ricopia dentro l'editor la forma attuale.
		public void SyncTsv() { string now = t.ToTsv(); if (tb.Text.Replace("\r\n", "\n") != now) tb.Text = now.Replace("\n", "\r\n"); }
		public double GetRows() => t.Rows;
		/// <summary>
		/// The cast truncates, so 3.7 rows becomes 3. BuildProps is queued with BeginInvoke, so the
		/// rebuild runs from the form's message loop after the current call has returned rather
		/// than inside it.
		/// </summary>
		public void SetRows(double v) { t.Resize((int)v, t.Cols);
		form.BeginInvoke(new Action(RebuildAfterRows)); }
		public double GetCols() => t.Cols;
		/// <summary>
		/// Same deferred rebuild as SetRows, for columns.
		/// </summary>
		public void SetCols(double v) { t.Resize(t.Rows, (int)v);
		form.BeginInvoke(new Action(RebuildAfterCols)); }
		public double GetHeaderRows() => t.HeaderRows;
		/// <summary>
		/// Caps header rows at the row count: 5 requested on a 3-row table stores 3.
		/// </summary>
		public void SetHeaderRows(double v) => t.HeaderRows = (int)Math.Min(v, t.Rows);
		/// <summary>
		/// Reports the mean row height, so 10, 20 and 30 read as 20. SetRowHeight writes one value
		/// into every row, after which the mean equals it.
		/// </summary>
		public double GetRowHeight() => t.RowH.Average();
		public void SetRowHeight(double v) { for (int i = 0; i < t.RowH.Length; i++)
		t.RowH[i] = v; }
		public double GetWidth() => t.W;
		/// <summary>
		/// Scales every column by v / W so their proportions hold. With W = 200, columns 50 and
		/// 150, and v = 300, k = 1.5 and the columns become 75 and 225.
		/// </summary>
		public void SetWidth(double v) { double k = v / t.W;
		for (int c = 0; c < t.ColW.Length; c++) t.ColW[c] *= k;
		t.W = v; }
		/// <summary>
		/// IndexOf gives -1 for a font not in fnames, and Max turns that into 0, so an unknown font
		/// shows as the first entry.
		/// </summary>
		public int GetFontIndex() => Math.Max(0, Array.IndexOf(fnames, t.Font));
		public void SetFontIndex(int i) => t.Font = fnames[i];
		public double GetSize() => t.Size;
		public void SetSize(double v) => t.Size = v;
		public double GetPad() => t.Pad;
		public void SetPad(double v) => t.Pad = v;
		public bool GetBold() => t.Bold;
		public void SetBold(bool v) => t.Bold = v;
		public int GetAlign() => t.Align;
		public void SetAlign(int i) => t.Align = i;
		public System.Drawing.Color GetTextColor() => t.TextColor;
		public void SetTextColor(System.Drawing.Color c) => t.TextColor = c;
		public System.Drawing.Color GetHeaderFill() => t.HeaderFill;
		public void SetHeaderFill(System.Drawing.Color c) => t.HeaderFill = c;
		public System.Drawing.Color GetHeaderText() => t.HeaderText;
		public void SetHeaderText(System.Drawing.Color c) => t.HeaderText = c;
		public System.Drawing.Color GetBodyFill() => t.BodyFill;
		public void SetBodyFill(System.Drawing.Color c) => t.BodyFill = c;
		public System.Drawing.Color GetAltFill() => t.AltFill;
		public void SetAltFill(System.Drawing.Color c) => t.AltFill = c;
		public System.Drawing.Color GetBorderColor() => t.BorderColor;
		public void SetBorderColor(System.Drawing.Color c) => t.BorderColor = c;
		public double GetBorderW() => t.BorderW;
		public void SetBorderW(double v) => t.BorderW = v;
		/// <summary>
		/// Rows and columns are shown 1-based and stored 0-based. The setters cap at the last index
		/// (row 10 on a 4-row table selects index 3) and call RefreshProps so the per-cell values
		/// follow the new cell.
		/// </summary>
		public double GetSelRow() => selR + 1;
		public void SetSelRow(double v) { selR = Math.Min(t.Rows - 1, (int)v - 1); form.RefreshProps(); }
		public double GetSelCol() => selC + 1;
		public void SetSelCol(double v) { selC = Math.Min(t.Cols - 1, (int)v - 1); form.RefreshProps(); }
		/// <summary>
		/// A cell without its own format yields a fresh default CellFmt, which this method does not
		/// store in the table.
		/// </summary>
		public CellFmt CurrentFmt() => t.Fmt(selR, selC) ?? new CellFmt();
		public double GetRowSpan() => cellFmt().RS;
		/// <summary>
		/// Span is held between 1 and the cells left from the selected one: with 5 rows and selR =
		/// 3, a row span of 4 becomes 2. Writes go through FmtEdit, reads through cellFmt.
		/// </summary>
		public void SetRowSpan(double v) => t.FmtEdit(selR, selC).RS = Math.Max(1, Math.Min((int)v, t.Rows - selR));
		public double GetColSpan() => cellFmt().CS;
		public void SetColSpan(double v) => t.FmtEdit(selR, selC).CS = Math.Max(1, Math.Min((int)v, t.Cols - selC));
		/// <summary>
		/// Bold maps to an index: negative to 0, positive to 1, zero to 2. SetCellBold maps 0 back
		/// to -1, 1 to 1 and anything else to 0, so the -1 that ResetCell writes reads as index 0.
		/// </summary>
		public int GetCellBold() => cellFmt().Bold < 0 ? 0 : cellFmt().Bold > 0 ? 1 : 2;
		public void SetCellBold(int i) { var f = t.FmtEdit(selR, selC); f.Bold = i == 0 ? -1 : i == 1 ? 1 : 0; }
		/// <summary>
		/// Shifted by one so an Align of -1, the value ResetCell writes, shows as index 0.
		/// </summary>
		public int GetCellAlign() => cellFmt().Align + 1;
		public void SetCellAlign(int i) => t.FmtEdit(selR, selC).Align = i - 1;
		public double GetCellSize() => cellFmt().Size;
		public void SetCellSize(double v) => t.FmtEdit(selR, selC).Size = v;
		/// <summary>
		/// The cell's own Color is used only when it is non-empty; with no format or an empty Color
		/// the table TextColor is returned.
		/// </summary>
		public System.Drawing.Color GetCellColor() { var f = t.Fmt(selR, selC); return f != null && f.Color.Length > 0 ? Js.ColOf(f.Color, t.TextColor) : t.TextColor; }
		public void SetCellColor(System.Drawing.Color c) => t.FmtEdit(selR, selC).Color = Js.Col(c);
		/// <summary>
		/// When FillOf returns null, the table's BodyFill is used instead.
		/// </summary>
		public System.Drawing.Color GetCellFill() { var o = t.FillOf(selR, selC); return o ?? t.BodyFill; }
		/// <summary>
		/// CellFills is flat and row-major: with 4 columns, row 2 column 1 is slot 2 * 4 + 1 = 9.
		/// </summary>
		public void SetCellFill(System.Drawing.Color c) => t.CellFills[selR * t.Cols + selC] = Js.Col(c);
		/// <summary>
		/// Does the same clearing as ClearCell, but inside form.Edit with false as the second
		/// argument. The chained assignments set Bold and Align to -1 and Color and Font to empty.
		/// </summary>
		public void ResetCell() => form.Edit(() => { t.CellFills[selR * t.Cols + selC] = "";
		var f = t.Fmt(selR, selC); if (f != null) { f.Bold = f.Align = -1; f.Size = 0; f.Color = f.Font = ""; } }, false);
		void RebuildAfterRows() { form.BuildProps(); }
		void RebuildAfterCols() { form.BuildProps(); }
		public void ClearCell() { t.CellFills[selR * t.Cols + selC] = "";
		var f = t.Fmt(selR, selC); if (f != null) { f.Bold = f.Align = -1; f.Size = 0; f.Color = f.Font = ""; } }
	}
	/// <summary>
	/// Binds a target language code so that parameterless handlers can translate either the
	/// selection or the whole document.
	/// </summary>
	sealed class TranslateMenuItem
	{
		public string code; public DesignForm form;
		public void TranslateSelection() { form.TranslateTexts(this.code, false); }
		public void TranslateDocument() { form.TranslateTexts(this.code, true); }
	}
	/// <summary>
	/// f is the progress form. It is set back to null once ended, so later cleanup can tell whether
	/// End is still due.
	/// </summary>
	sealed class TranslateJob
	{
		public List<TextObj> targets;
		public string from; public TrProgressForm f;
		public string to;
	}
	/// <summary>
	/// Translates each distinct string once on a background task. Apply later writes the results
	/// back. done and sw feed the time estimate.
	/// </summary>
	sealed class TranslateWorker
	{
		public TranslateJob job;
		public List<string> distinct; public Dictionary<string, string> map;
		public int done; public System.Diagnostics.Stopwatch sw;
		/// <summary>
		/// The callback lets Translate poll the progress form's cancel token. After each string the
		/// remaining time is el / fr - el: 10 of 40 done after 6 s gives fr = 0.25 and about 18 s
		/// left. The estimate appears only past 5% and before the last string.
		/// </summary>
		public void Run() { foreach (var s in distinct) { map[s] = OfflineTr.Translate(s, job.from, job.to, () => job.f.Cts.IsCancellationRequested); done++; double fr = (double)done / distinct.Count, el = sw.Elapsed.TotalSeconds; job.f.Report("Traduzione in corso..." + (fr > 0.05 && done < distinct.Count ? " restano circa " + Math.Ceiling(el / fr - el).ToString("0") + " s" : ""), fr); } }
		/// <summary>
		/// Targets that share a text all receive the one translation; a text with no entry in map
		/// stays unchanged.
		/// </summary>
		public void Apply() { foreach (var t in job.targets) { string tr; if (map.TryGetValue(t.Text, out tr)) t.Text = tr; } }
	}
	/// <summary>
	/// Returns at once while translating is set. Scope is every page and master for wholeDoc,
	/// otherwise the selection if there is one, otherwise the current page.
	/// </summary>
	async void TranslateTexts(string to, bool wholeDoc)
	{
		var job = new TranslateJob { to = to };
		if (translating) return;
		cv.CommitEdit();
		job.targets = new List<TextObj>();
		if (wholeDoc)
		{
			foreach (var p in Doc.Pages) CollectTexts(p.Items, job.targets);
			foreach (var p in Doc.Masters) CollectTexts(p.Items, job.targets);
		}
		else if (cv.Sel.Count > 0) CollectTexts(cv.Sel, job.targets);
		else CollectTexts(CurPage.Items, job.targets);
		if (job.targets.Count == 0)
		{
			MessageBox.Show(this, "Non ci sono testi da tradurre.", "ObnoVik", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			return;
		}
		// The language guess sees all target texts joined by spaces, cut to their first 3000
		// characters.
		string sample = string.Join(" ", job.targets.Select(t => t.Text).ToArray());
		if (sample.Length > 3000) sample = sample.Substring(0, 3000);
		job.from = LangGuess.Guess(sample);
		if (job.from == null)
		{
			MessageBox.Show(this, "Non riesco a riconoscere la lingua del testo (troppo corto o misto). Le lingue riconosciute sono italiano, inglese, francese, tedesco, spagnolo e portoghese.", "ObnoVik", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			return;
		}
		if (job.from == job.to)
		{
			MessageBox.Show(this, "Il testo è già in questa lingua.", "ObnoVik", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			return;
		}
		long bytes;
		// Missing returns null when the language pair is not offered at all. Otherwise it lists
		// the parts still to fetch and, through bytes, their total size.
		List<string> missing = OfflineTr.Missing(job.from, job.to, out bytes);
		if (missing == null)
		{
			MessageBox.Show(this, "La traduzione " + job.from.ToUpper() + " → " + job.to.ToUpper() + " non è disponibile.", "ObnoVik", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			return;
		}
		if (missing.Count > 0 || !TrParts.DllReady)
		{
			// Size shows as whole MB, at least 1: 524288 bytes divides to 0 and is shown as 1.
			string ask = "Per tradurre " + job.from.ToUpper() + " → " + job.to.ToUpper() + " servono circa "
				+ Math.Max(1L, bytes / 1048576L).ToString()
				+ " MB di componenti (modelli Opus-MT, licenza CC-BY-4.0).\n\nNon sono nel programma: si scaricano una volta sola, adesso, e restano in:\n"
				+ TrParts.Dir + "\n\nScaricarli ora?";
			if (MessageBox.Show(this, ask, "ObnoVik", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
		}
		// The progress form and the translating flag are set only after every early return, so
		// those returns leave nothing to undo.
		job.f = new TrProgressForm(this, "Traduci i testi");
		job.f.Begin();
		translating = true;
		try
		{
			try
			{
				var worker = new TranslateWorker { job = job };
				// Parts are fetched under the same condition that raised the question, reporting
				// through the progress form and honouring its cancel token.
				if (missing.Count > 0 || !TrParts.DllReady)
					await TrParts.EnsureAsync(missing, new Action<string, double>(job.f.Report), job.f.Cts.Token);
				// Using distinct strings means objects that share a text cost one translation.
				worker.distinct = job.targets.Select(t => t.Text).Distinct().ToList();
				worker.map = new Dictionary<string, string>();
				worker.done = 0;
				worker.sw = System.Diagnostics.Stopwatch.StartNew();
				// Translation runs off the UI thread. The await resumes on the form's thread,
				// where the progress form is ended and the map is applied through Edit.
				await Task.Run(new Action(worker.Run));
				// job.f is nulled right after End so the handlers below do not end it a second
				// time.
				job.f.End();
				job.f = null;
				Edit(new Action(worker.Apply), true);
				status.Text = "Tradotti " + job.targets.Count + " testi (" + job.from.ToUpper() + " → " + job.to.ToUpper() + "). Se un testo esce dal riquadro, ridimensionalo; Ctrl+Z annulla la traduzione.";
			}
			catch (OperationCanceledException)
			{
				// A cancel leaves job.f set, so the finally block ends the progress form.
				status.Text = "Traduzione annullata.";
			}
			catch (Exception ex)
			{
				if (job.f != null) { job.f.End(); job.f = null; }
				MessageBox.Show(this, "Traduzione non riuscita:\n" + ex.Message, "ObnoVik", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				status.Text = "Traduzione non riuscita.";
			}
		}
		finally
		{
			// Cleared on every exit from the try, whether the run succeeded, was cancelled or
			// failed.
			translating = false;
			if (job.f != null) job.f.End();
		}
	}
	enum UndoScope
	{
		Page = 0,
		Master = 1,
		Document = 2,
	}
}
