/*
 * Holds glyph outlines as plain data: each Glyph keeps contours as lists of GPt points, its mapped
 * code points, and optional raw bytes with decoded PathCmd commands. CloneContours copies every
 * point, so edits to the copy leave Contours untouched.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;

internal class GPt { public double X, Y; public bool On;
    public GPt() { }
    public GPt(double x, double y, bool on) { X = x; Y = y; On = on; }
    public GPt Clone() { return new GPt(X, Y, On); }
}
internal class PathCmd { public char Op; public double[] P; public PathCmd(char op, params double[] p) { Op = op; P = p; } }
internal class Glyph {
    public int Id, Adv, Lsb;
    public string Name = "";
    public List<List<GPt>> Contours = new List<List<GPt>>();
    public List<int> Unicodes = new List<int>();
    public byte[] Raw; public List<PathCmd> Cff; // CFF: byte + comandi decodificati
    public bool Edited; // forma modificata (strumento Punti) → da ricompilare nel font
    public bool Composite; // glifo fatto di pezzi di altri glifi
    /// <summary>
    /// Shows the first code point as U+ and at least four upper-case hex digits, e.g. 65 gives
    /// U+0041; with no code points it falls back to Name.
    /// </summary>
    public string Label { get { return Unicodes.Count > 0 ? "U+" + Unicodes[0].ToString("X4") : Name; } }
    public List<List<GPt>> CloneContours() {
        var r = new List<List<GPt>>();
        foreach (var c in Contours) r.Add(c.Select(p => p.Clone()).ToList());
        return r;
    }
    public void Bounds(out double x0, out double y0, out double x1, out double y1) {
        x0 = y0 = double.MaxValue; x1 = y1 = double.MinValue;
        foreach (var c in Contours) foreach (var p in c) {
            if (p.X < x0) x0 = p.X; if (p.X > x1) x1 = p.X;
            if (p.Y < y0) y0 = p.Y; if (p.Y > y1) y1 = p.Y;
        }
        // With no points at all the sentinels are still in place, so an empty glyph reports a zero
        // box instead of an inverted one.
        if (x0 == double.MaxValue) { x0 = y0 = x1 = y1 = 0; }
    }
}
internal class NameRec { public int Plat, Enc, Lang, Id; public byte[] Data; }
