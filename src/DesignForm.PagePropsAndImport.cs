/*
 * Builds the side panel for page, frame or master-page properties, and brings outside files into
 * the document as placed images or as editable objects. ImportFile picks the route by extension.
 * Raster files and vector files placed in a frame become PNG bytes through LoadAsPng and are added
 * by PlaceBitmap. SVG files and PDF pages go through SvgImportData and SvgToObj. PDF pages are
 * first turned into SVG files by an external pdftocairo process in a temporary folder that is
 * deleted afterwards. SvgToObj stores images in whatever Doc currently is, so SvgPage swaps Doc
 * for the duration of its conversion.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;

partial class DesignForm
{
 /// <summary>
 /// The section title depends on the mode: master, animation frame or ordinary page. The panel then
 /// splits into a master-editing branch and a page branch.
 /// </summary>
 void BuildPageProps(){Page pg=CurPage;var g=Sec(EditingMaster?"PAGINA MASTER":(Doc.Anim?"FOTOGRAMMA":"PAGINA"),true);
  if(Doc.Anim&&!EditingMaster)BuildAnimProps(g,pg);
  if(EditingMaster){
   side.Add(g,new Label{Text="Stai modificando una pagina master: gli oggetti che metti qui appaiono dietro alle pagine che la usano (numeri di pagina, loghi, righe). Usa {p} e {n} nei testi.",ForeColor=Th.Dim,Font=Th.F8,AutoSize=false},62);
   // The getter clamps EditIdx to the last master. Choosing a master gives it the current page's
   // size and a transparent background, and clears the selection. The rebuild is posted with
   // BeginInvoke, so the panel that holds this dropdown is not rebuilt while its own handler is
   // still running.
   var names=MasterNames();AddDrop(g,"Master in modifica",names,()=>Math.Min(Doc.EditIdx,Doc.Masters.Count-1),i=>{Doc.EditIdx=i;Doc.EditMaster.W=Doc.Pages[PageIdx].W;Doc.EditMaster.H=Doc.Pages[PageIdx].H;Doc.EditMaster.Bg=Color.Transparent;cv.SetSel(new Obj[0]);cv.Invalidate();BeginInvoke(new Action(()=>{BuildProps();strip.Invalidate();}));},false);
   // A new master copies the size of the master being edited and becomes the one in edit.
   AddButton(g,"Aggiungi una pagina master vuota",()=>{PushUndoFull();Doc.Masters.Add(new Page{W=Doc.EditMaster.W,H=Doc.EditMaster.H,Bg=Color.Transparent});dirty=true;UpdateTitle();Doc.EditIdx=Doc.Masters.Count-1;cv.SetSel(new Obj[0]);cv.Invalidate();BeginInvoke(new Action(()=>{BuildProps();strip.Invalidate();}));},false);
   // The copy's items get new ids, so they do not clash with the source master's items.
   AddButton(g,"Duplica questa pagina master",()=>{PushUndoFull();var cp=Doc.EditMaster.Clone();foreach(var it in cp.Items)Ops.ReId(Doc,it);Doc.Masters.Add(cp);dirty=true;UpdateTitle();Doc.EditIdx=Doc.Masters.Count-1;cv.SetSel(new Obj[0]);cv.Invalidate();BeginInvoke(new Action(()=>{BuildProps();strip.Invalidate();}));},false);
   // Master 0 cannot be deleted. Pages that used the deleted index fall back to 0, and pages above
   // it shift down by one. For example, deleting index 2 of 4 turns MasterIdx 2 into 0 and
   // MasterIdx 3 into 2.
   AddButton(g,"Elimina questa pagina master",()=>{if(Doc.EditIdx==0){status.Text="La master 1 non si puo' eliminare (svuotala se non serve).";return;}PushUndoFull();int d=Doc.EditIdx;Doc.Masters.RemoveAt(d);foreach(var q in Doc.Pages){if(q.MasterIdx==d)q.MasterIdx=0;else if(q.MasterIdx>d)q.MasterIdx--;}Doc.EditIdx=0;dirty=true;UpdateTitle();cv.SetSel(new Obj[0]);cv.Invalidate();BuildProps();status.Text="Pagina master eliminata: le pagine che la usavano ora usano la master 1.";}, false);
   AddButton(g,"Torna alle pagine",ToggleMaster,true);
  }else{
   // The format is the preset whose size in mm the page has (either way round); any other size is
   // "Personalizzato", the last name. Only a real preset overwrites W and H, keeping the
   // orientation.
   int custom=Ops.PageNames.Length-1;
   // Sides are compared short to short and long to long, with a 0.6 mm tolerance, so a 297 by 210
   // page matches a preset listed as 210 by 297. In the setter, a landscape page (W>H) takes the
   // preset's sizes swapped, so the orientation survives.
   AddDrop(g,"Formato",Ops.PageNames,()=>{for(int a=0;a<custom;a++){double mw=Ops.PageMm[a][0],mh=Ops.PageMm[a][1];if(Math.Abs(Units.ToMm(Math.Min(pg.W,pg.H))-Math.Min(mw,mh))<0.6&&Math.Abs(Units.ToMm(Math.Max(pg.W,pg.H))-Math.Max(mw,mh))<0.6)return a;}return custom;},
    i=>{if(i!=custom){bool land=pg.W>pg.H;pg.W=Units.FromMm(Ops.PageMm[i][land?1:0]);pg.H=Units.FromMm(Ops.PageMm[i][land?0:1]);}strip.ClearAll();cv.Invalidate();BuildProps();},false);
   // Typing a width or height directly does not go through Edit, unlike rotating.
   AddNum(g,"Larghezza (mm)",10,3000,2,()=>Units.ToMm(pg.W),v=>{pg.W=Units.FromMm(v);strip.ClearAll();cv.Invalidate();});
   AddNum(g,"Altezza (mm)",10,3000,2,()=>Units.ToMm(pg.H),v=>{pg.H=Units.FromMm(v);strip.ClearAll();cv.Invalidate();});
   // Rotating swaps W and H inside Edit, so the swap can be undone.
   AddButton(g,"Ruota la pagina (verticale / orizzontale)",()=>Edit(()=>{var t=pg.W;pg.W=pg.H;pg.H=t;strip.ClearAll();},true));
   AddColor(g,"Sfondo",()=>pg.Bg,v=>{pg.Bg=v;cv.Invalidate();});
   AddCheck(g,"Mostra gli elementi della pagina master",()=>pg.UseMaster,v=>{pg.UseMaster=v;cv.Invalidate();});
   // The dropdown appears only when there is more than one master. An index beyond the list shows
   // as the last master.
   if(Doc.Masters.Count>1)AddDrop(g,"Pagina master usata",MasterNames(),()=>Math.Min(pg.MasterIdx,Doc.Masters.Count-1),v=>{pg.MasterIdx=v;cv.Invalidate();},false);
   // Every page gets this page's master index, clamped to the list, as a single Edit.
   AddButton(g,"Applica questa master a tutte le pagine",()=>{Edit(()=>{foreach(var p in Doc.Pages)p.MasterIdx=Math.Min(pg.MasterIdx,Doc.Masters.Count-1);},true);status.Text="Master applicata a tutte le pagine.";});
   var g2=Sec("MARGINI E COLONNE",true);
   AddNum(g2,"Alto (mm)",0,500,1,()=>Units.ToMm(pg.MTop),v=>{pg.MTop=Units.FromMm(v);cv.Invalidate();});
   AddNum(g2,"Basso (mm)",0,500,1,()=>Units.ToMm(pg.MBottom),v=>{pg.MBottom=Units.FromMm(v);cv.Invalidate();});
   AddNum(g2,"Sinistra (mm)",0,500,1,()=>Units.ToMm(pg.MLeft),v=>{pg.MLeft=Units.FromMm(v);cv.Invalidate();});
   AddNum(g2,"Destra (mm)",0,500,1,()=>Units.ToMm(pg.MRight),v=>{pg.MRight=Units.FromMm(v);cv.Invalidate();});
   // The slider value is cast to int, giving 1 to 12 columns.
   AddSlider(g2,"Colonne",1,12,1,"",()=>pg.Cols,v=>{pg.Cols=(int)v;cv.Invalidate();},1);
   AddNum(g2,"Spazio tra colonne (mm)",0,100,1,()=>Units.ToMm(pg.Gutter),v=>{pg.Gutter=Units.FromMm(v);cv.Invalidate();});
   AddButton(g2,"Applica margini e colonne a tutte le pagine",()=>ApplyMarginsAll());
   var g3=Sec("GUIDE",true);
   side.Add(g3,new Label{Text="Trascina dai righelli (in alto e a sinistra) per creare guide. Gli oggetti si agganciano a guide, margini e colonne.",ForeColor=Th.Dim,Font=Th.F8,AutoSize=false},46);
   // The undo snapshot is taken before the guides are cleared.
   AddButton(g3,"Cancella tutte le guide della pagina",()=>{PushUndoFull();pg.Guides.Clear();cv.Invalidate();});
   var g4=Sec("DOCUMENTO",false);
   var rename=new TextBox{BackColor=Th.Bg3,ForeColor=Th.Text,BorderStyle=BorderStyle.FixedSingle};
   side.Add(g4,rename,26);
   // A refresh writing the title into the box is no edit.
   rename.TextChanged+=(s,e2)=>{if(updating)return;Doc.Title=rename.Text;dirty=true;UpdateTitle();};
   // The box is skipped while it has focus, so a refresh does not overwrite what the user is
   // typing.
   refreshers.Add(()=>{if(!rename.Focused)rename.Text=Doc.Title;});
   AddButton(g4,"Modifica la pagina master...",ToggleMaster);
  }
 }
 /// <summary>
 /// Encodes the bitmap as PNG into memory and returns the bytes.
 /// </summary>
 static byte[] BitmapToPng(Bitmap b){using(var ms=new MemoryStream()){b.Save(ms,System.Drawing.Imaging.ImageFormat.Png);return ms.ToArray();}}
 /// <summary>
 /// Vector files are rendered at a bounded size. PNG files are returned as read. Any other format
 /// is decoded and redrawn onto a 32-bit ARGB bitmap before encoding.
 /// </summary>
 static byte[] LoadAsPng(string path)
 {
   if(Vec.IsVector(path))
   {
    var side=Vec.SuggestSide(Vec.NaturalSize(path),1600,3000);  // nitidezza proporzionata ma limitata: un SVG enorme non deve saturare la memoria
    using(var bmp=Vec.Render(path,side))return BitmapToPng(bmp);
   }
   var ext=Path.GetExtension(path).ToLowerInvariant();
   // PNG bytes are not decoded here, so a damaged PNG only fails when ImportFile builds a Bitmap
   // from them.
   if(ext==".png")return File.ReadAllBytes(path);
   // FileShare.ReadWrite lets the file be read while another program holds it open. The stream
   // stays open while the Image uses it.
   using(var fs=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite))using(var img=Image.FromStream(fs))
   {
    using(var bmp=new Bitmap(img.Width,img.Height,System.Drawing.Imaging.PixelFormat.Format32bppArgb)){using(var gg=Graphics.FromImage(bmp))gg.DrawImage(img,0,0,img.Width,img.Height);return BitmapToPng(bmp);}
   }
 }
 /// <summary>
 /// An empty stored folder means no initial directory. Every chosen file is imported with no frame,
 /// and the folder of the first file is remembered.
 /// </summary>
 void ImportDialog(){using(var d=new OpenFileDialog{Filter="SVG, AI, PDF e immagini|*.svg;*.svgz;*.ai;*.pdf;*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp|Tutti i file|*.*",Multiselect=true,InitialDirectory=Cfg.GetStr("lastDir","")==""?null:Cfg.GetStr("lastDir","")})
  if(d.ShowDialog(this)==DialogResult.OK){Cfg.Set("lastDir",Path.GetDirectoryName(d.FileName));foreach(var f in d.FileNames)ImportFile(f,null);}}
 void PlaceImageDialog(Rectangle frame)
 {
   using(var d=new OpenFileDialog{Filter="Immagini, SVG, AI e PDF|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.svg;*.svgz;*.ai;*.pdf|Tutti i file|*.*",InitialDirectory=Cfg.GetStr("lastDir","")==""?null:Cfg.GetStr("lastDir","")})
   {
     // Cancelling still returns to the select tool.
     if(d.ShowDialog(this)!=DialogResult.OK){SetTool(Tool.Select);return;}
     Cfg.Set("lastDir",Path.GetDirectoryName(d.FileName));
     // A frame 4 units wide or less counts as a click. Only its corner is kept, so PlaceBitmap
     // sizes the image itself.
     ImportFile(d.FileName,frame.Width>4?frame:new Rectangle(frame.X,frame.Y,0,0));
     SetTool(Tool.Select);
   }
 }
 /// <summary>
 /// Dispatches on the lowercased extension. A PDF with a frame falls through to the raster route.
 /// Any exception becomes a warning box, and the cursor is reset in finally.
 /// </summary>
 void ImportFile(string path,Rectangle? frame=null){try{
  string ext=Path.GetExtension(path).ToLowerInvariant();
  Cursor=Cursors.WaitCursor;
  // A project file replaces the document only after ConfirmDiscard agrees.
  if(ext==".ndz"){if(ConfirmDiscard())LoadDoc(Doc.Load(path),path);return;}
  if(ext==".idml"){OpenIdmlDocument(path);return;}
  if(ext==".svg"||ext==".svgz"){ImportSvg(path,frame);return;}
  if(ext==".pdf"&&!frame.HasValue){ImportPdfEditable(path,true);return;}
  // The Bitmap is copied so the placed image does not depend on the MemoryStream. A warning note
  // is passed only for vector sources.
  using(var bmp=new Bitmap(new MemoryStream(LoadAsPng(path))))PlaceBitmap(new Bitmap(bmp),frame,Path.GetFileNameWithoutExtension(path),Vec.IsVector(path)?Vec.LastWarning:"");
 }catch(Exception ex){MessageBox.Show(this,ex.Message,"ObnoVik",MessageBoxButtons.OK,MessageBoxIcon.Warning);}finally{Cursor=Cursors.Default;}}
 /// <summary>
 /// A frame larger than 4 in both directions is used exactly. Otherwise the width is the smaller of
 /// 80% of the page width and 0.75 per pixel, with the height following the aspect ratio and capped
 /// at 80% of the page height.
 /// </summary>
 void PlaceBitmap(Bitmap bmp,Rectangle? frame,string name="Immagine",string note="")
 {
  Page pg=CurPage;double ratio=(double)bmp.Width/bmp.Height;
  double w,h,x,y;
  if(frame.HasValue&&frame.Value.Width>4&&frame.Value.Height>4){x=frame.Value.X;y=frame.Value.Y;w=frame.Value.Width;h=frame.Value.Height;}
  else
  {
   // Example: a 2000x1000 bitmap on a 600x800 page gives w=min(480,1500)=480 and h=240. That is
   // under 640, so the image is centred at x=60, y=280.
   w=Math.Min(pg.W*0.8,bmp.Width*0.75);h=w/ratio;
   if(h>pg.H*0.8){h=pg.H*0.8;w=h*ratio;}
   // The image is centred when there is no frame or the frame sits at the origin; otherwise its
   // top-left corner goes at the frame corner.
   x=(!frame.HasValue||(frame.Value.X==0&&frame.Value.Y==0))?(pg.W-w)/2:frame.Value.X;
   y=(!frame.HasValue||(frame.Value.X==0&&frame.Value.Y==0))?(pg.H-h)/2:frame.Value.Y;
  }
  var png=BitmapToPng(bmp);
  // The PNG is stored once through Doc.AddImage. Inside one Edit, the new object gets ids, is
  // added to the page and becomes the only selection.
  Edit(()=>{var o=new ImageObj{X=x,Y=y,W=w,H=h,Fit=(bmp.Width*1.0/bmp.Height>ratio+0.02||bmp.Height*1.0/bmp.Width>1/ratio+0.02)&&frame==null?1:0,ImgId=Doc.AddImage(png),Name=name};
   Doc.AssignIds(o);pg.Items.Add(o);cv.Sel.Clear();cv.Sel.Add(o);},false);
  // An empty note clears the status text.
  status.Text=note;
 }
 /// <summary>
 /// Idml.Load receives LoadAsPng to convert linked images. LoadDoc gets a null path, so the result
 /// is not tied to the IDML file.
 /// </summary>
 void OpenIdmlDocument(string path){if(!ConfirmDiscard())return;try{Cursor=Cursors.WaitCursor;string notice;var d=Idml.Load(path,LoadAsPng,out notice);LoadDoc(d,null);UpdateTitle();status.Text="IDML aperto: "+notice+". Salva con Ctrl+S come documento ObnoVik.";}catch(Exception ex){MessageBox.Show(this,ex.Message,"ObnoVik",MessageBoxButtons.OK,MessageBoxIcon.Warning);}finally{Cursor=Cursors.Default;}}
 /// <summary>
 /// Builds an animation document by one of three routes: data embedded by ObnoVik, a recognised
 /// animation split into frames, or a single-frame fallback.
 /// </summary>
 void OpenSvgDocument(string path){if(!ConfirmDiscard())return;try{Cursor=Cursors.WaitCursor;
  var d=new Doc();d.Pages.Clear();d.Title=Path.GetFileNameWithoutExtension(path);d.Anim=true;
  string note="";
  var dec=AnimSvg.ReadEmbedded(path);
  // Embedded data replaces the new document outright and is given at least one page.
  if(dec!=null){d=dec;d.Anim=true;if(d.Pages.Count==0)d.Pages.Add(new Page());note=d.Pages.Count+" fotogrammi";}
  else if(AnimSvg.IsNiceAnim(path))
  {
   // SVG generico con animazione <animate> sui transform del gruppo obj-* (forma riconosciuta di ObnoVik)
   string tmp=Path.Combine(Path.GetTempPath(),"obnovik-svg-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(tmp);
   // The temporary frame folder is always removed, and failures to delete it are ignored.
   try
   {int hold,fps;double fw,fh;var frames=AnimSvg.SplitFrames(path,tmp,out hold,out fps,out fw,out fh);
    // Hold time and frame rate come from the split.
    d.EndHold=hold;d.Fps=fps;
    // Each frame file becomes a page with its own time and easing, sized from the split rather
    // than from the frame file.
    foreach(var fr in frames){var p=SvgPage(fr.Item1,d);p.Dt=fr.Item2;p.Ease=fr.Item3;p.W=fw;p.H=fh;d.Pages.Add(p);}   // ID coerenti tra i fotogrammi: cosi' Ctrl+D di un fotogramma crea quello seguente
    LinkFramesByOrder(d);
    note=d.Pages.Count+" fotogrammi";
   }
   finally{try{Directory.Delete(tmp,true);}catch{}}
  }
  // The single-page route also runs when the split produced no frames.
  if(d.Pages.Count==0){d.Pages.Add(SvgPage(path,d));note="1 fotogramma";
   if(AnimSvg.HasForeignAnimation(path))note+=" (l'SVG ha animazioni non fatte con ObnoVik: si vede il primo stato; aggiungi fotogrammi per animarlo)";}
  // svgSource is set after LoadDoc, so saving writes back to SVG, as the status text says.
  LoadDoc(d,null);svgSource=path;UpdateTitle();
  status.Text="SVG aperto: "+note+", "+d.Pages.Sum(p=>p.Items.Count)+" oggetti modificabili"+(Vec.LastWarning.Length>0?" ("+Vec.LastWarning+")":"")+". Ctrl+S lo salva come SVG.";
 }catch(Exception ex){MessageBox.Show(this,ex.Message,"ObnoVik",MessageBoxButtons.OK,MessageBoxIcon.Warning);}finally{Cursor=Cursors.Default;}}

 /// <summary>
 /// Items are matched by index, not by content. Link 0 is never handed out, because nextId starts
 /// at 1.
 /// </summary>
 static void LinkFramesByOrder(Doc d)
 {
  // Lega gli oggetti di fotogrammi consecutivi che corrispondono (stesso tipo, stessa posizione cui segue): cosi' animano dalla posizione del fotogramma precedente
  int nextId=1;
  // Example: frame 0 items get links 1, 2 and 3. In frame 1, item 0 of the same type inherits 1,
  // while item 1 of a different type gets 4.
  for(int p=0;p<d.Pages.Count;p++)for(int i=0;i<d.Pages[p].Items.Count;i++)
  {
   var o=d.Pages[p].Items[i];
   if(p>0&&i<d.Pages[p-1].Items.Count&&d.Pages[p-1].Items[i].GetType()==o.GetType()&&d.Pages[p-1].Items[i].Link!=0)o.Link=d.Pages[p-1].Items[i].Link;else o.Link=nextId++;
  }
 }
 Page SvgPage(string path,Doc d)   // converte un SVG in una pagina (aggiunge alle risorse di d): usato anche per i fotogrammi animati
 {
   var shapes=SvgImportData.Load(path);
   // An empty SVG is an error only for the first page; later animation frames may be empty.
   if(shapes.Count==0&&d.Pages.Count==0)throw new Exception("Il file SVG non contiene oggetti disegnabili.");
   var sz=Vec.NaturalSize(path);
   // SVG units are scaled by 0.75, with each side at least 10. The page has zero margins and does
   // not show a master.
   const double k=0.75;
   var pg=new Page{W=Math.Max(10,sz.Width*k),H=Math.Max(10,sz.Height*k),MTop=0,MBottom=0,MLeft=0,MRight=0,UseMaster=false};
   // Doc is restored in finally even if a conversion throws.
   var keep=Doc;Doc=d;try{foreach(var s in shapes){var o=SvgToObj(s,k,0,0);if(o!=null){d.AssignIds(o);pg.Items.Add(o);}}}finally{Doc=keep;}   // SvgToObj mette le immagini in Doc: qui devono andare in d
   return pg;
 }
 void ImportSvg(string path,Rectangle? frame)
 {
   var shapes=SvgImportData.Load(path);   // analisi preliminare (nessun oggetto creato): se fallisce qui nulla viene assegnato a immagini/link
   if(shapes.Count==0)throw new Exception("Il file SVG non contiene oggetti disegnabili.");
   var pg=CurPage;var sz=Vec.NaturalSize(path);
   // Per default l'SVG conserva le sue dimensioni fisiche in mm; si adatta solo se supera la pagina.
   double k=0.75;                                   // stessa densita' di Vec: 1 unita' SVG = 0.75 mm
   // The scale drops only when the SVG would overflow the page, to 95% of the factor that fits.
   // Example: a 1000x500 SVG on a 600x800 page gives k=min(0.6,1.6)*0.95=0.57, so 570x285 placed
   // at (15,257.5).
   if(sz.Width*k>pg.W||sz.Height*k>pg.H)k=Math.Min(pg.W/sz.Width,pg.H/sz.Height)*0.95;
   double ox=(pg.W-sz.Width*k)/2,oy=(pg.H-sz.Height*k)/2;
   // A frame with a non-zero corner puts the SVG's top-left corner there instead of centring it.
   if(frame!=null&&(frame.Value.X!=0||frame.Value.Y!=0)){ox=frame.Value.X;oy=frame.Value.Y;}
   var kids=new List<Obj>();
   foreach(var s in shapes){var o=SvgToObj(s,k,ox,oy);if(o!=null)kids.Add(o);}
   // The objects are built before the Edit, then added and selected as a single undoable step.
   Edit(()=>{foreach(var o in kids){Doc.AssignIds(o);pg.Items.Add(o);}cv.Sel.Clear();foreach(var o in kids)cv.Sel.Add(o);},false);
   status.Text="SVG importato come oggetti modificabili"+(Vec.LastWarning.Length>0?" ("+Vec.LastWarning+")":"")+".";
 }
 /// <summary>
 /// Returns an image, a text or a path object in page coordinates, or null for an empty or
 /// degenerate path.
 /// </summary>
 Obj SvgToObj(SvgShape s,double k,double ox,double oy)
 {
  if(s.Image!=null)return new ImageObj{X=ox+s.ImgRect.X*k,Y=oy+s.ImgRect.Y*k,W=s.ImgRect.Width*k,H=s.ImgRect.Height*k,ImgId=Doc.AddImage(BitmapToPng(s.Image)),Fit=0,Opacity=s.Opacity,Name="Immagine SVG"};
  if(s.Text!=null)
  {
   // SVG text y is the baseline, so Y moves up by one scaled font size. The width starts at 1000
   // only for the layout pass.
   var t=new TextObj{Text=s.Text,Font=s.Font,Size=s.FontSize*k,Bold=s.Bold,Italic=s.Italic,X=ox+s.TextX*k,Y=oy+s.TextY*k-s.FontSize*k,W=1000,H=s.FontSize*k*1.3,AutoH=true,Fill=SvgPaintTo(s.Fill,1),Opacity=s.Opacity,Name="Testo SVG",Align=s.Anchor==1?1:(s.Anchor==2?2:0)};
   // The width becomes the longest line plus 2, or 10 when there are no lines. The height is at
   // least the laid-out height.
   var ly=TextLayout.Compute(t,t.Text);float tw=ly.Lines.Count>0?ly.Lines.Max(l=>l.W)+2f:10f;t.W=tw;t.H=Math.Max(t.H,ly.Height);
   // Anchor 1 (middle) shifts left by half the width; anchor 2 (end) shifts left by the full
   // width.
   if(t.Align==1)t.X-=t.W/2;if(t.Align==2)t.X-=t.W;
   return t;
  }
  if(s.Path==null||s.Path.PointCount==0)return null;
  var pd=PathData.FromGraphicsPath(s.Path);
  // Points are first scaled into page space, then shifted so the bounds' corner becomes the
  // object's origin. Example: k=0.75 maps (100,40) to (75,30); with bounds at (60,20) the point
  // ends at (15,10).
  pd.Transform(p=>new PointF((float)(ox+p.X*k),(float)(oy+p.Y*k)));
  var bb=pd.Bounds();
  if(bb.Width<0.001f&&bb.Height<0.001f)return null;   // forma degenere di sola cuspidi: era invisibile e non interattiva
  double bx=bb.X,by=bb.Y;
  pd.Transform(p=>new PointF((float)(p.X-bx),(float)(p.Y-by)));
  // A minimum of 0.01 keeps a straight horizontal or vertical line from having a zero width or
  // height.
  var o=new ShapeObj{Kind=ShapeKind.Path,Path=pd,X=bx,Y=by,W=Math.Max(0.01,bb.Width),H=Math.Max(0.01,bb.Height),EvenOdd=s.EvenOdd,Opacity=s.Opacity,Name="Tracciato SVG"};
  o.Fill=SvgPaintTo(s.Fill,1);
  // Dash lengths are scaled and joined with the invariant culture, so decimals always use a dot.
  o.Stroke=new StrokeStyle{P=SvgPaintTo(s.Stroke,1),W=s.StrokeWidth*k,Cap=s.Cap,Join=s.Join,Dash=s.Dash==null?"":string.Join(" ",s.Dash.Select(v=>(v*k).ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray())};
  return o;
 }
 static PaintDef SvgPaintTo(SvgPaint p,double k)
 {
  if(p==null||p.Kind==PaintKind.None)return PaintDef.None();
  // Alpha from 0 to 1 is rounded to the 0–255 range, for example 0.5 becomes 128.
  if(p.Kind==PaintKind.Solid)return PaintDef.Solid(Color.FromArgb((int)Math.Round(255*p.Alpha),p.C));
  var gd=new PaintDef{Kind=p.Kind,Angle=p.Angle};
  gd.Stops=p.Stops.Select(s=>new GradStop(s.Pos,Color.FromArgb((int)Math.Round(255*s.Alpha),s.C))).ToList();
  // A gradient with fewer than two stops collapses to a solid colour: its single stop, or black
  // when there are none.
  if(gd.Stops.Count<2)return PaintDef.Solid(gd.Stops.Count==1?gd.Stops[0].C:Color.Black);
  return gd;
 }
 /// <summary>
 /// Same as the PDF route of ImportFile, but reached from its own dialog, with errors shown as a
 /// warning.
 /// </summary>
 void ImportPdfEditableDialog(){using(var d=new OpenFileDialog{Filter="PDF|*.pdf",InitialDirectory=Cfg.GetStr("lastDir","")==""?null:Cfg.GetStr("lastDir","")})
  if(d.ShowDialog(this)==DialogResult.OK){Cfg.Set("lastDir",Path.GetDirectoryName(d.FileName));try{Cursor=Cursors.WaitCursor;ImportPdfEditable(d.FileName);}catch(Exception ex){MessageBox.Show(this,ex.Message,"ObnoVik",MessageBoxButtons.OK,MessageBoxIcon.Warning);}finally{Cursor=Cursors.Default;}}}
 /// <summary>
 /// Search order: a poppler subfolder next to the program, the program folder, a fixed path, then
 /// each non-empty PATH entry.
 /// </summary>
 static string FindPdfToCairo()
 {
  string app=AppDomain.CurrentDomain.BaseDirectory;
  foreach(string c in new[]{Path.Combine(app,"poppler","pdftocairo.exe"),Path.Combine(app,"pdftocairo.exe"),@"C:\prog\poppler-24.08.0\Library\bin\pdftocairo.exe"})if(File.Exists(c))return c;
  foreach(string d in (Environment.GetEnvironmentVariable("PATH")??"").Split(Path.PathSeparator))if(d.Length>0&&File.Exists(Path.Combine(d,"pdftocairo.exe")))return Path.Combine(d,"pdftocairo.exe");
  throw new Exception("Per importare un PDF come oggetti modificabili serve pdftocairo (Poppler). Mettilo nella cartella poppler accanto a ObnoVik.exe oppure nel PATH.");
 }
 static void ConvertPdfPage(string converter,string pdf,int page,string svg)
 {
  // -f and -l are set to the same number, so only that page is converted. Both paths are quoted to
  // survive spaces.
  using(var p=new Process()){p.StartInfo=new ProcessStartInfo(converter,"-svg -f "+page+" -l "+page+" \""+pdf+"\" \""+svg+"\"")
   {UseShellExecute=false,CreateNoWindow=true};
   try
   {
    p.Start();
    // After 60 seconds the process is killed and waited on before the error is raised.
    if(!p.WaitForExit(60000)){p.Kill();p.WaitForExit();throw new Exception("Conversione PDF interrotta: tempo scaduto alla pagina "+page+".");}
    // A non-zero exit code or a missing SVG output file both count as failure.
    if(p.ExitCode!=0||!File.Exists(svg))throw new Exception("Impossibile convertire la pagina "+page+" del PDF. Il file potrebbe essere protetto o non supportato.");
   }
   finally{p.Dispose();}
  }
 }
 /// <summary>
 /// Converts every page before the document's page list changes, so a failure on any page adds no
 /// pages. The page count must be between 1 and 40.
 /// </summary>
 internal void ImportPdfEditable(string path,bool showNotice=true)
 {
  string converter=FindPdfToCairo();
  int count=Vec.PageCount(path);
  if(count<1)throw new Exception("Il PDF non contiene pagine.");
  if(count>40)throw new Exception("Questo PDF ha "+count+" pagine. L'importazione modificabile supporta fino a 40 pagine per volta.");
  // A fresh folder per import is deleted in finally, whether the import succeeds or fails.
  string tmp=Path.Combine(Path.GetTempPath(),"ObnoVikPdf_"+Guid.NewGuid().ToString("N"));
  Directory.CreateDirectory(tmp);
  var pages=new List<Page>();
  var warnings=new HashSet<string>();
  try
  {
   for(int p=1;p<=count;p++)
   {
    string svg=Path.Combine(tmp,"page-"+p+".svg");
    ConvertPdfPage(converter,path,p,svg);
    var size=PdfVec.PageSize(path,p-1);   // la pagina in pt come nel PDF; l'SVG letto e' in px (1 px = 0.75 pt)
    var shapes=SvgImportData.Load(svg);
    if(shapes.Count==0)throw new Exception("La pagina "+p+" non contiene oggetti importabili.");
    var page=new Page{W=size.Width,H=size.Height,Name="PDF "+p,FromEditablePdf=true};
    foreach(var s in shapes)
    {
     // The 0.75 factor turns the SVG's px into the PDF's pt, matching the page size.
     var o=SvgToObj(s,0.75,0,0);
     if(o!=null){Doc.AssignIds(o);page.Items.Add(o);}
    }
    if(page.Items.Count==0)throw new Exception("La pagina "+p+" non contiene oggetti modificabili.");
    // The HashSet keeps each warning text once, even when many pages repeat it.
    if(Vec.LastWarning.Length>0)warnings.Add(Vec.LastWarning);
    pages.Add(page);
   }
   // Any edit in progress is committed before the undo snapshot, so the snapshot includes it.
   cv.CommitEdit();
   PushUndoFull();
   // Only an untouched single empty page with no file and no changes is replaced by the PDF pages.
   bool firstBlank=Doc.Pages.Count==1&&Doc.Pages[0].Items.Count==0&&filePath==null&&!dirty;
   if(firstBlank)
   {
    // Preserva il PDF originale se l'utente non salva il progetto: ObnoVik si comporta come visualizzatore.
    Doc.Pages.Clear();
    pdfSource=path;
   }
   Doc.Pages.AddRange(pages);
   Doc.Title=Path.GetFileNameWithoutExtension(path);
   dirty=true;
   strip.ClearAll();
   // Selects the first imported page. Example: 3 existing pages plus 5 imported gives index 8-5=3.
   SelectPage(Doc.Pages.Count-pages.Count);
   UpdateTitle();
   status.Text=pages.Count+" pagine PDF importate come oggetti modificabili.";
   // Distinct warnings are joined with semicolons after the count.
   if(warnings.Count>0)status.Text+=" Avvisi: "+string.Join("; ",warnings.ToArray())+".";
  }
  finally{Directory.Delete(tmp,true);}
 }
}
