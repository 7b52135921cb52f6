using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;

// Shared text flow across pages. A chain of linked text boxes shows the
// head's text: each box takes what fits, and the rest continues into the
// next box of the chain, which may sit on another page.
internal static class ThreadFlow
{
  // Every text box across ALL pages in reading order, plus indexes so that
  // resolving a chain is O(1) instead of a scan per hop.
  private class Index
  {
    public List<TextObj> All = new List<TextObj>();
    /// <summary>
    /// One id-to-box map per page, in page order, so PerPage[i] belongs to page i.
    /// </summary>
    public List<Dictionary<int, TextObj>> PerPage = new List<Dictionary<int, TextObj>>();
    public Dictionary<TextObj, int> PageOf = new Dictionary<TextObj, int>();
    public Dictionary<int, TextObj> Global = new Dictionary<int, TextObj>();
    public HashSet<TextObj> HasPrev = new HashSet<TextObj>();
    /// <summary>
    /// Prev records only the first predecessor in reading order; HasPrev holds the same keys.
    /// </summary>
    public Dictionary<TextObj, TextObj> Prev = new Dictionary<TextObj, TextObj>();
    // A continuation target is looked up on the box's own page first; the
    // global map is only the fallback.
    public TextObj Next(TextObj a)
    {
      if (a.NextId == 0) return null;
      TextObj t;
      // A match on the box's own page wins over the global one, so equal ids on different pages
      // resolve to the nearer box. A box pointing at itself ends the chain.
      if (!PerPage[PageOf[a]].TryGetValue(a.NextId, out t) && !Global.TryGetValue(a.NextId, out t)) return null;
      return object.ReferenceEquals(t, a) ? null : t;
    }
  }

  private static Index Build(Doc d)
  {
    var ix = new Index();
    for (int i = 0; i < d.Pages.Count; i++)
    {
      var pm = new Dictionary<int, TextObj>();
      foreach (var t in Doc.Flatten(d.Pages[i].Items).OfType<TextObj>())
      {
        ix.All.Add(t);
        ix.PageOf[t] = i;
        if (t.Id > 0)
        {
          pm[t.Id] = t; // within a page: the last box with this id wins
          if (!ix.Global.ContainsKey(t.Id)) ix.Global[t.Id] = t; // across pages: the first one is kept
        }
      }
      ix.PerPage.Add(pm);
    }
    foreach (var t in ix.All)
    {
      var n = ix.Next(t);
      // HasPrev.Add fails for a box that already has a predecessor, so when several boxes point at
      // one target, only the earliest in reading order is recorded.
      if (n != null && ix.HasPrev.Add(n)) ix.Prev[n] = t;
    }
    return ix;
  }

  private static List<TextObj> ChainFrom(Index ix, TextObj head)
  {
    // The seen set stops the walk if the links loop back.
    var seen = new HashSet<TextObj> { head };
    var ch = new List<TextObj> { head };
    var t = head;
    for (;;)
    {
      var n = ix.Next(t);
      if (n == null || !seen.Add(n)) break;
      ch.Add(n);
      t = n;
    }
    return ch;
  }

  public static TextObj Head(Doc d, TextObj t)
  {
    var ix = Build(d);
    if (!ix.PageOf.ContainsKey(t)) return t; // detached copy (clipboard source)
    var seen = new HashSet<TextObj> { t };
    var cur = t;
    TextObj p;
    // Walk back to the head. On a loop, seen stops the walk, and the result is whichever box the
    // walk reached last.
    while (ix.Prev.TryGetValue(cur, out p) && seen.Add(p))
      cur = p;
    return cur;
  }

  public static List<TextObj> Chain(Doc d, TextObj t)
  {
    var ix = Build(d);
    if (!ix.PageOf.ContainsKey(t)) return new List<TextObj> { t };
    var cur = t;
    var seen = new HashSet<TextObj> { t };
    TextObj p;
    while (ix.Prev.TryGetValue(cur, out p) && seen.Add(p))
      cur = p;
    return ChainFrom(ix, cur);
  }

