/*
 * Draws small toolbar glyphs chosen by a string key and declares plain containers of polygon rings
 * for path operations. IcoD.Draw uses fixed coordinates that lie between 1 and 22, so any scaling
 * or offset must already be set on the Graphics before the call. The caller supplies a pen for
 * outlines, a brush for solid marks and a second brush for fills behind outlines. PolyShape and
 * PolyRegion only hold lists of point arrays and carry no behaviour.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.IO;
using System.Collections.Generic;
using System.Web.Script.Serialization;

// ---------- Icons (vector glyphs) ----------
static class IcoD{
 /// <summary>
 /// Selects the drawing by exact key match; an unknown or null key matches no case and draws
 /// nothing. Only the dashed pens built for "ungroup" and "pb_minus" are created here, copying
 /// p.Color with their own width, and they are disposed at the end of their case.
 /// </summary>
 public static void Draw(string n,Graphics g,Pen p,Brush b,Brush fb){
  switch(n){
   // "t_select" and "t_node" use the same seven-point arrow; the select glyph fills it and the
   // node glyph only outlines it.
   case "t_select":g.FillPolygon(b,new PointF[]{new PointF(6,3),new PointF(6,19),new PointF(10.5f,15),new PointF(13.5f,21),new PointF(16,20),new PointF(13,14),new PointF(19,14)});break;
   case "t_node":g.DrawPolygon(p,new PointF[]{new PointF(6,3),new PointF(6,19),new PointF(10.5f,15),new PointF(13.5f,21),new PointF(16,20),new PointF(13,14),new PointF(19,14)});break;
   case "t_rect":g.DrawRectangle(p,4,6,16,12);break;
   case "t_ellipse":g.DrawEllipse(p,4,5,16,14);break;
   case "t_polygon":g.DrawPolygon(p,new PointF[]{new PointF(12,3),new PointF(14.6f,9),new PointF(21,9.6f),new PointF(16,14),new PointF(17.7f,20.5f),new PointF(12,17),new PointF(6.3f,20.5f),new PointF(8,14),new PointF(3,9.6f),new PointF(9.4f,9)});break;
   case "t_line":g.DrawLine(p,5,19,19,5);g.FillRectangle(b,3,17,4,4);g.FillRectangle(b,17,3,4,4);break;
   case "t_pen":g.DrawPolygon(p,new PointF[]{new PointF(12,3),new PointF(18,11),new PointF(15,17),new PointF(9,17),new PointF(6,11)});g.DrawLine(p,12,17,12,21);g.FillEllipse(b,10.5f,8,3,3);break;
   case "t_text":g.FillPolygon(b,new PointF[]{new PointF(4,5),new PointF(20,5),new PointF(20,8),new PointF(14,8),new PointF(14,20),new PointF(10,20),new PointF(10,8),new PointF(4,8)});break;
   case "t_image":g.DrawRectangle(p,3,5,18,14);g.FillEllipse(b,6.5f,8,3.5f,3.5f);g.DrawLine(p,4,18,10,12);g.DrawLine(p,10,12,14,16);g.DrawLine(p,14,16,17,13);g.DrawLine(p,17,13,20,16);break;
   // Each line or Bezier segment starts where the previous one ended, so the path forms one
   // continuous outline that CloseFigure joins back to (5,13). The shape is filled with fb before
   // it is stroked so the outline stays visible on top.
   case "t_hand":{using(GraphicsPath hp=new GraphicsPath()){hp.AddLine(5,13,5,10);hp.AddBezier(5,10,5,8,8,8,8,10);hp.AddLine(8,10,8,5);hp.AddBezier(8,5,8,3,11,3,11,5);hp.AddLine(11,5,11,4);hp.AddBezier(11,4,11,2,14,2,14,4);hp.AddLine(14,4,14,5);hp.AddBezier(14,5,14,3,17,3,17,5);hp.AddLine(17,5,17,8);hp.AddBezier(17,8,17,6,20,6,20,9);hp.AddLine(20,9,20,14);hp.AddBezier(20,14,20,18,17,21,14,21);hp.AddLine(14,21,11,21);hp.AddBezier(11,21,9,21,8,19,7,17);hp.AddLine(7,17,4,14);hp.AddBezier(4,14,3,12,4,11,5,13);hp.CloseFigure();g.FillPath(fb,hp);g.DrawPath(p,hp);g.DrawLine(p,8,10,8,13);}}break;
   case "t_zoom":g.DrawEllipse(p,4,4,12,12);g.DrawLine(p,14,14,20,20);g.DrawLine(p,7,10,13,10);g.DrawLine(p,10,7,10,13);break;
   case "group":g.DrawRectangle(p,3,4,10,9);g.DrawRectangle(p,11,11,10,9);break;
   case "ungroup":using(Pen dp=new Pen(p.Color,1.9f){DashStyle=DashStyle.Dash}){g.DrawRectangle(dp,3,4,10,9);g.DrawRectangle(dp,11,11,10,9);}break;
   // Draw order sets the stacking: here the outlined square at (3,3) is drawn first and the solid
   // square at (9,9) covers their 6x6 overlap. "back" reverses this so the outlined square ends up
   // on top.
   case "front":g.FillRectangle(fb,3,3,12,12);g.DrawRectangle(p,3,3,12,12);g.FillRectangle(b,9,9,12,12);break;
   case "back":g.FillRectangle(b,3,3,12,12);g.FillRectangle(fb,9,9,12,12);g.DrawRectangle(p,9,9,12,12);break;
   case "al_left":g.DrawLine(p,4,3,4,21);g.FillRectangle(b,6,6,12,4);g.FillRectangle(b,6,14,8,4);break;
   case "al_center":g.DrawLine(p,12,3,12,21);g.FillRectangle(b,5,6,14,4);g.FillRectangle(b,8,14,8,4);break;
   case "al_right":g.DrawLine(p,20,3,20,21);g.FillRectangle(b,6,6,12,4);g.FillRectangle(b,10,14,8,4);break;
   case "al_top":g.DrawLine(p,3,4,21,4);g.FillRectangle(b,6,6,4,12);g.FillRectangle(b,14,6,4,8);break;
   case "al_middle":g.DrawLine(p,3,12,21,12);g.FillRectangle(b,6,5,4,14);g.FillRectangle(b,14,8,4,8);break;
   case "al_bottom":g.DrawLine(p,3,20,21,20);g.FillRectangle(b,6,6,4,12);g.FillRectangle(b,14,10,4,8);break;
   case "dist_h":g.DrawLine(p,4,3,4,21);g.DrawLine(p,20,3,20,21);g.FillRectangle(b,9.5f,7,5,10);break;
   case "dist_v":g.DrawLine(p,3,4,21,4);g.DrawLine(p,3,20,21,20);g.FillRectangle(b,7,9.5f,10,5);break;
   case "flip_h":g.DrawLine(p,12,3,12,21);g.DrawPolygon(p,new PointF[]{new PointF(10,7),new PointF(10,17),new PointF(3,17)});g.FillPolygon(fb,new PointF[]{new PointF(14,7),new PointF(14,17),new PointF(21,17)});g.DrawPolygon(p,new PointF[]{new PointF(14,7),new PointF(14,17),new PointF(21,17)});break;
   case "flip_v":g.DrawLine(p,3,12,21,12);g.DrawPolygon(p,new PointF[]{new PointF(7,10),new PointF(17,10),new PointF(17,3)});g.FillPolygon(fb,new PointF[]{new PointF(7,14),new PointF(17,14),new PointF(17,21)});g.DrawPolygon(p,new PointF[]{new PointF(7,14),new PointF(17,14),new PointF(17,21)});break;
   // The negative sweep draws the arc counterclockwise from -110 degrees, and the two short lines
   // form an arrowhead meeting at (19,6).
   case "redo":g.DrawArc(p,5,6,14,12,-110,-200);g.DrawLine(p,19,6,15,3);g.DrawLine(p,19,6,15,9);break;
   case "guides":g.DrawLine(p,8,2,8,22);g.DrawLine(p,2,8,22,8);g.DrawLine(p,16,2,16,22);g.DrawLine(p,2,16,22,16);break;
   case "guides_lock":g.DrawLine(p,6,3,6,21);g.DrawLine(p,3,7,20,7);g.FillRectangle(fb,11,13,10,8);g.DrawRectangle(p,11,13,10,8);g.DrawArc(p,13,9,6,8,180,180);break;
   case "snap":g.DrawLine(p,4,20,20,4);g.FillEllipse(b,3,16,5,5);g.FillEllipse(b,16,3,5,5);g.DrawLine(p,12,12,12,21);break;
   case "page_add":g.DrawRectangle(p,5,3,12,17);g.DrawLine(p,18,15,18,21);g.DrawLine(p,15,18,21,18);break;
   case "page_dup":g.DrawRectangle(p,3,5,10,14);g.FillRectangle(fb,9,3,10,14);g.DrawRectangle(p,9,3,10,14);break;
   case "topath":g.DrawArc(p,3,5,18,14,200,160);g.FillRectangle(b,2,12,4,4);g.FillRectangle(b,18,12,4,4);g.FillRectangle(b,10,5,4,4);break;
   // The eight points trace the union of two 12x12 squares at (3,3) and (9,9), for example the
   // corner (15,9) where the first square's right edge meets the second square's top edge.
   case "pb_union":{PointF[] u=new PointF[]{new PointF(3,3),new PointF(15,3),new PointF(15,9),new PointF(21,9),new PointF(21,21),new PointF(9,21),new PointF(9,15),new PointF(3,15)};g.FillPolygon(fb,u);g.DrawPolygon(p,u);}break;
   // The six points trace the first square with the overlap from 9 to 15 removed, and the dashed
   // square shows the part that is subtracted.
   case "pb_minus":{PointF[] m=new PointF[]{new PointF(3,3),new PointF(15,3),new PointF(15,9),new PointF(9,9),new PointF(9,15),new PointF(3,15)};g.FillPolygon(fb,m);g.DrawPolygon(p,m);using(Pen dp=new Pen(p.Color,1.2f){DashStyle=DashStyle.Dash}){g.DrawRectangle(dp,9,9,12,12);}}break;
   // The filled 6x6 block is the overlap of the squares spanning 3 to 15 and 9 to 21.
   case "pb_intersect":g.DrawRectangle(p,3,3,12,12);g.DrawRectangle(p,9,9,12,12);g.FillRectangle(b,9,9,6,6);break;
   case "pb_divide":g.DrawRectangle(p,3,3,12,12);g.DrawRectangle(p,9,9,12,12);g.FillRectangle(fb,3,3,6,12);g.FillRectangle(fb,9,9,6,6);g.FillRectangle(b,15,15,6,6);break;
   case "pb_break":g.DrawRectangle(p,3,3,8,8);g.DrawRectangle(p,13,13,8,8);g.DrawLine(p,12,4,20,4);g.DrawLine(p,17,1,20,4);g.DrawLine(p,17,7,20,4);break;
   case "lock":g.DrawRectangle(p,6,11,12,9);g.DrawArc(p,8,4,8,12,180,180);break;
  }
 }
}

// ---------- Path Operations ----------
class PolyShape{public List<PointF[]> Rings=new List<PointF[]>();public bool EvenOdd;public Obj Src;}
/// <summary>
/// Keeps outer rings and hole rings in separate lists, along with an integer Mask that no shown
/// code reads or sets.
/// </summary>
class PolyRegion{public List<PointF[]> Outer=new List<PointF[]>();public List<PointF[]> Holes=new List<PointF[]>();public int Mask;}
