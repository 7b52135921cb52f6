using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// Helpers of the window tests: temp paths, the form's private members by reflection, the side
// panel's rows by label, and the built program run as Main runs it.
static class Ui
{
    public const BindingFlags BF = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    public static string Tmp(string ext = "") { return Path.Combine(Path.GetTempPath(), "obnovik_" + Guid.NewGuid().ToString("N") + ext); }
    public static T Field<T>(object o, string n) { return (T)o.GetType().GetField(n, BF).GetValue(o); }
    public static object Call(object o, string n, params object[] a) { return o.GetType().GetMethod(n, BF, null, a.Select(x => x.GetType()).ToArray(), null).Invoke(o, a); }
    public static void Raise(Control c, string ev) { ((Delegate)c.GetType().GetField(ev, BF).GetValue(c)).DynamicInvoke(c, EventArgs.Empty); }
    public static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(All(k))); }
    /// <summary>The controls of type T in the side panel's rows labelled `label`, in panel order.</summary>
    public static IEnumerable<T> RowsOf<T>(DesignForm f, string label) where T : Control
    {
        return All(Field<Control>(f, "side")).Where(p => p.Controls.OfType<Label>().Any(l => l.Text == label)).SelectMany(p => p.Controls.OfType<T>());
    }

    /// <summary>Runs the built program with the given arguments; returns its exit code.</summary>
    public static int RunExe(params string[] args)
    {
        // CodeBase, not Location: Location may be a shadow copy without the program's other files.
        string exe = new Uri(typeof(DesignForm).Assembly.CodeBase).LocalPath;
        bool mono = Type.GetType("Mono.Runtime") != null;
        string argLine = string.Join(" ", args.Select(a => "\"" + a + "\""));
        var psi = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + argLine : argLine) { UseShellExecute = false };
        using (var p = Process.Start(psi))
        {
            if (!p.WaitForExit(180000)) { p.Kill(); throw new Exception("il programma non e' terminato: " + argLine); }
            return p.ExitCode;
        }
    }

    /// <summary>Runs a --selftest-* switch that writes OUT.txt; fails on an .err file.</summary>
    public static string RunSwitch(string sw)
    {
        var f = Tmp();
        RunExe(sw, f);
        Assert.False(File.Exists(f + ".err"), File.Exists(f + ".err") ? File.ReadAllText(f + ".err") : "");
        return File.ReadAllText(f + ".txt");
    }
}
