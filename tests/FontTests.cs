/*
 * Round-trips system fonts through the font model: TrueType and CFF files are loaded, edited,
 * renamed, and saved as ttf, otf, woff or woff2. The results are loaded again to compare outlines,
 * names and the bytes of untouched glyphs. Two tests build their input by hand, a one-font
 * collection and a minimal WOFF2 with a transformed glyf, to cover the container readers. Another
 * drives the editor window to check the prompt before unsaved edits are dropped. Outlines are
 * compared within a tolerance, since glyphs converted between formats need not land on the same
 * coordinates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// Fonts from Debian packages: fonts-dejavu-core (TrueType) and fonts-urw-base35 (OpenType CFF).
public class FontTests
{
    const string Ttf = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
    const string Otf = "/usr/share/fonts/opentype/urw-base35/NimbusSans-Regular.otf";

    /// <summary>
    /// ext comes without a dot and is also passed to Save as the format name, so the file extension
    /// always matches the format written.
    /// </summary>
    static string Tmp(string ext) { return Path.Combine(Path.GetTempPath(), "font_" + Guid.NewGuid().ToString("N") + "." + ext); }

    /// <summary>
    /// The absolute differences of the four bounding-box edges are summed, so tol bounds their
    /// combined drift, not each edge; contour count and advance must match exactly. For example,
    /// four edges off by 0.5 each total 2.0, which still passes at tol 2.
    /// </summary>
    static void AssertSameOutline(Glyph a, Glyph b, double tol)
    {
        double ax0, ay0, ax1, ay1, bx0, by0, bx1, by1;
        a.Bounds(out ax0, out ay0, out ax1, out ay1); b.Bounds(out bx0, out by0, out bx1, out by1);
        Assert.InRange(Math.Abs(ax0 - bx0) + Math.Abs(ay0 - by0) + Math.Abs(ax1 - bx1) + Math.Abs(ay1 - by1), 0, tol);
        Assert.Equal(a.Contours.Count, b.Contours.Count);
        Assert.Equal(a.Adv, b.Adv);
    }

    // The editor's chain: edit a glyph (move a point, widen it, add a rectangle), rename, save, open again.
    [Theory]
    [InlineData("ttf")]
    [InlineData("otf")]
    [InlineData("woff")]
    [InlineData("woff2")]
    public void EditRenameSaveAndReopen(string fmt)
    {
        // Glyph ids come from the character map; B is left untouched as the control glyph.
        var f = FontFile.Load(Ttf);
        int gid = f.Cmap['A'], b = f.Cmap['B'];
        var g = f.Glyphs[gid];
        double x0 = g.Contours[0][0].X;
        // Moves the first point of A's first contour 50 units right and widens the advance by 100.
        // A square is then added as a third contour, found again after reload by its corner
        // (300,500).
        g.Contours[0][0].X += 50; g.Adv += 100;
        g.Contours.Add(new List<GPt> { new GPt(100, 500, true), new GPt(300, 500, true), new GPt(300, 300, true), new GPt(100, 300, true) });
        // Only glyphs marked Edited are expected to be rewritten; the Raw comparison below relies
        // on untouched glyphs keeping their bytes.
        g.Edited = true;
        f.Rename("Prova Nice", "Bold");
        string p = Tmp(fmt);
        try {
            f.Save(p, fmt);
            var r = FontFile.Load(p);
            Assert.Equal(f.Glyphs.Count, r.Glyphs.Count);
            // From a TrueType source, only otf output is CFF; ttf, woff and woff2 stay TrueType.
            Assert.Equal(fmt == "otf", r.IsCff);
            Assert.Equal("Prova Nice", r.Family); Assert.Equal("Bold", r.Style);
            var rg = r.Glyphs[r.Cmap['A']];
            // Glyph order is kept, so A has the same id after saving.
            Assert.Equal(gid, r.Cmap['A']);
            Assert.Equal(f.Glyphs[gid].Adv, rg.Adv);
            Assert.Equal(3, rg.Contours.Count);
            // The moved point is looked for anywhere in the first contour within half a unit, so
            // the check does not depend on which point the contour starts at after saving.
            Assert.Contains(rg.Contours[0], q => Math.Abs(q.X - (x0 + 50)) < 0.5);
            Assert.Contains(rg.Contours[2], q => q.X == 300 && q.Y == 500);
            // For otf the glyph is stored as a CFF charstring, so only its outline is compared,
            // not its bytes.
            if (fmt != "otf") Assert.Equal(f.Glyphs[b].Raw, r.Glyphs[b].Raw); // unedited glyph keeps its bytes
            else AssertSameOutline(f.Glyphs[b], r.Glyphs[b], 2);
        } finally { File.Delete(p); }
    }

    // TrueType to CFF: composites are flattened, and the font opens again with the same shapes.
    [Fact]
    public void TrueTypeToCffKeepsShapes()
    {
        var f = FontFile.Load(Ttf);
        string p = Tmp("otf");
        try {
            f.Save(p, "otf");
            var r = FontFile.Load(p);
            Assert.True(r.IsCff);
            Assert.Equal("", FontFile.LastError);
            // U+00C0 is asserted to be a composite in the source, so it exercises flattening; g
            // serves as a second comparison.
            int agrave = f.Cmap[0xC0];
            Assert.True(f.Glyphs[agrave].Composite);
            AssertSameOutline(f.Glyphs[agrave], r.Glyphs[agrave], 2);
            AssertSameOutline(f.Glyphs[f.Cmap['g']], r.Glyphs[f.Cmap['g']], 2);
        } finally { File.Delete(p); }
    }

    // CFF to TrueType converts every cubic; a CFF save keeps the unedited charstrings as they were.
    [Fact]
    public void CffToTrueTypeAndBack()
    {
        var f = FontFile.Load(Otf);
        Assert.True(f.IsCff);
        int s = f.Cmap['S'];
        string p = Tmp("ttf"), q = Tmp("woff2");
        try {
            // Saving as ttf turns every cubic into quadratics; the glyph count and the outline of
            // S must survive.
            f.Save(p, "ttf");
            var r = FontFile.Load(p);
            Assert.False(r.IsCff);
            Assert.Equal(f.Glyphs.Count, r.Glyphs.Count);
            AssertSameOutline(f.Glyphs[s], r.Glyphs[s], 2);
            // The same CFF-loaded font saved as woff2 stays CFF, and S, never edited, must keep
            // its charstring byte for byte.
            f.Save(q, "woff2");
            var w = FontFile.Load(q);
            Assert.True(w.IsCff);
            Assert.Equal(f.Glyphs[s].Raw, w.Glyphs[s].Raw);
        } finally { File.Delete(p); File.Delete(q); }
    }

    // Glyph names as the editor's search reads them: '&' is "ampersand" (post v2, CFF standard string), also after saving.
    [Fact]
    public void GlyphNamesAreReadAndKept()
    {
        // The glyph must both carry the name and be the one mapped to '&', so a name attached to
        // the wrong glyph fails.
        Action<FontFile> amp = f => Assert.Contains(f.Glyphs, g => g.Name.Contains("ampersand") && g.Id == f.Cmap['&']);
        foreach (var src in new[] { Ttf, Otf }) {
            var f = FontFile.Load(src); amp(f);
            // A TrueType source is checked after conversion to otf; a CFF source is checked after
            // both otf and ttf, covering names in both directions.
            foreach (var fmt in f.IsCff ? new[] { "otf", "ttf" } : new[] { "otf" }) {
                string p = Tmp(fmt);
                try { f.Save(p, fmt); amp(FontFile.Load(p)); } finally { File.Delete(p); }
            }
        }
    }

    // A collection opens at its first font.
    [Fact]
    public void CollectionOpensFirstFont()
    {
        byte[] b = File.ReadAllBytes(Ttf);
        // Reads the table count of the sfnt header from bytes 4 and 5, high byte first.
        int n = b[4] << 8 | b[5];
        // Table records are 16 bytes each, start at byte 12, and hold their offset at +8. Offsets
        // count from the start of the file, so each is raised by 16 to allow for the collection
        // header placed in front.
        for (int i = 0; i < n; i++) { int o = 12 + 16 * i + 8; uint v = (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]) + 16; b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
        string p = Tmp("ttc");
        try {
            // The collection header is 16 bytes and the font follows it directly, matching the
            // shift applied to the offsets.
            File.WriteAllBytes(p, new byte[] { (byte)'t', (byte)'t', (byte)'c', (byte)'f', 0, 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 16 }.Concat(b).ToArray());
            var f = FontFile.Load(p);
            // The family and glyph count equal those of the plain file, so the loader read the
            // first font through the collection header.
            Assert.Equal("DejaVu Sans", f.Family);
            Assert.Equal(FontFile.Load(Ttf).Glyphs.Count, f.Glyphs.Count);
        } finally { File.Delete(p); }
    }

    // WOFF2's default glyf transform (point triplets, streams) is rebuilt into glyf/loca.
    [Fact]
    public void Woff2TransformedGlyfIsRebuilt()
    {
        // Writes each value as two bytes, high byte first.
        Func<int[], byte[]> w16 = v => v.SelectMany(x => new[] { (byte)(x >> 8), (byte)x }).ToArray();
        var head = new byte[54]; head[18] = 1000 >> 8; head[19] = 1000 & 255;
        var hhea = new byte[36]; hhea[35] = 2;
        var maxp = new byte[] { 0, 0, 0x50, 0, 0, 2 };
        // The second metrics record's first value, 600, is the advance checked for glyph 1 at the
        // end.
        var hmtx = w16(new[] { 500, 0, 600, 100 });
        // 2 glyphs: empty, and one contour of 3 points with the triplets (+100,0) (+200,+700 off) (+200,-700)
        var glyf = w16(new[] { 0, 0, 2, 0 }).Concat(new byte[] { 0, 0, 0, 4, 0, 0, 0, 1, 0, 0, 0, 3, 0, 0, 0, 7, 0, 0, 0, 0, 0, 0, 0, 4, 0, 0, 0, 0 })
            .Concat(w16(new[] { 0, 1 })).Concat(new byte[] { 3 }).Concat(new byte[] { 11, 251, 93 })
            .Concat(new byte[] { 100, 12, 0x82, 188, 199, 187, 0 }).Concat(new byte[4]).ToArray();
        // The tables are joined in this order into one block, which WOFF2 compresses as a single
        // stream.
        var data = head.Concat(hhea).Concat(hmtx).Concat(maxp).Concat(glyf).ToArray();
        byte[] z = BrotliSharpLib.Brotli.CompressBuffer(data, 0, data.Length, 5, 22, null);
        // The directory lists the tables in the same order as the data. The glyf entry takes its
        // length from the array, so it stays in step with the bytes above.
        var dir = new byte[] { 1, 54, 2, 36, 3, 8, 4, 6, 10, 20, (byte)glyf.Length, 11, 6, 0 };
        // The 48-byte header starts as zeros and is filled in below; the directory and then the
        // compressed data follow it.
        var w = new List<byte>(new byte[48]); w.AddRange(dir); w.AddRange(z);
        var h = w.ToArray();
        // Besides the signature, the compressed size goes into bytes 22 and 23, high byte first;
        // the upper bytes stay zero, which holds while the stream is shorter than 65536 bytes.
        h[0] = (byte)'w'; h[1] = (byte)'O'; h[2] = (byte)'F'; h[3] = (byte)'2'; h[13] = 6; h[22] = (byte)(z.Length >> 8); h[23] = (byte)z.Length;
        string p = Tmp("woff2");
        try {
            File.WriteAllBytes(p, h);
            var f = FontFile.Load(p);
            Assert.Equal(2, f.Glyphs.Count);
            Assert.Empty(f.Glyphs[0].Contours);
            var pts = f.Glyphs[1].Contours.Single();
            // The expected points follow the triplet deltas in the comment above: x runs 100, 300,
            // 500 and y runs 0, 700, 0, with the middle point off-curve.
            Assert.Equal(new[] { 100.0, 300, 500 }, pts.Select(q => q.X));
            Assert.Equal(new[] { 0.0, 700, 0 }, pts.Select(q => q.Y));
            Assert.Equal(new[] { true, false, true }, pts.Select(q => q.On));
            Assert.Equal(600, f.Glyphs[1].Adv);
        } finally { File.Delete(p); }
    }

    // A font dropped on the editor over unsaved edits asks first: No keeps the edits, Yes opens it.
    [Fact]
    public void DroppedFontAsksBeforeDiscardingEdits()
    {
        // A real editor window is opened and shown so that its drop handler runs; Dirty is set
        // directly, as an edit would set it.
        using (var f = new FontEditorForm(Ttf))
        {
            f.Show(); Application.DoEvents();
            var font = Ui.Field<FontFile>(f, "font"); font.Dirty = true;
            // The drop carries the CFF file, so after Yes the loaded font's IsCff shows that the
            // new file replaced the old one.
            var drop = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { Otf }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy);
            // Exactly one prompt must appear, and after No the very same font object stays loaded.
            Assert.Single(MenuTests.Modal(() => Ui.Call(f, "OnDragDrop", drop), MenuTests.Press("No")));
            Assert.Same(font, Ui.Field<FontFile>(f, "font"));
            MenuTests.Modal(() => Ui.Call(f, "OnDragDrop", drop), MenuTests.Press("Yes"));
            Assert.True(Ui.Field<FontFile>(f, "font").IsCff);
        }
    }

    [Fact]
    public void NotAFontThrowsWithMessage()
    {
        string p = Tmp("ttf");
        try {
            File.WriteAllText(p, "questo non e' un font, solo testo");
            // Any exception type is accepted; only the word font in its message is checked.
            var ex = Assert.ThrowsAny<Exception>(() => FontFile.Load(p));
            Assert.Contains("font", ex.Message);
        } finally { File.Delete(p); }
    }
}
