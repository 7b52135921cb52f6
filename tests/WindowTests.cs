/*
 * Checks the main design window and its self-test entry points, which need an X display under
 * Xvfb. The first two tests open the window in-process, well off-screen, and reach its members by
 * name to check layout, tool buttons and painting. The rest run a self-test, either in-process or
 * as a separate run of the program with a command-line switch, and compare the report file it
 * writes against fixed text. Both kinds write to paths from Tmp, and reports are read only after
 * the run returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;
using static Ui;

// The main window and its self-test switches, under Xvfb (the tests need a DISPLAY).
public class WindowTests
{
    [Fact]
    public void WindowOpensWithItsPartsAndEveryToolButtonSelectsItsTool()
    {
        using (var f = new DesignForm(new string[0]))
        {
            // Showing the window far off-screen still runs real layout and handle creation, so
            // sizes can be measured without it appearing on the display.
            f.StartPosition = FormStartPosition.Manual; f.Location = new Point(-5000, -5000);
            // Pending layout messages are pumped here; otherwise the width and height checks below
            // could read the sizes from before layout.
            f.Show(); Application.DoEvents();
            var cv = Field<DesignCanvas>(f, "cv");
            var side = Field<SideScroll>(f, "side");
            var work = Field<Panel>(f, "workArea");
            foreach (var c in new Control[] { cv, side, work, Field<PageStrip>(f, "strip"), Field<Panel>(f, "toolBar"), Field<Panel>(f, "bottomBar") })
                Assert.True(c.Visible && c.Width > 0 && c.Height > 0, c.GetType().Name);
            // The menu titles must match exactly and in this order, so adding or reordering a
            // top-level menu breaks this check.
            Assert.Equal(new[] { "File", "Modifica", "Oggetto", "Pagina", "Visualizza" }, f.MainMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));
            Assert.Contains(All(f), c => c is IconBtn && c.Parent.Dock == DockStyle.Top);      // options bar
            Assert.Contains(All(side), c => c is PSlider || c is DropBtn);                      // page properties
            Assert.Equal(work.Height, side.Height);
            Assert.NotNull(cv.Page);
            var btns = Field<Dictionary<Tool, IconBtn>>(f, "toolBtns");
            // One button per Tool value, so a new enum member without a button fails here.
            Assert.Equal(Enum.GetValues(typeof(Tool)).Length, btns.Count);
            // OnClick is protected on Control, so it is called through reflection to press each
            // button without a mouse.
            var click = typeof(Control).GetMethod("OnClick", BF);
            foreach (var kv in btns)
            {
                click.Invoke(kv.Value, new object[] { EventArgs.Empty });
                Assert.Equal(kv.Key, cv.Tool);
                // Single throws unless exactly one button is checked, so this also proves that
                // selecting a tool unchecks the one before it.
                Assert.Equal(kv.Key, btns.Single(b => b.Value.Checked).Key);
            }
        }
    }

    // Shapes near the page's bottom (one of them on the master) and a picture stretched into its
    // frame come out in the page picture and on the canvas, whose paint clips to its work area.
    [Fact]
    public void PagePictureAndCanvasDrawObjectsNearTheBottomAndPlacedPictures()
    {
        using (var f = new DesignForm(new string[0]) { StartPosition = FormStartPosition.Manual, Location = new Point(-5000, -5000) })
        {
            f.Show(); Application.DoEvents();
            var d = f.Doc;
            // The shapes span y 600–630, 700–730 and 760–790, so the spots at y 615, 715 and 775
            // land inside them, close to the page's bottom.
            foreach (var y in new[] { 600, 700, 760 }) f.CurPage.Items.Add(new ShapeObj { X = 300, Y = y, W = 200, H = 30, Fill = PaintDef.Solid(Color.Red) });
            // This shape is added to the first master, not the page, and spans x 50–250 and y
            // 750–770, which covers the spot (150, 760).
            d.Masters[0].Items.Add(new ShapeObj { X = 50, Y = 750, W = 200, H = 20, Fill = PaintDef.Solid(Color.Red) });
            using (var b = new Bitmap(200, 100))
            using (var ms = new MemoryStream())
            {
                using (var g = Graphics.FromImage(b)) g.Clear(Color.SteelBlue);
                b.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                // The 200×100 bitmap goes into a 200×150 frame, so Fit 0 is expected to stretch it
                // to fill the frame.
                f.CurPage.Items.Add(new ImageObj { X = 100, Y = 100, W = 200, H = 150, Fit = 0, ImgId = d.AddImage(ms.ToArray()) });
            }
            // The last three spots are a near corner, the far corner and the centre of the picture
            // frame at 100–300 by 100–250.
            var spots = new[] { new PointF(400, 615), new PointF(400, 715), new PointF(400, 775), new PointF(150, 760), new PointF(110, 110), new PointF(290, 240), new PointF(200, 175) };
            Func<Color, bool> white = c => c.R > 200 && c.G > 200 && c.B > 200;
            foreach (var sc in new[] { 0.5, 1 })
                using (var bmp = Engine.RenderPage(d, f.CurPage, sc, new DrawOpts()))
                    foreach (var p in spots) Assert.False(white(bmp.GetPixel((int)(p.X * sc), (int)(p.Y * sc))), "RenderPage " + sc + " " + p);
            var cv = Field<DesignCanvas>(f, "cv");
            cv.FitPage();
            Action<string, PointF[]> paint = (what, at) => {
                using (var bmp = new Bitmap(cv.Width, cv.Height))
                {
                    // OnPaint is called directly into a bitmap, so the check does not depend on
                    // what an off-screen window shows.
                    using (var g = Graphics.FromImage(bmp)) Call(cv, "OnPaint", new PaintEventArgs(g, cv.ClientRectangle));
                    // ToScreen maps page points into canvas pixels after FitPage, and rounding
                    // picks the nearest pixel.
                    foreach (var p in at) { var q = Point.Round(cv.ToScreen(p)); Assert.False(white(bmp.GetPixel(q.X, q.Y)), what + " " + p); }
                }
            };
            paint("canvas", spots);
            // The selection of a text being edited low on the page, and the faint whole picture
            // shown around its frame while its content is moved.
            var t = new TextObj { Text = "Uno due", X = 300, Y = 650, W = 200, H = 40, Size = 20, AutoH = false };
            d.AssignIds(t); f.CurPage.Items.Add(t);
            // Characters 0 to 7 are the whole of "Uno due", so the highlight should start at the
            // text's top-left corner.
            cv.SetSel(t); cv.BeginEdit(t); cv.EditSelect(0, 7);
            // The point (302, 652) lies 2 units inside the text frame at (300, 650).
            paint("selection", new[] { new PointF(302, 652) });
            // The edit is committed before the picture is selected, so the text edit is no longer
            // active when the content view is checked.
            cv.CommitEdit();
            var im = f.CurPage.Items.OfType<ImageObj>().Single(); im.Fit = 2;
            cv.SetSel(im); Call(cv, "EnterContent", (Obj)im);
            // Both points lie outside the 100–300 frame at mid-height, so they can only be inked
            // by the faint whole picture drawn around the frame with Fit 2.
            paint("content", new[] { new PointF(60, 175), new PointF(340, 175) });
        }
    }

    /// <summary>
    /// The exit code must be 0.
    /// </summary>
    [Fact]
    public void NormalStartEndsAtTheLicenceRefusalWithoutAWindow()
    {
        // A shown window would keep Application.Run going, so the program ending by itself is the check.
        Assert.Equal(0, RunExe());
    }

    [Fact]
    public void SplashSwitchDrawsTheSplash()
    {
        var png = Tmp(".png");
        RunExe("--selftest-splash", png);
        // The test counts a file named like the output with ".err" appended as a failure report.
        Assert.False(File.Exists(png + ".err"));
        using (var b = new Bitmap(png))
        {
            // The splash must be exactly 520×300, and one pixel must equal Th.Accent, compared by
            // ARGB value.
            Assert.Equal(new Size(520, 300), b.Size);
            Assert.Equal(Th.Accent.ToArgb(), b.GetPixel(44, 74).ToArgb());
        }
    }

    [Fact]
    public void LayoutSelfTestSidePanelFillsTheWorkArea()
    {
        var p = Tmp(); LayoutSelfTest.Run(p);
        // The backreference \1 makes the right panel's height equal the page's, so "pagina=640;
        // pannello destro=640" passes and "pagina=640; pannello destro=641" fails.
        Assert.Matches(@"^barra=\d+x\d+; pagina=(\d+); pannello destro=\1; OK$", File.ReadAllText(p));
    }

    [Fact]
    public void ScrollSelfTestBarsPageTheView()
    {
        var p = Tmp(); ScrollSelfTest.Run(p);
        Assert.Equal("barre contestuali e scorrimento pagina OK", File.ReadAllText(p));
    }

    [Fact]
    public void GuideSelfTestLocksMovesAndDeletesGuides()
    {
        var p = Tmp(); GuideSelfTest.Run(p);
        Assert.Equal("Spostamento, blocco, eliminazione fuori pagina e Annulla guida; cursore mano e icone OK", File.ReadAllText(p));
    }

    [Fact]
    public void UndoSelfTestRestoresDocumentPdfPageAndStructure()
    {
        var p = Tmp(); UndoSelfTest.Run(p);
        Assert.Equal("Annulla/Ripristina: documento normale, pagina PDF e struttura OK", File.ReadAllText(p));
    }

    [Fact]
    public void PageDeleteSelfTestDeletesTheRightPage()
    {
        var p = Tmp(); PageDeleteSelfTest.Run(p);
        Assert.Equal("Cestino pagina vuota, pagina corretta e Annulla OK", File.ReadAllText(p));
    }

    [Fact]
    public void AltDragSelfTestDuplicatesWithTheSameOffset()
    {
        var p = Tmp(); AltDragSelfTest.Run(p);
        Assert.Equal("Alt+trascina e Ctrl+D ripetuto con stesso scarto, Annulla/Ripristina e spostamento normale OK", File.ReadAllText(p));
    }

    [Fact]
    public void SpreadSelfTestPairsPagesAndMovesObjectsAcross()
    {
        // The self-test ends its process with Environment.Exit, so it runs in the program.
        var p = Tmp(); RunExe("--selftest-spread", p);
        // As in the other switch runs, no ".err" file beside the report may exist.
        Assert.False(File.Exists(p + ".err"));
        var r = File.ReadAllText(p);
        Assert.Contains("pagina 1 (copertina): partner=-1 (atteso -1)", r);
        Assert.Contains("pagina 2: partner=2 (atteso 2)", r);
        Assert.Contains("pagina 3: partner=1 (atteso 1)", r);
        Assert.Contains("dopo clic sulla pagina di sinistra: pagina=1 (atteso 1); vista ferma: True", r);
        Assert.Contains("selezione dopo il clic: 1 oggetti (atteso 1)", r);
        Assert.Contains("pagina corrente=4 (atteso 4), oggetti pag.4=0 (atteso 0), pag.5=2 (atteso 2), X nuova=50 (atteso 50), selezionato=1", r);
        Assert.Contains("casella pagina: scritto 5 -> pagina corrente 5 (atteso 5), testo=5, visibile=True", r);
        Assert.Contains("spento: partner=-1 (atteso -1)", r);
    }

    [Fact]
    public void FrameSyncSelfTestKeepsLinkedFramesTogether()
    {
        var p = Tmp(); FrameSyncSelfTest.Run(p);
        var r = File.ReadAllText(p);
        Assert.Contains("canvas=False strip=False (atteso False False)", r);
        Assert.Contains("fotogramma2 oggetti=2 fotogramma3=2 (atteso 2 2); pos f2=300,200 (atteso 300,200)", r);
        Assert.Contains("spostato: f2 x=90 y=70 (atteso 90,70); f3 x=500 (atteso 500", r);
        Assert.Contains("link uguali: True", r);
    }

    [Fact]
    public void ThreadSelfTestFlowsTextThroughLinkedFrames()
    {
        var p = Tmp(); ThreadSelfTest.Run(p);
        // This self-test writes its report to the given path with ".txt" appended, not to the path
        // itself.
        var r = File.ReadAllText(p + ".txt");
        Assert.Contains("collegamento riuscito: True, True; ciclo rifiutato: True", r);
        Assert.Contains("testo ricomposto uguale all'originale: True", r);
        Assert.Contains("testa di c: True, catena di b: 3 riquadri", r);
        Assert.Contains("'finale': True", r);
        Assert.Contains("w60 in un riquadro con stile: True", r);
        Assert.Contains("riaperto: NextId True", r);
        Assert.Contains("scollegato: a mostra tutto il testo = True, b e' libero = True", r);
        var ink = Regex.Match(r, @"inchiostro nei tre riquadri: (\d+), (\d+), (\d+)");
        // All three ink counts must parse and be above zero; on failure the whole report becomes
        // the message.
        Assert.True(ink.Success && Enumerable.Range(1, 3).All(i => int.Parse(ink.Groups[i].Value) > 0), r);
    }

    [Fact]
    public void AnimSwitchWritesAndReopensTheFrames()
    {
        string svg = Tmp(".svg"), txt = Tmp(".txt");
        RunExe("--selftest-anim", svg, txt);
        Assert.False(File.Exists(txt + ".err"));
        var r = File.ReadAllText(txt);
        // This one line fixes frame count, per-frame durations, hold, page size, objects per
        // frame, start times and loop length together, so changing any timing changes the expected
        // text.
        Assert.Contains("anim=True; fotogrammi=3; dt=700,300,700; hold=400; pagina=200x100; oggetti=1,1,1; inizi=0,300,1000; giro=1400", r);
        Assert.Contains("nuovoFotogramma: pagine=4 stessiElementiStessaPosizione=True dt=300", r);
        // A PNG named after the report is checked only for existing.
        Assert.True(File.Exists(txt + ".png"));
    }

    [Fact]
    public void TweenSwitchBlendsTheFramesAndReopensThem()
    {
        string svg = Tmp(".svg"), txt = Tmp(".txt");
        RunExe("--selftest-tween", svg, txt);
        Assert.False(File.Exists(txt + ".err"));
        var r = File.ReadAllText(txt);
        Assert.Contains("link0=1 link1=1 idDiversi=True", r);
        // The u=0.5 line checks position, width, rotation and fill at the midpoint, and the u=1
        // line below checks the same at the end.
        Assert.Contains("u=0.5 x=150.0 w=90.0 rot=45.0 fill=128,128", r);
        Assert.Contains("u=1 x=280.0 w=100.0 rot=90.0 fill=0,255", r);
        Assert.Contains("riaperto: anim=True fotogrammi=2", r);
        // The expected text contains "0,4", so this line only matches if the self-test formats
        // that number with a comma.
        Assert.Contains("ease=0,4 fps=25 hold=300 linkUguale=True", r);
    }
}
