/*
 * Drives the table side panel as a user would and checks the TableObj, the undo stack, saving, and
 * the program's self-test report. Panel controls are found by the label of their row and changed
 * by setting a value and raising the control's event by name. Private fields and methods (the
 * canvas, the undo list, the side panel and Undo) are reached through the Ui helpers imported with
 * using static. Every test starts from a fresh form with a single selected 3 x 3 table.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static Ui;

public class TablePanelTests
{
    // The control of the last panel row labelled `label` (the cell section comes after the table's).
    static T Row<T>(DesignForm f, string label) where T : Control { return RowsOf<T>(f, label).Last(); }
    static DesignForm FormWithTable()
    {
        var f = new DesignForm(new string[0]);
        var t = TableObj.Create(3, 3, 300, 28);
        f.Doc.AssignIds(t); f.CurPage.Items.Add(t);
        // Selecting the table on the canvas is what fills the side panel with the table's rows.
        Field<DesignCanvas>(f, "cv").SetSel(t);
        return f;
    }
    static TableObj Table(DesignForm f) { return f.CurPage.Items.OfType<TableObj>().Single(); }
    /// <summary>
    /// Pick and SetColor set the value and then raise the control's event, the way a user's choice
    /// reaches the panel.
    /// </summary>
    static void Pick(DropBtn d, int i) { d.Index = i; Raise(d, "Changed"); }
    static void SetColor(ColorBtn b, Color c) { b.Color = c; Raise(b, "ColorChanged"); }

    [Fact]
    public void TablePanelEditsTheTableUndoesEachInOneStepAndSurvivesReopening()
    {
        using (var f = FormWithTable())
        {
            var t = Table(f);
            Row<NumericUpDown>(f, "Righe di intestazione").Value = 2;
            Pick(Row<DropBtn>(f, "Carattere"), Array.IndexOf(Row<DropBtn>(f, "Carattere").Items.ToArray(), "DejaVu Sans"));
            SetColor(Row<ColorBtn>(f, "Intestazione: sfondo"), Color.Red);
            SetColor(Row<ColorBtn>(f, "Colore dei bordi"), Color.Blue);
            // The panel counts rows and columns from 1, so Riga 3 and Colonna 2 select cell 2,1 in
            // the zero-based calls below.
            Row<NumericUpDown>(f, "Riga").Value = 3;
            Row<NumericUpDown>(f, "Colonna").Value = 2;
            Row<NumericUpDown>(f, "Unisci su quante colonne").Value = 2;
            Pick(Row<DropBtn>(f, "Allineamento"), 3);
            Row<NumericUpDown>(f, "Dimensione (0 = come la tabella)").Value = 20;
            SetColor(Row<ColorBtn>(f, "Colore del testo"), Color.Green);
            SetColor(Row<ColorBtn>(f, "Sfondo della cella"), Color.Yellow);
            Assert.Equal("DejaVu Sans", t.Font);
            Assert.Equal(2, t.ColSpanOf(2, 1));
            Assert.Equal(Color.Yellow.ToArgb(), t.FillOf(2, 1).Value.ToArgb());
            // The point 20 right of and 40 below the table's corner is in the header area, which
            // is now red.
            using (var bmp = Engine.RenderPage(f.Doc, f.CurPage, 1, new DrawOpts()))
                Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel((int)t.X + 20, (int)t.Y + 40).ToArgb());

            // A drag of the border slider is one undo step.
            var undo = Field<System.Collections.IList>(f, "undo");
            int n = undo.Count;
            var sl = All(Field<Control>(f, "side")).OfType<PSlider>().Single(s => s.Label == "Spessore dei bordi");
            // The mouse is pressed, moved three times and released; the whole drag must add
            // exactly one undo entry.
            Call(sl, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, 5, 0));
            foreach (int x in new[] { 40, 80, 120 }) Call(sl, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, x, 5, 0));
            Call(sl, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 120, 5, 0));
            Assert.Equal(n + 1, undo.Count);
            Assert.NotEqual(0.75, t.BorderW);

            var path = Tmp() + ".ndz";
            f.Doc.Save(path);
            var back = (TableObj)Doc.Load(path).Pages[0].Items[0];
            Assert.Equal(2, back.HeaderRows);
            Assert.Equal(Color.Red.ToArgb(), back.HeaderFill.ToArgb());
            Assert.Equal(Color.Blue.ToArgb(), back.BorderColor.ToArgb());
            var cf = back.Fmt(2, 1);
            // Dropdown index 3 is stored as Align 2, and the text colour is stored in the Js.Col
            // form.
            Assert.Equal(new object[] { 2, 2, 20.0, Js.Col(Color.Green) }, new object[] { cf.CS, cf.Align, cf.Size, cf.Color });

            // The first Undo reverts only the slider drag, which brings back the width of 0.75.
            Call(f, "Undo");
            Assert.Equal(0.75, Table(f).BorderW);
            Call(f, "Undo");
            // The second Undo removes only the cell fill; the green text colour set before it
            // stays.
            Assert.Null(Table(f).FillOf(2, 1));
            Assert.Equal(Js.Col(Color.Green), Table(f).Fmt(2, 1).Color);
        }
    }

    [Fact]
    public void RowsAndColumnsResizeTheGridNotTheFrame()
    {
        using (var f = FormWithTable())
        {
            Row<NumericUpDown>(f, "Righe").Value = 5;
            Row<NumericUpDown>(f, "Colonne").Value = 4;
            var t = Table(f);
            // 5 rows by 4 columns give 20 cells.
            Assert.Equal(new[] { 5, 4, 20 }, new[] { t.Rows, t.Cols, t.Cells.Length });
            // The width grows from 300 to 400, so the new column keeps the 100 width of the
            // existing three.
            Assert.Equal(400, t.W, 3);
            Call(f, "Undo");
            // A single Undo reverts only the last change, the column count, while the 5 rows stay.
            Assert.Equal(new[] { 5, 3 }, new[] { Table(f).Rows, Table(f).Cols });
        }
    }

    [Fact]
    public void CellBoldSiStoresBoldAndNoStoresNotBold()
    {
        using (var f = FormWithTable())
        {
            var t = Table(f);
            var bold = Row<DropBtn>(f, "Grassetto");
            Pick(bold, 1);
            // Index 1 stores 1 (bold), index 2 stores 0 (not bold), and index 0 stores -1, meaning
            // unset.
            Assert.Equal(1, t.Fmt(0, 0).Bold);
            Pick(bold, 2);
            Assert.Equal(0, t.Fmt(0, 0).Bold);
            Pick(bold, 0);
            Assert.Equal(-1, t.Fmt(0, 0).Bold);
        }
    }

    [Fact]
    public void SelfTestTableSwitchWritesItsValues()
    {
        var rep = RunSwitch("--selftest-table");
        // The report lines are matched as exact text, so any change in their wording or number
        // format breaks these tests.
        Assert.Contains("celle dal testo tabulato: 3x3, cella(1,0)=Mele, ricomposto uguale: True", rep);
        Assert.Contains("riaperto: 3x3, 1,50, intestazione 1, cella gialla True", rep);
        Assert.Contains("sfondo intestazione 38,70,83 (blu scuro); cella gialla 255,255,0; riga alternata 240,242,245", rep);
        Assert.Contains("ridimensionata a 5x4: 5x4, contenuto conservato True", rep);
        Assert.Contains("pdf: intestazione 38,70,83", rep);
    }

    [Fact]
    public void SelfTestTable2SwitchWritesItsValues()
    {
        var rep = RunSwitch("--selftest-table2");
        Assert.Contains("2 colonne: 8 (atteso 8 di 9)", rep);
        Assert.Contains("(1,0): 7 (atteso 7)", rep);
        Assert.Contains("ricade nella cella (0,0) (atteso 0,0)", rep);
        Assert.Contains("riaperto: rot 20, unione 2, cella (1,1) bold 1 rosso #ff0000ff, cella (2,2) size 22", rep);
    }
}
