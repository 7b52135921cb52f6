using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

// Autodiagnosi dell'editor di font:
//   ObnoVik --selftest-font <sorgente.ttf> <prefisso-di-output>
// Copre cio' che non si riesce a vedere a occhio: numero di glifi e metriche del
// caricamento, esportazione nei formati supportati, tabelle presenti,
// modifica dei contorni e disegno della finestra grafica.
static class FontSelfTest
{
    public static void Run(string input, string outPrefix)
    {
        StringBuilder log = new StringBuilder();
        FontFile font = FontFile.Load(input);
        log.AppendLine("glifi=" + font.Glyphs.Count + " upm=" + font.UnitsPerEm + " cff=" + font.IsCff
                       + " famiglia=" + font.Family + "/" + font.Style + " cmap=" + font.Cmap.Count);
        log.AppendLine("errore glifi: " + FontFile.LastError
                       + " tabelle=" + string.Join(",", font.Tables.Keys)
                       + " glyf=" + (font.Tables.ContainsKey("glyf") ? font.Tables["glyf"].Length : -1));
        File.WriteAllText(outPrefix + ".pre", log.ToString()); // biopsia se il test va in timeout

        int gid;
        // If the cmap has no entry for 'A', glyph 1 is used, so the font needs at least two
        // glyphs. The edit below also needs that glyph to have at least one contour.
        if (!font.Cmap.TryGetValue((int)'A', out gid)) gid = 1;
        Glyph glyph = font.Glyphs[gid];
        log.AppendLine("A: gid=" + gid + " contorni=" + glyph.Contours.Count
                       + " punti=" + glyph.Contours.Sum(c => c.Count) + " adv=" + glyph.Adv);

        // modifica la lettura: sposta di 50 unita' il primo punto del primo contorno
        glyph.Contours[0][0].X += 50;
        // e altera anche la grandezza di avanzamento
        glyph.Adv += 100;
        // inserisce un contorno di prova
        List<GPt> added = new List<GPt>();
        added.Add(new GPt(100, 500, true)); added.Add(new GPt(300, 500, true));
        added.Add(new GPt(300, 300, true)); added.Add(new GPt(100, 300, true));
        glyph.Contours.Add(added);
        glyph.Edited = true;
        font.Dirty = true;
        font.Rename("Prova Nice", "Bold");

        using (Bitmap bmp = new Bitmap(300, 300))
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The scale maps one em onto 250 pixels. At 1000 units per em it is 0.25, so the
            // 200-unit test square covers 50 pixels.
            using (GraphicsPath path = FontDraw.Path(glyph, 250.0 / font.UnitsPerEm, 20, 250))
                g.FillPath(Brushes.Black, path);
            bmp.Save(outPrefix + "_A.png");
        }

        // Each format is reloaded from disk and read at the same gid. A matching save shows the
        // advance raised by 100 and one more contour than the count logged for 'A'.
        foreach (string fmt in FontFile.Formats)
        {
            string outPath = outPrefix + "." + fmt;
            font.Save(outPath, fmt);
            FontFile re = FontFile.Load(outPath);
            Glyph ag = re.Glyphs[gid];
            log.AppendLine(fmt + ": " + new FileInfo(outPath).Length + " byte, glifi=" + re.Glyphs.Count
                           + " cff=" + re.IsCff + " nome=" + re.Family + "/" + re.Style
                           + " A.adv=" + ag.Adv + " A.contorni=" + ag.Contours.Count
                           + " A.punti=" + ag.Contours.Sum(c => c.Count));
        }

        // finestra di modifica: carica il font, la disegna e ne salva un'istantanea
        using (FontEditorForm form = new FontEditorForm(null))
        {
            form.Show();
            // This opens the source file, not the edited font, so the screenshot shows the
            // unmodified glyphs.
            form.OpenFont(input);
            // Pending messages are processed before the capture.
            Application.DoEvents();
            form.Refresh();
            using (Bitmap ui = new Bitmap(form.Width, form.Height))
            {
                form.DrawToBitmap(ui, new Rectangle(0, 0, form.Width, form.Height));
                ui.Save(outPrefix + "_ui.png");
            }
            log.AppendLine("ui ok: " + form.Text);
        }

        File.WriteAllText(outPrefix + ".txt", log.ToString());
    }
}
