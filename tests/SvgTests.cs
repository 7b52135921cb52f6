/*
 * Tests for SVG import and rendering, all built on one sample document (Sample) that combines a
 * viewBox scale, a transform, a gradient, a symbol, text and an embedded PNG. The same file is
 * read three ways. SvgImportData.Load gives a flat list of shapes in output pixels. Vec draws it
 * to a bitmap, also from gzip-compressed .svgz. The form's private import methods place it as
 * document objects. Other SVGs cover badly formed XML, masks, clips and parts that are left out.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

public class SvgTests
{
    /// <summary>
    /// Each call gives a new GUID-based name, so tests never share files.
    /// </summary>
    static string Tmp(string ext) { return Path.Combine(Path.GetTempPath(), "svg_" + Guid.NewGuid().ToString("N") + ext); }

    // PNG 4x4 of one colour as base64, for an embedded <image>.
    static string Png(Color c)
    {
        using (var bmp = new Bitmap(4, 4)) using (var ms = new MemoryStream())
        {
            using (var g = Graphics.FromImage(bmp)) g.Clear(c);
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            return Convert.ToBase64String(ms.ToArray());
        }
    }

    // 200x100 px drawn on a 400x200 viewBox, so every user unit is half a px.
    static string Sample()
    {
        // The shapes appear in this order: rect, circle, gradient rect, text, use and image, and
        // the tests index them in that order.
        return "<svg xmlns='http://www.w3.org/2000/svg' xmlns:xlink='http://www.w3.org/1999/xlink' width='200' height='100' viewBox='0 0 400 200'>" +
            "<defs><linearGradient id='lg' x1='0' y1='0' x2='0' y2='1'><stop offset='0' stop-color='#ff0000'/><stop offset='100%' stop-color='blue' stop-opacity='0.5'/></linearGradient>" +
            "<symbol id='sy' viewBox='0 0 10 10'><rect width='10' height='10' fill='yellow'/></symbol></defs>" +
            "<g transform='translate(100,0)'><rect x='10' y='20' width='80' height='40' style='fill:rgb(255,0,0);stroke:#000;stroke-width:4;stroke-dasharray:8 4'/></g>" +
            "<circle cx='300' cy='100' r='50' fill='#00ff00' fill-opacity='0.5' fill-rule='evenodd'/>" +
            "<rect x='0' y='120' width='100' height='60' fill='url(#lg)'/>" +
            "<text x='10' y='190' font-family='DejaVu Sans' font-size='20' font-weight='bold' text-anchor='middle'>Ciao <tspan>mondo</tspan></text>" +
            "<use xlink:href='#sy' x='200' y='160' width='20' height='20'/>" +
            "<image x='360' y='160' width='40' height='40' xlink:href='data:image/png;base64," + Png(Color.Lime) + "'/></svg>";
    }

    [Fact]
    public void LoadMapsShapesTransformsPaintsTextAndImage()
    {
        var path = Tmp(".svg");
        File.WriteAllText(path, Sample());
        var shapes = SvgImportData.Load(path);
        // An empty warning shows that nothing in the sample was skipped.
        Assert.Equal("", Vec.LastWarning);
        Assert.Equal(6, shapes.Count);

        var rect = shapes[0].Path.GetBounds();   // translate(100,0) then the viewBox halves it
        // The rect's x of 10 becomes 110 after translate(100,0); halving gives 55, and 20,80,40
        // become 10,40,20. The bounds leave out the stroke.
        Assert.Equal(new RectangleF(55, 10, 40, 20), rect);
        Assert.Equal(Color.Red.ToArgb(), shapes[0].Fill.C.ToArgb());
        Assert.Equal(1, shapes[0].Stroke.Kind);
        // The stroke width of 4 user units and the dash pattern 8 4 are halved as well, to 2 and
        // to 4 2.
        Assert.Equal(2, shapes[0].StrokeWidth, 3);
        Assert.Equal(new[] { 4.0, 2.0 }, shapes[0].Dash);

        Assert.True(shapes[1].EvenOdd);
        Assert.Equal(0.5, shapes[1].Fill.Alpha, 3);
        // The circle has no stroke attribute, so its Stroke kind is 0.
        Assert.Equal(0, shapes[1].Stroke.Kind);

        var gr = shapes[2].Fill;                 // objectBoundingBox gradient running down
        Assert.Equal(2, gr.Kind);
        // x1,y1 = 0,0 to x2,y2 = 0,1 runs straight down, which gives an angle of 90; offset '100%'
        // is read as 1.0.
        Assert.Equal(90, gr.Angle, 3);
        Assert.Equal(new[] { 0.0, 1.0 }, gr.Stops.Select(s => Math.Round(s.Pos, 3)));
        Assert.Equal(Color.Blue.ToArgb(), gr.Stops[1].C.ToArgb());
        Assert.Equal(0.5, gr.Stops[1].Alpha, 3);

        var t = shapes[3];
        // The tspan's text is joined to its parent's text with the space kept.
        Assert.Equal("Ciao mondo", t.Text);
        Assert.Equal("DejaVu Sans", t.Font);
        Assert.Equal(10, t.FontSize, 3);
        Assert.True(t.Bold);
        // text-anchor 'middle' maps to Anchor 1; the text has no fill attribute, so it defaults to
        // black.
        Assert.Equal(1, t.Anchor);
        Assert.Equal(5, t.TextX, 3);
        // x 10 and y 190 are halved to 5 and 95, and font-size 20 becomes 10.
        Assert.Equal(95, t.TextY, 3);
        Assert.Equal(Color.Black.ToArgb(), t.Fill.C.ToArgb());

        // The use sits at 200,160 at size 20 x 20, and the symbol's 10-unit viewBox is stretched
        // to fill it; halving gives 100,80 and 10 x 10.
        Assert.Equal(new RectangleF(100, 80, 10, 10), shapes[4].Path.GetBounds());   // use of a symbol
        Assert.Equal(Color.Yellow.ToArgb(), shapes[4].Fill.C.ToArgb());

        // The image at 360,160, 40 x 40 in user units becomes 180,80, 20 x 20 in output pixels.
        Assert.Equal(new RectangleF(180, 80, 20, 20), shapes[5].ImgRect);
        Assert.Equal(Color.Lime.ToArgb(), shapes[5].Image.GetPixel(2, 2).ToArgb());
    }

    [Fact]
    public void SvgzDrawsPixelsWhereTheShapesAre()
    {
        var path = Tmp(".svgz");
        // The sample is gzipped so that the .svgz path must decompress before it parses.
        using (var f = File.Create(path)) using (var gz = new GZipStream(f, CompressionMode.Compress)) { var b = Encoding.UTF8.GetBytes(Sample()); gz.Write(b, 0, b.Length); }
        // The natural size comes from the width and height attributes, not from the 400 x 200
        // viewBox.
        Assert.Equal(new Size(200, 100), Vec.NaturalSize(path));
        Assert.Equal(6, SvgImportData.Load(path).Count);
        // A width of 400 doubles the 200 px size, so one bitmap pixel is one user unit.
        using (var bmp = Vec.Render(path, 400))
        {
            Assert.Equal(new Size(400, 200), bmp.Size);
            Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(150, 40).ToArgb());      // red rect at 110..190 x 20..60 (user units)
            // The symbol's yellow covers user units 200..220 x 160..180.
            Assert.Equal(Color.Yellow.ToArgb(), bmp.GetPixel(210, 170).ToArgb());
            var c = bmp.GetPixel(380, 180);
            // The image pixel is checked loosely, within a range of values rather than for an
            // exact colour.
            Assert.True(c.G > 200 && c.R < 50, c.ToString());
            // User point 150,150 is outside every shape, and the background stays fully
            // transparent.
            Assert.Equal(0, bmp.GetPixel(150, 150).A);                             // nothing drawn there
        }
        Assert.Equal(1, Vec.PageCount(path));
        // An SVG counts as a single page, and RenderPage on page 0 draws the same picture.
        using (var bmp = Vec.RenderPage(path, 0, 400)) Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(150, 40).ToArgb());
    }

    [Fact]
    public void NotWellFormedXmlGivesTheProgramsMessage()
    {
        var path = Tmp(".svg");
        // The rect element is never closed, so the XML parser rejects the file.
        File.WriteAllText(path, "<svg xmlns='http://www.w3.org/2000/svg'><rect width='2' height='3'></svg>");
        var ex = Assert.Throws<Exception>(() => SvgImportData.Load(path));
        Assert.Contains("XML non e' valido", ex.Message);
        // NaturalSize fails on the same file as well, so size and load share the parse error.
        Assert.Throws<Exception>(() => Vec.NaturalSize(path));
    }

    [Fact]
    public void MaskBecomesAlphaClipCutsAndLeftOutPartsAreReported()
    {
        var path = Tmp(".svg");
        // There is no viewBox, so one user unit is one pixel.
        File.WriteAllText(path, "<svg xmlns='http://www.w3.org/2000/svg' xmlns:xlink='http://www.w3.org/1999/xlink' width='100' height='100'>" +
            "<defs><mask id='m'><rect x='0' y='0' width='20' height='40' fill='white'/></mask><clipPath id='c'><rect x='50' y='0' width='50' height='50'/></clipPath></defs>" +
            "<image width='40' height='40' mask='url(#m)' xlink:href='data:image/png;base64," + Png(Color.Blue) + "'/>" +
            "<g clip-path='url(#c)'><rect x='0' y='60' width='10' height='10'/>" +
            "<image x='40' y='0' width='20' height='20' xlink:href='data:image/png;base64," + Png(Color.Blue) + "'/></g>" +
            "<foreignObject width='10' height='10'/></svg>");
        var shapes = SvgImportData.Load(path);
        // The two shapes kept are the masked image and the clipped image; foreignObject is not
        // imported.
        Assert.Equal(2, shapes.Count);                                   // the rect outside the clip is dropped
        var masked = shapes[0].Image;
        Assert.Equal(255, masked.GetPixel(0, 2).A);
        // Each of the 4 source pixels covers 10 units; the white mask covers x 0..20, so columns 0
        // and 1 stay opaque and column 3 (30..40) becomes transparent.
        Assert.Equal(0, masked.GetPixel(3, 2).A);
        // The image spans x 40..60 and the clip starts at 50, so 10 units are kept, at 5 units per
        // source pixel, which leaves 2 pixels.
        Assert.Equal(new RectangleF(50, 0, 10, 20), shapes[1].ImgRect);  // cut to the clip rectangle
        Assert.Equal(2, shapes[1].Image.Width);
        // The warning names the skipped element in lower case.
        Assert.Contains("foreignobject", Vec.LastWarning);
    }

    [Fact]
    public void ImportAsObjectsThroughTheForm()
    {
        var path = Tmp(".svg");
        File.WriteAllText(path, Sample());
        using (var f = new DesignForm(new string[0]))
        {
            f.Location = new Point(-5000, -5000);
            // DoEvents runs the pending show messages before the import starts.
            f.Show(); System.Windows.Forms.Application.DoEvents();
            // ImportSvg is what ImportFile runs for .svg, without the message box that would hold the test.
            f.GetType().GetMethod("ImportSvg", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(f, new object[] { path, null });
            var pg = f.Doc.Pages[0];
            Assert.Equal("ShapeObj ShapeObj ShapeObj TextObj ShapeObj ImageObj", string.Join(" ", pg.Items.Select(o => o.GetType().Name)));
            // Each object's position in page units is ox or oy plus its output-pixel position
            // times 0.75.
            double ox = (pg.W - 150) / 2, oy = (pg.H - 75) / 2;   // 200x100 px at 0.75 mm per px, centred
            var r = (ShapeObj)pg.Items[0];
            Assert.Equal(ox + 55 * 0.75, r.X, 1);
            Assert.Equal(oy + 10 * 0.75, r.Y, 1);
            // The rect's 40 px width times 0.75 gives 30.
            Assert.Equal(30, r.W, 1);
            Assert.Equal(Color.Red.ToArgb(), r.Fill.C.ToArgb());
            Assert.Equal(2, ((ShapeObj)pg.Items[2]).Fill.Kind);
            var t = (TextObj)pg.Items[3];
            Assert.Equal("Ciao mondo", t.Text);
            // 7.5 is the font size of 10 times 0.75, so the text box's top sits one font size
            // above the baseline at 95.
            Assert.Equal(oy + 95 * 0.75 - 7.5, t.Y, 1);
            // With a middle anchor, the box's centre, not its left edge, sits on x = 5 px.
            Assert.Equal(ox + 5 * 0.75, t.X + t.W / 2, 1);                 // centred on the anchor
            var im = (ImageObj)pg.Items[5];
            Assert.Equal(oy + 80 * 0.75, im.Y, 1);
            Assert.Equal(Color.Lime.ToArgb(), f.Doc.GetImage(im.ImgId).GetPixel(1, 1).ToArgb());
            // Opening the SVG as a document builds its page for a new Doc: the image must land there.
            var d = new Doc();
            var page = (Page)f.GetType().GetMethod("SvgPage", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(f, new object[] { path, d });
            // The image must be stored in the Doc that was passed in; if it went to the form's own
            // document, GetImage on d would return null.
            Assert.NotNull(d.GetImage(page.Items.OfType<ImageObj>().Single().ImgId));
        }
    }
}
