using System.Globalization;

static class Idml
{
    public static CultureInfo IC = CultureInfo.InvariantCulture;
    /// <summary>
    /// Unparsable text yields 0.
    /// </summary>
    public static double Num(string s) { double d; double.TryParse(s, NumberStyles.Float, IC, out d); return d; }
}
