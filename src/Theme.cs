using System.Drawing;

// Strumenti della barra a sinistra e della tela.
enum Tool { Select, Node, Pen, Rect, Ellipse, Polygon, Line, Text, Image, Hand, Zoom }

// Codici di PaintDef.Kind.
static class PaintKind { public const int None = 0, Solid = 1, Linear = 2, Radial = 3, Image = 4; }

// Codici di ImageObj.Fit, come li disegna Engine.ImageDest.
static class FitMode { public const int Fill = 2; }

// Tema scuro: colori e caratteri dell'interfaccia.
static class Th
{
  public static readonly Color Bg0 = Color.FromArgb(24, 24, 27), Bg1 = Color.FromArgb(32, 32, 36), Bg2 = Color.FromArgb(42, 42, 47),
    Bg3 = Color.FromArgb(56, 56, 62), Panel = Color.FromArgb(38, 38, 43), Line = Color.FromArgb(70, 70, 78), Stroke = Color.FromArgb(60, 60, 67),
    Sel = Color.FromArgb(64, 132, 255), Accent = Color.FromArgb(64, 132, 255), AccentDark = Color.FromArgb(38, 86, 180),
    Text = Color.FromArgb(230, 230, 235), Dim = Color.FromArgb(150, 150, 160);
  public static readonly Font F8 = new Font("Segoe UI", 8f), F8B = new Font("Segoe UI", 8f, FontStyle.Bold), F9 = new Font("Segoe UI", 9f),
    F11 = new Font("Segoe UI", 11f), F16B = new Font("Segoe UI", 16f, FontStyle.Bold);
}
