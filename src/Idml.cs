/*
 * Holds the invariant culture as a shared static field of the partial Idml class.
 */
using System.Globalization;

partial class Idml
{
    public static CultureInfo IC = CultureInfo.InvariantCulture;
}
