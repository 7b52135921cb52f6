/*
 * Holds draw options: a draft flag, page number and page count (default 1).
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Windows.Forms;

internal class DrawOpts { public bool Draft; public int PageNo = 1, PageCount = 1; }
