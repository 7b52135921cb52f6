/*
 * Recolours a tool icon: a colour matrix drops the source RGB, keeps its alpha and adds Th.Text,
 * so every pixel takes that colour at its original opacity.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

partial class DesignForm : Form {
    /// <summary>Tinge l'icona di uno strumento con l'inchiostro del tema, tenendone la trasparenza.</summary>
    Image TInk(Image icon) {
        var b = new Bitmap(icon.Width, icon.Height);
        // The first three rows zero the colour inputs, the fourth passes alpha through, and the
        // last row is the constant added colour.
        var m = new ColorMatrix(new float[][] {
            new float[] { 0, 0, 0, 0, 0 }, new float[] { 0, 0, 0, 0, 0 }, new float[] { 0, 0, 0, 0, 0 }, new float[] { 0, 0, 0, 1, 0 },
            new float[] { Th.Text.R / 255f, Th.Text.G / 255f, Th.Text.B / 255f, 0, 1 } });
        using (var g = Graphics.FromImage(b)) using (var ia = new ImageAttributes()) {
            ia.SetColorMatrix(m);
            g.DrawImage(icon, new Rectangle(0, 0, b.Width, b.Height), 0, 0, icon.Width, icon.Height, GraphicsUnit.Pixel, ia);
        }
        return b;
    }
}