  public static bool IsLinked(Doc d, TextObj t)
  {
    return Chain(d, t).Count > 1;
  }

  // Point `from` at `to`; if `to` already has a predecessor, unlink it there
  // first (a box can only have one predecessor). Returns false when the link
  // would create a cycle (from is already downstream of to).
  public static bool Link(Doc d, TextObj from, TextObj to)
  {
    if (to == null)
    {
      from.NextId = 0;
      Update(d);
      return true;
    }
    // Id 0 means no id and NextId 0 means no link, so a box without an id can be neither source
    // nor target.
    if (object.ReferenceEquals(from, to) || from.Id == 0 || to.Id == 0) return false;
    var ix = Build(d);
    var downstream = ChainFrom(ix, to);
    if (downstream.Contains(from)) return false; // would form a cycle
    TextObj oldPrev;
    // If `to` was already fed by another box, that box loses its link, so `to` keeps a single
    // predecessor.
    if (ix.Prev.TryGetValue(to, out oldPrev) && !object.ReferenceEquals(oldPrev, from))
      oldPrev.NextId = 0;
    from.NextId = to.Id;
    Update(d);
    return true;
  }

  /// <summary>
  /// Captures everything that changes the flow result: the head's text, spans, paragraph and
  /// character style, plus each box's size, vertical alignment and id. Any difference forces a
  /// re-flow.
  /// </summary>
  private static string Sig(List<TextObj> ch)
  {
    var h = ch[0];
    var sb = new StringBuilder();
    sb.Append(Js.Write(h.Paras.Select(p => p.ToObj()).ToList())).Append('~');
    sb.Append(h.Text).Append('|')
      .Append(Js.Write(h.Spans.Select(s => s.ToObj()).ToList())).Append('|')
      .Append(h.Font).Append(h.Size).Append(h.Bold).Append(h.Italic).Append(h.Underline)
      .Append(h.Align).Append(h.LineSp).Append(h.Track).Append(Js.Write(h.Fill.ToObj()));
    foreach (var t in ch) sb.Append('|').Append(t.W).Append(',').Append(t.H).Append(',').Append(t.VAlign).Append(',').Append(t.Id);
    return sb.ToString();
  }

  public static void Update(Doc d)
  {
    var ix = Build(d);
    var inChain = new HashSet<TextObj>();
    foreach (var t0 in ix.All)
    {
      // Only chain heads start a flow; boxes with a predecessor are reached through their head.
      // Boxes that all sit in a loop each have a predecessor, so they are never flowed.
      if (t0.NextId == 0 || ix.HasPrev.Contains(t0)) continue;
      var ch = ChainFrom(ix, t0);
      if (ch.Count < 2)
      {
        // NextId points at a missing box — not a chain
        continue;
      }
      foreach (var t in ch) inChain.Add(t);
      var sig = Sig(ch);
      // The chain is unchanged when every box still carries the signature from the last flow.
      if (ch.All(t => t.FlowSig == sig)) continue;
      Flow(ch);
      foreach (var t in ch) t.FlowSig = sig;
    }
    // links that disappeared
    foreach (var t in ix.All)
    {
      // Boxes outside every chain lose stale flow results; a null FlowSig means they are already
      // clear.
      if (inChain.Contains(t) || t.FlowSig == null) continue;
      t.FlowSig = null;
      t.FlowText = null;
      t.FlowSpans = null;
      t.FlowParas = null;
      t.FlowMore = false;
    }
  }

