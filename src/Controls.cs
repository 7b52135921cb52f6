using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

// SKELETON: to be filled by the window work (issue 6).
class IconBtn : Control
{
  public bool Checked, Toggle; public int Sq, X, Y; public Bitmap Img; public string ToolTip;
  public IconBtn() { }
  public IconBtn(string iconId, string tip, ToolTip tips, Action onClick, int size) { }
}
class TxtBtn : Control { public bool Primary; public TxtBtn(string text, Action onClick, int w, int h) { } public void Click2() { } }
class DropBtn : Control
{
  public static bool IsOpen; public List<string> Items = new List<string>(); public int Index;
  public event EventHandler Changed, SelectedIndexChanged;
  public DropBtn() { } public DropBtn(string[] items) { }
}
class PSlider : Control
{
  public string Label, Unit; public double Min, Max, Step, Default, Val, Value; public bool Drag, Inverted, Sharp;
  public event EventHandler DragStart, ValueChanged;
  public PSlider() { } public PSlider(double min, double max) { }
  public void Set(double v) { } public void SetSilently(double v) { }
}
class Slim : Control { public int Min, Max, Default, Value; public event EventHandler ValueChanged; public void SetSilently(int v) { } }
class HsvPicker : Control { public Color Color; public event EventHandler ColorChanged; public void SetColor(Color c) { } }
class SideScroll : Control
{
  public object AddSection(string title, bool open) { return null; }
  public void Add(object section, Control row, int height) { }
  public void Clear() { } public void Relayout() { }
}
class DarkScroll : Control { public double Value; public event EventHandler Scrolled; public DarkScroll(bool vertical) { } public void SetState(int total, int view, double value) { } }
class DarkRenderer : ToolStripProfessionalRenderer { }
class BusyBar : Control { public double Value; }
class SplashForm : Form { }
static class UI
{
  public static Form Dialog(string title, int clientW, int clientH) { throw new NotImplementedException(); }
  public static Label Lbl(string text, int x, int y, int w, Color fore, Font font) { throw new NotImplementedException(); }
  public static NumericUpDown Num(int x, int y, int w, decimal min, decimal max, decimal value, int decimals) { throw new NotImplementedException(); }
  public static Control Btn(string text, int x, int y, int w, int h, Color back, Action onClick, object a, object b, Font font) { throw new NotImplementedException(); }
}
static class Cfg
{
  public static string GetStr(string key, string def) { return def; }
  public static int GetInt(string key, int def) { return def; }
  public static void Set(string key, object value) { }
}
static class Res
{
  public static Icon AppIcon;
  public static Image Tool(string iconName) { return null; }
}
static class Ico { public static void Draw(string n, Graphics g, Rectangle r, Color c) { } }
