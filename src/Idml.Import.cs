/*
 * Reads an IDML package into a Doc. Load opens the zip and Run walks designmap.xml: it first
 * gathers layers, swatches, gradients, styles, stories and master spreads into lookup tables, then
 * builds the pages and items of each spread. Build and BuildShape turn each page item into a
 * shape, image, text frame or group and put it on the page that holds its center. BuildText and
 * BuildTable read story content through style chains. Threaded frames collect in chains during the
 * spread pass, and FlowChains links them only after every page exists. Counters and missing-asset
 * sets fill up along the way and feed the note that Summary returns.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Linq;

partial class Idml
{
    /// <summary>
    /// zip is open only inside Load's using block, so ReadEntry and ReadXml work only while Run
    /// executes. loader reads linked image files by path, and baseDir is the folder of the IDML,
    /// which FindImage searches.
    /// </summary>
    ZipArchive zip; string baseDir; Func<string, byte[]> loader;
    /// <summary>
    /// installed holds the system font family names that CheckFont uses. The int fields are
    /// counters that Summary reports.
    /// </summary>
    HashSet<string> installed; int pasteboardSkipped, threaded, imagesOk, unsupported, masterItems, mixedRuns, shadows, fxSkipped, tables, mergedCells;
    int innerFx, glows, featherFx;
    bool inMaster, baseMasterUsed;   // import in corso di una master; master 0 del documento gia' occupata
    /// <summary>
    /// Compares only R, G and B, so two colors that differ only in alpha count as the same fill.
    /// </summary>
    static bool SameFill(Color a, Color b) { return a.R == b.R && a.G == b.G && a.B == b.B; }

    Doc doc = new Doc();
    /// <summary>
    /// Maps a swatch id to its resolved color. A null value records a swatch that exists but gave
    /// no color, and ResolveColor then treats it as no paint.
    /// </summary>
    Dictionary<string, Nullable<Color>> colors = new Dictionary<string, Nullable<Color>>();
    Dictionary<string, XElement> gradients = new Dictionary<string, XElement>();
    Dictionary<string, XElement> styles = new Dictionary<string, XElement>();
    Dictionary<string, XElement> stories = new Dictionary<string, XElement>();
    HashSet<string> hiddenLayers = new HashSet<string>();
    HashSet<string> lockedLayers = new HashSet<string>();
    HashSet<string> usedStories = new HashSet<string>();
    HashSet<string> missingFonts = new HashSet<string>();
    HashSet<string> missingImages = new HashSet<string>();
    Dictionary<string, XElement> masters = new Dictionary<string, XElement>();
    /// <summary>
    /// masterCache keeps each master's built items in page-local coordinates. masterIndex maps a
    /// key made of master, page slot and override set to the index of the master page built for it
    /// in doc.Masters, or to -1 when that combination left no items.
    /// </summary>
    Dictionary<string, List<MItem>> masterCache = new Dictionary<string, List<MItem>>();
    Dictionary<string, int> masterIndex = new Dictionary<string, int>();
    /// <summary>
    /// chains groups the text frames of each story id. chainHead holds the frame that received that
    /// story's text.
    /// </summary>
    Dictionary<string, List<TextObj>> chains = new Dictionary<string, List<TextObj>>();
    Dictionary<string, TextObj> chainHead = new Dictionary<string, TextObj>();
    Dictionary<TextObj, string[]> frameLinks = new Dictionary<TextObj, string[]>();   // Self e PreviousTextFrame di ogni riquadro di testo

    /// <summary>
    /// Parses with the invariant culture, so "1.5" always reads as one and a half. Null, empty or
    /// malformed input gives 0 instead of an error.
    /// </summary>
    public static double Num(string s) { double v; return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0; }
    /// <summary>
    /// Matches by local name only and ignores XML namespaces. Null in gives null out, so lookups
    /// such as Child(Child(e, "Properties"), x) can be nested without checks.
    /// </summary>
    static XElement Child(XElement e, string name) { return e == null ? null : e.Elements().FirstOrDefault(x => x.Name.LocalName == name); }
    /// <summary>
    /// Returns null both for a null element and for a missing attribute, which lets callers tell an
    /// absent value from an empty one.
    /// </summary>
    static string A(XElement e, string name) { if (e == null) return null; XAttribute at = e.Attribute(name); return at == null ? null : at.Value; }
    byte[] ReadEntry(string name)
    {
        // Entry names are matched ignoring case, and the first match wins. A missing entry gives
        // null rather than an error.
        var en = zip.Entries.FirstOrDefault(x => string.Equals(x.FullName, name, StringComparison.OrdinalIgnoreCase));
        if (en == null) return null;
        using (var s = en.Open()) using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
    }
    XDocument ReadXml(string name)
    {
        var b = ReadEntry(name); if (b == null) return null;
        // DTDs are skipped and no external resolver is set, so parsing loads nothing from outside
        // the package.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
        // Any parse failure returns null, just like a missing entry, so callers only need to check
        // for null.
        try { using (var m = new MemoryStream(b)) using (var r = XmlReader.Create(m, settings)) return XDocument.Load(r); } catch { return null; }
    }

    // --- ingresso pubblico --------------------------------------------------
    public static Doc Load(string path, Func<string, byte[]> loader, out string note)
    {
        // A fresh instance per call keeps all lookup tables and counters local to one import.
        var I = new Idml();
        I.loader = loader;
        I.baseDir = Path.GetDirectoryName(Path.GetFullPath(path));
        // FileShare.ReadWrite lets the file be read while another program still has it open for
        // writing.
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var z = new ZipArchive(fs, ZipArchiveMode.Read)) { I.zip = z; I.Run(path); note = I.Summary(); }
        return I.doc;
    }

    void Run(string path)
    {
        // If font enumeration fails, the set stays empty, and CheckFont then reports no missing
        // fonts at all.
        try { installed = new HashSet<string>(FontFamily.Families.Select(f => f.Name), StringComparer.OrdinalIgnoreCase); }
        catch { installed = new HashSet<string>(); }
        var dm = ReadXml("designmap.xml");
        // Only a missing or unparseable designmap.xml aborts the import. Other unreadable parts
        // are skipped.
        if (dm == null) throw new InvalidOperationException("Non e' un file IDML valido (manca designmap.xml).");
        var root = dm.Root;
        // Layer: oggetti nei livelli invisibili non vengono copiati
        foreach (var l in root.Elements().Where(x => x.Name.LocalName == "Layer"))
        {
            var id = A(l, "Self"); if (id == null) continue;
            if (string.Equals(A(l, "Visible"), "false", StringComparison.OrdinalIgnoreCase)) hiddenLayers.Add(id);
            if (string.Equals(A(l, "Locked"), "true", StringComparison.OrdinalIgnoreCase)) lockedLayers.Add(id);   // oggetti in livelli bloccati: importati bloccati
        }
        // 1) colori, gradienti, stili (Graphic.xml e Resources/Styles.xml)
        foreach (var src in root.Elements().Where(x => x.Name.LocalName == "Graphic" || x.Name.LocalName == "Styles").Select(x => A(x, "src")).Where(s => s != null))
        {
            // Graphic and Styles parts are read before any spread, so colors, gradients and styles
            // are known when items are built.
            var xd = ReadXml(src);
            if (xd == null) continue;
            foreach (var e in xd.Root.Descendants())
            {
                // Elements without Self are ignored. A later gradient or style with the same id
                // replaces the earlier one, while a color keeps its first parse.
                string name = e.Name.LocalName, id = A(e, "Self");
                if (id == null) continue;
                // ogni colore (Color/Tint/Mix) si risolve una volta sola
                if (name == "Color" || name == "Tint" || name == "MixedInkGroup") { if (!colors.ContainsKey(id)) colors[id] = ParseColor(e); }
                else if (name == "Gradient") gradients[id] = e;
                else if (name == "ParagraphStyle" || name == "CharacterStyle" || name == "CellStyle" || name == "TableStyle") styles[id] = e;
            }
        }
        // 2) storie
        foreach (var src in root.Elements().Where(x => x.Name.LocalName == "Story").Select(x => A(x, "src")).Where(s => s != null))
        {
            // Stories are indexed by Self before any frame is built, because BuildText looks them
            // up by the frame's ParentStory.
            var xd = ReadXml(src); if (xd == null) continue;
            foreach (var st in xd.Root.Elements().Where(e => e.Name.LocalName == "Story")) { var id = A(st, "Self"); if (id != null) stories[id] = st; }
        }
        // Pages are cleared first because DoSpread appends every page it reads.
        doc.Pages.Clear();
        doc.Title = Path.GetFileNameWithoutExtension(path);
        // 3) pagine master
        foreach (var src in root.Elements().Where(x => x.Name.LocalName == "MasterSpread").Select(x => A(x, "src")).Where(s => s != null))
        {
            // Masters are only indexed here. GetMaster builds their items lazily the first time a
            // page applies them.
            var xd = ReadXml(src); if (xd == null) continue;
            foreach (var ms in xd.Root.Elements().Where(e => e.Name.LocalName == "MasterSpread")) { var id = A(ms, "Self"); if (id != null) masters[id] = ms; }
        }
        // 4) pagine
        foreach (var src in root.Elements().Where(x => x.Name.LocalName == "Spread").Select(x => A(x, "src")).Where(s => s != null))
        {
            var xd = ReadXml(src); if (xd == null) continue;
            // Spreads are built in designmap order, and that order fixes the order of doc.Pages.
            foreach (var sp in xd.Root.Elements().Where(e => e.Name.LocalName == "Spread")) DoSpread(sp);
        }
        if (doc.Pages.Count == 0) throw new InvalidOperationException("Il file IDML non contiene pagine.");
        // FlowChains must run last, after every spread has placed its frames, because it links
        // frames by their Id.
        FlowChains();   // i testi su riquadri concatenati sono un'unica storia: li distribuisco sui riquadri della catena
    }

    string Summary()
    {
        // Builds an Italian note such as "2 pagine, 14 oggetti; 3 immagini collegate trovate". A
        // part is added only when its counter is above zero, and parts are joined with "; ".
        var parts = new List<string>();
        parts.Add(doc.Pages.Count + (doc.Pages.Count == 1 ? " pagina, " : " pagine, ") + doc.Pages.Sum(p => p.Items.Count) + " oggetti");
        if (imagesOk > 0) parts.Add(imagesOk + " immagini collegate trovate");
        if (missingImages.Count > 0) parts.Add(missingImages.Count + " immagini non trovate (messe come riquadri grigi: metti i file accanto all'IDML o nella cartella Links e riapri)");
        // Lists only the first six missing font names; "..." shows that there are more.
        if (missingFonts.Count > 0) parts.Add("font non installati: " + string.Join(", ", missingFonts.Take(6).ToArray()) + (missingFonts.Count > 6 ? "..." : ""));
        if (masterItems > 0) parts.Add(doc.Masters.Count + (doc.Masters.Count == 1 ? " pagina master importata (" : " pagine master importate (") + masterItems + " oggetti)");
        if (mixedRuns > 0) parts.Add(mixedRuns + " tratti di testo con stile diverso");
        if (threaded > 0) parts.Add(threaded + " testi su piu' riquadri collegati, distribuiti sui riquadri");
        if (tables > 0) parts.Add(tables + (tables == 1 ? " tabella importata" : " tabelle importate") + (mergedCells > 0 ? " (" + mergedCells + " celle unite)" : ""));
        if (shadows > 0) parts.Add(shadows + " ombre esterne");
        if (innerFx + glows + featherFx > 0) parts.Add((innerFx + glows + featherFx) + " altri effetti importati (ombra interna, bagliori, sfumatura dei bordi)");
        if (fxSkipped > 0) parts.Add(fxSkipped + " effetti non importati (rilievo, satin, sfumature direzionali e a gradiente)");
        if (pasteboardSkipped > 0) parts.Add(pasteboardSkipped + " oggetti fuori pagina saltati");
        if (unsupported > 0) parts.Add(unsupported + " elementi non supportati saltati");
        return string.Join("; ", parts.ToArray());
    }

    // --- colori -------------------------------------------------------------
    Nullable<Color> ParseColor(XElement e)
    {
        string name = e.Name.LocalName;
        // A Tint carries no values of its own. Its base swatch is resolved at full strength and
        // then lightened by TintValue, which defaults to 100 (no change).
        if (name == "Tint")
        {
            string baseRef = A(e, "BaseColor");
            double tint = A(e, "TintValue") == null ? 100 : Num(A(e, "TintValue"));
            Nullable<Color> baseC = baseRef == null ? null : ResolveColor(baseRef, 100);
            if (!baseC.HasValue) return null;
            return TintOf(baseC.Value, tint);
        }
        // Space defaults to RGB. ColorValue is a list of numbers separated by spaces, and fewer
        // than three values give no color.
        string space = A(e, "Space") ?? "RGB";
        double[] v = (A(e, "ColorValue") ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(Num).ToArray();
        if (v.Length < 3) return null;
        // CMYK percentages are converted by formula, with no color profile. For example, C 0, M
        // 100, Y 100, K 0 gives 255, 0, 0.
        if (space == "CMYK" && v.Length >= 4)
        {
            double c = v[0] / 100.0, m = v[1] / 100.0, y = v[2] / 100.0, k = v[3] / 100.0;
            return Color.FromArgb(C255(255 * (1 - c) * (1 - k)), C255(255 * (1 - m) * (1 - k)), C255(255 * (1 - y) * (1 - k)));
        }
        if (space == "LAB")
        {
            // valori di riferimento CIE LAB a illuminante D50
            double fy = (v[0] + 16) / 116.0, fx = fy + v[1] / 500.0, fz = fy - v[2] / 200.0;
            // L sets fy, and a and b offset it to fx and fz. finv undoes the CIE cube-root
            // companding and uses the linear segment below the 0.008856 threshold.
            Func<double, double> finv = t => t * t * t > 0.008856 ? t * t * t : (t - 16.0 / 116) / 7.787;
            double X = 0.9642 * finv(fx), Y = 1.0000 * finv(fy), Z = 0.8249 * finv(fz);
            // XYZ relative to the D50 white is mapped to linear RGB by this matrix. gam then
            // applies the sRGB transfer curve and clamps each channel to 0..255.
            double r = 3.1339 * X - 1.6169 * Y - 0.4906 * Z;
            double g = -0.9788 * X + 1.9161 * Y + 0.0335 * Z;
            double bl = 0.0719 * X - 0.2290 * Y + 1.4052 * Z;
            Func<double, int> gam = u => C255(255 * (u <= 0.0031308 ? 12.92 * u : 1.055 * Math.Pow(Math.Max(0, u), 1.0 / 2.4) - 0.055));
            return Color.FromArgb(gam(r), gam(g), gam(bl));
        }
        // RGB values are read as 0..255 and clamped, so 300 becomes 255 and -4 becomes 0.
        return Color.FromArgb(C255(v[0]), C255(v[1]), C255(v[2]));
    }

    /// <summary>
    /// Rounds, then clamps to 0..255. Math.Round rounds halves to even, so 127.5 becomes 128 and
    /// 126.5 becomes 126.
    /// </summary>
    static int C255(double v) { return (int)Math.Max(0, Math.Min(255, Math.Round(v))); }

    // Applica il retino (tint) di un colore
    static Color TintOf(Color c, double tint)
    {
        // A tint of 100 or more, or a negative tint, leaves the color unchanged.
        if (tint < 0 || tint >= 100) return c;
        // Mixes toward white. Blue (0, 0, 255) at tint 50 gives 255 - 255 * 0.5 = 127.5 for red
        // and green, which rounds to 128, so the result is (128, 128, 255).
        double f = tint / 100.0;
        return Color.FromArgb(C255(255 - (255 - c.R) * f), C255(255 - (255 - c.G) * f), C255(255 - (255 - c.B) * f));
    }

    Nullable<Color> ResolveColor(string id, double tint)
    {
        // "n" and ids ending in /None mean no paint and give null, not black.
        if (string.IsNullOrEmpty(id) || id.EndsWith("/None") || id == "n") return null;
        Nullable<Color> c;
        // A swatch found in the table is tinted. A swatch stored as null stays null.
        if (colors.TryGetValue(id, out c)) return c.HasValue ? TintOf(c.Value, tint) : (Nullable<Color>)null;
        // Paper, Black and Registration are matched by suffix only when they are not in the table,
        // and these fallbacks ignore the tint.
        if (id.EndsWith("/Paper")) return Color.White;
        if (id.EndsWith("/Black") || id.EndsWith("/Registration")) return Color.Black;
        return Color.Black;   // sconosciuto: nero
    }

    /// <summary>
    /// Turns the color attribute named by colorAttr into a paint: none, a gradient or a solid
    /// color.
    /// </summary>
    PaintDef PaintOf(XElement e, string colorAttr, string tintAttr, string angleAttr)
    {
        string cid = A(e, colorAttr);
        // No color attribute means no paint at all.
        if (cid == null) return PaintDef.None();
        XElement grad;
        // A color id that names a gradient becomes a gradient paint. The tint attribute is not
        // used for gradients.
        if (gradients.TryGetValue(cid, out grad))
        {
            var stops = new List<GradStop>();
            foreach (var gs in grad.Elements().Where(x => x.Name.LocalName == "GradientStop"))
            {
                Nullable<Color> c = ResolveColor(A(gs, "StopColor"), 100);
                // Location is a percentage; it is turned into 0..1 and clamped, so 150 becomes 1.
                // Stops whose color does not resolve become white.
                double pos = Num(A(gs, "Location")) / 100.0;
                stops.Add(new GradStop(Math.Max(0, Math.Min(1, pos)), c.HasValue ? c.Value : Color.White));
            }
            // Fewer than two stops make no gradient. One stop gives its color as a solid fill, and
            // no stops give gray.
            if (stops.Count < 2) return PaintDef.Solid(stops.Count == 1 ? stops[0].C : Color.Gray);
            // Stops are sorted by position because the file may list them in any order. Type
            // Radial picks radial and any other value picks linear. The angle comes from angleAttr
            // on the item, not on the gradient.
            stops = stops.OrderBy(s => s.Pos).ToList();
            return new PaintDef { Kind = string.Equals(A(grad, "Type"), "Radial", StringComparison.OrdinalIgnoreCase) ? PaintKind.Radial : PaintKind.Linear, Stops = stops, Angle = Num(A(e, angleAttr)) };
        }
        // Tint defaults to 100 when the attribute is absent.
        double tv = A(e, tintAttr) == null ? 100 : Num(A(e, tintAttr));
        Nullable<Color> solid = ResolveColor(cid, tv);
        return solid.HasValue ? PaintDef.Solid(solid.Value) : PaintDef.None();
    }

    // --- pagine/spread/master ---------------------------------------------
    class PageInfo { public Page Pg; public RectangleF R; }   // rettangolo in coordinate di pagina

    List<PageInfo> ReadPages(XElement sp, bool toDoc, List<string> applied, List<HashSet<string>> overrides)
    {
        var infos = new List<PageInfo>();
        foreach (var pe in sp.Elements().Where(x => x.Name.LocalName == "Page"))
        {
            // GeometricBounds lists top, left, bottom, right, so (b[1], b[0]) is the top-left
            // corner. The default "0 0 842 595", used when the attribute is missing, gives a page
            // 595 wide and 842 high.
            double[] b = (A(pe, "GeometricBounds") ?? "0 0 842 595").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(Num).ToArray();
            if (b.Length < 4) continue;
            Mx m = Mx.Parse(A(pe, "ItemTransform"));   // normalmente uno spostamento per tavole da stampa
            PointF p0 = m.Apply(b[1], b[0]), p1 = m.Apply(b[3], b[2]);
            // Min and Abs normalise the rectangle, so a transform that swaps the corners still
            // gives a positive width and height.
            var r = new RectangleF(Math.Min(p0.X, p1.X), Math.Min(p0.Y, p1.Y), Math.Abs(p1.X - p0.X), Math.Abs(p1.Y - p0.Y));
            // The page size comes from the transformed rectangle, but the margins are stored
            // untransformed.
            var pg = new Page { W = r.Width, H = r.Height, UseMaster = false, Name = A(pe, "Name") ?? "" };
            XElement mp = Child(pe, "MarginPreference");
            if (mp != null)
            {
                pg.MTop = Num(A(mp, "Top")); pg.MBottom = Num(A(mp, "Bottom"));
                pg.MLeft = Num(A(mp, "Left")); pg.MRight = Num(A(mp, "Right"));
                // The column count is kept only when it is at least 1. A value of 0 or a missing
                // value leaves the page default.
                int cols = (int)Num(A(mp, "ColumnCount"));
                if (cols >= 1) pg.Cols = cols;
                if (A(mp, "ColumnGutter") != null) pg.Gutter = Num(A(mp, "ColumnGutter"));
            }
            infos.Add(new PageInfo { Pg = pg, R = r });
            if (toDoc) doc.Pages.Add(pg);
            // applied and overrides get one entry per kept page, in the same order as the returned
            // list. DoSpread relies on this matching order.
            if (applied != null) applied.Add(A(pe, "AppliedMaster"));
            // OverrideList is a space-separated list of Self ids of master items that the page
            // overrides. Empty tokens are dropped.
            if (overrides != null) overrides.Add(new HashSet<string>((A(pe, "OverrideList") ?? "").Split(' ').Where(x => x.Length > 0)));
        }
        return infos;
    }

    class MItem { public Obj O; public string Self; public int PageIdx; }   // PageIdx = indice della pagina nel foglio master

    /// <summary>
    /// A is the anchor, and L and R are the left and right direction handles, as ReadPaths fills
    /// them.
    /// </summary>
    class Pt { public PointF A, L, R; }
    /// <summary>
    /// Open is true only when PathOpen is "true". Any other value gives a closed subpath.
    /// </summary>
    class Sub { public bool Open; public List<Pt> P = new List<Pt>(); }

    // importa e mette in cache gli oggetti di una master, gia' spostati nel loro sistema di pagina
    List<MItem> GetMaster(string id, out int pageCount)
    {
        // pageCount is set before the lookup, so a missing master still reports one page. Callers
        // must also check for a null result.
        pageCount = 1;
        XElement ms;
        if (!masters.TryGetValue(id, out ms)) return null;
        // The page rectangles are recomputed on every call, even when the items are cached, so
        // that the caller always gets pageCount.
        var mp = ReadPages(ms, false, null, null);   // le pagine del foglio master restano separate
        pageCount = Math.Max(1, mp.Count);
        List<MItem> cached;
        if (masterCache.TryGetValue(id, out cached)) return cached;
        cached = new List<MItem>();
        masterCache[id] = cached;   // messa subito in cache: una master che si chiamasse da se' non ricorre
        // A master spread without pages caches an empty list.
        if (mp.Count == 0) return cached;
        // inMaster is saved and restored so nested builds know they are inside a master. BuildText
        // then skips chains and the check that a story is used only once.
        bool prevMaster = inMaster;
        inMaster = true;
        var mx = new Mx();
        try
        {
            foreach (var child in ms.Elements())
            {
                string nm = child.Name.LocalName;
                if (nm == "Page" || nm == "FlattenerPreference" || nm == "Properties") continue;
                Obj o = null;
                // An item that throws is dropped instead of stopping the whole master.
                try { o = Build(child, mx); } catch { o = null; }
                if (o == null) continue;
                RectangleF b = o.PageBounds();
                PointF c = new PointF(b.X + b.Width / 2, b.Y + b.Height / 2);
                // An item goes to the master page that holds its center, or else to the first page
                // it touches. It is then moved so that page's corner becomes the origin.
                int idx = mp.FindIndex(pi => pi.R.Contains(c));
                if (idx < 0) idx = mp.FindIndex(pi => pi.R.IntersectsWith(b));
                if (idx < 0) continue;   // tutto fuori pagina
                o.Move(-mp[idx].R.X, -mp[idx].R.Y);
                cached.Add(new MItem { O = o, Self = A(child, "Self"), PageIdx = idx });
            }
        }
        finally { inMaster = prevMaster; }
        return cached;
    }

    void DoSpread(XElement sp)
    {
        var applied = new List<string>();
        var overrides = new List<HashSet<string>>();
        var infos = ReadPages(sp, true, applied, overrides);
        if (infos.Count == 0) return;
        // una doppia master crea una pagina master per pagina base (con il suo piazzamento), cosi' non si disegnano i
        // numeri di pagina dell'altra metà nelle posizioni sbagliate
        for (int i = 0; i < infos.Count; i++)
        {
            // applied[i] and overrides[i] belong to infos[i], because ReadPages fills all three
            // together.
            string mid = applied[i];
            if (string.IsNullOrEmpty(mid) || mid == "n") continue;
            int pc;
            var items = GetMaster(mid, out pc);   // pageCount = numero di pagine del foglio master (singola o doppia)
            if (items == null) continue;
            // Picks the master page slot for this document page. A one-page master always uses
            // slot 0. With a two-page master, page 0 uses slot 0 and pages 1 and later use slot 1.
            int mi = Math.Min(i, pc - 1);
            // Only overrides that match items in the chosen slot count, so ids belonging to the
            // other slot do not change the key.
            var skip = new HashSet<string>(items.Where(x => x.PageIdx == mi && x.Self != null && overrides[i].Contains(x.Self)).Select(x => x.Self));
            // The key joins the master id, the slot and the sorted skipped ids, for example
            // "M1|0|" with no overrides. Every page that shares the same combination reuses one
            // master page.
            string key = mid + "|" + mi + "|" + string.Join(",", skip.OrderBy(x => x).ToArray());
            int existing;
            if (!masterIndex.TryGetValue(key, out existing))
            {
                // Once index 0 has been used, the name numbering counts that master too.
                var pm = new Page { W = infos[i].Pg.W, H = infos[i].Pg.H, Bg = Color.Transparent, UseMaster = false, Name = "Master " + (doc.Masters.Count + (baseMasterUsed ? 1 : 0)) };
                foreach (var it in items.Where(x => x.PageIdx == mi && (x.Self == null || !skip.Contains(x.Self))))
                {
                    // Items are cloned and given new ids, so the cached master items are never
                    // shared with the document.
                    Obj o = it.O.Clone();
                    Ops.ReId(doc, o);
                    pm.Items.Add(o); masterItems++;
                }
                // If all of a master page's items were overridden, the combination is cached as
                // -1, and pages using it get no master.
                if (pm.Items.Count == 0) existing = -1;
                else if (!baseMasterUsed) { doc.Masters[0] = pm; baseMasterUsed = true; existing = 0; }   // la master base fissa
                else { doc.Masters.Add(pm); existing = doc.Masters.Count - 1; }
                // The index is stored even when it is -1, so an empty combination is not rebuilt.
                masterIndex[key] = existing;
            }
            // MasterIdx is set only when a master page was built. Otherwise UseMaster stays false,
            // as ReadPages left it.
            if (existing >= 0) { infos[i].Pg.MasterIdx = existing; infos[i].Pg.UseMaster = true; }
        }
        // Each top-level item is built with the same fresh parent Mx. Nested items receive their
        // group's m through Build's recursion.
        var mx = new Mx();
        foreach (var child in sp.Elements())
        {
            if (child.Name.LocalName == "Page" || child.Name.LocalName == "FlattenerPreference" || child.Name.LocalName == "Properties") continue;
            Obj o;
            // An error in one item skips only that item.
            try { o = Build(child, mx); } catch { o = null; }
            if (o == null) continue;
            RectangleF b = o.PageBounds();
            PointF c = new PointF(b.X + b.Width / 2, b.Y + b.Height / 2);
            PageInfo pi = infos.FirstOrDefault(x => x.R.Contains(c));   // appartiene alla pagina che contiene il suo centro
            if (pi == null) pi = infos.FirstOrDefault(x => x.R.IntersectsWith(b));
            if (pi == null) { pasteboardSkipped++; continue; }          // sul piano di lavoro, non importato
            o.Move(-pi.R.X, -pi.R.Y);   // la pagina parte dall'origine
            // Only items that land on a page reach doc.AssignIds. FlowChains treats a frame with
            // Id 0 as never placed.
            doc.AssignIds(o);
            pi.Pg.Items.Add(o);
        }
    }

    // --- oggetti -------------------------------------------------------------
    Obj Build(XElement e, Mx parent)
    {
        string name = e.Name.LocalName;
        // Only these six item types are built. The listed other types are counted as unsupported,
        // and any other element is dropped silently.
        if (name != "Rectangle" && name != "Oval" && name != "Polygon" && name != "GraphicLine" && name != "TextFrame" && name != "Group")
        {
            if (name == "Button" || name == "MultiStateObject" || name == "EPS" || name == "PDF" || name == "Image" || name == "ImportedPage" || name == "SplineItem") unsupported++;
            return null;
        }
        if (string.Equals(A(e, "Visible"), "false", StringComparison.OrdinalIgnoreCase)) return null;   // oggetto nascosto
        string layer = A(e, "ItemLayer");
        if (layer != null && hiddenLayers.Contains(layer)) return null;   // livello invisibile
        // m carries the parent into the recursion below, so children of nested groups are
        // positioned through every enclosing group.
        Mx m = Mx.Parse(A(e, "ItemTransform")).Then(parent);
        Obj result;
        if (name == "Group")
        {
            var g = new GroupObj();   // i gruppi non hanno fill/stroke/immagine propri
            // Children that are hidden or give null are dropped. Exceptions are not caught here,
            // so a child that throws fails the whole group inside the caller's try.
            foreach (var k in e.Elements()) { Obj o = Build(k, m); if (o != null) g.Kids.Add(o); }
            if (g.Kids.Count == 0) return null;   // gruppo vuoto o interamente non supportato
            g.Refit();
            result = g;
        }
        else result = BuildShape(e, name, m);
        // A null from BuildShape drops the item. This happens, for example, for a path with no
        // points or a text frame whose story is already used.
        if (result == null) return null;
        result.Name = A(e, "Name") ?? "";
        if (layer != null && lockedLayers.Contains(layer)) result.Locked = true;   // livello bloccato
        // effetti dalla nota di trasparenza: ombra esterne, ombre interne, bagliori e sfumatura dei bordi
        XElement tr = Child(e, "TransparencySetting"), bl = Child(tr, "BlendingSetting");
        // sc is the square root of the absolute determinant, a mean scale factor. A uniform scale
        // of 2 gives det 4 and sc 2. A determinant near zero falls back to 1.
        double sc = Math.Sqrt(Math.Abs(m.Det)); if (sc < 1e-6) sc = 1;
        XElement ds = Child(tr, "DropShadowSetting");
        // The drop shadow needs Mode Drop. The other effects go through fxOn, which accepts any
        // Mode except None unless Applied is false.
        if (ds != null && string.Equals(A(ds, "Mode"), "Drop", StringComparison.OrdinalIgnoreCase))
        {
            result.Shadow = true;
            // Explicit offsets take priority. Otherwise Angle and Distance (default 7) give the
            // offset, with y negated so positive angles point up: 45 degrees at distance 7 gives
            // about (4.95, -4.95).
            if (A(ds, "XOffset") != null || A(ds, "YOffset") != null) { result.ShDx = Num(A(ds, "XOffset")) * sc; result.ShDy = Num(A(ds, "YOffset")) * sc; }
            else { double ang = Num(A(ds, "Angle")) * Math.PI / 180, dist = (A(ds, "Distance") == null ? 7 : Num(A(ds, "Distance"))) * sc; result.ShDx = Math.Cos(ang) * dist; result.ShDy = -Math.Sin(ang) * dist; }
            // The stored blur is half of Size (default 5), so Size 10 at scale 1 gives 5. Opacity
            // defaults to 75 percent.
            result.ShBlur = (A(ds, "Size") == null ? 5 : Num(A(ds, "Size"))) * sc / 2;
            result.ShOpacity = (A(ds, "Opacity") == null ? 75 : Num(A(ds, "Opacity"))) / 100.0;
            // The effect color falls back to black when it is missing or when the swatch gives no
            // color.
            result.ShColor = A(ds, "EffectColor") == null ? Color.Black : (ResolveColor(A(ds, "EffectColor"), 100) ?? Color.Black);
            shadows++;
        }
        Func<XElement, bool> fxOn = fe => fe != null && A(fe, "Mode") != null && !string.Equals(A(fe, "Mode"), "None", StringComparison.OrdinalIgnoreCase) && !string.Equals(A(fe, "Applied"), "false", StringComparison.OrdinalIgnoreCase);
        var innerSet = Child(tr, "InnerShadowSetting");
        if (fxOn(innerSet))
        {
            result.InShadow = true;
            if (A(innerSet, "XOffset") != null || A(innerSet, "YOffset") != null) { result.InDx = Num(A(innerSet, "XOffset")) * sc; result.InDy = Num(A(innerSet, "YOffset")) * sc; }
            else { double ang = Num(A(innerSet, "Angle")) * Math.PI / 180, dist = (A(innerSet, "Distance") == null ? 7 : Num(A(innerSet, "Distance"))) * sc; result.InDx = Math.Cos(ang) * dist; result.InDy = -Math.Sin(ang) * dist; }
            // Unlike the drop shadow, the inner shadow blur is the full Size, not half of it.
            result.InBlur = (A(innerSet, "Size") == null ? 5 : Num(A(innerSet, "Size"))) * sc;
            result.InOpacity = (A(innerSet, "Opacity") == null ? 75 : Num(A(innerSet, "Opacity"))) / 100.0;
            result.InColor = A(innerSet, "EffectColor") == null ? Color.Black : (ResolveColor(A(innerSet, "EffectColor"), 100) ?? Color.Black);
            innerFx++;
        }
        XElement outerSet = Child(tr, "OuterGlowSetting");
        // An outer glow reuses the shadow fields with zero offset, and only when no drop shadow
        // was set.
        if (fxOn(outerSet) && !result.Shadow)
        {
            result.Shadow = true; result.ShDx = 0; result.ShDy = 0;
            result.ShBlur = (A(outerSet, "Size") == null ? 5 : Num(A(outerSet, "Size"))) * sc / 2;
            double gspread = A(outerSet, "Spread") == null ? 0 : Num(A(outerSet, "Spread")) / 100.0;
            // Spread raises the glow's opacity. Opacity 75 with Spread 50 gives 0.75 * 1.5 =
            // 1.125, which is clamped to 1.
            result.ShOpacity = Math.Min(1, (A(outerSet, "Opacity") == null ? 75 : Num(A(outerSet, "Opacity"))) / 100.0 * (1 + gspread));
            result.ShColor = A(outerSet, "EffectColor") == null ? Color.White : (ResolveColor(A(outerSet, "EffectColor"), 100) ?? Color.White);
            glows++;
        }
        XElement innerGlow = Child(tr, "InnerGlowSetting");
        // An inner glow likewise fills the inner-shadow fields only when there is no inner shadow,
        // with white as the default color.
        if (fxOn(innerGlow) && !result.InShadow)
        {
            result.InShadow = true; result.InDx = 0; result.InDy = 0;
            result.InBlur = (A(innerGlow, "Size") == null ? 5 : Num(A(innerGlow, "Size"))) * sc;
            result.InOpacity = (A(innerGlow, "Opacity") == null ? 75 : Num(A(innerGlow, "Opacity"))) / 100.0;
            result.InColor = A(innerGlow, "EffectColor") == null ? Color.White : (ResolveColor(A(innerGlow, "EffectColor"), 100) ?? Color.White);
            glows++;
        }
        // Either feather element is accepted. Width defaults to 9 and is scaled by sc like the
        // other effects.
        XElement feather = Child(tr, "FeatherSetting") ?? Child(tr, "BasicFeatherSetting");
        if (fxOn(feather)) { result.Feather = (A(feather, "Width") == null ? 9 : Num(A(feather, "Width"))) * sc; featherFx++; }
        // These effects are only counted for the summary; nothing is applied to the item.
        foreach (string nm in new[] { "BevelAndEmbossSetting", "SatinSetting", "DirectionalFeatherSetting", "GradientFeatherSetting" })
        { XElement fx = Child(tr, nm); if (fxOn(fx)) fxSkipped++; }
        // Opacity is a percentage clamped to 0..1. Without it the item keeps its default opacity.
        if (bl != null && A(bl, "Opacity") != null) result.Opacity = Math.Max(0, Math.Min(1, Num(A(bl, "Opacity")) / 100.0));
        return result;
    }

    List<Sub> ReadPaths(XElement e, Mx m)
    {
        var subs = new List<Sub>();
        // The geometry lives under Properties/PathGeometry. If it is absent, the list stays empty
        // and BuildShape returns null.
        XElement pg = Child(Child(e, "Properties"), "PathGeometry");
        if (pg == null) return subs;
        foreach (var gp in pg.Elements().Where(x => x.Name.LocalName == "GeometryPathType"))
        {
            var sub = new Sub { Open = string.Equals(A(gp, "PathOpen"), "true", StringComparison.OrdinalIgnoreCase) };
            XElement arr = Child(gp, "PathPointArray");
            if (arr == null) continue;
            foreach (var pt in arr.Elements().Where(x => x.Name.LocalName == "PathPointType"))
            {
                // A missing handle defaults to the anchor, which gives a corner point. Coordinates
                // are split on single spaces, and points with fewer than two values are skipped.
                string[] a = (A(pt, "Anchor") ?? "0 0").Split(' ');
                string[] l = (A(pt, "LeftDirection") ?? A(pt, "Anchor") ?? "0 0").Split(' ');
                string[] r = (A(pt, "RightDirection") ?? A(pt, "Anchor") ?? "0 0").Split(' ');
                if (a.Length < 2 || l.Length < 2 || r.Length < 2) continue;
                // Every point passes through m, so the Mx a caller passes decides which coordinate
                // space the points end up in.
                sub.P.Add(new Pt { A = m.Apply(Num(a[0]), Num(a[1])), L = m.Apply(Num(l[0]), Num(l[1])), R = m.Apply(Num(r[0]), Num(r[1])) });
            }
            // Empty subpaths are not kept.
            if (sub.P.Count > 0) subs.Add(sub);
        }
        return subs;
    }

    void Style(XElement e, ShapeObj s, Mx m)
    {
        // Fill and stroke each come from PaintOf, so either one may be a solid color, a gradient
        // or no paint.
        s.Fill = PaintOf(e, "FillColor", "FillTint", "GradientFillAngle");
        var sp = new StrokeStyle { P = PaintOf(e, "StrokeColor", "StrokeTint", "GradientStrokeAngle") };
        double sc = Math.Sqrt(Math.Abs(m.Det));   // lo spessore trasformato con l'oggetto (anche sghembo)
        // StrokeWeight defaults to 1 and grows with the item's scale: weight 2 under a uniform
        // scale of 3 gives 6.
        sp.W = (A(e, "StrokeWeight") == null ? 1 : Num(A(e, "StrokeWeight"))) * sc;
        // A weight of zero or less removes the stroke paint.
        if (sp.W <= 0) sp.P = PaintDef.None();
        string cap = A(e, "EndCap") ?? "", join = A(e, "EndJoin") ?? "", typ = A(e, "StrokeType") ?? "";
        // Cap and join are stored as 0, 1 or 2 according to the name's prefix. Unknown names give
        // 0.
        sp.Cap = cap.StartsWith("Round") ? 1 : cap.StartsWith("Projecting") ? 2 : 0;
        sp.Join = join.StartsWith("Round") ? 1 : join.StartsWith("Bevel") ? 2 : 0;
        // The dash is computed from the scaled weight, so the pattern grows along with the stroke.
        sp.Dash = DashOf(typ, A(e, "StrokeDashAndGap"), sp.W);
        s.Stroke = sp;
    }

    /// <summary>
    /// Rounds to two decimals and drops trailing zeros: 2.0 gives "2" and 1.456 gives "1.46".
    /// </summary>
    static string F2(double v) { return Math.Round(v, 2).ToString("0.##", CultureInfo.InvariantCulture); }

    static string DashOf(string type, string custom, double w)
    {
        // Returns dash and gap lengths separated by spaces. An empty string means a solid line.
        if (string.IsNullOrEmpty(type)) return "";
        string t = type.ToLowerInvariant();
        // Widths under 0.5 are raised to 0.5, so hairlines still get visible dots.
        w = Math.Max(0.5, w);
        // Any type name ending in solid gives a solid line, ignoring case.
        if (t.EndsWith("/solid") || t.EndsWith("solid")) return "";
        // A dotted line uses dots as long as the width and gaps twice as long: width 2 gives "2
        // 4".
        if (t.Contains("dotted")) return F2(w) + " " + F2(w * 2);
        if (t.Contains("japanese dots")) return F2(w) + " " + F2(w * 1.5);
        // For dashed types, a custom StrokeDashAndGap list takes priority, and only its positive
        // values are kept.
        if (t.Contains("dash"))
        {
            if (!string.IsNullOrEmpty(custom))
            {
                double[] cv = custom.Split(' ').Select(Num).Where(x => x > 0).ToArray();
                if (cv.Length > 0) return string.Join(" ", cv.Select(F2).ToArray());
            }
            // Otherwise the first two numbers in the type name are multiplied by the width (at
            // least 1): a name containing 4:2 at width 2 gives "8 4". With no numbers in the name,
            // the result is 4w and 3w, for example "4 3" at width 1.
            var m = Regex.Match(t, @"(\d+(?:[.,]\d+)?)\D+(\d+(?:[.,]\d+)?)");   // "X:Y" da InDesign
            return m.Success ? F2(Num(m.Groups[1].Value.Replace(',', '.')) * Math.Max(1, w))
                + " " + F2(Num(m.Groups[2].Value.Replace(',', '.')) * Math.Max(1, w))
                : F2(w * 4) + " " + F2(w * 3);
        }
        // Any other stroke type is drawn solid.
        return "";
    }

    // matrice ortogonale (rotazione e/o specchio, anche senza scalatura)
    static bool Ortho(Mx m)
    {
        // la and lc are the lengths of the vectors (A, B) and (C, D). A zero-length vector, or a
        // determinant of zero or less (a collapse or a flip), returns false.
        double la = Math.Sqrt(m.A * m.A + m.B * m.B), lc = Math.Sqrt(m.C * m.C + m.D * m.D);
        if (la < 1e-9 || lc < 1e-9 || m.Det <= 0) return false;
        // The two vectors must be perpendicular within a relative tolerance. Their lengths need
        // not match, so unequal scaling passes but skew does not.
        return Math.Abs(m.A * m.C + m.B * m.D) < 1e-5 * la * lc;
    }

    Obj BuildShape(XElement e, string n, Mx m)
    {
        // raw is read with a new Mx and keeps the item's own coordinates. Free-form shapes read
        // the path a second time below, through m.
        var raw = ReadPaths(e, new Mx());
        if (raw.Count == 0) return null;
        bool ortho = Ortho(m);
        // A single closed subpath of four points may be a rectangle. bare also requires every
        // handle to sit on its anchor, which means straight edges.
        bool isRectPath = raw.Count == 1 && raw[0].P.Count == 4 && !raw[0].Open;
        bool bare = isRectPath && raw[0].P.All(p => p.L == p.A && p.R == p.A);   // solo ancore, senza maniglie
        // riquadro della geometria non trasformata: posizione, scala e rotazione vengono dalla matrice
        float minx = raw.SelectMany(s => s.P).Min(p => p.A.X), miny = raw.SelectMany(s => s.P).Min(p => p.A.Y);
        float maxx = raw.SelectMany(s => s.P).Max(p => p.A.X), maxy = raw.SelectMany(s => s.P).Max(p => p.A.Y);
        // lenX and lenY are the scale factors along the local axes. They turn local widths and
        // heights into page units.
        double lenX = Math.Sqrt(m.A * m.A + m.B * m.B), lenY = Math.Sqrt(m.C * m.C + m.D * m.D);
        Obj result = null;
        // The first image-like child, if there is one, makes the frame an image holder.
        XElement img = raw.Count > 0 ? e.Elements().FirstOrDefault(x => x.Name.LocalName == "Image" || x.Name.LocalName == "PDF" || x.Name.LocalName == "EPS" || x.Name.LocalName == "ImportedPage") : null;
        // The normal route rebuilds the item as an unrotated box plus a rotation angle. It applies
        // only to a single subpath under a transform without skew or flip. Ovals holding images,
        // and polygons holding images unless their path is a bare four-point box, take the path
        // route instead.
        bool normal = (n == "Rectangle" || n == "TextFrame" || (n == "Oval" && img == null) || (img != null && isRectPath && bare)) && ortho && raw.Count == 1;
        if (normal)
        {
            PointF center = m.Apply((minx + maxx) / 2, (miny + maxy) / 2);
            // W and H are the local extents scaled by lenX and lenY, never below 0.01. The center
            // is the transformed middle of the local box.
            double W = Math.Max(0.01, (maxx - minx) * lenX), H = Math.Max(0.01, (maxy - miny) * lenY);
            // The rotation is the angle of the transformed x axis in degrees. Values within 1e-6
            // of zero are snapped to exactly 0.
            double rot = Math.Abs(Math.Atan2(m.B, m.A) * 180 / Math.PI) < 1e-6 ? 0 : Math.Atan2(m.B, m.A) * 180 / Math.PI;
            if (n == "TextFrame") result = BuildText(e, center, W, H, rot);
            else if (img != null)
            {
                // riquadro con angoli arrotondati: l'immagine si ritaglia con la stessa forma del riquadro
                string cov = A(e, "TopLeftCornerOption") ?? A(e, "CornerOption") ?? "";
                double crad = A(e, "TopLeftCornerRadius") != null ? Num(A(e, "TopLeftCornerRadius")) : Num(A(e, "CornerRadius"));
                // The image is clipped to the rounded frame through BuildImageBox only when there
                // is no rotation. A rotated frame goes to BuildImage, which does not read the
                // corner options.
                if (n == "Rectangle" && cov.StartsWith("Rounded") && crad > 0 && Math.Abs(rot) < 1e-6)
                {
                    // The corner radius is scaled by the x scale only.
                    var box = new ShapeObj { Kind = ShapeKind.Rect, X = center.X - W / 2, Y = center.Y - H / 2, W = W, H = H, Radius = crad * lenX };
                    Style(e, box, m);
                    result = BuildImageBox(e, img, box, m);
                }
                else result = BuildImage(e, img, m, minx, miny, center, W, H, rot, lenX, lenY);
            }
            else
            {
                // Rectangles and ovals map directly to box shapes that carry the computed
                // rotation.
                var s = new ShapeObj { Kind = n == "Oval" ? ShapeKind.Ellipse : ShapeKind.Rect, X = center.X - W / 2, Y = center.Y - H / 2, W = W, H = H, Rot = rot };
                Style(e, s, m);
                if (n == "Rectangle")
                {
                    string cov = A(e, "TopLeftCornerOption") ?? A(e, "CornerOption") ?? "";
                    double crad = A(e, "TopLeftCornerRadius") != null ? Num(A(e, "TopLeftCornerRadius")) : Num(A(e, "CornerRadius"));
                    // The single Radius comes from the top-left corner settings, or from the
                    // shared CornerOption and CornerRadius. A radius of 0 leaves the corners
                    // square.
                    if (cov.StartsWith("Rounded") && crad > 0) s.Radius = crad * lenX;
                }
                result = s;
            }
            if (n == "TextFrame")
            {
                // riquadro di testo con riempimento e riquadro: fondo + testo come gruppo
                var bg = new ShapeObj { Kind = ShapeKind.Rect, X = center.X - W / 2, Y = center.Y - H / 2, W = W, H = H, Rot = rot };
                Style(e, bg, m);
                // The background is kept only if it has a fill or an active stroke. When the text
                // is null, for example because the story was already used, the frame still appears
                // as its bare box.
                if (bg.Fill.Kind != PaintKind.None || bg.Stroke.Active)
                {
                    if (result == null) result = bg;
                    else { var g = new GroupObj(); g.Kids.Add(bg); g.Kids.Add(result); g.Refit(); result = g; }
                }
            }
        }
        else if (n == "TextFrame")
        {
            // Text frames that are skewed, flipped or made of several subpaths are approximated by
            // their axis-aligned bounding box, with no rotation.
            RectangleF b = BBox(raw, m);
            result = BuildText(e, new PointF(b.X + b.Width / 2, b.Y + b.Height / 2), b.Width, b.Height, 0);
        }
        else
        {
            // Free-form paths are read again through m, so the nodes are in page coordinates
            // before being made relative to the box corner.
            var subs = ReadPaths(e, m);
            RectangleF b = BBox(raw, m);
            var sh = new ShapeObj { Kind = ShapeKind.Path, X = b.X, Y = b.Y, W = Math.Max(0.01, b.Width), H = Math.Max(0.01, b.Height) };
            var pd = new PathData();
            foreach (Sub sub in subs)
            {
                var ss = new SubPath { Closed = !sub.Open };
                foreach (Pt pt in sub.P)
                    ss.Nodes.Add(new Node(new PointF(pt.A.X - (float)sh.X, pt.A.Y - (float)sh.Y))
                    { In = new PointF(pt.L.X - (float)sh.X, pt.L.Y - (float)sh.Y), Out = new PointF(pt.R.X - (float)sh.X, pt.R.Y - (float)sh.Y) });
                pd.Subs.Add(ss);
            }
            sh.Path = pd;
            Style(e, sh, m);
            // Lines, and shapes made only of open subpaths, get no fill whatever FillColor says.
            if (n == "GraphicLine" || subs.All(p => p.Open)) sh.Fill = PaintDef.None();
            result = img != null ? BuildImageBox(e, img, sh, m) : sh;   // un'immagine dentro un percorso libero
        }
        return result;
    }

    static RectangleF BBox(List<Sub> raw, Mx m)
    {
        // The box covers the anchors and both handles, so curved segments may make it larger than
        // the visible curve.
        var pts = raw.SelectMany(s => s.P).SelectMany(p => new[] { m.Apply(p.A.X, p.A.Y), m.Apply(p.L.X, p.L.Y), m.Apply(p.R.X, p.R.Y) }).ToList();
        float minx = pts.Min(p => p.X), miny = pts.Min(p => p.Y), maxx = pts.Max(p => p.X), maxy = pts.Max(p => p.Y);
        var anchors = raw.SelectMany(s => s.P).Select(p => m.Apply(p.A.X, p.A.Y)).ToList();
        if (anchors.Count > 0)
        {
            minx = Math.Min(anchors.Min(p => p.X), minx); miny = Math.Min(anchors.Min(p => p.Y), miny);
            maxx = Math.Max(anchors.Max(p => p.X), maxx); maxy = Math.Max(anchors.Max(p => p.Y), maxy);
        }
        return new RectangleF(minx, miny, maxx - minx, maxy - miny);
    }

    // legge l'immagine collegata; se manca, usa l'anteprima incorporata nell'IDML ricodificata in PNG
    byte[] LoadPng(XElement image)
    {
        // FindImage locates the linked file and loader reads it. Any exception there counts as a
        // missing image.
        string file = FindImage(LinkOf(image));
        byte[] b = null;
        try { if (file != null) b = loader(file); } catch { b = null; }   // file illeggibile/bloccato: fallback all'anteprima incorporata
        if (b == null)
        {
            // The preview is decoded from base64 in Properties/Contents and re-encoded as PNG. Any
            // decode failure leaves null, which means there is no image at all.
            XElement cnt = Child(Child(image, "Properties"), "Contents");
            if (cnt != null)
            {
                try
                {
                    using (var src = new MemoryStream(Convert.FromBase64String(cnt.Value.Trim())))
                    using (var im = Image.FromStream(src))
                    using (var bmp = new Bitmap(im)) using (var ms = new MemoryStream()) { bmp.Save(ms, ImageFormat.Png); b = ms.ToArray(); }
                }
                catch { b = null; }
            }
        }
        return b;
    }

    // immagine collegata ritagliata dal riquadro poligonale/angolato dell'oggetto (fill immagine dentro Path)
    Obj BuildImageBox(XElement e, XElement image, ShapeObj sh, Mx m)
    {
        string link = LinkOf(image);
        string baseName = Path.GetFileName(DecodeUri(link));
        byte[] png = LoadPng(image);
        // With no image bytes, the shape keeps its outline but gets a light gray fill, and the
        // file name is recorded for the summary.
        if (png == null) { if (baseName.Length == 0) baseName = "immagine"; missingImages.Add(baseName); sh.Fill = PaintDef.Solid(Color.FromArgb(225, 225, 228)); return sh; }
        int pw, ph;
        // The bitmap is opened only to read its pixel size.
        using (var ms = new MemoryStream(png)) using (var bmp = new Bitmap(ms)) { pw = bmp.Width; ph = bmp.Height; }
        double Wp = pw, Hp = ph, gl = 0, gt = 0;
        XElement gb = Child(Child(image, "Properties"), "GraphicBounds");
        // GraphicBounds gives the image extent in its own coordinates. If it is absent or empty,
        // the pixel size is used with origin (0, 0).
        if (gb != null) { gl = Num(A(gb, "Left")); gt = Num(A(gb, "Top")); Wp = Num(A(gb, "Right")) - gl; Hp = Num(A(gb, "Bottom")) - gt; if (Wp <= 0 || Hp <= 0) { Wp = pw; Hp = ph; gl = gt = 0; } }
        Mx iMx = Mx.Parse(A(image, "ItemTransform"));
        // The image corners go through the image's own transform and then the item's, so they land
        // in page coordinates like sh.
        PointF q0 = iMx.Apply(gl, gt), q1 = iMx.Apply(gl + Wp, gt + Hp);
        PointF p0 = m.Apply(q0.X, q0.Y), p1 = m.Apply(q1.X, q1.Y);
        double px = Math.Min(p0.X, p1.X), py = Math.Min(p0.Y, p1.Y), pw2 = Math.Abs(p1.X - p0.X), ph2 = Math.Abs(p1.Y - p0.Y);
        double W = sh.W, H = sh.H;
        double relX = (px - sh.X), relY = (py - sh.Y);
        // baseSc is the scale at which the image covers the frame, the larger of the two ratios. z
        // is the placed width relative to that cover size, at least 0.05. Example: a 200 by 100
        // frame holding a 400 by 400 pixel image placed 300 wide gives baseSc = 0.5, z = 1.5 and
        // eW = eH = 300.
        double baseSc = Math.Max(W / pw, H / ph), z = Math.Max(0.05, pw2 > 0 ? (pw2 / (pw * baseSc)) : 1.0);
        double eW = pw * baseSc * z, eH = ph * baseSc * z;
        // Offsets are fractions of the frame size, measured from the centered position. In the
        // example, an image placed at the frame's corner gives OffX = (0 + 50) / 200 = 0.25 and
        // OffY = (0 + 100) / 100 = 1.
        sh.Fill = new PaintDef { Kind = PaintKind.Image, ImgId = doc.AddImage(png), Fit = FitMode.Fill, Zoom = z, OffX = (relX - (W - eW) / 2) / W, OffY = (relY - (H - eH) / 2) / H };
        imagesOk++;
        return sh;
    }

    /// <summary>
    /// An image without Link or LinkResourceURI gives an empty string, never null.
    /// </summary>
    static string LinkOf(XElement image) { XElement lk = Child(image, "Link"); return A(lk, "LinkResourceURI") ?? ""; }
    static string DecodeUri(string u)
    {
        if (u.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) { u = u.Substring(5); while (u.StartsWith("//")) u = u.Substring(1); }
        // A malformed escape leaves the string as it was.
        try { u = Uri.UnescapeDataString(u); } catch { }
        if (u.Length > 2 && u[0] == '/' && u[2] == ':') u = u.Substring(1);   // /C:/foo → C:/foo
        return u.Replace('/', Path.DirectorySeparatorChar);
    }
    string FindImage(string link)
    {
        // No link, or a link without a file name, gives null, which LoadPng treats as not found.
        if (link.Length == 0) return null;
        string path = DecodeUri(link);
        string file = Path.GetFileName(path);
        if (file.Length == 0) return null;
        // posizioni plausibili: percorso originale, accanto all'IDML, nelle cartelle Links/Images
        var candidates = new List<string> { path, Path.Combine(baseDir, file), Path.Combine(baseDir, "Links", file), Path.Combine(baseDir, "links", file), Path.Combine(Path.GetDirectoryName(baseDir) ?? baseDir, "Links", file), Path.Combine(baseDir, "Images", file) };
        foreach (string c in candidates)
        {
            // An exception from a bad path is ignored, so the next candidate is still tried.
            try { if (File.Exists(c)) return c; } catch { }
        }
        // poi le sottocartelle dirette della cartella dell'IDML
        try
        {
            // Only the immediate subfolders are searched, not deeper levels. An error while
            // listing them ends the search with null.
            foreach (string dir in Directory.GetDirectories(baseDir))
            {
                string c = Path.Combine(dir, file);
                if (File.Exists(c)) return c;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// l and t are the local top-left corner of the frame path, and sx, sy are its scale factors.
    /// They turn content positions found in the frame's local space into page units without the
    /// full transform.
    /// </summary>
    Obj BuildImage(XElement e, XElement image, Mx m, float l, float t, PointF center, double W, double H, double rot, double sx, double sy)
    {
        string link = LinkOf(image);
        string baseName = Path.GetFileName(DecodeUri(link));
        byte[] png = LoadPng(image);
        if (png == null)
        {
            // immagine non trovata: riquadro grigio al posto dell'immagine
            if (baseName.Length == 0) baseName = "immagine";
            missingImages.Add(baseName);
            // The placeholder keeps the frame's size and rotation and has a gray stroke, so it
            // stays visible on a white page.
            return new ShapeObj { Kind = ShapeKind.Rect, X = center.X - W / 2, Y = center.Y - H / 2, W = W, H = H, Rot = rot, Fill = PaintDef.Solid(Color.FromArgb(225, 225, 228)), Stroke = new StrokeStyle { P = PaintDef.Solid(Color.FromArgb(150, 150, 155)), W = 1 }, Name = baseName };
        }
        int pw, ph;
        using (var ms = new MemoryStream(png)) using (var bmp = new Bitmap(ms)) { pw = bmp.Width; ph = bmp.Height; }
        double Wpx = pw, Hpx = ph, gl = 0, gt = 0;
        XElement gbn = Child(Child(image, "Properties"), "GraphicBounds");
        if (gbn != null) { gl = Num(A(gbn, "Left")); gt = Num(A(gbn, "Top")); Wpx = Num(A(gbn, "Right")) - gl; Hpx = Num(A(gbn, "Bottom")) - gt; if (Wpx <= 0 || Hpx <= 0) { Wpx = pw; Hpx = ph; gl = gt = 0; } }
        Mx iMx = Mx.Parse(A(image, "ItemTransform"));   // quadro del contenuto nel riquadro, con le trasformazioni interne
        PointF q0 = iMx.Apply(gl, gt), q1 = iMx.Apply(gl + Wpx, gt + Hpx);
        // Unlike BuildImageBox, only the image's own transform is applied here, so px and py stay
        // in the frame's local coordinates.
        double px = Math.Min(q0.X, q1.X), py = Math.Min(q0.Y, q1.Y), pw2 = Math.Abs(q1.X - q0.X), ph2 = Math.Abs(q1.Y - q0.Y);
        // Subtracting l and t makes the content position relative to the frame's local corner
        // before scaling. rwx is the placed content width in page units.
        double rx = (px - l) * sx, ry = (py - t) * sy, rwx = pw2 * sx, rhx = ph2 * sy;
        var img = new ImageObj { X = center.X - W / 2, Y = center.Y - H / 2, W = W, H = H, Rot = rot, ImgId = doc.AddImage(png), Fit = FitMode.Fill, Name = baseName };
        // scala e posizione del contenuto dentro il riquadro
        double baseS = Math.Max(W / pw, H / ph), zoom = Math.Max(0.05, rwx > 0 ? rwx / (pw * baseS) : 1.0);
        img.Zoom = Math.Max(0.05, zoom);
        double eW = pw * baseS * img.Zoom, eH = ph * baseS * img.Zoom;
        img.OffX = (rx - (W - eW) / 2) / W;
        img.OffY = (ry - (H - eH) / 2) / H;
        imagesOk++;
        return img;
    }

    // --- fogli di stile -----------------------------------------------------
    XElement StyleOf(string id) { XElement e; return id != null && styles.TryGetValue(id, out e) ? e : null; }
    /// <summary>
    /// Reads a property from an attribute first, then from the trimmed text of a child element
    /// under Properties.
    /// </summary>
    static string Prop(XElement e, string name)
    {
        string v = A(e, name); if (v != null) return v;
        XElement el = Child(Child(e, "Properties"), name);
        return el == null ? null : el.Value.Trim();
    }
    /// <summary>
    /// The chain's order is its priority: the first element that has the property decides. So local
    /// overrides beat applied styles, and styles beat their BasedOn parents.
    /// </summary>
    static string FirstProp(IEnumerable<XElement> chain, string name)
    {
        foreach (XElement e in chain) { string v = Prop(e, name); if (v != null) return v; }
        return null;
    }

    /// <summary>
    /// Character and paragraph attributes resolved from a style chain. The defaults are 12 point
    /// black text.
    /// </summary>
    class RunAttr
    {
        public double Size = 12; public string Font; public bool Bold, Italic, Underline, Caps;
        public Color Fill = Color.Black; public int Align; public double Leading, Track, SpaceBefore;
    }
    class Piece { public string Text; public RunAttr A; }

    RunAttr AttrOf(List<XElement> chn)
    {
        var a = new RunAttr();
        string size = FirstProp(chn, "PointSize");
        // PointSize is at least 1, and a missing value means 12.
        a.Size = size == null ? 12 : Math.Max(1, Num(size));
        string font = FirstProp(chn, "AppliedFont");
        if (font != null)
        {
            font = font.Trim();
            // A $ID/ prefix is stripped so the name can match an installed family.
            if (font.StartsWith("$ID/")) font = font.Substring(4);
            a.Font = font;
        }
        string st = FirstProp(chn, "FontStyle") ?? "";
        // Weight and slant come from words in FontStyle, ignoring case: "Bold Italic" sets both
        // flags, and "Regular" sets neither.
        a.Bold = st.IndexOf("Bold", StringComparison.OrdinalIgnoreCase) >= 0 || st.IndexOf("Black", StringComparison.OrdinalIgnoreCase) >= 0 || st.IndexOf("Heavy", StringComparison.OrdinalIgnoreCase) >= 0 || st.IndexOf("Semibold", StringComparison.OrdinalIgnoreCase) >= 0;
        a.Italic = st.IndexOf("Italic", StringComparison.OrdinalIgnoreCase) >= 0 || st.IndexOf("Oblique", StringComparison.OrdinalIgnoreCase) >= 0;
        a.Underline = string.Equals(FirstProp(chn, "Underline"), "true", StringComparison.OrdinalIgnoreCase);
        string cap = FirstProp(chn, "Capitalization");
        // Only AllCaps sets Caps. Other capitalization values are ignored.
        a.Caps = cap == "AllCaps";
        string fid = FirstProp(chn, "FillColor"), ft = FirstProp(chn, "FillTint");
        // The text color follows the chain's FillColor and FillTint. A color that resolves to
        // none, or fails to resolve, becomes black.
        a.Fill = fid == null ? Color.Black : (ResolveColor(fid, ft == null ? 100 : Num(ft)) ?? Color.Black);
        string just = FirstProp(chn, "Justification") ?? "LeftAlign";
        // Align codes are 0 left, 1 center, 2 right and 3 justified. Any Justification containing
        // Justified gives 3, and AwayFromBindingSide counts as right.
        a.Align = just.IndexOf("Justified", StringComparison.OrdinalIgnoreCase) >= 0 ? 3 : just.StartsWith("Center") ? 1 : (just.StartsWith("Right") || just == "AwayFromBindingSide") ? 2 : 0;
        string ld = FirstProp(chn, "Leading"); double ldv;
        // Only a positive number is kept as leading. A non-numeric value leaves 0, which later
        // means a line spacing of 1.2.
        if (ld != null && double.TryParse(ld, NumberStyles.Float, CultureInfo.InvariantCulture, out ldv) && ldv > 0) a.Leading = ldv;
        string trc = FirstProp(chn, "Tracking");
        // Tracking is in thousandths of the font size: 50 at 12 point gives 0.6.
        if (trc != null) a.Track = Num(trc) / 1000.0 * a.Size;
        string sb = FirstProp(chn, "SpaceBefore");
        if (sb != null) a.SpaceBefore = Num(sb);
        return a;
    }

    TextObj TextFrameObj(XElement e, PointF center, double W, double H, double rot)
    {
        // The text box starts as the full frame with a fixed height. Insets shrink it below.
        var t = new TextObj { Text = "", X = center.X - W / 2, Y = center.Y - H / 2, W = W, H = H, Rot = rot, AutoH = false };
        XElement tfp = Child(e, "TextFramePreference");
        string vj = A(tfp, "VerticalJustification") ?? "TopAlign";
        // A missing TextFramePreference counts as top-aligned.
        t.VAlign = vj.StartsWith("Center") ? 1 : vj.StartsWith("Bottom") ? 2 : 0;
        if (tfp != null)
        {
            XElement ins = Child(Child(tfp, "Properties"), "InsetSpacing");
            double it = 0, il = 0, ib = 0, ir = 0;
            if (ins != null)
            {
                // Insets come from child elements or from a space-separated attribute, in the
                // order top, left, bottom, right. Fewer than four values leave all insets at 0.
                double[] v = ins.Elements().Select(x => Num(x.Value)).ToArray();
                if (v.Length >= 4) { it = v[0]; il = v[1]; ib = v[2]; ir = v[3]; }
            }
            else if (A(tfp, "InsetSpacing") != null)
            {
                double[] v = A(tfp, "InsetSpacing").Split(' ').Select(Num).ToArray();
                if (v.Length >= 4) { it = v[0]; il = v[1]; ib = v[2]; ir = v[3]; }
            }
            if (it + il + ir + ib > 0)
            {
                // Each dimension keeps at least 1 point.
                double nw = Math.Max(1, W - il - ir), nh = Math.Max(1, H - it - ib);
                t.W = nw; t.H = nh;
                // i bordi non sono simmetrici: riposiziono il centro con il centro del testo trasformato anche in rotazione
                double lx = (il - ir) / 2, ly = (it - ib) / 2;
                double rr = rot * Math.PI / 180;
                // Example: a frame 100 wide with left inset 10, right inset 0 and no rotation
                // gives lx = 5, so the 90-wide box starts 10 points from the frame's left edge.
                double ncx = center.X + lx * Math.Cos(rr) - ly * Math.Sin(rr), ncy = center.Y + lx * Math.Sin(rr) + ly * Math.Cos(rr);
                t.X = ncx - nw / 2; t.Y = ncy - nh / 2;
            }
        }
        return t;
    }

    Obj BuildText(XElement e, PointF center, double W, double H, double rot)
    {
        // A frame without ParentStory yields nothing. Every frame that gets this far is recorded
        // in frameLinks for FlowChains.
        string parent = A(e, "ParentStory"), prev = A(e, "PreviousTextFrame");
        if (parent == null) return null;
        // "n" in PreviousTextFrame means there is no previous frame, so such a frame is a chain
        // head.
        bool threaded = prev != null && prev != "n";
        TextObj t = TextFrameObj(e, center, W, H, rot);
        frameLinks[t] = new[] { A(e, "Self"), prev };
        if (threaded)
        {
            if (inMaster) return null;   // nelle pagine master non si seguono le catene
            List<TextObj> ch;
            if (!chains.TryGetValue(parent, out ch)) { ch = new List<TextObj>(); chains[parent] = ch; }
            ch.Add(t);
            // The frame is returned empty. Continuation frames are appended in the order they are
            // built, and FlowChains later orders them by their PreviousTextFrame links after the
            // head.
            return t;   // il testo arriva ai riquadri collegati dopo l'impaginazione
        }
        XElement story;
        // Outside masters each story is built once, so a second head frame for the same story
        // returns null. Inside masters the story is reused freely and not marked as used.
        if (!stories.TryGetValue(parent, out story) || (!inMaster && !usedStories.Add(parent))) return null;
        // tabella nella storia: gruppo tabella + testo prima di essa
        XElement tbl = story.Descendants().FirstOrDefault(x => x.Name.LocalName == "Table");
        // Only the first table in the story is built, starting at the frame's top-left corner.
        TableObj table = tbl != null ? BuildTable(tbl, new PointF((float)t.X, (float)t.Y)) : null;
        // attributi carattere campionati sui pezzi
        var pieces = new List<Piece>();
        // dom and domP track the run with the most visible characters. That run's attributes
        // become the frame's base style.
        int dom = -1; Piece domP = null; bool any = false;
        // allineamento, interlinea e spaziatura dei singoli paragrafi
        var paras = new List<Tuple<int, int, RunAttr>>();
        // pos counts the newlines so far, which is the index of the current paragraph.
        int pos = 0;
        foreach (var psr in story.Elements().Where(x => x.Name.LocalName == "ParagraphStyleRange"))
        {
            // The paragraph chain is the range itself, then its applied style, then that style's
            // BasedOn ancestors.
            var pchain = new List<XElement> { psr }; pchain.AddRange(StyleChain(A(psr, "AppliedParagraphStyle")));
            int startPos = pos;
            string paraLast = "";
            foreach (var cr in psr.Elements().Where(x => x.Name.LocalName == "CharacterStyleRange"))
            {
                // A run's chain puts the run and its character styles before the paragraph chain,
                // so run settings override paragraph settings.
                var chain = new List<XElement> { cr }; chain.AddRange(StyleChain(A(cr, "AppliedCharacterStyle"))); chain.AddRange(pchain);
                var sb = new StringBuilder();
                foreach (XNode node in cr.Nodes())
                {
                    // Element children other than Content, Br and TextVariableInstance, including
                    // tables, add no text here. Table content comes only from BuildTable.
                    var el = node as XElement;
                    if (el != null)
                    {
                        string ln = el.Name.LocalName;
                        // Line separators become newlines, U+FEFF characters are dropped and tabs
                        // become four spaces.
                        if (ln == "Content") { sb.Append(el.Value.Replace('\u2028', '\n').Replace("\uFEFF", "").Replace("\t", "    ")); any = true; }
                        else if (ln == "Br") sb.Append('\n');
                        else if (ln == "TextVariableInstance" && A(el, "ResultText") != null) { sb.Append(A(el, "ResultText")); any = true; }
                    }
                    else
                    {
                        var pi = node as XProcessingInstruction;
                        if (pi != null && pi.Target == "ACE")
                        {
                            string code = (pi.Data ?? "").Trim();   // codifiche ACE standard dell'IDML
                            // These three codes become the {p} placeholder and count as content.
                            if (code == "18" || code == "17" || code == "19") { sb.Append("{p}"); any = true; }
                        }
                    }
                }
                RunAttr a = AttrOf(chain);
                string seg = sb.ToString();
                // Caps are applied by uppercasing the text itself.
                if (a.Caps) seg = seg.ToUpperInvariant();
                var pc = new Piece { Text = seg, A = a };
                pieces.Add(pc);
                foreach (char ch in seg) if (ch == '\n') pos++;
                if (seg.Length > 0) paraLast = seg;
                int vis = seg.Trim().Length;
                // Strict greater-than keeps the earliest run among equals. dom starts at -1, so
                // even an empty first run sets domP.
                if (vis > dom) { dom = vis; domP = pc; }
            }
            // A paragraph's count is its newlines, plus one when its last run does not end in a
            // newline: "A\nB" counts 2 and "A\n" counts 1. Paragraphs without text are skipped.
            if (paraLast.Length > 0) paras.Add(Tuple.Create(startPos, pos - startPos + (paraLast.EndsWith("\n") ? 0 : 1), AttrOf(pchain)));
        }
        var whole = new StringBuilder();
        foreach (Piece pc in pieces) whole.Append(pc.Text);
        // Only trailing newlines are trimmed, so run offsets counted from the start stay valid.
        string joined = whole.ToString().TrimEnd('\n');
        // With no visible text, only the table is returned, or null when there is no table, and
        // the empty frame is dropped.
        if (!any || joined.Trim().Length == 0 || domP == null) return table;
        RunAttr d = domP.A;
        t.Text = joined;
        t.Size = d.Size;
        if (d.Font != null) t.Font = d.Font;
        t.Bold = d.Bold; t.Italic = d.Italic; t.Underline = d.Underline;
        t.Fill = PaintDef.Solid(d.Fill);
        t.Align = d.Align;
        // Leading becomes a multiple of the size: 14.4 point leading on 12 point text gives 1.2.
        // No leading also gives 1.2.
        t.LineSp = d.Leading > 0 ? d.Leading / d.Size : 1.2;
        t.Track = d.Track;
        CheckFont(d.Font);
        // cursor adds up the untrimmed piece lengths, so each run's range is its offset in the
        // joined text.
        int cursor = 0;
        foreach (Piece pc in pieces)
        {
            RunAttr a = pc.A;
            int len = pc.Text.Length, at = cursor;
            cursor += len;
            if (len == 0 || (pc.Text.Trim().Length == 0 && pc.Text.IndexOf('\n') >= 0)) continue;   // solo a capo
            // Each property is compared with the dominant run, and only the differing ones are
            // written to the span. A null font means inherited, not different.
            bool diff = a.Font != d.Font && a.Font != null, diffSize = Math.Abs(a.Size - d.Size) > 0.01;
            bool diffBold = a.Bold != d.Bold, diffItalic = a.Italic != d.Italic, diffUnder = a.Underline != d.Underline;
            bool diffColor = !SameFill(a.Fill, d.Fill), diffTrack = Math.Abs(a.Track - d.Track) > 0.001;
            if (!diff && !diffSize && !diffBold && !diffItalic && !diffUnder && !diffColor && !diffTrack) continue;
            if (diff) CheckFont(a.Font);
            var pa = a;
            mixedRuns++;
            t.StyleRange(at, len, sp =>
            {
                if (diff) sp.Font = pa.Font;
                if (diffSize) sp.Size = pa.Size;
                if (diffBold) sp.Bold = pa.Bold ? 1 : 0;
                if (diffItalic) sp.Italic = pa.Italic ? 1 : 0;
                if (diffUnder) sp.Underline = pa.Underline ? 1 : 0;
                if (diffColor) sp.Fill = PaintDef.Solid(pa.Fill);
                if (diffTrack) sp.Track = pa.Track;
            });
        }
        foreach (var para in paras)
        {
            // Each paragraph in the range gets an override only when its alignment, line spacing
            // or space before differs from the frame's defaults.
            for (int k = 0; k < para.Item2; k++)
            {
                RunAttr pa = para.Item3;
                int al = pa.Align, paraIdx = para.Item1 + k;
                double lsp = pa.Leading > 0 ? pa.Leading / pa.Size : 1.2;
                if (al != t.Align || Math.Abs(lsp - t.LineSp) > 0.01 || pa.SpaceBefore > 0)
                    t.StylePara(paraIdx, pp => { if (al != t.Align) pp.Align = al; if (Math.Abs(lsp - t.LineSp) > 0.01) pp.LineSp = lsp; if (pa.SpaceBefore > 0) pp.SpaceBefore = pa.SpaceBefore; });
            }
        }
        if (table != null)
        {
            // gruppo testo + tabella: la tabella va sotto l'altezza reale del testo
            double th = TextLayout.Compute(t, TextLayout.Resolve(t.Text, 1, 1)).Height;
            table.Y = t.Y + th + 6;
            var g = new GroupObj();
            g.Kids.Add(t); g.Kids.Add(table);
            g.Refit();
            // The text frame, not the group, is recorded as the chain head and put first, so
            // FlowChains links only text frames.
            if (!inMaster) { List<TextObj> ch; if (!chains.TryGetValue(parent, out ch)) { ch = new List<TextObj>(); chains[parent] = ch; } ch.Insert(0, t); chainHead[parent] = t; }
            return g;
        }
        // Inserting at index 0 puts the head before any continuation frames already collected for
        // this story.
        if (!inMaster) { List<TextObj> ch; if (!chains.TryGetValue(parent, out ch)) { ch = new List<TextObj>(); chains[parent] = ch; } ch.Insert(0, t); chainHead[parent] = t; }
        return t;
    }

    // tabella dell'IDML: testo, riempimenti, celle unite e formati di cella
    TableObj BuildTable(XElement tbl, PointF pos)
    {
        var cols = tbl.Elements().Where(x => x.Name.LocalName == "Column").ToList();
        var rows = tbl.Elements().Where(x => x.Name.LocalName == "Row").ToList();
        // A table with no columns or no rows is not built.
        if (cols.Count == 0 || rows.Count == 0) return null;
        TableObj tb = TableObj.Create(rows.Count, cols.Count, 100 * cols.Count, 20);
        tb.X = pos.X; tb.Y = pos.Y;
        // Column widths default to 80 and are at least 4. They replace the starting widths given
        // to Create.
        for (int c = 0; c < cols.Count; c++) tb.ColW[c] = A(cols[c], "SingleColumnWidth") != null ? Math.Max(4, Num(A(cols[c], "SingleColumnWidth"))) : 80;
        // Row heights use SingleRowHeight, else MinimumHeight, else 20, and are at least 6.
        for (int r = 0; r < rows.Count; r++) tb.RowH[r] = Math.Max(6, Num(A(rows[r], "SingleRowHeight") ?? A(rows[r], "MinimumHeight") ?? "20"));
        // HeaderRowCount is capped at the number of rows.
        tb.HeaderRows = Math.Min(rows.Count, (int)Num(A(tbl, "HeaderRowCount")));
        tb.W = tb.ColW.Sum();
        RunAttr dom = null; bool any = false; int merged = 0;
        var at = new Dictionary<int, RunAttr>();
        foreach (var cell in tbl.Elements().Where(x => x.Name.LocalName == "Cell"))
        {
            // Cell names are column:row, so "2:0" is column 2 in the first row. Malformed or
            // out-of-range names are skipped.
            string[] nm = (A(cell, "Name") ?? "").Split(':');
            if (nm.Length < 2) continue;
            int c = (int)Num(nm[0]), r = (int)Num(nm[1]);
            if (r < 0 || r >= tb.Rows || c < 0 || c >= tb.Cols) continue;
            int rs = (int)Num(A(cell, "RowSpan")), cs = (int)Num(A(cell, "ColumnSpan"));
            // A span above one marks a merged cell: RowSpan 2 with no ColumnSpan gives RS 2 and CS
            // 1.
            if (rs > 1 || cs > 1)
            {
                CellFmt fe = tb.FmtEdit(r, c);
                fe.RS = Math.Max(1, rs); fe.CS = Math.Max(1, cs);
                merged++;
            }
            var chain = new List<XElement> { cell }; chain.AddRange(StyleChain(A(cell, "AppliedCellStyle")));
            var txt = new StringBuilder(); RunAttr rAttr = null;
            // Every paragraph range in the cell is read, and the first run with visible text sets
            // the cell's attributes.
            foreach (XElement psr in cell.Descendants().Where(x => x.Name.LocalName == "ParagraphStyleRange"))
            {
                var pchain = new List<XElement> { psr }; pchain.AddRange(StyleChain(A(psr, "AppliedParagraphStyle")));
                foreach (XElement cr in psr.Elements().Where(x => x.Name.LocalName == "CharacterStyleRange"))
                {
                    var chn = new List<XElement> { cr }; chn.AddRange(StyleChain(A(cr, "AppliedCharacterStyle"))); chn.AddRange(pchain);
                    string seg = "";
                    foreach (XElement el in cr.Elements())
                    {
                        // Unlike frame text, tabs are kept here, and variables and processing
                        // instructions are not read.
                        if (el.Name.LocalName == "Content") seg += el.Value.Replace('\u2028', '\n').Replace("\uFEFF", "");
                        else if (el.Name.LocalName == "Br") seg += "\n";
                    }
                    if (seg.Trim().Length > 0 && rAttr == null) rAttr = AttrOf(chn);
                    txt.Append(seg);
                }
            }
            // Leading and trailing newlines are trimmed from the cell text.
            tb.SetCell(r, c, txt.ToString().Trim('\n'));
            // Attributes are keyed by row * Cols + column. The first cell with text, in document
            // order, sets the table's defaults.
            if (rAttr != null) { at[r * tb.Cols + c] = rAttr; if (dom == null) dom = rAttr; }
            string fill = FirstProp(chain, "FillColor");
            if (fill != null)
            {
                string ft = FirstProp(chain, "FillTint");
                Nullable<Color> fc = ResolveColor(fill, ft == null ? 100 : Num(ft));
                // Cell fills use the same index. A fill that resolves to no color is left out.
                if (fc.HasValue) { tb.CellFills[r * tb.Cols + c] = Js.Col(fc.Value); any = true; }
            }
        }
        if (dom != null)
        {
            tb.Size = dom.Size;
            if (dom.Font != null) tb.Font = dom.Font;
            // Justified text (3) is stored as left (0) for tables.
            tb.Bold = dom.Bold; tb.TextColor = dom.Fill; tb.Align = dom.Align == 3 ? 0 : dom.Align;
            CheckFont(dom.Font);
        }
        foreach (var kv in at)
        {
            RunAttr a = kv.Value;
            int ri = kv.Key / tb.Cols, ci = kv.Key % tb.Cols;
            // Each cell is compared with the table's defaults, and only the differing properties
            // go into its format.
            bool diffBold = a.Bold != tb.Bold, diffAlign = (a.Align == 3 ? 0 : a.Align) != tb.Align;
            bool diffSize = Math.Abs(a.Size - tb.Size) > 0.01, diffFill = !SameFill(a.Fill, tb.TextColor);
            bool diffFont = a.Font != null && a.Font != tb.Font;
            if (!diffBold && !diffAlign && !diffSize && !diffFill && !diffFont) continue;
            CellFmt fe = tb.FmtEdit(ri, ci);
            if (diffBold) fe.Bold = a.Bold ? 1 : 0;
            if (diffAlign) fe.Align = a.Align == 3 ? 0 : a.Align;
            if (diffSize) fe.Size = a.Size;
            if (diffFill) fe.Color = Js.Col(a.Fill);
            if (diffFont) { fe.Font = a.Font; CheckFont(a.Font); }
        }
        // All row fills are white, so only per-cell fills color the table.
        tb.AltFill = tb.BodyFill = tb.HeaderFill = Color.White;
        tb.HeaderText = tb.TextColor;
        // colore/spessore del riquadro tabella dallo stile della prima cella
        XElement firstCell = tbl.Elements().FirstOrDefault(x => x.Name.LocalName == "Cell");
        List<XElement> firstChain = new List<XElement>();
        if (firstCell != null) { firstChain.Add(firstCell); firstChain.AddRange(StyleChain(A(firstCell, "AppliedCellStyle"))); }
        // The border uses the first cell's left edge weight and color, defaulting to 0.5 and
        // black. A color that resolves to none gives a transparent border.
        string bw = FirstProp(firstChain, "LeftEdgeStrokeWeight"), bcol = FirstProp(firstChain, "LeftEdgeStrokeColor");
        tb.BorderW = bw != null ? Num(bw) : 0.5;
        Nullable<Color> bcolor = bcol == null ? Color.Black : ResolveColor(bcol, 100);
        tb.BorderColor = bcolor.HasValue ? bcolor.Value : Color.Transparent;
        tb.Pad = 3;
        tables++; mergedCells += merged;
        return tb;
    }

    /// <summary>
    /// Font names are compared ignoring case. If font enumeration failed, installed is empty and
    /// the check is skipped.
    /// </summary>
    void CheckFont(string font) { if (font != null && installed.Count > 0 && !installed.Contains(font)) missingFonts.Add(font); }

    // testi collegati: una sola storia sui riquadri della catena, in ordine dopo l'impaginazione
    void FlowChains()
    {
        // Chains without a head, meaning their story never received text, are skipped here and
        // removed below.
        foreach (var kv in chains)
        {
            TextObj head;
            if (!chainHead.TryGetValue(kv.Key, out head)) continue;
            var boxes = new List<TextObj> { head };
            // rest holds the continuation frames in build order.
            var rest = kv.Value.Where(x => !object.ReferenceEquals(x, head)).ToList();
            // Each next frame is the one whose PreviousTextFrame is the last frame's Self. Frames
            // whose link leads to no built frame follow in build order.
            for (TextObj nx; (nx = rest.FirstOrDefault(x => frameLinks[x][1] == frameLinks[boxes[boxes.Count - 1]][0])) != null; rest.Remove(nx)) boxes.Add(nx);
            // Example: a head H with Self a, a frame B with previous a, and a frame C whose
            // previous is B's Self are ordered H, B, C, whatever order they were built in.
            boxes.AddRange(rest);
            // Frames left on the pasteboard were never placed and have no id: they leave the chain,
            // and a first placed frame after a dropped head takes the head's text and style.
            boxes.RemoveAll(x => x.Id == 0);
            // Copying these fields moves the story's text and style to the first frame that is on
            // a page.
            if (head.Id == 0 && boxes.Count > 0)
            {
                TextObj f = boxes[0];
                f.Text = head.Text; f.Spans = head.Spans; f.Paras = head.Paras; f.Font = head.Font; f.Size = head.Size; f.Bold = head.Bold; f.Italic = head.Italic;
                f.Underline = head.Underline; f.Fill = head.Fill; f.Align = head.Align; f.LineSp = head.LineSp; f.Track = head.Track;
            }
            // A single remaining frame needs no threading.
            if (boxes.Count < 2) { continue; }
            threaded++;
            for (int i = 0; i < boxes.Count; i++)
            {
                boxes[i].AutoH = false;
                // Each frame points to the next one by Id. The last frame's NextId is left as it
                // was.
                if (i < boxes.Count - 1) boxes[i].NextId = boxes[i + 1].Id;
            }
        }
        foreach (var kv in chains)
        {
            TextObj head;
            if (chainHead.TryGetValue(kv.Key, out head)) continue;
            // Frames of stories without a head are removed from every page, searching inside
            // groups too.
            foreach (var b in kv.Value) foreach (Page p in doc.Pages) RemoveObj(p.Items, b);
        }
        // ThreadFlow.Update runs once, after all links are set.
        ThreadFlow.Update(doc);
    }

    static bool RemoveObj(List<Obj> list, Obj o)
    {
        // Searches the top level first, then each group depth-first. A group left empty by the
        // removal is removed too; otherwise its bounds are refit. Returns true at the first hit.
        if (list.Remove(o)) return true;
        foreach (var g in list.OfType<GroupObj>().ToList())
            if (RemoveObj(g.Kids, o)) { if (g.Kids.Count == 0) list.Remove(g); else g.Refit(); return true; }
        return false;
    }

    IEnumerable<XElement> StyleChain(string id)
    {
        // Yields the style and then its BasedOn ancestors, one at a time. seen stops at a repeated
        // Self, so a BasedOn cycle ends the chain instead of looping.
        var seen = new HashSet<string>();
        XElement s = StyleOf(id);
        while (s != null && seen.Add(A(s, "Self") ?? ""))
        {
            yield return s;
            // A missing or unknown BasedOn ends the chain.
            string bo = Prop(s, "BasedOn"); s = StyleOf(bo == null ? null : bo.Trim());
        }
    }
}
