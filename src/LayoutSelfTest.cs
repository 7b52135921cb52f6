/*
 * Measures the real layout of the form's page strip, canvas, right-side panel, work area and
 * status bar with the strip collapsed and expanded. The form is shown and Application.DoEvents is
 * called after each change, so the bounds read back come from an actual layout pass. Any mismatch
 * throws; on success the measured sizes are written to path.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
static class LayoutSelfTest{
static T Field<T>(object target,string name) where T:class{
 return (T)target.GetType().GetField(name,BindingFlags.Instance|BindingFlags.NonPublic).GetValue(target);
}
public static void Run(string path){
 using(DesignForm f=new DesignForm(new string[0])){
 // La finestra viene mostrata ma spostata fuori dello schermo per consentire
 // una misurazione grafica reale senza impegnare visivamente il desktop dell'utente.
 f.StartPosition=FormStartPosition.Manual;
 f.Location=new System.Drawing.Point(-5000,-5000);
 f.Show();Application.DoEvents();
 var strip=Field<PageStrip>(f,"strip");
 var cv=Field<DesignCanvas>(f,"cv");
 var side=Field<SideScroll>(f,"side");
 var status=Field<Panel>(f,"bottomBar");
 var tools=Field<Panel>(f,"toolBar");
 var work=Field<Panel>(f,"workArea");
 // The canvas height with the full strip is the baseline, and collapsing the strip must add more
 // than 80 pixels to it.
 strip.Collapsed=false;f.UpdatePageStripLayout();Application.DoEvents();
 int completeHeight=cv.Height;
 strip.Collapsed=true;f.UpdatePageStripLayout();Application.DoEvents();
 // The collapsed strip must be narrower than half the client width, start at the left edge and
 // extend past the tool bar's right edge.
 if(strip.Width>=f.ClientSize.Width/2)throw new Exception("La striscia a pagina singola occupa ancora tutta la larghezza.");
 if(strip.Left!=0||strip.Right<=tools.Right)throw new Exception("La striscia ridotta non si sovrappone alla barra sinistra.");
 if(cv.Height<=completeHeight+80)throw new Exception("La pagina non ha guadagnato spazio verticale.");
 if(work.Bottom!=status.Top||side.Height!=work.Height)throw new Exception("Il pannello destro non si estende fino in basso.");
 // Verifica strutturale su un'area normale: il riquadro resta attaccato alla
 // barra di stato.
 f.Size=new System.Drawing.Size(1200,750);Application.DoEvents();
 if(strip.Bottom!=status.Top)throw new Exception("La striscia ridotta non resta ancorata sopra la barra di stato.");
 strip.Collapsed=false;f.UpdatePageStripLayout();Application.DoEvents();
 // Once expanded again, the strip must span the client width to within 2 pixels, stay below the
 // work area, and the canvas must match the side panel's height.
 if(strip.Left!=0||strip.Width<f.ClientSize.Width-2||work.Bottom>strip.Top||cv.Height!=side.Height)throw new Exception("La striscia completa non viene ripristinata correttamente: strip="+strip.Bounds+", work="+work.Bounds+", canvas="+cv.Bounds+", side="+side.Bounds);
 File.WriteAllText(path,"barra="+strip.Width+"x"+strip.Height+"; pagina="+cv.Height+"; pannello destro="+side.Height+"; OK");
}}}
