/*
 * Turns a font file into glyph contours, metrics and raw tables, and writes that model back out.
 * Load unwraps the container into a tag → bytes map, and Init reads metrics, outlines, post names,
 * cmap and name records from it into Glyphs and the fields; every table it does not parse stays in
 * Tables as bytes. Save works on a copy of that map: it regenerates the outline tables, maxp,
 * hmtx, hhea and the head bounds, assembles an sfnt with fresh checksums and optionally wraps it.
 * BuildCff and Rename depend on the cff record and the name records collected by Init, so a
 * FontFile must come from Load before it is saved or renamed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

/// <summary>
/// Font model of the font editor, with its reader and writer. Load reads TrueType (glyf/loca),
/// OpenType CFF, WOFF (zlib), WOFF2 (Brotli, glyf/loca/hmtx transforms) and the first font of a
/// .ttc. Save writes ttf/otf/woff/woff2; when the format's outline kind differs from the font's
/// (ttf = TrueType, otf = CFF, woff/woff2 = the font's own kind) the outlines are converted.
/// Glyph ids never change, so cmap, GSUB/GPOS and the other tables are kept as they are.
/// </summary>
class FontFile
{
  /// <summary>Glyph decoding problems of the last Load (empty when every glyph was read).</summary>
  public static string LastError = "";
  /// <summary>
  /// Save lowercases the requested format before checking it against this list.
  /// </summary>
  public static IEnumerable<string> Formats { get { return new[] { "ttf", "otf", "woff", "woff2" }; } }
  /// <summary>
  /// Ascent and Descent come from hhea and UnitsPerEm from head, all in font units.
  /// </summary>
  public double Ascent, Descent; public int UnitsPerEm = 1000;
  /// <summary>
  /// Code point → glyph id from the preferred cmap subtable. Mappings to glyph 0 are never stored.
  /// </summary>
  public Dictionary<int, int> Cmap = new Dictionary<int, int>();
  /// <summary>
  /// Dirty is cleared at the end of Init and set by Rename. IsCff picks the outline reader and the
  /// default kind for woff/woff2 saves.
  /// </summary>
  public bool Dirty, IsCff; public string Family = "", Style = "", Source = "";
  /// <summary>
  /// Indexed by glyph id: Glyphs[g].Id == g.
  /// </summary>
  public List<Glyph> Glyphs = new List<Glyph>();
  /// <summary>
  /// Raw table bytes by four-character tag. Save only copies this map, but Rename replaces "name"
  /// in it.
  /// </summary>
  public Dictionary<string, byte[]> Tables = new Dictionary<string, byte[]>();

  /// <summary>
  /// Filled by ReadNames; Rename edits these records and writes them back into Tables.
  /// </summary>
  List<NameRec> names = new List<NameRec>();
  /// <summary>
  /// Set only by ReadCff, so it stays null for TrueType sources.
  /// </summary>
  CffFont cff;

  // Parts of a name-keyed CFF table that a CFF save keeps: dicts (with their operand bytes),
  // strings, subroutines and the charset's string ids.
  class DictEnt { public int Op; public double[] Args; public byte[] Raw; }
  /// <summary>
  /// Priv, LSubrs and NominalW come from the first private dict read, which for a CID font is the
  /// first font dict's. Cid means a ROS operator was found, and BuildCff then keeps none of this.
  /// </summary>
  class CffFont {
    public List<DictEnt> Top, Priv; public List<byte[]> Strings, GSubrs, LSubrs; public int[] Sids;
    public bool Cid; public double NominalW;
  }

  // ---------------------------------------------------------------- reading

  public static FontFile Load(string path)
  {
    // Cleared so that it reports only this load.
    LastError = "";
    byte[] b = File.ReadAllBytes(path);
    if (b.Length < 12) throw new Exception("Il file e' troppo corto per essere un font.");
    uint sig = U32(b, 0);
    Dictionary<string, byte[]> t;
    // 0x00010000 and 'true' mark TrueType outlines and 'OTTO' marks CFF. A 'ttcf' collection
    // stores its first font's table directory offset at byte 12.
    if (sig == 0x00010000 || sig == Tag("true") || sig == Tag("OTTO")) t = ReadSfnt(b, 0);
    else if (sig == Tag("ttcf")) t = ReadSfnt(b, (int)U32(b, 12));
    else if (sig == Tag("wOFF")) t = ReadWoff(b);
    else if (sig == Tag("wOF2")) t = ReadWoff2(b);
    else throw new Exception("Non e' un font TrueType, OpenType, WOFF, WOFF2 o TTC.");
    // Exceptions thrown by Init for missing tables propagate out of Load.
    var f = new FontFile { Source = path, Tables = t };
    f.Init();
    return f;
  }

  /// <summary>
  /// Packs four characters big-endian. Example: "head" gives 0x68656164.
  /// </summary>
  static uint Tag(string s) { return (uint)(s[0] << 24 | s[1] << 16 | s[2] << 8 | s[3]); }
  static string TagStr(uint v) { return new string(new[] { (char)(v >> 24), (char)(v >> 16 & 255), (char)(v >> 8 & 255), (char)(v & 255) }); }
  /// <summary>
  /// Every sfnt and CFF number is big-endian, hence these readers.
  /// </summary>
  static int U16(byte[] b, int o) { return b[o] << 8 | b[o + 1]; }
  static int S16(byte[] b, int o) { return (short)(b[o] << 8 | b[o + 1]); }
  static uint U32(byte[] b, int o) { return (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]); }
  /// <summary>
  /// Copies the bytes, so each table or glyph owns its own array.
  /// </summary>
  static byte[] Sub(byte[] b, int o, int n) { var r = new byte[n]; Buffer.BlockCopy(b, o, r, 0, n); return r; }

  static Dictionary<string, byte[]> ReadSfnt(byte[] b, int off)
  {
    var t = new Dictionary<string, byte[]>();
    // numTables is at offset 4, and 16-byte records (tag, checksum, offset, length) follow the
    // 12-byte header. Table offsets count from the start of the file, so a collection member is
    // read with this same code.
    int n = U16(b, off + 4);
    for (int i = 0; i < n; i++) {
      int r = off + 12 + 16 * i;
      t[TagStr(U32(b, r))] = Sub(b, (int)U32(b, r + 8), (int)U32(b, r + 12));
    }
    return t;
  }

  static Dictionary<string, byte[]> ReadWoff(byte[] b)
  {
    var t = new Dictionary<string, byte[]>();
    // The WOFF header is 44 bytes with numTables at 12, followed by 20-byte entries: tag, offset,
    // compLength, origLength, checksum.
    int n = U16(b, 12);
    for (int i = 0; i < n; i++) {
      int r = 44 + 20 * i;
      int off = (int)U32(b, r + 4), comp = (int)U32(b, r + 8), orig = (int)U32(b, r + 12);
      byte[] d;
      // A compLength not smaller than origLength means the table is stored uncompressed.
      if (comp >= orig) d = Sub(b, off, orig);
      else {
        // zlib stream: a 2-byte header before the deflate data.
        d = new byte[orig];
        using (var z = new DeflateStream(new MemoryStream(b, off + 2, comp - 2), CompressionMode.Decompress)) {
          // Read may return fewer bytes than asked for, so the loop runs until origLength bytes
          // arrive or the stream ends. The zlib Adler-32 trailer is never read.
          int got = 0, k;
          while (got < orig && (k = z.Read(d, got, orig - got)) > 0) got += k;
        }
      }
      t[TagStr(U32(b, r))] = d;
    }
    return t;
  }

  /// <summary>
  /// A table's position here is its 6-bit known-tag code in the WOFF2 directory. Code 63 means the
  /// tag is spelled out after the flags byte.
  /// </summary>
  static readonly string[] Woff2Tags = {
    "cmap", "head", "hhea", "hmtx", "maxp", "name", "OS/2", "post", "cvt ", "fpgm", "glyf", "loca", "prep", "CFF ", "VORG", "EBDT",
    "EBLC", "gasp", "hdmx", "kern", "LTSH", "PCLT", "VDMX", "vhea", "vmtx", "BASE", "GDEF", "GPOS", "GSUB", "EBSC", "JSTF", "MATH",
    "CBDT", "CBLC", "COLR", "CPAL", "SVG ", "sbix", "acnt", "avar", "bdat", "bloc", "bsln", "cvar", "fdsc", "feat", "fmtx", "fvar",
    "gvar", "hsty", "just", "lcar", "mort", "morx", "opbd", "prop", "trak", "Zapf", "Silf", "Glat", "Gloc", "Feat", "Sill" };

  /// <summary>
  /// UIntBase128: up to five bytes of seven bits each, most significant first, with the high bit
  /// set on every byte but the last. Example: 0x82 0x2C is 2·128 + 44 = 300.
  /// </summary>
  static uint Base128(byte[] b, ref int p)
  {
    uint v = 0;
    for (int i = 0; i < 5; i++) { byte c = b[p++]; v = v << 7 | (uint)(c & 127); if ((c & 128) == 0) return v; }
    throw new Exception("WOFF2: UIntBase128 non valido.");
  }
  /// <summary>
  /// 255UInt16: a byte below 253 is the value itself, 253 introduces a 16-bit value, 255 adds 253
  /// to the next byte and 254 adds 506. Example: 254 then 10 gives 516.
  /// </summary>
  static int Read255(byte[] b, ref int p)
  {
    int c = b[p++];
    if (c == 253) { int v = U16(b, p); p += 2; return v; }
    if (c == 255) return 253 + b[p++];
    if (c == 254) return 506 + b[p++];
    return c;
  }

  static Dictionary<string, byte[]> ReadWoff2(byte[] b)
  {
    // The flavor field at offset 4 tells a collection apart.
    if (U32(b, 4) == Tag("ttcf")) throw new Exception("Le raccolte WOFF2 non sono supportate.");
    // numTables is at 12 and the compressed stream length at 20. The table directory follows the
    // 48-byte header.
    int n = U16(b, 12), comp = (int)U32(b, 20), p = 48;
    var tags = new string[n]; var lens = new int[n]; var xf = new bool[n]; var ver = new int[n];
    for (int i = 0; i < n; i++) {
      int fl = b[p++];
      if ((fl & 63) == 63) { tags[i] = TagStr(U32(b, p)); p += 4; } else tags[i] = Woff2Tags[fl & 63];
      // The top two bits of the flags byte are the transform version.
      ver[i] = fl >> 6;
      int orig = (int)Base128(b, ref p);
      bool gl = tags[i] == "glyf" || tags[i] == "loca";
      // glyf and loca are transformed at version 0, and 3 is their null transform. Every other
      // table is transformed only at a non-zero version.
      xf[i] = gl ? ver[i] == 0 : ver[i] != 0;
      // A transformed entry also carries transformLength, and that is the size stored in the
      // stream.
      lens[i] = xf[i] ? (int)Base128(b, ref p) : orig;
    }
    // All table data is one Brotli stream after the directory. It is cut into tables below using
    // the lengths, in directory order.
    byte[] d = BrotliSharpLib.Brotli.DecompressBuffer(b, p, comp, null);
    var t = new Dictionary<string, byte[]>(); var raw = new Dictionary<string, byte[]>();
    int o = 0;
    for (int i = 0; i < n; i++) {
      var part = Sub(d, o, lens[i]); o += lens[i];
      // Transformed data goes to raw for rebuilding. loca's transformed data is empty and is
      // replaced when glyf is rebuilt.
      if (xf[i]) raw[tags[i]] = part; else t[tags[i]] = part;
    }
    // glyf must be rebuilt before hmtx, because Woff2Hmtx takes missing side bearings from the
    // rebuilt glyf and loca.
    if (raw.ContainsKey("glyf")) {
      byte[] glyf, loca; Woff2Glyf(raw["glyf"], out glyf, out loca);
      t["glyf"] = glyf; t["loca"] = loca;
    }
    if (raw.ContainsKey("hmtx")) t["hmtx"] = Woff2Hmtx(raw["hmtx"], t);
    return t;
  }

  /// <summary>Rebuilds glyf and loca from WOFF2's transformed glyf table.</summary>
  static void Woff2Glyf(byte[] d, out byte[] glyf, out byte[] loca)
  {
    // The transformed glyf header holds numGlyphs at 4, indexFormat at 6 and then seven 32-bit
    // stream sizes. The streams themselves follow in that order from byte 36.
    int ng = U16(d, 4), locFmt = U16(d, 6);
    var start = new int[7]; int s = 36;
    for (int i = 0; i < 7; i++) { start[i] = s; s += (int)U32(d, 8 + 4 * i); }
    // Cursors into the contour-count, point-count, flag, glyph, composite, bbox and instruction
    // streams.
    int pc = start[0], pp = start[1], pf = start[2], pg = start[3], pco = start[4], pb = start[5], pi = start[6];
    // The bbox stream starts with a bitmap of one bit per glyph, padded to 32-bit words, and the
    // explicit boxes follow it. Example: 40 glyphs give an 8-byte bitmap.
    int bitmap = pb; pb += 4 * ((ng + 31) / 32);
    var o = new List<byte>(); var offs = new int[ng + 1];
    for (int g = 0; g < ng; g++) {
      int nc = S16(d, pc); pc += 2;
      // Glyph 0 is the top bit of the first byte.
      bool hasBox = (d[bitmap + (g >> 3)] & (0x80 >> (g & 7))) != 0;
      int[] box = null;
      if (hasBox) { box = new int[4]; for (int k = 0; k < 4; k++) { box[k] = S16(d, pb); pb += 2; } }
      if (nc > 0) {
        var ends = new List<int>(); int total = 0;
        // Each contour's point count is added up; an end index is the running total minus one, as
        // in endPtsOfContours. Example: counts 4 and 3 give ends 3 and 6.
        for (int c = 0; c < nc; c++) { total += Read255(d, ref pp); ends.Add(total - 1); }
        var xs = new int[total]; var ys = new int[total]; var on = new bool[total];
        int x = 0, y = 0;
        for (int k = 0; k < total; k++) {
          // A set bit 7 marks an off-curve point. The low seven bits pick the triplet encoding,
          // and Sign takes bit 0 (bit 1 for y) as the sign.
          int fl = d[pf++]; on[k] = (fl & 128) == 0; fl &= 127;
          int dx, dy;
          // Flag ranges: below 10 only dy, 10–19 only dx, 20–83 both packed as nibbles of one
          // byte, 84–119 one byte each, 120–123 12 bits each in three bytes, 124–127 16 bits each.
          // The results are deltas from the previous point.
          if (fl < 10) { dx = 0; dy = Sign(fl, ((fl & 14) << 7) + d[pg]); pg += 1; }
          else if (fl < 20) { dx = Sign(fl, (((fl - 10) & 14) << 7) + d[pg]); dy = 0; pg += 1; }
          else if (fl < 84) { int b0 = fl - 20, b1 = d[pg]; dx = Sign(fl, 1 + (b0 & 0x30) + (b1 >> 4)); dy = Sign(fl >> 1, 1 + ((b0 & 0x0c) << 2) + (b1 & 0x0f)); pg += 1; }
          else if (fl < 120) { int b0 = fl - 84; dx = Sign(fl, 1 + ((b0 / 12) << 8) + d[pg]); dy = Sign(fl >> 1, 1 + (((b0 % 12) >> 2) << 8) + d[pg + 1]); pg += 2; }
          else if (fl < 124) { int b2 = d[pg + 1]; dx = Sign(fl, (d[pg] << 4) + (b2 >> 4)); dy = Sign(fl >> 1, ((b2 & 0x0f) << 8) + d[pg + 2]); pg += 3; }
          else { dx = Sign(fl, (d[pg] << 8) + d[pg + 1]); dy = Sign(fl >> 1, (d[pg + 2] << 8) + d[pg + 3]); pg += 4; }
          x += dx; y += dy; xs[k] = x; ys[k] = y;
        }
        // The instruction length comes from the glyph stream; the instruction bytes come from the
        // instruction stream.
        int il = Read255(d, ref pg);
        byte[] ins = Sub(d, pi, il); pi += il;
        // The explicit box is used when the bitmap has one; otherwise SimpleGlyph computes it from
        // the points.
        o.AddRange(SimpleGlyph(ends, xs, ys, on, ins, box));
      } else if (nc < 0) {
        // Component records are copied verbatim from the composite stream. Walking the flags only
        // finds where the records end and whether instructions follow.
        int c0 = pco; bool instr = false; int fl;
        do {
          // Each record starts with 4 bytes of flags and glyph index. Bit 0 makes the arguments 4
          // bytes instead of 2, bits 3/6/7 add 2, 4 or 8 bytes of scale, bit 5 means more
          // components and bit 8 means instructions.
          fl = U16(d, pco); pco += 4;
          pco += (fl & 1) != 0 ? 4 : 2;
          if ((fl & 8) != 0) pco += 2; else if ((fl & 0x40) != 0) pco += 4; else if ((fl & 0x80) != 0) pco += 8;
          if ((fl & 0x100) != 0) instr = true;
        } while ((fl & 0x20) != 0);
        // A composite header is numberOfContours -1 followed by the box from the bbox stream.
        W16(o, -1); foreach (int v in box) W16(o, v);
        for (int k = c0; k < pco; k++) o.Add(d[k]);
        if (instr) { int il = Read255(d, ref pg); W16(o, il); for (int k = 0; k < il; k++) o.Add(d[pi + k]); pi += il; }
      }
      while (o.Count % 4 != 0) o.Add(0);
      // Each glyph is padded to 4 bytes, so halved short loca offsets stay exact. Empty glyphs add
      // nothing and their loca entries are equal.
      offs[g + 1] = o.Count;
    }
    glyf = o.ToArray();
    var l = new List<byte>();
    // indexFormat 0 stores offset/2 in 16 bits; any other value stores 32-bit offsets.
    foreach (int v in offs) if (locFmt == 0) W16(l, v / 2); else W32(l, (uint)v);
    loca = l.ToArray();
  }
  /// <summary>
  /// A set bit 0 means the value is positive.
  /// </summary>
  static int Sign(int fl, int v) { return (fl & 1) != 0 ? v : -v; }

  /// <summary>Rebuilds hmtx from WOFF2's transformed form; missing side bearings are the glyphs' xMin.</summary>
  static byte[] Woff2Hmtx(byte[] d, Dictionary<string, byte[]> t)
  {
    // numGlyphs comes from maxp at 4 and numberOfHMetrics from hhea at 34. Flag bit 0 means the
    // lsbs of proportional glyphs were left out, bit 1 those of the monospaced tail.
    int ng = U16(t["maxp"], 4), nh = U16(t["hhea"], 34), fl = d[0], p = 1;
    byte[] glyf = t["glyf"], loca = t["loca"]; bool lng = S16(t["head"], 50) != 0;
    // Reads a glyph's xMin (offset 2 of its header) through loca, in the format given by head at
    // 50. An empty glyph gives 0.
    Func<int, int> xmin = g => {
      int a = lng ? (int)U32(loca, 4 * g) : 2 * U16(loca, 2 * g), e = lng ? (int)U32(loca, 4 * g + 4) : 2 * U16(loca, 2 * g + 2);
      return e > a ? S16(glyf, a + 2) : 0;
    };
    var adv = new int[nh];
    // All advances come first, then the lsb arrays that are present.
    for (int i = 0; i < nh; i++) { adv[i] = U16(d, p); p += 2; }
    var o = new List<byte>();
    // Rewritten in the normal hmtx layout: advance and lsb pairs, then the lone lsbs.
    for (int i = 0; i < nh; i++) { W16(o, adv[i]); if ((fl & 1) != 0) W16(o, xmin(i)); else { W16(o, S16(d, p)); p += 2; } }
    for (int i = nh; i < ng; i++) { if ((fl & 2) != 0) W16(o, xmin(i)); else { W16(o, S16(d, p)); p += 2; } }
    return o.ToArray();
  }

  byte[] Need(string tag)
  {
    byte[] v;
    if (!Tables.TryGetValue(tag, out v)) throw new Exception("Manca la tabella '" + tag.Trim() + "': il font non e' leggibile.");
    return v;
  }

  void Init()
  {
    // All four tables are required, and Need throws with the missing tag.
    byte[] head = Need("head"), hhea = Need("hhea"), maxp = Need("maxp"), hmtx = Need("hmtx");
    UnitsPerEm = U16(head, 18);
    Ascent = S16(hhea, 4); Descent = S16(hhea, 6);
    int ng = U16(maxp, 4), nh = U16(hhea, 34);
    IsCff = Tables.ContainsKey("CFF ");
    if (!IsCff && !Tables.ContainsKey("glyf")) throw new Exception(Tables.ContainsKey("CFF2") ? "I font CFF2 (variabili) non sono supportati." : "Il font non ha contorni (glyf o CFF).");
    for (int g = 0; g < ng; g++) {
      // Glyphs past numberOfHMetrics reuse the last advance. Their lsb comes from the trailing
      // array when it is long enough, else 0. Example: nh 3, glyph 5 gets glyph 2's advance and
      // the lsb at byte 12 + 2·2 = 16.
      int m = Math.Min(g, nh - 1);
      var gl = new Glyph { Id = g, Adv = U16(hmtx, 4 * m) };
      gl.Lsb = g < nh ? S16(hmtx, 4 * g + 2) : (4 * nh + 2 * (g - nh) + 2 <= hmtx.Length ? S16(hmtx, 4 * nh + 2 * (g - nh)) : 0);
      Glyphs.Add(gl);
    }
    // Outlines are read after the metrics loop, because the readers fill in the Glyph objects it
    // created.
    if (IsCff) ReadCff(Tables["CFF "]); else ReadGlyf(head);
    // post comes after the outlines: CFF charset names are set first, and ReadPost only fills
    // names that are still empty.
    if (Tables.ContainsKey("post")) ReadPost(Tables["post"]);
    if (Tables.ContainsKey("cmap")) ReadCmap(Tables["cmap"]);
    // Code points are added in ascending order, and ids beyond the glyph count are skipped.
    foreach (var kv in Cmap.OrderBy(kv => kv.Key)) if (kv.Value < Glyphs.Count) Glyphs[kv.Value].Unicodes.Add(kv.Key);
    if (Tables.ContainsKey("name")) ReadNames(Tables["name"]);
    // The typographic family and subfamily (16, 17) take priority over 1 and 2.
    Family = NameText(16) ?? NameText(1) ?? ""; Style = NameText(17) ?? NameText(2) ?? "";
    Dirty = false;
  }

  void Fail(int gid, Exception ex)
  {
    // Messages stop being added once the text passes 300 characters, and later failures go
    // unreported.
    if (LastError.Length < 300) LastError += (LastError.Length > 0 ? "; " : "") + "glifo " + gid + ": " + ex.Message;
  }

  // ---- TrueType outlines

  void ReadGlyf(byte[] head)
  {
    // head.indexToLocFormat at offset 50: 0 means 16-bit halved offsets. Example: a short entry of
    // 0x0120 is byte 576.
    byte[] glyf = Tables["glyf"], loca = Need("loca"); bool lng = S16(head, 50) != 0;
    int n = Glyphs.Count;
    var offs = new int[n + 1];
    for (int i = 0; i <= n; i++) offs[i] = lng ? (int)U32(loca, 4 * i) : 2 * U16(loca, 2 * i);
    for (int g = 0; g < n; g++) {
      var gl = Glyphs[g];
      try {
        // Raw keeps the glyph's exact bytes, hinting instructions included, so Save can write an
        // unedited glyph back unchanged.
        gl.Raw = Sub(glyf, offs[g], Math.Max(0, offs[g + 1] - offs[g]));
        // A negative numberOfContours marks a composite.
        gl.Composite = gl.Raw.Length >= 10 && S16(gl.Raw, 0) < 0;
        // Contours are flattened, so editing sees a composite as a plain outline. A glyph that
        // fails to decode gets empty data and is reported through Fail.
        gl.Contours = GlyfContours(glyf, offs, g, 0);
      } catch (Exception ex) { gl.Raw = new byte[0]; gl.Contours = new List<List<GPt>>(); Fail(g, ex); }
    }
  }

  /// <summary>Contours of one glyf glyph; composites are flattened (components placed by their offsets and matrices).</summary>
  static List<List<GPt>> GlyfContours(byte[] glyf, int[] offs, int g, int depth)
  {
    var r = new List<List<GPt>>();
    // An out-of-range id, an empty glyph or nesting deeper than 8 gives no contours, which also
    // ends a composite that refers to itself.
    if (g >= offs.Length - 1 || offs[g + 1] <= offs[g] || depth > 8) return r;
    int p = offs[g], nc = S16(glyf, p);
    // Skips numberOfContours and the bounding box.
    p += 10;
    if (nc >= 0) {
      var ends = new int[nc];
      for (int i = 0; i < nc; i++) { ends[i] = U16(glyf, p); p += 2; }
      int np = nc > 0 ? ends[nc - 1] + 1 : 0;
      // Skips instructionLength and the instructions.
      p += 2 + U16(glyf, p);
      var fl = new byte[np];
      // Flag bit 3 means the next byte says how many more times this flag repeats.
      for (int i = 0; i < np; ) {
        byte f = glyf[p++]; fl[i++] = f;
        if ((f & 8) != 0) { int rep = glyf[p++]; while (rep-- > 0 && i < np) fl[i++] = f; }
      }
      var xs = new int[np]; var ys = new int[np];
      int v = 0;
      for (int i = 0; i < np; i++) {
        // Bit 1 means a one-byte x, positive when bit 4 is set. Without bit 1, bit 4 means the
        // same x as before, and a clear bit 4 means a signed 16-bit delta. Example: flag 0x12 with
        // byte 7 is +7; flag 0x02 with byte 7 is -7.
        if ((fl[i] & 2) != 0) { int d = glyf[p++]; v += (fl[i] & 16) != 0 ? d : -d; }
        else if ((fl[i] & 16) == 0) { v += S16(glyf, p); p += 2; }
        xs[i] = v;
      }
      v = 0;
      for (int i = 0; i < np; i++) {
        // y uses bits 2 and 5 in the same way.
        if ((fl[i] & 4) != 0) { int d = glyf[p++]; v += (fl[i] & 32) != 0 ? d : -d; }
        else if ((fl[i] & 32) == 0) { v += S16(glyf, p); p += 2; }
        ys[i] = v;
      }
      int k = 0;
      for (int c = 0; c < nc; c++) {
        var ring = new List<GPt>();
        // Flag bit 0 marks on-curve points, and endPtsOfContours splits the points into contours.
        for (; k <= ends[c]; k++) ring.Add(new GPt(xs[k], ys[k], (fl[k] & 1) != 0));
        r.Add(ring);
      }
      return r;
    }
    int flags;
    do {
      // Bit 0 chooses 16-bit arguments over signed 8-bit ones.
      flags = U16(glyf, p); int gi = U16(glyf, p + 2); p += 4;
      double dx, dy;
      if ((flags & 1) != 0) { dx = S16(glyf, p); dy = S16(glyf, p + 2); p += 4; }
      else { dx = (sbyte)glyf[p]; dy = (sbyte)glyf[p + 1]; p += 2; }
      if ((flags & 2) == 0) dx = dy = 0; // anchor-point matching: the component stays in place
      double a = 1, b = 0, c2 = 0, d2 = 1;
      // F2Dot14 values (value / 16384): bit 3 gives one scale, bit 6 separate x and y scales, bit
      // 7 a 2×2 matrix.
      if ((flags & 8) != 0) { a = d2 = S16(glyf, p) / 16384.0; p += 2; }
      else if ((flags & 0x40) != 0) { a = S16(glyf, p) / 16384.0; d2 = S16(glyf, p + 2) / 16384.0; p += 4; }
      else if ((flags & 0x80) != 0) { a = S16(glyf, p) / 16384.0; b = S16(glyf, p + 2) / 16384.0; c2 = S16(glyf, p + 4) / 16384.0; d2 = S16(glyf, p + 6) / 16384.0; p += 8; }
      foreach (var ring in GlyfContours(glyf, offs, gi, depth + 1)) {
        // x' = a·x + c2·y + dx and y' = b·x + d2·y + dy. The recursive call builds new points, so
        // changing them in place touches nothing else.
        foreach (var pt in ring) { double x = pt.X, y = pt.Y; pt.X = a * x + c2 * y + dx; pt.Y = b * x + d2 * y + dy; }
        r.Add(ring);
      }
    } while ((flags & 0x20) != 0);
    return r;
  }

  // ---- CFF outlines

  static List<byte[]> ReadIndex(byte[] b, ref int p)
  {
    // An INDEX is a count, an offSize, count + 1 offsets (1-based) and then the data.
    var r = new List<byte[]>();
    int n = U16(b, p);
    // An empty INDEX is only its 2-byte count.
    if (n == 0) { p += 2; return r; }
    // db is the byte before the data, because offsets start at 1. Example: count 2 with offSize 1
    // has offsets at p+3..p+5 and data from p+6, so db = p+5.
    int os = b[p + 2], ob = p + 3, db = ob + (n + 1) * os - 1;
    Func<int, int> off = i => { int v = 0; for (int k = 0; k < os; k++) v = v << 8 | b[ob + i * os + k]; return v; };
    for (int i = 0; i < n; i++) r.Add(Sub(b, db + off(i), off(i + 1) - off(i)));
    // p is left just after the data, so consecutive INDEXes can be read in order.
    p = db + off(n);
    return r;
  }

  /// <summary>
  /// Each entry also keeps its raw operand bytes, so BuildCff can copy it unchanged.
  /// </summary>
  static List<DictEnt> ReadDict(byte[] b, int s, int e)
  {
    var r = new List<DictEnt>(); var vals = new List<double>();
    int st = s, i = s;
    while (i < e) {
      int v = b[i];
      // Bytes 0–21 are operators. 12 is an escape, stored as 1200 plus the next byte: for example
      // 12 30 (ROS) becomes 1230.
      if (v <= 21) {
        int op = v, at = i; i++;
        if (v == 12) op = 1200 + b[i++];
        r.Add(new DictEnt { Op = op, Args = vals.ToArray(), Raw = Sub(b, st, at - st) });
        vals.Clear(); st = i;
      }
      else if (v == 28) { vals.Add(S16(b, i + 1)); i += 3; }
      else if (v == 29) { vals.Add((int)U32(b, i + 1)); i += 5; }
      else if (v == 30) {
        // Real numbers are nibbles: 0–9 digits, a '.', b 'E', c 'E-', e '-', f ends; d adds
        // nothing. Example: 1E E2 A2 5F reads "-2.25".
        var sb = new StringBuilder(); i++;
        for (bool end = false; !end; i++)
          for (int h = 0; h < 2 && !end; h++) {
            int nb = h == 0 ? b[i] >> 4 : b[i] & 15;
            if (nb <= 9) sb.Append((char)('0' + nb)); else if (nb == 10) sb.Append('.'); else if (nb == 11) sb.Append('E');
            else if (nb == 12) sb.Append("E-"); else if (nb == 14) sb.Append('-'); else if (nb == 15) end = true;
          }
        // Text that does not parse becomes 0.
        double dv; double.TryParse(sb.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out dv);
        vals.Add(dv);
      }
      else if (v >= 32 && v <= 246) { vals.Add(v - 139); i++; }
      else if (v >= 247 && v <= 250) { vals.Add((v - 247) * 256 + b[i + 1] + 108); i += 2; }
      else if (v >= 251 && v <= 254) { vals.Add(-(v - 251) * 256 - b[i + 1] - 108); i += 2; }
      else i++;
    }
    return r;
  }
  /// <summary>
  /// Returns the first entry's operands for op, or null when the op is absent.
  /// </summary>
  static double[] DictGet(List<DictEnt> d, int op) { var e = d.FirstOrDefault(x => x.Op == op); return e != null ? e.Args : null; }

  /// <summary>
  /// Subroutines and widths for one glyph. The widths are read but the outline ignores them.
  /// </summary>
  class CharCtx { public List<byte[]> G, L; public double Nominal, Default; }

  void ReadCff(byte[] b)
  {
    // The header size is at byte 2. The Name INDEX is skipped.
    int p = b[2];
    ReadIndex(b, ref p);
    var top = ReadIndex(b, ref p);
    var strings = ReadIndex(b, ref p);
    var gsubrs = ReadIndex(b, ref p);
    // Only the first font of the Top DICT INDEX is read.
    var td = ReadDict(top[0], 0, top[0].Length);
    // Op 17 is the CharStrings offset, and it must be present.
    int csOff = (int)DictGet(td, 17)[0];
    var cs = ReadIndex(b, ref csOff);
    // Only glyphs present both in maxp and CharStrings are decoded. Any others keep no outline.
    int n = Math.Min(cs.Count, Glyphs.Count);
    // A ROS operator (12 30) marks a CID-keyed font.
    cff = new CffFont { Top = td, Strings = strings, GSubrs = gsubrs, Cid = DictGet(td, 1230) != null, LSubrs = new List<byte[]>() };
    // The Private operator's operands are (size, offset). Subrs (19) is relative to the start of
    // the private dict; 20 is defaultWidthX and 21 nominalWidthX.
    Func<double[], CharCtx> priv = pr => {
      var c = new CharCtx { G = gsubrs, L = new List<byte[]>() };
      if (pr == null) return c;
      int ps = (int)pr[0], po = (int)pr[1];
      var pd = ReadDict(b, po, po + ps);
      var sub = DictGet(pd, 19); if (sub != null) { int q = po + (int)sub[0]; c.L = ReadIndex(b, ref q); }
      var nw = DictGet(pd, 21); if (nw != null) c.Nominal = nw[0];
      var dw = DictGet(pd, 20); if (dw != null) c.Default = dw[0];
      // Only the first private dict read is kept for saving.
      if (cff.Priv == null) { cff.Priv = pd; cff.LSubrs = c.L; cff.NominalW = c.Nominal; }
      return c;
    };
    var ctx = new CharCtx[n];
    if (cff.Cid) {
      // FDArray (12 36): each font dict's own Private operator gives one context.
      int fa = (int)DictGet(td, 1236)[0];
      var fds = ReadIndex(b, ref fa).Select(fd => priv(DictGet(ReadDict(fd, 0, fd.Length), 18))).ToList();
      // FDSelect (12 37): format 0 has one FD byte per glyph. Format 3 has ranges of a 16-bit
      // first glyph and an FD byte, followed by a sentinel, so next is either the following
      // range's start or the sentinel.
      int fs = (int)DictGet(td, 1237)[0];
      if (b[fs] == 0) for (int g = 0; g < n; g++) ctx[g] = fds[b[fs + 1 + g]];
      else {
        int nr = U16(b, fs + 1);
        for (int r = 0; r < nr; r++) {
          int first = U16(b, fs + 3 + 3 * r), fd = b[fs + 5 + 3 * r], next = U16(b, fs + 6 + 3 * r);
          for (int g = first; g < next && g < n; g++) ctx[g] = fds[fd];
        }
      }
      // Glyphs not covered fall back to FD 0.
      for (int g = 0; g < n; g++) if (ctx[g] == null) ctx[g] = fds[0];
    } else {
      var c = priv(DictGet(td, 18));
      for (int g = 0; g < n; g++) ctx[g] = c;
    }
    // charset: string id (or CID) of each glyph
    cff.Sids = new int[Glyphs.Count];
    // Offsets 0 to 2 name predefined charsets, which are read here as identity.
    var cso = DictGet(td, 15); int co = cso != null ? (int)cso[0] : 0;
    if (co > 2) {
      // Glyph 0 is .notdef and is never listed. Format 0 is an array of SIDs; formats 1 and 2 are
      // ranges with an 8-bit or 16-bit count of extra ids. Example: first 100, left 2 gives glyphs
      // SIDs 100, 101 and 102.
      int f = b[co], q = co + 1, g = 1;
      while (g < Glyphs.Count) {
        if (f == 0) { cff.Sids[g++] = U16(b, q); q += 2; continue; }
        int first = U16(b, q), left = f == 1 ? b[q + 2] : U16(b, q + 2); q += f == 1 ? 3 : 4;
        for (int k = 0; k <= left && g < Glyphs.Count; k++) cff.Sids[g++] = first + k;
      }
    } else for (int g = 1; g < Glyphs.Count; g++) cff.Sids[g] = g;
    for (int g = 0; g < n; g++) {
      var gl = Glyphs[g];
      gl.Raw = cs[g];
      int sd = cff.Sids[g];
      // Only name-keyed fonts get names here: SIDs below 391 are standard strings, higher ones
      // index the String INDEX.
      if (!cff.Cid) gl.Name = sd < 391 ? CffStd[sd] : sd - 391 < strings.Count ? Encoding.ASCII.GetString(strings[sd - 391]) : "";
      try {
        // The cubic commands are kept in Cff, so an unedited CFF glyph can be saved without going
        // through quadratics.
        gl.Cff = RunCharString(cs[g], ctx[g]);
        gl.Contours = CubicToQuad(gl.Cff);
      } catch (Exception ex) { gl.Cff = new List<PathCmd>(); gl.Contours = new List<List<GPt>>(); Fail(g, ex); }
    }
  }

  /// <summary>Runs a Type 2 charstring and returns its outline as absolute M/L/C commands.</summary>
  static List<PathCmd> RunCharString(byte[] code, CharCtx ctx)
  {
    // st is the operand stack, (x, y) the current point, and stems counts hints for the hintmask
    // byte length.
    var o = new List<PathCmd>(); var st = new List<double>();
    double x = 0, y = 0; int stems = 0; bool width = false, done = false;
    // The subroutine number bias depends on how many subroutines there are.
    Func<int, int> Bias = cnt => cnt < 1240 ? 107 : cnt < 33900 ? 1131 : 32768;
    Action<double, double> line = (dx, dy) => { x += dx; y += dy; o.Add(new PathCmd('L', x, y)); };
    Action<double, double, double, double, double, double> curve = (a, b, c, d, e, f) => {
      double x1 = x + a, y1 = y + b, x2 = x1 + c, y2 = y1 + d; x = x2 + e; y = y2 + f;
      o.Add(new PathCmd('C', x1, y1, x2, y2, x, y));
    };
    // The first stack-clearing operator may carry an extra leading operand, the width. It is
    // dropped when the operand count's parity differs from the operator's usual parity: even for
    // stems, rmoveto and endchar, odd for hmoveto and vmoveto. Example: an rmoveto with 3 operands
    // loses its first one.
    Action<int> takeWidth = even => { if (!width && st.Count % 2 != even) st.RemoveAt(0); width = true; };
    Action<byte[], int> run = null;
    run = (cs, depth) => {
      // The depth limit stops runaway subroutine recursion.
      if (depth > 10) throw new Exception("subroutine troppo annidate");
      int i = 0;
      // done stops every nesting level as soon as endchar runs.
      while (i < cs.Length && !done) {
        int v = cs[i++];
        // Operand encodings: 28 is a 16-bit value, 32–246 one byte, 247–254 two bytes, and 255 a
        // 16.16 fixed-point value.
        if (v >= 32 || v == 28) {
          if (v == 28) { st.Add(S16(cs, i)); i += 2; }
          else if (v <= 246) st.Add(v - 139);
          else if (v <= 250) st.Add((v - 247) * 256 + cs[i++] + 108);
          else if (v <= 254) st.Add(-(v - 251) * 256 - cs[i++] - 108);
          else { st.Add((int)U32(cs, i) / 65536.0); i += 4; }
          continue;
        }
        switch (v) {
          case 1: case 3: case 18: case 23: takeWidth(0); stems += st.Count / 2; st.Clear(); break;
          // Operands left for hintmask or cntrmask are implicit vstems. The mask bytes that
          // follow, one bit per stem rounded up, are skipped. Example: 10 stems means 2 bytes.
          case 19: case 20: takeWidth(0); stems += st.Count / 2; st.Clear(); i += (stems + 7) / 8; break;
          // Move operators emit an absolute 'M' at the new point.
          case 21: takeWidth(0); x += st[0]; y += st[1]; o.Add(new PathCmd('M', x, y)); st.Clear(); break;
          case 22: takeWidth(1); x += st[0]; o.Add(new PathCmd('M', x, y)); st.Clear(); break;
          case 4: takeWidth(1); y += st[0]; o.Add(new PathCmd('M', x, y)); st.Clear(); break;
          case 5: for (int k = 0; k + 1 < st.Count; k += 2) line(st[k], st[k + 1]); st.Clear(); break;
          case 6: case 7: {
              bool h = v == 6;
              // Lines alternate direction, starting horizontal for 6 and vertical for 7.
              foreach (double d in st) { if (h) line(d, 0); else line(0, d); h = !h; }
              st.Clear(); break;
            }
          case 8: for (int k = 0; k + 5 < st.Count; k += 6) curve(st[k], st[k + 1], st[k + 2], st[k + 3], st[k + 4], st[k + 5]); st.Clear(); break;
          case 24: {
              int k = 0;
              // rcurveline draws curves and then one final line; rlinecurve draws lines and then
              // one final curve.
              for (; k + 5 < st.Count - 2; k += 6) curve(st[k], st[k + 1], st[k + 2], st[k + 3], st[k + 4], st[k + 5]);
              line(st[k], st[k + 1]); st.Clear(); break;
            }
          case 25: {
              int k = 0;
              for (; k + 1 < st.Count - 6; k += 2) line(st[k], st[k + 1]);
              curve(st[k], st[k + 1], st[k + 2], st[k + 3], st[k + 4], st[k + 5]); st.Clear(); break;
            }
          case 26: case 27: {
              int k = 0; double d1 = 0;
              // With an odd count, the leading d1 is the first curve's extra start offset (dx for
              // 26, dy for 27).
              if (st.Count % 2 == 1) d1 = st[k++];
              for (; k + 3 < st.Count; k += 4) {
                if (v == 26) curve(d1, st[k], st[k + 1], st[k + 2], 0, st[k + 3]);
                else curve(st[k], d1, st[k + 1], st[k + 2], st[k + 3], 0);
                d1 = 0;
              }
              st.Clear(); break;
            }
          case 30: case 31: {
              bool h = v == 31;
              for (int k = 0; k + 3 < st.Count; k += 4) {
                // The curves alternate their start direction. A fifth operand on the last curve
                // gives its otherwise zero end delta.
                double last = st.Count - k == 5 ? st[k + 4] : 0;
                if (h) curve(st[k], 0, st[k + 1], st[k + 2], last, st[k + 3]);
                else curve(0, st[k], st[k + 1], st[k + 2], st[k + 3], last);
                h = !h;
              }
              st.Clear(); break;
            }
          case 10: case 29: {
              var subs = v == 10 ? ctx.L : ctx.G;
              // The subroutine index is the operand plus the bias. Example: with 12 subroutines
              // the bias is 107, so operand -107 is subroutine 0.
              int idx = (int)st[st.Count - 1] + Bias(subs.Count); st.RemoveAt(st.Count - 1);
              run(subs[idx], depth + 1); break;
            }
          // return ends only the current subroutine.
          case 11: return;
          case 14: takeWidth(0); st.Clear(); done = true; break;
          case 12: {
              int e = cs[i++]; var a = st;
              // Each flex form draws two curves, and the flex depth operand is ignored. The hflex
              // forms bring y back to its value at the start.
              if (e == 35) { curve(a[0], a[1], a[2], a[3], a[4], a[5]); curve(a[6], a[7], a[8], a[9], a[10], a[11]); }
              else if (e == 34) { double y0 = y; curve(a[0], 0, a[1], a[2], a[3], 0); curve(a[4], 0, a[5], y0 - y - 0, a[6], 0); }
              else if (e == 36) { double y0 = y; curve(a[0], a[1], a[2], a[3], a[4], 0); curve(a[5], 0, a[6], a[7], a[8], y0 - y - a[7]); }
              else if (e == 37) {
                double x0 = x, y0 = y, sx = a[0] + a[2] + a[4] + a[6] + a[8], sy = a[1] + a[3] + a[5] + a[7] + a[9];
                curve(a[0], a[1], a[2], a[3], a[4], a[5]);
                if (Math.Abs(sx) > Math.Abs(sy)) curve(a[6], a[7], a[8], a[9], a[10], y0 - (y + a[7] + a[9]));
                else curve(a[6], a[7], a[8], a[9], x0 - (x + a[6] + a[8]), a[10]);
              }
              st.Clear(); break;
            }
          // Any other operator just clears the stack.
          default: st.Clear(); break;
        }
      }
    };
    run(code, 0);
    return o;
  }

  /// <summary>
  /// Quadratic form of a cubic outline for editing: each cubic is split into the fewest pieces
  /// (at most 8) whose single-quadratic approximation stays within half a unit.
  /// </summary>
  static List<List<GPt>> CubicToQuad(List<PathCmd> cmds)
  {
    var r = new List<List<GPt>>(); List<GPt> cur = null;
    double x = 0, y = 0;
    Action finish = () => {
      if (cur == null) return;
      // A closing point equal to the start is removed when on-curve, because contours close
      // implicitly.
      if (cur.Count > 1) { GPt f = cur[0], l = cur[cur.Count - 1]; if (l.On && Math.Abs(f.X - l.X) < 1e-6 && Math.Abs(f.Y - l.Y) < 1e-6) cur.RemoveAt(cur.Count - 1); }
      if (cur.Count > 0) r.Add(cur);
      cur = null;
    };
    foreach (var c in cmds) {
      if (c.Op == 'M') { finish(); cur = new List<GPt> { new GPt(c.P[0], c.P[1], true) }; x = c.P[0]; y = c.P[1]; continue; }
      // Drawing without a move starts from the current point.
      if (cur == null) cur = new List<GPt> { new GPt(x, y, true) };
      if (c.Op == 'L') { x = c.P[0]; y = c.P[1]; cur.Add(new GPt(x, y, true)); continue; }
      double x1 = c.P[0], y1 = c.P[1], x2 = c.P[2], y2 = c.P[3], x3 = c.P[4], y3 = c.P[5];
      // e = P3 − 3P2 + 3P1 − P0. One quadratic deviates by at most √3/36·|e|, and n equal pieces
      // divide that by n³. Example: |e| 100 gives err 4.81, then 0.60 for n 2 and 0.18 for n 3, so
      // 3 pieces.
      double ex = x3 - 3 * x2 + 3 * x1 - x, ey = y3 - 3 * y2 + 3 * y1 - y;
      double err = Math.Sqrt(ex * ex + ey * ey) * Math.Sqrt(3) / 36;
      int n = 1; while (n < 8 && err / (n * n * n) > 0.5) n++;
      double X0 = x, Y0 = y;
      Func<double, double, double, double, double, double> bez = (a, b, cc, d, t) => { double u = 1 - t; return u * u * u * a + 3 * u * u * t * b + 3 * u * t * t * cc + t * t * t * d; };
      Func<double, double, double, double, double, double> der = (a, b, cc, d, t) => { double u = 1 - t; return 3 * u * u * (b - a) + 6 * u * t * (cc - b) + 3 * t * t * (d - cc); };
      for (int k = 0; k < n; k++) {
        // Each piece's cubic control points come from the derivative at its ends, with h a third
        // of the parameter step.
        double t0 = (double)k / n, t1 = (double)(k + 1) / n, h = (t1 - t0) / 3;
        double px = bez(X0, x1, x2, x3, t0), py = bez(Y0, y1, y2, y3, t0), qx = bez(X0, x1, x2, x3, t1), qy = bez(Y0, y1, y2, y3, t1);
        double c1x = px + h * der(X0, x1, x2, x3, t0), c1y = py + h * der(Y0, y1, y2, y3, t0);
        double c2x = qx - h * der(X0, x1, x2, x3, t1), c2y = qy - h * der(Y0, y1, y2, y3, t1);
        // The quadratic control point is (3(c1 + c2) − p − q) / 4.
        cur.Add(new GPt((3 * (c1x + c2x) - px - qx) / 4, (3 * (c1y + c2y) - py - qy) / 4, false));
        // The last piece ends exactly on the cubic's end point, so rounding cannot drift.
        cur.Add(new GPt(k == n - 1 ? x3 : qx, k == n - 1 ? y3 : qy, true));
      }
      x = x3; y = y3;
    }
    finish();
    return r;
  }

  // ---- cmap and names

  void ReadCmap(byte[] c)
  {
    // numTables is at offset 2, with 8-byte records of platform, encoding and offset.
    int n = U16(c, 2), best = -1, score = 0;
    for (int i = 0; i < n; i++) {
      int pl = U16(c, 4 + 8 * i), en = U16(c, 6 + 8 * i), off = (int)U32(c, 8 + 8 * i);
      if (off >= c.Length) continue;
      int fmt = U16(c, off), s = 0;
      // Scores: full Unicode format 12 is 5, BMP Unicode format 4 is 4, a Windows symbol subtable
      // is 3, any other format 0, 4 or 6 is 1. The highest wins and the first one wins a tie.
      if (fmt == 12 && (pl == 0 || (pl == 3 && en == 10))) s = 5;
      else if (fmt == 4 && (pl == 0 || (pl == 3 && en == 1))) s = 4;
      else if (pl == 3 && en == 0 && (fmt == 4 || fmt == 6)) s = 3;
      else if (fmt == 4 || fmt == 6 || fmt == 0) s = 1;
      if (s > score) { score = s; best = off; }
    }
    if (best < 0) return;
    int f = U16(c, best);
    // Format 0 is a 256-byte glyph array at offset 6.
    if (f == 0) { for (int k = 0; k < 256; k++) if (c[best + 6 + k] != 0) Cmap[k] = c[best + 6 + k]; }
    else if (f == 6) { int first = U16(c, best + 6), cnt = U16(c, best + 8); for (int k = 0; k < cnt; k++) { int g = U16(c, best + 10 + 2 * k); if (g != 0) Cmap[first + k] = g; } }
    else if (f == 12) {
      // Format 12 has nGroups at 12 and 12-byte groups (start, end, startGlyph) from 16.
      int ng = (int)U32(c, best + 12);
      for (int k = 0; k < ng; k++) {
        int q = best + 16 + 12 * k; uint a = U32(c, q), e = U32(c, q + 4); int g = (int)U32(c, q + 8);
        // Stops at 0x10FFFF, the last Unicode code point.
        for (uint cp = a; cp <= e && cp <= 0x10FFFF; cp++) if (g + (int)(cp - a) != 0) Cmap[(int)cp] = g + (int)(cp - a);
      }
    } else if (f == 4) {
      // After segCountX2 at +6 come endCode from +14, a 2-byte pad, then startCode, idDelta and
      // idRangeOffset.
      int seg = U16(c, best + 6) / 2, ends = best + 14, starts = ends + 2 * seg + 2, deltas = starts + 2 * seg, ros = deltas + 2 * seg;
      for (int k = 0; k < seg; k++) {
        int e = U16(c, ends + 2 * k), a = U16(c, starts + 2 * k), dl = U16(c, deltas + 2 * k), ro = U16(c, ros + 2 * k);
        // 0xFFFF is skipped; it only terminates the last segment.
        for (int cp = a; cp <= e && cp != 0xFFFF; cp++) {
          int g;
          // Without a range offset, the glyph is the code point plus the delta modulo 65536.
          // Example: start 0x41 with delta 0xFFE3 maps 'A' to 36. With a range offset, the glyph
          // id is read ro bytes past that segment's own idRangeOffset slot, 2 bytes per code point
          // from the start, and non-zero results also get the delta.
          if (ro == 0) g = (cp + dl) & 0xFFFF;
          else { int q = ros + 2 * k + ro + 2 * (cp - a); g = q + 1 < c.Length ? U16(c, q) : 0; if (g != 0) g = (g + dl) & 0xFFFF; }
          if (g != 0) Cmap[cp] = g;
        }
      }
    }
  }

  // Glyph names by index: the 258 standard Macintosh names of post version 2, and the CFF standard strings (SIDs 0 to 390).
  static readonly string[] MacNames = (
    ".notdef .null nonmarkingreturn space exclam quotedbl numbersign dollar percent ampersand quotesingle parenleft parenright asterisk plus comma hyphen period slash zero one two " +
    "three four five six seven eight nine colon semicolon less equal greater question at A B C D E F G H I J K L M N O P Q R S T U V W X Y Z bracketleft backslash bracketright " +
    "asciicircum underscore grave a b c d e f g h i j k l m n o p q r s t u v w x y z braceleft bar braceright asciitilde Adieresis Aring Ccedilla Eacute Ntilde Odieresis Udieresis " +
    "aacute agrave acircumflex adieresis atilde aring ccedilla eacute egrave ecircumflex edieresis iacute igrave icircumflex idieresis ntilde oacute ograve ocircumflex odieresis " +
    "otilde uacute ugrave ucircumflex udieresis dagger degree cent sterling section bullet paragraph germandbls registered copyright trademark acute dieresis notequal AE Oslash " +
    "infinity plusminus lessequal greaterequal yen mu partialdiff summation product pi integral ordfeminine ordmasculine Omega ae oslash questiondown exclamdown logicalnot radical " +
    "florin approxequal Delta guillemotleft guillemotright ellipsis nonbreakingspace Agrave Atilde Otilde OE oe endash emdash quotedblleft quotedblright quoteleft quoteright divide " +
    "lozenge ydieresis Ydieresis fraction currency guilsinglleft guilsinglright fi fl daggerdbl periodcentered quotesinglbase quotedblbase perthousand Acircumflex Ecircumflex Aacute " +
    "Edieresis Egrave Iacute Icircumflex Idieresis Igrave Oacute Ocircumflex apple Ograve Uacute Ucircumflex Ugrave dotlessi circumflex tilde macron breve dotaccent ring cedilla " +
    "hungarumlaut ogonek caron Lslash lslash Scaron scaron Zcaron zcaron brokenbar Eth eth Yacute yacute Thorn thorn minus multiply onesuperior twosuperior threesuperior onehalf " +
    "onequarter threequarters franc Gbreve gbreve Idotaccent Scedilla scedilla Cacute cacute Ccaron ccaron dcroat").Split(' ');
  static readonly string[] CffStd = (
    ".notdef space exclam quotedbl numbersign dollar percent ampersand quoteright parenleft parenright asterisk plus comma hyphen period slash zero one two three four five six seven " +
    "eight nine colon semicolon less equal greater question at A B C D E F G H I J K L M N O P Q R S T U V W X Y Z bracketleft backslash bracketright asciicircum underscore quoteleft " +
    "a b c d e f g h i j k l m n o p q r s t u v w x y z braceleft bar braceright asciitilde exclamdown cent sterling fraction yen florin section currency quotesingle quotedblleft " +
    "guillemotleft guilsinglleft guilsinglright fi fl endash dagger daggerdbl periodcentered paragraph bullet quotesinglbase quotedblbase quotedblright guillemotright ellipsis " +
    "perthousand questiondown grave acute circumflex tilde macron breve dotaccent dieresis ring cedilla hungarumlaut ogonek caron emdash AE ordfeminine Lslash Oslash OE ordmasculine " +
    "ae dotlessi lslash oslash oe germandbls onesuperior logicalnot mu trademark Eth onehalf plusminus Thorn onequarter divide brokenbar degree thorn threequarters twosuperior " +
    "registered minus eth multiply threesuperior copyright Aacute Acircumflex Adieresis Agrave Aring Atilde Ccedilla Eacute Ecircumflex Edieresis Egrave Iacute Icircumflex Idieresis " +
    "Igrave Ntilde Oacute Ocircumflex Odieresis Ograve Otilde Scaron Uacute Ucircumflex Udieresis Ugrave Yacute Ydieresis Zcaron aacute acircumflex adieresis agrave aring atilde " +
    "ccedilla eacute ecircumflex edieresis egrave iacute icircumflex idieresis igrave ntilde oacute ocircumflex odieresis ograve otilde scaron uacute ucircumflex udieresis ugrave " +
    "yacute ydieresis zcaron exclamsmall Hungarumlautsmall dollaroldstyle dollarsuperior ampersandsmall Acutesmall parenleftsuperior parenrightsuperior twodotenleader onedotenleader " +
    "zerooldstyle oneoldstyle twooldstyle threeoldstyle fouroldstyle fiveoldstyle sixoldstyle sevenoldstyle eightoldstyle nineoldstyle commasuperior threequartersemdash periodsuperior " +
    "questionsmall asuperior bsuperior centsuperior dsuperior esuperior isuperior lsuperior msuperior nsuperior osuperior rsuperior ssuperior tsuperior ff ffi ffl parenleftinferior " +
    "parenrightinferior Circumflexsmall hyphensuperior Gravesmall Asmall Bsmall Csmall Dsmall Esmall Fsmall Gsmall Hsmall Ismall Jsmall Ksmall Lsmall Msmall Nsmall Osmall Psmall " +
    "Qsmall Rsmall Ssmall Tsmall Usmall Vsmall Wsmall Xsmall Ysmall Zsmall colonmonetary onefitted rupiah Tildesmall exclamdownsmall centoldstyle Lslashsmall Scaronsmall Zcaronsmall " +
    "Dieresissmall Brevesmall Caronsmall Dotaccentsmall Macronsmall figuredash hypheninferior Ogoneksmall Ringsmall Cedillasmall questiondownsmall oneeighth threeeighths fiveeighths " +
    "seveneighths onethird twothirds zerosuperior foursuperior fivesuperior sixsuperior sevensuperior eightsuperior ninesuperior zeroinferior oneinferior twoinferior threeinferior " +
    "fourinferior fiveinferior sixinferior seveninferior eightinferior nineinferior centinferior dollarinferior periodinferior commainferior Agravesmall Aacutesmall Acircumflexsmall " +
    "Atildesmall Adieresissmall Aringsmall AEsmall Ccedillasmall Egravesmall Eacutesmall Ecircumflexsmall Edieresissmall Igravesmall Iacutesmall Icircumflexsmall Idieresissmall " +
    "Ethsmall Ntildesmall Ogravesmall Oacutesmall Ocircumflexsmall Otildesmall Odieresissmall OEsmall Oslashsmall Ugravesmall Uacutesmall Ucircumflexsmall Udieresissmall Yacutesmall " +
    "Thornsmall Ydieresissmall 001.000 001.001 001.002 001.003 Black Bold Book Light Medium Regular Roman Semibold").Split(' ');

  /// <summary>Names of a version 2 post table for the glyphs still unnamed (other versions carry none).</summary>
  void ReadPost(byte[] t)
  {
    if (t.Length < 34 || U32(t, 0) != 0x00020000) return;
    // numGlyphs is at 32 and the per-glyph indices at 34, followed by the Pascal strings.
    int n = U16(t, 32); var extra = new List<string>();
    // Each string is a length byte and that many ASCII bytes, cut short at the end of the table.
    for (int q = 34 + 2 * n; q < t.Length; q += 1 + t[q]) extra.Add(Encoding.ASCII.GetString(t, q + 1, Math.Min(t[q], t.Length - q - 1)));
    for (int g = 0; g < Math.Min(n, Glyphs.Count); g++) {
      int k = U16(t, 34 + 2 * g);
      // Indices below 258 are standard Mac names; higher ones count into the strings.
      if (Glyphs[g].Name == "") Glyphs[g].Name = k < 258 ? MacNames[k] : k - 258 < extra.Count ? extra[k - 258] : "";
    }
  }

  /// <summary>A version 2 post table naming every glyph, on the header of <paramref name="old"/>.</summary>
  byte[] Post(byte[] old)
  {
    // The old 32-byte header is reused with the version set to 2.0, so the other post fields are
    // kept.
    var h = Sub(old, 0, 32); P32(h, 0, 0x00020000);
    var o = new List<byte>(h); var extra = new List<byte>(); int ne = 0; W16(o, Glyphs.Count);
    foreach (var gl in Glyphs) {
      // Standard Mac names reuse their index; any other name is appended as a string. Example: the
      // first custom name gets index 258.
      string s = gl.Name != "" ? gl.Name : "g" + gl.Id; int k = Array.IndexOf(MacNames, s);
      // A Pascal string's length fits in one byte, hence the cut at 255.
      if (k < 0) { var b = Encoding.ASCII.GetBytes(s.Length > 255 ? s.Substring(0, 255) : s); extra.Add((byte)b.Length); extra.AddRange(b); k = 258 + ne++; }
      W16(o, k);
    }
    o.AddRange(extra);
    return o.ToArray();
  }

  void ReadNames(byte[] t)
  {
    // count is at 2 and the string storage offset at 4. 12-byte records follow from 6: platform,
    // encoding, language, nameID, length, offset.
    int n = U16(t, 2), so = U16(t, 4);
    for (int i = 0; i < n; i++) {
      int r = 6 + 12 * i, len = U16(t, r + 8), off = so + U16(t, r + 10);
      // Records pointing past the table are dropped.
      if (off + len > t.Length) continue;
      names.Add(new NameRec { Plat = U16(t, r), Enc = U16(t, r + 2), Lang = U16(t, r + 4), Id = U16(t, r + 6), Data = Sub(t, off, len) });
    }
  }
  static bool Wide(NameRec r) { return r.Plat == 0 || r.Plat == 3; }
  string NameText(int id)
  {
    // Preference: Windows US English, then any Windows record, then Unicode-platform records, then
    // the rest.
    var r = names.Where(x => x.Id == id).OrderBy(x => x.Plat == 3 && x.Lang == 0x409 ? 0 : x.Plat == 3 ? 1 : x.Plat == 0 ? 2 : 3).FirstOrDefault();
    if (r == null) return null;
    // Platforms 0 and 3 hold UTF-16BE; the others are read as Latin-1.
    return Wide(r) ? Encoding.BigEndianUnicode.GetString(r.Data) : Encoding.GetEncoding(28591).GetString(r.Data);
  }

  /// <summary>
  /// Sets the family and style: name records 1, 2, 4 (full name), 6 (PostScript name) and, where
  /// the font has them, 3, 16 and 17 are rewritten on every platform.
  /// </summary>
  public void Rename(string family, string style)
  {
    // Nothing is rewritten when neither name changes.
    if (family == Family && style == Style) return;
    Family = family; Style = style;
    // The full name is trimmed. The PostScript name keeps printable ASCII except spaces and the
    // characters listed. Example: "Demo Sans" and "Bold" give "Demo Sans Bold" and
    // "DemoSans-Bold".
    string full = (family + " " + style).Trim(), ps = new string((family + "-" + style).Where(ch => ch > 32 && ch < 127 && "[](){}<>/%".IndexOf(ch) < 0).ToArray());
    var text = new Dictionary<int, string> { { 1, family }, { 2, style }, { 3, full }, { 4, full }, { 6, ps }, { 16, family }, { 17, style } };
    foreach (var kv in text) {
      bool any = false;
      foreach (var r in names.Where(x => x.Id == kv.Key)) { r.Data = Wide(r) ? Encoding.BigEndianUnicode.GetBytes(kv.Value) : Encoding.GetEncoding(28591).GetBytes(kv.Value); any = true; }
      // A missing Windows US English record is added only for ids 1, 2, 4 and 6. Ids 3, 16 and 17
      // are only edited where they already exist.
      if (!any && kv.Key != 3 && kv.Key < 16) names.Add(new NameRec { Plat = 3, Enc = 1, Lang = 0x409, Id = kv.Key, Data = Encoding.BigEndianUnicode.GetBytes(kv.Value) });
    }
    // Records are sorted by platform, encoding, language and id, as the name table requires.
    var o = new List<byte>(); var sorted = names.OrderBy(x => x.Plat).ThenBy(x => x.Enc).ThenBy(x => x.Lang).ThenBy(x => x.Id).ToList();
    // Format 0, then the count, then the string storage offset just after the 12-byte records.
    W16(o, 0); W16(o, sorted.Count); W16(o, 6 + 12 * sorted.Count);
    int off = 0;
    // Offsets are relative to the storage area, and each record gets its own copy of its string.
    foreach (var r in sorted) { W16(o, r.Plat); W16(o, r.Enc); W16(o, r.Lang); W16(o, r.Id); W16(o, r.Data.Length); W16(o, off); off += r.Data.Length; }
    foreach (var r in sorted) o.AddRange(r.Data);
    Tables["name"] = o.ToArray();
    Dirty = true;
  }

  /// <summary>
  /// Cubic path of quadratic contours: runs of off-curve points get their implied on-curve
  /// midpoints, and each contour ends with a segment back to its start.
  /// </summary>
  public static IEnumerable<PathCmd> QuadToCubic(List<List<GPt>> contours)
  {
    var r = new List<PathCmd>();
    foreach (var c in contours) {
      int n = c.Count; if (n == 0) continue;
      // The walk starts at the first on-curve point.
      int si = c.FindIndex(q => q.On);
      var seq = new List<GPt>(); GPt start;
      // seq holds the remaining points and ends at the start again, which closes the contour. With
      // no on-curve point at all, the start is the midpoint of the last and first points.
      if (si >= 0) { start = c[si]; for (int k = 1; k <= n; k++) seq.Add(c[(si + k) % n]); }
      else { start = new GPt((c[n - 1].X + c[0].X) / 2, (c[n - 1].Y + c[0].Y) / 2, true); seq.AddRange(c); seq.Add(start); }
      r.Add(new PathCmd('M', start.X, start.Y));
      double x = start.X, y = start.Y; GPt ctl = null;
      Action<double, double, double, double> quad = (qx, qy, ex, ey) => {
        // A quadratic becomes a cubic with controls two thirds of the way toward the quadratic
        // control. Example: (0,0), control (30,60), end (60,0) gives cubic controls (20,40) and
        // (40,40).
        r.Add(new PathCmd('C', x + 2.0 / 3 * (qx - x), y + 2.0 / 3 * (qy - y), ex + 2.0 / 3 * (qx - ex), ey + 2.0 / 3 * (qy - ey), ex, ey));
        x = ex; y = ey;
      };
      foreach (var p in seq) {
        if (p.On) {
          // An on-curve point after a control closes a quadratic. After another on-curve point it
          // is a line, skipped when it has zero length.
          if (ctl != null) quad(ctl.X, ctl.Y, p.X, p.Y);
          else if (p.X != x || p.Y != y) { r.Add(new PathCmd('L', p.X, p.Y)); x = p.X; y = p.Y; }
          ctl = null;
        } else {
          // Two controls in a row imply an on-curve point at their midpoint.
          if (ctl != null) quad(ctl.X, ctl.Y, (ctl.X + p.X) / 2, (ctl.Y + p.Y) / 2);
          ctl = p;
        }
      }
    }
    return r;
  }

  // ---------------------------------------------------------------- writing

  static void W16(List<byte> o, int v) { o.Add((byte)(v >> 8)); o.Add((byte)v); }
  /// <summary>
  /// W16 and W32 append big-endian values; P16 and P32 overwrite bytes already in an array.
  /// </summary>
  static void W32(List<byte> o, uint v) { o.Add((byte)(v >> 24)); o.Add((byte)(v >> 16)); o.Add((byte)(v >> 8)); o.Add((byte)v); }
  static void P16(byte[] b, int o, int v) { b[o] = (byte)(v >> 8); b[o + 1] = (byte)v; }
  static void P32(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }

  public void Save(string path, string format)
  {
    format = format.ToLowerInvariant();
    if (!Formats.Contains(format)) throw new Exception("Formato sconosciuto: " + format);
    // otf always writes CFF and ttf always TrueType; woff and woff2 keep the font's own kind.
    bool toCff = format == "otf" || (format != "ttf" && IsCff);
    // A shallow copy: replacing entries in t leaves Tables as it was.
    var t = new Dictionary<string, byte[]>(Tables);
    // DSIG is dropped, since the table bytes change.
    t.Remove("DSIG");
    int n = Glyphs.Count;
    var box = new int[n][]; // xMin, yMin, xMax, yMax of each glyph as written (null = empty)
    var lsb = new int[n];
    if (toCff) {
      // An unedited CFF glyph keeps its original lsb. Any other glyph uses the xMin of its
      // contours, or 0 when empty.
      for (int g = 0; g < n; g++) { box[g] = Box(Glyphs[g].Contours); lsb[g] = IsCff && !Glyphs[g].Edited ? Glyphs[g].Lsb : (box[g] != null ? box[g][0] : 0); }
      t["CFF "] = BuildCff(box);
      // Tables that only TrueType outlines use are removed.
      foreach (var k in new[] { "glyf", "loca", "cvt ", "fpgm", "prep", "hdmx", "LTSH", "VDMX", "gvar", "cvar" }) t.Remove(k);
      // maxp version 0.5 holds only the version and the glyph count.
      var mp = new byte[6]; P32(mp, 0, 0x00005000); P16(mp, 4, n); t["maxp"] = mp;
    } else {
      var glyf = new List<byte>(); var offs = new int[n + 1]; int maxPts = 0, maxCont = 0;
      for (int g = 0; g < n; g++) {
        var gl = Glyphs[g];
        // The original glyf bytes, hints included, are reused for unedited glyphs of a TrueType
        // source. Everything else is encoded from its contours, which for a CFF source are the
        // quadratic approximations.
        byte[] gb = !IsCff && !gl.Edited && gl.Raw != null ? gl.Raw : EncodeGlyph(gl.Contours, ref maxPts, ref maxCont);
        // The box comes from the glyph header. The original lsb is kept only when the raw bytes
        // were reused.
        if (gb.Length >= 10) { box[g] = new[] { S16(gb, 2), S16(gb, 4), S16(gb, 6), S16(gb, 8) }; lsb[g] = gb == gl.Raw ? gl.Lsb : box[g][0]; }
        glyf.AddRange(gb);
        while (glyf.Count % 4 != 0) glyf.Add(0);
        offs[g + 1] = glyf.Count;
      }
      // Short loca holds offset/2 in 16 bits, so it reaches at most 0x1FFFE bytes.
      bool lng = glyf.Count > 0x1FFFE;
      var loca = new List<byte>();
      foreach (int v in offs) if (lng) W32(loca, (uint)v); else W16(loca, v / 2);
      t["glyf"] = glyf.ToArray(); t["loca"] = loca.ToArray();
      t.Remove("CFF "); t.Remove("VORG");
      // A CFF source gets a version 2 post, so that glyph names survive without the CFF charset.
      if (IsCff && t.ContainsKey("post") && t["post"].Length >= 32) t["post"] = Post(t["post"]);
      byte[] mp = new byte[32];
      if (Tables["maxp"].Length >= 32) Buffer.BlockCopy(Tables["maxp"], 0, mp, 0, 32); else P16(mp, 14, 2); // maxZones
      P32(mp, 0, 0x00010000); P16(mp, 4, n);
      // Reused raw glyphs do not update maxPts or maxCont, so the old maxp values are kept as a
      // floor.
      P16(mp, 6, Math.Max(U16(mp, 6), maxPts)); P16(mp, 8, Math.Max(U16(mp, 8), maxCont));
      t["maxp"] = mp;
      // indexToLocFormat must match the loca just written; glyphDataFormat is 0.
      var hd = (byte[])t["head"].Clone(); P16(hd, 50, lng ? 1 : 0); P16(hd, 52, 0); t["head"] = hd;
    }
    // hmtx with one full metric per glyph
    var hm = new List<byte>(); int advMax = 0;
    // One full metric per glyph, so numberOfHMetrics becomes the glyph count.
    for (int g = 0; g < n; g++) { W16(hm, Glyphs[g].Adv); W16(hm, lsb[g]); advMax = Math.Max(advMax, Glyphs[g].Adv); }
    t["hmtx"] = hm.ToArray();
    // advanceWidthMax is at hhea offset 10.
    var hh = (byte[])t["hhea"].Clone(); P16(hh, 10, advMax); P16(hh, 34, n); t["hhea"] = hh;
    var head = (byte[])t["head"].Clone();
    var all = box.Where(q => q != null).ToList();
    // head's bounding box (offsets 36 to 42) is the union of all written glyph boxes.
    if (all.Count > 0) { P16(head, 36, all.Min(q => q[0])); P16(head, 38, all.Min(q => q[1])); P16(head, 40, all.Max(q => q[2])); P16(head, 42, all.Max(q => q[3])); }
    t["head"] = head;
    byte[] sfnt = BuildSfnt(t, toCff);
    if (format == "woff") sfnt = Woff(sfnt);
    else if (format == "woff2") sfnt = Woff2(sfnt);
    File.WriteAllBytes(path, sfnt);
  }

  static int[] Box(List<List<GPt>> contours)
  {
    // Off-curve points are included, and values are rounded. null means no points.
    var pts = contours.SelectMany(c => c).ToList();
    if (pts.Count == 0) return null;
    return new[] { (int)Math.Round(pts.Min(p => p.X)), (int)Math.Round(pts.Min(p => p.Y)), (int)Math.Round(pts.Max(p => p.X)), (int)Math.Round(pts.Max(p => p.Y)) };
  }

  /// <summary>A simple glyf glyph from contours, coordinates rounded, without instructions.</summary>
  static byte[] EncodeGlyph(List<List<GPt>> contours, ref int maxPts, ref int maxCont)
  {
    // Empty contours are dropped. A glyph with none becomes zero bytes, which gives it an empty
    // loca entry.
    var cs = contours.Where(c => c.Count > 0).ToList();
    if (cs.Count == 0) return new byte[0];
    var ends = new List<int>(); var xs = new List<int>(); var ys = new List<int>(); var on = new List<bool>();
    foreach (var c in cs) {
      foreach (var p in c) { xs.Add((int)Math.Round(p.X)); ys.Add((int)Math.Round(p.Y)); on.Add(p.On); }
      ends.Add(xs.Count - 1);
    }
    // The counts go back to Save for maxp.
    maxPts = Math.Max(maxPts, xs.Count); maxCont = Math.Max(maxCont, cs.Count);
    return SimpleGlyph(ends, xs.ToArray(), ys.ToArray(), on.ToArray(), new byte[0], null);
  }

  static byte[] SimpleGlyph(List<int> ends, int[] xs, int[] ys, bool[] on, byte[] ins, int[] box)
  {
    var o = new List<byte>();
    // Without a box it is taken from the rounded points.
    if (box == null) box = new[] { xs.Min(), ys.Min(), xs.Max(), ys.Max() };
    W16(o, ends.Count); foreach (int v in box) W16(o, v);
    foreach (int e in ends) W16(o, e);
    W16(o, ins.Length); o.AddRange(ins);
    int np = xs.Length;
    var fl = new byte[np]; var xb = new List<byte>(); var yb = new List<byte>();
    for (int i = 0; i < np; i++) {
      // Coordinates are stored as deltas from the previous point, the first one from 0.
      int dx = xs[i] - (i > 0 ? xs[i - 1] : 0), dy = ys[i] - (i > 0 ? ys[i - 1] : 0);
      int f = on[i] ? 1 : 0;
      // x: zero sets only bit 4; under 256 uses the short form with bit 1, bit 4 for positive and
      // the absolute byte; otherwise two signed bytes. Example: dx -5 is flag 2 with byte 5; dx
      // 300 is bytes 0x01 0x2C.
      if (dx == 0) f |= 16; else if (Math.Abs(dx) < 256) { f |= 2 | (dx > 0 ? 16 : 0); xb.Add((byte)Math.Abs(dx)); } else { xb.Add((byte)(dx >> 8)); xb.Add((byte)dx); }
      if (dy == 0) f |= 32; else if (Math.Abs(dy) < 256) { f |= 4 | (dy > 0 ? 32 : 0); yb.Add((byte)Math.Abs(dy)); } else { yb.Add((byte)(dy >> 8)); yb.Add((byte)dy); }
      fl[i] = (byte)f;
    }
    for (int i = 0; i < np; ) {
      int rep = 0;
      while (i + rep + 1 < np && fl[i + rep + 1] == fl[i] && rep < 255) rep++;
      // A run of equal flags becomes the flag with bit 3 set plus the count of repeats (at most
      // 255).
      if (rep > 0) { o.Add((byte)(fl[i] | 8)); o.Add((byte)rep); } else o.Add(fl[i]);
      i += rep + 1;
    }
    o.AddRange(xb); o.AddRange(yb);
    return o.ToArray();
  }

  // ---- CFF writing

  static void CsNum(List<byte> o, int v)
  {
    // Type 2 number forms. Example: 500 becomes 392 after subtracting 108, written as 248 and 136.
    if (v >= -107 && v <= 107) o.Add((byte)(v + 139));
    else if (v >= 108 && v <= 1131) { v -= 108; o.Add((byte)((v >> 8) + 247)); o.Add((byte)v); }
    else if (v >= -1131 && v <= -108) { v = -v - 108; o.Add((byte)((v >> 8) + 251)); o.Add((byte)v); }
    else { o.Add(28); o.Add((byte)(v >> 8)); o.Add((byte)v); }
  }
  /// <summary>
  /// Always five bytes, so BuildCff can work out its offsets before writing them.
  /// </summary>
  static void DictInt5(List<byte> o, int v) { o.Add(29); W32(o, (uint)v); }

  /// <summary>Type 2 charstring of an absolute M/L/C path: the width, then rmoveto/rlineto/rrcurveto, endchar.</summary>
  static byte[] EncodeCharString(IEnumerable<PathCmd> path, int width)
  {
    // The width goes first as an extra operand. BuildCff passes the advance minus nominalWidthX.
    var o = new List<byte>(); CsNum(o, width);
    int x = 0, y = 0;
    Func<double, int> R = v => (int)Math.Round(v);
    foreach (var c in path) {
      if (c.Op == 'C') {
        // Each point is rounded, and the delta is taken from the previous rounded point, so
        // rounding errors do not add up.
        for (int k = 0; k < 6; k += 2) { int nx = R(c.P[k]), ny = R(c.P[k + 1]); CsNum(o, nx - x); CsNum(o, ny - y); x = nx; y = ny; }
        o.Add(8);
      } else {
        int nx = R(c.P[0]), ny = R(c.P[1]);
        // Zero-length lines are skipped.
        if (c.Op == 'L' && nx == x && ny == y) continue;
        CsNum(o, nx - x); CsNum(o, ny - y); x = nx; y = ny;
        o.Add((byte)(c.Op == 'M' ? 21 : 5));
      }
    }
    // 14 is endchar.
    o.Add(14);
    return o.ToArray();
  }

  static byte[] Index(List<byte[]> items)
  {
    var o = new List<byte>(); W16(o, items.Count);
    if (items.Count == 0) return o.ToArray();
    // offSize fits the largest 1-based offset. Example: items of 2, 3 and 4 bytes give offSize 1
    // and offsets 1, 3, 6, 10.
    int total = items.Sum(i => i.Length) + 1, os = total < 0x100 ? 1 : total < 0x10000 ? 2 : total < 0x1000000 ? 3 : 4;
    o.Add((byte)os);
    int off = 1;
    for (int i = 0; i <= items.Count; i++) {
      for (int k = os - 1; k >= 0; k--) o.Add((byte)(off >> (8 * k)));
      if (i < items.Count) off += items[i].Length;
    }
    foreach (var it in items) o.AddRange(it);
    return o.ToArray();
  }

  string PsName()
  {
    // Name id 6 if present, else Family-Style in printable ASCII.
    string ps = NameText(6);
    return string.IsNullOrEmpty(ps) ? new string((Family + "-" + Style).Where(ch => ch > 32 && ch < 127).ToArray()) : ps;
  }

  /// <summary>
  /// The CFF table. A name-keyed CFF font keeps its top and private dicts, strings, subroutines
  /// and the bytes of every unedited charstring; otherwise (TrueType or CID source) every glyph is
  /// written as a plain charstring under its name, or "gN" when it has none.
  /// </summary>
  byte[] BuildCff(int[][] box)
  {
    int n = Glyphs.Count;
    // keep applies only to a name-keyed CFF source that had a private dict.
    bool keep = IsCff && cff != null && !cff.Cid && cff.Priv != null;
    var strings = keep ? new List<byte[]>(cff.Strings) : new List<byte[]>();
    Func<string, int> sid = s => {
      // Non-printable characters are removed first. A standard string uses its SID.
      s = new string(s.Where(ch => ch >= 32 && ch < 127).ToArray()); int k = Array.IndexOf(CffStd, s);
      if (k >= 0) return k;
      // New strings get SIDs from 391 upward.
      strings.Add(Encoding.ASCII.GetBytes(s)); return 390 + strings.Count;
    };
    var top = new List<byte>();
    // The original entries are re-emitted except FullName, FamilyName, charset, Encoding,
    // CharStrings, Private, FDArray and FDSelect; those that are written again get new values
    // below.
    if (keep) foreach (var e in cff.Top.Where(e => e.Op != 2 && e.Op != 3 && e.Op != 15 && e.Op != 16 && e.Op != 17 && e.Op != 18 && e.Op != 1236 && e.Op != 1237)) {
        top.AddRange(e.Raw); if (e.Op >= 1200) { top.Add(12); top.Add((byte)(e.Op - 1200)); } else top.Add((byte)e.Op);
      }
    else {
      var all = box.Where(q => q != null).ToList();
      // Without keep, FontBBox (op 5) is the union of the glyph boxes, or four zeros.
      foreach (int v in all.Count > 0 ? new[] { all.Min(q => q[0]), all.Min(q => q[1]), all.Max(q => q[2]), all.Max(q => q[3]) } : new int[4]) DictInt5(top, v);
      top.Add(5);
    }
    // FullName (2) and FamilyName (3) come from the current family and style.
    DictInt5(top, sid((Family + " " + Style).Trim())); top.Add(2);
    DictInt5(top, sid(Family)); top.Add(3);
    var charset = new List<byte> { 0 };
    // Charset format 0: glyph 0 is left out. Kept SIDs are reused; otherwise each glyph's name is
    // looked up or added.
    for (int g = 1; g < n; g++) W16(charset, keep ? cff.Sids[g] : sid(Glyphs[g].Name != "" ? Glyphs[g].Name : "g" + g));
    var cs = new List<byte[]>();
    int nominal = keep ? (int)cff.NominalW : 0;
    foreach (var gl in Glyphs) {
      // Unedited glyphs in keep mode reuse their original bytes, which can still call the kept
      // subroutines. The others are encoded from their CFF commands when unedited, otherwise from
      // their contours.
      if (keep && !gl.Edited && gl.Raw != null) cs.Add(gl.Raw);
      else cs.Add(EncodeCharString(IsCff && !gl.Edited && gl.Cff != null ? gl.Cff : QuadToCubic(gl.Contours), gl.Adv - nominal));
    }
    var priv = new List<byte>();
    var lsubrs = keep ? cff.LSubrs : new List<byte[]>();
    if (keep) foreach (var e in cff.Priv.Where(e => e.Op != 19)) {
        priv.AddRange(e.Raw); if (e.Op >= 1200) { priv.Add(12); priv.Add((byte)(e.Op - 1200)); } else priv.Add((byte)e.Op);
      }
    else priv.AddRange(new byte[] { 139, 20, 139, 21 }); // defaultWidthX 0, nominalWidthX 0
    // The local Subrs INDEX goes right after the private dict. Its offset counts this 6-byte entry
    // too.
    if (lsubrs.Count > 0) { DictInt5(priv, priv.Count + 6); priv.Add(19); }
    // Version 1.0, header size 4, offset size 4.
    byte[] hdr = { 1, 0, 4, 4 };
    byte[] nameIdx = Index(new List<byte[]> { Encoding.ASCII.GetBytes(PsName()) });
    byte[] strIdx = Index(strings), gIdx = Index(keep ? cff.GSubrs : new List<byte[]>()), csIdx = Index(cs);
    // The top dict gets three more entries: charset and CharStrings take 6 bytes each, and Private
    // takes 11.
    int topLen = top.Count + 6 + 6 + 11;
    int topIdxLen = Index(new List<byte[]> { new byte[topLen] }).Length;
    // The Top DICT INDEX length is known from a zero placeholder of the final size, so every
    // offset is fixed before the dict is complete.
    int charsetOff = hdr.Length + nameIdx.Length + topIdxLen + strIdx.Length + gIdx.Length;
    int csOff = charsetOff + charset.Count, privOff = csOff + csIdx.Length;
    DictInt5(top, charsetOff); top.Add(15);
    DictInt5(top, csOff); top.Add(17);
    DictInt5(top, priv.Count); DictInt5(top, privOff); top.Add(18);
    var o = new List<byte>(hdr);
    o.AddRange(nameIdx); o.AddRange(Index(new List<byte[]> { top.ToArray() })); o.AddRange(strIdx); o.AddRange(gIdx);
    o.AddRange(charset); o.AddRange(csIdx); o.AddRange(priv);
    if (lsubrs.Count > 0) o.AddRange(Index(lsubrs));
    return o.ToArray();
  }

  // ---- containers

  static uint CheckSum(byte[] b, int o, int len)
  {
    // The sum of big-endian 32-bit words with wraparound; a partial last word is padded with
    // zeros.
    uint s = 0;
    for (int i = 0; i < len; i += 4) {
      uint v = 0;
      for (int k = 0; k < 4; k++) v = v << 8 | (uint)(i + k < len ? b[o + i + k] : 0);
      s += v;
    }
    return s;
  }

  /// <summary>An sfnt file: tables sorted by tag, 4-byte aligned, checksums and head.checkSumAdjustment set.</summary>
  static byte[] BuildSfnt(Dictionary<string, byte[]> t, bool cff)
  {
    var tags = t.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
    // es = floor(log2 n). Example: 13 tables give es 3, searchRange 128 and rangeShift 80.
    int n = tags.Count, es = 0; while ((2 << es) <= n) es++;
    int size = 12 + 16 * n + tags.Sum(k => (t[k].Length + 3) & ~3);
    var b = new byte[size];
    // The directory is sorted by tag in ordinal order, as binary search over it requires.
    P32(b, 0, cff ? Tag("OTTO") : 0x00010000u); P16(b, 4, n); P16(b, 6, 16 << es); P16(b, 8, es); P16(b, 10, n * 16 - (16 << es));
    int off = 12 + 16 * n, headOff = -1;
    for (int i = 0; i < n; i++) {
      byte[] d = t[tags[i]];
      // head is checksummed on a copy with checkSumAdjustment zeroed, so the map's head is left as
      // it was.
      if (tags[i] == "head") { d = (byte[])d.Clone(); P32(d, 8, 0); headOff = off; }
      Buffer.BlockCopy(d, 0, b, off, d.Length);
      int r = 12 + 16 * i;
      P32(b, r, Tag(tags[i])); P32(b, r + 4, CheckSum(d, 0, d.Length)); P32(b, r + 8, (uint)off); P32(b, r + 12, (uint)d.Length);
      off += (d.Length + 3) & ~3;
    }
    // The sfnt format sets checkSumAdjustment to this constant minus the checksum of the whole
    // file.
    if (headOff >= 0) P32(b, headOff + 8, 0xB1B0AFBA - CheckSum(b, 0, b.Length));
    return b;
  }

  static byte[] Woff(byte[] sfnt)
  {
    int n = U16(sfnt, 4);
    // Zeroed space for the header and directory; both are filled in once the offsets are known.
    var o = new List<byte>(new byte[44 + 20 * n]);
    var hdr = new byte[44];
    for (int i = 0; i < n; i++) {
      int r = 12 + 16 * i, off = (int)U32(sfnt, r + 8), len = (int)U32(sfnt, r + 12);
      byte[] d = Sub(sfnt, off, len), z;
      using (var ms = new MemoryStream()) {
        // zlib header bytes. leaveOpen lets the Adler-32 be added after the deflate stream is
        // flushed.
        ms.WriteByte(0x78); ms.WriteByte(0x9C);
        using (var ds = new DeflateStream(ms, CompressionLevel.Optimal, true)) ds.Write(d, 0, d.Length);
        // The Adler-32 of the uncompressed data, written big-endian.
        uint a = 1, bb = 0; foreach (byte x in d) { a = (a + x) % 65521; bb = (bb + a) % 65521; }
        var ad = new byte[4]; P32(ad, 0, bb << 16 | a); ms.Write(ad, 0, 4);
        z = ms.ToArray();
      }
      // When compression does not shrink a table, it is stored raw, which ReadWoff recognises.
      if (z.Length >= len) z = d;
      int at = o.Count;
      int dr = 44 + 20 * i;
      // Entry fields: tag, offset, compLength, origLength, and the checksum copied from the sfnt
      // directory.
      var ent = new byte[20]; P32(ent, 0, U32(sfnt, r)); P32(ent, 4, (uint)at); P32(ent, 8, (uint)z.Length); P32(ent, 12, (uint)len); P32(ent, 16, U32(sfnt, r + 4));
      for (int k = 0; k < 20; k++) o[dr + k] = ent[k];
      o.AddRange(z);
      while (o.Count % 4 != 0) o.Add(0);
    }
    // Header: signature, flavor, total length, numTables, totalSfntSize, then major version 1.
    P32(hdr, 0, Tag("wOFF")); P32(hdr, 4, U32(sfnt, 0)); P32(hdr, 8, (uint)o.Count); P16(hdr, 12, n);
    P32(hdr, 16, (uint)sfnt.Length); P16(hdr, 20, 1);
    var res = o.ToArray(); Buffer.BlockCopy(hdr, 0, res, 0, 44);
    return res;
  }

  /// <summary>WOFF2 with every table untransformed (glyf/loca use the null transform, version 3).</summary>
  static byte[] Woff2(byte[] sfnt)
  {
    int n = U16(sfnt, 4);
    var dir = new List<byte>(); var data = new List<byte>();
    for (int i = 0; i < n; i++) {
      int r = 12 + 16 * i, len = (int)U32(sfnt, r + 12);
      string tag = TagStr(U32(sfnt, r));
      int known = Array.IndexOf(Woff2Tags, tag);
      // Version 0 is the null transform for every other table.
      int ver = tag == "glyf" || tag == "loca" ? 3 : 0;
      dir.Add((byte)((known >= 0 ? known : 63) | ver << 6));
      if (known < 0) W32(dir, U32(sfnt, r));
      var bs = new List<byte>(); uint v = (uint)len;
      // The length is written as UIntBase128, most significant group first. Example: 300 becomes
      // 0x82 0x2C.
      do { bs.Insert(0, (byte)(v & 127 | (bs.Count > 0 ? 128u : 0u))); v >>= 7; } while (v > 0);
      dir.AddRange(bs);
      data.AddRange(Sub(sfnt, (int)U32(sfnt, r + 8), len));
    }
    var raw = data.ToArray();
    // All tables are compressed together as one Brotli stream.
    byte[] z = BrotliSharpLib.Brotli.CompressBuffer(raw, 0, raw.Length, 9, 22, null);
    var o = new List<byte>(new byte[48]); o.AddRange(dir); o.AddRange(z);
    while (o.Count % 4 != 0) o.Add(0);
    var res = o.ToArray();
    // Header: signature, flavor, length, numTables, totalSfntSize, totalCompressedSize, then major
    // version 1.
    P32(res, 0, Tag("wOF2")); P32(res, 4, U32(sfnt, 0)); P32(res, 8, (uint)res.Length); P16(res, 12, n);
    P32(res, 16, (uint)sfnt.Length); P32(res, 20, (uint)z.Length); P16(res, 24, 1);
    return res;
  }
}
