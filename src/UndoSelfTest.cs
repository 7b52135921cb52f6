/*
 * Checks Undo and Redo for three kinds of change in sequence: an item added through Edit, an item
 * moved on a page marked as coming from an editable PDF, and a page added. Each case starts from
 * the state left by the one before.
 */
using System;
using System.Reflection;
using System.IO;
static class UndoSelfTest{
 static object Call(object target,string method){return target.GetType().GetMethod(method,BindingFlags.Instance|BindingFlags.NonPublic).Invoke(target,null);}
 public static void Run(string path){
  using(var f=new DesignForm(new string[0])){
   // 1) Oggetto aggiunto al documento normale
   var normal=f.Doc.Pages[0];
   // The shape added here is the item reused by the PDF-page case below.
   f.Edit(()=>normal.Items.Add(new ShapeObj{X=10,Y=10,W=20,H=20}),false);
   Call(f,"Undo");if(f.Doc.Pages[0].Items.Count!=0)throw new Exception("Annulla documento normale fallito");
   Call(f,"Redo");if(f.Doc.Pages[0].Items.Count!=1)throw new Exception("Ripristina documento normale fallito");

   // 2) Pagina da PDF modificabile
   f.Doc.Pages[0].FromEditablePdf=true;
   // Move(15,0) takes X from 10 to 25, so Undo must restore 10 and Redo 25.
   f.Edit(()=>f.Doc.Pages[0].Items[0].Move(15,0),false);
   Call(f,"Undo");if(f.Doc.Pages[0].Items[0].X!=10)throw new Exception("Annulla pagina PDF fallito");
   Call(f,"Redo");if(f.Doc.Pages[0].Items[0].X!=25)throw new Exception("Ripristina pagina PDF fallito");

   // 3) Struttura pagine: aggiungi e annulla/ripristina
   f.AddPage();
   if(f.Doc.Pages.Count!=2)throw new Exception("Aggiunta pagina fallita");
   Call(f,"Undo");if(f.Doc.Pages.Count!=1)throw new Exception("Annulla struttura fallito");
   Call(f,"Redo");if(f.Doc.Pages.Count!=2)throw new Exception("Ripristina struttura fallito");
   File.WriteAllText(path,"Annulla/Ripristina: documento normale, pagina PDF e struttura OK");
  }
 }
}
