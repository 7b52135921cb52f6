/*
 * A 2D affine matrix stored as six coefficients that maps x to A*x + C*y + E and y to B*x + D*y +
 * F, starting as identity. Parse reads six space-separated numbers through Idml.Num, ignores any
 * extra parts, and returns identity for empty input or fewer than six parts. Then composes two
 * matrices so the result applies this one first and o second.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

class Mx
{
    public double A = 1, B, C, D = 1, E, F;
    public static Mx Parse(string s)
    {
        Mx m = new Mx();
        if (string.IsNullOrEmpty(s)) return m;
        string[] p = s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (p.Length < 6) return m;
        m.A = Idml.Num(p[0]); m.B = Idml.Num(p[1]); m.C = Idml.Num(p[2]);
        m.D = Idml.Num(p[3]); m.E = Idml.Num(p[4]); m.F = Idml.Num(p[5]);
        return m;
    }
    // this ∘ o: prima questa, poi o
    public Mx Then(Mx o)
    {
        return new Mx
        {
            A = A * o.A + B * o.C, B = A * o.B + B * o.D,
            C = C * o.A + D * o.C, D = C * o.B + D * o.D,
            E = E * o.A + F * o.C + o.E, F = E * o.B + F * o.D + o.F
        };
    }
    public PointF Apply(double x, double y)
    {
        return new PointF((float)(A * x + C * y + E), (float)(B * x + D * y + F));
    }
    public double Det { get { return A * D - B * C; } }
}
