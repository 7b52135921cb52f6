/*
 * Guesses a text's language from common function words and shows a progress window for long
 * operations. Guess counts, for each of six languages, how many of the text's words appear in that
 * language's list, and names the leader only when the margin is clear. TrProgressForm disables its
 * owner between Begin and End and forwards Report calls from other threads to the UI thread. Its
 * cancel button signals Cts, which running work has to poll.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;

// Riconoscimento della lingua del testo in base alle parole di collegamento piu'
// frequenti di ciascuna lingua. Serve a decidere quando proporre la traduzione
// automatica e a scegliere da che lingua tradurre.
internal static class LangGuess
{
    /// <summary>
    /// The lists overlap (for example la, de, que), so one word can score for several languages.
    /// </summary>
    static readonly Dictionary<string, string[]> words = new Dictionary<string, string[]> {
        { "it", "il lo la le gli di che e non un una per con del della dei sono come ma anche questo questa mi ti si ho hai ha cosa perché più molto nel nella alla al sul".Split(' ') },
        { "en", "the of and to in is that it for you was with as are on be this have not but they at from or what we your can will my all there".Split(' ') },
        { "fr", "le la les des et est que pas pour dans un une vous nous je il elle ce qui sur avec ne se au du mais comme tout plus sont très fait".Split(' ') },
        { "de", "der die das und ist nicht ein eine zu den mit sich auf für von dem ich sie es wir auch aber wie noch nur oder wird sind bei nach".Split(' ') },
        { "es", "el la los las de que y en un una es por con no para su al lo como pero más este esta del se muy está yo tu mi son también".Split(' ') },
        { "pt", "o a os as de que e em um uma é por com não para seu ao como mas mais este esta do da se muito está eu tu meu são também você".Split(' ') }
    };
    public static string Guess(string text)
    {
        List<string> toks = new List<string>();
        // Tokens are lowercase runs of letters and apostrophes. Fewer than three tokens gives
        // null.
        foreach (Match m in Regex.Matches(text.ToLowerInvariant(), @"[\p{L}']+")) toks.Add(m.Value);
        if (toks.Count < 3) return null;
        string best = null; int bestScore = -1, second = -1;
        foreach (KeyValuePair<string, string[]> kv in words)
        {
            int s = 0;
            foreach (string t in toks) if (Array.IndexOf(kv.Value, t) >= 0) s++;
            // When a new leader appears, the previous best becomes the runner-up.
            if (s > bestScore) { second = bestScore; bestScore = s; best = kv.Key; }
            else if (s > second) second = s;
        }
        // Example: a best of 6 against a runner-up of 4 passes, since 6 is not below 6.0, but 5
        // against 4 gives null. A best below 2 always gives null.
        if (bestScore < 2 || bestScore < second * 1.5) return null;
        return best;
    }
}

// Finestra di avanzamento non modale di un'operazione lunga: la finestra
// proprietaria resta disabilitata finche' il lavoro e' in corso, mentre il
// pulsante di annullamento continua a funzionare.
internal class TrProgressForm : Form
{
    readonly Label text; readonly BusyBar bar; readonly Form owner;
    public readonly System.Threading.CancellationTokenSource Cts = new System.Threading.CancellationTokenSource();
    public TrProgressForm(Form owner, string title)
    {
        this.owner = owner; Text = title; Width = 440; Height = 150;
        FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false; ControlBox = false; ShowInTaskbar = false;
        BackColor = Th.Bg1; ForeColor = Th.Text; Font = Th.F9; Icon = Res.AppIcon;
        text = new Label { Left = 16, Top = 16, Width = 400, Height = 22, Text = "Avvio...", ForeColor = Th.Text, AutoEllipsis = true };
        Controls.Add(text);
        bar = new BusyBar { Left = 16, Top = 46, Width = 400, Height = 14 };
        Controls.Add(bar);
        // The button's Cts.Cancel only sets the token; the running work must check Cts for it to
        // take effect.
        Controls.Add(UI.Btn("Annulla", ClientSize.Width - 106, ClientSize.Height - 42, 90, 28, Th.Bg3, delegate { Cts.Cancel(); }, null, null, Th.F9));
    }
    /// <summary>
    /// Begin and End must be paired, or the owner window stays disabled.
    /// </summary>
    public void Begin() { if (owner != null) owner.Enabled = false; Show(owner); }
    public void End() { if (owner != null) owner.Enabled = true; Close(); }
    public void Report(string t, double f)
    {
        // Calls from other threads are posted asynchronously, and posting errors are swallowed,
        // for example once the window handle is gone.
        if (InvokeRequired) { try { BeginInvoke(new Action<string, double>(Report), t, f); } catch { } return; }
        // A negative f shows text only. For example, 0.374 shows "37%" and sets the bar to 0.374.
        text.Text = t + (f >= 0 ? "  " + (f * 100).ToString("0") + "%" : "");
        if (f >= 0) bar.Value = f;
    }
}