  private static void Flow(List<TextObj> ch)
  {
    var head = ch[0];
    var full = head.Text ?? "";
    var fspans = head.Spans;
    int start = 0; // next unconsumed char in `full`

    for (int i = 0; i < ch.Count; i++)
    {
      var t = ch[i];
      if (i > 0)
      {
        // Every box in the chain renders in the head's style; only geometry
        // and the text distribution remain per-box.
        t.Font = head.Font; t.Size = head.Size; t.Bold = head.Bold;
        t.Italic = head.Italic; t.Underline = head.Underline; t.Fill = head.Fill.Clone();
        t.Align = head.Align; t.LineSp = head.LineSp; t.Track = head.Track;
      }
      // FlowOff is where this box's text starts within the head's text.
      t.FlowOff = Math.Min(start, full.Length);
      if (start >= full.Length)
      {
        t.FlowText = ""; t.FlowSpans = new List<TextSpan>(); t.FlowParas = new List<ParaFmt>(); t.FlowMore = false;
        continue;
      }
      // text that fits this box
      int end = full.Length;
      // The last box takes all remaining text, even if it overflows.
      if (i < ch.Count - 1)
      {
        // The probe measures the remaining text as a standalone, unrotated box of this box's size.
        // AutoH is off so the height stays fixed.
        var probe = (TextObj)head.Clone();
        probe.NextId = 0; probe.FlowText = null;
        probe.W = t.W; probe.H = t.H; probe.Rot = 0; probe.VAlign = 0; probe.AutoH = false;
        string txt;
        var sp = Slice(full, fspans, start, full.Length, out txt);
        probe.Text = txt; probe.Spans = sp; probe.Paras = SliceParas(full, head.Paras, start, full.Length, txt);
        var lay = TextLayout.Compute(probe, probe.Text);
        int fit = 0;
        for (int li = 0; li < lay.Lines.Count; li++)
        {
          // A line's bottom is the next line's top, or the layout height for the last line. The
          // 0.5 tolerance means that with H=100, a bottom at 100.4 still fits.
          double bot = li + 1 < lay.Lines.Count ? lay.Lines[li + 1].Y : lay.Height;
          if (bot <= t.H + 0.5) fit = li + 1;
          else break;
        }
        // Line starts are offsets into the probe text, which begins at `start`.
        if (fit < lay.Lines.Count)
          end = start + lay.Lines[fit].Start;
      }
      string ftext;
      t.FlowSpans = Slice(full, fspans, start, end, out ftext);
      t.FlowText = ftext;
      t.FlowParas = SliceParas(full, head.Paras, start, end, ftext);
      // More is flagged only when the cut falls inside a paragraph; a cut right after a newline
      // ends cleanly. The end <= 0 test guards full[end - 1].
      t.FlowMore = end < full.Length && (end <= 0 || full[end - 1] != '\n');
      start = end;
      while (start < full.Length && (full[start] == '\n' || full[start] == ' ')) start++;
    }
  }

  // Remap paragraph formats into the flowed slice's local indices.
  private static List<ParaFmt> SliceParas(string full, List<ParaFmt> paras, int from, int to, string text)
  {
    // p0 counts the paragraphs wholly before `from`, that is, the newlines ahead of it.
    int p0 = 0;
    for (int i = 0; i < Math.Min(from, full.Length); i++)
      if (full[i] == '\n') p0++;
    int cnt = text.Count(ch => ch == '\n');
    var res = new List<ParaFmt>();
    foreach (var p in paras)
    {
      int idx = p.Idx - p0;
      // Keeps formats for paragraphs 0..cnt of the slice. For example, when `from` follows two
      // newlines, a format at Idx 3 becomes Idx 1.
      if (idx < 0 || idx > cnt) continue;
      var np = p.Clone(); np.Idx = idx;
      res.Add(np);
    }
    return res;
  }

  private static List<TextSpan> Slice(string full, List<TextSpan> spans, int from, int to, out string text)
  {
    // Trailing newlines and spaces are trimmed, and spans are clipped to the trimmed length.
    text = full.Substring(from, to - from).TrimEnd('\n', ' ');
    var res = new List<TextSpan>();
    foreach (var s in spans)
    {
      // Clip each span to the slice and rebase it. For example, Start 10, Len 8, from 12 and text
      // length 4 give Start 0, Len 4.
      int s0 = Math.Max(s.Start, from), s1 = Math.Min(s.Start + s.Len, from + text.Length);
      if (s1 <= s0) continue;
      var n = s.Clone(); n.Start = s0 - from; n.Len = s1 - s0;
      res.Add(n);
    }
    return res;
  }
}
