/*
 * Renders document pages with GDI+ by filling the page background and then drawing the master
 * page's items beneath the page's own items. Each item passes through DrawObj: items with effects
 * go to FxEngine, and the rest go to DrawObjCore. DrawObjCore recurses into groups and table
 * cells, applies the item's local matrix, and dispatches to the shape, text or image drawing code.
 * MakeBrush turns fill paints into brushes for both shapes and text, and ImageDest places pictures
 * for image fills and image items alike. RenderPage wraps this into a scaled bitmap. EditChain is
 * shared state: text boxes listed in it are drawn without field resolution.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Collections.Generic;

static class Engine {
    /// <summary>Catene di riquadri collegati in modifica (vista): li' si disegna il testo vivo dell'editor.</summary>
    public static List<TextObj> EditChain;

    /// <summary>
    /// Only the alpha channel is scaled, then rounded and clamped to 0..255; for example A=200
    /// gives 100 at mul 0.5 and 255 at mul 2.
    /// </summary>
    public static Color WithAlpha(Color c, double mul){ return Color.FromArgb((int)Math.Max(0,Math.Min(255,Math.Round(c.A*mul))), c.R, c.G, c.B); }

    // ---------- Fill paint -> Brush ----------
    public static Brush MakeBrush(PaintDef p, RectangleF r, double alpha){
        // Returns a new brush that the caller disposes, or null for None, Image, or a gradient
        // with fewer than two stops; callers check for null.
        if(p.Kind==PaintKind.Solid) return new SolidBrush(WithAlpha(p.C,alpha));
        if((p.Kind==PaintKind.Linear||p.Kind==PaintKind.Radial)&&p.Stops.Count>=2){
            var stops=p.Stops.OrderBy(s=>s.Pos).ToList();
            // A gradient needs a non-zero axis, so a near-empty rectangle falls back to the first
            // stop's solid colour.
            if(r.Width<0.01f||r.Height<0.01f) return new SolidBrush(WithAlpha(stops[0].C,alpha));
            var pos=new List<float>(); var cols=new List<Color>();
            // ColorBlend positions must start at 0 and end at 1, so the first and last colours are
            // repeated at the ends; stops at 0.2 and 0.7 become 0, 0.2, 0.7, 1.
            if(stops[0].Pos>0){ pos.Add(0); cols.Add(WithAlpha(stops[0].C,alpha)); }
            foreach(var s in stops){ pos.Add((float)Math.Max(0,Math.Min(1,s.Pos))); cols.Add(WithAlpha(s.C,alpha)); }
            if(pos[pos.Count-1]<1){ pos.Add(1); cols.Add(cols[cols.Count-1]); }
            // Positions must strictly increase, so duplicates are nudged forward; 0.5, 0.5 becomes
            // 0.5, 0.50001.
            for(int i=1;i<pos.Count;i++) if(pos[i]<=pos[i-1]) pos[i]=Math.Min(1f,pos[i-1]+1e-5f);
            // The nudging can leave the last value just below 1, and the clamping can move the
            // first off 0, so both ends are pinned again.
            pos[pos.Count-1]=1; pos[0]=0;
            if(p.Kind==PaintKind.Linear){
                double rad=p.Angle*Math.PI/180; double cosA=Math.Cos(rad),sinA=Math.Sin(rad);
                // Half the rectangle's extent along the gradient direction, so the colours span it
                // corner to corner; a 100x50 box gives len 50 at 0° and 25 at 90°.
                double len=(Math.Abs(cosA)*r.Width+Math.Abs(sinA)*r.Height)/2.0;
                float cx=r.X+r.Width/2f, cy=r.Y+r.Height/2f;
                var a1=new PointF((float)(cx-cosA*len),(float)(cy-sinA*len));
                var a2=new PointF((float)(cx+cosA*len),(float)(cy+sinA*len));
                return new LinearGradientBrush(a1,a2,cols[0],cols[cols.Count-1]){ InterpolationColors=new ColorBlend(pos.Count){ Positions=pos.ToArray(), Colors=cols.ToArray() } };
            } else {
                float cx=r.X+r.Width/2f, cy=r.Y+r.Height/2f;
                // Scaling by √2 makes the ellipse circumscribe the rectangle, so the corners reach
                // the outer colour.
                float rx=r.Width/2f*1.4142f, ry=r.Height/2f*1.4142f;
                PathGradientBrush pg;
                using(var path=new GraphicsPath()){ path.AddEllipse(cx-rx,cy-ry,rx*2,ry*2); pg=new PathGradientBrush(path){ CenterPoint=new PointF(cx,cy) }; }
                var posB=new List<float>(); var colsB=new List<Color>();
                // PathGradientBrush positions run from the edge (0) to the centre (1), so the
                // stops are reversed and mirrored; a stop at 0.2 lands at 0.8, and the first stop
                // colour sits at the centre.
                for(int i=pos.Count-1;i>=0;i--){ posB.Add(1-pos[i]); colsB.Add(cols[i]); }
                pg.InterpolationColors=new ColorBlend(posB.Count){ Positions=posB.ToArray(), Colors=colsB.ToArray() };
                return pg;
            }
        }
        return null;
    }

    // ---------- page rendering ----------
    public static void DrawPage(Graphics g, Doc doc, Page page, DrawOpts o, bool withMaster=true, bool withBg=true){
        // Runs on every page draw, before any item is drawn.
        ThreadFlow.Update(doc);
        g.SmoothingMode=SmoothingMode.AntiAlias;
        g.InterpolationMode=o.Draft?InterpolationMode.Bilinear:InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode=PixelOffsetMode.HighQuality;
        g.TextRenderingHint=TextRenderingHint.AntiAlias;
        // The background goes first (unless left out), then master items under the page's own items.
        if(withBg) using(var bg=new SolidBrush(page.Bg)) g.FillRectangle(bg,0,0,(float)page.W,(float)page.H);
        // Null when masters are excluded or when MasterOf finds none.
        Page master=withMaster?doc.MasterOf(page):null;
        if(master!=null) foreach(var ob in master.Items) DrawObj(g,doc,ob,1,o);
        foreach(var ob in page.Items) DrawObj(g,doc,ob,1,o);
    }

    public static void DrawObj(Graphics g, Doc doc, Obj ob, double alpha, DrawOpts o){
        if(ob.Hidden) return;
        // Items with effects are handed entirely to FxEngine; DrawObjCore is the path that skips
        // this check.
        if(ob.HasFx){ FxEngine.Draw(g,doc,ob,alpha,o); return; }
        DrawObjCore(g,doc,ob,alpha,o);
    }
    public static void DrawObjCore(Graphics g, Doc doc, Obj ob, double alpha, DrawOpts o){
        if(ob.Hidden) return;
        // Opacity multiplies through nesting: a child at 0.5 inside a group at 0.5 draws at 0.25.
        double a=alpha*ob.Opacity;
        var grp=ob as GroupObj;
        // Groups and tables apply no matrix of their own here; their children go back through
        // DrawObj so their own effects still apply.
        if(grp!=null){ foreach(var k in grp.Kids) DrawObj(g,doc,k,a,o); return; }
        var tbl=ob as TableObj;
        if(tbl!=null){ foreach(var c in tbl.Expand()) DrawObj(g,doc,c,a,o); return; }
        // Restoring in finally puts the transform back even if drawing throws.
        var st=g.Save();
        try {
            // The product is assigned, not multiplied in: libgdiplus misplaces a set clip after MultiplyTransform.
            using(var m=ob.LocalMatrix()){ m.Multiply(g.Transform,MatrixOrder.Append); g.Transform=m; }
            var sh=ob as ShapeObj; var tx=ob as TextObj; var im=ob as ImageObj;
            if(sh!=null) DrawShape(g,doc,sh,a);
            else if(tx!=null) DrawText(g,tx,a,o);
            else if(im!=null) DrawImage(g,doc,im,a);
        } finally { g.Restore(st); }
    }

    public static void FillImage(Graphics g, Doc doc, GraphicsPath gp, double W, double H, PaintDef p, double a){
        Bitmap bmp=doc.GetImage(p.ImgId);
        if(bmp==null){ using(var b=new SolidBrush(Color.FromArgb((int)(70*a),128,128,128))) g.FillPath(b,gp); return; }
        RectangleF dest=ImageDest(W,H,p.Fit,p.Zoom,p.OffX,p.OffY,bmp);
        using(var attr=new ImageAttributes()){
            // Only the alpha row of the colour matrix is changed; at full opacity no matrix is
            // set.
            if(a<0.999) attr.SetColorMatrix(new ColorMatrix{Matrix33=(float)a});
            using(var tb=new TextureBrush(bmp,new RectangleF(0,0,bmp.Width,bmp.Height),attr)){
                // Clamp keeps the picture from repeating beyond its destination rectangle.
                tb.WrapMode=WrapMode.Clamp;
                // Translate then Scale maps bitmap pixel (x,y) to (dest.X + x·sx, dest.Y + y·sy).
                using(var m=new Matrix()){ m.Translate(dest.X,dest.Y); m.Scale(dest.Width/bmp.Width,dest.Height/bmp.Height); tb.Transform=m; }
                g.FillPath(tb,gp);
            }
        }
    }

    public static void DrawShape(Graphics g, Doc doc, ShapeObj s, double a){
        using(var gp=s.GetPath()){
            if(gp.PointCount==0) return;
            RectangleF r=new RectangleF(0,0,(float)s.W,(float)s.H);
            // Lines are never filled, and the fill comes before the stroke so the stroke lies on
            // top.
            if(s.Kind!=ShapeKind.Line && s.Fill.Kind==PaintKind.Image) FillImage(g,doc,gp,s.W,s.H,s.Fill,a);
            else if(s.Kind!=ShapeKind.Line && s.Fill.Kind!=PaintKind.None){ using(var br=MakeBrush(s.Fill,r,a)) if(br!=null) g.FillPath(br,gp); }
            if(s.Stroke.Active){
                // The stroke paint uses the same rectangle as the fill, so gradients on both line
                // up.
                using(var br=MakeBrush(s.Stroke.P,r,a)){ if(br!=null) using(var pen=MakePen(s.Stroke,br)) g.DrawPath(pen,gp); }
            }
        }
    }

    public static Pen MakePen(StrokeStyle st, Brush br){
        var pen=new Pen(br,(float)st.W);
        pen.StartCap=pen.EndCap=st.Cap==1?LineCap.Round:(st.Cap==2?LineCap.Square:LineCap.Flat);
        pen.DashCap=st.Cap==1?DashCap.Round:DashCap.Flat;
        pen.LineJoin=st.Join==1?LineJoin.Round:(st.Join==2?LineJoin.Bevel:LineJoin.MiterClipped);
        pen.MiterLimit=10;
        float[] da=st.DashArray();
        // GDI+ dash lengths are multiples of the pen width, so each length is divided by the
        // width; dash 6 at width 2 becomes 3. The 0.01 floors avoid zero entries and division by
        // zero.
        if(da!=null) pen.DashPattern=da.Select(v=>(float)Math.Max(0.01,v/Math.Max(0.01,st.W))).ToArray();
        return pen;
    }

    public static void DrawText(Graphics g, TextObj t, double a, DrawOpts o){
        // Boxes in EditChain show their raw text; all others have fields resolved with the page
        // number and count.
        string src=(EditChain!=null && EditChain.Contains(t))?t.ShownText:TextLayout.Resolve(t.ShownText,o.PageNo,o.PageCount);
        TextLayout lay=TextLayout.Compute(t,src);
        foreach(var part in TextLayout.Parts(t,lay)){
            var gp=part.Path;
            try {
                if(gp.PointCount>0){
                    // The gradient rectangle is at least as tall as the laid-out text, so
                    // overflowing lines continue the gradient.
                    using(var br=MakeBrush(part.Fill,new RectangleF(0,0,(float)t.W,(float)Math.Max(t.H,lay.Height)),a))
                        if(br!=null) g.FillPath(br,gp);
                }
            } finally { if(gp!=null) gp.Dispose(); }
        }
    }

    public static void DrawImage(Graphics g, Doc doc, ImageObj im, double a){
        Bitmap bmp=doc.GetImage(im.ImgId);
        RectangleF clip=new RectangleF(0,0,(float)im.W,(float)im.H);
        if(bmp==null){
            using(var b=new SolidBrush(Color.FromArgb(40,128,128,128))) g.FillRectangle(b,clip);
            using(var p=new Pen(Color.Gray)) g.DrawRectangle(p,0,0,clip.Width,clip.Height);
            return;
        }
        RectangleF dest=ImageDest(im, bmp);
        var st=g.Save();
        // Clipping to the item's bounds crops pictures that are zoomed, offset or fitted to cover.
        g.SetClip(clip,CombineMode.Intersect);
        using(var attr=new ImageAttributes()){
            if(a<0.999) attr.SetColorMatrix(new ColorMatrix{Matrix33=(float)a});
            // TileFlipXY keeps resampling at the bitmap's borders from blending in transparent
            // pixels.
            attr.SetWrapMode(WrapMode.TileFlipXY);
            // The transform maps the bitmap's pixels onto dest and the picture is drawn unscaled:
            // libgdiplus draws only part of a scaled three-point DrawImage.
            using(var m=new Matrix(dest.Width/bmp.Width,0,0,dest.Height/bmp.Height,dest.X,dest.Y)){ m.Multiply(g.Transform,MatrixOrder.Append); g.Transform=m; }
            g.DrawImage(bmp,new Rectangle(0,0,bmp.Width,bmp.Height),0,0,bmp.Width,bmp.Height,GraphicsUnit.Pixel,attr);
        }
        // Restores both the transform and the clip.
        g.Restore(st);
    }
    public static RectangleF ImageDest(ImageObj im, Bitmap bmp){ return ImageDest(im.W,im.H,im.Fit,im.Zoom,im.OffX,im.OffY,bmp); }
    public static RectangleF ImageDest(double W, double H, int fit, double zoom, double offX, double offY, Bitmap bmp){
        double iw=bmp.Width, ih=bmp.Height;
        // Fit 0 stretches and ignores zoom and offsets, fit 1 contains, and any other value
        // covers. For a 200x100 box and a 400x400 image, contain gives 100x100 at (50,0) and cover
        // gives 200x200 at (0,-50). Offsets are fractions of the box size.
        if(fit==0) return new RectangleF(0,0,(float)W,(float)H);
        double sc=fit==1? Math.Min(W/iw,H/ih) : Math.Max(W/iw,H/ih);
        sc*=Math.Max(0.05,zoom);
        double dw=iw*sc,dh=ih*sc;
        return new RectangleF((float)((W-dw)/2+offX*W),(float)((H-dh)/2+offY*H),(float)dw,(float)dh);
    }

    // ---------- bitmap + preview ----------
    public static Bitmap RenderPage(Doc doc, Page page, double scale, DrawOpts o, bool transparentBg=false){
        // Each side is rounded and kept at least 1 pixel.
        int w=(int)Math.Max(1,Math.Round(page.W*scale)), h=(int)Math.Max(1,Math.Round(page.H*scale));
        var bmp=new Bitmap(w,h,PixelFormat.Format32bppPArgb);
        using(var g=Graphics.FromImage(bmp)){
            // Scaling first lets DrawPage work in page units; the caller owns the returned bitmap.
            g.ScaleTransform((float)scale,(float)scale);
            // With transparentBg the background fill is skipped, so the new bitmap stays
            // transparent.
            DrawPage(g,doc,page,o,true,!transparentBg);
        }
        return bmp;
    }
}
