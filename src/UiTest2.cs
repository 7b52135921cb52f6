/*
 * Drives the designer window through a scripted series of panel and canvas actions and logs each
 * result next to its expected value, then saves, reopens and exports the document. Run creates the
 * form, reads its private canvas and side panel by reflection, and runs every action through step,
 * which records progress, logs any exception and pumps messages. The steps share the document,
 * page and objects created before them, so their order matters: undo follows the shadow step, and
 * every export uses the document reopened from the saved file. PDF writers run on background
 * threads with a timed join, so a hang is logged as BLOCCATO instead of stalling the run.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Threading;

internal static class UiTest2
{
    /// <summary>
    /// NonPublic is included so that the GetField and Call lookups below also reach private fields
    /// and methods.
    /// </summary>
    static System.Reflection.BindingFlags BF = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

    /// <summary>
    /// Invokes a parameterless instance method by name; if no such method exists, GetMethod returns
    /// null and Invoke throws, which step then logs.
    /// </summary>
    static void Call(object o, string name)
    {
        System.Reflection.MethodInfo m = o.GetType().GetMethod(name, BF);
        m.Invoke(o, new object[] { });
    }

    /// <summary>
    /// Yields every descendant depth-first, each child before its own children, without the
    /// starting control itself.
    /// </summary>
    static System.Collections.Generic.IEnumerable<Control> All(Control c)
    {
        foreach (Control x in c.Controls)
        {
            yield return x;
            foreach (Control y in All(x)) yield return y;
        }
    }

    public static void Run(string file)
    {
        StringBuilder sb = new StringBuilder();
        // PDF writers still running past their wait log from their own thread, so the log is locked.
        Action<string> log = s => { lock (sb) sb.AppendLine(s); };

        DesignForm f = new DesignForm(new string[] { });
        f.Show();
        // The window is moved far off-screen after Show, so it exists and lays out without being
        // seen.
        f.Location = new Point(-5000, -5000);
        Application.DoEvents();
        // These lookups run outside step, so a renamed field throws here and stops the run before
        // any log is written.
        DesignCanvas cv = (DesignCanvas)typeof(DesignForm).GetField("cv", BF).GetValue(f);
        Control side = (Control)typeof(DesignForm).GetField("side", BF).GetValue(f);
        Doc doc = f.Doc;
        Page pg = f.CurPage;

        // ricerca dei pulsanti e delle caselle di controllo del pannello
        Func<string, TxtBtn> btn = text => All(side).OfType<TxtBtn>().FirstOrDefault(b => b.Text == text);
        // Both finders search the panel again on each call and match the exact text, so they see
        // the controls present at that moment and return null when none matches.
        Func<string, CheckBox> chk = text => All(side).OfType<CheckBox>().FirstOrDefault(b => b.Text == text);

        // un passo alla volta, con i passi precedenti annotati su file
        Action<string, Action> step = (name, a) =>
        {
            // The progress file is rewritten before the action runs, so if the action hangs or
            // kills the process, the file still names the current step and holds the log so far.
            lock (sb) File.WriteAllText(file + ".prog", "passo: " + name + Environment.NewLine + sb.ToString());
            // A failing step is logged with its exception type, message and first stack line, and
            // the sequence goes on with the next step.
            try { a(); } catch (Exception ex)
            {
                log("ERRORE in " + name + ": " + ex.GetType().Name + " " + ex.Message + " "
                    + ((ex.StackTrace ?? "").Split('\n').FirstOrDefault() ?? ""));
            }
            Application.DoEvents();
        };

        // 1 grassetto e corsivo con selezione e senza selezione
        TextObj t1 = new TextObj { Text = "Uno due tre quattro cinque sei sette", X = 40, Y = 40, W = 200, H = 60, Size = 16, AutoH = false };
        doc.AssignIds(t1);
        pg.Items.Add(t1);
        step("selezione sul foglio", () =>
        {
            cv.SetSel(new Obj[] { t1 });
            Application.DoEvents();
            cv.BeginEdit(t1);
            Application.DoEvents();
            cv.EditSelect(4, 7);
            Application.DoEvents();
            CheckBox b = chk("Grassetto");
            // Focusing the checkbox moves focus to the panel; the log then checks that the text
            // edit on the canvas stays open.
            b.Focus();
            Application.DoEvents();
            Application.DoEvents();
            log("dopo il clic nel pannello il riquadro resta aperto: " + cv.IsEditingText
                + " (atteso True); selezione " + cv.EditState);
            // With a range selected, bold is expected as one span while the object's own Bold
            // stays false.
            b.Checked = true;
            Application.DoEvents();
            log("grassetto con selezione: tratti " + t1.Spans.Count + " (atteso 1), grassetto "
                + (t1.Spans.Count > 0 && t1.Spans[0].Bold == 1) + ", testo generale grassetto " + t1.Bold
                + " (atteso False); inizio " + (t1.Spans.Count > 0 ? t1.Spans[0].Start + "," + t1.Spans[0].Len : "-"));
            // An empty selection makes the next style change apply to the whole object, so the
            // span count should not change.
            cv.EditSelect(0, 0);
            Application.DoEvents();
            CheckBox b2 = chk("Corsivo");
            b2.Checked = true;
            Application.DoEvents();
            log("corsivo senza selezione: testo generale corsivo " + t1.Italic + " (atteso True), tratti ancora " + t1.Spans.Count);
            b2.Checked = false;
            cv.CommitEdit();
            Application.DoEvents();
        });

        // 2 riquadro collegato: pulsante in fondo, scrittura ripartita, caratteri
        step("riquadro collegato", () =>
        {
            cv.SetSel(new Obj[] { t1 });
            Application.DoEvents();
            TxtBtn linkBtn = btn("Aggiungi un riquadro collegato dopo questo");
            linkBtn.PerformClick();
            Application.DoEvents();
            // After the button click, the chain starting at t1 should hold two frames.
            var ch = ThreadFlow.Chain(doc, t1);
            log("riquadri nella catena dopo il pulsante: " + ch.Count + " (atteso 2); pagine " + doc.Pages.Count);
        });
        step("scrittura in riquadro collegato", () =>
        {
            var ch = ThreadFlow.Chain(doc, t1);
            // If the chain has only one frame, this index throws and step logs the error.
            TextObj t = ch[1];
            cv.BeginEdit(t);
            Application.DoEvents();
            if (!cv.IsEditingText) { log("ERRORE: non in modifica"); return; }
            // The second frame is edited, but the log checks that the inserted text ends up in t1,
            // the head of the chain.
            cv.EditSelect(0, t1.Text.Length);
            cv.EditInsert("alfa beta gamma delta epsilon zeta eta theta iota kappa lambda mi ni xi omicron pi rho sigma tau");
            cv.CommitEdit();
            Application.DoEvents();
            // Update is expected to split the text across the frames again; a null FlowText is
            // counted as zero characters.
            ThreadFlow.Update(doc);
            log("testo scritto dal secondo riquadro finisce nella testa: " + (t1.Text.StartsWith("alfa"))
                + "; secondo riquadro mostra " + (ch[1].FlowText ?? "").Length + " caratteri, primo "
                + (t1.FlowText ?? "").Length);
        });

        // 3 tabella: selezione, modifica della cella e incolla con interruzioni di riga
        TableObj tbl = TableObj.Create(3, 3, 300, 28);
        tbl.X = 40; tbl.Y = 150; doc.AssignIds(tbl);
        pg.Items.Add(tbl);
        step("tabella", () =>
        {
            cv.SetSel(new Obj[] { tbl });
            Application.DoEvents();
            RectangleF r = tbl.CellRect(1, 1);
            // Cell editing starts at the centre of cell (1,1), and the first TextBox on the canvas
            // is taken as the cell editor.
            cv.BeginCellEdit(tbl, new PointF(r.X + r.Width / 2, r.Y + r.Height / 2));
            Application.DoEvents();
            TextBox tb = cv.Controls.OfType<TextBox>().FirstOrDefault();
            if (tb == null) { log("ERRORE: nessuna casella di cella"); return; }
            tb.Text = "prova"; cv.CommitEdit(); Application.DoEvents();
            log("scrittura in cella (1,1): '" + tbl.Cell(1, 1) + "'");
            // Whatever TextBox comes first in the panel gets tab- and newline-separated text; the
            // log reports the table size and cell (2,1) afterwards.
            TextBox any = All(side).OfType<TextBox>().First();
            any.Text = "a\tb\nc\td\ne\tf";
            Application.DoEvents();
            log("incolla testo tabulato: " + tbl.Rows + "x" + tbl.Cols + " cella(2,1)=" + tbl.Cell(2, 1));
        });

        // 4 ombra esterna e ombra interna per la forma di prova
        ShapeObj shp = new ShapeObj { X = 300, Y = 40, W = 80, H = 60 };
        doc.AssignIds(shp);
        pg.Items.Add(shp);
        step("ombra", () =>
        {
            cv.SetSel(new Obj[] { shp });
            Application.DoEvents();
            CheckBox b1 = chk("Ombra esterna");
            b1.Checked = true;
            Application.DoEvents();
            log("ombra attivata dal pannello: " + shp.Shadow);
            CheckBox b3 = chk("Ombra interna");
            b3.Checked = true;
            Application.DoEvents();
            log("ombra interna: " + shp.InShadow);
        });

        // 5 annulla
        step("annulla", () =>
        {
            // The shape is read back from the current page rather than through shp, so the log
            // shows what the page holds after undo.
            UiTest2.Call(f, "Undo");
            Application.DoEvents();
            log("dopo annulla: ombra interna " + f.CurPage.Items.OfType<ShapeObj>().Last().InShadow);
        });

        // 6 pagine master e salvataggio
        step("pagine master", () =>
        {
            // Switches to master editing; the expected counts of 2, 3 and 2 assume the document
            // starts with one master.
            UiTest2.Call(f, "ToggleMaster");
            Application.DoEvents();
            cv.SetSel(new Obj[] { });
            Application.DoEvents();
            TxtBtn b0 = btn("Aggiungi una pagina master vuota");
            b0.PerformClick();
            Application.DoEvents();
            log("master dopo Aggiungi: " + doc.Masters.Count + " (atteso 2)");
            TxtBtn b1 = btn("Duplica questa pagina master");
            b1.PerformClick();
            Application.DoEvents();
            log("master dopo Duplica: " + doc.Masters.Count + " (atteso 3)");
            TxtBtn b2 = btn("Elimina questa pagina master");
            b2.PerformClick();
            Application.DoEvents();
            log("master dopo Elimina: " + doc.Masters.Count + " (atteso 2)");
            UiTest2.Call(f, "ToggleMaster");
            Application.DoEvents();
            log("tornato alle pagine: master in modifica " + f.EditingMaster);
        });
        // Set by the reopen step; if loading fails, d2 stays null and each later export step logs
        // an error instead.
        Doc d2 = null;
        string path = file + ".ndz";
        step("salvataggio", () =>
        {
            doc.Save(path);
            log("salvato");
        });
        step("riapertura", () =>
        {
            d2 = Doc.Load(path);
            log("riaperto: pagine " + d2.Pages.Count + ", master " + d2.Masters.Count
                + ", testi " + d2.Pages.SelectMany(x => Doc.Flatten(x.Items)).OfType<TextObj>().Count());
        });

        // 7 esportazione dopo la modifica
        step("png", () =>
        {
            using (Bitmap bmp = Engine.RenderPage(d2, d2.Pages[0], 1, new DrawOpts(), false))
            {
                bmp.Save(file + ".png");
            }
            log("png ok");
        });
        step("svg", () =>
        {
            string s = SvgOut.Write(d2, d2.Pages[0], 1, false);
            log("svg " + s.Length + " caratteri");
        });
        step("pdf per oggetto", () =>
        {
            // si scrive ogni prefisso del primo foglio con un'attesa al massimo di sei secondi
            for (int i = 0; i < d2.Pages[0].Items.Count; i++)
            {
                // Each pass reloads a fresh copy and trims items from the end, keeping items 0..i,
                // so a hang points at item i; with four items, i = 1 keeps items 0 and 1.
                Doc one = Doc.Load(path);
                // k copies i for the thread's lambda, because the loop variable keeps changing
                // while a timed-out thread may still be running.
                Obj o = one.Pages[0].Items[i]; int k = i;
                while (one.Pages[0].Items.Count > i + 1) one.Pages[0].Items.RemoveAt(one.Pages[0].Items.Count - 1);
                // Masters are turned off so that only the page's own items are written.
                one.Pages[0].UseMaster = false;
                bool done = false;
                // done is set after both the success and the exception path, so false after the
                // join means the writer is still running; IsBackground keeps that thread from
                // holding the process open.
                Thread t = new Thread(() => { try { PdfOut.Write(one, file + "_o.pdf", new PdfOptions()); } catch (Exception ex) { log("pdf oggetto " + k + " eccezione " + ex.Message); } done = true; }) { IsBackground = true };
                t.Start();
                t.Join(6000);
                log("pdf primi " + (i + 1) + " oggetti (ultimo " + o.GetType().Name + (o.HasFx ? ", con effetti" : "") + "): " + (done ? "ok" : "BLOCCATO"));
            }
            // The whole reopened document is then written twice, once with the master and once
            // without it.
            foreach (bool keepMaster in new[] { true, false })
            {
                // il documento intero riaperto dal file, con e senza master
                Doc full = Doc.Load(path);
                full.Pages[0].UseMaster = keepMaster;
                bool df = false;
                Thread t = new Thread(() => { try { PdfOut.Write(full, file + "_f.pdf", new PdfOptions()); } catch (Exception ex) { log("eccezione " + ex.Message); } df = true; }) { IsBackground = true };
                t.Start();
                t.Join(6000);
                log("pdf documento intero, master " + keepMaster + ": " + (df ? "ok" : "BLOCCATO"));
            }
            // solo gli oggetti delle pagine master
            Doc m = Doc.Load(path);
            // The page's own items are removed while UseMaster keeps its loaded value, so only
            // master content remains.
            m.Pages[0].Items.Clear();
            // em records a thrown exception so that an error can be told apart from a hang.
            bool dm = false; Exception em = null;
            Thread t2 = new Thread(() => { try { PdfOut.Write(m, file + "_m.pdf", new PdfOptions()); } catch (Exception ex) { em = ex; } dm = true; }) { IsBackground = true };
            t2.Start();
            t2.Join(6000);
            log("pdf solo master: " + (dm ? (em == null ? "ok" : "ERRORE " + em.Message) : "BLOCCATO"));
        });
        step("pdf", () =>
        {
            // il documento riaperto, già usato per le esportazioni sopra
            Exception err = null;
            bool done = false;
            // This writer gets eight seconds, and on success the log reports the file size.
            Thread t = new Thread(() => { try { PdfOut.Write(d2, file + ".pdf", new PdfOptions()); } catch (Exception ex) { err = ex; } done = true; }) { IsBackground = true };
            t.Start();
            t.Join(8000);
            log("pdf del documento usato prima: " + (done ? (err == null ? "ok " + new FileInfo(file + ".pdf").Length + " byte" : "ERRORE " + err) : "BLOCCATO"));
        });

        // Exit ends the process even while a blocked writer thread is still running.
        lock (sb) File.WriteAllText(file + ".txt", sb.ToString());
        Environment.Exit(0);
    }
}
