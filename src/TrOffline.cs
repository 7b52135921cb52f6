/*
 * Translates text offline with Marian models in the OPUS-MT layout. SpmUnigram parses a
 * SentencePiece model file and splits a sentence into the pieces with the highest total score.
 * OfflineTr maps those pieces to vocabulary ids, runs the encoder once and then the decoder
 * greedily through TrOrt.Run, and joins the generated pieces back into text. Route chooses either
 * a direct model or a two-step path through English. Translate applies that route sentence by
 * sentence within each line. Each model's tokenizer and vocabulary are read from disk once and
 * kept in a lock-guarded cache keyed by model name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

// Unigram SentencePiece: viene scelta la segmentazione che massimizza la somma dei
// punteggi (programmazione dinamica su Viterbi), come fa il modello in fase d'uso.
// Gli spazi vengono normalizzati a ▁ (U+2581) e viene premesso un ▁, come nel training.
internal class SpmUnigram
{
    /// <summary>
    /// Holds only NORMAL and USER_DEFINED pieces. Encode treats any piece missing from this map as
    /// unknown.
    /// </summary>
    readonly Dictionary<string, float> scores = new Dictionary<string, float>();
    /// <summary>
    /// maxLen limits the substring lengths that Encode tries. minScore starts at 0 and can only
    /// fall, so the unknown cost derived from it is at most -10.
    /// </summary>
    int maxLen = 1; float minScore = 0f;

    /// <summary>
    /// Reads the protobuf wire format by hand. Each top-level tag is a varint: its low three bits
    /// give the wire type and the rest give the field number. Length-delimited field 1 entries are
    /// parsed as pieces, and every other field is skipped according to its wire type.
    /// </summary>
    public static SpmUnigram Load(string path)
    {
        SpmUnigram m = new SpmUnigram();
        byte[] d = File.ReadAllBytes(path);
        // ModelProto: 1 = pieces (message), 2 = trainer_spec, 3 = normalizer_spec
        int pos = 0;
        while (pos < d.Length)
        {
            // Example: tag byte 0x0A gives 10 >> 3 = field 1 and 10 & 7 = wire type 2, which is a
            // length-delimited piece record.
            ulong tag = Varint(d, ref pos); int field = (int)(tag >> 3); int wire = (int)(tag & 7);
            if (wire == 2)
            {
                // end marks where this submessage stops, so pos can jump past it no matter how
                // much of it was parsed.
                int len = (int)Varint(d, ref pos); int end = pos + len;
                if (field == 1)
                {
                    // These are the defaults for absent fields: no text, score 0 and type 1. A
                    // record without a type field therefore counts as a normal piece.
                    string piece = null; float sc = 0f; int type = 1; int p = pos;
                    while (p < end)
                    {
                        // Inside a piece record, field 1 is the UTF-8 text, field 2 the 32-bit
                        // float score and field 3 the varint type. An unrecognised wire type ends
                        // the inner loop.
                        ulong t2 = Varint(d, ref p); int f2 = (int)(t2 >> 3); int w2 = (int)(t2 & 7);
                        if (w2 == 2) { int l2 = (int)Varint(d, ref p); if (f2 == 1) piece = Encoding.UTF8.GetString(d, p, l2); p += l2; }
                        else if (w2 == 5) { if (f2 == 2) sc = BitConverter.ToSingle(d, p); p += 4; }
                        else if (w2 == 0) { ulong v = Varint(d, ref p); if (f2 == 3) type = (int)v; }
                        else if (w2 == 1) p += 8; else break;
                    }
                    // 1 = NORMAL, 4 = USER_DEFINED: li usiamo per la segmentazione. Il resto
                    // (controllo, byte, sconosciuto) non apparteneva al testo.
                    if (piece != null && (type == 1 || type == 4))
                    {
                        // A later duplicate overwrites the earlier score. piece.Length counts
                        // UTF-16 code units, the same unit as the Substring lengths that Encode
                        // tries.
                        m.scores[piece] = sc; m.maxLen = Math.Max(m.maxLen, piece.Length);
                        m.minScore = Math.Min(m.minScore, sc);
                    }
                }
                pos = end;
            }
            else if (wire == 0) Varint(d, ref pos);
            else if (wire == 5) pos += 4;
            else if (wire == 1) pos += 8;
            else break;
        }
        return m;
    }

    /// <summary>
    /// Decodes a little-endian base-128 varint. Each byte adds its low seven bits, and a byte with
    /// a clear high bit ends the value. For example, 0xAC 0x02 gives 44 + (2 &lt;&lt; 7) = 300. If
    /// the buffer ends partway through, the bits read so far are returned.
    /// </summary>
    static ulong Varint(byte[] b, ref int pos)
    {
        ulong r = 0; int s = 0;
        while (pos < b.Length) { byte v = b[pos++]; r |= ((ulong)(v & 0x7F)) << s; if ((v & 0x80) == 0) break; s += 7; }
        return r;
    }

    // Segmentazione Unigram con programmazione dinamica (Viterbi). E' la scelta che
    // massimizza la somma dei punteggi; se un pezzo non e' a vocabolario si cede a
    // caratteri singoli, cosi' i byte sconosciuti restano comunque segmentabili.
    public List<string> Encode(string text)
    {
        // NFKC runs first, then every whitespace run collapses to one space. Input made only of
        // whitespace returns an empty list.
        text = Regex.Replace(text.Normalize(NormalizationForm.FormKC), @"\s+", " ").Trim();
        if (text.Length == 0) return new List<string>();
        // Example: "ciao mondo" becomes "▁ciao▁mondo", so word starts match pieces that begin with
        // ▁.
        text = "\u2581" + text.Replace(' ', '\u2581');
        int n = text.Length;
        // best[i] is the highest total score of any segmentation of the first i characters, and
        // from[i] is where its last piece starts. best[0] is 0, and every other position starts
        // unreachable.
        float[] best = new float[n + 1]; int[] from = new int[n + 1];
        for (int i = 1; i <= n; i++) best[i] = float.NegativeInfinity;
        // The fallback cost sits 10 below the lowest vocabulary score, so a one-character fallback
        // step scores lower than any single vocabulary piece.
        float unkCost = minScore - 10f;
        for (int i = 0; i < n; i++)
        {
            if (float.IsNegativeInfinity(best[i])) continue;
            bool any = false;
            // Candidate lengths stop at maxLen or at the end of the text, whichever comes first.
            for (int L = 1; L <= maxLen && i + L <= n; L++)
            {
                string cand = text.Substring(i, L); float sc;
                if (!scores.TryGetValue(cand, out sc)) continue;
                any = true;
                if (best[i] + sc > best[i + L]) { best[i + L] = best[i] + sc; from[i + L] = i; }
            }
            // The fallback applies only when no vocabulary piece starts at i. Every reachable
            // position therefore reaches some later one, so position n is always reached and the
            // backtrack below always ends at 0.
            if (!any && best[i] + unkCost > best[i + 1]) { best[i + 1] = best[i] + unkCost; from[i + 1] = i; }
        }
        // ricostruzione all'indietro
        List<string> outp = new List<string>();
        // Follows from[] from n back to 0, so the pieces are collected last to first.
        for (int i = n; i > 0; i = from[i]) outp.Add(text.Substring(from[i], i - from[i]));
        outp.Reverse();
        // i pezzi non riconosciuti vengono rappresentati come sconosciuto
        for (int i = 0; i < outp.Count; i++) if (!scores.ContainsKey(outp[i])) outp[i] = "<unk>";
        return outp;
    }
}

/// <summary>
/// Maps a language pair to one or two models, caches loaded models, and turns text into sentences
/// passed through TrOrt.
/// </summary>
internal static class OfflineTr
{
    // Una tappa = il modello da usare e un'eventuale intestazione da anteporre al
    // testo (serve per i modelli "uno a molti").
    class Step { public string Model; public string Prefix; public Step(string m, string p) { Model = m; Prefix = p; } }

    /// <summary>
    /// A catalog model named from-to is used when present. Otherwise English to Portuguese uses
    /// en-ROMANCE with the &gt;&gt;pt&lt;&lt; target tag prepended, and Portuguese to English uses
    /// ROMANCE-en with no tag. Any other pair gives null.
    /// </summary>
    static Step StepFor(string a, string b)
    {
        if (TrParts.Catalog.ContainsKey(a + "-" + b)) return new Step(a + "-" + b, "");
        if (a == "en" && b == "pt") return new Step("en-ROMANCE", ">>pt<< ");
        if (a == "pt" && b == "en") return new Step("ROMANCE-en", "");
        return null;
    }

    // Direzione della traduzione: prima di tutto il modello diretto, poi il passaggio
    // obbligato dall'inglese.
    static List<Step> Route(string from, string to)
    {
        if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to) || from == to) return null;
        Step direct = StepFor(from, to);
        if (direct != null) return new List<Step> { direct };
        // Pivoting is tried only when neither side is English. For example, fr to de without an
        // fr-de model becomes fr-en then en-de, and the pair is unsupported if either leg is
        // missing.
        if (from == "en" || to == "en") return null;
        Step a = StepFor(from, "en"), b = StepFor("en", to);
        return (a != null && b != null) ? new List<Step> { a, b } : null;
    }

    public static bool Supports(string from, string to) { return Route(from, to) != null; }

    // Cosa manca per tradurre una coppia: modelli e onnxruntime, insieme alla dimensione totale.
    public static List<string> Missing(string from, string to, out long bytes)
    {
        bytes = 0;
        // Returns null for an unsupported pair and an empty list when everything is installed. The
        // runtime size is added to bytes but never appears in the list.
        List<Step> route = Route(from, to); if (route == null) return null;
        List<string> need = new List<string>();
        // Each missing model's size is counted once, even if it appears in several steps.
        foreach (Step s in route) if (!need.Contains(s.Model) && !TrParts.Installed(s.Model)) { need.Add(s.Model); bytes += TrParts.ModelBytes(s.Model); }
        if (!TrParts.DllReady) bytes += TrParts.OrtZipSize;
        return need;
    }

    /// <summary>
    /// Src tokenizes input, Vocab maps pieces to ids, and Inv is the reverse array used to turn
    /// generated ids back into pieces. Enc and Dec are ONNX file paths handed to TrOrt.Run.
    /// </summary>
    class Loaded { public SpmUnigram Src; public Dictionary<string, int> Vocab; public string[] Inv; public string Enc, Dec; public int Pad, Eos, Unk; }
    static readonly Dictionary<string, Loaded> loaded = new Dictionary<string, Loaded>();

    /// <summary>
    /// Splits after ., !, ?, the ellipsis or the ideographic full stop when whitespace follows. The
    /// lookbehind keeps the punctuation on the earlier sentence, so "Ciao. Come stai?" gives
    /// "Ciao." and "Come stai?".
    /// </summary>
    static readonly Regex SentenceSplit = new Regex(@"(?<=[\.\!\?…。])\s+", RegexOptions.Compiled);

    // Lettura del vocabolario: un dizionario token->id.
    static void ReadVocab(string json, Dictionary<string, int> vocab)
    {
        // Scans a flat JSON object of string keys and integer values. It finds each quoted key,
        // unescapes it, skips to the colon and reads a run of digits and minus signs.
        int i = json.IndexOf('{') + 1, n = json.Length;
        while (i < n)
        {
            while (i < n && json[i] != '"' && json[i] != '}') i++;
            // A closing brace, or the end of the text, ends the scan.
            if (i >= n || json[i] == '}') return;
            i++;
            StringBuilder key = new StringBuilder();
            while (i < n && json[i] != '"') { if (json[i] == '\\' && i + 1 < n)
                { char e = json[++i]; switch (e) { case 'n': key.Append('\n'); break; case 't': key.Append('\t'); break;
                    case 'r': key.Append('\r'); break; case 'b': key.Append('\b'); break; case 'f': key.Append('\f'); break;
                    case 'u': key.Append((char)Convert.ToInt32(json.Substring(i + 1, 4), 16)); i += 4; break; default: key.Append(e); break; } } else key.Append(json[i]); i++; }
            i++; while (i < n && json[i] != ':') i++; i++; while (i < n && char.IsWhiteSpace(json[i])) i++;
            int s = i; while (i < n && (char.IsDigit(json[i]) || json[i] == '-')) i++;
            // If a key repeats, its last id wins.
            vocab[key.ToString()] = int.Parse(json.Substring(s, i - s));
        }
    }

    /// <summary>
    /// Builds a model on first use and returns the cached instance afterwards. Because the lock
    /// covers the whole disk read, concurrent callers wait and share one instance. If a required
    /// special token is missing, the indexer throws and nothing is cached.
    /// </summary>
    static Loaded Load(string model)
    {
        lock (loaded)
        {
            Loaded cur;
            if (loaded.TryGetValue(model, out cur)) return cur;
            string dir = TrParts.ModelDir(model);
            Dictionary<string, int> vocab = new Dictionary<string, int>();
            ReadVocab(File.ReadAllText(Path.Combine(dir, "vocab.json"), Encoding.UTF8), vocab);
            int maxId = 0; foreach (int v in vocab.Values) if (v > maxId) maxId = v;
            // Inv is sized by the largest id so that every id indexes it. Ids with no token leave
            // a null entry.
            string[] inv = new string[maxId + 1];
            foreach (KeyValuePair<string, int> kv in vocab) inv[kv.Value] = kv.Key;
            cur = new Loaded {
                Src = SpmUnigram.Load(Path.Combine(dir, "source.spm")),
                Vocab = vocab, Inv = inv,
                Enc = Path.Combine(dir, "encoder_model_quantized.onnx"),
                Dec = Path.Combine(dir, "decoder_model_quantized.onnx"),
                Pad = vocab["<pad>"], Eos = vocab["</s>"], Unk = vocab["<unk>"]
            };
            loaded[model] = cur;
            return cur;
        }
    }

    const int Hidden = 512;    // dimensione degli stati nascosti del modello Marian
    /// <summary>
    /// Caps both the source ids, including &lt;/s&gt;, and the number of decoding steps.
    /// </summary>
    const int MaxTokens = 256;

    /// <summary>
    /// Keeps the line structure: blank lines pass through unchanged, and each other line is split
    /// into sentences that are rejoined with single spaces. Cancellation is checked before each
    /// sentence and surfaces as OperationCanceledException.
    /// </summary>
    public static string Translate(string text, string from, string to, Func<bool> cancelled)
    {
        List<Step> route = Route(from, to);
        if (route == null) throw new InvalidOperationException("Coppia di lingue non supportata.");
        string[] paras = text.Replace("\r\n", "\n").Split('\n');
        List<string> outp = new List<string>();
        foreach (string para in paras)
        {
            if (para.Trim().Length == 0) { outp.Add(para); continue; }
            List<string> sentences = new List<string>();
            foreach (string s in SentenceSplit.Split(para))
            {
                string cur = s.Trim(); if (cur.Length == 0) continue;
                if (cancelled != null && cancelled()) throw new OperationCanceledException();
                // On a pivot route the first step's English output becomes the second step's
                // input, with that step's prefix prepended.
                foreach (Step st in route) cur = TranslateSentence(Load(st.Model), st.Prefix + cur, cancelled);
                sentences.Add(cur);
            }
            outp.Add(string.Join(" ", sentences.ToArray()));
        }
        return string.Join("\n", outp.ToArray());
    }

    // Traduzione di una singola frase con decodifica greedy.
    static string TranslateSentence(Loaded m, string text, Func<bool> cancelled)
    {
        List<long> srcIds = new List<long>();
        foreach (string piece in m.Src.Encode(text))
        {
            // Stops at MaxTokens - 1 ids so that appending </s> keeps the length at most
            // MaxTokens. Pieces missing from the vocabulary become the unknown id.
            if (srcIds.Count >= MaxTokens - 1) break;
            int id;
            srcIds.Add(m.Vocab.TryGetValue(piece, out id) ? id : m.Unk);
        }
        srcIds.Add(m.Eos);
        int n = srcIds.Count; long[] srcArr = srcIds.ToArray();
        // Nessun riempimento: la maschera e' tutta a 1.
        long[] maskArr = new long[n]; for (int i = 0; i < n; i++) maskArr[i] = 1;

        // --- encoder ---
        float[] encoded = TrOrt.Run(m.Enc, new[] {
            new TrOrt.Input("input_ids", srcArr, new long[] { 1, n }),
            new TrOrt.Input("attention_mask", maskArr, new long[] { 1, n }) }, 0, n * Hidden);

        // --- decoder: si parte da <pad> (start token di OPUS-MT) e si ri-affida a ogni
        //     passo la sequenza intera generata finora. ---
        int vocabSize = m.Inv.Length;
        List<long> gen = new List<long> { m.Pad };
        // Example: 20 source ids allow up to 20 * 3 + 10 = 70 steps. The result never exceeds
        // MaxTokens.
        int maxOut = Math.Min(MaxTokens, n * 3 + 10);
        for (int step = 0; step < maxOut; step++)
        {
            if (cancelled != null && cancelled()) throw new OperationCanceledException();
            int L = gen.Count;
            // The whole sequence is decoded each step, but only the last position's logits are
            // copied. For example, with L = 3 the copy starts at 2 * vocabSize and spans one
            // vocabulary row.
            float[] logits = TrOrt.Run(m.Dec, new[] {
                new TrOrt.Input("encoder_attention_mask", maskArr, new long[] { 1, n }),
                new TrOrt.Input("input_ids", gen.ToArray(), new long[] { 1, L }),
                new TrOrt.Input("encoder_hidden_states", encoded, new long[] { 1, n, Hidden }) }, (long)(L - 1) * vocabSize, vocabSize);
            logits[m.Pad] = float.NegativeInfinity;   // <pad> e' la partenza del decodificatore
            int argmax = 0;
            float bestV = float.NegativeInfinity;
            // On ties the lowest id wins, because only a strictly greater value replaces the
            // current best.
            for (int i = 0; i < logits.Length; i++) if (logits[i] > bestV) { bestV = logits[i]; argmax = i; }
            // </s> ends decoding and is never added to the output.
            if (argmax == m.Eos) break;
            gen.Add(argmax);
        }

        StringBuilder sb = new StringBuilder();
        // Starts at 1 to drop the leading <pad>. Generated <unk> pieces are omitted from the text.
        for (int i = 1; i < gen.Count; i++)
        {
            string piece = m.Inv[(int)gen[i]];
            if (piece != "<unk>") sb.Append(piece);
        }
        // Example: "▁Hello" and "▁world" give " Hello world", which Trim reduces to "Hello world".
        return sb.ToString().Replace('\u2581', ' ').Trim();
    }
}
