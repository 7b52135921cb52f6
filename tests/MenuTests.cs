/*
 * Drives the main window through its menus, tools and file paths, then checks the document model
 * afterwards. Win builds and shows the form off-screen and reaches private fields and protected
 * handlers by reflection through Ui's Field and Call, so events run the same code a real mouse or
 * key would. Modal wraps any action that may open windows: a timer armed before the action finds
 * each new visible form, waits for it to settle, and hands it to the next scripted answer, closing
 * any extras. Temp files share one folder, which is also stored as the dialogs' last folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;
using static Ui;

// The main window's menus, tools and files, driven as a user drives them under Xvfb: menu items by
// their Italian text, keys and mouse through the form's and canvas's own handlers. Dialogs (also
// file dialogs and message boxes, which Mono draws as forms) are answered by a timer while they
// are open.
public class MenuTests
{
    // Files go to a small folder of their own, which the file dialogs open on (they list it).
    static readonly string Dir = Directory.CreateDirectory(Ui.Tmp()).FullName;
    /// <summary>
    /// lastDir is reset on every call, so a dialog opened after making a file starts in this folder
    /// whatever an earlier dialog left there.
    /// </summary>
    static string Tmp(string ext = "") { Cfg.Set("lastDir", Dir); return Path.Combine(Dir, Guid.NewGuid().ToString("N") + ext); }

    /// <summary>Runs act; each window it opens is handed to the next answer (or closed). Returns
    /// the titles of the windows seen. After 30 s every new window is closed, so nothing hangs.</summary>
    internal static List<string> Modal(Action act, params Action<Form>[] answers)
    {
        // i points at the next unused answer, and t0 starts the 30 s limit.
        var seen = new List<string>(); int i = 0; var t0 = DateTime.Now;
        // Windows already open before act, the main window among them, are never answered.
        var known = new HashSet<Form>(Application.OpenForms.Cast<Form>());
        var shown = new Dictionary<Form, DateTime>();
        // A WinForms timer ticks on this thread's message loop, including the nested loop a modal
        // dialog runs. That is why it can answer the dialog while act is blocked inside it.
        var tm = new Timer { Interval = 100 };
        tm.Tick += (s, e) => {
            // Stopping the timer for the length of the tick keeps an answer that pumps messages
            // from re-entering this handler.
            tm.Stop();
            // only this thread's windows: other test classes run their own windows at the same time
            var open = Application.OpenForms.Cast<Form>().Where(x => !known.Contains(x) && x.Visible && !x.InvokeRequired).ToList();
            // Past the limit, every open window is closed without being recorded in seen.
            if ((DateTime.Now - t0).TotalSeconds > 30) foreach (var x in open) x.Close();
            else if (open.Count > 0)
            {
                // a window is answered once it has settled (Mono's file dialog fills its fields after showing)
                var dlg = open.Last(); if (!shown.ContainsKey(dlg)) shown[dlg] = DateTime.Now;
                if ((DateTime.Now - shown[dlg]).TotalMilliseconds < 300) { tm.Start(); return; }
                // Adding the window to known hides it from later ticks, so each window is answered
                // once.
                known.Add(dlg); seen.Add(dlg.Text);
                // Windows beyond the given answers are closed, so a test can pass no answers and
                // still count the windows that appeared.
                if (i < answers.Length) answers[i++](dlg); else dlg.Close();
            }
            tm.Start();
        };
        tm.Start();
        // DoEvents runs pending messages before the checks. The timer is stopped and disposed even
        // when act throws, so it cannot answer a later test's windows.
        try { act(); Application.DoEvents(); } finally { tm.Stop(); tm.Dispose(); }
        return seen;
    }
    /// <summary>
    /// Clicks the first Button or TxtBtn anywhere in the window whose text equals text exactly;
    /// First throws when none matches.
    /// </summary>
    internal static Action<Form> Press(string text)
    {
        return d => {
            var c = All(d).First(x => x.Text == text && (x is Button || x is TxtBtn));
            if (c is TxtBtn) ((TxtBtn)c).PerformClick(); else ((Button)c).PerformClick();
        };
    }
    /// <summary>Answers a file dialog (Mono's) by typing the full path and pressing Save/Open.</summary>
    static Action<Form> FileAns(string path)
    {
        return d => {
            // The path field is the combo box of exactly the ComboBox type with the DropDown
            // style; the exact-type check skips other combos the dialog holds.
            All(d).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            // One answer serves both kinds of file dialog, whichever of its buttons reads Save or
            // Open.
            All(d).OfType<Button>().First(b => b.Text == "Save" || b.Text == "Open").PerformClick();
        };
    }
    /// <summary>
    /// Sets Index, then reads the Changed delegate from its backing field by reflection and invokes
    /// it, so the dialog reacts as it would to a pick; with no handler attached nothing is called.
    /// </summary>
    static void Choose(DropBtn d, int i)
    {
        d.Index = i;
        ((EventHandler)typeof(DropBtn).GetField("Changed", BF).GetValue(d))?.Invoke(d, EventArgs.Empty);
    }

    /// <summary>The main window as Main builds it, shown off-screen.</summary>
    sealed class Win : IDisposable
    {
        public DesignForm F; public DesignCanvas Cv;
        /// <summary>
        /// args reach the form as command-line arguments. Show and DoEvents let the form finish
        /// loading before the canvas is read. Snap is turned off so drags land exactly on the
        /// coordinates the tests assert.
        /// </summary>
        public Win(params string[] args)
        {
            F = new DesignForm(args) { StartPosition = FormStartPosition.Manual, Location = new Point(-5000, -5000) };
            F.Show(); Application.DoEvents();
            Cv = Get<DesignCanvas>("cv"); Cv.Snap = false;
        }
        public T Get<T>(string field) { return Field<T>(F, field); }
        public Page Pg { get { return F.CurPage; } }
        public ToolStripMenuItem Item(string text)
        {
            // Looks only at the first level under each top menu, in menu order, and returns the
            // first item whose text starts with text. A short label such as Duplica also matches
            // Duplica pagina, so the order decides which one is found.
            return F.MainMenuStrip.Items.Cast<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.OfType<ToolStripMenuItem>()).First(i => i.Text.StartsWith(text));
        }
        /// <summary>
        /// DoEvents lets the command's follow-up messages run before the test checks the state.
        /// </summary>
        public void Menu(string text) { Item(text).PerformClick(); Application.DoEvents(); }
        /// <summary>
        /// Adds the shape straight to the current page's items, with ids from the document, without
        /// using a tool or menu.
        /// </summary>
        public ShapeObj Shape(double x, double y, double w = 100, double h = 100)
        {
            var s = new ShapeObj { X = x, Y = y, W = w, H = h };
            F.Doc.AssignIds(s); Pg.Items.Add(s); return s;
        }
        public TextObj Text(string text, double x, double y)
        {
            var t = new TextObj { Text = text, X = x, Y = y, W = 200, H = 60, Size = 20, AutoH = false };
            F.Doc.AssignIds(t); Pg.Items.Add(t); return t;
        }
        /// <summary>
        /// Converts page coordinates to canvas pixels with the canvas's own transform, rounded to
        /// the nearest pixel, so clicks follow the current zoom and pan.
        /// </summary>
        public Point S(double x, double y) { return Point.Round(Cv.ToScreen(new PointF((float)x, (float)y))); }
        /// <summary>
        /// Calls the canvas's protected mouse handler by name, with an event at pixel p.
        /// </summary>
        void M(string what, Point p, int clicks, MouseButtons b = MouseButtons.Left)
        {
            Call(Cv, what, new MouseEventArgs(b, clicks, p.X, p.Y, 0)); Application.DoEvents();
        }
        /// <summary>
        /// A click is a press and a release at the same pixel; clicks 2 makes it a double-click.
        /// </summary>
        public void Click(double x, double y, int clicks = 1) { var p = S(x, y); M("OnMouseDown", p, clicks); M("OnMouseUp", p, clicks); }
        public void Drag(double x0, double y0, double x1, double y1) { DragPx(S(x0, y0), S(x1, y1)); }
        /// <summary>
        /// Moves in four equal steps between press and release, so handlers that track movement see
        /// intermediate points. Integer division rounds each step down: from x 0 to 10 the moves
        /// are 2, 5, 7 and 10.
        /// </summary>
        public void DragPx(Point a, Point b)
        {
            M("OnMouseDown", a, 1);
            for (int k = 1; k <= 4; k++) M("OnMouseMove", new Point(a.X + (b.X - a.X) * k / 4, a.Y + (b.Y - a.Y) * k / 4), 0);
            M("OnMouseUp", b, 1);
        }
        /// <summary>A key as the window delivers it: the form first (KeyPreview), then the canvas.</summary>
        public void Key(Keys k)
        {
            var e = new KeyEventArgs(k);
            // When the form's handler sets Handled, the canvas never sees the key.
            Call(F, "OnKeyDown", e); if (!e.Handled) Call(Cv, "OnKeyDown", e);
            Application.DoEvents();
        }
        /// <summary>A menu shortcut pressed on the canvas, through the form's command keys.</summary>
        public void Shortcut(Keys k)
        {
            // ProcessCmdKey is protected, so it is invoked by reflection with a WM_KEYDOWN (0x100)
            // message addressed to the canvas. The message carries only the key code, while
            // keyData keeps the modifiers that menu shortcuts match.
            var m = typeof(Form).GetMethod("ProcessCmdKey", BF);
            m.Invoke(F, new object[] { Message.Create(Cv.Handle, 0x100, (IntPtr)(int)(k & Keys.KeyCode), IntPtr.Zero), k }); Application.DoEvents();
        }
        /// <summary>
        /// Clicks the tool's toolbox button through its protected OnClick.
        /// </summary>
        public void Pick(Tool t) { Get<Dictionary<Tool, IconBtn>>("toolBtns")[t].GetType().GetMethod("OnClick", BF).Invoke(Get<Dictionary<Tool, IconBtn>>("toolBtns")[t], new object[] { EventArgs.Empty }); }
        /// <summary>
        /// Some tests close the form themselves, through Esci, so it is disposed only if still
        /// alive.
        /// </summary>
        public void Dispose() { if (!F.IsDisposed) F.Dispose(); }
    }

    /// <summary>
    /// A one-page IDML package, 300 wide and 400 high, holding one rectangle; both Apri and the
    /// IDML self-test read it.
    /// </summary>
    static string MakeIdml()
    {
        var path = Tmp(".idml");
        using (var z = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
        {
            Action<string, string> put = (n, s) => { using (var w = new StreamWriter(z.CreateEntry(n).Open())) w.Write(s); };
            put("designmap.xml", "<Document><Spread src=\"Spreads/S1.xml\"/></Document>");
            put("Spreads/S1.xml", "<idPkg:Spread xmlns:idPkg=\"x\"><Spread Self=\"s1\"><Page Self=\"p1\" GeometricBounds=\"0 0 400 300\" ItemTransform=\"1 0 0 1 0 0\"/>"
                + "<Rectangle Self=\"r1\" ItemTransform=\"1 0 0 1 0 0\"><Properties><PathGeometry><GeometryPathType PathOpen=\"false\"><PathPointArray>"
                + "<PathPointType Anchor=\"10 20\"/><PathPointType Anchor=\"10 70\"/><PathPointType Anchor=\"110 70\"/><PathPointType Anchor=\"110 20\"/>"
                + "</PathPointArray></GeometryPathType></PathGeometry></Properties></Rectangle></Spread></idPkg:Spread>");
        }
        return path;
    }
    static string MakeSvg()
    {
        var p = Tmp(".svg");
        // A 200×100 SVG with a red rectangle and a blue circle, which become two items when opened
        // or dropped.
        File.WriteAllText(p, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"200\" height=\"100\"><rect x=\"10\" y=\"10\" width=\"80\" height=\"40\" fill=\"#ff0000\"/><circle cx=\"150\" cy=\"50\" r=\"30\" fill=\"#0000ff\"/></svg>");
        return p;
    }
    static string MakePng()
    {
        var p = Tmp(".png");
        // A 40×20 green PNG, which becomes one image object when passed on the command line or
        // dropped.
        using (var b = new Bitmap(40, 20)) { using (var g = Graphics.FromImage(b)) g.Clear(Color.Green); b.Save(p); }
        return p;
    }

    // ---------------- File ----------------

    [Fact]
    public void NewClosesOnCreaAndMakesEachFormatOrientationCustomSizeAndAnimation()
    {
        using (var w = new Win())
        {
            // The dialog's drop buttons are told apart by item count: 7 for the format list and 2
            // for the orientation list. Entry 1 of each yields the 210 × 148 mm pages checked
            // below.
            Action<Form> a5Landscape = d => {
                var dd = All(d).OfType<DropBtn>().ToList();
                Choose(dd.First(x => x.Items.Count == 7), 1); Choose(dd.First(x => x.Items.Count == 2), 1); Press("Crea")(d);
            };
            // Exactly one window, the new-document dialog, must appear, and the new document
            // starts with no unsaved mark in the title.
            Assert.Equal(new[] { "Nuovo documento" }, Modal(() => w.Menu("Nuovo"), a5Landscape));
            Assert.Equal(4, w.F.Doc.Pages.Count);
            Assert.Equal(Units.FromMm(210), w.F.Doc.Pages[0].W, 1); Assert.Equal(Units.FromMm(148), w.F.Doc.Pages[0].H, 1);
            Assert.DoesNotContain("*", w.F.Text);
            Modal(() => w.Menu("Nuovo"), d => {
                // Entry 6 of the format list is the one that takes the typed size. The width and
                // height boxes are found by their current values, 210 and 297, and set to 100 and
                // 50.
                Choose(All(d).OfType<DropBtn>().First(x => x.Items.Count == 7), 6);
                var n = All(d).OfType<NumericUpDown>().ToList();
                n.First(x => x.Value == 210).Value = 100; n.First(x => x.Value == 297).Value = 50; Press("Crea")(d);
            });
            Assert.Equal(Units.FromMm(100), w.F.Doc.Pages[0].W, 1); Assert.Equal(Units.FromMm(50), w.F.Doc.Pages[0].H, 1);
            // The numeric box that starts at 800 is found by that value and set to 400 before
            // Crea.
            Modal(() => w.Menu("Nuovo"), d => { Press("SVG animato")(d); All(d).OfType<NumericUpDown>().First(x => x.Value == 800).Value = 400; Press("Crea")(d); });
            Assert.True(w.F.Doc.Anim); Assert.Single(w.F.Doc.Pages); Assert.Equal(300, w.F.Doc.Pages[0].W, 1);
            var before = w.F.Doc;
            // Annulla closes the dialog without any change: the same document object stays loaded.
            Assert.Single(Modal(() => w.Menu("Nuovo"), Press("Annulla")));
            Assert.Same(before, w.F.Doc);
        }
    }

    [Fact]
    public void StartsCleanAndEsciAsksToSaveOnlyWithChanges()
    {
        using (var w = new Win())
        {
            Assert.DoesNotContain("*", w.F.Text);
            // With no changes, Esci closes the window at once, without a prompt.
            Assert.Empty(Modal(() => w.Menu("Esci")));
            Assert.True(w.F.IsDisposed);
        }
        using (var w = new Win())
        {
            w.Menu("Aggiungi pagina");
            Assert.EndsWith("*", w.F.Text);
            // After a change, Cancel in the save prompt keeps the window open, and No then closes
            // it without saving.
            Assert.Single(Modal(() => w.Menu("Esci"), Press("Cancel")));
            Assert.True(w.F.Visible);
            Modal(() => w.Menu("Esci"), Press("No"));
            Assert.True(w.F.IsDisposed);
        }
    }

    [Fact]
    public void ApriOpensNdzSvgAndIdml()
    {
        var ndz = Tmp(".ndz");
        // A new document saved with one added page has two pages, which tells its load apart from
        // the window's own one-page document.
        var d = new Doc(); d.Pages.Add(new Page()); d.Save(ndz);
        using (var w = new Win())
        {
            Modal(() => w.Menu("Apri"), FileAns(ndz));
            Assert.Equal(2, w.F.Doc.Pages.Count); Assert.Contains(Path.GetFileName(ndz), w.F.Text);
            Modal(() => w.Menu("Apri"), FileAns(MakeSvg()));
            Assert.Equal(2, w.F.Doc.Pages[0].Items.Count);
            Assert.Equal(150, w.F.Doc.Pages[0].W, 1);
            // Each Apri gets a single answer, for the file dialog, so no save prompt may come
            // before it.
            Modal(() => w.Menu("Apri"), FileAns(MakeIdml()));
            Assert.Equal(300, w.F.Doc.Pages[0].W, 1);
            Assert.Single(w.F.Doc.Pages[0].Items);
        }
    }

    [Fact]
    public void SalvaAndSalvaConNomeWriteTheFormatOfTheName()
    {
        string ndz = Tmp(".ndz"), pdf = Tmp(".pdf"), svg = Tmp(".svg");
        using (var w = new Win())
        {
            w.Shape(50, 50);
            w.Menu("Aggiungi pagina");
            // The first Salva has no name yet, so it opens a file dialog; the .ndz extension
            // selects the native format.
            Modal(() => w.Menu("Salva"), FileAns(ndz));
            Assert.Equal(2, Doc.Load(ndz).Pages.Count);
            Assert.DoesNotContain("*", w.F.Text);
            w.Menu("Aggiungi pagina");
            Assert.Empty(Modal(() => w.Menu("Salva")));        // the name is known: no dialog
            Assert.Equal(3, Doc.Load(ndz).Pages.Count);
            // Salva con nome writes the format of the extension typed: PDF here, SVG next.
            Modal(() => w.Menu("Salva con nome"), FileAns(pdf));
            Assert.StartsWith("%PDF", File.ReadAllText(pdf));
            Modal(() => w.Menu("Salva con nome"), FileAns(svg));
            Assert.Contains("<svg", File.ReadAllText(svg));
        }
    }

    [Fact]
    public void EsportaPdfWithBleedAndCropMarksPngAndSvg()
    {
        string pdf = Tmp(".pdf"), png = Tmp(".png"), svg = Tmp(".svg"), anim = Tmp(".svg");
        using (var w = new Win())
        {
            w.Shape(50, 50);
            // The PDF dialog has exactly one number box and one check box, set to 3 and checked;
            // Esporta... then opens the file dialog answered by the second action.
            var seen = Modal(() => w.Menu("Esporta PDF"), d => {
                All(d).OfType<NumericUpDown>().Single().Value = 3; All(d).OfType<CheckBox>().Single().Checked = true; Press("Esporta...")(d);
            }, FileAns(pdf));
            Assert.Equal("Esporta PDF", seen[0]);
            var text = Encoding.ASCII.GetString(File.ReadAllBytes(pdf));
            double bl = Units.FromMm(3), pw = w.Pg.W;
            // The trim box must start at the 3 mm bleed converted to page units and rounded to two
            // decimals. Commas in the file are turned into dots, so a decimal comma also matches.
            Assert.Contains("/TrimBox [" + Math.Round(bl, 2).ToString(System.Globalization.CultureInfo.InvariantCulture), text.Replace(",", "."));
            Modal(() => w.Menu("Esporta PNG"), Press("Esporta..."), FileAns(png));
            // The PNG width is the page width taken at 72 units per inch and rendered at 150
            // pixels per inch.
            using (var b = new Bitmap(png)) Assert.Equal(Math.Round(pw * 150 / 72), b.Width, 0);
            Modal(() => w.Menu("Esporta SVG"), FileAns(svg));
            Assert.DoesNotContain("data-nice-anim", File.ReadAllText(svg));
            // The plain document exported a static SVG; after Animazione and a second page, the
            // same export writes the animated form, marked by data-nice-anim.
            w.Menu("Animazione"); w.Menu("Aggiungi pagina");
            Modal(() => w.Menu("Esporta SVG"), FileAns(anim));
            Assert.Contains("data-nice-anim", File.ReadAllText(anim));
        }
    }

    [Fact]
    public void FileOnTheCommandLineAndDroppedFilesAreOpenedOrPlaced()
    {
        var ndz = Tmp(".ndz"); var d = new Doc(); d.Pages.Add(new Page()); d.Save(ndz);
        // A document file passed as an argument is opened; an image file passed the same way is
        // placed on the page of a new document.
        using (var w = new Win(ndz)) { Assert.Equal(2, w.F.Doc.Pages.Count); Assert.Contains(Path.GetFileName(ndz), w.F.Text); }
        using (var w = new Win(MakePng())) Assert.IsType<ImageObj>(w.Pg.Items.Single());
        using (var w = new Win())
        {
            // Dropping several files places each one on the current page: the PNG first, then the
            // SVG's two shapes.
            var data = new DataObject(DataFormats.FileDrop, new[] { MakePng(), MakeSvg() });
            Call(w.F, "OnDragDrop", new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
            Assert.IsType<ImageObj>(w.Pg.Items[0]);
            Assert.Equal(2, w.Pg.Items.OfType<ShapeObj>().Count());      // the SVG's rectangle and circle
        }
    }

    [Fact]
    public void SwitchesRunToTheirEnd()
    {
        // Each switch runs the program in its own process and leaves a result file. An .err file
        // next to the target marks a failure, and ok.txt or .ok marks success.
        var dir = Tmp(""); Directory.CreateDirectory(dir);
        string scen = Tmp(".ndz"), idmlOut = Tmp(""), nd = Tmp(".png"), ndc = Tmp(".png");
        RunExe("--make-scen", scen);
        Assert.Equal(2, Doc.Load(scen).Pages[0].Items.Count);
        RunExe("--selftest", dir);
        Assert.False(File.Exists(dir + ".err")); Assert.True(File.Exists(Path.Combine(dir, "ok.txt")));
        RunExe("--selftest-idml", MakeIdml(), idmlOut);
        // The IDML self-test writes a report to its output path plus .txt, giving the page as
        // width x height.
        Assert.Contains("pagina 1 300x400", File.ReadAllText(idmlOut + ".txt"));
        RunExe("--selftest-newdoc", nd);
        Assert.False(File.Exists(nd + ".err")); Assert.Equal("anim=False pagine=4", File.ReadAllText(nd + ".ok"));
        RunExe("--selftest-newdoc", ndc, "custom");
        Assert.False(File.Exists(ndc + ".err")); Assert.True(File.Exists(ndc + ".ok"));
    }

    // ---------------- Modifica ----------------

    [Fact]
    public void ModificaUndoRedoCutCopyPasteDuplicateDeleteSelectAll()
    {
        using (var w = new Win())
        {
            var a = w.Shape(50, 50); var b = w.Shape(300, 300);
            w.Menu("Seleziona tutto"); Assert.Equal(2, w.Cv.Sel.Count);
            w.Cv.SetSel(a);
            w.Menu("Duplica"); Assert.Equal(3, w.Pg.Items.Count);
            w.Menu("Elimina"); Assert.Equal(2, w.Pg.Items.Count);
            w.Menu("Annulla"); Assert.Equal(3, w.Pg.Items.Count);
            w.Menu("Ripristina"); Assert.Equal(2, w.Pg.Items.Count);
            w.Cv.SetSel(w.Pg.Items[0]);
            w.Menu("Copia"); w.Menu("Incolla");
            // The pasted copy of the shape at 50 lands at 62, 12 units from the original.
            Assert.Equal(3, w.Pg.Items.Count); Assert.Equal(62, w.Pg.Items[2].X, 1);
            w.Menu("Taglia"); Assert.Equal(2, w.Pg.Items.Count);
            w.Menu("Incolla"); Assert.Equal(3, w.Pg.Items.Count);
            // an object selected inside a group is deleted from the group
            w.Menu("Seleziona tutto"); w.Menu("Raggruppa");
            var g = (GroupObj)w.Pg.Items.Single(); w.Cv.SetSel(g.Kids[0]);
            // Deleting the kid leaves the group on the page with its two other kids.
            w.Menu("Elimina"); Assert.Equal(2, g.Kids.Count);
        }
    }

    // ---------------- Oggetto ----------------

    [Fact]
    public void OggettoTableGroupStackingFlipPathAndLock()
    {
        using (var w = new Win())
        {
            // The table dialog is confirmed with its default values.
            Assert.Single(Modal(() => w.Menu("Inserisci tabella"), Press("Inserisci")));
            Assert.IsType<TableObj>(w.Pg.Items.Single());
            w.Pg.Items.Clear();
            var a = w.Shape(50, 50); var b = w.Shape(100, 100); var c = w.Shape(150, 150);
            // Grouping two of the three shapes leaves the group and c on the page, and the group
            // becomes the selection.
            w.Cv.SetSel(a, b); w.Menu("Raggruppa");
            var g = Assert.IsType<GroupObj>(w.Cv.Sel.Single()); Assert.Equal(2, w.Pg.Items.Count);
            w.Menu("Separa gruppo"); Assert.Equal(3, w.Pg.Items.Count);
            w.Cv.SetSel(a);
            // The stacking commands move a one step or to an end, among three items: to the top,
            // one back to index 1, to the bottom, then one forward to index 1 again.
            w.Menu("Porta in primo piano"); Assert.Same(a, w.Pg.Items.Last());
            w.Menu("Porta indietro"); Assert.Same(a, w.Pg.Items[1]);
            w.Menu("Porta sullo sfondo"); Assert.Same(a, w.Pg.Items[0]);
            w.Menu("Porta avanti"); Assert.Same(a, w.Pg.Items[1]);
            w.Menu("Specchia in orizzontale"); Assert.True(a.FlipH);
            w.Menu("Specchia in verticale"); Assert.True(a.FlipV);
            // The conversion changes Kind in place, so the same object is used by the next
            // commands.
            w.Menu("Converti in tracciato"); Assert.Equal(ShapeKind.Path, a.Kind);
            // Blocca toggles, so a second press unlocks.
            w.Menu("Blocca"); Assert.True(a.Locked);
            w.Menu("Blocca"); Assert.False(a.Locked);
        }
    }

    [Fact]
    public void OggettoBooleansAndBreakApart()
    {
        using (var w = new Win())
        {
            // Each operation runs on two 100-unit squares at 100 and 150 that overlap. Three of
            // the operations leave a single shape, while Dividi leaves three pieces: each square's
            // own part and the overlap.
            foreach (var op in new[] { "Unisci", "Sottrai", "Interseca", "Dividi" })
            {
                w.Pg.Items.Clear();
                var a = w.Shape(100, 100); var b = w.Shape(150, 150);
                w.Cv.SetSel(a, b); w.Menu(op);
                Assert.Equal(op == "Dividi" ? 3 : 1, w.Pg.Items.Count);
            }
            w.Pg.Items.Clear();
            // The 200-unit square from 100 to 300 contains the small one from 150 to 250 entirely,
            // so Sottrai leaves one shape with a hole. Scomponi splits it into two items.
            var big = w.Shape(100, 100, 200, 200); var small = w.Shape(150, 150);
            w.Cv.SetSel(big, small); w.Menu("Sottrai");
            w.Cv.SetSel(w.Pg.Items.Single()); w.Menu("Scomponi");
            Assert.Equal(2, w.Pg.Items.Count);
        }
    }

    [Fact]
    public void TextToCurvesOutlinesTheTextShownInALinkedFrame()
    {
        using (var w = new Win())
        {
            // Forty words in a frame only 30 high overflow into t2, which is linked after it;
            // Update flows the text so that t2 has text to show.
            var t1 = w.Text(string.Join(" ", Enumerable.Repeat("parola", 40)), 50, 50); t1.H = 30;
            var t2 = w.Text("", 50, 300);
            Assert.True(ThreadFlow.Link(w.F.Doc, t1, t2)); ThreadFlow.Update(w.F.Doc);
            w.Cv.SetSel(t2); w.Menu("Converti il testo in curve");
            var s = Assert.IsType<ShapeObj>(w.Cv.Sel.Single());
            // The outline sits where t2 was, at y 300, allowing one unit of rounding.
            Assert.True(s.Y >= 299);
            Assert.Equal(new Obj[] { t1, s }, w.Pg.Items);   // the outline takes the text's place
        }
    }

    // ---------------- Pagina ----------------

    [Fact]
    public void PaginaAddDuplicateDeleteAndMove()
    {
        using (var w = new Win())
        {
            var a = w.Shape(10, 10);
            // The new page is appended and becomes the current one, index 1.
            w.Menu("Aggiungi pagina"); Assert.Equal(2, w.F.Doc.Pages.Count); Assert.Equal(1, w.F.PageIdx);
            w.F.SelectPage(0);
            // Duplica pagina puts the copy of page 0, with its shape, right after it at index 1.
            w.Menu("Duplica pagina"); Assert.Equal(3, w.F.Doc.Pages.Count); Assert.Single(w.F.Doc.Pages[1].Items);
            Assert.Single(Modal(() => w.Menu("Elimina pagina"), Press("Yes")));   // the page is not empty: it asks
            Assert.Equal(2, w.F.Doc.Pages.Count);
            var first = w.F.Doc.Pages[0]; w.F.SelectPage(0);
            w.Menu("Sposta avanti"); Assert.Same(first, w.F.Doc.Pages[1]);
            w.Menu("Sposta indietro"); Assert.Same(first, w.F.Doc.Pages[0]);
        }
    }

    [Fact]
    public void PageStripSelectsDragsSpreadsAndCollapses()
    {
        using (var w = new Win())
        {
            var strip = w.Get<PageStrip>("strip");
            // The starting spread and collapsed modes are noted so they can be put back at the
            // end; the test works on the open, single-page strip.
            bool spread0 = strip.Spread, coll0 = strip.Collapsed;
            if (coll0) { Call(strip, "Toggle"); }
            if (spread0) Call(strip, "SetSpreadMode", false);
            w.Menu("Aggiungi pagina"); w.Menu("Aggiungi pagina");
            var p0 = w.F.Doc.Pages[0];
            // XOf gives the left edge of page i's thumbnail, and 10 pixels in lands on the
            // thumbnail itself.
            Func<int, int> x = i => (int)Call(strip, "XOf", i) + 10;
            Action<string, int, int> m = (n, px, py) => Call(strip, n, new MouseEventArgs(MouseButtons.Left, 1, px, py, 0));
            m("OnMouseDown", x(0), 40); m("OnMouseUp", x(0), 40);
            Assert.Equal(0, w.F.PageIdx);
            // Dragging page 0 past the thumbnails of pages 1 and 2 drops it at the end, at index
            // 2.
            m("OnMouseDown", x(0), 40); m("OnMouseMove", x(1) + 40, 40); m("OnMouseMove", x(2) + 80, 40); m("OnMouseUp", x(2) + 80, 40);
            Assert.Same(p0, w.F.Doc.Pages[2]);
            // ModeCell(true) is the area that switches to spread view; pressing it must turn
            // spreads on in both the strip and the canvas.
            var cell = (Rectangle)Call(strip, "ModeCell", true);
            m("OnMouseDown", cell.X + 5, cell.Y + 5); Assert.True(strip.Spread && w.Cv.Spread);
            Call(strip, "SetSpreadMode", spread0);
            // A press at x 5 hits the collapse toggle: the strip undocks.
            m("OnMouseDown", 5, 40); Assert.True(strip.Collapsed); Assert.Equal(DockStyle.None, strip.Dock);
            var box = Field<TextBox>(strip, "pageBox");
            // The strip is painted once, into a bitmap, before the page box's visibility is
            // checked.
            using (var bm = new Bitmap(strip.Width, strip.Height)) strip.DrawToBitmap(bm, new Rectangle(Point.Empty, bm.Size));
            Assert.True(box.Visible);
            m("OnMouseDown", 5, 40); Assert.False(strip.Collapsed);
            Assert.False(box.Visible);   // the page box goes with the reduced strip
            if (coll0) Call(strip, "Toggle");
        }
    }

    // The strip stays docked at the full width after the spread view, Animazione and Apri, and a
    // click on a thumbnail still picks that page.
    [Fact]
    public void PageStripKeepsItsWidthAfterSpreadAnimationAndOpen()
    {
        var ndz = Tmp(".ndz");
        var d = new Doc(); d.Pages.Add(new Page()); d.Save(ndz);
        using (var w = new Win())
        {
            var strip = w.Get<PageStrip>("strip");
            if (strip.Collapsed) Call(strip, "Toggle");
            w.Menu("Aggiungi pagina");
            // Spread and Animazione each run twice, on and then back off. Apri answers No to the
            // save prompt before choosing the file. After every action the strip must still be
            // docked at full width and pick page 1 on a click.
            foreach (var act in new Action[] { () => w.F.SetSpread(!strip.Spread), () => w.F.SetSpread(!strip.Spread), () => w.Menu("Animazione"), () => w.Menu("Animazione"), () => Modal(() => w.Menu("Apri"), Press("No"), FileAns(ndz)) })
            {
                act(); Application.DoEvents();
                Assert.Equal(DockStyle.Bottom, strip.Dock);
                // Full width means the strip's width equals the bottom bar's.
                Assert.Equal(w.Get<Panel>("bottomBar").Width, strip.Width);
                int x = (int)Call(strip, "XOf", 1) + 10;
                foreach (var m in new[] { "OnMouseDown", "OnMouseUp" }) Call(strip, m, new MouseEventArgs(MouseButtons.Left, 1, x, 40, 0));
                Assert.Equal(1, w.F.PageIdx);
                // Returning to page 0 makes the next loop's switch to page 1 observable.
                w.F.SelectPage(0);
            }
        }
    }

    [Fact]
    public void AnimationOnOffAndPreview()
    {
        using (var w = new Win())
        {
            w.Menu("Animazione"); Assert.True(w.F.Doc.Anim);
            w.Menu("Aggiungi pagina");
            // With animation on, the preview opens one window, an AnimPreviewForm, and nothing
            // else.
            Assert.Equal(new[] { typeof(AnimPreviewForm) }, PreviewKinds(w));
            w.Menu("Animazione"); Assert.False(w.F.Doc.Anim);
        }
    }
    /// <summary>
    /// Records the type of the first window the preview opens and closes it; any later windows are
    /// closed by Modal without being recorded.
    /// </summary>
    static List<Type> PreviewKinds(Win w)
    {
        var kinds = new List<Type>();
        Modal(() => w.Menu("Anteprima animazione"), d => { kinds.Add(d.GetType()); d.Close(); });
        return kinds;
    }

    [Fact]
    public void MasterEditingAndMarginsForAllPages()
    {
        using (var w = new Win())
        {
            w.Menu("Aggiungi pagina");
            // While the master is being edited the current page is the master, so the shape added
            // through Pg lands in EditMaster; after leaving, Master shows the same single item.
            w.Menu("Modifica la pagina master"); Assert.True(w.F.EditingMaster);
            w.Shape(20, 20);
            Assert.Single(w.F.Doc.EditMaster.Items);
            w.Menu("Modifica la pagina master"); Assert.False(w.F.EditingMaster);
            Assert.Single(w.F.Doc.Master.Items);
            // Margins and columns set on the current page are copied to every page by the menu.
            w.Pg.MTop = 70; w.Pg.Cols = 3;
            w.Menu("Applica margini e colonne");
            Assert.All(w.F.Doc.Pages, p => { Assert.Equal(70, p.MTop); Assert.Equal(3, p.Cols); });
        }
    }

    // ---------------- Visualizza ----------------

    [Fact]
    public void VisualizzaZoomsAndGuides()
    {
        using (var w = new Win())
        {
            w.Menu("Zoom 100%"); Assert.Equal(1.0, w.Cv.Zoom);
            // Each zoom step is a factor of 1.3, and Riduci divides by it back to 1.
            w.Menu("Ingrandisci"); Assert.Equal(1.3, w.Cv.Zoom, 3);
            w.Menu("Riduci"); Assert.Equal(1.0, w.Cv.Zoom, 3);
            w.Menu("Adatta la pagina"); Assert.True(w.Cv.Zoom < 1);
            // a guide dragged from the top ruler
            var to = w.S(100, 200);
            // The drag starts 5 pixels from the top, inside the ruler, and ends at page y 200; the
            // guide may be off by 2 because of pixel rounding.
            w.DragPx(new Point(to.X, 5), to);
            Assert.InRange(w.Pg.Guides.Single().Pos, 198, 202);
            bool locked0 = w.Cv.GuidesLocked;
            // Guide bloccate flips the lock each time, so the checks compare against the starting
            // state, whatever it was.
            w.Menu("Guide bloccate"); Assert.NotEqual(locked0, w.Cv.GuidesLocked);
            w.Menu("Guide bloccate"); Assert.Equal(locked0, w.Cv.GuidesLocked);
            w.Menu("Cancella le guide"); Assert.Empty(w.Pg.Guides);
        }
    }

    [Fact]
    public void OptionsBarSnapGridAlignAndDistribute()
    {
        using (var w = new Win())
        {
            var btns = All(w.F).OfType<IconBtn>().ToList();
            var tips = w.Get<ToolTip>("tips");
            // The option buttons are found by the start of their tooltip and clicked through their
            // protected OnClick.
            Action<string> press = tip => { var b = btns.First(x => (tips.GetToolTip(x) ?? "").StartsWith(tip)); b.GetType().GetMethod("OnClick", BF).Invoke(b, new object[] { EventArgs.Empty }); };
            // Snap is set on first, so the first Calamita press has a known effect.
            w.Cv.Snap = true;
            press("Calamita"); Assert.False(w.Cv.Snap);
            press("Calamita"); Assert.True(w.Cv.Snap);
            press("Griglia"); Assert.True(w.Cv.ShowGrid);
            var a = w.Shape(50, 50); var b2 = w.Shape(120, 200); var c = w.Shape(400, 300);
            w.Cv.SetSel(a, b2, c);
            // Allinea a sinistra moves every shape to the leftmost X, 50.
            press("Allinea a sinistra"); Assert.True(new[] { a, b2, c }.All(o => o.X == 50));
            // The three shapes are equally high, with tops at 50, 200 and 300; spacing them evenly
            // between the outer two puts the middle top at 175.
            press("Distribuisci in verticale"); Assert.Equal(175, b2.Y, 1);
        }
    }

    // ---------------- Strumenti ----------------

    [Fact]
    public void SelectToolMovesScalesAndRotates()
    {
        using (var w = new Win())
        {
            // The shape spans 100..200 on both axes.
            var s = w.Shape(100, 100);
            w.Click(150, 150); Assert.Same(s, w.Cv.Sel.Single());
            // Dragging from its middle by (100,50) moves it to X 200, Y 150.
            w.Drag(150, 150, 250, 200);
            Assert.InRange(s.X, 198, 202); Assert.InRange(s.Y, 148, 152);
            // After the move the corner is at (300,250), so dragging it by 50 makes the shape 150
            // by 150.
            w.Drag(300, 250, 350, 300);                    // bottom-right handle
            Assert.InRange(s.W, 148, 152); Assert.InRange(s.H, 148, 152);
            // The rotation handle is taken to sit 24 pixels above the middle of the top edge,
            // (275,150).
            var top = w.Cv.ToScreen(new PointF(275, 150));
            var rot = new Point((int)top.X, (int)top.Y - 24);
            // Dragging the handle to the right of the centre (275,225), at the same height, turns
            // the shape about 90 degrees.
            w.DragPx(rot, w.S(500, 225));
            Assert.InRange(s.Rot, 85, 95);
            // A click on empty page clears the selection, and a marquee from 40 to 600 encloses
            // the shape and selects it alone.
            w.Click(50, 700); Assert.Empty(w.Cv.Sel);
            w.Drag(40, 40, 600, 600); Assert.Single(w.Cv.Sel);   // marquee
        }
    }

    [Fact]
    public void DoubleClickEntersNodeEditingWhereNodesMoveToggleAddAndDelete()
    {
        using (var w = new Win())
        {
            var s = w.Shape(100, 100);
            // One click selects the shape, and a double-click on it switches to the node tool and
            // turns the rectangle into a path.
            w.Click(150, 150); w.Click(150, 150, 2);
            Assert.Equal(Tool.Node, w.Cv.Tool);
            Assert.Equal(ShapeKind.Path, s.Kind);
            var nodes = s.Path.Subs[0].Nodes; int n0 = nodes.Count;
            // The shape spans 100..200, so dragging its corner node by 40 widens it to 140.
            w.Drag(200, 200, 240, 220);                       // bottom-right corner node
            Assert.Equal(140, s.W, 0);
            w.Click(100, 100, 2);                              // corner -> curve
            Assert.Contains(nodes, n => n.HasOut);
            w.Click(100, 150, 2);                              // on the left edge: a new node
            Assert.Equal(n0 + 1, nodes.Count);
            w.Key(Keys.Delete);                                // the new node is selected
            Assert.Equal(n0, nodes.Count);
            // Deleting one node leaves the shape itself on the page.
            Assert.Contains(s, w.Pg.Items);
        }
    }

    [Fact]
    public void ShapeToolsAndPenDrawWhatTheyNameAndBackToSelect()
    {
        using (var w = new Win())
        {
            foreach (var t in new[] { global::Tool.Rect, global::Tool.Ellipse, global::Tool.Polygon, global::Tool.Line })
            {
                // Each tool draws from (100,100) to (200,160), so the new shape is 100 wide, and
                // the canvas goes back to Select afterwards.
                w.Pick(t); w.Drag(100, 100, 200, 160);
                var o = (ShapeObj)w.Pg.Items.Last();
                Assert.Equal(t == global::Tool.Rect ? ShapeKind.Rect : t == global::Tool.Ellipse ? ShapeKind.Ellipse : t == global::Tool.Polygon ? ShapeKind.Polygon : ShapeKind.Line, o.Kind);
                Assert.Equal(100, o.W, 0);
                Assert.Equal(global::Tool.Select, w.Cv.Tool);
            }
            w.Pg.Items.Clear();
            w.Pick(global::Tool.Pen);
            // With the pen, clicks make corners and the drag gives the middle node its handle;
            // Enter ends the open path with three nodes.
            w.Click(100, 100); w.Drag(200, 100, 230, 130); w.Click(200, 200);
            w.Key(Keys.Enter);
            var open = (ShapeObj)w.Pg.Items.Single();
            Assert.False(open.Path.Subs[0].Closed); Assert.Equal(3, open.Path.Subs[0].Nodes.Count); Assert.True(open.Path.Subs[0].Nodes[1].HasOut);
            // The last click lands on the first node again, which closes the path.
            w.Click(300, 300); w.Click(400, 300); w.Click(400, 400); w.Click(300, 300);
            Assert.True(((ShapeObj)w.Pg.Items.Last()).Path.Subs[0].Closed);
        }
    }

    [Fact]
    public void TextToolTypesAndEditsInPlaceImageFrameHandAndZoom()
    {
        using (var w = new Win())
        {
            w.Pick(global::Tool.Text); w.Click(100, 100);
            Assert.True(w.Cv.IsEditingText);
            // Characters are typed one at a time through OnKeyPress; CommitEdit ends editing and
            // writes the text to the frame.
            foreach (var ch in "Ciao") Call(w.Cv, "OnKeyPress", new KeyPressEventArgs(ch));
            w.Cv.CommitEdit();
            var t = (TextObj)w.Pg.Items.Single(); Assert.Equal("Ciao", t.Text);
            w.Pick(global::Tool.Select);
            // A double-click in the frame's middle reopens it for editing; End moves to the end of
            // the text, where the ! is added.
            w.Click(t.X + t.W / 2, t.Y + t.H / 2, 2); Assert.True(w.Cv.IsEditingText);
            w.Cv.EditKey(Keys.End); Call(w.Cv, "OnKeyPress", new KeyPressEventArgs('!')); w.Cv.CommitEdit();
            Assert.Equal("Ciao!", t.Text);
            w.Pick(global::Tool.Image);
            // The image tool opens a file dialog once the frame is drawn, and the image keeps the
            // 200-unit width of the drag.
            Modal(() => w.Drag(100, 300, 300, 400), FileAns(MakePng()));
            var im = (ImageObj)w.Pg.Items.Last(); Assert.Equal(200, im.W, 0);
            Assert.Equal(global::Tool.Select, w.Cv.Tool);
            w.Menu("Zoom 100%"); w.Pick(global::Tool.Hand); var pan = w.Cv.Pan;
            // At zoom 100% the hand tool pans by the pixel drag: 100 pixels up moves Pan.Y by
            // −100.
            w.DragPx(new Point(300, 300), new Point(300, 200));
            Assert.Equal(pan.Y - 100, w.Cv.Pan.Y, 0);
            w.Pick(global::Tool.Zoom); double z = w.Cv.Zoom;
            // A click with the zoom tool multiplies the zoom by 1.7.
            w.Click(100, 100); Assert.Equal(z * 1.7, w.Cv.Zoom, 3);
        }
    }

    [Fact]
    public void KeyboardShortcutsPickToolsAndRunMenus()
    {
        using (var w = new Win())
        {
            // Single letters pressed through the form and the canvas pick the tools.
            var keys = new Dictionary<Keys, Tool> { { Keys.M, global::Tool.Rect }, { Keys.L, global::Tool.Ellipse }, { Keys.P, global::Tool.Pen }, { Keys.T, global::Tool.Text },
                { Keys.I, global::Tool.Image }, { Keys.H, global::Tool.Hand }, { Keys.Z, global::Tool.Zoom }, { Keys.A, global::Tool.Node }, { Keys.V, global::Tool.Select } };
            foreach (var kv in keys) { w.Key(kv.Key); Assert.Equal(kv.Value, w.Cv.Tool); }
            var s = w.Shape(100, 100); w.Cv.SetSel(s);
            // An arrow nudges by one unit when the zoom is at least 1, and by 1/Zoom units, one
            // screen pixel, when zoomed out; at zoom 0.5 that is 2 units.
            w.Key(Keys.Right); Assert.Equal(100 + Math.Max(1, w.Cv.Zoom) / w.Cv.Zoom, s.X, 3);
            // Shift+arrow is an input key of the canvas as well (not a focus move), and nudges by 10.
            Assert.True((bool)Call(w.Cv, "IsInputKey", Keys.Shift | Keys.Right));
            // Shift adds ten more such steps, so the total from 100 is eleven steps.
            w.Key(Keys.Shift | Keys.Right); Assert.Equal(100 + 11 * Math.Max(1, w.Cv.Zoom) / w.Cv.Zoom, s.X, 3);
            // Ctrl+D duplicates the shape. Ctrl+Z then undoes the Delete that follows, which gives
            // two items again.
            w.Shortcut(Keys.Control | Keys.D); Assert.Equal(2, w.Pg.Items.Count);
            w.Key(Keys.Delete); Assert.Single(w.Pg.Items);
            w.Shortcut(Keys.Control | Keys.Z); Assert.Equal(2, w.Pg.Items.Count);
        }
    }
}
