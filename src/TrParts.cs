/*
 * Downloads and installs, on first use, a native ONNX runtime library and per-language-pair
 * translation model files into a per-user folder, checking each one against an expected size and
 * SHA-256. Catalog lists, for each pair key, five files with their sizes and hashes. Installed and
 * ModelBytes read it to decide what is missing and how much is left to fetch. EnsureAsync is the
 * entry point: it totals the pending bytes, fetches the runtime first through EnsureOrt, then each
 * missing model file through DownloadAsync, and scales every progress callback to one 0..1
 * fraction over the whole job. Files are written with a .part suffix and moved into place only
 * after their hash matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

// Traduzione offline: modelli MarianMT convertiti in ONNX (opus-mt-*) e runtime
// ONNX Runtime, scaricati in una cartella locale la prima volta. Nessun modello
// nel repo. Lo SHA-256 dei modelli e del runtime e' verificato dopo il download.
internal static class TrParts {
    // Runtime ONNX ufficiale (MIT), solo la libreria nativa x64 dal pacchetto.
    const string OrtZipUrl = "https://github.com/microsoft/onnxruntime/releases/download/v1.17.3/onnxruntime-win-x64-1.17.3.zip";
    /// <summary>
    /// Path of the library inside the archive. If the archive layout differs, GetEntry returns null
    /// and EnsureOrt throws.
    /// </summary>
    const string OrtZipEntry = "onnxruntime-win-x64-1.17.3/lib/onnxruntime.dll";
    /// <summary>
    /// Lowercase hex hash of the extracted library, not of the archive. It is compared as an exact
    /// string with the output of Sha256, so it must stay lowercase and dash-free.
    /// </summary>
    const string OrtDllSha = "55ea84749510ee412a3e41b5b41eefd4e2bb05d3f14e5cdb865ae8deb9d1d267";
    /// <summary>
    /// Used only as the runtime's share of the progress total and to scale its download fraction.
    /// The byte count actually read from the network is never checked against it.
    /// </summary>
    public const long OrtZipSize = 62029994; // ~59 MB da scaricare al massimo

    /// <summary>
    /// Keyed by the pair name, which is also the folder name under ModelDir and part of the
    /// download path. Each entry has five files, each with an expected byte size and a lowercase
    /// SHA-256. Size alone decides whether a file counts as present; the hash is checked only right
    /// after a download. A key missing here throws KeyNotFoundException in Installed, ModelBytes
    /// and EnsureAsync.
    /// </summary>
    public static readonly Dictionary<string, TrFile[]> Catalog = new Dictionary<string, TrFile[]> {
        { "en-it", new TrFile[] {
            new TrFile("encoder_model_quantized.onnx", 60597150L, "b51c5110c7ba356ef01ee400d427afe162e657de1d7a2e9a40deedd811b49e6f"),
            new TrFile("decoder_model_quantized.onnx", 67599646L, "d5c77fd7f60eebdf81d3f6f6fecd8e6804529cbcbecc2bb742fd60f225e2cf3e"),
            new TrFile("source.spm", 789468L, "2efff2c37e51842c2817a6770280979b5dd803cebbe2928e576d42a888f89537"),
            new TrFile("target.spm", 813725L, "ef5b179cd5933782af78595099807b5c0156bd67665e4c3af425c7aec6d02d34"),
            new TrFile("vocab.json", 2511647L, "40c98ffc0013f2f09ed9127418131738ad9c2de4d8f7f52d52532332bb2bf78c") } },
        { "it-en", new TrFile[] {
            new TrFile("encoder_model_quantized.onnx", 60773278L, "a025d2d85c90da23880116b67175e43e71921d8d2bf446b9f1eacdc86015aa4c"),
            new TrFile("decoder_model_quantized.onnx", 67777150L, "203bac7b98e438e65e1ddfcbec254ffb6811e6a8f4f71e93517ca9550323bf6e"),
            new TrFile("source.spm", 813709L, "1bd307e2756991d470e4b40172147f7889b46a323b1a9a2150e66274825b1f21"),
            new TrFile("target.spm", 789549L, "5d0ea845f1daa59c379e797de366607b75594935f7c6d476c933e527bf25e0a8"),
            new TrFile("vocab.json", 2530593L, "08e5b03ab20b2b9b85d41aed1b36dce2650afcb6e96274a06b7869b2e06884d5") } },
        { "en-fr", new TrFile[] {
            new TrFile("encoder_model_quantized.onnx", 50090398L, "0a81bdba62f53223740a8c6c6f58e716eba8ea1f92dfa569caf27ed5e3b6a0f7"),
            new TrFile("decoder_model_quantized.onnx", 57010810L, "bdacc5f38e4d2b805a2fc9f38cf43844cdea56666e735137dbacf2a54a785257"),
            new TrFile("source.spm", 778395L, "173e9f493a668fe396d599e28d414a201193094e6ffd7a4678e5aab0f6d3d838"),
            new TrFile("target.spm", 802397L, "78d0e717c77053f1c4b856d8661d9cb87c64f083a35418c087b9146300e4f585"),
            new TrFile("vocab.json", 1458196L, "f2ba9c69ae20f96b8bd821239a9152be422394f980350b77907cffc183db5f2d") } },
        { "fr-en", new TrFile[] {
            new TrFile("encoder_model_quantized.onnx", 50090398L, "e727cb26ac6bf816394c49671af69c9ae5798868fed1e40849872415dffc1772"),
            new TrFile("decoder_model_quantized.onnx", 57010810L, "8c5a0c5d113a1c4c5ae46e014aacf770f3bff2109fe8b74ead6aae5c5f408ffc"),
            new TrFile("source.spm", 802397L, "78d0e717c77053f1c4b856d8661d9cb87c64f083a35418c087b9146300e4f585"),
            new TrFile("target.spm", 778395L, "173e9f493a668fe396d599e28d414a201193094e6ffd7a4678e5aab0f6d3d838"),
            new TrFile("vocab.json", 1458196L, "f2ba9c69ae20f96b8bd821239a9152be422394f980350b77907cffc183db5f2d") } },
        { "en-de", new TrFile[] {
            new TrFile("encoder_model_quantized.onnx", 49366942L, "15834b45fabd2dfb8c6c029b3ca3e7289aeefd90ece798ce42bcf548d1bd3b8d"),
            new TrFile("decoder_model_quantized.onnx", 56281702L, "75ef79aa9bde9e3dce9ca584c29507be5f464973f6c600c89ff419bc8de29ebc"),
            new TrFile("source.spm", 768489L, "678f2a1177d8389f67b66299762dcc4fc567e89b07e212ba91b0c56daecf47ce"),
            new TrFile("target.spm", 796845L, "bbd1f495eea99c8e21ae086d9146e0fa7b096c3dfdd9ba07ab8b631889df5c9b"),
            new TrFile("vocab.json", 1389436L, "d5acea957b265a78554999144459c5e391e0df525864edc8287bc090290baa44") } },
        { "de-en", new TrFile[] {
            new TrFile("encoder_model_quantized.onnx", 49366942L, "4cedda8f8c89b72a42b3c6cd1e7a27f2de24457093e3bf80cb3e46829641fcd8"),
            new TrFile("decoder_model_quantized.onnx", 56281702L, "e44c1c4b50e8f51e49d4d5e54a9af1550dc74763d4023644a38af62611e6efc9"),
            new TrFile("source.spm", 796845L, "bbd1f495eea99c8e21ae086d9146e0fa7b096c3dfdd9ba07ab8b631889df5c9b"),
            new TrFile("target.spm", 768489L, "678f2a1177d8389f67b66299762dcc4fc567e89b07e212ba91b0c56daecf47ce"),
            new TrFile("vocab.json", 1389436L, "d5acea957b265a78554999144459c5e391e0df525864edc8287bc090290baa44") } },
        { "en-es", new TrFile[] {
            new TrFile("encoder_model_quantized.onnx", 52899742L, "03434edd1147e6c49e22066e9dc5888235e99cc35a6711d1c4ea5b06455d5da9"),
            new TrFile("decoder_model_quantized.onnx", 59842102L, "2b45074cc819f1d901e40510d7bc0781d99327d16c7eca04518c4ee0c3d6ba10"),
            new TrFile("source.spm", 801636L, "4dd547c24816a335e7b0b2e63376a8f1b3cbfc671eda5ab808dd44fdadaa8791"),
            new TrFile("target.spm", 825924L, "e236ee6d866b635c0142114f8647f39831f9d92534aa2aad75c942f6a78ad0e3"),
            new TrFile("vocab.json", 1720044L, "b074b4cca0036ade5a39ea97faabd534e1015482c480fc2cb02c6481983eb163") } },
        { "es-en", new TrFile[] {
            new TrFile("encoder_model_quantized.onnx", 52899742L, "c01e70f8455efc350831aa2af7ed187b16829241f0018ba07d1ba643a391bc18"),
            new TrFile("decoder_model_quantized.onnx", 59842102L, "d518f1f0041b2831f0aeb5a087cf899742cd9d4b574f6b98ad9f816b8c06925b"),
            new TrFile("source.spm", 825924L, "e236ee6d866b635c0142114f8647f39831f9d92534aa2aad75c942f6a78ad0e3"),
            new TrFile("target.spm", 801636L, "4dd547c24816a335e7b0b2e63376a8f1b3cbfc671eda5ab808dd44fdadaa8791"),
            new TrFile("vocab.json", 1720044L, "b074b4cca0036ade5a39ea97faabd534e1015482c480fc2cb02c6481983eb163") } },
        { "it-fr", new TrFile[] {
            new TrFile("encoder_model_quantized.onnx", 50006942L, "02efa49882a03300453fa6816ebc965baff791b280b2d03ac93316739768dd19"),
            new TrFile("decoder_model_quantized.onnx", 56926702L, "50678339d48e2aeb222c1f104a590b9d840fd43e46e155c6eeb333c29eb0643a"),
            new TrFile("source.spm", 813967L, "7bdce190b91dcd93a386b7f584dbed229fa78a89d16ed0742ad1f348d9082005"),
            new TrFile("target.spm", 813389L, "d542c26fcaf398aa4333e92ac391c2a744586a1b1a19cfa9f557064d0555910f"),
            new TrFile("vocab.json", 1535967L, "0929e03c27b4b39c41e97ed11c677aa076433d5d46684df53324a1d20198178f") } },
        { "it-es", new TrFile[] {
            new TrFile("encoder_model_quantized.onnx", 49843102L, "3e0ef961235dc192d99555fe015ac0c28c0a93d006e98e6050a13dc45f45bb88"),
            new TrFile("decoder_model_quantized.onnx", 56761582L, "c77b7e7d45534fa3d21687864ce947d299f8739a52e38d26f2e54b7475b01798"),
            new TrFile("source.spm", 813114L, "03264679b2a1831b20d3ef2cc946ac99e3acab74ad965d77c637e8253ea30cd3"),
            new TrFile("target.spm", 818750L, "65513650404974598f0fb0a3156a243c12ad57c38fcc3367c2c6aef7ed4d3865"),
            new TrFile("vocab.json", 1534392L, "38a184f18ecef75da7e18105aeaeb0e3286cbfc66ab4c03a5238938c3fd1ee86") } },
        { "es-it", new TrFile[] {
            new TrFile("encoder_model_quantized.onnx", 49843102L, "9e4ba8017de817880e4ad24712015e5935147479d01c25af757af24d61e3fab0"),
            new TrFile("decoder_model_quantized.onnx", 56761582L, "0a15be5a59252410b8b4f4b50cbee45f713ff1f60b964aa07e396987bbc9a108"),
            new TrFile("source.spm", 818750L, "65513650404974598f0fb0a3156a243c12ad57c38fcc3367c2c6aef7ed4d3865"),
            new TrFile("target.spm", 813114L, "03264679b2a1831b20d3ef2cc946ac99e3acab74ad965d77c637e8253ea30cd3"),
            new TrFile("vocab.json", 1534392L, "38a184f18ecef75da7e18105aeaeb0e3286cbfc66ab4c03a5238938c3fd1ee86") } },
        { "fr-es", new TrFile[] {
            new TrFile("encoder_model_quantized.onnx", 57928094L, "946954149b0179a0fb60145a3ed85da2f58868ef2e6a442a1cb4301563b70ac3"),
            new TrFile("decoder_model_quantized.onnx", 64909738L, "733e93de273f0bfc483e37d66125aefae7525f91e6e10bd2d480b7f831301348"),
            new TrFile("source.spm", 811963L, "74ffc930c4af87e3bdec6dde479eb36f05152e1a657ec65dfb923baf4b5d27a9"),
            new TrFile("target.spm", 818689L, "0807c7b3dabe387a083700920a4b406c7656db09922bf934c25c2fab24706c4d"),
            new TrFile("vocab.json", 2487351L, "00298f6b835a284fc55779eb3af674807e71984169682d5156ed92184b3b0f0a") } },
        { "es-fr", new TrFile[] {
            new TrFile("encoder_model_quantized.onnx", 57928094L, "f2c497ebe1c3eadb329b8f36b250e7f87f9a327f46615dc5637492702cd0d2af"),
            new TrFile("decoder_model_quantized.onnx", 64909738L, "6181188095a4a158ca3d7046127d7b8965984680e52ea9c0d50eb919221a43b5"),
            new TrFile("source.spm", 818689L, "0807c7b3dabe387a083700920a4b406c7656db09922bf934c25c2fab24706c4d"),
            new TrFile("target.spm", 811963L, "74ffc930c4af87e3bdec6dde479eb36f05152e1a657ec65dfb923baf4b5d27a9"),
            new TrFile("vocab.json", 2487351L, "00298f6b835a284fc55779eb3af674807e71984169682d5156ed92184b3b0f0a") } },
        { "en-ROMANCE", new TrFile[] {
            new TrFile("encoder_model_quantized.onnx", 52899742L, "b4ddfd9338ba3d7c6b9c2d1410ed94fb7e06741226918cef6148031101bbd019"),
            new TrFile("decoder_model_quantized.onnx", 59842102L, "ec98bfea479f392987bc0eb5696dbf9b042556144c9da249688b54b462a068bc"),
            new TrFile("source.spm", 779155L, "b1f89e7b05828846baf19109a61029a36838f1c4f3defc218e6aee0ee2787864"),
            new TrFile("target.spm", 799001L, "5e54632fe5ce5ef4108a827daccc121b7cd4ea589fbb4bd856b8dd06086166b2"),
            new TrFile("vocab.json", 1587364L, "d9c3b6b01d3a9c9403befa60fd17e4a50dc4929698e3d6b9c2e7f066a9d1f041") } },
        { "ROMANCE-en", new TrFile[] {
            new TrFile("encoder_model_quantized.onnx", 52899741L, "13750ba31ee80c88f6bbb28aa03320674c50394efb95f791d5c4f5c8894232bf"),
            new TrFile("decoder_model_quantized.onnx", 59842101L, "955cc7be5a942ddef39e9721b7abd888837f41ba65983a86eb428b1bbf23e05c"),
            new TrFile("source.spm", 800087L, "baeab21ec00d0b490382b82499ef0348235c5a8e75de28aec8290adf62b007c4"),
            new TrFile("target.spm", 779494L, "121d4e0a20cda2052945d790d335f421f7bea7fa6b0ff7fbc9112eed5f12036f"),
            new TrFile("vocab.json", 1590308L, "32c8eeec099b448425a7da4e09ec10acbe424a733780c9bcec2062846f03e706") } }
    };

    /// <summary>
    /// Per-user local application data folder. It is recomputed on every read, and DllPath (on
    /// Windows), ModelDir and the temporary archive all build on it.
    /// </summary>
    public static string Dir {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NiceExplorer", "ai"); }
    }
    // Su Linux il runtime e' quello del pacchetto NuGet, messo accanto al programma dalla build.
    public static string DllPath { get { return Environment.OSVersion.Platform == PlatformID.Unix
        ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libonnxruntime.so") : Path.Combine(Dir, "onnxruntime.dll"); } }
    /// <summary>
    /// Each model pair gets its own subfolder, for example Dir/mt/en-it.
    /// </summary>
    public static string ModelDir(string m) { return Path.Combine(Dir, "mt", m); }
    /// <summary>
    /// Only tests for a file at DllPath. On Unix it therefore reflects the library beside the
    /// program, not anything downloaded into Dir.
    /// </summary>
    public static bool DllReady { get { return File.Exists(DllPath); } }

    /// <summary>
    /// True only when every catalog file of the pair exists with exactly the listed size. Contents
    /// are not rehashed here, so a damaged file of the same size still counts as installed.
    /// </summary>
    public static bool Installed(string model) {
        foreach (TrFile f in Catalog[model]) {
            string p = Path.Combine(ModelDir(model), f.Name);
            if (!File.Exists(p) || new FileInfo(p).Length != f.Size) return false;
        }
        return true;
    }
    /// <summary>
    /// Sum of the declared sizes, e.g. for en-it 60597150 + 67599646 + 789468 + 813725 + 2511647 =
    /// 132311636 bytes. This is the pair's share of the progress total.
    /// </summary>
    public static long ModelBytes(string model) {
        long n = 0;
        foreach (TrFile f in Catalog[model]) n += f.Size;
        return n;
    }

    // SHA-256 di un file per la verifica dei download
    public static string Sha256(string path) {
        using (FileStream fs = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create()) {
            // BitConverter yields text like "AB-CD-..."; removing the dashes and lowercasing gives
            // the 64-character form the catalog constants use.
            return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }
    }

    // Scarica su file con progresso a byte scaricati; in caso di errore il file viene cancellato
    public static async Task DownloadAsync(HttpClient http, string url, string target, Action<long> report, CancellationToken ct) {
        try {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // to disk instead of buffered in memory. A non-success status throws before the file
            // is created.
            using (HttpResponseMessage resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct)) {
                resp.EnsureSuccessStatusCode();
                using (Stream src = await resp.Content.ReadAsStreamAsync())
                using (FileStream dst = File.Create(target)) {
                    // 256 KiB read buffer (1 << 18 = 262144 bytes).
                    byte[] buf = new byte[1 << 18];
                    long done = 0;
                    int n;
                    int tick = Environment.TickCount;
                    while ((n = await src.ReadAsync(buf, 0, buf.Length, ct)) > 0) {
                        await dst.WriteAsync(buf, 0, n, ct);
                        done += n;
                        // Throttles the callback to about once every 150 ms, so the caller is not
                        // flooded with one call per buffer.
                        if (Environment.TickCount - tick > 150) { tick = Environment.TickCount; report(done); }
                    }
                    // Final report after the stream ends, so the last byte count is always
                    // delivered even when the last chunk fell inside the throttle window.
                    report(done);
                }
            }
        } catch {
            // Cancellation, network errors and disk errors all land here. The partial file is
            // removed, any failure to delete it is ignored, and the original exception is
            // rethrown.
            try { File.Delete(target); } catch { }
            throw;
        }
    }

    // Scarica onnxruntime.dll dal pacchetto ufficiale: lo zip viene salvato,
    // se ne estrae la libreria e se ne verifica lo SHA-256. Il pacchetto
    // viene cancellato dopo l'estrazione.
    static async Task EnsureOrt(HttpClient http, Action<string, double> progress, CancellationToken ct) {
        // Skipped when the library already exists, and then no runtime progress is reported at
        // all.
        if (!DllReady) {
            string zip = Path.Combine(Dir, "ort.zip.part");
            await DownloadAsync(http, OrtZipUrl, zip,
                delegate(long d) { progress("Scarico onnxruntime...", d / (double)OrtZipSize * 0.97); }, ct);
            progress("Estraggo onnxruntime...", 0.98);
            // The library is extracted to a .part file next to its final path, so a half-written
            // or unverified file never satisfies DllReady.
            string dstPart = DllPath + ".part";
            using (ZipArchive ar = ZipFile.OpenRead(zip)) {
                ZipArchiveEntry e = ar.GetEntry(OrtZipEntry);
                if (e == null) throw new InvalidDataException("onnxruntime.dll non trovato nel pacchetto scaricato.");
                using (Stream s = e.Open()) using (FileStream o = File.Create(dstPart)) await s.CopyToAsync(o);
            }
            File.Delete(zip);
            // The hash is taken on the extracted library. A mismatch removes it and throws, so the
            // next run starts over with a fresh download.
            if (Sha256(dstPart) != OrtDllSha) { File.Delete(dstPart); throw new InvalidDataException("Il file onnxruntime.dll scaricato non e' quello atteso."); }
            // File.Move does not overwrite an existing destination, hence the delete first.
            if (File.Exists(DllPath)) File.Delete(DllPath);
            File.Move(dstPart, DllPath);
        }
    }

    /// <summary>
    /// Downloads whatever is missing for the given pair keys and reports progress as a message plus
    /// a fraction of the whole job. Exceptions from downloads, hash checks or cancellation reach
    /// the caller. Files already moved into place stay, so a later call resumes from them.
    /// </summary>
    public static async Task EnsureAsync(IList<string> models, Action<string, double> progress, CancellationToken ct) {
        // Created first because the runtime archive and library are written directly into Dir.
        Directory.CreateDirectory(Dir);
        // Adds TLS 1.2 to the allowed protocols for runtimes that do not enable it by default. Any
        // failure to set it is ignored.
        try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { }
        // totale = runtime ONNX (solo se manca) + ogni file dei modelli
        long tot = (DllReady ? 0 : OrtZipSize);
        // A pair that is not fully installed counts with all its bytes, including files already
        // present. Those files are skipped below without advancing the offset, so the fraction can
        // stop short of 1 until the final report.
        foreach (string m in models) if (!Installed(m)) tot += ModelBytes(m);
        double before = 0;
        // Guards the divisions when nothing is pending and tot is 0.
        long tot0 = Math.Max(1, tot);
        using (HttpClient http = new HttpClient()) {
            // Without this, the client's default 100-second timeout would abort downloads of these
            // large files. Stopping is left to ct.
            http.Timeout = Timeout.InfiniteTimeSpan;
            http.DefaultRequestHeaders.UserAgent.ParseAdd("ObnoVik/1.0");
            // runtime ONNX prima dei modelli
            if (!DllReady) {
                // The offset is copied so the callback scales runtime progress from where the job
                // stood. E.g. with the runtime plus en-it pending, tot is 62029994 + 132311636 =
                // 194341630, and the runtime step covers about the first 0.32.
                double d0 = before;
                await EnsureOrt(http, delegate(string t, double f) { progress(t, (d0 + f * OrtZipSize) / tot0); }, ct);
                // Advances by the nominal archive size, whatever was actually transferred.
                before += OrtZipSize;
            }
            foreach (string mm in models) {
                Directory.CreateDirectory(ModelDir(mm));
                foreach (TrFile f in Catalog[mm]) {
                    string target = Path.Combine(ModelDir(mm), f.Name);
                    // Files with the right size are left alone, so an interrupted run resumes file
                    // by file.
                    if (File.Exists(target) && new FileInfo(target).Length == f.Size) continue;
                    string part = target + ".part";
                    double b = before;
                    // ONNX files come from an onnx/ subfolder of the pair's repository; the
                    // tokenizer and vocabulary files come from its root.
                    await DownloadAsync(http, "https://huggingface.co/Xenova/opus-mt-" + mm + "/resolve/main/"
                        + (f.Name.EndsWith(".onnx") ? "onnx/" : "") + f.Name, part,
                        delegate(long d) { progress("Scarico il traduttore " + mm + "...", (b + d) / (double)tot0); }, ct);
                    // Verified before the move, so a wrong download never takes the final name
                    // that Installed checks.
                    if (Sha256(part) != f.Sha) { File.Delete(part); throw new InvalidDataException("Il modello scaricato non e' quello atteso."); }
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(part, target);
                    // The offset advances only for files actually downloaded in this run.
                    before += f.Size;
                }
            }
        }
        // Always reports completion as exactly 1.0, wherever the accumulated offset ended.
        progress("Pronto.", 1.0);
    }
}
