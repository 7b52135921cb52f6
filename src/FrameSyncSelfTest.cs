/*
 * Checks, on a real editor window, that loading an animated document turns the side-by-side view
 * off and that frame synchronisation carries a new object and a move to the other frames. It
 * builds a three-frame document whose frames hold linked copies of one rectangle and loads it
 * through the form's private LoadDoc. It then edits the loaded document and calls the private
 * SyncFrames after each edit. Each result goes as a text line, with its expected value, to the
 * given file, so a reader compares the lines by eye.
 */
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

// Prova isolata: aprendo un'animazione la vista affiancata si spegne
// e un oggetto appena disegnato entra negli altri fotogrammi.
internal static class FrameSyncSelfTest {
    /// <summary>
    /// Reads a private instance field by name through reflection; a wrong name makes GetField
    /// return null and GetValue then throws a NullReferenceException.
    /// </summary>
    private static T Field<T>(object target, string name) where T : class {
        return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
    }

    public static void Run(string file) {
        StringBuilder report = new StringBuilder();
        BindingFlags priv = BindingFlags.Instance | BindingFlags.NonPublic;
        using (DesignForm form = new DesignForm(new string[0])) {
            form.StartPosition = FormStartPosition.Manual;
            // The window is placed far off screen and shown there, and DoEvents lets pending
            // messages run before the private fields are read.
            form.Location = new Point(-5000, -5000);
            form.Size = new Size(1500, 900);
            form.Show();
            Application.DoEvents();
            PageStrip strip = Field<PageStrip>(form, "strip");
            DesignCanvas cv = Field<DesignCanvas>(form, "cv");
            strip.Spread = true;
            // The strip and the form are both put into side-by-side mode first, so the later
            // report line can show whether loading the animation switches it off.
            form.SetSpread(true);
            // documento di tre fotogrammi, con lo stesso oggetto accoppiato su ciascuno
            Doc doc = new Doc();
            doc.Pages.Clear();
            doc.Anim = true;
            for (int i = 0; i < 3; i++) doc.Pages.Add(new Page { W = 600, H = 450 });
            ShapeObj sh = new ShapeObj {
                Kind = ShapeKind.Rect, X = 40, Y = 40, W = 100, H = 80,
                Fill = PaintDef.Solid(Color.Red),
            };
            sh.Stroke = new StrokeStyle();
            doc.AssignIds(sh);
            // The original's own Id becomes the shared Link, and each copy below gets its own Id
            // but this same Link, so all three frames hold one linked object.
            sh.Link = sh.Id;
            doc.Pages[0].Items.Add(sh);
            for (int i = 1; i < 3; i++) {
                Obj copy = sh.Clone();
                doc.AssignIds(copy);
                copy.Link = sh.Link;
                doc.Pages[i].Items.Add(copy);
            }
            MethodInfo load = typeof(DesignForm).GetMethod("LoadDoc", priv);
            load.Invoke(form, new object[] { doc, null });
            // From here on the code reads and edits form.Doc, the document the form holds after
            // LoadDoc, not the local doc.
            Doc view = form.Doc;
            Application.DoEvents();
            report.AppendLine("spread dopo apertura animazione: canvas=" + cv.Spread +
                              " strip=" + strip.Spread + " (atteso False False)");
            // SyncFrames is called with no arguments after each edit, and it has to be reached by
            // reflection because it is private.
            MethodInfo sync = typeof(DesignForm).GetMethod("SyncFrames", priv);
            // l'utente disegna un oggetto nuovo sul primo fotogramma
            ShapeObj added = new ShapeObj {
                Kind = ShapeKind.Ellipse, X = 300, Y = 200, W = 60, H = 60, Fill = PaintDef.Solid(Color.Blue),
            };
            added.Stroke = new StrokeStyle();
            view.AssignIds(added);
            view.Pages[0].Items.Add(added);
            sync.Invoke(form, null);
            // The expected 2 items per frame are the linked rectangle plus the new ellipse at
            // index 1, at the same 300,200 it has on frame 1.
            report.AppendLine("nuovo: fotogramma2 oggetti=" + view.Pages[1].Items.Count +
                              " fotogramma3=" + view.Pages[2].Items.Count + " (atteso 2 2); pos f2=" +
                              view.Pages[1].Items[1].X + "," + view.Pages[1].Items[1].Y + " (atteso 300,200)");
            // l'utente sposta un oggetto sull'ultimo fotogramma, poi sul primo
            view.Pages[2].Items[0].X = 500;
            // The third frame's copy is moved before the first frame's. The check expects frame 2
            // to follow frame 1 to 90,70 while frame 3 keeps its own x of 500.
            view.Pages[0].Items[0].X = 90; view.Pages[0].Items[0].Y = 70;
            sync.Invoke(form, null);
            report.AppendLine("spostato: f2 x=" + view.Pages[1].Items[0].X + " y=" + view.Pages[1].Items[0].Y +
                              " (atteso 90,70); f3 x=" + view.Pages[2].Items[0].X + " (atteso 500, gia' mosso)");
            // le copie del fotogramma due hanno preso il link dall'oggetto di pagina
            report.AppendLine("link uguali: " + (view.Pages[1].Items[1].Link == view.Pages[0].Items[1].Link &&
                view.Pages[0].Items[1].Link != 0));
        }
        // The report is written after the using block has disposed the form.
        File.WriteAllText(file, report.ToString());
    }
}
