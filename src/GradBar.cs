/*
 * A gradient editor control draws a PaintDef's stops as a colour bar with triangle markers beneath
 * it, and lets the user add, move, recolour and remove stops with the mouse. Mouse down picks or
 * creates a stop and sets sel and drag, mouse move shifts or removes the selected stop, and mouse
 * up ends the drag and re-sorts Stops. Edits invalidate the control and raise Changed. DragStart
 * is raised before a stop is added or dragged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
class GradBar : Control {
  public PaintDef P;
  public event EventHandler Changed, DragStart;
  public List<Color> Swatches;
  int sel = -1;
  bool drag;
  public GradBar(){Height=40;Cursor=Cursors.Hand;TabStop=false;
    SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);}
  /// <summary>
  /// The strip is inset 8 px on each side and is 18 px tall, and stop positions 0..1 map across its
  /// width. The markers hang below its bottom edge.
  /// </summary>
  Rectangle Bar=>new Rectangle(8,4,Width-16,18);
  int HitStop(Point p){
    if(P==null)return -1;
    Rectangle b=Bar;
    for(int i=0;i<P.Stops.Count;i++){
      int cx=b.X+(int)(P.Stops[i].Pos*b.Width);
      // A stop is hit within 6 px horizontally and from 2 px above the bar's bottom downward,
      // which is the marker area. For example, with Width 216 the bar spans x 8..208, a stop at
      // 0.5 sits at x 108, and a click at (112, 25) hits it.
      if(Math.Abs(p.X-cx)<=6 && p.Y>=b.Bottom-2)return i;
    }
    return -1;
  }
  protected override void OnMouseDown(MouseEventArgs e){
    if(P==null)return;
    int i=HitStop(e.Location);
    Rectangle b=Bar;
    // A double-click on empty bar adds a stop with the colour already shown there, so the gradient
    // looks unchanged until it is edited.
    if(e.Clicks==2 && i<0 && b.Contains(e.Location)){
      if(DragStart!=null)DragStart(this,EventArgs.Empty);
      double pos=(double)(e.X-b.X)/b.Width;
      Color c=ColorAt(pos);
      P.Stops.Add(new GradStop(Math.Max(0,Math.Min(1,pos)),c));
      P.Stops.Sort((a,d)=>a.Pos.CompareTo(d.Pos));
      sel=P.Stops.FindIndex(s=>Math.Abs(s.Pos-pos)<1e-9);
      Invalidate();if(Changed!=null)Changed(this,EventArgs.Empty);return;
    }
    if(i<0)return;
    sel=i;drag=true;Capture=true;Invalidate();
    // A double-click or right-click on a marker opens the colour editor instead of starting a
    // drag.
    if(e.Clicks==2 || e.Button==MouseButtons.Right){
      drag=false;Capture=false;EditColor(i);
    } else { if(DragStart!=null)DragStart(this,EventArgs.Empty); }
  }
  Color ColorAt(double pos){
    List<GradStop> s=P.Stops.OrderBy(x=>x.Pos).ToList();
    if(pos<=s[0].Pos)return s[0].C;
    for(int i=1;i<s.Count;i++) if(pos<=s[i].Pos){
      // u is the fraction between the neighbouring stops, and Math.Max avoids dividing by zero
      // when two stops coincide. For example, red at 0.2 and blue at 0.6 with pos 0.4 gives u 0.5,
      // a half-way mix.
      double u=(pos-s[i-1].Pos)/Math.Max(1e-6,(s[i].Pos-s[i-1].Pos));
      Color a=s[i-1].C,c=s[i].C;
      return Color.FromArgb((int)(a.A+(c.A-a.A)*u),(int)(a.R+(c.R-a.R)*u),(int)(a.G+(c.G-a.G)*u),(int)(a.B+(c.B-a.B)*u));
    }
    return s[s.Count-1].C;
  }
  void EditColor(int i){
    Color before=P.Stops[i].C;
    // The callback applies each colour as a live preview. A null result puts back the colour that
    // was there before.
    Color? c=ColorDlg.Pick(FindForm(),before,Swatches,cc=>{P.Stops[i].C=cc;Invalidate();if(Changed!=null)Changed(this,EventArgs.Empty);});
    if(c!=null)P.Stops[i].C=c.Value;else P.Stops[i].C=before;
    Invalidate();if(Changed!=null)Changed(this,EventArgs.Empty);
  }
  protected override void OnMouseMove(MouseEventArgs e){
    if(!drag || sel<0 || P==null)return;
    Rectangle b=Bar;
    // Dragging more than 10 px above or below the control deletes the stop, but only while more
    // than two remain. Otherwise the move is ignored.
    if(e.Y>Height+10 || e.Y<-10){
      if(P.Stops.Count>2){P.Stops.RemoveAt(sel);sel=-1;drag=false;Capture=false;Invalidate();if(Changed!=null)Changed(this,EventArgs.Empty);}
      return;
    }
    P.Stops[sel].Pos=Math.Max(0,Math.Min(1,(double)(e.X-b.X)/b.Width));
    Invalidate();if(Changed!=null)Changed(this,EventArgs.Empty);
  }
  protected override void OnMouseUp(MouseEventArgs e){drag=false;Capture=false;
    // Sorting waits until release because sel is an index into Stops; re-sorting during a drag
    // would make sel point at a different stop. After the sort sel follows the dragged stop.
    if(P!=null){GradStop st=P.Stops.ElementAtOrDefault(sel);P.Stops.Sort((a,c)=>a.Pos.CompareTo(c.Pos));sel=P.Stops.IndexOf(st);}}
  protected override void OnPaint(PaintEventArgs e){
    Graphics g=e.Graphics;g.Clear(Parent!=null?Parent.BackColor:Th.Bg1);
    if(P==null || P.Stops.Count<2)return;
    Rectangle b=Bar;
    // checker behind for alpha
    using(HatchBrush hb=new HatchBrush(HatchStyle.LargeCheckerBoard, Color.FromArgb(120,120,120), Color.FromArgb(190,190,190)))
      g.FillRectangle(hb,b);
    List<GradStop> s=P.Stops.OrderBy(x=>x.Pos).ToList();
    List<float> pos=new List<float>();List<Color> cols=new List<Color>();
    // ColorBlend needs positions that start at 0, end at 1 and rise strictly, so the ends are
    // padded with the edge colours.
    if(s[0].Pos>0){pos.Add(0);cols.Add(s[0].C);}
    foreach(GradStop q in s){pos.Add((float)q.Pos);cols.Add(q.C);}
    if(pos[pos.Count-1]<1){pos.Add(1);cols.Add(cols[cols.Count-1]);}
    // Equal positions are nudged apart, so 0, 0.5, 0.5 becomes 0, 0.5, 0.50001.
    for(int i=1;i<pos.Count;i++)if(pos[i]<=pos[i-1])pos[i]=Math.Min(1,pos[i-1]+0.00001f);
    pos[pos.Count-1]=1;pos[0]=0;
    using(LinearGradientBrush br=new LinearGradientBrush(new Rectangle(b.X,b.Y,b.Width,b.Height),cols[0],cols[cols.Count-1],0f)){
      br.InterpolationColors=new ColorBlend(pos.Count){Positions=pos.ToArray(),Colors=cols.ToArray()};
      g.FillRectangle(br,b);
    }
    using(Pen p=new Pen(Th.Line))g.DrawRectangle(p,b);
    g.SmoothingMode=SmoothingMode.AntiAlias;
    // Markers walk the unsorted Stops so that index i matches sel. Each marker is filled opaque so
    // that transparent stops stay visible.
    for(int i=0;i<P.Stops.Count;i++){
      int px=b.X+(int)(P.Stops[i].Pos*b.Width);
      PointF[] tri=new PointF[]{new PointF(px,b.Bottom+1),new PointF(px-6,b.Bottom+11),new PointF(px+6,b.Bottom+11)};
      using(SolidBrush sb=new SolidBrush(Color.FromArgb(255,P.Stops[i].C)))g.FillPolygon(sb,tri);
      using(Pen pen=new Pen(i==sel?Th.Sel:Color.White,i==sel?2f:1f))g.DrawPolygon(pen,tri);
    }
  }
}
