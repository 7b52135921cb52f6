using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

// SKELETON: to be filled by the SVG work (issue 3).
class SvgStop { public double Pos; public Color C; public double Alpha = 1; }
class SvgPaint { public int Kind; public Color C; public double Alpha = 1; public double Angle; public List<SvgStop> Stops = new List<SvgStop>(); }
class SvgShape
{
  public Bitmap Image; public RectangleF ImgRect;
  public string Text, Font; public double FontSize, TextX, TextY; public bool Bold, Italic; public int Anchor;
  public GraphicsPath Path; public SvgPaint Fill, Stroke; public double StrokeWidth = 1, Opacity = 1; public int Cap, Join; public double[] Dash; public bool EvenOdd;
}
static class SvgImportData { public static List<SvgShape> Load(string path) { throw new NotImplementedException(); } }
class SvgRenderer
{
  public double Width, Height;
  public SvgRenderer(string path) { throw new NotImplementedException(); }
  public Bitmap Render(int maxSide) { throw new NotImplementedException(); }
}
