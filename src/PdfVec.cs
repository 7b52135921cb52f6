using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;

// Lettore e rasterizzatore di pagine PDF/AI: il lavoro lo fanno pdfinfo e pdftoppm di Poppler
// (pacchetto Debian poppler-utils, lo stesso Poppler del pdftocairo dell'importazione modificabile).
static class PdfVec
{
  // Runs a Poppler tool and returns its standard output; exit code 1 means the file could not be
  // opened as a PDF.
  static string Run(string exe, string args, out int code)
  {
    using (var p = new Process())
    {
      p.StartInfo = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
      p.Start();
      p.BeginErrorReadLine();
      string o = p.StandardOutput.ReadToEnd();
      p.WaitForExit();
      code = p.ExitCode;
      return o;
    }
  }

  static Exception NotPdf(string path) { return new Exception("Impossibile leggere \"" + Path.GetFileName(path) + "\": il file non e' un PDF valido o e' danneggiato."); }

  static string Info(string path, string range)
  {
    int code;
    string o = Run("pdfinfo", range + "\"" + path + "\"", out code);
    if (code == 1) throw NotPdf(path);
    return o;
  }

  // A PDF with no pages opens but gives no "Pages:" line, so it counts 0.
  public static int PageCount(string path)
  {
    foreach (var l in Info(path, "").Split('\n'))
      if (l.StartsWith("Pages:")) return int.Parse(l.Substring(6).Trim(), CultureInfo.InvariantCulture);
    return 0;
  }

  // Size in pt of a page (0-based) as it is shown, from pdfinfo's "Page    1 size:  595 x 842 pts
  // (A4)" (the crop box) and "Page    1 rot:   90" (a page turned by 90 or 270 swaps its sides).
  public static SizeF PageSize(string path, int page = 0)
  {
    string info = Info(path, "-f " + (page + 1) + " -l " + (page + 1) + " ");
    string v = null; int rot = 0;
    foreach (var l in info.Split('\n'))
    {
      if (l.StartsWith("Page") && l.Contains(" size:")) v = l.Substring(l.IndexOf(" size:") + 6).Trim();
      if (l.StartsWith("Page") && l.Contains(" rot:")) rot = int.Parse(l.Substring(l.IndexOf(" rot:") + 5).Trim(), CultureInfo.InvariantCulture);
    }
    if (v == null) throw new Exception("Il PDF \"" + Path.GetFileName(path) + "\" non ha la pagina " + (page + 1) + ".");
    var n = v.Split(' ');
    float w = float.Parse(n[0], CultureInfo.InvariantCulture), h = float.Parse(n[2], CultureInfo.InvariantCulture);
    return rot % 180 == 90 ? new SizeF(h, w) : new SizeF(w, h);
  }

  // Renders one page (0-based) within its crop box, like PageSize, on white with its longest side
  // maxSide pixels; maxSide 0 renders at the PDF's own points (72 dpi, 1 pixel a point).
  public static Bitmap Render(string path, int maxSide, int page)
  {
    string tmp = Path.Combine(Path.GetTempPath(), "ObnoVikPdfVec_" + Guid.NewGuid().ToString("N"));
    try
    {
      int code;
      Run("pdftoppm", "-png -cropbox -singlefile -f " + (page + 1) + " -l " + (page + 1) + (maxSide > 0 ? " -scale-to " + maxSide : " -r 72") + " \"" + path + "\" \"" + tmp + "\"", out code);
      if (code == 1) throw NotPdf(path);
      if (code != 0 || !File.Exists(tmp + ".png")) throw new Exception("Impossibile disegnare la pagina " + (page + 1) + " del PDF \"" + Path.GetFileName(path) + "\".");
      // Copied into a new bitmap so the temporary file is no longer held.
      using (var fs = new FileStream(tmp + ".png", FileMode.Open, FileAccess.Read))
      using (var b = new Bitmap(fs))
        return new Bitmap(b);
    }
    finally { if (File.Exists(tmp + ".png")) File.Delete(tmp + ".png"); }
  }
}
