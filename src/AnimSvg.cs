/*
 * Turns a document's pages into a timed loop, writes it as one animated SVG, and reads such files
 * back. Starts gives each page's start time and the loop length. PageAt uses those times to pick
 * or blend the page at any instant for the live preview. Plan uses them to list every slice Write
 * must emit, adding eased in-between pages through Tween. Write stamps marker and timing
 * attributes on the root and on each real page's group, which IsNiceAnim and SplitFrames later
 * read back to rebuild one standalone SVG per page, while AnimPreviewForm replays the same timing
 * on a timer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

// ---------------------------------------------------------------------------
// Esportazione SVG animata e anteprima in movimento.
//
// Un progetto e' una sequenza di fotogrammi ("pagine"), ciascuno mostrato
// dopo i millisecondi impostati dall'utente (Dt). L'SVG animata li contiene
// TUTTI, come gruppi nascosti, e usa <animate> con calcMode="discrete" per
// decidere quale gruppo far vedere in ogni istante: nessuno script.
//
// Le transizioni si ottengono generando fotogrammi intermedi tra un
// fotogramma e il successivo: vedi Plan().
// ---------------------------------------------------------------------------
static class AnimSvg
{
    /// <summary>
    /// Invariant culture, so viewBox numbers are parsed and written with a dot as the decimal
    /// separator whatever the user's locale.
    /// </summary>
    static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;

    // --- un fotogramma da stampare: quando comparira', quale pagina mostra
    // e a quale pagina della sequenza corrisponde ----------------------------
    public class Slice
    {
        public long T;          // istante, in millisecondi
        public Page Pg;
        /// <summary>
        /// For a real page Key is its index; Write uses it for the page number and for the data-dt
        /// and data-ease attributes.
        /// </summary>
        public int Key = -1;    // -1 = fotogramma intermedio generato
    }

    // Istante d'inizio di ogni pagina e durata totale del giro.
    public static long[] Starts(Doc doc, out long total)
    {
        long[] s = new long[doc.Pages.Count];
        long t = 0;
        // Page 0 starts at 0 and its own Dt is ignored; each later page starts Dt after the
        // previous one, with a negative Dt counted as zero. Example: Dt 500 and 300 on pages 1 and
        // 2, with EndHold 200, give starts 0, 500, 800 and total 1000.
        for (int i = 0; i < s.Length; i++)
        {
            if (i > 0) t += Math.Max(0, doc.Pages[i].Dt);
            s[i] = t;
        }
        // The loop lasts at least 1 ms, so the divisions by total in Write and the modulo in the
        // preview never see zero.
        total = Math.Max(1, t + Math.Max(0, doc.EndHold));
        return s;
    }

    // La pagina da mostrare all'istante t. stateKey = -1 se e' un fotogramma
    // intermedio.
    public static Page PageAt(Doc doc, long[] starts, long t, out int stateKey)
    {
        int idx = 0;
        // idx ends as the last page whose start is not after t; because starts never decrease,
        // pages sharing a start (Dt 0) resolve to the later one.
        for (int i = 0; i < starts.Length; i++) if (t >= starts[i]) idx = i;
        if (idx + 1 < starts.Length)
        {
            Page next = doc.Pages[idx + 1];
            // A transition toward the next page fills the whole span between the two starts, so
            // during it the current page is never shown alone. Example: starts 0 and 500, next Dt
            // 500, t 250 gives u = Ease(mode, 0.5).
            if (next.Ease != 0 && next.Dt > 0)
            {
                double u = Tween.Ease(next.Ease, (t - starts[idx]) / (double)next.Dt);
                stateKey = -1;
                return Tween.Blend(doc.Pages[idx], next, u);
            }
        }
        stateKey = idx;
        return doc.Pages[idx];
    }

    // --- decide cosa stampare -----------------------------------------
    // Parte dai fotogrammi veri e inserisce, tra loro, quelli intermedi delle
    // transizioni. Il numero totale viene tenuto sotto 1500 riducendo la
    // frequenza dei fotogrammi intermedi.
    public static List<Slice> Plan(Doc doc, out long total, out double fpsUsed)
    {
        long[] starts = Starts(doc, out total);
        // Frame rate clamped to 5..60 fps.
        double fps = Math.Max(5, Math.Min(60, doc.Fps));
        double frameMs = 1000.0 / fps;          // intervallo iniziale

        // ridurre fps finche' il totale non entra nel limite
        for (int guard = 0; guard < 40; guard++)
        {
            // Each eased page adds steps-1 in-between slices, steps being Dt divided by the frame
            // interval, rounded, at least 1. Example: Dt 1000 at 30 fps gives interval 33.3 ms, 30
            // steps and 29 in-betweens. Above 1500 slices the interval grows by 25% and the count
            // is redone; after 40 tries the last interval is kept whatever the count.
            int count = doc.Pages.Count;
            for (int i = 1; i < doc.Pages.Count; i++)
            {
                Page g = doc.Pages[i];
                if (g.Ease != 0 && g.Dt > 0)
                    count += Math.Max(1, (int)Math.Round(g.Dt / frameMs)) - 1;
            }
            if (count <= 1500) break;
            frameMs *= 1.25;
        }
        // Reports the rate actually used: 30 fps after one increase becomes 24.
        fpsUsed = 1000.0 / frameMs;

        var res = new List<Slice>();
        res.Add(new Slice { T = 0, Pg = doc.Pages[0], Key = 0 });
        long last = 0;
        Action<long, Page, int> push = (t, p, key) =>
        {
            // Keeps slice times strictly increasing: a slice at or before the last time is
            // dropped. A real page at that time instead replaces the page and key of the last
            // slice, so a page with Dt 0 takes over whatever stood at that instant.
            if (t <= last) { if (key >= 0 && res.Count > 0) { res[res.Count - 1].Pg = p; res[res.Count - 1].Key = key; } return; }
            res.Add(new Slice { T = t, Pg = p, Key = key });
            last = t;
        };
        for (int i = 1; i < doc.Pages.Count; i++)
        {
            Page g = doc.Pages[i];
            Page prev = doc.Pages[i - 1];
            if (g.Ease != 0 && g.Dt > 0)
            {
                int steps = Math.Max(1, (int)Math.Round(g.Dt / frameMs));
                // In-between k sits at fraction k/steps of Dt after the previous page's start,
                // eased at that same fraction; k stops short of steps because fraction 1 is the
                // real page pushed next.
                for (int k = 1; k < steps; k++)
                    push(starts[i - 1] + (long)Math.Round((double)g.Dt * k / steps),
                         Tween.Blend(prev, g, Tween.Ease(g.Ease, (double)k / steps)), -1);
            }
            push(starts[i], g, i);
        }
        return res;
    }

    // --- scrittura dell'SVG animata ------------------------------------
    public static string Write(Doc doc, bool noBackground, out string note)
    {
        long total; double fps;
        var plan = Plan(doc, out total, out fps);
        Page first = doc.Pages[0];

        var defs = new StringBuilder();
        var body = new StringBuilder();
        // One-element array, so the same counter instance is shared by every WriteContent call
        // across all slices.
        int[] counter = new int[1];
        for (int n = 0; n < plan.Count; n++)
        {
            var sl = plan[n];
            // Each slice is visible from its own time a until the next slice's time b; the last
            // one stays visible until the end of the loop.
            long a = sl.T, b = (n < plan.Count - 1) ? plan[n + 1].T : total;

            // Real pages carry their Dt and Ease (0 for the first page) so SplitFrames can restore
            // timing; in-betweens get their own class so SplitFrames can drop them.
            if (sl.Key >= 0)
                body.Append("<g class=\"nice-frame\" data-dt=\"" + (sl.Key == 0 ? 0 : doc.Pages[sl.Key].Dt)
                    + "\" data-ease=\"" + (sl.Key == 0 ? 0 : doc.Pages[sl.Key].Ease) + "\" visibility=\"hidden\">\n");
            else
                body.Append("<g class=\"nice-gen\" visibility=\"hidden\">\n");

            // In-between slices are written with page number 1.
            SvgOut.WriteContent(doc, sl.Pg, sl.Key >= 0 ? sl.Key + 1 : 1, noBackground, defs, body, counter);

            // keyTimes are fractions of the loop; in discrete mode each value holds until the next
            // key. Example: total 1000, a 500, b 800 gives keyTimes 0;0.5;0.8;1 and values
            // hidden;visible;hidden;hidden. The first slice is visible from 0, and the last one
            // stays visible through 1.
            var keys = new List<string> { "0" };
            var vals = new List<string> { a == 0 ? "visible" : "hidden" };
            if (a > 0) { keys.Add(N((double)a / total)); vals.Add("visible"); }
            if (b < total) { keys.Add(N((double)b / total)); vals.Add("hidden"); }
            keys.Add("1"); vals.Add(b < total ? "hidden" : "visible");
            body.Append("<animate attributeName=\"visibility\" calcMode=\"discrete\" dur=\"" + total + "ms\""
                + " repeatCount=\"indefinite\" keyTimes=\"" + string.Join(";", keys)
                + "\" values=\"" + string.Join(";", vals) + "\"/>\n</g>\n");
        }

        int inter = plan.Count(x => x.Key < 0);
        note = inter > 0 ? inter + " fotogrammi intermedi per le transizioni (" + Math.Round(fps) + " al secondo)" : "";

        // Root size comes from the first page only, in pt, with a viewBox in the same units.
        // data-nice-anim marks the file for IsNiceAnim, while data-end-hold and data-fps are read
        // back by SplitFrames. Defs gathered from every slice go into one block ahead of the
        // groups.
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"
            + "<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" width=\""
            + SvgOut.Num(first.W) + "pt\" height=\"" + SvgOut.Num(first.H) + "pt\" viewBox=\"0 0 "
            + SvgOut.Num(first.W) + " " + SvgOut.Num(first.H)
            + "\" data-nice-anim=\"1\" data-end-hold=\"" + Math.Max(0, doc.EndHold)
            + "\" data-fps=\"" + doc.Fps + "\">\n<defs>" + defs + "</defs>\n" + body + "</svg>\n";
    }

    // --- legge il progetto incorporato in un SVG (elemento "doc" nello
    // spazio dei nomi urn:obnovik, in base64) ------------------------
    public static Doc ReadEmbedded(string path)
    {
        try
        {
            // Takes the first doc element in that namespace anywhere in the tree, decodes its
            // trimmed text as base64 UTF-8 JSON and loads it into a new Doc; a missing element or
            // any failure in reading, decoding or loading gives null.
            var xd = LoadXml(path);
            XNamespace ns = "urn:obnovik";
            var el = xd.Descendants(ns + "doc").FirstOrDefault();
            if (el == null) return null;
            string json = Encoding.UTF8.GetString(Convert.FromBase64String(el.Value.Trim()));
            var doc = new Doc();
            doc.LoadState(Js.Obj(Js.Parse(json)), true);
            return doc;
        }
        catch { return null; }
    }

    public static bool IsNiceAnim(string path)
    {
        try
        {
            // Only the start of the file is checked, with one read of up to 4096 characters, so
            // the marker must appear near the top, where Write places it on the root element.
            using (var r = new StreamReader(path))
            {
                char[] buf = new char[4096];
                int n = r.Read(buf, 0, buf.Length);
                return new string(buf, 0, n).Contains("data-nice-anim");
            }
        }
        catch { return false; }
    }

    public static bool HasForeignAnimation(string path)
    {
        try
        {
            // Case-insensitive search of the whole text for SMIL elements or CSS animation. Files
            // written by Write also match, since they contain animate elements; read errors give
            // false.
            string t = File.ReadAllText(path);
            return t.IndexOf("<animate", StringComparison.OrdinalIgnoreCase) >= 0
                || t.IndexOf("<set ", StringComparison.OrdinalIgnoreCase) >= 0
                || t.IndexOf("@keyframes", StringComparison.OrdinalIgnoreCase) >= 0
                || t.IndexOf("animation:", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch { return false; }
    }

    // --- ricava i fotogrammi da una SVG animata: per ciascun gruppo
    // class="nice-frame", il file che lo mostra da solo.
    // Ritorna (percorso del file, data-dt, data-ease). ---
    public static List<Tuple<string, int, int>> SplitFrames(string path, string tempDir,
        out int endHold, out int fps, out double wPt, out double hPt)
    {
        var outs = new List<Tuple<string, int, int>>();
        var src = LoadXml(path);
        var root = src.Root;
        var ns = root.Name.Namespace;
        // Missing or non-integer attributes fall back to a 500 ms hold and 30 fps; an fps below 5
        // is ignored too.
        endHold = 500; int t; int f;
        if (int.TryParse((string)root.Attribute("data-end-hold"), out t)) endHold = t;
        fps = 30; if (int.TryParse((string)root.Attribute("data-fps"), out f) && f >= 5) fps = f;
        string vb = (string)root.Attribute("viewBox") ?? "0 0 100 100";
        // viewBox values may be separated by spaces or commas; the third and fourth are width and
        // height in pt.
        var nums = vb.Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
                     .Select(x => double.Parse(x, IC)).ToArray();
        wPt = nums[2]; hPt = nums[3];

        Func<XElement, string, bool> isClass = (g, c) => ((string)g.Attribute("class") ?? "") == c;
        // Only direct g children of the root count, in document order, so frame k is the k-th
        // nice-frame group.
        int count = root.Elements(ns + "g").Count(g => isClass(g, "nice-frame"));
        for (int k = 0; k < count; k++)
        {
            // Each frame starts from a deep copy of the whole source, so defs and other root
            // content are kept and the source tree stays intact between passes.
            var doc = new XDocument(src);
            var r = doc.Root;
            r.Elements(ns + "g").Where(g => isClass(g, "nice-gen")).ToList().ForEach(g => g.Remove());
            var frames = r.Elements(ns + "g").Where(g => isClass(g, "nice-frame")).ToList();
            for (int i = 0; i < frames.Count; i++) if (i != k) frames[i].Remove();
            var keep = frames[k];
            // Its animate children are removed and visibility is forced, so the lone group shows
            // statically.
            keep.Elements(ns + "animate").Remove();
            keep.SetAttributeValue("visibility", "visible");
            int dt, ease;
            // dt and ease stay 0 when the attributes are absent or not integers.
            int.TryParse((string)keep.Attribute("data-dt"), out dt);
            int.TryParse((string)keep.Attribute("data-ease"), out ease);
            // larghezza fisica reale: viewBox in pt rapportati a 96 px per pollice
            r.SetAttributeValue("width", N(wPt * 4d / 3d));
            r.SetAttributeValue("height", N(hPt * 4d / 3d));
            // Files are named by frame index in tempDir and replace any file of the same name.
            string fp = Path.Combine(tempDir, "frame-" + k + ".svg");
            doc.Save(fp);
            outs.Add(Tuple.Create(fp, dt, ease));
        }
        return outs;
    }

    // carica un file XML senza risolvere DTD o entita' esterne
    static XDocument LoadXml(string path)
    {
        // With no resolver, external DTD subsets and entities are not fetched; internal entity
        // expansion is capped at 10,000,000 characters, beyond which loading throws.
        var set = new XmlReaderSettings { DtdProcessing = DtdProcessing.Parse, XmlResolver = null, MaxCharactersFromEntities = 10000000 };
        using (var xr = XmlReader.Create(path, set)) return XDocument.Load(xr);
    }

    static string N(double v)
    {
        // Up to six decimals with trailing zeros dropped: 1/3 gives 0.333333. A tiny negative
        // rounds to -0, which is written as 0.
        string s = v.ToString("0.######", IC);
        return s == "-0" ? "0" : s;
    }
}


// ---------------------------------------------------------------------------
// Anteprima in movimento: rigioca la sequenza dei fotogrammi con i tempi e le
// transizioni impostati, in ciclo, senza aprire programmi esterni.
// ---------------------------------------------------------------------------
class AnimPreviewForm : Form
{
    readonly Doc doc;
    readonly long[] starts;
    readonly long total;
    readonly double scale;
    /// <summary>
    /// WinForms timer, so Tick runs on the UI thread every 20 ms.
    /// </summary>
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 20 };
    /// <summary>
    /// Wall-clock origin; playback time is the time since this minus shiftBase.
    /// </summary>
    readonly DateTime t0 = DateTime.Now;
    readonly Label info = new Label();
    readonly PictureBox box = new PictureBox();
    bool paused;
    long pausedAt;
    /// <summary>
    /// Total time spent paused, removed from the clock.
    /// </summary>
    long shiftBase;
    /// <summary>
    /// -2 matches no key, so the first Tick always renders.
    /// </summary>
    int shownKey = -2;
    readonly double scaleUsed;

    public AnimPreviewForm(Doc d)
    {
        doc = d;
        Text = "Anteprima animazione";
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Th.Bg1; ForeColor = Th.Text; Font = Th.F9;
        ShowInTaskbar = false; KeyPreview = true;
        var first = doc.Pages[0];
        scale = Math.Min(900d / first.W, 600d / first.H);
        // The window size and every rendered bitmap use this capped value, not scale.
        double s = Math.Min(scale, 3);           // fluidita'
        scaleUsed = s;
        starts = AnimSvg.Starts(doc, out total);
        // At least 420 px wide, with 40 and 80 extra pixels leaving room around the page and for
        // the 36 px bottom bar.
        ClientSize = new Size(Math.Max(420, (int)(first.W * s) + 40), (int)(first.H * s) + 80);

        box.Dock = DockStyle.Fill; box.SizeMode = PictureBoxSizeMode.Zoom; box.BackColor = Th.Bg0;
        Controls.Add(box);
        var bar = new Panel { Dock = DockStyle.Bottom, Height = 36, BackColor = Th.Bg2 };
        Controls.Add(bar);
        var pause = new Button { Text = "Pausa / riprendi", Left = 8, Top = 5, Width = 130, Height = 26, FlatStyle = FlatStyle.Flat, BackColor = Th.Bg3, ForeColor = Th.Text };
        pause.Click += (s2, e2) => Toggle();
        bar.Controls.Add(pause);
        info.Left = 150; info.Top = 9; info.AutoSize = true; info.ForeColor = Th.Dim;
        bar.Controls.Add(info);
        KeyDown += (s2, e2) => { if (e2.KeyCode == Keys.Space) Toggle(); else if (e2.KeyCode == Keys.Escape) Close(); };
        timer.Tick += (s2, e2) => Tick();
        timer.Start();
        // The last bitmap still shown is disposed on close.
        FormClosed += (s2, e2) => { timer.Stop(); if (box.Image != null) box.Image.Dispose(); };
        // Renders once at once, so the box is not empty until the first timer tick.
        Tick();
    }

    void Toggle()
    {
        paused = !paused;
        // On resume shiftBase is set so Elapsed continues from pausedAt. Example: paused at 3000,
        // resumed 5000 ms after t0, gives shiftBase 2000 and Elapsed 3000.
        if (paused) pausedAt = Elapsed();
        else shiftBase = (long)(DateTime.Now - t0).TotalMilliseconds - pausedAt;
    }

    long Elapsed() { return (long)(DateTime.Now - t0).TotalMilliseconds - shiftBase; }

    void Tick()
    {
        long t = paused ? pausedAt : Elapsed();
        // Wraps time into the loop.
        t %= total;
        int key;
        var page = AnimSvg.PageAt(doc, starts, t, out key);
        // A real page already on screen is not redrawn; in-betweens (key -1) are rendered on every
        // tick, since each instant differs.
        if (key >= 0 && key == shownKey) return;
        shownKey = key;
        var bmp = Engine.RenderPage(doc, page, scaleUsed, new DrawOpts { PageNo = key >= 0 ? key + 1 : 1, PageCount = doc.Pages.Count }, false);
        // The new image is set before the old one is disposed, so the PictureBox never holds a
        // disposed bitmap.
        var old = box.Image;
        box.Image = bmp;
        if (old != null) old.Dispose();
        int idx = 0;
        // The label names the page whose start has passed, so during a transition it shows the
        // page being left.
        for (int i = 0; i < starts.Length; i++) if (t >= starts[i]) idx = i;
        info.Text = "Fotogramma " + (idx + 1) + " di " + doc.Pages.Count
            + "   |   giro di " + (total / 1000.0).ToString("0.##") + " s   |   Spazio = pausa, Esc = chiudi";
    }
}
