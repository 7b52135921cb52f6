using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using Xunit.Abstractions;

public class MenuTests
{
    readonly ITestOutputHelper o;
    public MenuTests(ITestOutputHelper o) { this.o = o; }
    static void W(string s) { System.IO.File.AppendAllText("/tmp/menu_probe.txt", s + "\n"); }
    const BindingFlags BF = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    static IEnumerable<Control> All(Control c) { foreach (Control x in c.Controls) { yield return x; foreach (var y in All(x)) yield return y; } }

    static List<string> Modal(Action act, params Action<Form>[] answers)
    {
        var seen = new List<string>(); int i = 0;
        var known = new HashSet<Form>(Application.OpenForms.Cast<Form>());
        var tm = new Timer { Interval = 150 };
        tm.Tick += (s, e) => {
            var dlg = Application.OpenForms.Cast<Form>().LastOrDefault(x => !known.Contains(x) && x.Visible);
            if (dlg == null) return;
            known.Add(dlg); seen.Add(dlg.GetType().Name + ":" + dlg.Text + ":" + string.Join(",", All(dlg).Select(c => c.GetType().Name + "=" + c.Text)));
            tm.Stop();
            if (i < answers.Length) answers[i++](dlg); else dlg.Close();
            tm.Start();
        };
        tm.Start();
        try { act(); } finally { tm.Stop(); tm.Dispose(); }
        return seen;
    }

    /// <summary>Answers a file dialog with the given full path.</summary>
    static Action<Form> File(string path)
    {
        return d => {
            foreach (var c in All(d).OfType<ComboBox>()) W("cb " + c.GetType().Name + " " + c.DropDownStyle + " " + c.Text);
            var cb = All(d).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown);
            cb.Text = path;
            All(d).OfType<Button>().First(b => b.Text == "Save" || b.Text == "Open").PerformClick();
        };
    }

    [Fact]
    public void Probe()
    {
        var f = new DesignForm(new string[0]);
        f.StartPosition = FormStartPosition.Manual; f.Location = new Point(-5000, -5000);
        f.Show(); Application.DoEvents();
        W("title " + f.Text);
        var seen = Modal(() => MessageBox.Show(f, "Salvare?", "ObnoVik", MessageBoxButtons.YesNoCancel));
        foreach (var s in seen) W(s);
        var path = Path.Combine(Path.GetTempPath(), "probe.pdf");
        seen = Modal(() => { using (var d = new SaveFileDialog { Filter = "PDF|*.pdf" }) W("res " + d.ShowDialog(f) + " " + d.FileName); }, File(path));
        seen = Modal(() => { using (var d = new OpenFileDialog { Filter = "PDF|*.pdf" }) W("res " + d.ShowDialog(f) + " " + d.FileName); }, File(path));
        foreach (var s in seen) W(s);
        f.Dispose();
    }
}
