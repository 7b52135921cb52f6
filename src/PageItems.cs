/*
 * Defines the page data model: text frames, images, groups and pages, each able to copy itself,
 * clone itself and convert to and from dictionary form through the Js helpers. TextObj keeps its
 * character styles as spans over Text and its paragraph styles keyed by paragraph index. SetText,
 * StyleRange and StylePara keep both lists aligned as the text or styling changes, and drop
 * entries that hold only default style. A flow overlay (FlowText, FlowSpans, FlowParas) replaces
 * what is shown and measured, and Overflows caches its layout result under a signature string.
 * GroupObj keeps its children in page coordinates and refits its own box after each transform.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
    // ====================================================================
    //  MODELLO DATI
    // ====================================================================

    // ---- Oggetti ----
    class TextObj : Obj
    {
        /// <summary>
        /// Entries are matched by Idx. StylePara and SetText keep this list sorted by Idx and free
        /// of default-only entries.
        /// </summary>
        public List<ParaFmt> Paras = new List<ParaFmt>(); // formattazione PER PARAGRAFO
        // Al paragrafo appartengono i caratteri fino al successivo "\n" compreso.
        // Il testo è tutto in `Text`; il flusso è un overlay di LETTURA (ShownText).
        public string FlowText; public string FlowSig; public List<TextSpan> FlowSpans;
        public bool FlowMore; public int FlowOff;
        public List<ParaFmt> FlowParas;
        /// <summary>
        /// Cache for Overflows: the last signature and the result computed for it.
        /// </summary>
        private string ovSig; private bool ovVal;
        /// <summary>
        /// Falls back to Paras unless both FlowText and FlowParas are set.
        /// </summary>
        public List<ParaFmt> ShownParas { get { return FlowText != null && FlowParas != null ? FlowParas : Paras; } }
        /// <summary>
        /// Linear search that returns the first entry with a matching Idx, or null. It takes the
        /// list as a parameter, so it can search Paras or FlowParas.
        /// </summary>
        public ParaFmt ParaOf(List<ParaFmt> list, int idx)
        { foreach (ParaFmt p in list) if (p.Idx == idx) return p; return null; }
        /// <summary>
        /// Finds or creates the entry for the paragraph and applies set to it. The list is then
        /// rebuilt, so an entry that ends up default, such as one set back to left alignment,
        /// disappears rather than lingering.
        /// </summary>
        public void StylePara(int idx, Action<ParaFmt> set)
        {
            ParaFmt f = ParaOf(Paras, idx);
            if (f == null) { f = new ParaFmt { Idx = idx }; Paras.Add(f); }
            set(f);
            Paras = Paras.Where(x => !x.IsDefault).OrderBy(x => x.Idx).ToList();
        }
        // ---- Overflow ---------------------------------------------------
        // Il flusso si ricalcola da testo + riquadro, e solo se la firma
        // (testo, geometria, stili) è cambiata.
        public bool Overflows()
        {
            // AutoH senza riquadro concatenato → l'oggetto cresce: niente overflow.
            if (AutoH && NextId == 0) return false;
            // Measures the overlay text when a flow is present, so a linked frame is judged on its
            // own share of the text.
            string t = ShownText;
            // Whitespace-only text returns false before the cache is touched.
            if (t.Trim().Length == 0) return false;
            // Firma: testo + geometria + corpo + TUTTI gli stili (carattere, paragrafo).
            // Ricalcolo solo se cambia DAVVERO una di queste cose.
            string sig = t + "|" + W + "|" + H + "|" + Size + "|" + Font + "|" +
                Bold + Italic + Align + LineSp + Track + "|" +
                ShownSpans.Count + "|" + ShownParas.Count + "|" +
                Js.Write(ShownSpans.Select(x => (object)x.ToObj()).ToList()) +
                Js.Write(ShownParas.Select(x => (object)x.ToObj()).ToList());
            // The signature includes the serialized spans and paragraph formats, so any style edit
            // forces a fresh layout, while repeated calls with nothing changed skip it.
            if (sig == ovSig) return ovVal;
            ovSig = sig;
            // Simula il flusso SENZA allineamento verticale né auto-grow,
            // contro la sola altezza del riquadro.
            TextObj c = (TextObj)Clone();
            // With no vertical alignment and no auto-grow, the layout height is the natural height
            // of the text, not a value stretched or shifted to fit the frame.
            c.VAlign = 0;
            c.AutoH = false;
            c.FlowText = FlowText;      // ShownText deve vedere l'overlay
            c.FlowSpans = FlowSpans;
            c.FlowParas = FlowParas;
            TextLayout lt = TextLayout.Compute(c,
                TextLayout.Resolve(t, 1, 1));
            // One point of tolerance: with H = 100, a layout height of 100.8 is not overflow but
            // 101.5 is.
            ovVal = lt.Height > H + 1;
            return ovVal;
        }
        /// <summary>
        /// Counts the newlines before charPos in Text, not in ShownText. For "ab\ncd", position 2
        /// (the newline itself) gives 0 and position 3 gives 1, so a newline belongs to the
        /// paragraph it ends. Positions past the end are clamped, and negative positions give 0.
        /// </summary>
        public int ParaIndexAt(int charPos)
        {
            string t = Text ?? "";
            int para = 0;
            for (int i = 0; i < Math.Min(charPos, t.Length); i++) if (t[i] == '\n') para++;
            return para;
        }
        // Il TESTO VISIBILE è quello impaginato del flusso, se presente;
        // altrimenti Text.
        public string ShownText { get { return FlowText != null ? FlowText : (Text ?? ""); } }
        /// <summary>
        /// Switches on FlowText alone, unlike ShownParas, which also requires FlowParas.
        /// </summary>
        public List<TextSpan> ShownSpans { get { return FlowText != null ? FlowSpans : Spans; } }
        public override string Type { get { return "text"; } }
        public string Text = "Testo";
        public string Font = "Segoe UI";
        public double Size = 18;
        public PaintDef Fill = PaintDef.Solid(Color.Black);
        public int Align = 0;            // 0 sx · 1 centro · 2 dx · 3 giust.
        public double LineSp = 1.2;
        public double Track = 0;         // spaziatura caratteri
        public int VAlign = 0;           // 0 sopra · 1 centro · 2 sotto
        public bool Bold, Italic, Underline;
        /// <summary>
        /// When true and NextId is 0, Overflows reports no overflow, because the frame grows
        /// instead.
        /// </summary>
        public bool AutoH = true;
        /// <summary>
        /// Zero means no linked frame. ToObj omits the key in that case and ReadSpecific reads it
        /// back as 0.
        /// </summary>
        public int NextId = 0;   // concatena riquadri di testo
        public List<TextSpan> Spans = new List<TextSpan>();  // formattazione parziale (facoltativa)
        /// <summary>
        /// Sizes have a floor of 1: with Size 18, f = 0.5 gives 9, but f = 0.01 gives 1. On spans,
        /// Size 0 and Track NaN act as unset and are left alone. Paragraph formats are not scaled.
        /// </summary>
        public override void ScaleFont(double f)
        {
            Size = Math.Max(1, Size * f);
            Track *= f;
            foreach (TextSpan s in Spans) {
                if (s.Size > 0) s.Size = Math.Max(1, s.Size * f);
                if (!double.IsNaN(s.Track)) s.Track *= f;
            }
        }
        /// <summary>
        /// Casts o to TextObj, so any other type throws. Fill, spans and paragraphs are copied
        /// through their Clone methods; the flow overlay and the overflow cache are not copied.
        /// </summary>
        public override void CopyFrom(Obj o)
        {
            base.CopyFrom(o);
            TextObj t = (TextObj)o;
            Text = t.Text; Font = t.Font; Size = t.Size;
            Bold = t.Bold; Italic = t.Italic; Underline = t.Underline;
            Fill = t.Fill.Clone(); Align = t.Align; LineSp = t.LineSp;
            Track = t.Track; VAlign = t.VAlign; AutoH = t.AutoH; NextId = t.NextId;
            Spans = t.Spans.Select(s => s.Clone()).ToList();
            Paras = t.Paras.Select(p => p.Clone()).ToList();
        }
        /// <summary>
        /// Builds the text-specific fields first, then CopyBase fills in the shared Obj fields on
        /// the new instance.
        /// </summary>
        public override Obj Clone()
        {
            TextObj t = new TextObj
            {
                Text = Text, Font = Font, Size = Size, Bold = Bold, Italic = Italic,
                Underline = Underline, Fill = Fill.Clone(), Align = Align,
                LineSp = LineSp, Track = Track, VAlign = VAlign, AutoH = AutoH, NextId = NextId,
                Spans = Spans.Select(s => s.Clone()).ToList(),
                Paras = Paras.Select(p => p.Clone()).ToList(),
            };
            CopyBase(t);
            return t;
        }
        /// <summary>
        /// NextId, Paras and Spans are written only when non-zero or non-empty. ReadSpecific
        /// restores them as 0 or as empty lists when their keys are absent.
        /// </summary>
        public override Dictionary<string, object> ToObj()
        {
            Dictionary<string, object> d = base.ToObj();
            d["text"] = Text; d["font"] = Font; d["size"] = Js.R(Size);
            d["b"] = Bold; d["i"] = Italic; d["u"] = Underline;
            d["fill"] = Fill.ToObj(); d["al"] = Align; d["ls"] = Js.R(LineSp);
            d["tr"] = Js.R(Track); d["va"] = VAlign; d["auto"] = AutoH;
            if (NextId != 0) d["nx"] = NextId;
            if (Paras.Count > 0) d["paras"] = Paras.Select(p => (object)p.ToObj()).ToList();
            if (Spans.Count > 0) d["spans"] = Spans.Select(s => (object)s.ToObj()).ToList();
            return d;
        }
        /// <summary>
        /// Missing keys fall back to the field initializers' values, except text, which becomes ""
        /// rather than "Testo". Spans that fail to parse or have no length are dropped, and Paras
        /// is not re-sorted here.
        /// </summary>
        protected override void ReadSpecific(Dictionary<string, object> d)
        {
            Text = Js.Str(Js.Get(d, "text"), "");
            Font = Js.Str(Js.Get(d, "font"), "Segoe UI");
            Size = Js.Num(Js.Get(d, "size"), 18);
            Bold = Js.Bool(Js.Get(d, "b"), false); Italic = Js.Bool(Js.Get(d, "i"), false);
            Underline = Js.Bool(Js.Get(d, "u"), false);
            Fill = PaintDef.FromObj(Js.Get(d, "fill"));
            Align = Js.Int(Js.Get(d, "al"), 0); LineSp = Js.Num(Js.Get(d, "ls"), 1.2);
            Track = Js.Num(Js.Get(d, "tr"), 0); VAlign = Js.Int(Js.Get(d, "va"), 0);
            AutoH = Js.Bool(Js.Get(d, "auto"), true);
            NextId = Js.Int(Js.Get(d, "nx"), 0);
            Paras = new List<ParaFmt>();
            var pa = Js.Arr(Js.Get(d, "paras"));
            if (pa != null) foreach (object o in pa) {
                    ParaFmt pf = ParaFmt.FromObj(o);
                    if (pf != null) Paras.Add(pf);
                }
            Spans = new List<TextSpan>();
            var sa = Js.Arr(Js.Get(d, "spans"));
            if (sa != null) foreach (object o in sa) {
                    TextSpan ts = TextSpan.FromObj(o);
                    if (ts != null && ts.Len > 0) Spans.Add(ts);
                }
        }
        // ---- Sincronizzazione Spans con modifiche al testo -----------
        // Quando il testo cambia il modello di stile va aggiornato di
        // conseguenza, individuando prefisso e suffisso comuni.
        public void SetText(string nt)
        {
            nt = nt ?? "";
            string ot = Text ?? "";
            // Identical text returns early, so spans and paragraph styles are untouched and
            // ClipSpans is not run.
            if (nt == ot) return;
            /* ---- sincronizzazione STILE PARAGRAFO (stessa logica degli span) ----- */
            if (Paras.Count > 0)
            {
                // Finds the common prefix pp and common suffix ss. The suffix is capped at limp -
                // pp so the two never overlap. Example: "ab\ncd" to "ab\nXcd" gives pp = 3, ss =
                // 2, removed "" and added "X".
                int pp = 0, limp = Math.Min(ot.Length, nt.Length);
                while (pp < limp && ot[pp] == nt[pp]) pp++;
                int ss = 0;
                while (ss < limp - pp && ot[ot.Length - 1 - ss] == nt[nt.Length - 1 - ss]) ss++;
                string removed = ot.Substring(pp, ot.Length - pp - ss);
                string added = nt.Substring(pp, nt.Length - pp - ss);
                int atP = 0;
                // atP is the paragraph the edit starts in, counted from the newlines in the
                // unchanged prefix.
                for (int i = 0; i < pp; i++) if (ot[i] == '\n') atP++;
                int delN = removed.Count(ch => ch == '\n'), addN = added.Count(ch => ch == '\n');
                int dP = addN - delN;
                List<ParaFmt> nlist = new List<ParaFmt>();
                // True when the edit begins at the start of a paragraph, either at offset 0 or
                // right after a newline.
                bool sepPrefix = pp == 0 || ot[pp - 1] == '\n';
                foreach (ParaFmt f in Paras)
                {
                    // Una cancellazione di soli a-capo che parte dall'INIZIO di un
                    // paragrafo elimina lo stile dei paragrafi rimossi e sposta a
                    // monte quelli a valle.
                    if (delN > 0 && addN == 0 && sepPrefix) {
                        // Taken when newlines are removed and none are added from a paragraph
                        // start. Example: "a\n\nb" to "a\nb" gives atP = 1 and delN = 1, so
                        // paragraph 1's style is dropped, paragraph 2 becomes 1, and paragraph 0
                        // is kept.
                        if (f.Idx < atP) nlist.Add(f.Clone());
                        else if (f.Idx >= atP + delN) { ParaFmt ny = f.Clone(); ny.Idx -= delN; nlist.Add(ny); }
                        continue;
                    }
                    // Paragraphs up to atP keep their index. When newlines are added, the format
                    // of paragraph atP is copied to each new paragraph atP+1 through atP+dP, so
                    // splitting a centered paragraph leaves both halves centered.
                    if (f.Idx <= atP) { nlist.Add(f.Clone()); if (dP > 0 && f.Idx == atP) for (int k = 1; k <= dP; k++) { ParaFmt nc = f.Clone(); nc.Idx = atP + k; nlist.Add(nc); } }
                    else {
                        // A net loss of paragraphs drops indices atP+1 through atP-dP. Example:
                        // atP = 1 and dP = -2 drop 2 and 3, and 4 becomes 2.
                        if (dP < 0 && f.Idx <= atP - dP) continue;       // paragrafo cancellato
                        ParaFmt nf = f.Clone(); nf.Idx += dP; nlist.Add(nf);
                    }
                }
                Paras = nlist.Where(x => !x.IsDefault).OrderBy(x => x.Idx).ToList();
            }
            // ---- sincronizzazione degli Spans ----------
            if (Spans.Count > 0)
            {
                // The same prefix and suffix split is recomputed for character offsets. oldRange
                // is the length of the replaced text and newRange the length of its replacement.
                int p = 0, limit = Math.Min(ot.Length, nt.Length);
                while (p < limit && ot[p] == nt[p]) p++;
                int sfx = 0;
                while (sfx < limit - p && ot[ot.Length - 1 - sfx] == nt[nt.Length - 1 - sfx]) sfx++;
                int oldRange = ot.Length - p - sfx;
                int newRange = nt.Length - p - sfx;
                List<TextSpan> nlist = new List<TextSpan>();
                foreach (TextSpan s in Spans)
                {
                    int ss = s.Start, se = s.Start + s.Len;
                    // A start before p stays put, and a start at or after the replaced region
                    // shifts by newRange - oldRange. A start inside the region moves to the end of
                    // the new text.
                    int nss = ss < p ? ss : (ss >= p + oldRange ? ss - oldRange + newRange : p + newRange);
                    // An end inside the replaced region snaps back to p, so a span lying wholly
                    // inside a deletion collapses and is dropped by the nse > nss test.
                    int nse = se <= p ? se : (se >= p + oldRange ? se - oldRange + newRange : p);
                    // A span that straddles the whole replacement stretches to cover it. A pure
                    // insertion right at a span's end extends it: span [2,5) plus "xy" inserted at
                    // 5 becomes [2,7), so typing continues the run's style.
                    if (ss < p && se > p + oldRange) nse = se - oldRange + newRange;      // copre la sostituzione
                    else if (se == p && newRange > 0 && oldRange == 0 && ss < se) nse = se + newRange;
                    // altrimenti span tutto a destra o tutto a sinistra → non estendiamo
                    if (nse > nss)
                    {
                        TextSpan ns = s.Clone(); ns.Start = nss; ns.Len = nse - nss; nlist.Add(ns);
                    }
                }
                Spans = nlist;
            }
            Text = nt;
            // Runs after Text is assigned because it trims against the new length. It also drops
            // spans left at default style.
            ClipSpans();
        }
        /// <summary>
        /// Drops spans that start at or past the end of the text, shortens spans that overhang it,
        /// and drops empty or default spans. It shortens the existing span objects in place.
        /// </summary>
        void ClipSpans()
        {
            int tl = (Text ?? "").Length;
            List<TextSpan> o = new List<TextSpan>();
            foreach (TextSpan s in Spans)
            {
                if (s.Start >= tl) continue;
                if (s.Start + s.Len > tl) s.Len = tl - s.Start;
                if (s.Len > 0 && !s.IsDefault) o.Add(s);
            }
            Spans = o;
        }
        // ---- StyleRange: taglia/fonde/applica/merga -------------------
        // - taglia gli span che attraversano i bordi → spezzatura IDEMPOTENTE
        //   (lo stesso size su un sotto-span proprio è un no-op);
        // - riempie i BUCHI delimitati da span già presenti nell'intervallo,
        //   così uno span "grande" non copre un span interno esistente;
        // - applica exclusivamente ai frammenti INTERI dentro l'intervallo;
        // - ordina e unisce i frammenti adiacenti con stile identico.
        public void StyleRange(int start, int len, Action<TextSpan> set)
        {
            // Clamps the range into the text. With length 10, start 8 and len 5 give [8,10); a
            // zero or negative len returns with no change.
            int tl = (Text ?? "").Length;
            start = Math.Max(0, Math.Min(tl, start));
            int end = Math.Max(start, Math.Min(tl, start + len));
            if (end <= start) return;

            List<TextSpan> o = new List<TextSpan>();
            // Spans outside the range are cloned as they are. A span crossing a boundary is split
            // into left, middle and right pieces: [2,8) styled over [4,6) gives [2,4), [4,6) and
            // [6,8). The old Spans list is never mutated.
            foreach (TextSpan s in Spans.OrderBy(x => x.Start))
            {
                int ss = s.Start, se = s.Start + s.Len;
                if (se <= start || ss >= end) { o.Add(s.Clone()); continue; }
                if (ss < start) // parte sinistra oltre il bordo
                {
                    TextSpan l = s.Clone(); l.Start = ss; l.Len = start - ss; o.Add(l);
                }
                TextSpan m = s.Clone(); // parte effettivamente dentro la selezione
                m.Start = Math.Max(ss, start);
                m.Len = Math.Min(se, end) - m.Start;
                o.Add(m);
                if (se > end)  // parte destra oltre il bordo
                {
                    TextSpan r = s.Clone(); r.Start = end; r.Len = se - end; o.Add(r);
                }
            }

            // Riempi i buchi: qualunque intervallo non coperto dentro
            // [start,end) diventa default-style, così lo `set` colpisce solo
            // frammenti interi e NON ricopre accidentalmente span preesistenti.
            List<TextSpan> inner = o.Where(x => x.Start >= start && x.Start + x.Len <= end)
                .OrderBy(x => x.Start).ToList();
            // cur walks through the gaps between the pieces inside the range and fills each with a
            // fresh default span. With range [0,10) and an inner piece [4,6), this adds [0,4) and
            // [6,10). Math.Max keeps cur from moving backwards over overlapping pieces.
            int cur = start;
            foreach (TextSpan x in inner) { if (x.Start > cur) o.Add(new TextSpan { Start = cur, Len = x.Start - cur }); cur = Math.Max(cur, x.Start + x.Len); }
            if (cur < end) o.Add(new TextSpan { Start = cur, Len = end - cur });

            // set runs on every fragment lying wholly inside the range, both the split pieces and
            // the fill-ins, so the whole selection is styled and nothing outside it is.
            foreach (TextSpan x in o)
            {
                if (x.Start >= start && x.Start + x.Len <= end) set(x);
            }

            // Ordina e unisce i frammenti adiacenti con stile identico;
            // i frammenti vuoti o di stile default vengono scartati.
            List<TextSpan> kept = o.Where(x => x.Len > 0 && !x.IsDefault).OrderBy(x => x.Start).ToList();
            // Merges only fragments that touch exactly and have the same style, so bold [0,4) and
            // bold [4,6) become [0,6). The merged objects are clones or new spans, not entries of
            // the old list.
            List<TextSpan> outp = new List<TextSpan>();
            foreach (TextSpan x in kept)
            {
                TextSpan last = outp.Count > 0 ? outp[outp.Count - 1] : null;
                if (last != null && last.Start + last.Len == x.Start && last.SameStyle(x))
                    last.Len += x.Len;
                else outp.Add(x);
            }
            Spans = outp;
        }
    }
    /// <summary>
    /// Holds a reference to an image by ImgId, together with fit mode, zoom and offsets. It adds no
    /// geometry of its own beyond the Obj base.
    /// </summary>
    class ImageObj : Obj
    {
        public string ImgId = "";
        public int Fit = FitMode.Fill;          // 0 stira · 1 contieni · 2 riempi
        public double Zoom = 1;
        public double OffX, OffY;    // offset relativo (0=centrato)
        public override string Type { get { return "image"; } }
        /// <summary>
        /// Casts o to ImageObj, so another type throws. All fields are value copies.
        /// </summary>
        public override void CopyFrom(Obj o)
        {
            base.CopyFrom(o);
            ImageObj m = (ImageObj)o; ImgId = m.ImgId; Fit = m.Fit; Zoom = m.Zoom;
            OffX = m.OffX; OffY = m.OffY;
        }
        public override Obj Clone()
        {
            ImageObj m = new ImageObj
            {
                ImgId = ImgId, Fit = Fit, Zoom = Zoom,
                OffX = OffX, OffY = OffY
            };
            CopyBase(m);
            return m;
        }
        public override Dictionary<string, object> ToObj()
        {
            Dictionary<string, object> d = base.ToObj();
            d["img"] = ImgId; d["fit"] = Fit; d["zoom"] = Js.R(Zoom);
            d["ox"] = Js.R(OffX); d["oy"] = Js.R(OffY);
            return d;
        }
        /// <summary>
        /// Missing keys fall back to the same values as the field initializers: FitMode.Fill, zoom
        /// 1 and offsets 0.
        /// </summary>
        protected override void ReadSpecific(Dictionary<string, object> d)
        {
            ImgId = Js.Str(Js.Get(d, "img"), "");
            Fit = Js.Int(Js.Get(d, "fit"), FitMode.Fill);
            Zoom = Js.Num(Js.Get(d, "zoom"), 1);
            OffX = Js.Num(Js.Get(d, "ox"), 0); OffY = Js.Num(Js.Get(d, "oy"), 0);
        }
    }
    // Gruppo: compone oggetti come un blocco. I figli tengono COORDINATE ASSOLUTE
    // (pagina); il gruppo memorizza bounds calcolati e i figli per se.
    // Le trasformazioni del gruppo le ripetono geometricamente, così selezione,
    // handle e export restano tutti uguali agli oggetti singoli.
    class GroupObj : Obj
    {
        /// <summary>
        /// Children keep page coordinates, so each child can be drawn or exported without knowing
        /// about the group.
        /// </summary>
        public List<Obj> Kids = new List<Obj>();
        public override string Type { get { return "group"; } }
        public override Obj Clone()
        {
            // Deep-clones every child, so the copy shares no objects with the original.
            GroupObj g = new GroupObj { Kids = Kids.Select(k => k.Clone()).ToList() };
            CopyBase(g); return g;
        }
        /// <summary>
        /// Forwards to each child; the group has no font of its own.
        /// </summary>
        public override void ScaleFont(double f) { foreach (Obj k in Kids) k.ScaleFont(f); }
        public override void CopyFrom(Obj o)
        {
            base.CopyFrom(o);
            Kids = ((GroupObj)o).Kids.Select(k => k.Clone()).ToList();
        }
        /// <summary>
        /// The box becomes the union of the children's bounds. Rotation and flips are reset because
        /// the children already carry their own. An empty group keeps its old box. A nested group
        /// refits itself first, through its own PageBounds.
        /// </summary>
        public void Refit()
        {
            if (Kids.Count == 0) return;
            RectangleF b = Kids.Select(k => k.PageBounds()).Aggregate(RectangleF.Union);
            X = b.X; Y = b.Y; W = b.Width; H = b.Height;
            // Quando un gruppo cambia scalatura riorganizziamo solo la bounding box;
            // il contenuto è già stato trasformato da ScaleAbout/SetSize.
            Rot = 0; FlipH = FlipV = false;
        }
        /// <summary>
        /// Refits on every call, so the returned box is current, but the call also overwrites X, Y,
        /// W and H.
        /// </summary>
        public override RectangleF PageBounds()
        { Refit(); return new RectangleF((float)X, (float)Y, (float)W, (float)H); }
        /// <summary>
        /// Shifts the children and the group's box by the same amount without a refit, since a
        /// translation keeps the union aligned.
        /// </summary>
        public override void Move(double dx, double dy)
        {
            foreach (Obj k in Kids) k.Move(dx, dy);
            X += dx; Y += dy;
        }
        public override void ScaleAbout(double cx, double cy, double sx, double sy)
        {
            foreach (Obj k in Kids) k.ScaleAbout(cx, cy, sx, sy);
            Refit();
        }
        public override void RotateAbout(double cx, double cy, double deg)
        {
            foreach (Obj k in Kids) k.RotateAbout(cx, cy, deg);
            Refit();
        }
        public override void SetSize(double w, double h)
        {
            Refit();
            // Scale factors come from the freshly refit box and are anchored at its top-left
            // corner. W = 100 and w = 150 give sx = 1.5. A size at or below 1e-6 gives a factor of
            // 1, which avoids dividing by zero.
            double sx = W > 1e-6 ? w / W : 1, sy = H > 1e-6 ? h / H : 1;
            foreach (Obj k in Kids) k.ScaleAbout(X, Y, sx, sy);
            Refit();
        }

        public override Dictionary<string, object> ToObj()
        {
            Dictionary<string, object> d = base.ToObj();
            d["kids"] = Kids.Select(k => (object)k.ToObj()).ToList();
            return d;
        }
        /// <summary>
        /// Each child is rebuilt through Obj.FromObj, and entries that come back null are skipped.
        /// The box is not refit here.
        /// </summary>
        protected override void ReadSpecific(Dictionary<string, object> d)
        {
            Kids = new List<Obj>();
            var ka = Js.Arr(Js.Get(d, "kids"));
            if (ka != null) foreach (object o in ka) {
                    Obj k = Obj.FromObj(Js.Obj(o));
                    if (k != null) Kids.Add(k);
                }
        }
    }
    /// <summary>
    /// One ruler guide: the Vertical flag plus a position.
    /// </summary>
    class Guide { public bool Vertical; public double Pos; }

    class Page
    {
        /// <summary>
        /// A4 size in points. FromObj uses the same numbers as defaults.
        /// </summary>
        public double W = 595.276, H = 841.89;          // default A4 (punti)
        public List<Obj> Items = new List<Obj>();
        public List<Guide> Guides = new List<Guide>();
        public double MTop = 36, MBottom = 36, MLeft = 36, MRight = 36;
        public int Cols = 1; public double Gutter = 12;
        public Color Bg = Color.White;
        public bool UseMaster = true;
        public int MasterIdx;            // indice della pagina mastro
        public string Name = "";
        public bool FromEditablePdf;     // importata da PDF in modo editabile
        public int Dt = 500;               // transizione
        public int Ease;

        /// <summary>
        /// Items and guides are deep copies. The remaining fields are value copies.
        /// </summary>
        public Page Clone()
        {
            Page p = new Page { W = W, H = H, MTop = MTop, MBottom = MBottom, MLeft = MLeft,
                MRight = MRight, Cols = Cols, Gutter = Gutter, Bg = Bg, UseMaster = UseMaster,
                MasterIdx = MasterIdx, Name = Name, FromEditablePdf = FromEditablePdf, Dt = Dt, Ease = Ease };
            p.Items = Items.Select(i => i.Clone()).ToList();
            p.Guides = Guides.Select(g => new Guide { Vertical = g.Vertical, Pos = g.Pos }).ToList();
            return p;
        }
        /// <summary>
        /// Each guide is written as a two-element array: 1 or 0 for vertical, then the position.
        /// </summary>
        public object ToObj()
        {
            return new Dictionary<string, object> {
                { "w", Js.R(W) }, { "h", Js.R(H) }, { "mt", MTop }, { "mb", MBottom },
                { "ml", MLeft }, { "mr", MRight }, { "cols", Cols }, { "gut", Gutter },
                { "bg", Js.Col(Bg) }, { "master", UseMaster }, { "mi", MasterIdx }, { "name", Name }, { "editablePdf", FromEditablePdf },
                { "dt", Dt },
                { "ease", Ease },
                { "guides", Guides.Select(g => (object)new object[] { g.Vertical ? 1 : 0, Js.R(g.Pos) }).ToList() },
                { "items", Items.Select(i => (object)i.ToObj()).ToList() }
            };
        }
        /// <summary>
        /// Each key falls back to the matching field initializer when absent, so a sparse
        /// dictionary still yields a usable page.
        /// </summary>
        public static Page FromObj(object o)
        {
            Dictionary<string, object> m = Js.Obj(o); Page p = new Page();
            p.W = Js.Num(Js.Get(m, "w"), 595.276); p.H = Js.Num(Js.Get(m, "h"), 841.89);
            p.MTop = Js.Num(Js.Get(m, "mt"), 36); p.MBottom = Js.Num(Js.Get(m, "mb"), 36);
            p.MLeft = Js.Num(Js.Get(m, "ml"), 36); p.MRight = Js.Num(Js.Get(m, "mr"), 36);
            p.Cols = Js.Int(Js.Get(m, "cols"), 1); p.Gutter = Js.Num(Js.Get(m, "gut"), 12);
            p.Bg = Js.ColOf(Js.Get(m, "bg"), Color.White);
            p.UseMaster = Js.Bool(Js.Get(m, "master"), true);
            p.MasterIdx = Js.Int(Js.Get(m, "mi"), 0);
            p.Name = Js.Str(Js.Get(m, "name"), "");
            p.FromEditablePdf = Js.Bool(Js.Get(m, "editablePdf"), false);
            p.Dt = Js.Int(Js.Get(m, "dt"), 500);
            p.Ease = Js.Int(Js.Get(m, "ease"), 0);
            // Backward-compatible: older Composer PDF pages had no explicit flag,
            // but their generated master names always end in real page numbers.
            int pdfNum;
            // Applies only when the editablePdf key is absent. The name must be "PDF " followed by
            // a positive integer: "PDF 3" sets the flag, while "PDF 0" or "PDF cover" leaves it
            // false.
            if (Js.Get(m, "editablePdf") == null && p.Name.StartsWith("PDF ") &&
                int.TryParse(p.Name.Substring(4), out pdfNum) && pdfNum > 0)
                p.FromEditablePdf = true;
            var ga = Js.Arr(Js.Get(m, "guides"));
            // A guide is vertical when its first element is greater than 0; the second element is
            // its position.
            if (ga != null) foreach (object t in ga) { var a = Js.Arr(t); p.Guides.Add(new Guide { Vertical = Js.Num(a[0], 0) > 0, Pos = Js.Num(a[1], 0) }); }
            var ia = Js.Arr(Js.Get(m, "items"));
            if (ia != null) foreach (object t in ia) {
                    // Items whose dictionary does not produce an object are skipped, so one
                    // unreadable item does not drop the page.
                    Obj b = Obj.FromObj(Js.Obj(t));
                    if (b != null) p.Items.Add(b);
                }
            return p;
        }
    }
