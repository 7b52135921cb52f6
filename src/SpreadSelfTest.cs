/*
 * Drives the editor window's side-by-side page view on a six-page document. It checks which page
 * is paired with the current one, how the view shifts between pages, and that a click on the left
 * page selects there. It also checks that dragging an object past the page edge moves it to the
 * next page, and that the collapsed strip's page box jumps to a typed page. Private members of the
 * form, canvas and strip are reached through reflection, and DoEvents follows each change so the
 * controls settle before they are read. Results with expected values go to the report file, with
 * window snapshots saved as PNG beside it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

// Prova isolata della vista affiancata: pagine con bordi distinti, clic su
// ciascuna metà, scorrimento.
internal static class SpreadSelfTest {
    /// <summary>
    /// Returns a private instance field cast to T; an unknown name makes GetField return null and
    /// the call throw a NullReferenceException.
    /// </summary>
    private static T Field<T>(object target, string name) where T : class {
        return (T)target.GetType().GetField(name,
            BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
    }

    public static void Run(string file) {
        StringBuilder report = new StringBuilder();
        using (DesignForm form = new DesignForm(new string[0])) {
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(-5000, -5000);
            form.Size = new Size(1500, 900);
            form.Show();
            Application.DoEvents();
            DesignCanvas cv = Field<DesignCanvas>(form, "cv");
            PageStrip strip = Field<PageStrip>(form, "strip");
            Doc doc = form.Doc;
            // sei pagine di colore diverso
            Color[] cols = { Color.OrangeRed, Color.SteelBlue, Color.SeaGreen,
                             Color.Goldenrod, Color.MediumPurple, Color.Teal };
            // The form's own document is emptied and refilled in place, then the strip is reset
            // with ClearAll and page 0 selected before spread mode is switched on.
            doc.Pages.Clear();
            for (int i = 0; i < 6; i++) {
                // Every page is 400x560, and each rectangle starts 10 units further right than the
                // one before, so the pages differ in position as well as colour.
                Page pg = new Page { W = 400, H = 560 };
                ShapeObj rc = new ShapeObj {
                    Kind = ShapeKind.Rect, X = 40 + i * 10, Y = 40, W = 320, H = 200,
                    Fill = PaintDef.Solid(cols[i]),
                };
                rc.Stroke = new StrokeStyle();
                doc.AssignIds(rc);
                pg.Items.Add(rc);
                doc.Pages.Add(pg);
            }
            // pagina 4: macchia verso destra; pagina 5: verso sinistra
            doc.Pages[3].Items[0].X = 250; doc.Pages[3].Items[0].W = 300;
            // The object on page 4 runs from 250 to 550, past the right edge of the 400-wide page,
            // and the one on page 5 from -120 to 180, past its left edge.
            doc.Pages[4].Items[0].X = -120; doc.Pages[4].Items[0].W = 300;
            strip.ClearAll();
            form.SelectPage(0);
            Application.DoEvents();
            strip.Spread = true;
            form.SetSpread(true);
            Application.DoEvents();
            // The expected pairing is: index 0 has no partner, index 1 pairs with 2, index 2 with
            // 1, and the last index 5 with 4.
            report.AppendLine("pagina 1 (copertina): partner=" + cv.PartnerIdx + " (atteso -1)");
            form.SelectPage(1);
            Application.DoEvents();
            report.AppendLine("pagina 2: partner=" + cv.PartnerIdx + " (atteso 2)");
            using (Bitmap img = new Bitmap(form.Width, form.Height)) {
                form.DrawToBitmap(img, new Rectangle(0, 0, form.Width, form.Height));
                img.Save(file + "_p2.png");
            }
            // scorrimento orizzontale: l'origine della pagina 3 slitta di una pagina
            PointF before = cv.ToScreen(new PointF(0, 0));
            form.SelectPage(2);
            Application.DoEvents();
            PointF after = cv.ToScreen(new PointF(0, 0));
            report.AppendLine("pagina 3: partner=" + cv.PartnerIdx + " (atteso 1); origine schermo prima " +
                              before.X + " dopo " + after.X + " (atteso differenza -400*zoom = " + (-400 * cv.Zoom) + ")");
            // clic su un oggetto della pagina di sinistra
            PointF hit = cv.ToScreen(new PointF(-200, 100));
            PointF leftOrigin = cv.ToScreen(new PointF(-400, 0));
            MethodInfo dn = typeof(DesignCanvas).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic);
            // OnMouseDown and OnMouseUp are protected, so they are called through reflection with
            // a single left click at the hit point.
            dn.Invoke(cv, new object[] { new MouseEventArgs(MouseButtons.Left, 1, (int)hit.X, (int)hit.Y, 0) });
            MethodInfo up = typeof(DesignCanvas).GetMethod("OnMouseUp", BindingFlags.Instance | BindingFlags.NonPublic);
            up.Invoke(cv, new object[] { new MouseEventArgs(MouseButtons.Left, 1, (int)hit.X, (int)hit.Y, 0) });
            PointF latest = cv.ToScreen(new PointF(0, 0));
            // After the click, index 1 is expected to be current, and its origin should sit where
            // the left page's origin was, within half a pixel, meaning the view did not scroll.
            report.AppendLine("dopo clic sulla pagina di sinistra: pagina=" + cv.PageIdx +
                              " (atteso 1); vista ferma: " + (Math.Abs(leftOrigin.X - latest.X) < 0.5));
            report.AppendLine("selezione dopo il clic: " + cv.Sel.Count + " oggetti (atteso 1)");
            // trascinamento: un oggetto spinto oltre il centro passa alla pagina accanto
            form.SelectPage(3);
            Application.DoEvents();
            cv.SelectOnly(doc.Pages[3].Items[0]);
            MethodInfo cm = typeof(DesignCanvas).GetMethod("CommitMove", BindingFlags.Instance | BindingFlags.NonPublic);
            // Moving the object at X 250 by 200 takes it to 450, past the 400-unit page. The
            // expected X of 50 on page 5 is 450 minus the page width. Page 4 should be left empty
            // and page 5 should hold its own object plus the moved one.
            cm.Invoke(cv, new object[] { new PointF(200, 0), false });
            Application.DoEvents();
            report.AppendLine("trascinato oltre il centro: pagina corrente=" + cv.PageIdx + " (atteso 4), oggetti pag.4=" +
                              doc.Pages[3].Items.Count + " (atteso 0), pag.5=" + doc.Pages[4].Items.Count + " (atteso 2), X nuova=" +
                              doc.Pages[4].Items[1].X + " (atteso 50), selezionato=" + cv.Sel.Count);
            // l'ultima pagina affianca la penultima
            form.SelectPage(5);
            Application.DoEvents();
            report.AppendLine("pagina 6 (ultima, dispari+1): partner=" + cv.PartnerIdx + " (atteso 5->4 = 4)");
            form.SelectPage(3);
            Application.DoEvents();
            using (Bitmap img = new Bitmap(form.Width, form.Height)) {
                form.DrawToBitmap(img, new Rectangle(0, 0, form.Width, form.Height));
                img.Save(file + "_p4.png");
            }
            // la striscia si chiude
            strip.Collapsed = true;
            // After the strip is marked collapsed, UpdatePageStripLayout lays the form out again
            // around it.
            form.UpdatePageStripLayout();
            Application.DoEvents();
            // la casella del numero pagina porta alla pagina scritta
            form.SelectPage(2);
            Application.DoEvents();
            TextBox pb = (TextBox)typeof(PageStrip).GetField("pageBox",
                BindingFlags.Instance | BindingFlags.NonPublic).GetValue(strip);
            // The typed "5" is one-based: GoToTyped is expected to make index 4 current, and the
            // report adds 1 back before printing.
            pb.Text = "5";
            typeof(PageStrip).GetMethod("GoToTyped",
                BindingFlags.Instance | BindingFlags.NonPublic).Invoke(strip, null);
            Application.DoEvents();
            report.AppendLine("casella pagina: scritto 5 -> pagina corrente " + (cv.PageIdx + 1) +
                              " (atteso 5), testo=" + pb.Text + ", visibile=" + pb.Visible);
            using (Bitmap img = new Bitmap(strip.Width, strip.Height)) {
                strip.DrawToBitmap(img, new Rectangle(0, 0, strip.Width, strip.Height));
                img.Save(file + "_col.png");
            }
            // The strip's flag and the form's mode are switched off together, just as they were
            // switched on together above.
            strip.Spread = false;
            form.SetSpread(false);
            Application.DoEvents();
            using (Bitmap img = new Bitmap(strip.Width, strip.Height)) {
                strip.DrawToBitmap(img, new Rectangle(0, 0, strip.Width, strip.Height));
                img.Save(file + "_col1.png");
            }
            strip.Collapsed = false;
            form.UpdatePageStripLayout();
            Application.DoEvents();
            form.SetSpread(false);
            Application.DoEvents();
            // a vista spenta il partner torna assente
            report.AppendLine("spento: partner=" + cv.PartnerIdx + " (atteso -1)");
            // The report is written here because Environment.Exit ends the process at once.
            File.WriteAllText(file, report.ToString());
            Environment.Exit(0);
        }
        File.WriteAllText(file, report.ToString());
    }
}
