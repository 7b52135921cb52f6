/*
 * Draws the dark hand-painted controls of the main window and dialogs, and holds a few helpers
 * they share: dialog factories, a key=value settings store and icon drawing. Each control paints
 * itself in OnPaint with double buffering, clears to its parent's background first so it blends
 * in, and repaints through Invalidate on hover or on a value change. Sliders, the HSV picker and
 * the scrollbar work the same way: a press captures the mouse, moves map pixels to a clamped
 * value, and only user changes raise an event, while setters called from code stay silent.
 * Ico.Draw scales a 24-unit drawing into any rectangle, and the buttons, splash screen,
 * application icon and tool icons all draw through it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

// Controlli scuri disegnati a mano della finestra principale e dei dialoghi.

/// <summary>Bottone quadrato con icona: la barra degli strumenti (Img) e la barra delle opzioni (icona per nome).</summary>
class IconBtn : Control {
  /// <summary>
  /// Checked paints the dark accent fill and may also be set from code. Toggle makes each click
  /// flip Checked.
  /// </summary>
  public bool Checked, Toggle;
  /// <summary>
  /// When Img is set it is drawn at its own pixel size and the named icon is ignored.
  /// </summary>
  public Image Img;
  /// <summary>
  /// icon and act are set only by the second constructor. With the parameterless one they stay
  /// null, so a click only raises Click.
  /// </summary>
  string icon; Action act; bool hover;
  /// <summary>
  /// A single ToolTip shared by every IconBtn that uses the ToolTip property. The second
  /// constructor registers its tip on the caller's ToolTip instead.
  /// </summary>
  static readonly ToolTip tt = new ToolTip { InitialDelay = 400 };
  /// <summary>
  /// Setting Sq sets both width and height, so the button stays square.
  /// </summary>
  public int Sq { get { return Width; } set { Size = new Size(value, value); } }
  public int X { get { return Left; } set { Left = value; } }
  public int Y { get { return Top; } set { Top = value; } }
  /// <summary>
  /// Reads and writes only the shared static ToolTip, not one passed to the constructor.
  /// </summary>
  public string ToolTip { get { return tt.GetToolTip(this); } set { tt.SetToolTip(this, value); } }
  /// <summary>
  /// Without a tab stop the button never takes keyboard focus. UserPaint with double buffering lets
  /// the hover repaints redraw without flicker.
  /// </summary>
  public IconBtn() { Size = new Size(32, 32); Cursor = Cursors.Hand; TabStop = false;
    SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
  public IconBtn(string iconId, string tip, ToolTip tips, Action onClick, int size) : this() {
    // The size given here overrides the 32 px default set by this().
    icon = iconId; act = onClick; Size = new Size(size, size); tips.SetToolTip(this, tip); }
  /// <summary>
  /// Hover only changes the background, so entering and leaving just repaint.
  /// </summary>
  protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); }
  protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); }
  protected override void OnClick(EventArgs e) {
    // A toggle flips first, so the action reads the new state.
    if (Toggle) { Checked = !Checked; Invalidate(); }
    base.OnClick(e);
    // Click subscribers, raised by base.OnClick, run before the constructor's action.
    if (act != null) act();
  }
  protected override void OnPaint(PaintEventArgs e) {
    // Clearing to the parent's colour makes the corners match the panel the button sits on.
    Graphics g = e.Graphics; g.Clear(Parent != null ? Parent.BackColor : Th.Bg2);
    g.SmoothingMode = SmoothingMode.AntiAlias;
    // Checked takes priority over hover when choosing the fill colour.
    if (Checked || hover) using (SolidBrush b = new SolidBrush(Checked ? Th.AccentDark : Th.Bg3)) g.FillRectangle(b, 0, 0, Width, Height);
    // The image is centred. Example: a 24 px image in a 32 px button is drawn at (4,4). Without an
    // image, a named icon is drawn in a 24x24 box centred the same way.
    if (Img != null) g.DrawImage(Img, (Width - Img.Width) / 2, (Height - Img.Height) / 2, Img.Width, Img.Height);
    else if (icon != null) Ico.Draw(icon, g, new Rectangle((Width - 24) / 2, (Height - 24) / 2, 24, 24), Th.Text);
  }
}

/// <summary>Bottone di testo scuro; Primary = colore d'accento.</summary>
class TxtBtn : Control {
  /// <summary>
  /// Primary switches the fill and border to the accent colour and the text to white. Otherwise the
  /// fill is BackColor, which defaults to Th.Bg3 and is often set by the caller.
  /// </summary>
  public bool Primary;
  Action act; bool hover;
  /// <summary>
  /// The size is fixed by the caller and there is no auto-size, so text that is too long is cut
  /// with an ellipsis when painted.
  /// </summary>
  public TxtBtn(string text, Action onClick, int w, int h) {
    Text = text; act = onClick; Size = new Size(w, h); BackColor = Th.Bg3; Cursor = Cursors.Hand; TabStop = false;
    SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
  }
  /// <summary>Clic da codice (prove).</summary>
  public void PerformClick() { OnClick(EventArgs.Empty); }
  /// <summary>
  /// The action runs after the Click event, so the constructor needs a non-null onClick.
  /// </summary>
  protected override void OnClick(EventArgs e) { base.OnClick(e); act(); }
  protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); }
  protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); }
  /// <summary>
  /// The text is drawn by hand, so any change to it must repaint.
  /// </summary>
  protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics; g.Clear(Parent != null ? Parent.BackColor : Th.Bg1);
    Color c = Primary ? Th.Accent : BackColor;
    // Hover lightens whichever fill was chosen, including the accent.
    if (hover) c = ControlPaint.Light(c, 0.25f);
    // Width - 1 and Height - 1 keep the fill and the one-pixel border inside the client area,
    // because DrawRectangle reaches one pixel past the size it is given.
    using (SolidBrush b = new SolidBrush(c)) g.FillRectangle(b, 0, 0, Width - 1, Height - 1);
    using (Pen p = new Pen(Primary ? Th.Accent : Th.Line)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
    TextRenderer.DrawText(g, Text, Font, ClientRectangle, Primary ? Color.White : Th.Text,
      TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
  }
}

/// <summary>
/// Tendina scura: un clic apre l'elenco di Items e la scelta imposta Index e lancia Changed e
/// SelectedIndexChanged. Senza voci e' un semplice bottone col suo Text (evento Click).
/// </summary>
class DropBtn : Control {
  /// <summary>
  /// Static, so one flag covers every DropBtn. It is set just before a list opens and cleared when
  /// that list closes.
  /// </summary>
  public static bool IsOpen;
  /// <summary>
  /// The list is rebuilt from Items on every click, so items changed later show up the next time it
  /// opens.
  /// </summary>
  public List<string> Items = new List<string>();
  int index;
  /// <summary>
  /// Setting Index from code only repaints. Changed and SelectedIndexChanged fire only when the
  /// user picks an entry. Index is not range-checked, and painting shows an empty label when it is
  /// out of range.
  /// </summary>
  public int Index { get { return index; } set { index = value; Invalidate(); } }
  /// <summary>
  /// After a pick both events fire, Changed first.
  /// </summary>
  public event EventHandler Changed, SelectedIndexChanged;
  bool hover;
  public DropBtn() { Height = 28; BackColor = Th.Bg3; Cursor = Cursors.Hand; TabStop = false;
    SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
  public DropBtn(string[] items) : this() { Items.AddRange(items); }
  protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); }
  protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); }
  protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
  protected override void OnClick(EventArgs e) {
    // With no items the control acts as a plain button: the base Click event is raised and no list
    // opens.
    if (Items.Count == 0) { base.OnClick(e); return; }
    // A new menu is built on each click. The check margin marks the current entry.
    var m = new ContextMenuStrip { Renderer = new DarkRenderer(), BackColor = Th.Bg2, ForeColor = Th.Text, Font = Font, ShowImageMargin = false, ShowCheckMargin = true };
    for (int i = 0; i < Items.Count; i++) {
      // k copies i so that each Click handler keeps its own index and not the loop variable's
      // final value.
      int k = i;
      var it = new ToolStripMenuItem(Items[i]) { Checked = i == index };
      it.Click += delegate {
        Index = k;
        if (Changed != null) Changed(this, EventArgs.Empty);
        if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
      };
      m.Items.Add(it);
    }
    // The list is at least as wide as the button.
    m.MinimumSize = new Size(Width, 0);
    // IsOpen tells the canvas that focus left it only for the list, so text editing stays open.
    m.Closed += delegate { IsOpen = false; BeginInvoke(new Action(m.Dispose)); };
    IsOpen = true;
    // The list opens just below the button with the left edges aligned. Its Closed handler posts
    // Dispose through BeginInvoke, so the menu is not destroyed while it is still raising its own
    // event.
    m.Show(this, new Point(0, Height));
  }
  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics; g.Clear(Parent != null ? Parent.BackColor : Th.Bg1);
    using (SolidBrush b = new SolidBrush(hover ? ControlPaint.Light(BackColor, 0.25f) : BackColor)) g.FillRectangle(b, 0, 0, Width - 1, Height - 1);
    using (Pen p = new Pen(Th.Line)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
    // With items the label is the selected entry; without items it is Text.
    string s = Items.Count == 0 ? Text : (index >= 0 && index < Items.Count ? Items[index] : "");
    // Without items the text is centred like a button. With items it is left-aligned.
    TextFormatFlags tf = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | (Items.Count == 0 ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Left);
    // The text box starts 8 px from the left. With items it stops 20 px from the right edge, which
    // leaves room for the arrow drawn at Width - 14.
    TextRenderer.DrawText(g, s, Font, new Rectangle(8, 0, Width - (Items.Count == 0 ? 16 : 28), Height), Th.Text, tf);
    if (Items.Count > 0) {
      g.SmoothingMode = SmoothingMode.AntiAlias;
      // The arrow is a small downward triangle centred 14 px from the right edge.
      int cx = Width - 14, cy = Height / 2;
      using (SolidBrush b = new SolidBrush(Th.Dim)) g.FillPolygon(b, new Point[] { new Point(cx - 4, cy - 2), new Point(cx + 4, cy - 2), new Point(cx, cy + 3) });
    }
  }
}

/// <summary>
/// Cursore del pannello: con Label sopra a sinistra e il valore con Unit a destra. Step arrotonda,
/// il doppio clic torna a Default. Value e Val sono lo stesso valore.
/// </summary>
class PSlider : Control {
  /// <summary>
  /// When Label is set, the label line and the formatted value are drawn above the track. Without
  /// it, only the track is drawn, centred vertically.
  /// </summary>
  public string Label, Unit;
  /// <summary>
  /// Default is where a double click goes. Step &gt; 0 snaps values to Min + k·Step.
  /// </summary>
  public double Min, Max = 100, Step, Default;
  /// <summary>
  /// Drag is true between a left press and its release. Inverted puts Min at the right. Sharp
  /// rounds to whole numbers.
  /// </summary>
  public bool Drag, Inverted, Sharp;
  public event EventHandler DragStart, ValueChanged;
  /// <summary>
  /// v always lies within Min..Max, because every setter passes it through Clamp.
  /// </summary>
  double v;
  public double Value { get { return v; } }
  public double Val { get { return v; } }
  public PSlider() { Height = 42; Cursor = Cursors.Hand; TabStop = false;
    SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
  /// <summary>
  /// This form is 28 px tall instead of 42.
  /// </summary>
  public PSlider(double min, double max) : this() { Min = min; Max = max; Height = 28; }
  /// <summary>
  /// Both the mouse mapping and the painting use this rectangle, so they always agree. It has 8 px
  /// side margins and is 4 px tall, centred without a Label and 14 px above the bottom with one.
  /// </summary>
  Rectangle Track { get { int y = Label == null ? Height / 2 - 2 : Height - 14; return new Rectangle(8, y, Width - 16, 4); } }
  double Clamp(double x) {
    // Step snapping works relative to Min. Example: Min 0, Step 5, x 12.4 gives round(2.48) = 2,
    // so the value is 10.
    if (Step > 0) x = Min + Math.Round((x - Min) / Step) * Step;
    // Sharp rounding comes after snapping and before the final range clamp, so the limits always
    // win.
    if (Sharp) x = Math.Round(x);
    return Math.Max(Min, Math.Min(Max, x));
  }
  /// <summary>Imposta il valore senza lanciare ValueChanged.</summary>
  public void Set(double x) { v = Clamp(x); Invalidate(); }
  /// <summary>
  /// Another name for Set; it raises no event either.
  /// </summary>
  public void SetSilently(double x) { Set(x); }
  /// <summary>
  /// ValueChanged fires only when the clamped value really changes, so moving within one Step
  /// raises nothing.
  /// </summary>
  void SetUser(double x) { x = Clamp(x); if (x == v) return; v = x; Invalidate(); if (ValueChanged != null) ValueChanged(this, EventArgs.Empty); }
  /// <summary>
  /// The pixel's fraction along the track is clamped to 0..1, flipped when Inverted, and scaled to
  /// Min..Max. Math.Max(1, …) avoids a division by zero on a very narrow control. Example: track at
  /// x 8 and 200 px wide, mouse at 58, Min 0, Max 100: the fraction is 0.25, giving 25, or 75 when
  /// Inverted.
  /// </summary>
  double AtX(int x) { Rectangle t = Track; double u = Math.Max(0, Math.Min(1, (double)(x - t.X) / Math.Max(1, t.Width))); if (Inverted) u = 1 - u; return Min + u * (Max - Min); }
  protected override void OnMouseDown(MouseEventArgs e) {
    base.OnMouseDown(e);
    if (e.Button != MouseButtons.Left) return;
    // A double click restores Default and does not start a drag. DragStart still fires first, so
    // listeners get the same start notice as for a drag.
    if (e.Clicks == 2) { if (DragStart != null) DragStart(this, EventArgs.Empty); SetUser(Default); return; }
    // Capture keeps move and up events coming while the pointer is outside the control during a
    // drag.
    Drag = true; Capture = true;
    // DragStart is raised before the first value change of the drag.
    if (DragStart != null) DragStart(this, EventArgs.Empty);
    SetUser(AtX(e.X));
  }
  protected override void OnMouseMove(MouseEventArgs e) { if (Drag) SetUser(AtX(e.X)); }
  protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); Drag = false; Capture = false; }
  /// <summary>
  /// Shared with Slim. u is the 0..1 thumb position. The accent fill runs from the left end to the
  /// thumb, or from the thumb to the right end when fromRight. The 12 px thumb is centred on the
  /// position.
  /// </summary>
  internal static void DrawTrack(Graphics g, Rectangle t, double u, bool fromRight) {
    g.SmoothingMode = SmoothingMode.AntiAlias;
    using (SolidBrush b = new SolidBrush(Th.Bg3)) g.FillRectangle(b, t);
    int px = t.X + (int)(u * t.Width);
    using (SolidBrush b = new SolidBrush(Th.Accent)) g.FillRectangle(b, fromRight ? new Rectangle(px, t.Y, t.Right - px, t.Height) : new Rectangle(t.X, t.Y, px - t.X, t.Height));
    using (SolidBrush b = new SolidBrush(Th.Text)) g.FillEllipse(b, px - 6, t.Y + t.Height / 2 - 6, 12, 12);
  }
  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics; g.Clear(Parent != null ? Parent.BackColor : Th.Bg1);
    // u is the value's fraction of the range, or 0 when Max <= Min. Inverted flips it, so the
    // thumb and the accent side match the mouse mapping.
    double u = Max > Min ? (v - Min) / (Max - Min) : 0;
    if (Inverted) u = 1 - u;
    if (Label != null) {
      // The label gets the width minus 80 px; the value is right-aligned in a 72 px box at the
      // right.
      TextRenderer.DrawText(g, Label, Th.F8, new Rectangle(6, 4, Width - 80, 18), Th.Text, TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
      // The number of decimals follows Step: none for Step >= 1 or Sharp, one optional decimal for
      // Step >= 0.1, otherwise up to two. Example: Step 0.5 shows 2.5 as "2.5" and 3 as "3". Unit
      // is appended with no space.
      string s = (Step >= 1 || Sharp ? v.ToString("0") : Step >= 0.1 ? v.ToString("0.#") : v.ToString("0.##")) + (Unit ?? "");
      TextRenderer.DrawText(g, s, Th.F8, new Rectangle(Width - 80, 4, 72, 18), Th.Dim, TextFormatFlags.Right);
    }
    DrawTrack(g, Track, u, Inverted);
  }
}

/// <summary>Piccolo cursore intero (opacita' nel selettore colore) con il valore a destra.</summary>
class Slim : Control {
  /// <summary>
  /// Integer range, 0..255 by default. Default is where a double click goes.
  /// </summary>
  public int Min, Max = 255, Default;
  public event EventHandler ValueChanged;
  int v; bool drag;
  public int Value { get { return v; } }
  public Slim() { Height = 22; Cursor = Cursors.Hand; TabStop = false;
    SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
  /// <summary>
  /// The track runs from x 6 to Width - 40, which leaves the right 38 px for the value text.
  /// </summary>
  Rectangle Track { get { return new Rectangle(6, Height / 2 - 2, Width - 46, 4); } }
  /// <summary>
  /// Clamps to Min..Max without raising ValueChanged.
  /// </summary>
  public void SetSilently(int x) { v = Math.Max(Min, Math.Min(Max, x)); Invalidate(); }
  /// <summary>
  /// As in PSlider, the event fires only when the clamped value changes.
  /// </summary>
  void SetUser(int x) { x = Math.Max(Min, Math.Min(Max, x)); if (x == v) return; v = x; Invalidate(); if (ValueChanged != null) ValueChanged(this, EventArgs.Empty); }
  /// <summary>
  /// Example: Width 146 gives a 100 px track starting at x 6. A mouse at x 56 is halfway, so 0.5 ×
  /// 255 = 127.5, which rounds to 128.
  /// </summary>
  int AtX(int x) { Rectangle t = Track; return Min + (int)Math.Round(Math.Max(0, Math.Min(1, (double)(x - t.X) / Math.Max(1, t.Width))) * (Max - Min)); }
  protected override void OnMouseDown(MouseEventArgs e) {
    // A double click restores Default and starts no drag.
    if (e.Clicks == 2) { SetUser(Default); return; }
    drag = true; Capture = true; SetUser(AtX(e.X));
  }
  protected override void OnMouseMove(MouseEventArgs e) { if (drag) SetUser(AtX(e.X)); }
  protected override void OnMouseUp(MouseEventArgs e) { drag = false; Capture = false; }
  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics; g.Clear(Parent != null ? Parent.BackColor : Th.Bg1);
    // The accent fill always grows from the left end here.
    PSlider.DrawTrack(g, Track, Max > Min ? (double)(v - Min) / (Max - Min) : 0, false);
    TextRenderer.DrawText(g, v.ToString(), Th.F8, new Rectangle(Width - 38, 0, 38, Height), Th.Dim, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
  }
}

/// <summary>Selettore HSV: anello della tinta con il quadrato saturazione/luminosita' dentro.</summary>
class HsvPicker : Control {
  /// <summary>
  /// Raised only for picks made with the mouse, never by SetColor.
  /// </summary>
  public event EventHandler ColorChanged;
  /// <summary>
  /// h is in degrees 0..360; s and v are 0..1. The start values give white.
  /// </summary>
  double h, s, v = 1;
  int drag;                                     // 0 nulla, 1 anello, 2 quadrato
  /// <summary>
  /// Cached bitmaps. ring is rebuilt only after a resize. square is also rebuilt when h differs
  /// from squareHue, which starts at -1 so the first paint always builds it.
  /// </summary>
  Bitmap ring, square; double squareHue = -1;
  /// <summary>
  /// Computed from h, s and v on every read, so the colour is always opaque.
  /// </summary>
  public Color Color { get { return FromHsv(h, s, v); } }
  public HsvPicker() { Cursor = Cursors.Cross; TabStop = false;
    SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
  public void SetColor(Color c) {
    // v is the largest channel and s is (max - min) / max, or 0 for black.
    double mx = Math.Max(c.R, Math.Max(c.G, c.B)) / 255.0, mn = Math.Min(c.R, Math.Min(c.G, c.B)) / 255.0;
    v = mx; s = mx > 0 ? (mx - mn) / mx : 0;
    // Grey keeps the hue it had, so the ring does not jump to red.
    if (mx > mn) h = c.GetHue();
    Invalidate();
  }
  /// <summary>
  /// Chroma c, second component x and offset m give the RGB of the 60° sector. Example: h 90, s 1,
  /// v 1 gives c 1 and x 0.5 in sector 1, so (128, 255, 0).
  /// </summary>
  static Color FromHsv(double h, double s, double v) {
    double c = v * s, x = c * (1 - Math.Abs(h / 60 % 2 - 1)), m = v - c, r = 0, g = 0, b = 0;
    // A hue of exactly 360 gives sector 6 % 6 = 0, the same as 0.
    int k = (int)(h / 60) % 6;
    if (k == 0) { r = c; g = x; } else if (k == 1) { r = x; g = c; } else if (k == 2) { g = c; b = x; }
    else if (k == 3) { g = x; b = c; } else if (k == 4) { r = x; b = c; } else { r = c; b = x; }
    return Color.FromArgb((int)Math.Round((r + m) * 255), (int)Math.Round((g + m) * 255), (int)Math.Round((b + m) * 255));
  }
  /// <summary>
  /// Everything is laid out in the top-left D×D square, so a control that is not square leaves
  /// empty space on the right or at the bottom.
  /// </summary>
  int D { get { return Math.Min(Width, Height); } }
  /// <summary>
  /// The ring is a tenth of D thick, at least 10 px.
  /// </summary>
  int Thick { get { return Math.Max(10, D / 10); } }
  /// <summary>
  /// The square fits inside the ring's inner circle with 4 px to spare: its side is that radius
  /// times √2. Example: D 200 gives Thick 20, r 76 and side 107, placed at 46..153.
  /// </summary>
  Rectangle Sq { get { int r = D / 2 - Thick - 4, a = (int)(r * 1.414); return new Rectangle(D / 2 - a / 2, D / 2 - a / 2, a, a); } }
  protected override void OnResize(EventArgs e) { base.OnResize(e); ring = null; square = null; Invalidate(); }
  void Pick(Point p) {
    // On the ring the angle is measured counter-clockwise from the right with screen y flipped,
    // then wrapped to 0..360. In the square, x gives saturation and y gives value (1 at the top),
    // both clamped, so dragging outside still picks the nearest edge.
    if (drag == 1) { h = (Math.Atan2(D / 2.0 - p.Y, p.X - D / 2.0) * 180 / Math.PI + 360) % 360; }
    else { Rectangle q = Sq; s = Math.Max(0, Math.Min(1, (double)(p.X - q.X) / q.Width)); v = 1 - Math.Max(0, Math.Min(1, (double)(p.Y - q.Y) / q.Height)); }
    Invalidate();
    if (ColorChanged != null) ColorChanged(this, EventArgs.Empty);
  }
  protected override void OnMouseDown(MouseEventArgs e) {
    double dx = e.X - D / 2.0, dy = e.Y - D / 2.0, r = Math.Sqrt(dx * dx + dy * dy);
    // A press in the ring band starts hue dragging and a press in the square starts s/v dragging.
    // Anywhere else it is ignored and nothing is captured. The mode lasts for the whole drag, even
    // if the pointer crosses into the other area.
    if (r <= D / 2.0 && r >= D / 2.0 - Thick) drag = 1; else if (Sq.Contains(e.Location)) drag = 2; else return;
    Capture = true; Pick(e.Location);
  }
  protected override void OnMouseMove(MouseEventArgs e) { if (drag != 0) Pick(e.Location); }
  protected override void OnMouseUp(MouseEventArgs e) { drag = 0; Capture = false; }
  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics; g.Clear(BackColor);
    // Below 20 px nothing is drawn and the caches are left as they are.
    if (D < 20) return;
    if (ring == null) {
      // Built with SetPixel once per size. Pixels outside the band stay transparent.
      ring = new Bitmap(D, D);
      double ro = D / 2.0, ri = ro - Thick;
      for (int y = 0; y < D; y++) for (int x = 0; x < D; x++) {
        // Pixel centres (+0.5) are tested against the radii, and the hue uses the same angle
        // convention as Pick.
        double dx = x + .5 - ro, dy = y + .5 - ro, r = Math.Sqrt(dx * dx + dy * dy);
        if (r <= ro && r >= ri) ring.SetPixel(x, y, FromHsv((Math.Atan2(-dy, dx) * 180 / Math.PI + 360) % 360, 1, 1));
      }
    }
    Rectangle q = Sq;
    // Only a hue change makes the square stale. Changes to s and v reuse it.
    if (square == null || squareHue != h) {
      // A resize nulls square, so a bitmap kept here always has the current size of Sq.
      if (square == null) square = new Bitmap(q.Width, q.Height);
      for (int y = 0; y < q.Height; y++) for (int x = 0; x < q.Width; x++)
        square.SetPixel(x, y, FromHsv(h, (double)x / (q.Width - 1), 1 - (double)y / (q.Height - 1)));
      squareHue = h;
    }
    g.DrawImage(ring, 0, 0, D, D); g.DrawImage(square, q.X, q.Y, q.Width, q.Height);
    g.SmoothingMode = SmoothingMode.AntiAlias;
    // The hue marker sits on the ring's middle radius at the hue angle, with the sine negated for
    // screen y.
    double a = h * Math.PI / 180, rm = D / 2.0 - Thick / 2.0;
    float hx = (float)(D / 2.0 + Math.Cos(a) * rm), hy = (float)(D / 2.0 - Math.Sin(a) * rm);
    using (Pen p = new Pen(Color.White, 2)) {
      g.DrawEllipse(p, hx - Thick / 2f, hy - Thick / 2f, Thick, Thick);
      // The s/v marker takes x from s and y from 1 - v.
      g.DrawEllipse(p, (float)(q.X + s * q.Width) - 5, (float)(q.Y + (1 - v) * q.Height) - 5, 10, 10);
    }
  }
}

/// <summary>
/// Pannello destro delle proprieta': sezioni con titolo, richiudibili con un clic, di righe
/// impilate; scorre con la rotellina o con la sottile barra a destra.
/// </summary>
class SideScroll : Control {
  /// <summary>
  /// Rows and Heights are parallel lists, one height per row. Head toggles Open.
  /// </summary>
  class Section { public Label Head; public bool Open; public List<Control> Rows = new List<Control>(); public List<int> Heights = new List<int>(); }
  readonly List<Section> secs = new List<Section>();
  /// <summary>
  /// All headers and rows live on host. Scrolling moves host as a whole instead of each row.
  /// </summary>
  readonly Panel host = new Panel { BackColor = Th.Bg1 };
  readonly DarkScroll bar = new DarkScroll(true) { Width = 10, Visible = false };
  /// <summary>
  /// Height of the content at the last Relayout.
  /// </summary>
  int total;
  public SideScroll() {
    BackColor = Th.Bg1;
    bar.Scrolled += (s, e) => Relayout();
    Controls.Add(host); Controls.Add(bar);
  }
  /// <summary>
  /// The returned object is the Section itself and is the handle to pass to Add. Sections stack in
  /// the order they are created.
  /// </summary>
  public object AddSection(string title, bool open) {
    var sec = new Section { Open = open };
    sec.Head = new Label { Text = (open ? "▾ " : "▸ ") + title, ForeColor = Th.Dim, Font = Th.F8B, Cursor = Cursors.Hand, TextAlign = ContentAlignment.MiddleLeft, BackColor = Th.Bg2 };
    // A header click flips Open, updates the arrow prefix and lays everything out again.
    sec.Head.Click += delegate { sec.Open = !sec.Open; sec.Head.Text = (sec.Open ? "▾ " : "▸ ") + title; Relayout(); };
    // Wheel events reach the child under the pointer, so headers and rows forward them to the
    // panel.
    sec.Head.MouseWheel += Wheel;
    secs.Add(sec); host.Controls.Add(sec.Head);
    Relayout();
    return sec;
  }
  public void Add(object section, Control row, int height) {
    var sec = (Section)section;
    // Rows still on the default background get the panel colour.
    if (row.BackColor == DefaultBackColor) row.BackColor = Th.Bg1;
    sec.Rows.Add(row); sec.Heights.Add(height);
    host.Controls.Add(row);
    row.MouseWheel += Wheel;
    Relayout();
  }
  public void Clear() {
    // The children are copied with ToList first, because disposing a control removes it from the
    // collection being walked.
    foreach (Control c in host.Controls.Cast<Control>().ToList()) c.Dispose();
    // Resetting bar.Value makes new content start at the top.
    host.Controls.Clear(); secs.Clear(); bar.Value = 0; Relayout();
  }
  /// <summary>Rimette in colonna sezioni e righe a partire dalla posizione della barra.</summary>
  public void Relayout() {
    // w keeps 10 px free for the bar even when the bar is hidden.
    int w = Width - 10, y = 0;
    host.SuspendLayout();
    foreach (var sec in secs) {
      // Headers are 26 px tall with a 2 px gap, rows are indented 8 px and 14 px narrower, and an
      // open section adds 8 px after its last row. Example: one open section with rows of 30 and
      // 40 gives rows at y 28 and 58 and a total of 106.
      sec.Head.SetBounds(0, y, w, 26); y += 28;
      for (int i = 0; i < sec.Rows.Count; i++) {
        // Rows of a closed section are hidden but keep their place in the lists.
        sec.Rows[i].Visible = sec.Open;
        if (!sec.Open) continue;
        sec.Rows[i].SetBounds(8, y, w - 14, sec.Heights[i]); y += sec.Heights[i];
      }
      if (sec.Open) y += 8;
    }
    total = y;
    // false skips a layout pass, since every bound is set directly.
    host.ResumeLayout(false);
    // SetState clamps the kept position to the new content height, so collapsing a section cannot
    // leave the view past the end.
    bar.SetState(total, Height, bar.Value);
    bar.Visible = total > Height;
    // Scrolling means placing host at -Value. host is at least as tall as the panel, so its
    // background always fills the view.
    host.SetBounds(0, -(int)bar.Value, w, Math.Max(total, Height));
    bar.SetBounds(Width - 10, 0, 10, Height);
    host.Invalidate(true);
  }
  void Wheel(object s, MouseEventArgs e) { OnMouseWheel(e); }
  protected override void OnMouseWheel(MouseEventArgs e) {
    // Nothing scrolls when everything fits.
    if (total <= Height) return;
    // Delta / 3 turns the usual 120-unit notch into 40 px, and a positive Delta (wheel up) moves
    // toward the top. SetState clamps the result.
    bar.SetState(total, Height, bar.Value - e.Delta / 3);
    Relayout();
  }
  protected override void OnResize(EventArgs e) { base.OnResize(e); Relayout(); }
}

/// <summary>
/// Barra di scorrimento sottile: un clic sulla guida sposta di una pagina verso il clic, il cursore
/// si trascina. Value va da 0 a total - view.
/// </summary>
class DarkScroll : Control {
  /// <summary>
  /// The valid range is 0..total - view, which SetState and ScrollTo enforce.
  /// </summary>
  public double Value;
  public event EventHandler Scrolled;
  readonly bool vert;
  /// <summary>
  /// grab is the pointer coordinate where the thumb was pressed, or -1 when not dragging. grabValue
  /// is Value at that moment.
  /// </summary>
  int total = 1, view = 1, grab = -1; double grabValue;
  public DarkScroll(bool vertical) { vert = vertical; BackColor = Th.Bg1; TabStop = false;
    SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
  public void SetState(int total, int view, double value) {
    // total and view are at least 1, so the thumb maths never divides by zero. When the content
    // fits, total - view is negative or zero and Value becomes 0.
    this.total = Math.Max(1, total); this.view = Math.Max(1, view);
    Value = Math.Max(0, Math.Min(this.total - this.view, value)); Invalidate();
  }
  int Len { get { return vert ? Height : Width; } }
  Rectangle Thumb { get {
    // The thumb's length is the view's share of the track, at least 20 px and at most the track.
    // Example: 300 px track, total 900, view 300 gives a 100 px thumb; at Value 300 of a 600 range
    // it sits at (300 - 100) × 300 / 600 = 100.
    int len = Len, t = Math.Max(20, (int)((long)len * view / total)); t = Math.Min(len, t);
    double range = Math.Max(1, total - view);
    int p = (int)((len - t) * Value / range);
    return vert ? new Rectangle(0, p, Width, t) : new Rectangle(p, 0, t, Height);
  } }
  void ScrollTo(double nv) {
    // Clamps and raises Scrolled only on a real change. SetState never raises it.
    nv = Math.Max(0, Math.Min(total - view, nv)); if (nv == Value) return;
    Value = nv; Invalidate(); if (Scrolled != null) Scrolled(this, EventArgs.Empty);
  }
  protected override void OnMouseDown(MouseEventArgs e) {
    Rectangle th = Thumb; int at = vert ? e.Y : e.X;
    // A press on the thumb starts a drag, with the mouse captured.
    if (th.Contains(e.Location)) { grab = at; grabValue = Value; Capture = true; return; }
    // paging: una vista verso il punto premuto
    ScrollTo(Value + (at < (vert ? th.Y : th.X) ? -view : view));
  }
  protected override void OnMouseMove(MouseEventArgs e) {
    if (grab < 0) return;
    Rectangle th = Thumb; int free = Len - (vert ? th.Height : th.Width);
    // Pointer travel is scaled by range over free track length. Example: 200 px free and a 600
    // range means each pixel is 3 units. With no free length the drag does nothing.
    if (free > 0) ScrollTo(grabValue + ((vert ? e.Y : e.X) - grab) * (double)(total - view) / free);
  }
  protected override void OnMouseUp(MouseEventArgs e) { grab = -1; Capture = false; }
  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics; g.Clear(BackColor);
    // The thumb is inset 2 px across the bar and drawn lighter while grabbed.
    Rectangle th = Thumb; th.Inflate(vert ? -2 : 0, vert ? 0 : -2);
    using (SolidBrush b = new SolidBrush(grab >= 0 ? Th.Dim : Th.Bg3)) g.FillRectangle(b, th);
  }
}

/// <summary>Disegno scuro di menu e menu contestuali.</summary>
class DarkRenderer : ToolStripProfessionalRenderer {
  protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) {
    // Drop-downs always get Th.Bg2; other strips keep their own BackColor.
    using (SolidBrush b = new SolidBrush(e.ToolStrip is ToolStripDropDown ? Th.Bg2 : e.ToolStrip.BackColor)) e.Graphics.FillRectangle(b, e.AffectedBounds);
  }
  protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) {
    // Only drop-downs get a border.
    if (e.ToolStrip is ToolStripDropDown) using (Pen p = new Pen(Th.Line)) e.Graphics.DrawRectangle(p, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
  }
  /// <summary>
  /// The image margin is left unpainted, so the background shows through.
  /// </summary>
  protected override void OnRenderImageMargin(ToolStripRenderEventArgs e) { }
  protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e) {
    // Mono gives sub-menus the default renderer, not their owner's, so each item hands this one on.
    var mi = e.Item as ToolStripMenuItem;
    if (mi != null && mi.HasDropDownItems && mi.DropDown.Renderer != this) mi.DropDown.Renderer = this;
    // Only items that are hovered or pressed get a highlight. A pressed top-level item uses
    // Th.Bg1, all others Th.Bg3.
    if (!e.Item.Selected && !e.Item.Pressed) return;
    using (SolidBrush b = new SolidBrush(e.Item.Pressed && !e.Item.IsOnDropDown ? Th.Bg1 : Th.Bg3)) e.Graphics.FillRectangle(b, 2, 0, e.Item.Width - 4, e.Item.Height);
  }
  /// <summary>
  /// Disabled items are drawn in the dim colour.
  /// </summary>
  protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) { e.TextColor = e.Item.Enabled ? Th.Text : Th.Dim; base.OnRenderItemText(e); }
  protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e) { e.ArrowColor = Th.Dim; base.OnRenderArrow(e); }
  protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e) {
    // A separator is one line at mid height, inset 4 px at both ends.
    int y = e.Item.Height / 2;
    using (Pen p = new Pen(Th.Line)) e.Graphics.DrawLine(p, 4, y, e.Item.Width - 4, y);
  }
}

/// <summary>Barra di avanzamento, Value da 0 a 1.</summary>
class BusyBar : Control {
  double v;
  /// <summary>
  /// Setting Value repaints at once.
  /// </summary>
  public double Value { get { return v; } set { v = value; Invalidate(); } }
  public BusyBar() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics; g.Clear(Th.Bg3);
    // The value is clamped to 0..1 only when drawing; Value keeps whatever was set.
    using (SolidBrush b = new SolidBrush(Th.Accent)) g.FillRectangle(b, 0, 0, (int)(Width * Math.Max(0, Math.Min(1, v))), Height);
  }
}

/// <summary>Finestra di benvenuto senza bordi, mostrata durante l'avvio.</summary>
class SplashForm : Form {
  public SplashForm() {
    // Borderless, centred on the screen, kept above other windows and out of the taskbar.
    FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterScreen; ShowInTaskbar = false; TopMost = true;
    ClientSize = new Size(520, 300); BackColor = Th.Bg1; DoubleBuffered = true;
  }
  protected override void OnPaint(PaintEventArgs e) {
    Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
    using (Pen p = new Pen(Th.Line)) g.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    using (SolidBrush b = new SolidBrush(Th.Accent)) g.FillRectangle(b, 40, 70, 96, 96);
    Ico.Draw("t_pen", g, new Rectangle(52, 82, 72, 72), Color.White);
    // The title uses the family of Th.F16B at 30 pt bold.
    TextRenderer.DrawText(g, "ObnoVik", new Font(Th.F16B.FontFamily, 30f, FontStyle.Bold), new Point(156, 78), Th.Text);
    TextRenderer.DrawText(g, "Impaginazione e grafica vettoriale", Th.F11, new Point(160, 132), Th.Dim);
    TextRenderer.DrawText(g, "Avvio in corso...", Th.F9, new Point(40, 250), Th.Dim);
    // A 4 px accent strip along the bottom edge.
    using (SolidBrush b = new SolidBrush(Th.Accent)) g.FillRectangle(b, 0, ClientSize.Height - 4, ClientSize.Width, 4);
  }
}

/// <summary>Fabbriche dei dialoghi scuri e dei loro campi.</summary>
static class UI {
  /// <summary>
  /// Fixed-size dialog centred on its owner, without minimise or maximise boxes, in the dark
  /// colours and Th.F9.
  /// </summary>
  public static Form Dialog(string title, int clientW, int clientH) {
    return new Form { Text = title, ClientSize = new Size(clientW, clientH), FormBorderStyle = FormBorderStyle.FixedDialog,
      MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent,
      BackColor = Th.Bg1, ForeColor = Th.Text, Font = Th.F9 };
  }
  public static Label Lbl(string text, int x, int y, int w, Color fore, Font font) {
    // AutoSize is off so the given width is kept. The height is the font's line height plus 4.
    return new Label { Text = text, Left = x, Top = y, Width = w, Height = font.Height + 4, ForeColor = fore, Font = font, AutoSize = false };
  }
  /// <summary>Campo numerico scuro; il valore iniziale e' portato dentro min..max.</summary>
  public static NumericUpDown Num(int x, int y, int w, decimal min, decimal max, decimal value, int decimals) {
    // Minimum and Maximum are set before Value in the initializer, and Value is clamped, because
    // NumericUpDown throws when Value is outside that range.
    return new NumericUpDown { Left = x, Top = y, Width = w, Minimum = min, Maximum = max, DecimalPlaces = decimals,
      Value = Math.Max(min, Math.Min(max, value)), BackColor = Th.Bg3, ForeColor = Th.Text, BorderStyle = BorderStyle.FixedSingle };
  }
  /// <summary>
  /// Builds a TxtBtn at x, y with the given colour and font.
  /// </summary>
  public static Control Btn(string text, int x, int y, int w, int h, Color back, Action onClick, object a, object b, Font font) {
    return new TxtBtn(text, onClick, w, h) { Left = x, Top = y, BackColor = back, Font = font };
  }
}

/// <summary>Impostazioni che restano tra un avvio e l'altro: righe chiave=valore in AppData/ObnoVik/settings.txt.</summary>
static class Cfg {
  /// <summary>
  /// In the user's roaming AppData folder.
  /// </summary>
  static readonly string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObnoVik", "settings.txt");
  /// <summary>
  /// Loaded on first access and then kept for the whole process.
  /// </summary>
  static Dictionary<string, string> map;
  static Dictionary<string, string> Map { get {
    if (map == null) {
      // Each line splits at its first '=', so values may contain '=' but keys may not. Lines with
      // no '=' or an empty key are skipped, and a later duplicate key wins.
      map = new Dictionary<string, string>();
      // A missing or unreadable file just means defaults.
      try { foreach (string l in File.ReadAllLines(file)) { int i = l.IndexOf('='); if (i > 0) map[l.Substring(0, i)] = l.Substring(i + 1); } } catch { }
    }
    return map;
  } }
  public static string GetStr(string key, string def) { string s; return Map.TryGetValue(key, out s) ? s : def; }
  /// <summary>
  /// Returns def when the key is missing or its text is not an integer.
  /// </summary>
  public static int GetInt(string key, int def) { string s; int v; return Map.TryGetValue(key, out s) && int.TryParse(s, out v) ? v : def; }
  public static void Set(string key, object value) {
    // Written with the invariant culture, so numbers are stored the same way on every locale.
    Map[key] = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
    // Each Set rewrites the whole file. A failure is swallowed, and the value then lives only in
    // memory for this run.
    try { Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllLines(file, Map.Select(kv => kv.Key + "=" + kv.Value)); } catch { }
  }
}

/// <summary>Icona dell'applicazione e icone degli strumenti, disegnate da IcoD.</summary>
static class Res {
  /// <summary>
  /// Built once, when Res is first used.
  /// </summary>
  public static readonly Icon AppIcon = MakeIcon();
  static Icon MakeIcon() {
    // A 32x32 accent square with the white "t_pen" icon, turned into an Icon through GetHicon.
    using (Bitmap b = new Bitmap(32, 32)) {
      using (Graphics g = Graphics.FromImage(b)) {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (SolidBrush br = new SolidBrush(Th.Accent)) g.FillRectangle(br, 0, 0, 32, 32);
        Ico.Draw("t_pen", g, new Rectangle(2, 2, 28, 28), Color.White);
      }
      return Icon.FromHandle(b.GetHicon());
    }
  }
  /// <summary>Icona di uno strumento in nero su trasparente, 24 px (TInk la colora).</summary>
  public static Image Tool(string iconName) {
    // The caller owns the returned bitmap.
    Bitmap b = new Bitmap(24, 24);
    using (Graphics g = Graphics.FromImage(b)) { g.SmoothingMode = SmoothingMode.AntiAlias; Ico.Draw(iconName, g, new Rectangle(0, 0, 24, 24), Color.Black); }
    return b;
  }
}

static class Ico {
  /// <summary>Disegna l'icona n di IcoD (disegno su 24 unita') scalata in r, nel colore c.</summary>
  public static void Draw(string n, Graphics g, Rectangle r, Color c) {
    // The Graphics state is saved and restored, so the translate and scale do not leak into the
    // caller's later drawing.
    var st = g.Save();
    // Example: a 32x32 rectangle scales the 24-unit drawing by 1.333.
    g.TranslateTransform(r.X, r.Y); g.ScaleTransform(r.Width / 24f, r.Height / 24f);
    // The pen is 1.7 units wide before scaling. fb is a translucent fill with about 35 % of c's
    // alpha: an opaque c gives alpha 90.
    using (Pen p = new Pen(c, 1.7f)) using (SolidBrush b = new SolidBrush(c)) using (SolidBrush fb = new SolidBrush(Color.FromArgb(c.A * 90 / 255, c)))
      IcoD.Draw(n, g, p, b, fb);
    g.Restore(st);
  }
}
