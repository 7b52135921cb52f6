/*
 * Lays out a text object's string as positioned lines, wrapping words at the object's width,
 * aligning them horizontally and offsetting the block vertically, then turns the lines into
 * GraphicsPath outlines. Compute chooses between a flat engine, which uses one font for
 * everything, and ComputeRich, which gives each character a style through CharStyles, groups
 * same-style runs into segments and sizes each line by its largest font. Both engines measure
 * through Width, which shares one cached 1x1 bitmap Graphics. While the static WantCX flag is set,
 * each line also gets a table of caret X positions. Parts and ToPath read the finished lines, and
 * Parts splits rich output into one path per run of the same fill object.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;

// ============================================================
//  TEXT LAYOUT (word-wrap + align + vertical align)
// ============================================================
internal class TextLayout
{
    public List<TextLine> Lines = new List<TextLine>();
    /// <summary>
    /// Total block height in pixels, before the vertical-alignment offset is applied.
    /// </summary>
    public double Height;
    /// <summary>
    /// Base style; in the flat engine it may include Underline, which ToPath draws as a rectangle,
    /// not as a font style.
    /// </summary>
    public FontStyle Style;
    public FontFamily Family;
    /// <summary>
    /// Set only by ComputeRich; it tells Parts and ToPath to read per-segment fonts and fills
    /// instead of Family and Style.
    /// </summary>
    public bool Rich;
    /// <summary>
    /// Static, so it applies to every Compute call made while it is set, not to one layout.
    /// </summary>
    public static bool WantCX;                  // build per-char X tables
    /// <summary>
    /// One character's resolved style: span overrides merged over the object's defaults, plus the
    /// ascent in pixels, which is used to line up baselines.
    /// </summary>
    private class Eff { public FontFamily Fam; public FontStyle Style; public double Size, Track; public PaintDef Fill; public bool Underline; public double Asc; }
    /// <summary>
    /// A space-delimited word: Segs holds its same-style runs, Effs their matching styles and W
    /// their summed width. Start is its index in the newline-stripped text, and SpaceBefore is the
    /// style of the preceding space, which sets the gap width.
    /// </summary>
    private class RWord
    {
        public float W;
        public Eff SpaceBefore;
        public int Start;
        public List<TextSeg> Segs = new List<TextSeg>();
        public List<Eff> Effs = new List<Eff>();
    }
    /// <summary>
    /// Each span property that is null, negative or NaN falls back to the object's value. A
    /// bold/italic combination the family lacks drops to Regular, and if the ascent lookup throws,
    /// 0.9 of the size is used.
    /// </summary>
    private static Eff MakeEff(TextObj t, TextSpan sp)
    {
        Eff e = new Eff();
        string fn = (sp != null && sp.Font != null) ? sp.Font : t.Font;
        bool bo = (sp != null && sp.Bold >= 0) ? sp.Bold > 0 : t.Bold;
        bool it = (sp != null && sp.Italic >= 0) ? sp.Italic > 0 : t.Italic;
        bool ul = (sp != null && sp.Underline >= 0) ? sp.Underline > 0 : t.Underline;
        e.Fam = Fam(fn);
        e.Style = (bo ? FontStyle.Bold : 0) | (it ? FontStyle.Italic : 0);
        if (!e.Fam.IsStyleAvailable(e.Style)) e.Style = FontStyle.Regular;
        e.Underline = ul;
        e.Size = Math.Max(1, sp != null && sp.Size > 0 ? sp.Size : t.Size);
        e.Track = sp != null && !double.IsNaN(sp.Track) ? sp.Track : t.Track;
        e.Fill = (sp != null && sp.Fill != null) ? sp.Fill : t.Fill;
        try { e.Asc = e.Size * e.Fam.GetCellAscent(e.Style) / e.Fam.GetEmHeight(e.Style); }
        catch { e.Asc = e.Size * 0.9; }
        return e;
    }
    /// <summary>
    /// Gives every character of text (the shown text with {p}/{n} already replaced by Resolve) an
    /// Eff. Spans index into ShownText, so u walks ShownText while k walks text. Example: with
    /// ShownText "Pg {p}" and text "Pg 12", the first three characters copy one-for-one, then the
    /// 3-character token maps onto both digits using the style of the token's '{'.
    /// </summary>
    private static Eff[] CharStyles(TextObj t, string text, out Eff baseEff)
    {
        baseEff = MakeEff(t, null);
        Dictionary<TextSpan, Eff> seff = new Dictionary<TextSpan, Eff>();
        string st = t.ShownText;
        Eff[] sty = new Eff[st.Length];
        for (int i = 0; i < st.Length; i++) sty[i] = baseEff;
        foreach (TextSpan sp in t.ShownSpans)
        {
            Eff e;
            if (!seff.TryGetValue(sp, out e)) { e = MakeEff(t, sp); seff[sp] = e; }
            // Span ranges are clipped to the shown text and negative indexes are skipped; where
            // spans overlap, the later span wins.
            for (int i = sp.Start; i < sp.Start + sp.Len && i < st.Length; i++) if (i >= 0) sty[i] = e;
        }
        Eff[] outS = new Eff[text.Length];
        int u = 0, k = 0;
        while (k < text.Length)
        {
            // A token matches only when text has a digit at k; otherwise styles copy one-for-one,
            // so a token left unreplaced keeps its own styles.
            if (u + 2 < st.Length && st[u] == '{' && (st[u + 1] == 'p' || st[u + 1] == 'n') && st[u + 2] == '}' && char.IsDigit(text[k]))
            {
                Eff e = sty[u]; u += 3;
                while (k < text.Length && char.IsDigit(text[k])) outS[k++] = e;
            }
            else { outS[k] = u < st.Length ? sty[u] : baseEff; u++; k++; }
        }
        return outS;
    }
    /// <summary>
    /// Works in three passes. First it splits paragraphs into words and greedy-wraps them,
    /// recording each line's paragraph index and start offset. Then it sizes each line from its
    /// largest font times the line spacing, adding space-before on paragraph first lines. Finally
    /// it places the segments with alignment and justification.
    /// </summary>
    private static TextLayout ComputeRich(TextObj t, string text)
    {
        TextLayout L = new TextLayout { Rich = true };
        // Carriage returns are stripped before CharStyles so that E and every position below index
        // the same string.
        text = text.Replace("\r", "");
        Eff b;
        Eff[] E = CharStyles(t, text, out b);
        L.Family = b.Fam; L.Style = b.Style;
        double w = Math.Max(1, t.W);
        List<KeyValuePair<List<RWord>, bool>> lineData = new List<KeyValuePair<List<RWord>, bool>>();
        List<int> lineParaIdx = new List<int>();
        List<int> lineStarts = new List<int>();
        // pos is the current paragraph's offset in the stripped text; each newline adds one.
        int pos = 0; int pidx = 0;
        string[] paras = text.Split('\n');
        for (pidx = 0; pidx < paras.Length; pidx++)
        {
            string p = paras[pidx];
            List<RWord> words = new List<RWord>();
            // A first word always exists, so an empty paragraph still yields one empty line, and
            // runs of spaces produce empty words.
            RWord wi = new RWord { SpaceBefore = p.Length > 0 ? E[Math.Min(pos, E.Length - 1)] : b, Start = pos };
            words.Add(wi);
            for (int k = 0; k < p.Length; k++)
            {
                if (p[k] == ' ') { wi = new RWord { SpaceBefore = E[pos + k], Start = pos + k + 1 }; words.Add(wi); continue; }
                // Adjacent characters sharing the same Eff instance form one segment. A style
                // change inside a word makes several segments in one RWord, so wrapping never
                // breaks there.
                int j = k; Eff st = E[pos + k];      // word = same style
                while (j < p.Length && p[j] != ' ' && E[pos + j] == st) j++;
                string s = p.Substring(k, j - k);
                TextSeg sg = new TextSeg { Text = s, Fam = st.Fam, Style = st.Style, Size = st.Size, Track = st.Track, Fill = st.Fill, Underline = st.Underline, W = Width(s, st.Fam, st.Style, st.Size, st.Track) };
                wi.Segs.Add(sg); wi.Effs.Add(st); wi.W += sg.W; k = j - 1;
            }
            List<RWord> cur = new List<RWord>(); float curW = 0;
            // Closes the current line; last marks the line that justification leaves ragged.
            Action<bool> flush = (last) =>
            {
                lineData.Add(new KeyValuePair<List<RWord>, bool>(cur, last));
                lineParaIdx.Add(pidx);
                lineStarts.Add(cur.Count > 0 ? cur[0].Start : pos);
                cur = new List<RWord>(); curW = 0;
            };
            for (int k = 0; k < words.Count; k++)
            {
                RWord rw = words[k];
                float gap = cur.Count == 0 ? 0f : Width(" ", rw.SpaceBefore.Fam, rw.SpaceBefore.Style, rw.SpaceBefore.Size, rw.SpaceBefore.Track);
                // Greedy wrap: a word that doesn't fit starts a new line, but a word alone on a
                // line stays even if wider than w. Example: w=100, curW=70, gap 5 and word 30
                // gives 105 > 100, so flush.
                if (cur.Count > 0 && curW + gap + rw.W > w) flush(false);
                // After a flush the line is empty, so the gap just measured is dropped.
                gap = cur.Count == 0 ? 0f : gap;
                curW += gap + rw.W;
                cur.Add(rw);
            }
            // The paragraph's final line counts as last unless FlowMore is set and this is the
            // final paragraph.
            flush(!t.FlowMore || pidx != paras.Length - 1);
            pos += p.Length + 1;
        }
        double total = 0;
        List<double> lsz = new List<double>(), lasc = new List<double>(), lsb = new List<double>();
        List<ParaFmt> pfs = t.ShownParas;
        for (int i = 0; i < lineData.Count; i++)
        {
            var kv = lineData[i];
            double maxSize = 0, asc = 0;
            foreach (RWord rw in kv.Key) foreach (Eff e in rw.Effs) { maxSize = Math.Max(maxSize, e.Size); asc = Math.Max(asc, e.Asc); }
            // A line with no segments (an empty paragraph) takes the base style's size and ascent.
            if (maxSize <= 0) { maxSize = b.Size; asc = b.Asc; }
            ParaFmt pf = t.ParaOf(pfs, lineParaIdx[i]);
            double ls = (pf != null && pf.LineSp > 0) ? pf.LineSp : t.LineSp;
            bool first = (i == 0 || lineParaIdx[i - 1] != lineParaIdx[i]);
            // Space-before applies only on a paragraph's first line and never on the first
            // paragraph.
            double sb = (pf != null && first && lineParaIdx[i] > 0) ? pf.SpaceBefore : 0;
            lsz.Add(maxSize * ls); lasc.Add(asc); lsb.Add(sb);
            total += maxSize * ls + sb;
        }
        L.Height = total;
        double yOff = 0;
        // With AutoH the block starts at the top. Otherwise VAlign 1 centres it in H and 2
        // bottom-aligns it; the offset goes negative when the text is taller than H.
        if (!t.AutoH)
        {
            if (t.VAlign == 1) yOff = (t.H - L.Height) / 2.0;
            else if (t.VAlign == 2) yOff = (t.H - L.Height);
        }
        double y = yOff;
        for (int i = 0; i < lineData.Count; i++)
        {
            y += lsb[i];
            ParaFmt pf = t.ParaOf(pfs, lineParaIdx[i]);
            int align = (pf != null && pf.Align >= 0) ? pf.Align : t.Align;
            List<RWord> cur = lineData[i].Key;
            bool last = lineData[i].Value;
            TextLine ln = new TextLine { Segs = new List<TextSeg>(), Start = lineStarts[i] };
            List<float> gaps = new List<float>();
            float tw = 0;
            for (int k = 0; k < cur.Count; k++)
            {
                float g = k == 0 ? 0 : Width(" ", cur[k].SpaceBefore.Fam, cur[k].SpaceBefore.Style, cur[k].SpaceBefore.Size, cur[k].SpaceBefore.Track);
                gaps.Add(g); tw += g + cur[k].W;
            }
            float extra = 0;
            // Justify (align 3) shares the leftover width evenly across gaps, except on a last
            // line or a one-word line. Example: w=200, tw=170 and 4 words give 10 extra per gap.
            if (align == 3 && !last && cur.Count > 1) extra = (float)Math.Max(0, (w - tw) / (cur.Count - 1));
            float x0 = align == 1 ? (float)((t.W - tw) / 2.0) : align == 2 ? (float)(t.W - tw) : 0f;
            float x = x0;
            // build per-char X table
            StringBuilder sb0 = new StringBuilder();
            float[] cx = null; int lc = 0;
            // cx has one slot per character from the line start to the end of its last word, plus
            // a closing slot; slots stay NaN until they are filled.
            if (WantCX && cur.Count > 0)
            {
                RWord lw = cur[cur.Count - 1];
                lc = Math.Max(0, lw.Start + lw.Segs.Sum(q => q.Text.Length) - ln.Start);
                cx = new float[lc + 1];
                for (int i2 = 0; i2 < cx.Length; i2++) cx[i2] = float.NaN;
            }
            for (int k = 0; k < cur.Count; k++)
            {
                float gap = gaps[k] + (k > 0 ? extra : 0);
                float wordX0 = x;
                x += gap;
                if (k > 0) sb0.Append(' ');
                // The space before this word gets the X where the previous word ended.
                if (cx != null && k > 0) { int i3 = cur[k].Start - 1 - ln.Start; if (i3 >= 0 && i3 < lc) cx[i3] = wordX0; }
                int sti = 0;
                foreach (TextSeg src in cur[k].Segs)
                {
                    // Each segment is lowered by how much its ascent falls short of the line's
                    // tallest ascent, so mixed sizes share one baseline.
                    TextSeg sg = new TextSeg { Text = src.Text, Fam = src.Fam, Style = src.Style, Size = src.Size, Track = src.Track, Fill = src.Fill, Underline = src.Underline, W = src.W, X = x, Y = (float)(y + (lasc[i] - AscOf(src))) };
                    ln.Segs.Add(sg);
                    if (cx != null)
                    {
                        for (int l = 0; l < src.Text.Length; l++)
                        {
                            int gi = cur[k].Start + sti + l - ln.Start;
                            // A character's X is the segment's X plus the measured width of the
                            // characters before it in that segment.
                            if (gi >= 0 && gi < lc) cx[gi] = l == 0 ? x : x + Width(src.Text.Substring(0, l), src.Fam, src.Style, src.Size, src.Track);
                        }
                    }
                    sti += src.Text.Length;
                    x += src.W;
                    sb0.Append(src.Text);
                }
            }
            if (cx != null)
            {
                cx[lc] = x;
                // Scanning backwards, any unfilled slot takes the next slot's value, so the
                // closing slot's line-end X fills the trailing gaps.
                for (int i3 = lc - 1; i3 >= 0; i3--) if (float.IsNaN(cx[i3])) cx[i3] = cx[i3 + 1];
                ln.CX = cx; ln.Len = lc;
            }
            // W holds the width without justification extra; X is the alignment origin.
            ln.Text = sb0.ToString(); ln.W = tw; ln.X = x0; ln.Y = (float)y;
            L.Lines.Add(ln);
            y += lsz[i];
        }
        return L;
    }
    /// <summary>
    /// Same ascent formula and 0.9 fallback as MakeEff, read from a segment.
    /// </summary>
    private static double AscOf(TextSeg s)
    {
        try { return s.Size * s.Fam.GetCellAscent(s.Style) / s.Fam.GetEmHeight(s.Style); } catch { return s.Size * 0.9; }
    }
    /// <summary>
    /// Flat layouts give one part with the object's fill. Rich layouts start a new part whenever a
    /// segment's fill is a different object by reference, so equal fills held in separate objects
    /// still split.
    /// </summary>
    public static List<TextPart> Parts(TextObj t, TextLayout L)
    {
        List<TextPart> outs = new List<TextPart>();
        if (!L.Rich) { outs.Add(new TextPart { Path = ToPath(t, L), Fill = t.Fill }); return outs; }
        TextPart cur = null;
        StringFormat sf = new StringFormat(StringFormat.GenericTypographic)
        { FormatFlags = StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap };
        foreach (TextLine ln in L.Lines)
            foreach (TextSeg sg in ln.Segs)
            {
                if (cur == null || !object.ReferenceEquals(cur.Fill, sg.Fill)) { cur = new TextPart { Path = new GraphicsPath(FillMode.Winding), Fill = sg.Fill }; outs.Add(cur); }
                // Without tracking the whole segment is added at once. With tracking each
                // character goes at an X advanced by its own width plus the tracking amount.
                if (Math.Abs(sg.Track) < 1e-6)
                    cur.Path.AddString(sg.Text, sg.Fam, (int)sg.Style, (float)sg.Size, new PointF(sg.X, sg.Y), sf);
                else
                {
                    float x = sg.X;
                    foreach (char ch in sg.Text)
                    {
                        cur.Path.AddString(ch.ToString(), sg.Fam, (int)sg.Style, (float)sg.Size, new PointF(x, sg.Y), sf);
                        x += Width(ch.ToString(), sg.Fam, sg.Style, sg.Size, sg.Track);
                    }
                }
                // The underline is a rectangle 1.05 sizes below the segment's top, size/16 thick
                // but at least half a pixel.
                if (sg.Underline) cur.Path.AddRectangle(new RectangleF(sg.X, (float)(sg.Y + sg.Size * 1.05), sg.W, (float)Math.Max(0.5, sg.Size / 16.0)));
            }
        sf.Dispose();
        return outs;
    }
    /// <summary>
    /// A shared 1x1 surface used only for measuring; its Graphics is created on the first call and
    /// reused by every Width call.
    /// </summary>
    private static Bitmap mb = new Bitmap(1, 1);
    private static Graphics mg;
    private static Graphics MG()
    {
        if (mg == null) { mg = Graphics.FromImage(mb); mg.TextRenderingHint = TextRenderingHint.AntiAlias; }
        return mg;
    }
    /// <summary>
    /// If the constructor throws for a name, the generic sans-serif family is used.
    /// </summary>
    public static FontFamily Fam(string name)
    {
        try { return new FontFamily(name); } catch { return FontFamily.GenericSansSerif; }
    }
    /// <summary>
    /// Null text becomes empty. CharStyles expects the digits produced here where the tokens were.
    /// </summary>
    public static string Resolve(string text, int page, int pages)
    {
        return (text ?? "").Replace("{p}", page.ToString()).Replace("{n}", pages.ToString());
    }
    /// <summary>
    /// Measures in pixels with typographic format, so trailing spaces count and nothing wraps, then
    /// adds the tracking once per character. Example: "abc" with track 2 adds 6. A Font is created
    /// and disposed on every call.
    /// </summary>
    private static float Width(string s, FontFamily fam, FontStyle st, double size, double track)
    {
        if (s.Length == 0) return 0;
        using (Font f = new Font(fam, (float)size, st, GraphicsUnit.Pixel))
        using (StringFormat sf = new StringFormat(StringFormat.GenericTypographic)
                { FormatFlags = StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap })
            return MG().MeasureString(s, f, 100000, sf).Width + (float)(track * s.Length);
    }
    public static TextLayout Compute(TextObj t, string text)
    {
        // Per-span styling, justified alignment or paragraph formats use
        // the rich engine — the flat path below never sees those.
        if (t.ShownSpans.Count > 0 || t.Align == 3 || t.ShownParas.Count > 0) return ComputeRich(t, text);
        // Flat engine: lines keep their raw text including spaces, and each line is exactly size
        // times LineSp tall.
        TextLayout L = new TextLayout();
        L.Style = (t.Bold ? FontStyle.Bold : 0) | (t.Italic ? FontStyle.Italic : 0);
        if (t.Underline) L.Style |= FontStyle.Underline;
        L.Family = Fam(t.Font);
        // If the bold/italic combination is unavailable, only the underline bit is kept.
        if (!L.Family.IsStyleAvailable(L.Style & ~FontStyle.Underline)) L.Style = L.Style & FontStyle.Underline;
        double size = Math.Max(1, t.Size);
        double lineH = size * t.LineSp;
        double w = Math.Max(1, t.W);
        int pos = 0;
        string[] paras = text.Replace("\r", "").Split('\n');
        foreach (string p in paras)
        {
            string[] wordsArr = p.Split(' ');
            // The wrap re-measures the whole candidate line. off counts how far into the paragraph
            // the new line starts, including the one space used at each break. Example: "aa bb"
            // breaking before "bb" gives off 3.
            string cur = ""; int curStart = pos; int off = 0;
            Action flush = () =>
            {
                // W measures the text without trailing spaces, so alignment ignores them, while
                // Text keeps them.
                L.Lines.Add(new TextLine { Text = cur, W = Width(cur.TrimEnd(), L.Family, L.Style, size, t.Track), Start = curStart });
            };
            for (int k = 0; k < wordsArr.Length; k++)
            {
                string test = cur.Length == 0 ? wordsArr[k] : cur + " " + wordsArr[k];
                if (cur.Length > 0 && Width(test, L.Family, L.Style, size, t.Track) > w) { flush(); off += cur.Length + 1; curStart = pos + off; cur = wordsArr[k]; }
                else cur = test;
            }
            flush();
            pos += p.Length + 1;
        }
        L.Height = L.Lines.Count * lineH;
        double y0 = 0;
        if (!t.AutoH)
        {
            if (t.VAlign == 1) y0 = (t.H - L.Height) / 2.0;
            else if (t.VAlign == 2) y0 = (t.H - L.Height);
        }
        for (int i = 0; i < L.Lines.Count; i++)
        {
            TextLine ln = L.Lines[i];
            ln.Y = (float)(y0 + i * lineH);
            ln.X = t.Align == 1 ? (float)((t.W - ln.W) / 2.0)
                 : t.Align == 2 ? (float)(t.W - ln.W) : 0f;
            if (WantCX)
            {
                // One entry per character plus one, each equal to the line X plus the measured
                // width of that prefix.
                ln.Len = ln.Text.Length;
                ln.CX = new float[ln.Len + 1];
                for (int j = 0; j <= ln.Len; j++)
                    ln.CX[j] = ln.X + (j == 0 ? 0f : Width(ln.Text.Substring(0, j), L.Family, L.Style, size, t.Track));
            }
        }
        return L;
    }
    /// <summary>
    /// Rich layouts merge every fill part into one path and dispose the parts. Flat layouts add
    /// each trimmed line and skip blank ones.
    /// </summary>
    public static GraphicsPath ToPath(TextObj t, TextLayout L)
    {
        if (L.Rich)
        {
            GraphicsPath outGp = new GraphicsPath {FillMode=FillMode.Winding};
            foreach (TextPart p in Parts(t, L)) { outGp.AddPath(p.Path, false); p.Path.Dispose(); }
            return outGp;
        }
        GraphicsPath gp = new GraphicsPath {FillMode=FillMode.Winding};
        double size = Math.Max(1, t.Size);
        StringFormat sf = new StringFormat(StringFormat.GenericTypographic)
        { FormatFlags = StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap };
        FontStyle st = L.Style & ~FontStyle.Underline;  // underline is drawn as a rectangle
        foreach (TextLine ln in L.Lines)
        {
            string txt = ln.Text.TrimEnd();
            if (txt.Length == 0) continue;
            if (Math.Abs(t.Track) < 1e-6) gp.AddString(txt, L.Family, (int)st, (float)size, new PointF(ln.X, ln.Y), sf);
            else
            {
                float x = ln.X;
                foreach (char ch in txt)
                {
                    string s = ch.ToString();
                    // With tracking, spaces add no outline but still advance x.
                    if (ch != ' ') gp.AddString(s, L.Family, (int)st, (float)size, new PointF(x, ln.Y), sf);
                    x += Width(s, L.Family, st, size, t.Track);
                }
            }
            // The underline spans the trimmed line width, with the same offset and thickness as in
            // Parts.
            if ((L.Style & FontStyle.Underline) != 0)
                gp.AddRectangle(new RectangleF(ln.X, (float)(ln.Y + size * 1.05), ln.W, (float)Math.Max(0.5, size / 16.0)));
        }
        sf.Dispose();
        return gp;
    }
}
