/*
 * Shows a scrollable grid of fixed-size cells, one per glyph index in Items, each with the glyph
 * outline scaled to fit and a small label. The pixel offset top is shared by the scrollbar, the
 * mouse wheel, EnsureVisible and painting, and painting draws only the rows that touch the visible
 * band. A click is mapped to a cell, which sets Selected and raises Picked with the glyph index.
 * After Items changes, Reload must be called so the scroll range is recomputed and the offset
 * reset.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

// Grid of glyph cells with outlines. Scrolling uses a child VScrollBar.
internal class GlyphGrid : Control
{
    public FontFile Font;
    public List<int> Items = new List<int>();   // glyph indices to show
    public int Selected = -1;
    public event Action<int> Picked;

    private const int CW = 68, CH = 84;
    private VScrollBar vs = new VScrollBar { Dock = DockStyle.Right };
    private int top;

    public GlyphGrid()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Th.Bg1;
        Controls.Add(vs);
        vs.Scroll += (s, e) => { top = vs.Value; Invalidate(); };
    }

    /// <summary>
    /// At least one column even when narrower than a cell; e.g. width 300 minus a 17 px scrollbar
    /// gives 283 / 68 = 4 columns.
    /// </summary>
    private int Cols { get { return Math.Max(1, (Width - vs.Width) / CW); } }

    public void Reload()
    {
        LayoutScroll();
        top = 0;
        vs.Value = 0;
        Invalidate();
    }

    private void LayoutScroll()
    {
        // Ceiling division, so 9 items in 4 columns give 3 rows, 252 px in all.
        int rows = (Items.Count + Cols - 1) / Cols;
        int total = rows * CH;
        vs.Minimum = 0;
        vs.Maximum = Math.Max(0, total);
        vs.LargeChange = Math.Max(1, Height);
        vs.SmallChange = CH;
        vs.Enabled = total > Height;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        LayoutScroll();
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // A positive Delta moves up one row; the upper bound is the largest value the thumb can
        // reach.
        int t = Math.Max(0, Math.Min(Math.Max(0, vs.Maximum - vs.LargeChange + 1), top - Math.Sign(e.Delta) * CH));
        top = t;
        vs.Value = t;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        int c = e.X / CW, r = (e.Y + top) / CH;
        // Clicks in the leftover strip right of the last column are ignored.
        if (c >= Cols) return;
        int idx = r * Cols + c;
        // Rejects clicks past the last item in a partial final row.
        if (idx >= 0 && idx < Items.Count)
        {
            Selected = Items[idx];
            Invalidate();
            if (Picked != null) Picked(Selected);
        }
    }

    public void EnsureVisible(int gid)
    {
        int idx = Items.IndexOf(gid);
        if (idx < 0) return;
        int row = idx / Cols;
        // Scrolls only when the row is partly hidden, then puts it at the top, clamped to the
        // range.
        if (row * CH < top || (row + 1) * CH > top + Height)
        {
            top = Math.Max(0, Math.Min(row * CH, Math.Max(0, vs.Maximum - vs.LargeChange + 1)));
            vs.Value = top;
        }
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Th.Bg1);
        if (Font == null) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int cols = Cols;
        int firstRow = Math.Max(0, top / CH);
        int first = firstRow * cols;
        // One extra row covers a partly visible bottom row; top 100 and height 200 paint rows 1 to
        // 3.
        int last = Math.Min(Items.Count, ((top + Height) / CH + 1) * cols);
        double ppem = Font.Ascent - Font.Descent;
        if (ppem <= 0) ppem = Font.UnitsPerEm;
        // Scales the glyph extent plus 10% to 44 px; an extent of 1000 units gives 0.04.
        double sc = 44.0 / (ppem * 1.1);
        using (SolidBrush dim = new SolidBrush(Th.Dim), txt = new SolidBrush(Th.Text))
        {
            for (int i = first; i < last; i++)
            {
                int gid = Items[i];
                Glyph gl = Font.Glyphs[gid];
                int x = (i % cols) * CW;
                int y = (i / cols) * CH - top;
                Rectangle cell = new Rectangle(x + 2, y + 2, CW - 4, CH - 4);
                using (SolidBrush bg = new SolidBrush(gid == Selected ? Th.AccentDark : Th.Bg2))
                    g.FillRectangle(bg, cell);
                // Centres the advance width in the cell and places the baseline the scaled ascent
                // below the cell top.
                double px = x + (CW - gl.Adv * sc) / 2, baseY = y + 6 + Font.Ascent * sc * 1.05;
                using (GraphicsPath p = FontDraw.Path(gl, sc, px, baseY))
                    g.FillPath(txt, p);
                string label = gl.Unicodes.Count > 0 ? "U+" + gl.Unicodes[0].ToString("X4") : "#" + gid;
                if (gl.Edited) label += " *";
                g.DrawString(label, Th.F8, dim, x + 5, y + CH - 20);
            }
        }
    }
}
