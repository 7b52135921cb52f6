using System;
using System.Drawing;
using System.IO;

// I file vettoriali: SVG, Illustrator (.ai) e PDF. I .ai e i .pdf passano dal
// lettore PDF, gli SVG dal loro disegnatore.
internal static class Vec
{
    /// <summary>
    /// Keep this list in step with the four extensions IsVector accepts.
    /// </summary>
    public const string FilterExts = "*.svg;*.svgz;*.ai;*.pdf";

    // Ultimo avviso del disegno, vuoto se tutto e' andato bene.
    public static string LastWarning = "";

    public static bool IsVector(string f)
    {
        if (string.IsNullOrEmpty(f)) return false;
        // A name without an extension gives "", so it is not a vector file.
        string ext = Path.GetExtension(f).ToLowerInvariant();
        return ext == ".svg" || ext == ".svgz" || ext == ".ai" || ext == ".pdf";
    }

    // Le dimensioni del disegno come sono scritte nel file.
    public static Size NaturalSize(string path)
    {
        // Any extension other than .ai or .pdf goes to the SVG renderer.
        string ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext == ".ai" || ext == ".pdf")
        {
            SizeF ps = PdfVec.PageSize(path);
            // Rounded and clamped to at least 1, so a 595.3 × 841.9 page gives 595 × 842 and a
            // zero size gives 1 × 1.
            return new Size((int)Math.Max(1, Math.Round(ps.Width)), (int)Math.Max(1, Math.Round(ps.Height)));
        }
        var svg = new SvgRenderer(path);
        return new Size((int)Math.Max(1, Math.Round(svg.Width)), (int)Math.Max(1, Math.Round(svg.Height)));
    }

    public static Bitmap Render(string path, int maxSide)
    {
        // Cleared first so a warning from an earlier render does not outlive it.
        LastWarning = "";
        string ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext == ".ai" || ext == ".pdf") return PdfVec.Render(path, maxSide, 0);
        return new SvgRenderer(path).Render(maxSide);
    }

    public static int PageCount(string path)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        // An SVG always counts as one page.
        return ext == ".ai" || ext == ".pdf" ? PdfVec.PageCount(path) : 1;
    }

    public static Bitmap RenderPage(string path, int page, int maxSide)
    {
        LastWarning = "";
        // An SVG is its one page and goes to the SVG renderer, like in Render; .ai and .pdf pages
        // come from the PDF reader.
        string ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext != ".ai" && ext != ".pdf") return new SvgRenderer(path).Render(maxSide);
        return PdfVec.Render(path, maxSide, page);
    }

    // Il lato piu lungo, tenuto tra il minimo e il massimo.
    public static int SuggestSide(Size nat, int minSide, int maxSide)
    {
        int side = Math.Max(nat.Width, nat.Height);
        // For example, 3000 × 2000 with limits 256..2048 gives 2048, and 100 × 50 gives 256. If
        // minSide is above maxSide, the result is minSide.
        return Math.Max(minSide, Math.Min(maxSide, side < minSide ? minSide : side));
    }
}
