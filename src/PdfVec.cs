using System;
using System.Drawing;

// SKELETON: to be filled by the PDF work (issue 4).
static class PdfVec
{
  public static int PageCount(string path) { throw new NotImplementedException(); }
  public static SizeF PageSize(string path) { throw new NotImplementedException(); }
  public static Bitmap Render(string path, int maxSide, int page) { throw new NotImplementedException(); }
}
