/*
 * Runs an automated editing test on a live DesignForm with no real input. It shows the form off
 * screen, gets its private canvas through reflection, adds text boxes to the current page and
 * calls the canvas editing methods directly: page-space clicks, drags, key codes, inserts and
 * selections. Each step runs through pass, which first writes the step name and the log so far to
 * file + ".prog", then logs any exception, then pumps the message queue. All steps share the same
 * TextObj and edit state, so each step starts from the text, selection and styles the previous one
 * left. Results go to file + ".txt", snapshots go to PNG files, and the process then exits.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

// Prova automatica del comportamento di scrittura. Simula i clic sul testo e la
// scrittura senza toccare il computer. Tutto su un riquadro fuori schermo, e a
// fine prova l'app si chiude da sola.
//
// Scrive il risultato in <file>.txt, poi chiude.
internal static class EditTest
{
    /// <summary>
    /// Flags for reading non-public instance fields: the form's cv canvas field and the Changed
    /// delegate field on DropBtn.
    /// </summary>
    static BindingFlags BF = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// file is used as a path prefix; the outputs are file plus ".prog", ".txt", "_sel.png",
    /// "_cur.png" and "_thr.png".
    /// </summary>
    public static void Run(string file)
    {
        var sb = new StringBuilder();
        Action<string> log = s => sb.AppendLine(s);

        var f = new DesignForm(new string[0]);
        f.Show();
        // The form is shown first and then moved to -5000,-5000, so it stays created and laid out
        // while remaining out of view.
        f.Location = new Point(-5000, -5000);
        // Pumping the queue here lets showing and layout finish before the canvas is read.
        Application.DoEvents();

        // If the field is missing, GetField returns null and this line throws before anything is
        // logged.
        var cv = (DesignCanvas)typeof(DesignForm).GetField("cv", BF).GetValue(f);
        var doc = f.Doc;
        var curPage = f.CurPage;

        // Every step goes through here, so one failing step is logged and the run moves on to the
        // next step.
        Action<string, Action> pass = (name, a) =>
        {
            // The progress file is rewritten before each step, so it names the last step started
            // even if that step hangs or the process dies.
            File.WriteAllText(file + ".prog", "passo: " + name + Environment.NewLine + sb);
            // Only the first line of the stack trace is kept, to keep each error entry on one
            // line.
            try { a(); } catch (Exception e) { log("ERRORE in " + name + ": " + e.GetType().Name + " " + e.Message + " " + (e.StackTrace ?? "").Split('\n').FirstOrDefault()); }
            Application.DoEvents();
        };

        // EditState is parsed as "caret,anchor" text, so "8,4" means caret 8 and anchor 4.
        Func<int> caret = () => int.Parse(cv.EditState.Split(',')[0]);
        Func<int> anchor = () => int.Parse(cv.EditState.Split(',')[1]);

        // Per ogni carattere del testo clicca la sua posizione e controlla dove
        // finisce il cursore. Conta quante volte sbaglia e qual e la prima.
        Func<TextObj, string, int> roundTrip = (t, label) =>
        {
            int bad = 0, first = -1;
            string info = "";
            // The bound is inclusive, so the slot after the last character is tested too: the
            // 66-character text gets 67 clicks.
            for (int i = 0; i <= (t.Text ?? "").Length; i++)
            {
                var c = cv.EditCaretPage(i);
                // The click goes to the midpoint of the two caret points, which sits inside the
                // line whose caret slot i is being tested.
                var p = new PointF((c[0].X + c[1].X) / 2, (c[0].Y + c[1].Y) / 2);
                cv.EditClickPage(p, 1, false);
                int got = caret();
                // Every mismatch adds to bad, but only the first one is described.
                if (got != i) { bad++; if (first < 0) { first = i; info = " (primo errore: atteso " + i + " ottenuto " + got + ")"; } }
            }
            log(label + ": clic su tutte le " + ((t.Text ?? "").Length + 1) + " posizioni, sbagliate " + bad + info);
            return bad;
        };

        var t1 = new TextObj
        {
            Text = "Uno due tre quattro cinque sei sette otto nove dieci undici dodici",
            X = 40, Y = 40, W = 200, H = 120, Size = 16, AutoH = false
        };
        // The object gets its ids from the document before it is added to the page.
        doc.AssignIds(t1);
        curPage.Items.Add(t1);

        pass("inizio", delegate
        {
            cv.SetSel(new[] { (Obj)t1 });
            Application.DoEvents();
            cv.BeginEdit(t1);
            Application.DoEvents();
            // The expected state after BeginEdit is caret at the end and anchor at 0, so "66,0"
            // for the 66-character text.
            log("inizio modifica: selezione " + cv.EditState + " (atteso " + t1.Text.Length + ",0), in modifica " + cv.IsEditingText);
        });

        pass("clic", delegate { roundTrip(t1, "testo semplice"); });

        pass("scrittura", delegate
        {
            // Trace: "!!" is appended, Back leaves "dodici!", two Lefts put the caret before "i!",
            // X gives "dodicXi!", and Delete removes the "i", giving "dodicX!".
            cv.EditSelect(t1.Text.Length, t1.Text.Length);
            cv.EditInsert("!!");
            bool ok1 = t1.Text.EndsWith("dodici!!");
            cv.EditKey(Keys.Back);
            bool ok2 = t1.Text.EndsWith("dodici!") && caret() == t1.Text.Length;
            cv.EditKey(Keys.Left); cv.EditKey(Keys.Left);
            cv.EditInsert("X");
            bool ok3 = t1.Text.EndsWith("dodicXi!");
            cv.EditKey(Keys.Delete);
            bool ok4 = t1.Text.EndsWith("dodicX!");
            log("scrittura in fondo: " + ok1 + "; cancella: " + ok2 + "; frecce e inserimento al centro: " + ok3 + "; canc: " + ok4);
            cv.EditSelect(0, t1.Text.Length);
            // Typing over a full selection restores the original text; the check uses the literal
            // length 66 of that string.
            cv.EditInsert("Uno due tre quattro cinque sei sette otto nove dieci undici dodici");
            log("testo rimesso uguale (selezione sostituita): " + (t1.Text.Length == 66));
        });

        pass("invio e frecce su/giu", delegate
        {
            // Enter at 3 follows "Uno", so the text should begin "Uno\n"; the Back after it
            // removes the break again.
            cv.EditSelect(3, 3);
            cv.EditKey(Keys.Enter);
            bool ok1 = t1.Text.Substring(0, 4) == "Uno\n";
            cv.EditKey(Keys.Back);
            // Frecce su e giu.
            cv.EditSelect(30, 30);
            var c0 = cv.EditCaretPage(30);
            // Up and then Down from index 30 should come back to the same line, checked by caret y
            // within 1 unit.
            cv.EditKey(Keys.Up);
            int up = caret();
            var cu = cv.EditCaretPage(up);
            cv.EditKey(Keys.Down);
            int dn = caret();
            var cd = cv.EditCaretPage(dn);
            log("invio inserisce a capo: " + ok1 + "; freccia su: da riga y=" + Math.Round(c0[0].Y) + " a y=" + Math.Round(cu[0].Y) +
                " (deve salire), x " + Math.Round(c0[0].X) + " -> " + Math.Round(cu[0].X) + "; freccia giu torna alla riga di prima: " + (Math.Abs(cd[0].Y - c0[0].Y) < 1f));
            // Home e Fine sulla riga di 30.
            cv.EditKey(Keys.Home);
            int hm = caret(); var ch = cv.EditCaretPage(hm);
            cv.EditKey(Keys.End);
            int en = caret(); var ce = cv.EditCaretPage(en);
            log("Home/Fine: inizio riga x=" + Math.Round(ch[0].X) + " fine riga x=" + Math.Round(ce[0].X) + " stessa riga y: " + (Math.Abs(ch[0].Y - ce[0].Y) < 1f));
            // Ctrl+Fine va sull'ultima riga, Ctrl+Inizio sulla prima.
            cv.EditKey(Keys.Control | Keys.End);
            bool e1 = caret() == t1.Text.Length;
            cv.EditKey(Keys.Control | Keys.Home);
            log("Ctrl+Fine va in fondo: " + e1 + "; Ctrl+Inizio: " + (caret() == 0));
        });

        pass("selezione e stili", delegate
        {
            // Index 4 to 7 covers "due"; before Ctrl+B there are no spans, so the start of the
            // selection should not be bold.
            cv.EditSelect(4, 7);
            var eff = cv.SelEff(t1);
            log("stile all'inizio della selezione: grassetto " + (eff != null && eff.Bold == 1) + " (atteso False)");
            // Bold on a selection should add exactly one span over that range while the text-wide
            // Bold stays unchanged.
            cv.EditKey(Keys.B | Keys.Control);
            log("Ctrl+B con selezione: tratti " + t1.Spans.Count + " (atteso 1), inizio " + (t1.Spans.Count > 0 ? t1.Spans[0].Start + "," + t1.Spans[0].Len : "-") +
                ", grassetto " + (t1.Spans.Count > 0 && t1.Spans[0].Bold == 1) + ", testo generale " + t1.Bold);
            cv.StyleSelection(sp => sp.Size = 30);
            // This reads Spans[0] without a count check; if there is no span, it throws and pass
            // logs the error.
            log("dimensione della selezione 30: " + (t1.Spans[0].Size == 30));
            // The round trip is repeated with mixed sizes and bold, where line heights and widths
            // differ.
            roundTrip(t1, "testo con tratto grande e grassetto");
            // Maiusc+freccia destra allarga la selezione.
            cv.EditSelect(4, 7);
            cv.EditKey(Keys.Right | Keys.Shift);
            // The expected 8,4 means the anchor stays at 4 and only the caret moves one slot
            // right.
            log("Maiusc+freccia destra allarga la selezione: " + cv.EditState + " (atteso 8,4)");
            cv.EditKey(Keys.A | Keys.Control);
            log("Ctrl+A: " + cv.EditState + " (atteso " + t1.Text.Length + ",0)");
            cv.EditSelect(8, 8);
            // Italic with an empty selection should apply to the next typed text, so "zz" should
            // come out as one italic span.
            cv.EditKey(Keys.I | Keys.Control);
            cv.EditInsert("zz");
            // Il carattere nuovo deve essere in corsivo, non un corsivo disattivato.
            var its = t1.Spans.FirstOrDefault(s => s.Italic == 1);
            log("Ctrl+I senza selezione, poi scrive 'zz': corsivo sulle due lettere nuove = " + (its != null && t1.Text.Substring(its.Start, its.Len) == "zz"));
            cv.EditSelect(0, 3);
            // "Uno" (0..3) is copied and then pasted at the end of the text.
            cv.EditKey(Keys.C | Keys.Control);
            cv.EditSelect(t1.Text.Length, t1.Text.Length);
            cv.EditKey(Keys.V | Keys.Control);
            log("copia e incolla: il testo finisce con 'Uno' = " + (t1.Text.EndsWith("Uno")));
        });

        pass("doppio e triplo clic", delegate
        {
            cv.EditSelect(0, 0);
            var c0 = cv.EditCaretPage(1);
            // The click lands 1 unit right of the caret at index 1, inside "Uno"; the count
            // argument 2 makes it a double click, and 3 below a triple click.
            cv.EditClickPage(new PointF(c0[0].X + 1, (c0[0].Y + c0[1].Y) / 2), 2, false);
            // The selected text runs from the smaller of caret and anchor for their distance,
            // whichever way the selection points.
            string w = t1.Text.Substring(Math.Min(caret(), anchor()), Math.Abs(caret() - anchor()));
            log("doppio clic seleziona la parola: '" + w + "' (atteso 'Uno')");
            cv.EditClickPage(new PointF(c0[0].X + 1, (c0[0].Y + c0[1].Y) / 2), 3, false);
            log("triplo clic seleziona il paragrafo: " + Math.Abs(caret() - anchor()) + " caratteri su " + t1.Text.Length);
        });

        pass("trascinamento", delegate
        {
            var p1 = cv.EditCaretPage(2);
            var p2 = cv.EditCaretPage(10);
            cv.EditClickPage(new PointF(p1[0].X, (p1[0].Y + p1[1].Y) / 2), 1, false);
            // The click at index 2 sets the anchor, and the drag to index 10 should leave the
            // caret at 10, giving "10,2".
            cv.EditDragPage(new PointF(p2[0].X, (p2[0].Y + p2[1].Y) / 2));
            log("trascinamento: selezione " + cv.EditState + " (atteso 10,2)");
        });

        pass("font dal pannello", delegate
        {
            // The edit is committed before spans and alignment are reset, and then editing
            // restarts on clean text.
            cv.CommitEdit();
            // Una selezione diversa per ogni font.
            t1.Spans.Clear();
            t1.Align = 0;
            cv.SetSel(new[] { (Obj)t1 });
            Application.DoEvents();
            Thread.Sleep(450);
            Application.DoEvents();
            cv.BeginEdit(t1);
            Application.DoEvents();
            // La lista dei font e quella con piu di venti voci, tra cui Arial.
            Func<Control, DropBtn> findFont = null;
            // Depth-first search of the control tree; it returns the first DropBtn with more than
            // 20 items that include "Arial".
            findFont = c =>
            {
                var d = c as DropBtn;
                if (d != null && d.Items.Count > 20 && d.Items.Contains("Arial")) return d;
                foreach (Control x in c.Controls) { var h = findFont(x); if (h != null) return h; }
                return null;
            };
            var fontBox = findFont(f);
            log("lista font nel pannello: " + (fontBox != null));
            if (fontBox == null)
            {
                Action<Control, int> dump = null;
                // When the list is not found, every DropBtn's item count and first item are logged
                // to show what the panel contains.
                dump = (c, d) =>
                {
                    if (c is DropBtn) log("  drop " + ((DropBtn)c).Items.Count + " " + (((DropBtn)c).Items.Count > 0 ? ((DropBtn)c).Items[0] : ""));
                    foreach (Control x in c.Controls) dump(x, d + 1);
                };
                dump(f, 0);
            }
            if (fontBox == null) return;
            // Changed is read as a field, and invoking its delegate mimics a user picking a font;
            // if no handler is attached, GetValue gives null and the call throws.
            var changedField = typeof(DropBtn).GetField("Changed", BF);
            var fonts = new[] { "Arial", "Times New Roman", "Courier New", "Verdana", "Georgia" };
            for (int round = 0; round < 8; round++)
            {
                // Each round selects a 4-character range: round 0 covers 3..7 and round 7 covers
                // 38..42. The fonts repeat from round 5.
                int start = 3 + round * 5, hi = start + 4;
                string want = fonts[round % fonts.Length];
                var pa = cv.EditCaretPage(start);
                var pb = cv.EditCaretPage(hi);
                cv.EditClickPage(new PointF(pa[0].X, (pa[0].Y + pa[1].Y) / 2), 1, false);
                cv.EditDragPage(new PointF(pb[0].X, (pb[0].Y + pb[1].Y) / 2));
                Application.DoEvents();
                String st = cv.EditState;
                fontBox = findFont(f);
                // IndexOf gives -1 if the name is not in the list.
                fontBox.Index = Array.IndexOf(fontBox.Items.ToArray(), want);
                var h = (EventHandler)changedField.GetValue(fontBox);
                h(fontBox, EventArgs.Empty);
                Application.DoEvents();
                // Applied means some span has the wanted font and starts at the lower end of the
                // selection read before the change.
                bool applied = t1.Spans.Any(s => s.Font == want && s.Start == Math.Min(int.Parse(st.Split(',')[0]), int.Parse(st.Split(',')[1])));
                log("font " + want + " su " + st + ": applicato " + applied + ", ancora in modifica " + cv.IsEditingText + ", selezione dopo " + cv.EditState + ", tratti " + t1.Spans.Count);
                // Pause alternate lunghe e brevi: la modifica deve restare aperta.
                Thread.Sleep(round % 2 == 0 ? 450 : 50);
                Application.DoEvents();
            }
        });

        pass("disegno", delegate
        {
            cv.EditSelect(4, 20);
            cv.Invalidate();
            Application.DoEvents();
            // DrawToBitmap renders the off-screen canvas: _sel shows the 4..20 range selected and
            // _cur shows a collapsed caret at 20.
            using (var bmp = new Bitmap(cv.Width, cv.Height)) { cv.DrawToBitmap(bmp, new Rectangle(0, 0, cv.Width, cv.Height)); bmp.Save(file + "_sel.png"); }
            cv.EditSelect(20, 20);
            Application.DoEvents();
            using (var bmp = new Bitmap(cv.Width, cv.Height)) { cv.DrawToBitmap(bmp, new Rectangle(0, 0, cv.Width, cv.Height)); bmp.Save(file + "_cur.png"); }
            log("immagini salvate");
        });

        pass("giustificato", delegate
        {
            cv.CommitEdit();
            // By the round labels, 3 is justified, 1 centered and 2 right-aligned; 0 is set back
            // at the end.
            t1.Align = 3;
            t1.Spans.Clear();
            cv.BeginEdit(t1);
            roundTrip(t1, "testo giustificato");
            t1.Align = 1;
            roundTrip(t1, "testo centrato");
            t1.Align = 2;
            roundTrip(t1, "testo a destra");
            t1.Align = 0;
        });

        pass("ruotato", delegate
        {
            // A 25-degree rotation tests clicks on a rotated box; it is reset to 0 so later steps
            // work on an upright box.
            t1.Rot = 25;
            cv.Invalidate();
            roundTrip(t1, "riquadro ruotato di 25 gradi");
            t1.Rot = 0;
        });

        pass("a capo e righe vuote", delegate
        {
            cv.EditSelect(0, t1.Text.Length);
            // This text has consecutive line breaks and a double space; in the log, newlines are
            // shown as "/" to keep one line.
            cv.EditInsert("Uno\n\nTre  spazi doppi\n\n\nFine");
            roundTrip(t1, "righe vuote e spazi doppi");
            log("testo: " + t1.Text.Replace("\n", "/"));
        });

        // Due riquadri collegati.
        var ta = new TextObj { Text = "", X = 300, Y = 40, W = 160, H = 70, Size = 16, AutoH = false };
        // A second box of the same size sits below the first; both start empty and are filled only
        // through the link.
        var tb = new TextObj { Text = "", X = 300, Y = 150, W = 160, H = 70, Size = 16, AutoH = false };
        doc.AssignIds(ta); doc.AssignIds(tb);
        curPage.Items.Add(ta); curPage.Items.Add(tb);

        pass("riquadri collegati", delegate
        {
            cv.CommitEdit();
            // After the link, the whole text is held by ta; Update splits it, and each box's
            // FlowText is the part it shows.
            ThreadFlow.Link(doc, ta, tb);
            ta.Text = "alfa beta gamma delta epsilon zeta eta theta iota kappa lambda mi ni xi omicron pi rho sigma tau upsilon fi chi psi omega";
            ThreadFlow.Update(doc);
            log("catena: primo riquadro mostra " + ta.FlowText.Length + " caratteri, secondo " + tb.FlowText.Length);
            // Editing is started on tb, but positions are indexes into the chain text held by ta,
            // which is why the round trip walks ta.
            cv.BeginEdit(tb);
            Application.DoEvents();
            roundTrip(ta, "riquadri collegati (testa)");
            // Clic sul secondo riquadro: il cursore deve finire nel secondo testo.
            int wantPos = ta.FlowText.Length + 5;
            var cp = cv.EditCaretPage(wantPos);
            cv.EditClickPage(new PointF(cp[0].X, (cp[0].Y + cp[1].Y) / 2), 1, false);
            log("clic nel secondo riquadro: posizione " + caret() + " (atteso " + wantPos + ")");
            cv.EditInsert("QQ");
            log("scrittura nel secondo riquadro finisce nel testo unico: " + ta.Text.Contains("QQ") +
                "; posizione giusta: " + (ta.Text.IndexOf("QQ") == wantPos));
            // Il passaggio da un riquadro all'altro con le frecce.
            cv.EditSelect(ta.FlowText.Length - 2, ta.FlowText.Length - 2);
            for (int i = 0; i < 1; i++) cv.EditKey(Keys.Down);
            log("freccia giu oltre l'ultima riga del primo riquadro passa al secondo: cursore " + caret() + " (primo riquadro finisce a " + ta.FlowText.Length + ")");
            cv.EditSelect(ta.FlowText.Length + 2, ta.FlowText.Length + 2);
            cv.EditKey(Keys.Up);
            log("freccia su risale nel primo riquadro: cursore " + caret() + " (deve essere sotto " + ta.FlowText.Length + ")");
            cv.EditSelect(0, ta.Text.Length);
            using (var bmp = new Bitmap(cv.Width, cv.Height)) { cv.DrawToBitmap(bmp, new Rectangle(0, 0, cv.Width, cv.Height)); bmp.Save(file + "_thr.png"); }
            cv.CommitEdit();
        });

        pass("fine", delegate
        {
            cv.BeginEdit(t1);
            cv.EditKey(Keys.Escape);
            log("Esc chiude la modifica: " + !cv.IsEditingText);
        });

        // The log is written only after every step has run; Exit ends the process with code 0
        // whatever the logged results.
        File.WriteAllText(file + ".txt", sb.ToString());
        Environment.Exit(0);
    }
}
