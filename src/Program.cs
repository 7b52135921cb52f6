/*
 * Entry point. It installs a resolver that loads the BrotliSharpLib assembly from an embedded
 * resource, sets up WinForms rendering, then checks args[0] against a chain of switches. Each
 * switch does its work without the main message loop, writes results to files named from the
 * remaining arguments (for most, the exception text on failure too), and returns. Several switches
 * build a DesignForm off-screen and reach its non-public members by reflection to drive it
 * directly. With no matching switch, a license check gates a normal start: a splash is shown, the
 * main form is created and run, and the splash closes about 1.4 s after startup.
 */
using System;
using System.IO;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Hooked before anything else runs, so the resolver is in place whenever the runtime fails
        // to find that assembly on its own.
        AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
        {
            // Any other name returns null, which leaves the runtime's usual failure in place.
            if (!e.Name.StartsWith("BrotliSharpLib")) return null;
            using (var st = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("BrotliSharpLib.dll"))
            {
                if (st == null) return null;
                // The resource bytes are read into memory and loaded with Assembly.Load, so the
                // library needs no file on disk.
                byte[] d = new byte[st.Length]; st.Read(d, 0, d.Length);
                return System.Reflection.Assembly.Load(d);
            }
        };
        // Both calls must come before any window is created, since
        // SetCompatibleTextRenderingDefault throws once one exists; this is why they precede every
        // switch that opens a form.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // --selftest PATH writes any exception to PATH.err, and the program exits whether the run
        // succeeds or not.
        if (args.Length >= 2 && args[0] == "--selftest") { try { SelfTest.Run(args[1]); } catch (Exception ex) { File.WriteAllText(args[1] + ".err", ex.ToString()); } return; }
        // --make-scen PATH saves a one-page document with a text box and a generated image. Unlike
        // the other switches it has no try block, so nothing is written on failure.
        if (args.Length >= 2 && args[0] == "--make-scen")
        {
            // d.Pages[0] is read straight after construction, so a new Doc comes with a first page
            // here.
            var d = new Doc();
            var p = d.Pages[0];
            var t = new TextObj { Text = "Testo di prova", X = 100, Y = 100, W = 200, H = 60, Size = 20, AutoH = false };
            // AssignIds runs on each object before it joins the page, the same order ImportPlacer
            // keeps.
            d.AssignIds(t); p.Items.Add(t);
            using (var bmp = new System.Drawing.Bitmap(400, 200))
            {
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    // The gradient runs from orange-red to royal blue at 20 degrees across the
                    // whole 400x200 bitmap. The white circle of diameter 100 is centred at (200,
                    // 100).
                    using (var lb = new System.Drawing.Drawing2D.LinearGradientBrush(
                        new System.Drawing.Rectangle(0, 0, 400, 200),
                        System.Drawing.Color.OrangeRed, System.Drawing.Color.RoyalBlue, 20))
                        g.FillRectangle(lb, 0, 0, 400, 200);
                    g.FillEllipse(System.Drawing.Brushes.White, 150, 50, 100, 100);
                }
                using (var ms = new MemoryStream())
                {
                    // The bitmap is stored as PNG bytes through AddImage, and the id it returns
                    // links the ImageObj to that image.
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    var im = new ImageObj { X = 100, Y = 300, W = 200, H = 120,
                        Fit = FitMode.Fill, ImgId = d.AddImage(ms.ToArray()) };
                    d.AssignIds(im); p.Items.Add(im);
                }
            }
            d.Save(args[1]);
            return;
        }

        // --selftest-idml IN OUT opens an IDML file and writes OUT.txt plus one OUT_N.png per
        // page, with N counting from 1.
        if (args.Length >= 3 && args[0] == "--selftest-idml")
        {
            try
            {
                var f = new DesignForm(new string[0]);
                // At (-5000, -5000) the form stays off-screen, while Show and DoEvents still
                // create it and process its pending messages.
                f.Location = new System.Drawing.Point(-5000, -5000);
                f.Show(); System.Windows.Forms.Application.DoEvents();
                // apertura del documento senza passare dai menu e dalle finestre modali
                var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
                // OpenIdmlDocument is non-public, so it is looked up with the Instance and
                // NonPublic flags and invoked directly, bypassing menus and dialogs.
                f.GetType().GetMethod("OpenIdmlDocument", flags)
                    .Invoke(f, new object[] { args[1] });
                var info = new System.Text.StringBuilder();
                info.AppendLine(f.Text);
                // status is read by reflection and cast to Control; its Text is appended after the
                // page lines.
                var stF = f.GetType().GetField("status", flags);
                for (int i = 0; i < f.Doc.Pages.Count; i++)
                {
                    var pg = f.Doc.Pages[i];
                    // Each page line gives the size with up to two decimals and every item as
                    // TypeName(X,Y,WxH) rounded to whole units, e.g. TextObj(100,100,200x60).
                    info.AppendLine("pagina " + (i + 1) + " " + pg.W.ToString("0.##") + "x" + pg.H.ToString("0.##")
                        + ": " + string.Join(", ", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(pg.Items,
                            o => o.GetType().Name + "(" + o.X.ToString("0") + "," + o.Y.ToString("0") + "," + o.W.ToString("0")
                            + "x" + o.H.ToString("0") + ")"))));
                    // Pages render at scale 1, with page number and count passed in DrawOpts. The
                    // finally disposes each bitmap even if Save throws.
                    var bmp = Engine.RenderPage(f.Doc, pg, 1, new DrawOpts { PageNo = i + 1, PageCount = f.Doc.Pages.Count }, false);
                    try { bmp.Save(args[2] + "_" + (i + 1) + ".png"); } finally { bmp.Dispose(); }
                }
                // On failure the exception text goes to OUT.txt, the same file that holds the
                // report on success.
                File.WriteAllText(args[2] + ".txt", info.ToString() + ((Control)stF.GetValue(f)).Text);
            }
            catch (Exception ex) { File.WriteAllText(args[2] + ".txt", ex.ToString()); }
            return;
        }
        // --selftest-sync differs from its neighbours: an exception overwrites args[1] itself
        // instead of going to args[1].err.
        if (args.Length >= 2 && args[0] == "--selftest-sync")
        {
            try { FrameSyncSelfTest.Run(args[1]); }
            catch (Exception ex) { File.WriteAllText(args[1], ex.ToString()); }
            return;
        }
        // The plain switches from here on share one pattern: the test class gets args[1], and any
        // exception is written to args[1].err.
        if (args.Length >= 2 && args[0] == "--selftest-spread")
        {
            try { SpreadSelfTest.Run(args[1]); }
            catch (Exception ex) { File.WriteAllText(args[1] + ".err", ex.ToString()); }
            return;
        }
        if (args.Length >= 2 && args[0] == "--selftest-thread")
        {
            try { ThreadSelfTest.Run(args[1]); }
            catch (Exception ex) { File.WriteAllText(args[1] + ".err", ex.ToString()); }
            return;
        }
        // --selftest-font takes two paths and writes its error file next to the second.
        if (args.Length >= 3 && args[0] == "--selftest-font")
        {
            try { FontSelfTest.Run(args[1], args[2]); }
            catch (Exception ex) { File.WriteAllText(args[2] + ".err", ex.ToString()); }
            return;
        }
        if (args.Length >= 2 && args[0] == "--selftest-fx")
        {
            try { FxSelfTest.Run(args[1]); }
            catch (Exception ex) { File.WriteAllText(args[1] + ".err", ex.ToString()); }
            return;
        }
        if (args.Length >= 2 && args[0] == "--selftest-master")
        {
            try { MasterSelfTest.Run(args[1]); }
            catch (Exception ex) { File.WriteAllText(args[1] + ".err", ex.ToString()); }
            return;
        }
        if (args.Length >= 2 && args[0] == "--selftest-table")
        {
            try { TableSelfTest.Run(args[1]); }
            catch (Exception ex) { File.WriteAllText(args[1] + ".err", ex.ToString()); }
            return;
        }
        if (args.Length >= 2 && args[0] == "--selftest-table2")
        {
            try { TableSelfTest2.Run(args[1]); }
            catch (Exception ex) { File.WriteAllText(args[1] + ".err", ex.ToString()); }
            return;
        }
        if (args.Length >= 2 && args[0] == "--selftest-para")
        {
            try { ParaSelfTest.Run(args[1]); }
            catch (Exception ex) { File.WriteAllText(args[1] + ".err", ex.ToString()); }
            return;
        }
        if (args.Length >= 2 && args[0] == "--selftest-fx2")
        {
            try { FxSelfTest2.Run(args[1]); }
            catch (Exception ex) { File.WriteAllText(args[1] + ".err", ex.ToString()); }
            return;
        }
        if (args.Length >= 2 && args[0] == "--selftest-edit")
        {
            try { EditTest.Run(args[1]); }
            catch (Exception ex) { File.WriteAllText(args[1] + ".err", ex.ToString()); }
            return;
        }
        if (args.Length >= 2 && args[0] == "--selftest-ui2")
        {
            try { UiTest2.Run(args[1]); }
            catch (Exception ex) { File.WriteAllText(args[1] + ".err", ex.ToString()); }
            return;
        }
        if (args.Length >= 2 && args[0] == "--selftest-rich")
        {
            try { RichTextSelfTest.Run(args[1]); }
            catch (Exception ex) { File.WriteAllText(args[1] + ".err", ex.ToString()); }
            return;
        }
        if (args.Length >= 2 && args[0] == "--selftest-imgfill")
        {
            try { SelfTestImgFill.Run(args[1]); }
            catch (Exception ex) { File.WriteAllText(args[1] + ".err", ex.ToString()); }
            return;
        }
        if (args.Length >= 2 && args[0] == "--selftest-ui")
        {
            try { UiTest.Run(args[1]); }
            catch (Exception ex) { File.WriteAllText(args[1] + ".err", ex.ToString()); }
            return;
        }
        if (args.Length >= 2 && args[0] == "--selftest-undo")
        {
            try { UndoSelfTest.Run(args[1]); }
            catch (Exception ex) { File.WriteAllText(args[1] + ".err", ex.ToString()); }
            return;
        }
        if (args.Length >= 2 && args[0] == "--selftest-layout")
        {
            try { LayoutSelfTest.Run(args[1]); }
            catch (Exception ex) { File.WriteAllText(args[1] + ".err", ex.ToString()); }
            return;
        }
        if (args.Length >= 2 && args[0] == "--selftest-scroll")
        {
            try { ScrollSelfTest.Run(args[1]); }
            catch (Exception ex) { File.WriteAllText(args[1] + ".err", ex.ToString()); }
            return;
        }
        if (args.Length >= 2 && args[0] == "--selftest-alt-drag")
        {
            try { AltDragSelfTest.Run(args[1]); }
            catch (Exception ex) { File.WriteAllText(args[1] + ".err", ex.ToString()); }
            return;
        }
        if (args.Length >= 2 && args[0] == "--selftest-guides")
        {
            try { GuideSelfTest.Run(args[1]); }
            catch (Exception ex) { File.WriteAllText(args[1] + ".err", ex.ToString()); }
            return;
        }
        if (args.Length >= 2 && args[0] == "--selftest-page-delete")
        {
            try { PageDeleteSelfTest.Run(args[1]); }
            catch (Exception ex) { File.WriteAllText(args[1] + ".err", ex.ToString()); }
            return;
        }
        // --selftest-splash draws the splash form into a bitmap of its own size and saves it to
        // args[1].
        if (args.Length >= 2 && args[0] == "--selftest-splash")
        {
            try
            {
                var spl = new SplashForm();
                spl.Location = new System.Drawing.Point(-5000, -5000);
                spl.Show(); Application.DoEvents();
                using (var bmp = new System.Drawing.Bitmap(spl.Width, spl.Height))
                { spl.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, spl.Width, spl.Height)); bmp.Save(args[1]); }
                spl.Dispose();
            }
            catch (Exception ex) { File.WriteAllText(args[1] + ".err", ex.ToString()); }
            return;
        }
        // --selftest-tween OUTCSS OUTTXT writes the CSS to OUTCSS, the report to OUTTXT, and the
        // rendered frames to OUTTXT.0.png, .1.png and .2.png.
        if (args.Length >= 3 && args[0] == "--selftest-tween")
        {
            // prova del blend: dati due fotogrammi costruiti a mano, salvo i valori intermedi
            // calcolati con Tween.Blend e rendo i primi intermedi via Engine a fini visivi
            try
            {
                var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
                var sb = new System.Text.StringBuilder();
                var f = new DesignForm(new string[0]);
                f.Location = new System.Drawing.Point(-5000, -5000);
                f.Show(); System.Windows.Forms.Application.DoEvents();
                // Anim is on with 25 fps and an EndHold of 300. The default page is cleared so
                // that p1 becomes page 0.
                var d = new Doc(); d.Pages.Clear(); d.Anim = true; d.EndHold = 300; d.Fps = 25;
                // Zero margins and UseMaster false leave the frame with only its own items.
                var p1 = new Page { W = 400, H = 200, MTop = 0, MBottom = 0, MLeft = 0, MRight = 0,
                    UseMaster = false, Bg = System.Drawing.Color.FromArgb(30, 30, 30) };
                p1.Items.Add(new ShapeObj { Kind = ShapeKind.Rect, X = 20, Y = 60, W = 80, H = 80,
                    Fill = PaintDef.Solid(System.Drawing.Color.Red), Stroke = new StrokeStyle { P = PaintDef.None(), W = 0 } });
                var tx = new TextObj { Text = "ciao", X = 20, Y = 10, W = 120, H = 30, Size = 20, Fill = PaintDef.Solid(System.Drawing.Color.White) };
                p1.Items.Add(tx);
                p1.Items.Add(new ShapeObj { Kind = ShapeKind.Rect, X = 200, Y = 150, W = 60, H = 40, Radius = 0,
                    Fill = PaintDef.Solid(System.Drawing.Color.Orange), Stroke = new StrokeStyle { P = PaintDef.None(), W = 0 } });
                d.Pages.Add(p1);
                foreach (var o in p1.Items) d.AssignIds(o);
                // Doc is set by reflection both on the form and on the object in its cv field
                // before AddPage, and the new frame is then read from d.Pages[1].
                f.GetType().GetField("Doc", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).SetValue(f, d);
                var cvF = f.GetType().GetField("cv", flags);
                var cv = cvF.GetValue(f);
                cv.GetType().GetField("Doc").SetValue(cv, d);
                f.AddPage();                                 // duplica p1 legando gli oggetti
                var p2 = d.Pages[1];
                // Between the frames, only the first shape changes: X goes from 20 to 280, W from
                // 80 to 100, it turns 90 degrees and goes from red to blue. The third item gets a
                // corner radius of 25, and p2 gets Dt 2000 and Ease 4.
                var s2 = (ShapeObj)p2.Items[0]; s2.X = 280; s2.W = 100; s2.Rot = 90; s2.Fill = PaintDef.Solid(System.Drawing.Color.Blue);
                p2.Dt = 2000; p2.Ease = 4;
                ((ShapeObj)p2.Items[2]).Radius = 25;
                // Checks that the two frame copies share a Link while keeping separate Ids.
                sb.AppendLine("link0=" + p1.Items[0].Link + " link1=" + s2.Link + " idDiversi=" + (p1.Items[0].Id != s2.Id));
                // Each sample blends p1 toward p2 at u and reports the first ShapeObj found, with
                // its fill given as the red and blue channels.
                foreach (double u in new double[] { 0, .25, .5, .75, 1 })
                {
                    var bl = Tween.Blend(p1, p2, u);
                    var rc = (ShapeObj)System.Linq.Enumerable.First(bl.Items, o => o is ShapeObj);
                    sb.AppendLine("u=" + u + " x=" + rc.X.ToString("0.0") + " w=" + rc.W.ToString("0.0")
                        + " rot=" + rc.Rot.ToString("0.0") + " fill=" + rc.Fill.C.R + "," + rc.Fill.C.B);
                }
                // Ease is sampled for modes 1 to 4 at 0.25 and 0.5, to three decimals each.
                sb.AppendLine("ease: " + string.Join(" ", System.Linq.Enumerable.Select(new[] { 1, 2, 3, 4 },
                    mo => "m" + mo + "(0.25)=" + Tween.Ease(mo, 0.25).ToString("0.000") + " (0.5)=" + Tween.Ease(mo, 0.5).ToString("0.000"))));
                string css = AnimCss.Write(d, false, out string cssNote);
                // UTF8Encoding(false) writes the file without a byte order mark.
                File.WriteAllText(args[1], css, new System.Text.UTF8Encoding(false));
                long tot; double nfps;
                // The plan line gives the slice count, the slices with Key >= 0, the loop length,
                // the fps, the note from AnimCss.Write and the CSS file size.
                var slices = AnimSvg.Plan(d, out tot, out nfps);
                sb.AppendLine("piano: fette=" + slices.Count + " chiave=" + System.Linq.Enumerable.Count(slices, x => x.Key >= 0)
                    + " giro=" + tot + " fps=" + nfps.ToString("0") + " nota=" + cssNote + " byte=" + new FileInfo(args[1]).Length);
                // ri-apro il CSS nell'app e confronto i fotogrammi
                f.GetType().GetField("dirty", flags).SetValue(f, false);
                // The CSS written above is read back through OpenSvgDocument, and d2 is then taken
                // from f.Doc.
                typeof(DesignForm).GetMethod("OpenSvgDocument", flags).Invoke(f, new object[] { args[1] });
                var d2 = f.Doc;
                // linkUguale compares the Link of the second item on the first two frames. It is
                // false when either frame has fewer than two items.
                sb.AppendLine("riaperto: anim=" + d2.Anim + " fotogrammi=" + d2.Pages.Count + " dt=" + string.Join(",", System.Linq.Enumerable.Select(d2.Pages, q => q.Dt))
                    + " ease=" + string.Join(",", System.Linq.Enumerable.Select(d2.Pages, q => q.Ease)) + " fps=" + d2.Fps + " hold=" + d2.EndHold
                    + " linkUguale=" + (d2.Pages[0].Items.Count > 1 && d2.Pages[1].Items.Count > 1 && d2.Pages[0].Items[1].Link == d2.Pages[1].Items[1].Link));
                int n3 = 0;
                foreach (double u in new double[] { 0, .5, 1 })
                {
                    // These renders use the hand-built p1 and p2 in d, not the reopened d2.
                    var bm = Engine.RenderPage(d, Tween.Blend(p1, p2, u), 1, new DrawOpts(), false);
                    try { bm.Save(args[2] + "." + (n3++) + ".png"); } finally { bm.Dispose(); }
                }
                File.WriteAllText(args[2], sb.ToString());
                f.Dispose();
            }
            catch (Exception ex) { File.WriteAllText(args[2] + ".err", ex.ToString()); }
            return;
        }
        // --selftest-anim OUTCSS OUTTXT builds three 200x100 frames, each with one 60x60 square.
        // The square moves right 40 units per frame (X at 20, 60, 100) and goes red, lime, blue;
        // the middle frame lasts 300, the others 700.
        if (args.Length >= 3 && args[0] == "--selftest-anim")
        {
            try
            {
                var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
                var f = new DesignForm(new string[0]);
                f.Location = new System.Drawing.Point(-5000, -5000);
                f.Show(); Application.DoEvents();
                var d = new Doc();
                d.Pages.Clear();
                d.Anim = true; d.EndHold = 400;                
                var cols = new System.Drawing.Color[] { System.Drawing.Color.Red, System.Drawing.Color.Lime, System.Drawing.Color.Blue };
                for (int i = 0; i < 3; i++)
                {
                    var p = new Page { W = 200, H = 100, MTop = 0, MBottom = 0, MLeft = 0, MRight = 0, UseMaster = false,
                        Dt = i == 1 ? 300 : 700, Bg = System.Drawing.Color.FromArgb(34, 34, 34) };
                    p.Items.Add(new ShapeObj { Kind = ShapeKind.Rect, X = 20 + i * 40, Y = 20, W = 60, H = 60,
                        Fill = PaintDef.Solid(cols[i]), Stroke = new StrokeStyle { P = PaintDef.None(), W = 0 } });
                    d.Pages.Add(p);
                }
                // Each frame's square gets its ids from its own AssignIds call.
                d.AssignIds(d.Pages[0].Items[0]); d.AssignIds(d.Pages[1].Items[0]); d.AssignIds(d.Pages[2].Items[0]);
                File.WriteAllText(args[1], AnimCss.Write(d, false, out _), new System.Text.UTF8Encoding(false));
                typeof(DesignForm).GetMethod("OpenSvgDocument", flags).Invoke(f, new object[] { args[1] });
                var d2 = f.Doc;
                // The values from Starts and tot2 go into the report with the reopened page size,
                // the item count per frame and the form title.
                var starts = AnimSvg.Starts(d2, out long tot2);
                File.WriteAllText(args[2], "anim=" + d2.Anim + "; fotogrammi=" + d2.Pages.Count + "; dt=" + string.Join(",", System.Linq.Enumerable.Select(d2.Pages, q => q.Dt))
                    + "; hold=" + d2.EndHold + "; pagina=" + d2.Pages[0].W.ToString("0.#") + "x" + d2.Pages[0].H.ToString("0.#")
                    + "; oggetti=" + string.Join(",", System.Linq.Enumerable.Select(d2.Pages, q => q.Items.Count)) + "; inizi=" + string.Join(",", starts) + "; giro=" + tot2
                    + "; titolo=" + f.Text);

                f.SelectPage(1);
                f.AddPage();
                var pS = d2.Pages[1]; var pN = d2.Pages[2];
                // sameLink holds only if both frames have the same item count and every pair
                // matches in X, Y, W and H while having different Ids.
                bool sameLink = pS.Items.Count == pN.Items.Count && System.Linq.Enumerable.All(System.Linq.Enumerable.Zip(pS.Items, pN.Items, (x, y) => x.X == y.X && x.Y == y.Y && x.W == y.W && x.H == y.H && x.Id != y.Id)
                    , v => v);
                File.AppendAllText(args[2], "; nuovoFotogramma: pagine=" + d2.Pages.Count + " stessiElementiStessaPosizione=" + sameLink + " dt=" + pN.Dt);

                // anteprima compatta in finestra fantasma, preview in memoria, screenshot, chiudo
                var pf = new AnimPreviewForm(d2);
                // The preview gets 450 ms and two rounds of DoEvents before its screenshot is
                // saved to OUTTXT.png. The finally disposes it even if drawing fails.
                try
                {
                    pf.Location = new System.Drawing.Point(-5000, -5000);
                    pf.Show(); Application.DoEvents();
                    System.Threading.Thread.Sleep(450);
                    Application.DoEvents();
                    using (var bmp = new System.Drawing.Bitmap(pf.Width, pf.Height))
                    { pf.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, pf.Width, pf.Height)); bmp.Save(args[2] + ".png"); }
                }
                finally { pf.Dispose(); }
                f.Dispose();
            }
            catch (Exception ex) { File.WriteAllText(args[2] + ".err", ex.ToString()); }
            return;
        }
        // --selftest-newdoc OUT [custom] arms a 700 ms timer that looks for a form titled "Nuovo
        // documento" while NewDoc runs. OUT.ok then records the document's Anim flag and page
        // count.
        if (args.Length >= 2 && args[0] == "--selftest-newdoc")
        {
            try
            {
                var f = new DesignForm(new string[0]);
                f.Location = new System.Drawing.Point(-5000, -5000);
                f.Show(); Application.DoEvents();
                var tm = new System.Windows.Forms.Timer { Interval = 700 };
                tm.Tick += (s2, e2) =>
                {
                    // Stopped first so the handler acts only once.
                    tm.Stop();
                    foreach (System.Windows.Forms.Form frm in System.Windows.Forms.Application.OpenForms)
                    {
                        // Skips the main form and any form with another title.
                        if (frm == f || frm.Text != "Nuovo documento") continue;
                        frm.Location = new System.Drawing.Point(-5000, -5000);
                        if (args.Length < 3) ((System.Action<bool>)frm.Tag)(true);   // Crea
                        // With "custom", a grandchild DropBtn holding 7 items is set to index 6,
                        // and the delegate in its non-public Changed field is invoked through
                        // reflection.
                        if (args.Length >= 3 && args[2] == "custom") { foreach (System.Windows.Forms.Control g0 in frm.Controls) foreach (System.Windows.Forms.Control g in g0.Controls) {
                            var dd = g as DropBtn; if (dd != null && dd.Items.Count == 7) { dd.Index = 6; ((System.EventHandler)typeof(DropBtn).GetField("Changed", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(dd))?.Invoke(dd, EventArgs.Empty); } } }
                        // The DoEvents calls let pending messages run before the control tree is
                        // dumped to OUT.dbg. The dump has one line per top-level control, listing
                        // each child's type, visibility and text.
                        Application.DoEvents(); Application.DoEvents();
                        string dbgNd = "";
                        foreach (System.Windows.Forms.Control gh in frm.Controls) { dbgNd += "[" + gh.GetType().Name + " v=" + gh.Visible + "]"; foreach (System.Windows.Forms.Control gu in gh.Controls) { dbgNd += " " + gu.GetType().Name + ":" + gu.Visible + ":" + gu.Text; } dbgNd += "\r\n"; }
                        File.WriteAllText(args[1] + ".dbg", dbgNd);
                        { var bmp2 = new System.Drawing.Bitmap(frm.Width, frm.Height); frm.DrawToBitmap(bmp2, new System.Drawing.Rectangle(0, 0, frm.Width, frm.Height)); bmp2.Save(args[1]); bmp2.Dispose(); }
                        frm.Close(); break;   // closing changes OpenForms (Mono), so the loop ends here
                    }
                };
                // Started before NewDoc is invoked, so the tick can fire from the message loop
                // during that call.
                tm.Start();
                f.GetType().GetMethod("NewDoc", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(f, null);
                File.AppendAllText(args[1] + ".ok", "anim=" + f.Doc.Anim + " pagine=" + f.Doc.Pages.Count);
                f.Dispose();
            }
            catch (Exception ex) { File.WriteAllText(args[1] + ".err", ex.ToString()); }
            return;
        }

        // --selftest-svg IN OUT opens IN as a document, saves it to OUT with SaveSvg, and writes
        // OUT.png and OUT.ok.
        if (args.Length >= 3 && args[0] == "--selftest-svg")
        {
            // importa un .svg come documento, lo salva e ne conferma la leggibilita'
            try
            {
                var f = new DesignForm(new string[0]);
                f.Location = new System.Drawing.Point(-5000, -5000);
                f.Show(); Application.DoEvents();
                var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
                f.GetType().GetMethod("OpenSvgDocument", flags).Invoke(f, new object[] { args[1] });
                var pg = f.Doc.Pages[0];
                string info = "pagine=" + f.Doc.Pages.Count + "; pagina=" + pg.W.ToString("0.#") + "x" + pg.H.ToString("0.#")
                    + "; oggetti=" + pg.Items.Count + "; tipi=" + string.Join(",", System.Linq.Enumerable.Select(pg.Items, i => i.GetType().Name));
                var save = f.GetType().GetMethod("SaveSvg", flags);
                // SaveSvg's bool result is reported as salvato, next to OUT's size in bytes and
                // the form title.
                bool ok = (bool)save.Invoke(f, new object[] { args[2] });
                // screenshot per il controllo visivo
                var bmp0 = new System.Drawing.Bitmap(f.Width, f.Height);
                f.DrawToBitmap(bmp0, new System.Drawing.Rectangle(0, 0, f.Width, f.Height));
                bmp0.Save(args[2] + ".png"); bmp0.Dispose();
                File.WriteAllText(args[2] + ".ok", info + "; salvato=" + ok + "; byte=" + new System.IO.FileInfo(args[2]).Length + "; titolo=" + f.Text);
                f.Dispose();
            }
            catch (Exception ex) { File.WriteAllText(args[2] + ".err", ex.ToString()); }
            return;
        }
        // --selftest-pdfedit IN OUT imports a PDF as editable objects, then saves the document to
        // OUT and a PDF export to OUT.pdf.
        if (args.Length >= 3 && args[0] == "--selftest-pdfedit")
        {
            try
            {
                var f = new DesignForm(new string[0]);
                f.Location = new System.Drawing.Point(-5000, -5000);
                f.Show(); Application.DoEvents();
                f.ImportPdfEditable(args[1], false);
                // Counts items across all pages.
                int objs = System.Linq.Enumerable.Sum(f.Doc.Pages, p => p.Items.Count);
                // With no page or no object, an exception is thrown so the outcome lands in
                // OUT.err.
                if (f.Doc.Pages.Count < 1 || objs < 1) throw new Exception("Il PDF non ha prodotto oggetti modificabili.");
                f.Doc.Save(args[2]);
                PdfOut.Write(f.Doc, args[2] + ".pdf", new PdfOptions { Title = "PDF reimportato" });
                int trasparentiNativi = 0;
                // Counts images whose top-left pixel is not fully opaque, skipping any ImgId for
                // which GetImage returns null.
                foreach (var pg in f.Doc.Pages) foreach (var im in System.Linq.Enumerable.OfType<ImageObj>(pg.Items))
                {
                    var m = f.Doc.GetImage(im.ImgId);
                    if (m != null && m.GetPixel(0, 0).A < 255) trasparentiNativi++;
                }
                File.WriteAllText(args[2] + ".ok", "pagine=" + f.Doc.Pages.Count + "; oggetti=" + objs
                    + "; immagini_con_angolo_trasparente=" + trasparentiNativi);
                f.Dispose();
            }
            catch (Exception ex) { File.WriteAllText(args[2] + ".err", ex.ToString()); }
            return;
        }

        // A failed license check ends the program before any window opens.
        if (!NiceLicense.Check("design", "ObnoVik")) return;
        // mostro la finestra di benvenuto
        SplashForm sp = null;
        // If the splash fails to open, the error is ignored and startup goes on without it.
        try { sp = new SplashForm(); sp.Show(); Application.DoEvents(); } catch { }
        var mainForm = new DesignForm(args);
        var started = DateTime.Now;
        mainForm.Shown += (s, e) =>
        {
            if (sp != null)
            {
                // The splash stays about 1400 ms from start, and at least 50 ms after Shown. If
                // the main form shows after 600 ms the timer waits 800 ms; if it shows after 2000
                // ms it waits 50.
                var t = new Timer { Interval = Math.Max(50, 1400 - (int)(DateTime.Now - started).TotalMilliseconds) };
                // The timer stops itself so the splash is closed only once.
                t.Tick += (s2, e2) => { t.Stop(); sp.Close(); };
                t.Start();
            }
        };
        // Runs the message loop until the main form closes.
        Application.Run(mainForm);
    }
}
