/*
 * Runs a modal colour picker and a colour button that opens it. ColorDlg.Pick builds a dialog in
 * which the HSV picker, hex box, opacity slider and swatch panels all write one shared current
 * colour, and sync pushes that colour back to the preview, the hex text and the live callback. The
 * live callback lets the caller follow every change while the dialog is open, and on cancel it
 * receives the start colour once more. ColorBtn opens Pick on a left mouse release, turns live
 * colours into ColorChanged events, and keeps its previous colour when Pick returns null.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Windows.Forms;

// Selettore colore scuro: ruota + quadrato, esadecimale, trasparenza e campioni.
internal static class ColorDlg
{
    /// <summary>Set while the dialog is up, so the canvas keeps its text edit open.</summary>
    public static bool IsOpen;
    /// <summary>Restituisce il colore scelto oppure null se annullato.</summary>
    public static Color? Pick(IWin32Window owner, Color start, List<Color> swatches, Action<Color> live)
    {
        using var f = UI.Dialog("Colore", 360, 470);
        Color cur = start;
        // Set around programmatic writes so that the hex TextChanged handler returns early instead
        // of parsing text the code wrote itself.
        bool upd = false;
        Color? result = null;
        var hsv = new HsvPicker { Left = 14, Top = 14, Width = 330, Height = 200, BackColor = Th.Bg1 };
        // The picker gets an opaque copy of the start colour. Alpha lives only in the slider, and
        // every handler recombines al.Value with the picked RGB.
        hsv.SetColor(Color.FromArgb(255, start));
        f.Controls.Add(hsv);
        var prev = new Panel { Left = 14, Top = 226, Width = 60, Height = 28 };
        f.Controls.Add(prev);
        var hex = new TextBox { Left = 86, Top = 228, Width = 90, BackColor = Th.Bg3, ForeColor = Th.Text, BorderStyle = BorderStyle.FixedSingle,
            Text = "#" + start.R.ToString("X2") + start.G.ToString("X2") + start.B.ToString("X2") };
        f.Controls.Add(hex);
        f.Controls.Add(UI.Lbl("Opacita'", 190, 231, 60, Th.Dim, Th.F8));
        var al = new Slim { Left = 244, Top = 228, Width = 100, Min = 0, Max = 255, Default = 255, BackColor = Th.Bg1 };
        al.SetSilently(start.A);
        f.Controls.Add(al);
        Action sync = () =>
        {
            upd = true;
            // The preview always shows full opacity, so it displays the RGB part only.
            prev.BackColor = Color.FromArgb(255, cur.R, cur.G, cur.B);
            hex.Text = "#" + cur.R.ToString("X2") + cur.G.ToString("X2") + cur.B.ToString("X2");
            upd = false;
            prev.Invalidate();
            if (live != null) live(cur);
        };
        hsv.ColorChanged += delegate
        {
            var c = hsv.Color;
            // Example: slider at 128 with pure red picked gives cur = ARGB(128, 255, 0, 0).
            cur = Color.FromArgb(al.Value, c.R, c.G, c.B);
            sync();
        };
        al.ValueChanged += delegate { cur = Color.FromArgb(al.Value, cur.R, cur.G, cur.B); sync(); };
        hex.TextChanged += delegate
        {
            if (upd) return;
            // Example: " #FF8000 " becomes "FF8000", v = 0xFF8000, so R=255, G=128, B=0. Only
            // exactly six digits are parsed, and text that is not hex is swallowed by the empty
            // catch, so partial typing leaves cur unchanged.
            string h = hex.Text.Trim().TrimStart('#');
            if (h.Length == 6)
                try
                {
                    int v = int.Parse(h, System.Globalization.NumberStyles.HexNumber);
                    cur = Color.FromArgb(al.Value, (v >> 16) & 255, (v >> 8) & 255, v & 255);
                    hsv.SetColor(cur);
                    upd = true; prev.BackColor = Color.FromArgb(255, cur); upd = false;
                    if (live != null) live(cur);
                }
                catch { }
        };
        f.Controls.Add(UI.Lbl("CAMPIONI", 14, 268, 200, Th.Dim, Th.F8B));
        int x = 14, y = 290;
        var sw = swatches ?? new List<Color>();
        // The panels are built once from a snapshot, so swatches added with the add button only
        // appear the next time the dialog opens.
        foreach (var c in sw.ToList())
        {
            var p = new Panel { Left = x, Top = y, Width = 24, Height = 24, BackColor = Color.FromArgb(255, c.R, c.G, c.B), Cursor = Cursors.Hand };
            p.Click += delegate
            {
                cur = Color.FromArgb(al.Value, c.R, c.G, c.B);
                hsv.SetColor(cur); sync();
            };
            p.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen pn = new Pen(Th.Line)) e.Graphics.DrawRectangle(pn, 0, 0, 23, 23);
            };
            f.Controls.Add(p);
            x += 28;
            // With a 28 px step from x=14, positions 14 through 294 fit, and 322 wraps, so each
            // row holds 11 swatches.
            if (x > 320) { x = 14; y += 28; }
        }
        f.Controls.Add(new TxtBtn("+ Aggiungi ai campioni", delegate
        {
            // Adds the colour at full opacity to the caller's list, and does nothing when the
            // caller passed null.
            if (swatches != null) swatches.Add(Color.FromArgb(255, cur));
        }, 170, 28) { Left = 14, Top = 400 });
        // Only OK sets result. Any other way of closing leaves it null, which counts as cancel.
        f.Controls.Add(new TxtBtn("OK", delegate { result = cur; f.Close(); }, 80, 28) { Left = 180, Top = 400, Primary = true });
        f.Controls.Add(new TxtBtn("Annulla", delegate { f.Close(); }, 80, 28) { Left = 266, Top = 400 });
        // This initial call fills the preview and hex box and already reports the start colour
        // through live.
        sync();
        IsOpen = true;
        f.ShowDialog(owner);
        IsOpen = false;
        // A cancelled dialog reverts a live preview by sending the start colour once more.
        if (!result.HasValue && live != null) live(start); // annullato: ripristina
        return result;
    }
}

/// <summary>Bottone colore: il clic sinistro apre il selettore.</summary>
internal class ColorBtn : Control
{
    public event EventHandler ColorChanged;
    private Color col = Color.Black;
    public Color Color { get { return col; } set { col = value; Invalidate(); } }
    public bool Alpha = true;
    public Func<IWin32Window> Owner;
    public List<Color> Swatches;
    private bool hover;
    public ColorBtn()
    {
        Width = 44; Height = 24; Cursor = Cursors.Hand; TabStop = false;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        Color before = col;
        // Each live change updates col and raises ColorChanged, so listeners preview colours while
        // the dialog is open.
        var r = ColorDlg.Pick(this.FindForm(), col, Swatches, c => { col = c; Invalidate(); if (ColorChanged != null) ColorChanged(this, EventArgs.Empty); });
        if (r.HasValue)
        {
            col = r.Value; Invalidate();
            if (ColorChanged != null) ColorChanged(this, EventArgs.Empty);
        }
        else
        {
            // The cancel path in Pick has already raised ColorChanged with the start colour
            // through live. This line only resets the field.
            col = before; Invalidate();
        }
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent != null ? Parent.BackColor : Th.Bg1);
        // The rectangle is inset so that DrawRectangle, which covers Width+1 by Height+1 pixels,
        // stays inside the control. The checkerboard under the fill shows through translucent
        // colours.
        var r = new Rectangle(1, 1, Width - 3, Height - 3);
        using (var b = new HatchBrush(HatchStyle.LargeCheckerBoard, Color.FromArgb(120, 120, 120), Color.FromArgb(190, 190, 190)))
            g.FillRectangle(b, r);
        using (var b = new SolidBrush(col)) g.FillRectangle(b, r);
        using (var p = new Pen(hover ? Th.Text : Th.Line)) g.DrawRectangle(p, r);
    }
}
