/*
 * Tests that read, render and import PDF files, some written by PdfOut and some by hand. HandPdf
 * builds a minimal PDF byte by byte, so the reader is tested on input that PdfOut did not write.
 * The form tests open a DesignForm off screen. They call its import methods directly or through
 * reflection, and a polling timer (Answer) answers the modal windows those methods open. Each test
 * writes its own uniquely named temporary file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

// Needs Debian's poppler-utils (pdfinfo, pdftoppm, pdftocairo).
public class PdfTests
{
    /// <summary>
    /// A fresh GUID per call keeps files from parallel or repeated tests apart; the files are not
    /// deleted.
    /// </summary>
    static string Tmp(string ext) { return Path.Combine(Path.GetTempPath(), "pdft_" + Guid.NewGuid().ToString("N") + ext); }

    // A PDF written by hand (not by PdfOut): one A4 page with a blue 200 x 100 pt rectangle whose
    // top-left corner is at 100,142 from the top of the page, or no pages at all.
    static string HandPdf(bool noPages = false)
    {
        // PDF space starts at the bottom left, so the rectangle's top edge is at 600 + 100 = 700
        // and lies 842 - 700 = 142 below the page top.
        string s = "0 0 1 rg 100 600 200 100 re f";
        var objs = noPages ? new[] { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [] /Count 0 >>" }
            : new[] { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R >>",
            "<< /Length " + s.Length + " >>\nstream\n" + s + "\nendstream" };
        // The offsets recorded below are StringBuilder lengths, which equal byte offsets only
        // because every character is ASCII and lines end in a single newline.
        var sb = new StringBuilder("%PDF-1.4\n");
        var offs = new int[objs.Length];
        // Each object's offset is taken before it is appended, so it points at its "N 0 obj" line
        // as the xref table needs.
        for (int i = 0; i < objs.Length; i++) { offs[i] = sb.Length; sb.Append((i + 1) + " 0 obj\n" + objs[i] + "\nendobj\n"); }
        int x = sb.Length;
        // The count is one more than the objects because entry 0 is the free-list head; every
        // entry must be exactly 20 bytes, which "D10", the single spaces and "\n" give.
        sb.Append("xref\n0 " + (objs.Length + 1) + "\n0000000000 65535 f \n");
        foreach (int o in offs) sb.Append(o.ToString("D10") + " 00000 n \n");
        // startxref must hold the byte offset of the "xref" keyword, captured in x before the
        // table was appended.
        sb.Append("trailer\n<< /Size " + (objs.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + x + "\n%%EOF\n");
        string path = Tmp(".pdf");
        File.WriteAllText(path, sb.ToString(), Encoding.ASCII);
        return path;
    }

    [Fact]
    public void PdfOutPagesAreCountedMeasuredAndRendered()
    {
        var d = new Doc();
        // Pages are cleared so the document holds exactly the two pages built below.
        d.Pages.Clear();
        var colours = new[] { Color.Red, Color.Lime };
        foreach (var c in colours)
        {
            var p = new Page { W = 300, H = 200, UseMaster = false };
            var s = new ShapeObj { Kind = ShapeKind.Rect, X = 50, Y = 40, W = 100, H = 60, Fill = PaintDef.Solid(c), Stroke = new StrokeStyle() };
            // AssignIds gives the shape its ids before it joins a page.
            d.AssignIds(s); p.Items.Add(s); d.Pages.Add(p);
        }
        string path = Tmp(".pdf");
        PdfOut.Write(d, path, new PdfOptions());
        Assert.Equal(2, PdfVec.PageCount(path));
        // PageSize is checked on the first page; both pages are 300 x 200.
        Assert.Equal(new SizeF(300, 200), PdfVec.PageSize(path));
        for (int i = 0; i < 2; i++)
            using (var b = PdfVec.Render(path, 600, i))
            {
                // Rendering 300 pt at 600 px is a scale of 2, so 200 pt of height becomes 400 px.
                Assert.Equal(new Size(600, 400), b.Size);
                Assert.Equal(colours[i].ToArgb(), b.GetPixel(200, 140).ToArgb());   // page point 100,70
                // Pixel 20,20 is page point 10,10, outside the rectangle that spans 50..150 x
                // 40..100.
                Assert.Equal(Color.White.ToArgb(), b.GetPixel(20, 20).ToArgb());
            }
        // A bleed of 10 moves the page content by 10 right and up: a gradient's pattern moves with its shape.
        ((ShapeObj)d.Pages[0].Items[0]).Fill = new PaintDef { Kind = 2 };
        PdfOut.Write(d, path, new PdfOptions { Bleed = 10 });
        // Without bleed the pattern's origin would be at 50,160 (the top edge 40 flipped in a 200
        // pt page); the bleed adds 10 to each, and the -1 keeps y running downward.
        Assert.Contains("/Matrix [1 0 0 -1 60 170]", Encoding.ASCII.GetString(File.ReadAllBytes(path)));
    }

    [Fact]
    public void HandWrittenA4IsReadAtItsOwnSize()
    {
        string path = HandPdf();
        // Passing 0 as the size to Render gives a bitmap at the PDF's natural size, as asserted
        // just below.
        Assert.Equal(new Size(595, 842), Vec.NaturalSize(path));
        using (var b = Vec.Render(path, 0))
        {
            Assert.Equal(new Size(595, 842), b.Size);
            // Pixel 150,200 lies inside the rectangle, which spans 100..300 across and 142..242
            // down.
            Assert.Equal(Color.Blue.ToArgb(), b.GetPixel(150, 200).ToArgb());
        }
    }

    [Fact]
    public void NotAPdfGivesTheProgramsMessage()
    {
        string path = Tmp(".pdf");
        File.WriteAllText(path, "non sono un PDF");
        // The reader fails with a plain Exception that carries the program's own message, not the
        // tool's raw error.
        var e = Assert.Throws<Exception>(() => Vec.PageCount(path));
        Assert.Contains("non e' un PDF valido", e.Message);
        Assert.Throws<Exception>(() => Vec.Render(path, 100));
        // A PDF with no pages is valid: it gives a count of 0, not an exception.
        Assert.Equal(0, Vec.PageCount(HandPdf(true)));
    }

    static DesignForm Form()
    {
        var f = new DesignForm(new string[0]);
        // The form is shown far off screen, so its handles and layout exist without a visible
        // window.
        f.Location = new Point(-5000, -5000);
        // DoEvents lets the pending show and layout messages run before the test goes on.
        f.Show(); Application.DoEvents();
        return f;
    }

    // Answers the modal windows a menu command opens: closes any message box (so a failure ends the
    // test instead of waiting), then types file into the OpenFileDialog and presses Open.
    static Timer Answer(string file)
    {
        // A WinForms timer ticks on the UI thread; it still fires while a modal dialog runs its
        // message loop, which is how it reaches windows opened by the method under test.
        var t = new Timer { Interval = 100 };
        t.Tick += (s, e) =>
        {
            var open = Application.OpenForms.Cast<Form>().ToList();
            // The windows are found by their type name as a string, since their types are not
            // referenced here.
            var box = open.FirstOrDefault(o => o.GetType().Name == "MessageBoxForm");
            if (box != null) { box.Close(); return; }
            var dlg = open.FirstOrDefault(o => o.GetType().Name == "DialogForm");
            // A null file means the timer only closes message boxes; once the file has been typed
            // it is set to null, so the dialog is answered only once.
            if (dlg == null || file == null) return;
            var all = new List<Control>();
            Action<Control> walk = null; walk = c => { all.Add(c); foreach (Control k in c.Controls) walk(k); };
            walk(dlg);
            // The exact ComboBox type with DropDown style picks the editable file-name box from
            // among the dialog's other combo boxes.
            all.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
            file = null;
            all.OfType<Button>().First(b => b.Text == "Open").PerformClick();
        };
        t.Start();
        return t;
    }

    [Fact]
    public void EditableImportBringsObjectsInAtTheirSize()
    {
        var d = new Doc();
        var p = d.Pages[0];
        p.W = 595; p.H = 842;
        byte[] png;
        // A 4 x 4 red PNG is enough for the image object; its pixels are not checked after import.
        using (var bmp = new Bitmap(4, 4)) using (var ms = new MemoryStream()) { using (var g = Graphics.FromImage(bmp)) g.Clear(Color.Red); bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png); png = ms.ToArray(); }
        var objs = new Obj[] { new ShapeObj { Kind = ShapeKind.Rect, X = 100, Y = 142, W = 200, H = 100, Fill = PaintDef.Solid(Color.Blue), Stroke = new StrokeStyle() },
            new TextObj { Text = "Ciao", X = 100, Y = 400, W = 200, H = 40 }, new ImageObj { X = 300, Y = 500, W = 80, H = 60, ImgId = d.AddImage(png) } };
        foreach (var o in objs) { d.AssignIds(o); p.Items.Add(o); }
        string path = Tmp(".pdf");
        PdfOut.Write(d, path, new PdfOptions());
        var f = Form();
        try
        {
            // The import appends the PDF's page to the form's document, so the test reads the last
            // page.
            f.ImportPdfEditable(path, false);
            var pg = f.Doc.Pages.Last();
            // Precision 0 compares to whole points, since the round trip through PDF and back can
            // shift values slightly.
            Assert.Equal(595, pg.W, 0); Assert.Equal(842, pg.H, 0);
            var sh = pg.Items.OfType<ShapeObj>().Single(o => o.Fill.C.ToArgb() == Color.Blue.ToArgb());
            // The blue rectangle must come back at the same position and size in page units after
            // export and import.
            Assert.Equal(new[] { 100.0, 142, 200, 100 }, new[] { sh.X, sh.Y, sh.W, sh.H }.Select(v => Math.Round(v)));
            // pdftocairo writes text as glyph outlines, so it comes in as a path where the text was.
            Assert.Contains(pg.Items.OfType<ShapeObj>(), o => o.X >= 100 && o.X < 110 && o.Y > 400 && o.Y < 420);
            var im = pg.Items.OfType<ImageObj>().Single();
            Assert.Equal(new[] { 300.0, 500, 80, 60 }, new[] { im.X, im.Y, im.W, im.H }.Select(v => Math.Round(v)));
            // A PDF with no pages is refused here with exactly this message, unlike PageCount,
            // which returns 0.
            var e = Assert.Throws<Exception>(() => f.ImportPdfEditable(HandPdf(true), false));
            Assert.Equal("Il PDF non contiene pagine.", e.Message);
        }
        finally { f.Dispose(); }
    }

    [Fact]
    public void AiFilePlacedAsPicture()
    {
        string path = Path.ChangeExtension(HandPdf(), ".ai");
        // HandPdf wrote a .pdf file; it is renamed so the import takes the .ai path, with the same
        // PDF content.
        File.Move(Path.ChangeExtension(path, ".pdf"), path);
        var f = Form();
        var t = Answer(null);
        try
        {
            // ImportFile is private, so it is called through reflection with the path and a null
            // second argument.
            typeof(DesignForm).GetMethod("ImportFile", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(f, new object[] { path, null });
            var im = (ImageObj)f.CurPage.Items.Last();
            var bmp = f.Doc.GetImage(im.ImgId);
            // Only the aspect ratio is checked, to two decimals, because the bitmap's pixel size
            // depends on the rendering resolution.
            Assert.Equal(595.0 / 842, (double)bmp.Width / bmp.Height, 2);
            // Page point 200,190 is scaled to the bitmap's size, multiplying before dividing so
            // integer division keeps precision; that point is inside the blue rectangle.
            Assert.Equal(Color.Blue.ToArgb(), bmp.GetPixel(bmp.Width * 200 / 595, bmp.Height * 190 / 842).ToArgb());
        }
        finally { t.Dispose(); f.Dispose(); }
    }

    [Fact]
    public void PagesImportAsImagesAtThePdfPageSize()
    {
        string path = HandPdf();
        var f = Form();
        // The menu's method asks for the file in an OpenFileDialog.
        var t = Answer(path);
        try
        {
            int before = f.Doc.Pages.Count;
            typeof(DesignForm).GetMethod("ImportPdfPages", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(f, null);
            Assert.Equal(before + 1, f.Doc.Pages.Count);
            var pg = f.Doc.Pages.Last();
            // The new page takes the PDF's page size in points, not the form's default page size.
            Assert.Equal(new SizeF(595, 842), new SizeF((float)pg.W, (float)pg.H));
            var im = (ImageObj)pg.Items.Single();
            // The page image fills the whole page, from 0,0 to 595 x 842.
            Assert.Equal(new[] { 0.0, 0, 595, 842 }, new[] { im.X, im.Y, im.W, im.H });
            // Pixel 500,500 is in the rendered bitmap's own pixels, not in page points.
            Assert.Equal(Color.Blue.ToArgb(), f.Doc.GetImage(im.ImgId).GetPixel(500, 500).ToArgb());
        }
        finally { t.Dispose(); f.Dispose(); }
    }
}
