/*
 * Turns a Doc into a PDF 1.5 file. Write first runs ThreadFlow.Update on the document. Build then
 * reserves the catalog, page tree and info objects, renders each page into a content stream, and
 * serializes every object behind a cross-reference table. Objects sit in objs as finished byte
 * blocks, and every number NewObj hands out must be filled by Set or SetStream before Build writes
 * them. Each page gets a PageCtx: its buffer collects drawing operators, and its maps register the
 * graphics states, patterns and images those operators name. DrawObj routes items through shape,
 * text and image drawing into Fill, Stroke and PlaceImage, and image objects are cached across the
 * whole document.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text;

internal class PdfOut {
	private PdfOptions opt;
	private Doc doc;

	/// <summary>
	/// Invariant culture keeps the decimal separator a dot on any machine locale, as PDF syntax
	/// needs.
	/// </summary>
	private static System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;

	/// <summary>
	/// Writes at most four decimals with trailing zeros dropped: 1.23456 gives "1.2346" and 2.0
	/// gives "2". Tiny negatives round to "-0", which becomes "0".
	/// </summary>
	private static string N(double v) {
		string s = v.ToString("0.####", IC);
		return s == "-0" ? "0" : s;
	}

	/* ---------- PDF writing ---------- */
	private List<byte[]> objs = new List<byte[]>();

	/// <summary>
	/// Object numbers are 1-based, so object n lives at objs[n - 1]. The slot stays null until
	/// filled, and Build writes every slot.
	/// </summary>
	private int NewObj() { objs.Add(null); return objs.Count; }

	private void Set(int n, string dict) {
		// Encoding 28591 is ISO-8859-1, one byte per char below 256, so string content and byte
		// offsets agree.
		objs[n - 1] = System.Text.Encoding.GetEncoding(28591).GetBytes(n + " 0 obj\n" + dict + "\nendobj\n");
	}

	/// <summary>
	/// /Length counts the stored bytes after optional compression. Header, data and trailer are
	/// joined as bytes, so binary data never passes through a string.
	/// </summary>
	private void SetStream(int n, string dictExtra, byte[] data, bool compress) {
		string filter = "";
		if (compress) { data = Zlib(data); filter = " /Filter /FlateDecode"; }
		var head = System.Text.Encoding.GetEncoding(28591).GetBytes(n + " 0 obj\n<< " + dictExtra + filter + " /Length " + data.Length + " >>\nstream\n");
		var tail = System.Text.Encoding.GetEncoding(28591).GetBytes("\nendstream\nendobj\n");
		byte[] all = new byte[head.Length + data.Length + tail.Length];
		Buffer.BlockCopy(head, 0, all, 0, head.Length);
		Buffer.BlockCopy(data, 0, all, head.Length, data.Length);
		Buffer.BlockCopy(tail, 0, all, head.Length + data.Length, tail.Length);
		objs[n - 1] = all;
	}

	/// <summary>
	/// FlateDecode expects zlib framing: header bytes 0x78 0x9C, the raw deflate output, then the
	/// big-endian Adler-32 of the uncompressed input.
	/// </summary>
	private static byte[] Zlib(byte[] data) {
		using (var ms = new System.IO.MemoryStream()) {
			ms.WriteByte(0x78); ms.WriteByte(0x9c);
			// Disposing the DeflateStream flushes its final block and must happen before the
			// checksum is appended; leaveOpen keeps ms usable.
			using (var ds = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Compress, leaveOpen: true))
				ds.Write(data, 0, data.Length);
			// Adler32
			uint a = 1, b = 0;
			// a starts at 1 and b at 0, both modulo 65521. A single byte of value 1 gives a = 2
			// and b = 2, so the checksum is 0x00020002.
			foreach (byte x in data) { a = (a + x) % 65521; b = (b + a) % 65521; }
			uint ad = (b << 16) | a;
			ms.WriteByte((byte)(ad >> 24)); ms.WriteByte((byte)(ad >> 16));
			ms.WriteByte((byte)(ad >> 8)); ms.WriteByte((byte)ad);
			return ms.ToArray();
		}
	}

	public static void Write(Doc doc, string path, PdfOptions opt) {
		ThreadFlow.Update(doc);
		// A null opt falls back to default options. The whole file is built in memory before
		// anything reaches disk.
		var w = new PdfOut { doc = doc, opt = opt ?? new PdfOptions() };
		byte[] bytes = w.Build();
		System.IO.File.WriteAllBytes(path, bytes);
	}

	private byte[] Build() {
		// Reserving these first makes them objects 1, 2 and 3. The page tree is filled only after
		// the pages, because it lists their numbers and each page names it as parent.
		int catalog = NewObj(), pages = NewObj(), info = NewObj();
		var kids = new List<int>();
		for (int i = 0; i < doc.Pages.Count; i++) kids.Add(BuildPage(doc.Pages[i], i + 1, doc.Pages.Count, pages));
		Set(pages, "<< /Type /Pages /Kids [" + string.Join(" ", kids.Select(p => p + " 0 R").ToArray()) + "] /Count " + kids.Count + " >>");
		Set(catalog, "<< /Type /Catalog /Pages " + pages + " 0 R >>");
		// Options title wins when non-empty. Hex UTF-16 keeps any character intact through Latin-1
		// serialization.
		Set(info, "<< /Producer (ObnoVik) /Title <" + Hex16(opt.Title.Length > 0 ? opt.Title : doc.Title) + "> >>");

		using (var ms = new System.IO.MemoryStream()) {
			var latin = System.Text.Encoding.GetEncoding(28591);
			// The second line is a comment of bytes above 127, marking the file as binary.
			byte[] hdr = latin.GetBytes("%PDF-1.5\n%âãÏÓ\n");
			ms.Write(hdr, 0, hdr.Length);
			var offsets = new List<long>();
			// offsets[k] belongs to object k + 1, so xref order is the order of objs.
			foreach (var o in objs) { offsets.Add(ms.Position); ms.Write(o, 0, o.Length); }
			long xref = ms.Position;
			var sb = new System.Text.StringBuilder();
			// The table starts at object 0, the required free entry with generation 65535, so the
			// count and /Size are objs.Count + 1. Every entry is exactly 20 bytes.
			sb.Append("xref\n0 " + (objs.Count + 1) + "\n0000000000 65535 f \n");
			foreach (var off in offsets) sb.Append(off.ToString("0000000000") + " 00000 n \n");
			// startxref holds the byte offset of the xref keyword, captured before the table was
			// written.
			sb.Append("trailer\n<< /Size " + (objs.Count + 1) + " /Root " + catalog + " 0 R /Info " + info + " 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
			byte[] tail = latin.GetBytes(sb.ToString());
			ms.Write(tail, 0, tail.Length);
			return ms.ToArray();
		}
	}

	/// <summary>
	/// Makes UTF-16BE behind the byte-order mark FEFF, four hex digits per UTF-16 unit: "A" becomes
	/// "FEFF0041".
	/// </summary>
	private static string Hex16(string s) {
		var b = new System.Text.StringBuilder("FEFF");
		foreach (char c in s) b.Append(((int)c).ToString("X4"));
		return b.ToString();
	}

	/* ---------- per page ---------- */
	private class PageCtx {
		/// <summary>
		/// Full media height, bleed included on both edges; PatternName uses it to flip pattern
		/// matrices.
		/// </summary>
		public double H;
		public System.Text.StringBuilder C = new System.Text.StringBuilder();
		/// <summary>
		/// Gs, Pat and Img map resource names used in C to object numbers. They become the page's
		/// /Resources, so every name C uses must be registered here.
		/// </summary>
		public Dictionary<string, int> Gs = new Dictionary<string, int>();
		public Dictionary<string, int> Pat = new Dictionary<string, int>();
		public Dictionary<string, int> Img = new Dictionary<string, int>();
		public int PageNo, PageCount;
	}

	private int BuildPage(Page page, int no, int count, int parent) {
		var c = new PageCtx();
		// Kept in a field too, because Fill and Stroke pass it to PatternName, which undoes the
		// page transform by hand.
		double bl = bleedOff = opt.Bleed;
		c.H = page.H + 2 * bl;
		c.PageNo = no; c.PageCount = count;
		double mw = page.W + 2 * bl, mh = page.H + 2 * bl;
		// Flips y and moves the origin to the trim box's top-left corner, so all later drawing is
		// y-down. With bleed 9 and page height 792, point (0,0) lands at (9, 801) in a media box
		// 810 high. This cm is never popped.
		c.C.Append("1 0 0 -1 " + N(bl) + " " + N(page.H + bl) + " cm\n");
		// The background covers the whole media box, bleed included, before any item.
		Fill(c, PaintDef.Solid(page.Bg), 1, new RectangleF((float)-bl, (float)-bl, (float)mw, (float)mh), null, () => c.C.Append(N(-bl) + " " + N(-bl) + " " + N(mw) + " " + N(mh) + " re\n"), false, "rect", -bl, -bl, mw, mh);
		Page m = doc.MasterOf(page);
		// Master items go first, so page items paint over them.
		if (m != null) foreach (var o in m.Items) DrawObj(c, o, 1);
		foreach (var o in page.Items) DrawObj(c, o, 1);
		if (opt.CropMarks && bl > 0) CropMarks(c, page, bl);
		// resources
		var r = new StringBuilder("<< ");
		if (c.Gs.Count > 0) { r.Append("/ExtGState << "); foreach (var kv in c.Gs) r.Append("/" + kv.Key + " " + kv.Value + " 0 R "); r.Append(">> "); }
		if (c.Pat.Count > 0) { r.Append("/Pattern << "); foreach (var kv in c.Pat) r.Append("/" + kv.Key + " " + kv.Value + " 0 R "); r.Append(">> "); }
		if (c.Img.Count > 0) { r.Append("/XObject << "); foreach (var kv in c.Img) r.Append("/" + kv.Key + " " + kv.Value + " 0 R "); r.Append(">> "); }
		r.Append(">>");
		// Content and page objects are numbered after every image, pattern and state this page
		// created.
		int content = NewObj();
		SetStream(content, "", System.Text.Encoding.GetEncoding(28591).GetBytes(c.C.ToString()), opt.Compress);
		int p = NewObj();
		// In PDF's y-up space the trim area runs from (bl, bl) to (W + bl, H + bl).
		string box = bl > 0 ? " /TrimBox [" + N(bl) + " " + N(bl) + " " + N(page.W + bl) + " " + N(page.H + bl) + "]" : "";
		Set(p, "<< /Type /Page /Parent " + parent + " 0 R /MediaBox [0 0 " + N(mw) + " " + N(mh) + "]" + box + " /Resources " + r + " /Contents " + content + " 0 R >>");
		return p;
	}

	private void CropMarks(PageCtx c, Page page, double bl) {
		// Marks start 1 unit off each trim corner and point outward along both edges. Length is
		// 0.8 of the bleed, capped at 18: bleed 9 gives 7.2, bleed 36 gives 18.
		double len = Math.Min(bl * 0.8, 18);
		c.C.Append("q 0 0 0 RG 0.25 w\n");
		foreach (double x in new double[] { 0, page.W })
		foreach (double y in new double[] { 0, page.H }) {
			// The direction is -1 at the left or top edge and +1 at the right or bottom edge.
			double dx = x == 0 ? -1 : 1, dy = y == 0 ? -1 : 1;
			c.C.Append(N(x + dx * 1) + " " + N(y) + " m " + N(x + dx * len) + " " + N(y) + " l S " +
				N(x) + " " + N(y + dy * 1) + " m " + N(x) + " " + N(y + dy * len) + " l S\n");
		}
		c.C.Append("Q\n");
	}

	private string GsName(PageCtx c, double fa, double sa) {
		// Alphas are keyed in thousandths: fill 0.5 with stroke 1 gives "a500_1000". Values that
		// round alike share one state, but only within this page's map.
		string key = "a" + (int)Math.Round(fa * 1000) + "_" + (int)Math.Round(sa * 1000);
		if (c.Gs.ContainsKey(key)) return key;
		int n = NewObj();
		Set(n, "<< /Type /ExtGState /ca " + N(fa) + " /CA " + N(sa) + " >>");
		c.Gs[key] = n;
		return key;
	}

	private static void ColorOp(System.Text.StringBuilder sb, Color col, bool stroke) {
		// Colour alpha is ignored here; callers set it through a graphics state.
		sb.Append(N(col.R / 255.0) + " " + N(col.G / 255.0) + " " + N(col.B / 255.0) + (stroke ? " RG\n" : " rg\n"));
	}

	private int MakeShading(PaintDef p, RectangleF r, bool gray, out Matrix extra) {
		// Needs at least one stop. The ends are padded by repeating the end colours: red at 0.2
		// and blue at 0.8 become 0 red, 0.2 red, 0.8 blue, 1 blue, which gives three segments.
		var stops = p.Stops.OrderBy(s => s.Pos).ToList();
		if (stops[0].Pos > 0) stops.Insert(0, new GradStop(0, stops[0].C));
		if (stops[stops.Count - 1].Pos < 1) stops.Add(new GradStop(1, stops[stops.Count - 1].C));
		// In gray mode the stop alpha becomes the gray level, for MaskGs's luminosity mask.
		Func<Color, string> conv = c => gray ? N(c.A / 255.0) : RGB(c);
		var funcs = new List<int>();
		for (int i = 0; i + 1 < stops.Count; i++) {
			int f = NewObj();
			Set(f, "<< /FunctionType 2 /Domain [0 1] /C0 [" + conv(stops[i].C) + "] /C1 [" + conv(stops[i + 1].C) + "] /N 1 >>");
			funcs.Add(f);
		}
		int fn;
		// Two padded stops need one linear function. More are stitched by a type 3 function whose
		// Bounds are the interior stop positions.
		if (funcs.Count == 1) fn = funcs[0];
		else {
			fn = NewObj();
			var bounds = new List<string>(); var enc = new List<string>();
			for (int i = 1; i < stops.Count - 1; i++) bounds.Add(N(stops[i].Pos));
			for (int i = 0; i < funcs.Count; i++) enc.Add("0 1");
			Set(fn, "<< /FunctionType 3 /Domain [0 1] /Functions [" + string.Join(" ", funcs.Select(f => f + " 0 R").ToArray()) + "] /Bounds [" + string.Join(" ", bounds.ToArray()) + "] /Encode [" + string.Join(" ", enc.ToArray()) + "] >>");
		}
		extra = null;
		string coords;
		string shType;
		if (p.Kind == PaintKind.Linear) {
			double rad = p.Angle * Math.PI / 180;
			double cosA = Math.Cos(rad), sinA = Math.Sin(rad);
			// reach is half the box's extent along the axis, so the ends meet the outermost
			// corners. At angle 0 on a 100×50 box, reach is 50; at angle 90, it is 25.
			double reach = (Math.Abs(cosA) * r.Width + Math.Abs(sinA) * r.Height) / 2;
			double cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
			coords = N(cx - cosA * reach) + " " + N(cy - sinA * reach) + " " + N(cx + cosA * reach) + " " + N(cy + sinA * reach);
			shType = "2";
		} else {
			// Unit circles from radius 0 to 1, mapped by extra to half width and half height times
			// √2 about the centre, so the ellipse reaches the corners. Callers dispose extra.
			coords = "0 0 0 0 0 1";
			shType = "3";
			extra = new Matrix((float)(r.Width / 2f * 1.4142), 0, 0, (float)(r.Height / 2f * 1.4142), r.X + r.Width / 2, r.Y + r.Height / 2);
		}
		int sh = NewObj();
		Set(sh, "<< /ShadingType " + shType + " /ColorSpace " + (gray ? "/DeviceGray" : "/DeviceRGB") + " /Coords [" + coords + "] /Function " + fn + " 0 R /Extend [true true] >>");
		return sh;
	}

	private static string MatrixStr(Matrix m) {
		float[] e = m.Elements;
		return N(e[0]) + " " + N(e[1]) + " " + N(e[2]) + " " + N(e[3]) + " " + N(e[4]) + " " + N(e[5]);
	}

	private string PatternName(PageCtx c, PaintDef p, RectangleF r, Matrix local, double alphaMul, double pageOffset) {
		Matrix extra;
		// Every call makes a new shading, pattern and name, even for a repeated gradient.
		int sh = MakeShading(p, r, false, out extra);
		using (var m = local.Clone()) {
			// Prepending applies the radial scaling in object space before the local transform;
			// the clone leaves the caller's matrix untouched.
			if (extra != null) m.Multiply(extra, MatrixOrder.Prepend);
			float[] e = m.Elements;
			// Pattern space ignores the content-stream cm, so the page's y-flip and bleed shift are
			// applied here by hand: b and d change sign, tx moves by the bleed and ty is measured
			// from c.H less the bleed.
			double a = e[0], b = -e[1], cc = e[2], d = -e[3], tx = e[4] + pageOffset, ty = -e[5] + c.H - pageOffset;
			int pat = NewObj();
			Set(pat, "<< /Type /Pattern /PatternType 2 /Shading " + sh + " 0 R /Matrix [" + N(a) + " " + N(b) + " " + N(cc) + " " + N(d) + " " + N(tx) + " " + N(ty) + "] >>");
			string name = "P" + (c.Pat.Count + 1);
			c.Pat[name] = pat;
			if (extra != null) extra.Dispose();
			return name;
		}
	}

	/* gradient with alpha — emit luminosity soft mask */
	private string MaskGs(PageCtx c, PaintDef p, RectangleF r, string pathText, bool evenOdd, double alpha) {
		// Only the radial matrix goes in here. The mask form is painted in the space current when
		// its gs runs, which already holds the page flip and the object's cm.
		Matrix extra; int sh = MakeShading(p, r, true, out extra);
		string em = extra != null ? " /Matrix [" + MatrixStr(extra) + "]" : "";
		if (extra != null) extra.Dispose();
		int pat = NewObj();
		Set(pat, "<< /Type /Pattern /PatternType 2 /Shading " + sh + " 0 R" + em + " >>");
		int g = NewObj();
		// Fills the same path with the alpha gradient, so opacity follows the stops and is zero
		// outside the path.
		string content = "/Pattern cs /PM scn\n" + pathText + (evenOdd ? "f*\n" : "f\n");
		SetStream(g, "/Type /XObject /Subtype /Form /BBox [-100000 -100000 100000 100000] /Group << /S /Transparency /CS /DeviceGray >> /Resources << /Pattern << /PM " + pat + " 0 R >> >>",
			System.Text.Encoding.GetEncoding(28591).GetBytes(content), opt.Compress);
		// Named by the form's object number, so it never collides with GsName keys. ca and CA add
		// the overall alpha on top of the mask.
		string gsName = "m" + g;
		int ext = NewObj();
		Set(ext, "<< /Type /ExtGState /SMask << /Type /Mask /S /Luminosity /G " + g + " 0 R >> /ca " + N(alpha) + " /CA " + N(alpha) + " >>");
		c.Gs[gsName] = ext;
		return gsName;
	}

	private static string RGB(Color c) { return N(c.R / 255.0) + " " + N(c.G / 255.0) + " " + N(c.B / 255.0); }

	/** Fill using paint kind: solid -> rg path f; gradient -> shading pattern; image -> handled elsewhere. */
	private double bleedOff;

	/// <summary>
	/// The path callback must emit only construction operators, because Fill appends the paint
	/// operator. A solid fill's alpha is the object alpha times the colour alpha: 0.5 × 128/255
	/// gives state "a251_1000".
	/// </summary>
	private void Fill(PageCtx c, PaintDef p, double alpha, RectangleF bounds, Matrix local, Action path, bool evenOdd, string unused, double x, double y, double w, double h) {
		if (p.Kind == PaintKind.None) return;
		if (p.Kind == PaintKind.Solid) {
			string gs = GsName(c, alpha * p.C.A / 255.0, 1);
			c.C.Append("q /" + gs + " gs\n");
			ColorOp(c.C, p.C, false);
			path();
			c.C.Append(evenOdd ? "f*\n" : "f\n");
			c.C.Append("Q\n");
		} else {
			var ctx = local ?? new Matrix();
			string pat = PatternName(c, p, bounds, ctx, alpha, bleedOff);
			bool hasAlpha = p.Stops.Any(s => s.C.A < 255);
			string gs;
			if (hasAlpha) {
				// Swaps c.C out so the path text lands in a scratch buffer for the mask form. c.C
				// is restored before the visible fill emits the path again.
				var sb = c.C; c.C = new StringBuilder(); path(); string npath = c.C.ToString(); c.C = sb;
				gs = MaskGs(c, p, bounds, npath, evenOdd, alpha);
			} else gs = GsName(c, alpha, 1);
			c.C.Append("q /" + gs + " gs /Pattern cs /" + pat + " scn\n");
			path();
			c.C.Append(evenOdd ? "f*\n" : "f\n");
			c.C.Append("Q\n");
		}
	}

	private void EmitPath(PageCtx c, GraphicsPath gp) {
		// In PathTypes, the low three bits mean 0 start (m), 1 line (l) and 3 Bézier, whose three
		// points go out together (c). Flag 0x80 closes the subpath and is read after i reaches the
		// triple's last point.
		PointF[] pts = gp.PathPoints; byte[] pt = gp.PathTypes;
		for (int i = 0; i < pts.Length; i++) {
			int t = pt[i] & 0x07;
			if (t == 0) c.C.Append(N(pts[i].X) + " " + N(pts[i].Y) + " m\n");
			else if (t == 1) c.C.Append(N(pts[i].X) + " " + N(pts[i].Y) + " l\n");
			else if (t == 3 && i + 2 < pts.Length) { c.C.Append(N(pts[i].X) + " " + N(pts[i].Y) + " " + N(pts[i + 1].X) + " " + N(pts[i + 1].Y) + " " + N(pts[i + 2].X) + " " + N(pts[i + 2].Y) + " c\n"); i += 2; }
			if ((pt[i] & 0x80) != 0) c.C.Append("h\n");
		}
	}

	/// <summary>
	/// Gives each effects bitmap its own key (fx1, fx2, …), so imgCache never hands one object's
	/// bitmap to another.
	/// </summary>
	private int fxCount;

	/* ---------- objects ---------- */
	private void DrawObj(PageCtx c, Obj ob, double alpha) {
		if (ob.Hidden) return;
		if (ob.HasFx) {
			RectangleF bounds;
			// Effect objects are drawn only as FxEngine's bitmap, placed at its bounds in page
			// space, since no object cm is pushed here.
			var bmp = FxEngine.Image(doc, ob, 3, new DrawOpts { PageNo = c.PageNo, PageCount = c.PageCount }, out bounds);
			if (bmp != null) {
				c.C.Append("q\n");
				PlaceImage(c, bmp, "fx" + (++fxCount), bounds, alpha);
				c.C.Append("Q\n");
				// The pixels were already copied, because BuildImage ran on this new key.
				bmp.Dispose();
			}
			return;
		}
		// Opacity multiplies down the tree: a group at 0.5 holding a child at 0.5 gives 0.25.
		double a = alpha * ob.Opacity;
		if (ob is GroupObj g) { foreach (var k in g.Kids) DrawObj(c, k, a); return; }
		if (ob is TableObj tbl) { foreach (var k in tbl.Expand()) DrawObj(c, k, a); return; }
		Matrix local = ob.LocalMatrix();
		float[] e = local.Elements;
		// Drawing inside q lets Q restore page space for the next object.
		c.C.Append("q " + N(e[0]) + " " + N(e[1]) + " " + N(e[2]) + " " + N(e[3]) + " " + N(e[4]) + " " + N(e[5]) + " cm\n");
		if (ob is ShapeObj s) DrawShape(c, s, a, local);
		else if (ob is TextObj t) DrawText(c, t, a, local);
		else if (ob is ImageObj im) DrawImage(c, im, a);
		c.C.Append("Q\n");
		local.Dispose();
	}

	private void DrawShape(PageCtx c, ShapeObj s, double a, Matrix local) {
		using (GraphicsPath gp = s.GetPath()) {
		// An empty path draws nothing, not even a stroke. r is the object's own box in local
		// units, used to place gradients.
		if (gp.PointCount == 0) return;
		RectangleF r = new RectangleF(0, 0, (float)s.W, (float)s.H);
		// Lines are never filled. An image fill clips to the path and closes the clip with Q; a
		// missing image still lets the stroke draw.
		if (s.Kind != ShapeKind.Line && s.Fill.Kind == PaintKind.Image) {
			Bitmap src = doc.GetImage(s.Fill.ImgId);
			if (src != null) {
				c.C.Append("q\n");
				EmitPath(c, gp);
				c.C.Append(s.EvenOdd ? "W* n\n" : "W n\n");
				PlaceImage(c, src, s.Fill.ImgId, Engine.ImageDest(s.W, s.H, s.Fill.Fit, s.Fill.Zoom, s.Fill.OffX, s.Fill.OffY, src), a);
				c.C.Append("Q\n");
			}
		} else if (s.Kind != ShapeKind.Line && s.Fill.Kind != PaintKind.None) {
			Fill(c, s.Fill, a, r, local, () => EmitPath(c, gp), s.EvenOdd, null, 0, 0, 0, 0);
		}
		if (s.Stroke.Active) Stroke(c, s.Stroke, a, r, local, () => EmitPath(c, gp));
		}
	}

	private void Stroke(PageCtx c, StrokeStyle st, double a, RectangleF r, Matrix local, Action path) {
		var sb = c.C;
		// The miter limit is fixed at 10 and the dash phase at 0. A solid stroke uses a × colour
		// alpha, while a gradient stroke uses the stroke pattern space (CS/SCN).
		sb.Append("q " + N(st.W) + " w " + st.Cap + " J " + st.Join + " j 10 M\n");
		float[] da = st.DashArray();
		if (da != null) sb.Append("[" + string.Join(" ", da.Select(v => N(v)).ToArray()) + "] 0 d\n");
		if (st.P.Kind == PaintKind.Solid) {
			sb.Append("/" + GsName(c, 1, a * st.P.C.A / 255.0) + " gs\n");
			ColorOp(sb, st.P.C, true);
		} else {
			string pat = PatternName(c, st.P, r, local, a, bleedOff);
			sb.Append("/" + GsName(c, 1, a) + " gs /Pattern CS /" + pat + " SCN\n");
		}
		path();
		sb.Append("S\nQ\n");
	}

	private void DrawText(PageCtx c, TextObj t, double a, Matrix local) {
		// Page number and count are resolved into the text before layout. Each part's gradient box
		// uses the taller of the box and the laid-out text.
		TextLayout lay = TextLayout.Compute(t, TextLayout.Resolve(t.ShownText, c.PageNo, c.PageCount));
		foreach (TextPart part in TextLayout.Parts(t, lay)) {
		using (GraphicsPath gp = part.Path) {
		if (gp.PointCount == 0) continue;
		Fill(c, part.Fill, a, new RectangleF(0, 0, (float)t.W, (float)Math.Max(t.H, lay.Height)), local, () => EmitPath(c, gp), false, null, 0, 0, 0, 0);
		}
		}
	}

	private void DrawImage(PageCtx c, ImageObj im, double a) {
		Bitmap src = doc.GetImage(im.ImgId);
		if (src == null) return;
		// Clips to the object box, so a fit that overshoots is cut. A missing image draws nothing,
		// and DrawObj's q/Q still balances.
		c.C.Append("0 0 " + N(im.W) + " " + N(im.H) + " re W n\n");
		PlaceImage(c, src, im.ImgId, Engine.ImageDest(im, src), a);
	}

	/// <summary>
	/// One image object per key for the whole document, shared by every page.
	/// </summary>
	private Dictionary<string, int> imgCache = new Dictionary<string, int>();
	private Dictionary<string, int> smaskCache = new Dictionary<string, int>();

	private void PlaceImage(PageCtx c, Bitmap bmp, string key, RectangleF d, double a) {
		int imgObj;
		if (!imgCache.TryGetValue(key, out imgObj)) {
			imgObj = BuildImage(bmp, key);
			imgCache[key] = imgObj;
		}
		string res = "I" + (c.Img.Count + 1);
		// Reuses this page's name for an image already placed here; otherwise the next count is
		// used, so a third new image becomes I3.
		foreach (var kv in c.Img) if (kv.Value == imgObj) res = kv.Key;
		c.Img[res] = imgObj;
		// Sets fill and stroke alpha with no q of its own; it lasts until the caller's enclosing
		// Q.
		if (a < 0.999) c.C.Append("/" + GsName(c, a, a) + " gs\n");
		// Maps the unit square with negative height from d's bottom, so the first pixel row lands
		// at d.Y. For d = (10, 20, 100, 50), the matrix is 100 0 0 -50 10 70.
		c.C.Append("q " + N(d.Width) + " 0 0 " + N(-d.Height) + " " + N(d.X) + " " + N(d.Y + d.Height) + " cm /" + res + " Do Q\n");
	}

	private int BuildImage(Bitmap bmp, string key) {
		int w = bmp.Width, h = bmp.Height;
		// In 32bpp ARGB, GDI+ stores each pixel as the bytes B, G, R, A.
		var bd = bmp.LockBits(new Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
		byte[] raw = new byte[w * h * 4];
		System.Runtime.InteropServices.Marshal.Copy(bd.Scan0, raw, 0, raw.Length);
		bmp.UnlockBits(bd);
		bool alpha = false;
		for (int i = 3; i < raw.Length; i += 4) if (raw[i] != 255) { alpha = true; break; }
		int imgObj = NewObj();
		int smask = 0;
		// Any alpha below 255 adds a deflated gray soft mask taken from the alpha channel.
		if (alpha) {
			byte[] m = new byte[w * h];
			for (int i = 0; i < m.Length; i++) m[i] = raw[i * 4 + 3];
			smask = NewObj();
			SetStream(smask, "/Type /XObject /Subtype /Image /Width " + w + " /Height " + h + " /ColorSpace /DeviceGray /BitsPerComponent 8", m, true);
		}
		string sm = smask > 0 ? " /SMask " + smask + " 0 R" : "";
		// JPEG is used only for opaque images with positive quality. The stream is written
		// directly because DCT data must not be deflated again.
		if (!alpha && opt.JpegQuality > 0) {
			using (var ms = new System.IO.MemoryStream()) {
				using (var flat = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format24bppRgb)) {
					using (var g = Graphics.FromImage(flat)) g.DrawImage(bmp, 0, 0, w, h);
					var ci = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(x => x.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
					var ep = new System.Drawing.Imaging.EncoderParameters(1);
					ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)opt.JpegQuality);
					flat.Save(ms, ci, ep);
				}
				byte[] jpg = ms.ToArray();
				byte[] head = System.Text.Encoding.GetEncoding(28591).GetBytes(imgObj + " 0 obj\n<< /Type /XObject /Subtype /Image /Width " + w + " /Height " + h + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length " + jpg.Length + " >>\nstream\n");
				byte[] tail = System.Text.Encoding.GetEncoding(28591).GetBytes("\nendstream\nendobj\n");
				byte[] data = new byte[head.Length + jpg.Length + tail.Length];
				Buffer.BlockCopy(head, 0, data, 0, head.Length);
				Buffer.BlockCopy(jpg, 0, data, head.Length, jpg.Length);
				Buffer.BlockCopy(tail, 0, data, head.Length + jpg.Length, tail.Length);
				objs[imgObj - 1] = data;
				return imgObj;
			}
		}
		byte[] rgb = new byte[w * h * 3];
		// Reorders BGRA into RGB and always deflates it, whatever opt.Compress says.
		for (int i = 0; i < w * h; i++) { rgb[i * 3] = raw[i * 4 + 2]; rgb[i * 3 + 1] = raw[i * 4 + 1]; rgb[i * 3 + 2] = raw[i * 4]; }
		SetStream(imgObj, "/Type /XObject /Subtype /Image /Width " + w + " /Height " + h + " /ColorSpace /DeviceRGB /BitsPerComponent 8" + sm, rgb, true);
		return imgObj;
	}
}
