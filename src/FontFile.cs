using System;
using System.Collections.Generic;

// SKELETON: to be filled by the font work (issue 5).
class FontFile
{
  public static string LastError = "";
  public static IEnumerable<string> Formats { get { return new[] { "ttf", "otf", "woff", "woff2" }; } }
  public double Ascent, Descent; public int UnitsPerEm = 1000;
  public Dictionary<int, int> Cmap = new Dictionary<int, int>();
  public bool Dirty, IsCff; public string Family = "", Style = "", Source = "";
  public List<Glyph> Glyphs = new List<Glyph>();
  public Dictionary<string, byte[]> Tables = new Dictionary<string, byte[]>();
  public static FontFile Load(string path) { throw new NotImplementedException(); }
  public static IEnumerable<PathCmd> QuadToCubic(List<List<GPt>> contours) { throw new NotImplementedException(); }
  public void Rename(string family, string style) { throw new NotImplementedException(); }
  public void Save(string path, string format) { throw new NotImplementedException(); }
}
