/*
 * Tests text threading: one long run of words is linked through three fixed-height frames, and
 * ThreadFlow redistributes it across them. Checks cover linking and cycle refusal, rejoining the
 * frames into the source text, reflow after adding text or enlarging the first frame, a style span
 * carried into the frame holding its word, persistence of links, rendered ink in every frame, and
 * unlinking. The code calls ThreadFlow.Update after each edit before reading FlowText again.
 * Results are written to file + ".txt".
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;

internal static class ThreadSelfTest {
  private sealed class FrameSet {
    public TextObj[] fr;
    internal string Joined() {
      // Joins each frame's trimmed FlowText with single spaces, skipping frames with none, so text
      // split at word boundaries rejoins to the original.
      return String.Join(" ", 
        fr.Select(f => (f.FlowText ?? "").Trim())
          .Where(x => x.Length > 0)
          .ToArray());}
  }


  private static string Words(Doc d, TextObj[] fr) {
    return String.Join(" | ", fr.Select(
      f => (f.FlowText ?? f.Text).Replace("\n","/").Trim())
      .Select(x => x.Length > 40 ?
        x.Substring(0,18) + "..." + x.Substring(x.Length - 18) : x)
      .ToArray());
  }

  public static void Run(string file) {
    StringBuilder rep = new StringBuilder();
    Doc d = new Doc();
    Page pg = d.Pages[0];
    pg.W = 500;
    pg.H = 400;
    // un testo lungo che non ci sta in un riquadro solo
    String lungo = String.Join(" ", Enumerable.Range(1, 70).Select(
      i => "w" + i).ToArray());
    TextObj a = new TextObj { Text = lungo, X = 20, Y = 20, W = 220, H = 50,
      Size = 14, AutoH = false };
    TextObj b = new TextObj { Text = "", X = 260, Y = 20, W = 220, H = 50,
      Size = 14, AutoH = false };
    TextObj c = new TextObj { Text = "", X = 20, Y = 120, W = 460, H = 200,
      Size = 14, AutoH = false };
    TextObj[] orig = new TextObj[] { a, b, c };
    foreach (var o in orig) { d.AssignIds(o); pg.Items.Add(o); }

    // ----- collegamento ---------------------------------------------------
    FrameSet frames = new FrameSet();
    frames.fr = new TextObj[] {a, b, c};
    // Operands run left to right, so a->b and b->c exist before c->a is tried, and that last link
    // is expected to fail as a cycle.
    rep.AppendLine("collegamento riuscito: "
      + ThreadFlow.Link(d, a, b) + ", " + ThreadFlow.Link(d, b, c)
      + "; ciclo rifiutato: " + !ThreadFlow.Link(d, c, a));
    Func<String> joined = frames.Joined;
    rep.AppendLine("testo ricomposto uguale all'originale: "
      + (joined() == lungo) + "; " + Words(d, frames.fr));

    // catena dalla parte destra
    rep.AppendLine("testa di c: " + (ThreadFlow.Head(d, c) == a)
      + ", catena di b: " + ThreadFlow.Chain(d, b).Count + " riquadri");

    // testo aggiunto al primo riquadro: finisce nell'ultimo
    String prima = c.FlowText;
    // prima is taken before the append so the report can show that c ended with "w70" before and
    // with "finale" after the reflow.
    a.SetText(lungo + " finale");
    ThreadFlow.Update(d);
    rep.AppendLine("dopo aver aggiunto testo, l'ultimo riquadro finisce con 'finale': "
      + c.FlowText.EndsWith("finale") + " (prima " + prima.EndsWith("w70") + ")");

    // ingrandire il primo riquadro porta indietro testo
    int n1 = a.FlowText.Split(' ').Length;
    a.H = 120;
    ThreadFlow.Update(d);
    rep.AppendLine("primo riquadro piu' alto: parole " + n1 + " -> "
      + a.FlowText.Split(' ').Length + " (deve crescere); ricomposto uguale: "
      + (joined() == a.Text));
    a.H = 50;
    ThreadFlow.Update(d);

    // stile per parole: un riquadro della catena ha stile a span
    int pos = a.Text.IndexOf("w60");
    a.StyleRange(pos, 3, s => { s.Bold = 1;
      s.Fill = PaintDef.Solid(Color.Red); });
    ThreadFlow.Update(d);
    TextObj fin = frames.fr.First(
      f => f.FlowText.Contains("w60"));
    // The span set on a.Text is expected to reappear exactly once in the frame holding "w60", with
    // offsets local to that frame's FlowText.
    rep.AppendLine("w60 in un riquadro con stile: "
      + (fin.FlowSpans.Count == 1
         && fin.FlowText.Substring(fin.FlowSpans[0].Start, fin.FlowSpans[0].Len)
            == "w60"));

    // salvataggio e riapertura
    Doc d2 = Doc.Load(Save(d, file + ".ndz"));
    TextObj da = (TextObj) d2.Pages[0].Items[0];
    TextObj db = (TextObj) d2.Pages[0].Items[1];
    // The link survives reload as an id, so a's NextId should equal b's Id.
    rep.AppendLine("riaperto: NextId " + (da.NextId == db.Id)
      + ", stili " + da.Spans.Count);

    // -------- resa: tre riquadri catene, nero sui pixel -------------------
    Func<int,int,int,int,int> ink = null;
    using (Bitmap bmp = Engine.RenderPage(d2, d2.Pages[0], 1.5,
        new DrawOpts(), false)) {
      bmp.Save(file + ".png");
      ink = (x0,y0,x1,y1) => {
        int n = 0;
        // Bounds are page points scaled by the 1.5 render factor, matching each frame's rectangle;
        // brightness below 0.5 counts as ink.
        for (int y = (int) (y0*1.5); y < (int) (y1*1.5); y++)
          for (int x = (int) (x0*1.5); x < (int) (x1*1.5); x++)
            if (bmp.GetPixel(x,y).GetBrightness() < 0.5f) n++;
        return n;
      };
      rep.AppendLine("inchiostro nei tre riquadri: " + ink(20,20,240,70)
        + ", " + ink(260,20,480,70) + ", " + ink(20,120,480,320) + " (tutti > 0)");
    }

    // togliere il riquadro di mezzo della catena
    TextObj mid = (TextObj) d2.Pages[0].Items[1];
    TextObj dopo = (TextObj) d2.Pages[0].Items[2];
    d2.Pages[0].Items.Remove(mid);
    ThreadFlow.Update(d2);
    rep.AppendLine("tolto il riquadro di mezzo: la catena si ferma, c mostra "
      + (dopo.FlowText == null ? "il proprio testo (vuoto)" : "ancora un flusso")
      + "; a ha " + (da.FlowText != null
        ? "flusso di " + da.FlowText.Split(' ').Length + " parole" : "tutto il testo"));

    // scollegamento: torna a mostrare il testo proprio
    ThreadFlow.Link(d, a, null);
    // This unlinks a in the original d, not the reloaded d2; b counts as free if it has no flow or
    // its chain holds two frames.
    rep.AppendLine("scollegato: a mostra tutto il testo = " + (a.FlowText == null)
      + ", b e' libero = " + (b.FlowText == null || ThreadFlow.Chain(d, b).Count == 2));

    File.WriteAllText(file + ".txt", rep.ToString());
  }

  private static String Save(Doc d, String path) {
    d.Save(path);
    return path;
  }
}
