/*
 * These tests drive the design form's live side panel through its own controls rather than by
 * setting model fields. Each test builds a DesignForm with no arguments and adds objects to the
 * current page. It selects them on the canvas, then works the panel rows as a user would: picking
 * dropdown indices, setting colour buttons, dragging sliders with synthetic mouse events, ticking
 * boxes and clicking buttons. Every lookup matches a row by its label text, so renaming a label
 * breaks the test. Checks then read the model, count the form's private undo list, save and reload
 * through a temporary file, and undo.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static Ui;

// The live property panel (DesignForm.PagesAndFiles/.SidePanel/.PagePropsAndImport) driven through its own controls.
public class PanelTests
{
    /// <summary>
    /// Every row lookup below searches this flattened tree of the form's private "side" control, so
    /// rows can be found only after the panel has been built, which the tests trigger through
    /// BuildProps, a selection or a page change.
    /// </summary>
    static IEnumerable<Control> Side(DesignForm f) { return All(Field<Control>(f, "side")); }
    // The control of the first panel row labelled `label`.
    static T Row<T>(DesignForm f, string label) where T : Control { return RowsOf<T>(f, label).First(); }
    /// <summary>
    /// First throws when no slider carries the label, so a row the panel failed to build shows up
    /// as a test failure here.
    /// </summary>
    static PSlider Slider(DesignForm f, string label) { return Side(f).OfType<PSlider>().First(s => s.Label == label); }
    static CheckBox Check(DesignForm f, string text) { return Side(f).OfType<CheckBox>().First(c => c.Text == text); }
    static TxtBtn Button(DesignForm f, string text) { return Side(f).OfType<TxtBtn>().First(b => b.Text == text); }
    /// <summary>
    /// After Index is set, Changed is raised on the button, the event the panel's row reacts to, so
    /// the pick reaches the model as a user's would.
    /// </summary>
    static void Pick(DesignForm f, string label, int i) { var d = Row<DropBtn>(f, label); d.Index = i; Raise(d, "Changed"); }
    /// <summary>
    /// As with Pick, ColorChanged is raised after the colour is set so the panel's handler writes
    /// it into the model.
    /// </summary>
    static void SetColor(DesignForm f, string label, Color c) { var b = Row<ColorBtn>(f, label); b.Color = c; Raise(b, "ColorChanged"); }
    // A mouse drag along the slider through the given x positions; returns the slider's value.
    static double Drag(DesignForm f, string label, params int[] xs)
    {
        // The protected mouse handlers are reached through Call, since code outside the slider
        // cannot invoke them directly.
        var sl = Slider(f, label);
        // The press happens at the first x and a fixed y of 30; Drag(f, "Lati", 200) presses and
        // releases at 200 with no move in between.
        Call(sl, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, xs[0], 30, 0));
        // Each later x is a move with the button still held, so Drag(..., 20, 40, 60, 80) gives
        // moves at 40, 60 and 80.
        foreach (int x in xs.Skip(1)) Call(sl, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, x, 30, 0));
        Call(sl, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, xs.Last(), 30, 0));
        // Tests compare the model with this returned value, so they never depend on how the slider
        // maps pixels to values.
        return sl.Val;
    }
    /// <summary>
    /// Tests read this count before and after an action to learn how many undo steps it made.
    /// </summary>
    static int Undos(DesignForm f) { return Field<IList>(f, "undo").Count; }
    static DesignCanvas Cv(DesignForm f) { return Field<DesignCanvas>(f, "cv"); }
    /// <summary>
    /// Ids are assigned before the object joins the page; the linked-frame and master tests compare
    /// them. The object is added without going through the form's Edit.
    /// </summary>
    static T Add<T>(DesignForm f, T o) where T : Obj { f.Doc.AssignIds(o); f.CurPage.Items.Add(o); return o; }
    static T First<T>(DesignForm f) { return f.CurPage.Items.OfType<T>().First(); }
    /// <summary>
    /// The save goes to a fresh temporary path ending in .ndz and the loaded copy is returned, so
    /// the form's own document stays untouched.
    /// </summary>
    static Doc Reopen(DesignForm f) { var p = Tmp() + ".ndz"; f.Doc.Save(p); return Doc.Load(p); }

    [Fact]
    public void PagePanelShowsFormatAndMillimetresAndUndoesEachStep()
    {
        using (var f = new DesignForm(new string[0]))
        {
            // With nothing selected, the panel is built for the page itself.
            Call(f, "BuildProps");
            // The first refresh writes the title into its box without making the document dirty.
            Assert.False(Field<bool>(f, "dirty"));
            var pg = f.CurPage;
            // A4 is the first name, "Personalizzato" the last.
            Assert.Equal(0, Row<DropBtn>(f, "Formato").Index);
            Assert.Equal(210, (double)Row<NumericUpDown>(f, "Larghezza (mm)").Value, 1);
            int n = Undos(f);
            // Index 1 gives a 148 × 210 mm page and exactly one new undo step.
            Pick(f, "Formato", 1);
            Assert.Equal(148, Units.ToMm(pg.W), 1);
            Assert.Equal(210, Units.ToMm(pg.H), 1);
            Assert.Equal(n + 1, Undos(f));
            // Picking the last name, the custom format, keeps the current size instead of
            // resetting it.
            Pick(f, "Formato", Ops.PageNames.Length - 1);
            Assert.Equal(148, Units.ToMm(pg.W), 1);
            // Setting Value directly is enough here; the row turns millimetres into page units,
            // checked through Units.ToMm.
            Row<NumericUpDown>(f, "Alto (mm)").Value = 20;
            Assert.Equal(20, Units.ToMm(pg.MTop), 6);
            Row<NumericUpDown>(f, "Spazio tra colonne (mm)").Value = 5;
            Assert.Equal(Units.FromMm(5), pg.Gutter, 6);
            Assert.Equal(20, Units.ToMm(Reopen(f).Pages[0].MTop), 3);
            // A single undo restores the gutter to 12 page units but keeps the 20 mm top margin,
            // so the margin change and the gutter change were separate steps.
            Call(f, "Undo");
            Assert.Equal(12, f.CurPage.Gutter);
            Assert.Equal(20, Units.ToMm(f.CurPage.MTop), 6);
        }
    }

    [Fact]
    public void ShapePanelEditsFillStrokeRadiusAndEffects()
    {
        using (var f = new DesignForm(new string[0]))
        {
            // Selecting the shape rebuilds the panel with the shape's rows.
            var s = Add(f, new ShapeObj { X = 50, Y = 50, W = 100, H = 80, Kind = ShapeKind.Rect });
            Cv(f).SetSel(s);
            // A live colour change is one undo step.
            int n = Undos(f);
            SetColor(f, "Colore", Color.Red);
            // The second colour lands in the same step as the first, and blue is the value kept.
            SetColor(f, "Colore", Color.Blue);
            Assert.Equal(Color.Blue.ToArgb(), s.Fill.C.ToArgb());
            Assert.Equal(n + 1, Undos(f));
            Pick(f, "Tipo", 3);
            Assert.Equal(PaintKind.Radial, s.Fill.Kind);
            // The Angolo row dragged next belongs to the Linear paint picked here.
            Pick(f, "Tipo", 2);
            Assert.Equal(PaintKind.Linear, s.Fill.Kind);
            Assert.Equal(Drag(f, "Angolo", 100), s.Fill.Angle);
            Assert.Equal(Drag(f, "Spessore", 60), s.Stroke.W);
            Pick(f, "Angoli", 1);
            Assert.Equal(1, s.Stroke.Join);
            // A whole drag is one undo step.
            n = Undos(f);
            double r = Drag(f, "Angoli arrotondati", 20, 40, 60, 80);
            Assert.Equal(r, s.Radius);
            Assert.Equal(n + 1, Undos(f));
            // The opacity row works in percent: a slider value of 50 stores 0.5.
            double op = Drag(f, "Opacita'", 150);
            Assert.Equal(op / 100, s.Opacity, 6);
            Assert.Equal(Drag(f, "Sfocatura dell'oggetto", 60), s.Blur);
            Assert.Equal(Drag(f, "Sfumatura dei bordi (verso l'interno)", 60), s.Feather);
            // Ticking a shadow rebuilds the panel with its rows.
            Check(f, "Ombra esterna").Checked = true;
            Assert.True(s.Shadow);
            SetColor(f, "Colore ombra", Color.Green);
            Assert.Equal(Color.Green.ToArgb(), s.ShColor.ToArgb());
            Assert.Equal(Drag(f, "Spostamento orizzontale", 250), s.ShDx);
            Assert.Equal(Drag(f, "Sfocatura dell'ombra", 250), s.ShBlur);
            // Ticking the inner shadow adds the "Interna" rows.
            Check(f, "Ombra interna").Checked = true;
            Assert.Equal(Drag(f, "Interna: spostamento verticale", 40), s.InDy);

            var back = (ShapeObj)Reopen(f).Pages[0].Items[0];
            Assert.Equal(new object[] { PaintKind.Linear, r, s.ShDx, s.InDy, s.Blur }, new object[] { back.Fill.Kind, back.Radius, back.ShDx, back.InDy, back.Blur });
            // The first undo removes the inner-shadow drag, the second the inner-shadow tick. The
            // outer shadow stays on, and the shape is read back from the page rather than through
            // s.
            Call(f, "Undo"); Call(f, "Undo");
            Assert.False(First<ShapeObj>(f).InShadow);
            Assert.True(First<ShapeObj>(f).Shadow);
        }
    }

    [Fact]
    public void PolygonRowsAndSeveralShapes()
    {
        using (var f = new DesignForm(new string[0]))
        {
            var p = Add(f, new ShapeObj { X = 50, Y = 50, W = 100, H = 100, Kind = ShapeKind.Polygon });
            Cv(f).SetSel(p);
            // A press at x = 200 sets the side count; the test only asks that the model match the
            // slider.
            Assert.Equal(Drag(f, "Lati", 200), p.Sides);
            Assert.Equal(Drag(f, "Forma a stella (1 = poligono)", 60), p.Inner);
            // Another polygon gets rows of its own, though its panel looks the same.
            var r = Add(f, new ShapeObj { X = 300, Y = 300, W = 80, H = 80, Kind = ShapeKind.Polygon });
            int sides = p.Sides;
            Cv(f).SetSel(r);
            Assert.Equal(Drag(f, "Lati", 30), r.Sides);
            Assert.Equal(sides, p.Sides);
            var q = Add(f, new ShapeObj { X = 200, Y = 50, W = 50, H = 50 });
            // With two shapes selected, one drag writes both opacities and still makes a single
            // undo step.
            Cv(f).SetSel(p, q);
            int n = Undos(f);
            double op = Drag(f, "Opacita'", 100, 120);
            Assert.Equal(new[] { op / 100, op / 100 }, new[] { p.Opacity, q.Opacity });
            Assert.Equal(n + 1, Undos(f));
        }
    }

    [Fact]
    public void ImageFillRowsWriteThePaint()
    {
        using (var f = new DesignForm(new string[0]))
        {
            // The Image paint refers to an id "x" that was never added to the document, yet its
            // rows are still built and write the paint.
            var s = Add(f, new ShapeObj { X = 50, Y = 50, W = 100, H = 80, Fill = new PaintDef { Kind = PaintKind.Image, ImgId = "x" } });
            Cv(f).SetSel(s);
            Pick(f, "Adattamento", 1);
            Assert.Equal(1, s.Fill.Fit);
            Assert.Equal(Drag(f, "Ingrandimento", 200), s.Fill.Zoom);
            Assert.Equal(Drag(f, "Sposta in orizzontale", 50), s.Fill.OffX);
        }
    }

    [Fact]
    public void TextPanelStylesTheSelectedPartWhileEditingElseTheWholeText()
    {
        using (var f = new DesignForm(new string[0]))
        {
            // The text has two paragraphs: "Uno due tre" covers 0–10, the newline is at 11 and
            // "quattro" runs from 12.
            var t = Add(f, new TextObj { Text = "Uno due tre\nquattro", X = 40, Y = 40, W = 200, H = 60, AutoH = false });
            var cv = Cv(f);
            cv.SetSel(t);
            cv.BeginEdit(t);
            // Selecting 4–7 covers "due", so the bold span is expected at start 4 with length 3.
            cv.EditSelect(4, 7);
            int n = Undos(f);
            Check(f, "Grassetto").Checked = true;
            Assert.True(cv.IsEditingText);
            Assert.Equal(new object[] { 4, 3, 1 }, new object[] { t.Spans[0].Start, t.Spans[0].Len, t.Spans[0].Bold });
            Assert.False(t.Bold);
            Assert.Equal(n + 1, Undos(f));
            // The paragraph rows act on the paragraph at the caret.
            cv.EditSelect(14, 14);
            Pick(f, "Paragrafo: allineamento", 2);
            var para = Assert.Single(t.Paras);
            Assert.Equal(new[] { 1, 1 }, new[] { para.Idx, para.Align });
            // With an empty selection the italic tick goes to the whole text, not to a span.
            Check(f, "Corsivo").Checked = true;
            Assert.True(t.Italic);
            cv.CommitEdit();
            Pick(f, "Allineamento", 3);
            Assert.Equal(3, t.Align);
            Assert.Equal(Drag(f, "Interlinea", 150), t.LineSp);
            Assert.Equal(Drag(f, "Spaziatura lettere", 150), t.Track);

            var back = (TextObj)Reopen(f).Pages[0].Items[0];
            Assert.Equal(new object[] { 1, true, 3 }, new object[] { back.Spans[0].Bold, back.Italic, back.Align });
            // Five undos remove tracking, line spacing, alignment, italic and the paragraph
            // alignment in turn, leaving the bold span. The sixth removes the span itself.
            Call(f, "Undo"); Call(f, "Undo"); Call(f, "Undo"); Call(f, "Undo"); Call(f, "Undo");
            Assert.Single(First<TextObj>(f).Spans);
            Call(f, "Undo");
            Assert.Empty(First<TextObj>(f).Spans);
        }
    }

    // With a part of the text selected while editing, the text colour picked in the panel's dialog
    // goes to that part only and the edit stays open; with nothing selected the whole text changes.
    [Fact]
    public void TextColourGoesToTheSelectedPartAndKeepsTheEditOpen()
    {
        using (var f = new DesignForm(new string[0]))
        {
            var t = Add(f, new TextObj { Text = "Primo secondo", X = 40, Y = 40, W = 200, H = 60, AutoH = false });
            var cv = Cv(f);
            cv.SetSel(t); cv.BeginEdit(t); cv.EditSelect(0, 5);
            // Modal runs the mouse-up that opens the colour dialog and hands the dialog to the
            // callback.
            MenuTests.Modal(() => Call(Row<ColorBtn>(f, "Colore"), "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0)), d => {
                // the canvas loses the focus to the dialog
                Call(cv, "OnLostFocus", EventArgs.Empty); Application.DoEvents();
                // The first text box of the dialog takes the colour as a hex string.
                All(d).OfType<TextBox>().First().Text = "#FF0000";
                MenuTests.Press("OK")(d);
            });
            Assert.True(cv.IsEditingText);
            var sp = Assert.Single(t.Spans);
            Assert.Equal(new object[] { 0, 5, Color.Red.ToArgb() }, new object[] { sp.Start, sp.Len, sp.Fill.C.ToArgb() });
            // Only the span turned red; the text's own fill stays black.
            Assert.Equal(Color.Black.ToArgb(), t.Fill.C.ToArgb());
            cv.CommitEdit();
            // Once the edit is committed, the same row colours the whole text.
            SetColor(f, "Colore", Color.Blue);
            Assert.Equal(Color.Blue.ToArgb(), t.Fill.C.ToArgb());
        }
    }

    // A row changed again within the 1.5 s that join its changes is an undo step of its own after
    // an undo, a redo or a new selection.
    [Fact]
    public void PanelRowsStartANewUndoStepAfterUndoRedoAndANewSelection()
    {
        using (var f = new DesignForm(new string[0]))
        {
            // Edit makes the addition an undo step of its own, so the later undos, each taking
            // back one background change, leave the shape in place.
            f.Edit(() => Add(f, new ShapeObj { Kind = ShapeKind.Ellipse, X = 50, Y = 50, W = 100, H = 80 }));
            Call(f, "BuildProps");
            var bg = f.CurPage.Bg.ToArgb();
            // Each colour follows an undo, so it starts a new step even inside the joining window;
            // otherwise a single undo would take back both.
            SetColor(f, "Sfondo", Color.Red); Call(f, "Undo");
            SetColor(f, "Sfondo", Color.Green); Call(f, "Undo");
            Assert.Single(f.CurPage.Items);
            Assert.Equal(bg, f.CurPage.Bg.ToArgb());
            // Redo brings green back. Blue then starts its own step, so undo returns to green, not
            // to the original background.
            Call(f, "Redo"); SetColor(f, "Sfondo", Color.Blue); Call(f, "Undo");
            Assert.Equal(Color.Green.ToArgb(), f.CurPage.Bg.ToArgb());
            var a = First<ShapeObj>(f); var b = Add(f, new ShapeObj { X = 250, Y = 50, W = 100, H = 80 });
            var grey = b.Fill.C.ToArgb();
            // The change of selection between a and b splits the two colour edits, so one undo
            // turns only b back to its starting grey.
            Cv(f).SetSel(a); SetColor(f, "Colore", Color.Red);
            Cv(f).SetSel(b); SetColor(f, "Colore", Color.Blue);
            Call(f, "Undo");
            Assert.Equal(new[] { Color.Red.ToArgb(), grey }, f.CurPage.Items.Cast<ShapeObj>().Select(s => s.Fill.C.ToArgb()));
        }
    }

    [Fact]
    public void LinkedFrameButtonAddsAFrameWithAnIdLinksAndSelectsIt()
    {
        using (var f = new DesignForm(new string[0]))
        {
            var t = Add(f, new TextObj { Text = "Uno due tre", X = 40, Y = 40, W = 200, H = 60 });
            Cv(f).SetSel(t);
            // The new frame is the last text object on the page, and the button also selects it.
            Button(f, "Aggiungi un riquadro collegato dopo questo").PerformClick();
            var nt = f.CurPage.Items.OfType<TextObj>().Last();
            Assert.NotEqual(0, nt.Id);
            Assert.Equal(nt.Id, t.NextId);
            Assert.Same(nt, Cv(f).Sel.Single());
            // The new frame's own panel offers "(nessuno)" and the head.
            Pick(f, "Continua in", 0);
            Assert.Equal(0, nt.NextId);
        }
    }

    [Fact]
    public void ImagePanelZoomsAndFitsTheFrameToThePicture()
    {
        using (var f = new DesignForm(new string[0]))
        {
            byte[] png;
            // The 200 × 100 picture is 2:1, the ratio the frame button later applies.
            using (var b = new Bitmap(200, 100)) using (var ms = new MemoryStream()) { b.Save(ms, System.Drawing.Imaging.ImageFormat.Png); png = ms.ToArray(); }
            var im = Add(f, new ImageObj { X = 40, Y = 40, W = 50, H = 50, ImgId = f.Doc.AddImage(png) });
            Cv(f).SetSel(im);
            Assert.Equal(Drag(f, "Ingrandimento", 200), im.Zoom);
            Pick(f, "Adattamento", 1);
            Assert.Equal(1, im.Fit);
            // The 50 × 50 frame takes the picture's proportions; the expected width of 100 matches
            // 2:1 at a height of 50.
            Button(f, "Cornice alle proporzioni dell'immagine").PerformClick();
            Assert.Equal(100, im.W, 6);
            Call(f, "Undo");
            Assert.Equal(50, First<ImageObj>(f).W, 6);
        }
    }

    [Fact]
    public void AnimationFrameRowsWriteTimingEaseHoldAndFps()
    {
        using (var f = new DesignForm(new string[0]))
        {
            // Animation mode adds the timing rows, and selecting the second page makes them act on
            // page 1.
            f.Doc.Anim = true;
            f.Doc.Pages.Add(new Page());
            f.SelectPage(1);
            Call(f, "BuildProps");
            Row<NumericUpDown>(f, "Tempo dal precedente (ms)").Value = 800;
            Pick(f, "Transizione", 2);
            Row<NumericUpDown>(f, "Pausa finale (ms)").Value = 1200;
            Row<NumericUpDown>(f, "Fotogrammi/s (transizioni)").Value = 12;
            var back = Reopen(f);
            // Page 0 keeps its Dt of 500, and only page 1 gets the 800 ms entered.
            Assert.Equal(new[] { 500, 800, 2, 1200, 12 }, new[] { back.Pages[0].Dt, back.Pages[1].Dt, back.Pages[1].Ease, back.EndHold, back.Fps });
            // One undo takes back only the frame rate, back to 30, while the 1200 ms end pause
            // stays.
            Call(f, "Undo");
            Assert.Equal(1200, f.Doc.EndHold);
            Assert.Equal(30, f.Doc.Fps);
        }
    }

    [Fact]
    public void MasterButtonsAddDuplicateDeleteAndUndo()
    {
        using (var f = new DesignForm(new string[0]))
        {
            // The master rows rebuild the panel through BeginInvoke, which needs the window handle.
            Assert.NotEqual(IntPtr.Zero, f.Handle);
            // After the toggle, CurPage is the master being edited, so logo goes into the first
            // master.
            Call(f, "ToggleMaster");
            var logo = Add(f, new ShapeObj { X = 10, Y = 10, W = 20, H = 20 });
            Button(f, "Duplica questa pagina master").PerformClick();
            // DoEvents lets the posted rebuild run before the next row lookup.
            Application.DoEvents();
            Assert.Equal(2, f.Doc.Masters.Count);
            // The copy's items get their own ids.
            Assert.NotEqual(logo.Id, f.Doc.Masters[1].Items[0].Id);
            Button(f, "Aggiungi una pagina master vuota").PerformClick();
            Application.DoEvents();
            Assert.Equal(3, f.Doc.Masters.Count);
            Assert.Empty(f.Doc.Masters[2].Items);
            Call(f, "Undo");
            Assert.Equal(2, f.Doc.Masters.Count);
            // Index 1 makes the duplicated master the one being edited.
            Pick(f, "Master in modifica", 1);
            Application.DoEvents();
            Assert.Equal(1, f.Doc.EditIdx);
            // Deleting one of the two masters leaves one.
            Button(f, "Elimina questa pagina master").PerformClick();
            Assert.Single(f.Doc.Masters);
        }
    }

    [Fact]
    public void SelfTestUi2StylesASelectionFromThePanelAndRunsToItsEnd()
    {
        // RunSwitch starts the program with the switch and returns its report. The checks match
        // exact report lines, so any change in their wording breaks the test.
        var rep = RunSwitch("--selftest-ui2");
        Assert.Contains("dopo il clic nel pannello il riquadro resta aperto: True (atteso True)", rep);
        Assert.Contains("grassetto con selezione: tratti 1 (atteso 1), grassetto True, testo generale grassetto False (atteso False); inizio 4,3", rep);
        Assert.Contains("corsivo senza selezione: testo generale corsivo True (atteso True), tratti ancora 1", rep);
        Assert.Contains("riquadri nella catena dopo il pulsante: 2 (atteso 2)", rep);
        Assert.Contains("dopo annulla: ombra interna False", rep);
        Assert.Contains("master dopo Elimina: 2 (atteso 2)", rep);
        Assert.Contains("pdf del documento usato prima: ok", rep);
        // The report must contain no "ERRORE" line anywhere.
        Assert.DoesNotContain("ERRORE", rep);
    }

    [Fact]
    public void SelfTestFxMasterAndImgFillSwitchesWriteTheirValues()
    {
        // Each switch is a separate run with its own report, checked by one line.
        Assert.Contains("svg: filtri 2 (atteso 2), feGaussianBlur True, feOffset True", RunSwitch("--selftest-fx"));
        Assert.Contains("svg: feComponentTransfer True, feOffset True", RunSwitch("--selftest-fx2"));
        Assert.Contains("riaperto: 2 master (atteso 2), pagina 2 usa 1 (atteso 1)", RunSwitch("--selftest-master"));
        Assert.Contains("svg: clipPath=True image=True", RunSwitch("--selftest-imgfill"));
        Assert.Contains("riaperto: 2 formati, centro 1, spazio sopra 20", RunSwitch("--selftest-para"));
        Assert.Contains("riaperto: tratti 2, primo bold=1 rosso=True, secondo size=30, allineamento 3", RunSwitch("--selftest-rich"));
    }
}
