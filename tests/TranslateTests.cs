using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class TranslateTests
{
    // TrParts.Dir lies under LocalApplicationData, which Mono takes from XDG_DATA_HOME: the test
    // points it at a temp folder and writes two word-by-word model sets there, it-en and en-de.
    static TranslateTests()
    {
        string home = Path.Combine(Path.GetTempPath(), "trtest_" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        EventHandler clean = delegate { try { Directory.Delete(home, true); } catch { } };
        AppDomain.CurrentDomain.DomainUnload += clean; AppDomain.CurrentDomain.ProcessExit += clean;
        WriteModel("it-en", "il the|gatto cat|non not|dorme sleeps|e and|cane dog");
        WriteModel("en-de", "the die|cat katze|not nicht|sleeps schläft|and und|dog hund");
    }

    [Fact]
    public void TranslatesTheTextsWithTheInstalledModels()
    {
        string text = "il gatto non dorme. il cane dorme.\n\nil gatto e il cane";
        Assert.Equal("it", LangGuess.Guess(text));
        // The runtime comes with the program here, so nothing is left to fetch.
        long bytes;
        Assert.Empty(OfflineTr.Missing("it", "en", out bytes));
        Assert.Equal(0L, bytes);
        Assert.Equal("the cat not sleeps. the dog sleeps.\n\nthe cat and the dog", OfflineTr.Translate(text, "it", "en", null));
    }

    [Fact]
    public void MenuTranslatesThePageTextsInOneUndoStep()
    {
        var f = new DesignForm(new string[0]);
        var a = new TextObj { Text = "il gatto non dorme." };
        var b = new TextObj { Text = "il cane e il gatto" };
        f.Doc.AssignIds(a); f.Doc.AssignIds(b); f.Doc.Pages[0].Items.Add(a); f.Doc.Pages[0].Items.Add(b);
        // With the model set and the runtime in place TranslateTexts asks nothing (otherwise a
        // message box would wait); the worker's end is awaited on the window's own thread.
        long bytes;
        Assert.Empty(OfflineTr.Missing("it", "en", out bytes));
        Assert.True(TrParts.DllReady);
        var old = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Call(f, "TranslateTexts", "en", false);
        var busy = typeof(DesignForm).GetField("translating", BindingFlags.NonPublic | BindingFlags.Instance);
        for (int i = 0; i < 3000 && (bool)busy.GetValue(f); i++) { Application.DoEvents(); Thread.Sleep(10); }
        Assert.Equal("the cat not sleeps.", a.Text);
        Assert.Equal("the dog and the cat", b.Text);
        Call(f, "Undo");
        Assert.Equal(new[] { "il gatto non dorme.", "il cane e il gatto" }, f.Doc.Pages[0].Items.Select(o => ((TextObj)o).Text));
        f.Dispose();
        SynchronizationContext.SetSynchronizationContext(old);
    }

    static void Call(object o, string name, params object[] args)
    {
        o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance, null, args.Select(x => x.GetType()).ToArray(), null).Invoke(o, args);
    }

    [Fact]
    public void PairWithoutDirectModelGoesThroughEnglish()
    {
        Assert.Equal("die katze schläft.", OfflineTr.Translate("il gatto dorme.", "it", "de", null));
    }

    [Fact]
    public void LanguageIsNotGuessedWithoutAClearLead()
    {
        Assert.Null(LangGuess.Guess("ciao mondo"));
        // it 5 against fr 4 is short of 1.5 times.
        Assert.Null(LangGuess.Guess("il il il il e"));
    }

    // Shared vocabulary: </s>, <unk>, the source words, the target words, <pad>. The encoder maps
    // each source id to a 512-wide one-hot row of its target id; the decoder returns the first L
    // rows, cut to the vocabulary, as logits, so step L emits the translation of source word L.
    static void WriteModel(string pair, string words)
    {
        var map = words.Split('|').Select(w => w.Split(' ')).ToList();
        var toks = new List<string> { "</s>", "<unk>", "." };
        toks.AddRange(map.Select(w => "\u2581" + w[0]).Concat(map.Select(w => "\u2581" + w[1])).Distinct());
        toks.Add("<pad>");
        int v = toks.Count;
        var emb = new float[v * 512];
        for (int i = 0; i < v; i++)
        {
            var w = map.FirstOrDefault(m => "\u2581" + m[0] == toks[i]);
            emb[i * 512 + (w == null ? i : toks.IndexOf("\u2581" + w[1]))] = 1;
        }
        string dir = TrParts.ModelDir(pair);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "vocab.json"), "{" + string.Join(", ", toks.Select((t, i) => "\"" + t + "\": " + i)) + "}");
        File.WriteAllBytes(Path.Combine(dir, "source.spm"), Cat(toks.Skip(2).Take(v - 3).Select(t => B(1, S(1, t), F(2, -1f))).ToArray()));
        File.WriteAllBytes(Path.Combine(dir, "encoder_model_quantized.onnx"), Model(
            B(1, Node("Gather", "emb", "input_ids", "last_hidden_state")),
            B(5, Tensor("emb", 1, Bytes(emb), v, 512)),
            B(11, Value("input_ids", 7)), B(11, Value("attention_mask", 7)), B(12, Value("last_hidden_state", 1))));
        var decoder = Model(
            B(1, Node("Shape", "input_ids", "len")),
            B(1, Node("Concat", "len", "width", "ends"), B(5, S(1, "axis"), I(3, 0), I(20, 2))),
            B(1, Node("Slice", "encoder_hidden_states", "starts", "ends", "logits")),
            B(5, Tensor("starts", 7, Bytes(new long[3]), 3)), B(5, Tensor("width", 7, Bytes(new long[] { v }), 1)),
            B(11, Value("encoder_attention_mask", 7)), B(11, Value("input_ids", 7)),
            B(11, Value("encoder_hidden_states", 1)), B(12, Value("logits", 1)));
        File.WriteAllBytes(Path.Combine(dir, "decoder_model_quantized.onnx"), decoder);
        // Each file is filled up to its catalog size, so TrParts.Installed takes the set as
        // installed: the protobuf files end in a field 6 of zeros (the ONNX doc_string), the rest
        // in zeros after the text.
        foreach (TrFile c in TrParts.Catalog[pair])
            using (var fs = new FileStream(Path.Combine(dir, c.Name), FileMode.Append))
            {
                if (c.Name.EndsWith("onnx") || c.Name == "source.spm")
                {
                    int k = 1; while (Varint((ulong)(c.Size - fs.Length - 1 - k)).Length != k) k++;
                    var h = Cat(Varint(6 << 3 | 2), Varint((ulong)(c.Size - fs.Length - 1 - k))); fs.Write(h, 0, h.Length);
                }
                fs.SetLength(c.Size);
            }
    }

    // ONNX protobuf: ModelProto ir_version 1, graph 7, opset_import 8; NodeProto input 1, output 2
    // (the last name), op_type 4; TensorProto dims 1, data_type 2, name 8, raw_data 9;
    // ValueInfoProto name 1, type 2 > tensor_type 1 > elem_type 1.
    static byte[] Model(params byte[][] graph) { return Cat(I(1, 7), B(7, graph), B(8, I(2, 13))); }
    static byte[] Node(string op, params string[] io)
    {
        return Cat(Cat(io.Take(io.Length - 1).Select(n => S(1, n)).ToArray()), S(2, io[io.Length - 1]), S(4, op));
    }
    static byte[] Tensor(string name, int type, byte[] raw, params long[] dims)
    {
        return Cat(Cat(dims.Select(d => I(1, d)).ToArray()), I(2, type), S(8, name), B(9, raw));
    }
    static byte[] Value(string name, int type) { return Cat(S(1, name), B(2, B(1, I(1, type)))); }
    static byte[] Bytes(Array a) { var r = new byte[Buffer.ByteLength(a)]; Buffer.BlockCopy(a, 0, r, 0, r.Length); return r; }

    static byte[] Varint(ulong x)
    {
        var r = new List<byte>();
        for (; x >= 0x80; x >>= 7) r.Add((byte)(x | 0x80));
        r.Add((byte)x);
        return r.ToArray();
    }
    static byte[] I(int f, long x) { return Cat(Varint((ulong)f << 3), Varint((ulong)x)); }
    static byte[] F(int f, float x) { return Cat(Varint((ulong)f << 3 | 5), BitConverter.GetBytes(x)); }
    static byte[] S(int f, string s) { return B(f, Encoding.UTF8.GetBytes(s)); }
    static byte[] B(int f, params byte[][] parts) { var d = Cat(parts); return Cat(Varint((ulong)f << 3 | 2), Varint((ulong)d.Length), d); }
    static byte[] Cat(params byte[][] parts) { return parts.SelectMany(p => p).ToArray(); }
}
