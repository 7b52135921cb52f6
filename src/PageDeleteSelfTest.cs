/*
 * Checks that clicking the trash icon on a page thumbnail deletes that page and that Undo brings
 * it back. Private strip and form members are reached through reflection.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
static class PageDeleteSelfTest{
static object Call(object target,string name,params object[] args){return target.GetType().GetMethod(name,System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).Invoke(target,args);}
public static void Run(string path){
 using(DesignForm f=new DesignForm(new string[0])){
 f.AddPage();
 if(f.Doc.Pages.Count!=2)throw new Exception("Pagina di prova non aggiunta.");
 var strip=(PageStrip)typeof(DesignForm).GetField("strip",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).GetValue(f);
 // A fixed size and an expanded strip make TrashRect return a clickable rectangle for page 0.
 strip.Width=500; strip.Height=118; strip.Collapsed=false;
 var r=(Rectangle)Call(strip,"TrashRect",0);
 // The click lands at the centre of page 0's trash rectangle and must leave one page, with index 0
 // current.
 Call(strip,"OnMouseDown",new MouseEventArgs(MouseButtons.Left,1,r.X+r.Width/2,r.Y+r.Height/2,0));
 if(f.Doc.Pages.Count!=1||f.PageIdx!=0)throw new Exception("Il cestino non ha eliminato la pagina vuota indicata.");
 Call(f,"Undo");
 if(f.Doc.Pages.Count!=2)throw new Exception("Annulla cancellazione pagina fallito.");
 // Rendering the strip after Undo only needs to complete without throwing.
 using(Bitmap b=new Bitmap(500,118))strip.DrawToBitmap(b,new Rectangle(0,0,b.Width,b.Height));
 File.WriteAllText(path,"Cestino pagina vuota, pagina corretta e Annulla OK");
}}}
