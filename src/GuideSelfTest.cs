/*
 * Checks guide dragging, guide locking, deleting a guide by dragging it off the page, and the hand
 * cursor, by calling the canvas's private mouse, key and cursor handlers through reflection. Each
 * step builds on the guide's state from the step before, so the order of checks matters. The lock
 * preference in Cfg is put back in a finally block.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
static class GuideSelfTest{
static object Call(object target,string name,params object[] args){return target.GetType().GetMethod(name,BindingFlags.Instance|BindingFlags.NonPublic).Invoke(target,args);}
public static void Run(string path){
 using(DesignForm f=new DesignForm(new string[0])){
 var cv=(DesignCanvas)typeof(DesignForm).InvokeMember("cv",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.GetField,null,f,null);
 // Fixing zoom at 1 and pan at zero keeps the page-to-screen mapping predictable for the points
 // below.
 cv.Size=new Size(800,700); cv.Zoom=1; cv.Pan=PointF.Empty;
 var guide=new Guide{Vertical=true,Pos=100}; f.CurPage.Guides.Add(guide);
 // The drag starts on the vertical guide at page X 100 and should end at page X 145.
 var start=cv.ToScreen(new PointF(100,100));
 var target=cv.ToScreen(new PointF(145,100));
 var down=new MouseEventArgs(MouseButtons.Left,1,(int)start.X,(int)start.Y,0);
 var up=new MouseEventArgs(MouseButtons.Left,1,(int)target.X,(int)target.Y,0);
 if((Cursor)Call(cv,"CursorFor",new Point((int)start.X,(int)start.Y))!=Cursors.SizeWE)
  throw new Exception("Cursore guida verticale mancante.");
 Call(cv,"OnMouseDown",down);
 // The move event carries the release position, but the guide must stay at 100 until the mouse is
 // released.
 Call(cv,"OnMouseMove",up);
 if(guide.Pos!=100)throw new Exception("La guida e' stata cambiata prima del rilascio.");
 Call(cv,"OnMouseUp",up);
 if(Math.Abs(guide.Pos-145)>.1)throw new Exception("Spostamento guida fallito.");
 // With guides locked, hovering must not show the resize cursor and a drag from 145 back to 100
 // must have no effect.
 cv.GuidesLocked=true;
 if((Cursor)Call(cv,"CursorFor",new Point((int)target.X,(int)target.Y))==Cursors.SizeWE)
  throw new Exception("La guida bloccata risulta spostabile.");
 Call(cv,"OnMouseDown",up); Call(cv,"OnMouseMove",down); Call(cv,"OnMouseUp",down);
 if(Math.Abs(guide.Pos-145)>.1)throw new Exception("La guida bloccata si e' spostata.");
 cv.GuidesLocked=false;
 // Page Y -10 lies above the page, so releasing the drag there must remove the guide; Undo must
 // then restore it at 145.
 var outside=cv.ToScreen(new PointF(145,-10));
 var deleteEvent=new MouseEventArgs(MouseButtons.Left,1,(int)outside.X,(int)outside.Y,0);
 Call(cv,"OnMouseDown",up); Call(cv,"OnMouseMove",deleteEvent); Call(cv,"OnMouseUp",deleteEvent);
 if(f.CurPage.Guides.Count!=0)throw new Exception("La guida trascinata fuori pagina non e' stata eliminata.");
 Call(f,"Undo");
 if(f.CurPage.Guides.Count!=1||Math.Abs(f.CurPage.Guides[0].Pos-145)>.1)
  throw new Exception("Annulla eliminazione guida fallito.");
 // The current lock preference is saved first, because SetGuidesLocked also changes the toolbar
 // and menu states that are checked below.
 int originalLock=Cfg.GetInt("guidesLocked",0);
 try{
  Call(f,"SetGuidesLocked",true);
  var toolbarButton=(IconBtn)typeof(DesignForm).InvokeMember("lockGuidesBtn",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.GetField,null,f,null);
  var menuButton=(ToolStripMenuItem)typeof(DesignForm).InvokeMember("lockGuidesMenu",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.GetField,null,f,null);
  if(!cv.GuidesLocked||!toolbarButton.Checked||!menuButton.Checked)
   throw new Exception("Blocco guide non sincronizzato tra barra e menu.");
  Call(f,"SetGuidesLocked",false);
  if(cv.GuidesLocked||toolbarButton.Checked||menuButton.Checked)
   throw new Exception("Sblocco guide non sincronizzato tra barra e menu.");
 } finally{Call(f,"SetGuidesLocked",originalLock==1);}
 // The hand cursor must persist while the mouse is held down and after Space is pressed and
 // released.
 cv.Tool=Tool.Hand;
 if((Cursor)Call(cv,"CursorFor",new Point(200,200))!=Cursors.Hand)
  throw new Exception("Cursore mano di sistema assente in modalita' spostamento.");
 Call(cv,"OnMouseDown",down);
 if(cv.Cursor!=Cursors.Hand)throw new Exception("Cursore mano perso durante lo spostamento.");
 Call(cv,"OnMouseUp",down);
 Call(cv,"OnKeyDown",new KeyEventArgs(Keys.Space));
 Call(cv,"OnKeyUp",new KeyEventArgs(Keys.Space));
 if(cv.Cursor!=Cursors.Hand)throw new Exception("Rilasciare Spazio ha tolto la mano dallo strumento Mano.");
 cv.Tool=Tool.Select;
 // Space sent through the form handlers must turn on the hand only while it is held, even when the
 // canvas has no focus.
 Call(f,"OnFormKeyDown",f,new KeyEventArgs(Keys.Space));
 if((Cursor)Call(cv,"CursorFor",new Point(200,200))!=Cursors.Hand)
  throw new Exception("Spazio non attiva la mano quando il canvas non ha il focus.");
 Call(f,"OnFormKeyUp",f,new KeyEventArgs(Keys.Space));
 if((Cursor)Call(cv,"CursorFor",new Point(200,200))==Cursors.Hand)
  throw new Exception("La mano resta attiva dopo aver rilasciato Spazio.");
 // Drawing both icons only needs to complete without throwing; the bitmap is not inspected.
 using(var probe=new Bitmap(40,40))using(Graphics g=Graphics.FromImage(probe)){
  Ico.Draw("t_hand",g,new Rectangle(0,0,40,40),Color.White);
  Ico.Draw("t_text",g,new Rectangle(0,0,40,40),Color.White);
 }
 File.WriteAllText(path,"Spostamento, blocco, eliminazione fuori pagina e Annulla guida; cursore mano e icone OK");
}}}
