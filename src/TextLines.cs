/*
 * Plain data holders for laid-out text: a TextLine carries its text, character range and styled
 * TextSeg runs (font family, style, size, tracking, fill, underline), while TextPart pairs a
 * graphics path with its fill.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal class TextLine { public string Text; public float X, Y, W; public int Start, Len; public float[] CX; public List<TextSeg> Segs; }
internal class TextSeg {
    public string Text; public float X, Y, W;
    public FontFamily Fam; public FontStyle Style; public double Size, Track;
    public PaintDef Fill; public bool Underline;
}
internal class TextPart { public System.Drawing.Drawing2D.GraphicsPath Path; public PaintDef Fill; }
