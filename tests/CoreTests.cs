/*
 * Exercises the document model end to end. A shared sample document is saved and reloaded,
 * exported to PDF and SVG, rendered to a bitmap, and timed as an animation; other tests build it
 * from hand-written IDML packages. Each test gets its own temp path from a fresh GUID, so runs
 * never collide. In the IDML tests, the expected page sizes and frame positions follow directly
 * from the GeometricBounds, anchors and transforms written into the XML strings.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

// The window tests share Windows Forms under Mono, so the test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CoreTests
{
    /// <summary>
    /// The GUID keeps every path unique; ext carries its own dot here.
    /// </summary>
    static string Tmp(string ext) { return Path.Combine(Path.GetTempPath(), "core_" + Guid.NewGuid().ToString("N") + ext); }

    /// <summary>
    /// Builds a two-page document. Page one holds a red rectangle spanning 50..150 by 60..140, a
    /// text frame, and a 4×4 blue image; page two is empty and copies page one's size. Tests read
    /// pixels at these positions and items by index, so the order shape, text, image matters.
    /// </summary>
    static Doc Sample()
    {
        // A new document already has one page, which Pages[0] picks up.
        var d = new Doc();
        var p = d.Pages[0];
        var s = new ShapeObj { X = 50, Y = 60, W = 100, H = 80, Fill = PaintDef.Solid(Color.Red) };
        var t = new TextObj { Text = "Ciao", X = 200, Y = 100, W = 150, H = 40 };
        byte[] png;
        // The PNG is made in memory and goes through AddImage like a placed file; every pixel is
        // blue, which the load test checks at (1,1).
        using (var bmp = new Bitmap(4, 4)) using (var ms = new MemoryStream()) { using (var g = Graphics.FromImage(bmp)) g.Clear(Color.Blue); bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png); png = ms.ToArray(); }
        // AddImage returns the id that the image object refers to; the pixels are read back later
        // through the document's GetImage with that id.
        var im = new ImageObj { X = 300, Y = 300, W = 40, H = 40, ImgId = d.AddImage(png) };
        // Each object takes its ids from the document before it is added, so indexes 0, 1, 2 are
        // shape, text, image.
        foreach (Obj o in new Obj[] { s, t, im }) { d.AssignIds(o); p.Items.Add(o); }
        var p2 = new Page { W = p.W, H = p.H };
        d.Pages.Add(p2);
        return d;
    }

    /// <summary>
    /// The round trip checks one value of each kind: the shape's fill, the text, and a pixel of the
    /// embedded image. Colours are compared by ARGB because Color equality also compares names.
    /// </summary>
    [Fact]
    public void SaveAndLoadKeepsPagesShapesTextAndImage()
    {
        var path = Tmp(".ndz");
        Sample().Save(path);
        var back = Doc.Load(path);
        Assert.Equal(2, back.Pages.Count);
        var items = back.Pages[0].Items;
        Assert.Equal(Color.Red.ToArgb(), ((ShapeObj)items[0]).Fill.C.ToArgb());
        Assert.Equal("Ciao", ((TextObj)items[1]).Text);
        Assert.Equal(Color.Blue.ToArgb(), back.GetImage(((ImageObj)items[2]).ImgId).GetPixel(1, 1).ToArgb());
    }

    /// <summary>
    /// The file is read as ASCII only to search it. The word boundary keeps /Pages from matching,
    /// so two matches mean one PDF page per document page, the empty one included.
    /// </summary>
    [Fact]
    public void PdfHasOnePagePerDocumentPage()
    {
        var path = Tmp(".pdf");
        PdfOut.Write(Sample(), path, new PdfOptions());
        var text = Encoding.ASCII.GetString(File.ReadAllBytes(path));
        Assert.StartsWith("%PDF", text);
        Assert.Equal(2, Regex.Matches(text, @"/Type\s*/Page\b").Count);
    }

    [Fact]
    public void RenderPageDrawsTheShape()
    {
        var d = Sample();
        // Taking one pixel per page unit at the factor 1 passed here, (100,100) lies inside the
        // rectangle and (20,20) outside it.
        using (var bmp = Engine.RenderPage(d, d.Pages[0], 1, new DrawOpts()))
        {
            Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(100, 100).ToArgb());
            Assert.NotEqual(Color.Red.ToArgb(), bmp.GetPixel(20, 20).ToArgb());
        }
        // With the extra true argument, the area outside the shape has alpha 0 instead of the page
        // colour, while the shape itself is still drawn.
        using (var bmp = Engine.RenderPage(d, d.Pages[0], 1, new DrawOpts(), true))
        {
            Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(100, 100).ToArgb());
            Assert.Equal(0, bmp.GetPixel(20, 20).A);
        }
    }

    [Fact]
    public void SvgOfAPageHoldsTheShape()
    {
        var d = Sample();
        // The image is expected inline as a PNG data URI. The red fill may be written as hex or as
        // rgb(), in either case, so the pattern accepts both.
        var svg = SvgOut.Write(d, d.Pages[0], 1);
        Assert.Contains("<svg", svg);
        Assert.Contains("data:image/png", svg);
        Assert.Matches("(?i)#ff0000|rgb\\(255, ?0, ?0\\)", svg);
    }

    [Fact]
    public void AnimatedSvgFollowsTheFrameTiming()
    {
        var d = Sample();
        // Page two's Dt of 500 puts its start at 500 ms; adding EndHold gives 500 + 300 = 800 ms
        // in all.
        d.Pages[1].Dt = 500; d.EndHold = 300;
        long total;
        var starts = AnimSvg.Starts(d, out total);
        Assert.Equal(new long[] { 0, 500 }, starts);
        Assert.Equal(800, total);
        string note;
        var svg = AnimCss.Write(d, false, out note);
        Assert.Contains("<svg", svg);
        // The duration may be written in milliseconds or seconds; rewriting 800ms as 0.8s lets one
        // check cover both.
        Assert.Contains("0.8s", svg.Replace("800ms", "0.8s"));
    }

    [Fact]
    public void IdmlImportReadsPagesAndFrames()
    {
        var path = Tmp(".idml");
        using (var z = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            Action<string, string> put = (n, s) => { using (var w = new StreamWriter(z.CreateEntry(n).Open())) w.Write(s); };
            put("designmap.xml", "<Document><Spread src=\"Spreads/S1.xml\"/></Document>");
            // GeometricBounds 0 0 400 300 must yield a width of 300. The rectangle's anchors span
            // x 10..110 and y 20..70 under an identity transform, giving X 10, Y 20 and W 100.
            put("Spreads/S1.xml", "<idPkg:Spread xmlns:idPkg=\"x\"><Spread Self=\"s1\">"
                + "<Page Self=\"p1\" GeometricBounds=\"0 0 400 300\" ItemTransform=\"1 0 0 1 0 0\"/>"
                + "<Rectangle Self=\"r1\" ItemTransform=\"1 0 0 1 0 0\"><Properties><PathGeometry><GeometryPathType PathOpen=\"false\"><PathPointArray>"
                + "<PathPointType Anchor=\"10 20\"/><PathPointType Anchor=\"10 70\"/><PathPointType Anchor=\"110 70\"/><PathPointType Anchor=\"110 20\"/>"
                + "</PathPointArray></GeometryPathType></PathGeometry></Properties></Rectangle></Spread></idPkg:Spread>");
        }
        string note;
        var d = Idml.Load(path, null, out note);
        Assert.Single(d.Pages);
        // The third argument is a precision in decimal places, so rounding from the transform
        // arithmetic still passes.
        Assert.Equal(300, d.Pages[0].W, 1);
        var o = d.Pages[0].Items.Single();
        Assert.Equal(10, o.X, 1); Assert.Equal(20, o.Y, 1); Assert.Equal(100, o.W, 1);
    }

    [Fact]
    public void IdmlThreadedFramesFollowTheirLinksAndSkipThePasteboard()
    {
        var path = Tmp(".idml");
        // Frames one line high: story a is threaded a1, a2, a3 but a3 comes before a2 in the spread;
        // b2 and c1 (a head) lie on the pasteboard.
        Func<string, string, int, int, string> frame = (self, prev, x, y) => "<TextFrame Self=\"" + self + "\" ParentStory=\"" + self[0]
            + "\" PreviousTextFrame=\"" + prev + "\" ItemTransform=\"1 0 0 1 " + x + " " + y + "\"><Properties><PathGeometry><GeometryPathType PathOpen=\"false\"><PathPointArray>"
            + "<PathPointType Anchor=\"0 0\"/><PathPointType Anchor=\"0 20\"/><PathPointType Anchor=\"100 20\"/><PathPointType Anchor=\"100 0\"/></PathPointArray></GeometryPathType></PathGeometry></Properties></TextFrame>";
        // Spaces become U+2028, a forced line break. Each word then sits on its own line, and a
        // frame 20 units high shows exactly one word.
        Func<string, string, string> story = (id, text) => "<Story Self=\"" + id + "\"><ParagraphStyleRange><CharacterStyleRange><Content>" + text.Replace(' ', '\u2028') + "</Content></CharacterStyleRange></ParagraphStyleRange></Story>";
        using (var z = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            Action<string, string> put = (n, s) => { using (var w = new StreamWriter(z.CreateEntry(n).Open())) w.Write(s); };
            put("designmap.xml", "<Document><Story src=\"Stories/S.xml\"/><Spread src=\"Spreads/S1.xml\"/></Document>");
            put("Stories/S.xml", "<idPkg:Story xmlns:idPkg=\"x\">" + story("a", "AAA BBB CCC") + story("b", "DDD EEE FFF") + story("c", "GGG HHH") + "</idPkg:Story>");
            // Frames whose previous frame is n start their thread. The helper takes a frame's
            // story from the first letter of its id.
            put("Spreads/S1.xml", "<idPkg:Spread xmlns:idPkg=\"x\"><Spread Self=\"s1\"><Page Self=\"p1\" GeometricBounds=\"0 0 400 400\" ItemTransform=\"1 0 0 1 0 0\"/>"
                + frame("a1", "n", 10, 10) + frame("a3", "a2", 10, 110) + frame("a2", "a1", 10, 60)
                + frame("b1", "n", 150, 10) + frame("b2", "b1", -500, 60) + frame("b3", "b2", 150, 110)
                + frame("c1", "n", -500, 10) + frame("c2", "c1", 280, 10) + frame("c3", "c2", 280, 60) + "</Spread></idPkg:Spread>");
        }
        string note;
        var d = Idml.Load(path, null, out note);
        // Picks the single text frame at a position, truncated to int, so each frame is found by
        // the x and y given to the frame helper.
        Func<int, int, string> shown = (x, y) => d.Pages[0].Items.OfType<TextObj>().Single(t => (int)t.X == x && (int)t.Y == y).ShownText;
        // Story a follows its links rather than spread order: a2 at y 60 gets BBB even though a3
        // is written before it.
        Assert.Equal(new[] { "AAA", "BBB", "CCC" }, new[] { shown(10, 10), shown(10, 60), shown(10, 110) });
        // b2 lies at x −500, off the page, so it is skipped; b3 becomes the end of the thread and
        // shows both remaining lines.
        Assert.Equal(new[] { "DDD", "EEE\nFFF" }, new[] { shown(150, 10), shown(150, 110) });
        // c1, the head, is on the pasteboard, so c2 takes the story from its start.
        Assert.Equal(new[] { "GGG", "HHH" }, new[] { shown(280, 10), shown(280, 60) });
    }

    [Fact]
    public void TransitionFramesAndUndoKeepTheMaster()
    {
        var d = Sample();
        // Adding two masters makes index 2 refer to an existing master. The halfway frame between
        // the pages carries page two's index.
        d.Masters.Add(new Page()); d.Masters.Add(new Page());
        d.Pages[1].MasterIdx = 2;
        Assert.Equal(2, Tween.Blend(d.Pages[0], d.Pages[1], 0.5).MasterIdx);
        // An undo snapshot restored while master 2 is being edited keeps that master in the editor.
        d.EditIdx = 2;
        // The state goes through JSON text and back into a dictionary before being loaded, so the
        // check covers what survives serialisation.
        d.LoadState(Js.Parse(d.StateJson()) as System.Collections.Generic.Dictionary<string, object>, false);
        Assert.Equal(2, d.EditIdx);
    }
}
