/*
 * Holds a storyboard document: its pages, a list of master pages, embedded image bytes, a colour
 * palette and playback settings, and converts all of it to and from a JSON-style dictionary tree
 * through Js. Save writes that tree with images as Base64 text. Load builds a fresh Doc and fills
 * it through LoadState. Decoded bitmaps are cached per image key and cleared only when images are
 * reloaded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Text;
using System.Media;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal class Doc { // document = pages (storyboard) + reusable masters
    public List<Page> Pages = new List<Page>();
    /// <summary>
    /// Masters starts with one page, so index 0 always exists for the Master property and for the
    /// clamped lookups below.
    /// </summary>
    public List<Page> Masters = new List<Page> { new Page() };
    public int EditIdx = 0;                       // which master is being edited
    public Page Master { get { return Masters[0]; } set { Masters[0] = value; } }
    public Page EditMaster { get { return Masters[Math.Max(0, Math.Min(EditIdx, Masters.Count - 1))]; } }
    /// <summary>
    /// Out-of-range indexes are clamped rather than rejected: with two masters, MasterIdx 5 yields
    /// Masters[1] and -3 yields Masters[0]; null means the page uses no master.
    /// </summary>
    public Page MasterOf(Page p) { return p.UseMaster ? Masters[Math.Max(0, Math.Min(p.MasterIdx, Masters.Count - 1))] : null; }
    public Dictionary<string, byte[]> Images = new Dictionary<string, byte[]>();
    public int NextId = 1;
    public List<Color> Swatches = new List<Color>();
    public string Title = "Senza titolo";
    public bool Facing = false; public bool Anim = false;
    public int EndHold = 500, Fps = 30;
    Dictionary<string, Bitmap> bmpCache = new Dictionary<string, Bitmap>();
    public Doc() {
        Pages.Add(new Page());
        Swatches.AddRange(new Color[] { Color.Black, Color.White, Color.FromArgb(230, 57, 70), Color.FromArgb(244, 162, 97),
            Color.FromArgb(233, 196, 106), Color.FromArgb(42, 157, 143), Color.FromArgb(38, 70, 83),
            Color.FromArgb(58, 134, 255), Color.FromArgb(131, 56, 236), Color.FromArgb(128, 128, 128) });
    }
    public int NewId() { return NextId++; }
    /// <summary>
    /// Keeps existing non-zero ids and recurses into groups so every nested object also receives
    /// one.
    /// </summary>
    public void AssignIds(Obj o) {
        if (o.Id == 0) o.Id = NewId();
        var g = o as GroupObj; if (g != null) foreach (var k in g.Kids) AssignIds(k);
    }
    public string AddImage(byte[] png) {
        // The key mixes the current image count with the data length and one sampled byte: 100
        // bytes with byte 50 equal to 7, and no images yet, gives "img1_3107".
        string key = "img" + (Images.Count + 1) + "_" + Math.Abs(png.Length * 31 + png[Math.Min(png.Length - 1, 50)]);
        if (!Images.ContainsKey(key)) Images[key] = png;
        return key;
    }
    public Bitmap GetImage(string id) {
        Bitmap b;
        if (bmpCache.TryGetValue(id, out b)) return b;
        byte[] data; if (!Images.TryGetValue(id, out data)) return null;
        // The image is copied into a new 32-bit ARGB bitmap with SourceCopy, so alpha is copied
        // rather than blended and the result no longer depends on the disposed stream.
        using (var ms = new MemoryStream(data)) using (var im = Image.FromStream(ms)) {
            b = new Bitmap(im.Width, im.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(b)) { g.CompositingMode = CompositingMode.SourceCopy; g.DrawImage(im, 0, 0, im.Width, im.Height); }
        }
        // The cached instance is returned on every later call, so disposing it would break other
        // users.
        bmpCache[id] = b; return b;
    }
    // json state (no images)
    public string StateJson() { return Js.Write(StateObj(false)); }
    public Dictionary<string, object> StateObj(bool withImages) {
        var pages = new List<object>(); foreach (var p in Pages) pages.Add(p.ToObj());
        // Masters[0] goes under "master" and the remaining masters under "masters"; LoadState
        // rebuilds the list in that order.
        var d = new Dictionary<string, object> { { "version", 1 }, { "title", Title }, { "next", NextId },
            { "facing", Facing }, { "anim", Anim }, { "hold", EndHold }, { "fps", Fps },
            { "pages", pages }, { "master", Master.ToObj() },
            { "masters", new List<object>(Masters.Skip(1).Select(m=>m.ToObj())) },
            { "sw", new List<object>(Swatches.Select(c=>Js.Col(c))) } };
        if (withImages) d["images"] = Images.ToDictionary(kv => kv.Key, kv => (object)Convert.ToBase64String(kv.Value));
        return d;
    }
    public void LoadState(Dictionary<string, object> d, bool withImages) {
        Title = Js.Str(Js.Get(d, "title"), "Senza titolo");
        NextId = Js.Int(Js.Get(d, "next"), 1);
        Facing = Js.Bool(Js.Get(d, "facing"), false); Anim = Js.Bool(Js.Get(d, "anim"), false);
        EndHold = Js.Int(Js.Get(d, "hold"), 500); Fps = Js.Int(Js.Get(d, "fps"), 30);
        // An empty page list is padded with one blank page, so Pages is never left empty.
        Pages = new List<Page>(); foreach (var p in Js.Arr(Js.Get(d, "pages"))) Pages.Add(Page.FromObj(p));
        if (Pages.Count == 0) Pages.Add(new Page());
        Masters = new List<Page>();
        Masters.Add(Js.Get(d, "master") != null ? Page.FromObj(Js.Get(d, "master")) : new Page());
        var mlist = Js.Arr(Js.Get(d, "masters"));
        if (mlist != null) foreach (var mm in mlist) Masters.Add(Page.FromObj(mm));
        EditIdx = Math.Max(0, Math.Min(EditIdx, Masters.Count - 1));
        var sw = Js.Arr(Js.Get(d, "sw"));
        // Without an "sw" entry the existing swatches are kept.
        if (sw != null) Swatches = new List<Color>(sw.Select(c => Js.ColOf(c, Color.Black)));
        if (withImages) {
            // Images and the bitmap cache are replaced only together, so cached bitmaps never
            // outlive their source bytes.
            Images = new Dictionary<string, byte[]>(); bmpCache.Clear();
            var im = Js.Obj(Js.Get(d, "images"));
            if (im != null) foreach (var kv in im) Images[kv.Key] = Convert.FromBase64String(Convert.ToString(kv.Value));
        }
    }
    /// <summary>
    /// UTF-8 is written without a byte order mark.
    /// </summary>
    public void Save(string path) { File.WriteAllText(path, Js.Write(StateObj(true)), new System.Text.UTF8Encoding(false)); }
    public static Doc Load(string path) {
        var d = new Doc(); var raw = File.ReadAllText(path);
        d.LoadState(Js.Obj(Js.Parse(raw)), true);
        return d;
    }
    /// <summary>
    /// Walks groups depth-first and yields only leaf objects; the group objects themselves are
    /// never returned.
    /// </summary>
    public static IEnumerable<Obj> Flatten(IEnumerable<Obj> list) {
        foreach (var o in list) {
            var g = o as GroupObj;
            if (g != null) { foreach (var k in Flatten(g.Kids)) yield return k; }
            else yield return o;
        }
    }
}
