/*
 * Holds PDF export settings: bleed, crop marks, JPEG quality, compression and title.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Windows.Forms;
using System.IO.Compression;
using System.Web.Script.Serialization;

class PdfOptions { public double Bleed=0; public bool CropMarks=false; public int JpegQuality=92; public bool Compress=true; public string Title=""; }
