/*
 * Checks that the canvas scroll bars appear only when the zoomed page exceeds the visible area,
 * that they are 10 pixels thick, and that the horizontal bar pans the page. The form is shown
 * off-screen and DoEvents runs after each zoom change, so visibility reflects a real layout.
 */
using System;
using System.IO;
using System.Reflection;
using System.Drawing;
using System.Windows.Forms;
static class ScrollSelfTest{
static T Field<T>(object target,string name) where T:class{
 return (T)target.GetType().GetField(name,BindingFlags.Instance|BindingFlags.NonPublic).GetValue(target);
}
public static void Run(string path){
 using(DesignForm f=new DesignForm(new string[0])){
 f.StartPosition=FormStartPosition.Manual;
 f.Location=new Point(-5000,-5000);
 f.Show();
 Application.DoEvents();
 var cv=Field<DesignCanvas>(f,"cv");
 var h=Field<DarkScroll>(cv,"pageHScroll");
 var v=Field<DarkScroll>(cv,"pageVScroll");
 cv.FitPage();
 Application.DoEvents();
 if(h.Visible||v.Visible)throw new Exception("Le barre compaiono anche con la pagina interamente visibile.");
 // Zooming to 3 around the canvas centre must make the page overflow in both directions, showing
 // both bars.
 cv.ZoomAt(3,new Point(cv.Width/2,cv.Height/2));
 Application.DoEvents();
 if(!h.Visible||!v.Visible)throw new Exception("Mancano le barre quando la pagina supera l'area visibile.");
 // Le barre usano la stessa sottile geometria del pannello destro.
 if(h.Height!=10||v.Width!=10)throw new Exception("Le barre non usano lo spessore del pannello destro.");
 double oldValue=h.Value;
 // A press and release 3 pixels from the bar's right end must change its value by at least 1.
 typeof(DarkScroll).GetMethod("OnMouseDown",BindingFlags.Instance|BindingFlags.NonPublic).Invoke(h,new object[]{new MouseEventArgs(MouseButtons.Left,1,h.Width-3,h.Height/2,0)});
 typeof(DarkScroll).GetMethod("OnMouseUp",BindingFlags.Instance|BindingFlags.NonPublic).Invoke(h,new object[]{new MouseEventArgs(MouseButtons.Left,1,h.Width-3,h.Height/2,0)});
 // The test requires Pan.X to equal 30 minus the bar's value, to within one unit.
 if(Math.Abs(h.Value-oldValue)<1||Math.Abs(cv.Pan.X-(30-h.Value))>1)
  throw new Exception("La barra orizzontale non muove la pagina.");
 cv.FitPage();
 Application.DoEvents();
 if(h.Visible||v.Visible)throw new Exception("Le barre non scompaiono dopo Adatta pagina.");
 File.WriteAllText(path,"barre contestuali e scorrimento pagina OK");
}}}
