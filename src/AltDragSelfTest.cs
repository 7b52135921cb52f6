/*
 * Checks Alt+drag duplication and repeated Ctrl+D on a fresh DesignForm, reaching private canvas
 * and form members through reflection. It drives one shape through copy, undo/redo, two duplicates
 * and a plain move. It writes a summary line to path only if every check passes; any failed check
 * throws.
 */
using System;
using System.Drawing;
using System.Reflection;
static class AltDragSelfTest{
static object Field(object target,string name){return target.GetType().GetField(name,BindingFlags.Instance|BindingFlags.NonPublic).GetValue(target);}
static void Call(object target,string name,params object[] args){
 target.GetType().GetMethod(name,BindingFlags.Instance|BindingFlags.NonPublic).Invoke(target,args);
}
public static void Run(string path){
 using(DesignForm f=new DesignForm(new string[0])){
 var cv=(DesignCanvas)Field(f,"cv");
 var page=f.Doc.Pages[0];
 var original=new ShapeObj{X=40,Y=50,W=60,H=30};
 f.Doc.AssignIds(original);
 page.Items.Add(original);
 cv.SetSel(new[]{original});
 // The true flag must leave the original at 40,50 and add a copy offset by 25,15, so the copy
 // lands at 65,65 and becomes the only selection.
 Call(cv,"CommitMove",new PointF(25,15),true);
 if(page.Items.Count!=2||original.X!=40||original.Y!=50)
  throw new Exception("Alt+trascina ha modificato l'originale.");
 var copy=page.Items[1];
 if(copy.Id==original.Id||copy.X!=65||copy.Y!=65||cv.Sel.Count!=1||cv.Sel[0]!=copy)
  throw new Exception("La copia trascinata non e' corretta o non e' selezionata.");
 Call(f,"Undo");
 if(f.Doc.Pages[0].Items.Count!=1)throw new Exception("Annulla duplicazione fallito.");
 Call(f,"Redo");
 if(f.Doc.Pages[0].Items.Count!=2)throw new Exception("Ripristina duplicazione fallito.");
 cv.SetSel(new[]{f.Doc.Pages[0].Items[1]});
 // Each Ctrl+D must repeat the last 25,15 offset from the selected copy: 65,65 becomes 90,80, then
 // 115,95.
 Call(f,"DuplicateSel");
 Call(f,"DuplicateSel");
 if(f.Doc.Pages[0].Items.Count!=4||
   f.Doc.Pages[0].Items[2].X!=90||f.Doc.Pages[0].Items[2].Y!=80||
   f.Doc.Pages[0].Items[3].X!=115||f.Doc.Pages[0].Items[3].Y!=95)
  throw new Exception("Ctrl+D non ripete lo spostamento della duplicazione precedente.");
 Obj dragged=f.Doc.Pages[0].Items[0];
 cv.SetSel(new[]{dragged});
 // With the false flag nothing is added and the dragged item itself moves from X 40 to 45.
 Call(cv,"CommitMove",new PointF(5,0),false);
 if(f.Doc.Pages[0].Items.Count!=4||dragged.X!=45)
  throw new Exception("Il trascinamento normale non sposta piu' l'originale.");
 System.IO.File.WriteAllText(path,"Alt+trascina e Ctrl+D ripetuto con stesso scarto, Annulla/Ripristina e spostamento normale OK");
}}}
