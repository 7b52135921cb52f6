/*
 * Computes boolean operations on shapes by first flattening each shape into closed point rings.
 * All ring edges are split where they meet and merged into one shared set of vertices and
 * undirected edges. Each edge is labelled with a bit mask of the shapes on each side of it. Run
 * builds this set once, and Extract then traces the loops where a predicate over those masks
 * changes from one side to the other. Bit i of every mask is shape i in list order, so the first
 * shape is the one kept by difference.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

static class PolyBool {
    // Flattened-polygon shape from any shape incl. Bezier
    public static PolyShape FromObj(Obj o, double flat = 0.05) {
        ShapeObj s = o as ShapeObj;
        if (s == null) return null;
        GraphicsPath gp = s.GetPath();
        // A path with fewer than 3 points cannot make a ring, so it is disposed here and the
        // method returns null.
        if (gp.PointCount < 3) { gp.Dispose(); return null; }
        Matrix lm = o.LocalMatrix();
        // The path is transformed before flattening, so the flat tolerance is measured in
        // transformed units.
        gp.Transform(lm);
        lm.Dispose();
        // Flattening with an identity matrix only replaces curves by line segments within the flat
        // tolerance.
        using (Matrix fm = new Matrix()) gp.Flatten(fm, (float)flat);
        PolyShape ps = new PolyShape { EvenOdd = s.EvenOdd, Src = o };
        PointF[] pts = gp.PathPoints;
        byte[] tys = gp.PathTypes;
        List<PointF> cur = new List<PointF>();
        for (int i = 0; i < pts.Length; i++) {
            // The low three bits of a path type hold the point kind, and higher flag bits are
            // ignored. A Start point ends the current subpath, which is then stored as its own
            // ring.
            if ((tys[i] & 0x7) == (int)PathPointType.Start && cur.Count > 0) { Add(ps, cur); cur = new List<PointF>(); }
            cur.Add(pts[i]);
        }
        Add(ps, cur);
        gp.Dispose();
        // Returns null when every subpath was too small to keep.
        return ps.Rings.Count == 0 ? null : ps;
    }
    static void Add(PolyShape s, List<PointF> r) {
        // remove dup consecutive & closing dup
        List<PointF> rr = new List<PointF>();
        foreach (PointF pt in r) if (rr.Count == 0 || Math.Abs(rr[rr.Count - 1].X - pt.X) > 1e-7 || Math.Abs(rr[rr.Count - 1].Y - pt.Y) > 1e-7) rr.Add(pt);
        if (rr.Count > 1 && Math.Abs(rr[0].X - rr[rr.Count - 1].X) < 1e-7 && Math.Abs(rr[0].Y - rr[rr.Count - 1].Y) < 1e-7) rr.RemoveAt(rr.Count - 1);
        // A ring with fewer than three distinct points after deduplication is dropped without
        // notice.
        if (rr.Count < 3) return;
        s.Rings.Add(rr.ToArray());
    }

    /// <summary>
    /// Casts a ray toward +x and counts every ring together, tallying plain crossings for even-odd
    /// and signed crossings for nonzero winding.
    /// </summary>
    static bool Inside(PolyShape s, double x, double y) {
        int wind = 0, cross = 0;
        foreach (PointF[] r in s.Rings) {
            int m = r.Length;
            for (int i = 0; i < m; i++) {
                PointF a = r[i], b = r[(i + 1) % m];
                // The half-open test counts a vertex lying on the ray once and skips horizontal
                // edges. For an edge (0,0)→(0,2) and the point (-1,1): t=0.5, xi=0 > -1, so
                // cross=1 and wind=+1.
                if ((a.Y <= y) == (b.Y <= y)) continue;
                double t = (y - a.Y) / (b.Y - a.Y);
                double xi = a.X + t * (b.X - a.X);
                if (xi > x) { cross++; wind += b.Y > a.Y ? 1 : -1; }
            }
        }
        return s.EvenOdd ? (cross & 1) == 1 : wind != 0;
    }
    // bit i of mask: inside shape i
    static int Mask(List<PolyShape> shapes, double x, double y) {
        int m = 0;
        // A point inside shapes 0 and 2 gives mask 0b101 = 5.
        for (int i = 0; i < shapes.Count; i++) if (Inside(shapes[i], x, y)) m |= 1 << i;
        return m;
    }

    /// <summary>
    /// P holds vertices, E holds edges as pairs of vertex indices, and ML and MR hold the masks to
    /// the left and right of each edge, by index.
    /// </summary>
    class Arr { public List<PointF> P = new List<PointF>(); public List<int[]> E = new List<int[]>(); public int[] ML, MR; }

    static Arr Build(List<PolyShape> shapes) {
        List<double[]> segs = new List<double[]>();
        foreach (PolyShape s in shapes) foreach (PointF[] r in s.Rings) {
            int m = r.Length;
            // Zero-length edges are skipped so that later lengths and normals never divide by
            // zero.
            for (int i = 0; i < m; i++) { PointF a = r[i], b = r[(i + 1) % m]; if (Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y) > 1e-9) segs.Add(new double[] { a.X, a.Y, b.X, b.Y }); }
        }
        int n = segs.Count;
        List<double>[] split = new List<double>[n];
        // Every segment starts with its own endpoints as parameters 0 and 1, so only interior
        // split points are added later.
        for (int i = 0; i < n; i++) split[i] = new List<double> { 0.0, 1.0 };
        const double EPS = 1e-6;
        for (int i = 0; i < n; i++) {
            double[] p = segs[i];
            double minX = Math.Min(p[0], p[2]), maxX = Math.Max(p[0], p[2]), minY = Math.Min(p[1], p[3]), maxY = Math.Max(p[1], p[3]);
            double rx = p[2] - p[0], ry = p[3] - p[1];
            for (int j = i + 1; j < n; j++) {
                double[] q = segs[j];
                // Bounding-box rejection with an EPS margin avoids the exact test for pairs that
                // are far apart.
                if (Math.Max(q[0], q[2]) < minX - EPS || Math.Min(q[0], q[2]) > maxX + EPS || Math.Max(q[1], q[3]) < minY - EPS || Math.Min(q[1], q[3]) > maxY + EPS) continue;
                double sx = q[2] - q[0], sy = q[3] - q[1];
                double den = rx * sy - ry * sx;
                double rl = Math.Sqrt(rx * rx + ry * ry), sl = Math.Sqrt(sx * sx + sy * sy);
                // Scaling the threshold by both lengths makes the parallel test relative rather
                // than absolute.
                if (Math.Abs(den) < 1e-12 * rl * sl) {
                    // collinear: collect endpoint-on-other edges by distance param
                    double d = Math.Abs((q[0] - p[0]) * ry - (q[1] - p[1]) * rx) / rl;
                    if (d > EPS) continue;
                    foreach (int k in new[] { 0, 2 }) {
                        // Each endpoint of one overlapping segment is projected onto the other,
                        // and only strictly interior parameters are kept.
                        double tt = ((q[k] - p[0]) * rx + (q[k + 1] - p[1]) * ry) / (rl * rl);
                        if (tt > 1e-9 && tt < 1 - 1e-9) split[i].Add(tt);
                        double uu = ((p[k] - q[0]) * sx + (p[k + 1] - q[1]) * sy) / (sl * sl);
                        if (uu > 1e-9 && uu < 1 - 1e-9) split[j].Add(uu);
                    }
                    continue;
                }
                // Cramer's rule: t2 is the parameter along p and u2 the parameter along q at the
                // crossing point.
                double t2 = ((q[0] - p[0]) * sy - (q[1] - p[1]) * sx) / den;
                double u2 = ((q[0] - p[0]) * ry - (q[1] - p[1]) * rx) / den;
                // Dividing EPS by length turns a distance tolerance into a parameter tolerance.
                double tol = EPS / rl, tol2 = EPS / sl;
                if (t2 < -tol || t2 > 1 + tol || u2 < -tol2 || u2 > 1 + tol2) continue;
                // Values near 0 or 1 are skipped because those endpoints are already present.
                // Clamping keeps near-miss values in range.
                if (t2 > 1e-9 && t2 < 1 - 1e-9) split[i].Add(Math.Max(0, Math.Min(1, t2)));
                if (u2 > 1e-9 && u2 < 1 - 1e-9) split[j].Add(Math.Max(0, Math.Min(1, u2)));
            }
        }
        Arr arr = new Arr();
        Dictionary<long, int> map = new Dictionary<long, int>();
        Func<double, double, int> addV = (x, y) => {
            // Coordinates snap to a 1e-3 grid. For example, 1.0004 and 0.9996 both round to
            // kx=1000, so they share a key and the stored vertex is 1.0.
            long kx = (long)Math.Round(x * 1e3), ky = (long)Math.Round(y * 1e3), key = kx * 73856093L ^ ky * 19349663L ^ (kx << 20) ^ ky;
            int id;
            // When a key matches a vertex farther than 1.5e-3 away, a new vertex is created and
            // takes over that key.
            if (map.TryGetValue(key, out id)) { PointF e = arr.P[id]; if (Math.Abs(e.X - x) < 1.5e-3 && Math.Abs(e.Y - y) < 1.5e-3) return id; }
            id = arr.P.Count;
            // The snapped coordinates are stored, not the raw ones, so edges meeting at a split
            // share exact positions.
            arr.P.Add(new PointF((float)(kx / 1e3), (float)(ky / 1e3)));
            map[key] = id;
            return id;
        };
        HashSet<long> seen = new HashSet<long>();
        for (int i = 0; i < n; i++) {
            double[] p = segs[i];
            // Sorted parameters visit points in order along the segment. Points that snap together
            // give the same id and add no edge.
            List<double> sp = split[i].OrderBy(v => v).ToList();
            int prev = -1;
            foreach (double t in sp) {
                double x = p[0] + (p[2] - p[0]) * t, y = p[1] + (p[3] - p[1]) * t;
                int id = addV(x, y);
                if (prev >= 0 && prev != id) {
                    // The key ignores direction, so an edge shared by overlapping shapes is stored
                    // once, in the direction first seen.
                    long a = Math.Min(prev, id), b = Math.Max(prev, id), edgeKey = a * 1000003L + b;
                    if (seen.Add(edgeKey)) arr.E.Add(new[] { prev, id });
                }
                prev = id;
            }
        }
        // inclusion masks left and right of each edge
        int me = arr.E.Count;
        arr.ML = new int[me]; arr.MR = new int[me];
        double off = 0.002;
        for (int i = 0; i < me; i++) {
            PointF a = arr.P[arr.E[i][0]], b = arr.P[arr.E[i][1]];
            double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy);
            // (nx, ny) is the direction turned 90° counterclockwise in y-up terms. ML samples the
            // +normal side and MR the opposite side.
            double nx = -dy / len, ny = dx / len;
            double mx = (a.X + b.X) / 2, my = (a.Y + b.Y) / 2;
            // Short edges are probed at a quarter of their length so the sample stays near the
            // edge.
            double probe = Math.Min(off, len * 0.25);
            arr.ML[i] = Mask(shapes, mx + nx * probe, my + ny * probe);
            arr.MR[i] = Mask(shapes, mx - nx * probe, my - ny * probe);
        }
        return arr;
    }

    // Extract boundaries where in(left) != in(right) according to pred
    static List<PolyRegion> Extract(Arr a, Func<int, bool> pred, int regionMask) {
        Dictionary<int, List<int[]>> adj = new Dictionary<int, List<int[]>>();
        for (int i = 0; i < a.E.Count; i++) {
            bool l = pred(a.ML[i]), r = pred(a.MR[i]);
            if (l == r) continue;
            int from = a.E[i][0], to = a.E[i][1];
            // Edges are oriented so that the side meeting the predicate lies on their left.
            if (!l) { int t = from; from = to; to = t; }
            List<int[]> lst; if (!adj.TryGetValue(from, out lst)) adj[from] = lst = new List<int[]>();
            // The third entry is a visited flag, which ends the tracing when a loop returns to its
            // first edge.
            lst.Add(new[] { from, to, 0 });
        }
        List<PointF[]> loops = new List<PointF[]>();
        // The keys are copied to a list before looping over the dictionary.
        foreach (KeyValuePair<int, List<int[]>> kv in adj.ToList())
            foreach (int[] e in kv.Value) {
                if (e[2] != 0) continue;
                List<PointF> loop = new List<PointF>();
                int[] cur = e; int guard = 0;
                // The guard caps the walk if the edges never lead back to the start.
                while (cur[2] == 0 && guard++ < 1000000) {
                    cur[2] = 1;
                    loop.Add(a.P[cur[0]]);
                    int to = cur[1];
                    List<int[]> oL;
                    if (!adj.TryGetValue(to, out oL)) break;
                    List<int[]> outs = oL.Where(c => c[2] == 0).ToList();
                    if (outs.Count == 0) break;
                    int[] next;
                    if (outs.Count == 1) next = outs[0];
                    else {
                        // pick smallest clockwise turn
                        double inAng = Math.Atan2(a.P[cur[0]].Y - a.P[to].Y, a.P[cur[0]].X - a.P[to].X);
                        double best = double.MaxValue; next = outs[0];
                        foreach (int[] c in outs) {
                            double ang = Math.Atan2(a.P[c[1]].Y - a.P[to].Y, a.P[c[1]].X - a.P[to].X);
                            double turn = inAng - ang;
                            while (turn <= 1e-12) turn += 2 * Math.PI;
                            while (turn > 2 * Math.PI + 1e-12) turn -= 2 * Math.PI;
                            if (turn < best) { best = turn; next = c; }
                        }
                    }
                    cur = next;
                }
                if (loop.Count >= 3) loops.Add(Simplify(loop));
            }
        // drop degenerate
        loops = loops.Where(r => r.Length >= 3 && Math.Abs(Area(r)) > 1e-6).ToList();
        // group into regions (outer CCW/CW depends on orientation) by containment
        List<PolyRegion> regs = new List<PolyRegion>();
        if (loops.Count == 0) return regs;
        // loops whose area sign matches the largest loop are outers, the others are holes
        double largest = 0;
        // The sign of the loop with the largest absolute area decides which orientation counts as
        // outer.
        foreach (PointF[] r in loops) if (Math.Abs(Area(r)) > Math.Abs(largest)) largest = Area(r);
        bool outerPos = largest > 0;
        List<PointF[]> outers = loops.Where(r => (Area(r) > 0) == outerPos).ToList();
        List<PointF[]> holes = loops.Where(r => (Area(r) > 0) != outerPos).ToList();
        foreach (PointF[] o in outers) regs.Add(new PolyRegion { Outer = { o }, Mask = regionMask });
        foreach (PointF[] h in holes) {
            PolyRegion best = null; double ba = double.MaxValue;
            foreach (PolyRegion rg in regs) {
                double ao = Math.Abs(Area(rg.Outer[0]));
                // A hole goes to the smallest outer that is larger than it and contains its first
                // vertex. A hole with no such outer is dropped.
                if (ao > Math.Abs(Area(h)) && ao < ba && PointIn(rg.Outer[0], h[0])) { ba = ao; best = rg; }
            }
            if (best != null) best.Holes.Add(h);
        }
        return regs;
    }
    /// <summary>
    /// Shoelace formula: the result is positive for counterclockwise rings in y-up axes.
    /// </summary>
    static double Area(PointF[] r) { double a = 0; for (int i = 0, m = r.Length; i < m; i++) { PointF p = r[i], q = r[(i + 1) % m]; a += (double)p.X * q.Y - (double)q.X * p.Y; } return a / 2; }
    /// <summary>
    /// Even-odd ray casting on a single ring.
    /// </summary>
    static bool PointIn(PointF[] r, PointF pt) { bool inp = false; for (int i = 0, j = r.Length - 1; i < r.Length; j = i++) if ((r[i].Y > pt.Y) != (r[j].Y > pt.Y) && pt.X < (r[j].X - r[i].X) * (pt.Y - r[i].Y) / (r[j].Y - r[i].Y) + r[i].X) inp = !inp; return inp; }
    /// <summary>
    /// Removes a vertex whose distance from the chord between its neighbours is below 2e-4, or
    /// whose neighbours coincide. It keeps at least three points and stops after 50 passes. For
    /// a=(0,0), b=(1,0.0001), c=(2,0), cross=-0.0002 and nrm=2, so the distance is 1e-4 and b is
    /// removed.
    /// </summary>
    static PointF[] Simplify(List<PointF> r) {
        List<PointF> pts = r.ToList();
        bool went = true; int g = 0;
        while (went && pts.Count > 3 && g++ < 50) {
            went = false;
            for (int i = pts.Count - 1; i >= 0 && pts.Count > 3; i--) {
                PointF a = pts[(i + pts.Count - 1) % pts.Count], b = pts[i], c = pts[(i + 1) % pts.Count];
                double cross = (double)(b.X - a.X) * (c.Y - b.Y) - (double)(b.Y - a.Y) * (c.X - b.X);
                double nrm = Math.Sqrt((double)(c.X - a.X) * (c.X - a.X) + (double)(c.Y - a.Y) * (c.Y - a.Y));
                if (nrm < 1e-9 || Math.Abs(cross) / Math.Max(nrm, 1e-9) < 2e-4) { pts.RemoveAt(i); went = true; }
            }
        }
        return pts.ToArray();
    }

    // op: 0 union, 1 difference (first minus rest), 2 intersect, 3 divide
    public static List<PolyRegion> Run(List<PolyShape> shapes, int op) {
        Arr arr = Build(shapes);
        int n = shapes.Count;
        // With three shapes, all = 7.
        int all = (1 << n) - 1;
        if (op == 0) return Extract(arr, m => m != 0, all);
        // Difference keeps points inside shape 0 and in no other shape.
        if (op == 1) return Extract(arr, m => (m & 1) != 0 && (m & ~1) == 0, 1);
        if (op == 2) return Extract(arr, m => m == all, all);
        // divide: one set of regions per distinct non-empty mask found beside the edges
        HashSet<int> usedMasks = new HashSet<int>();
        // Mask 0 means outside every shape, so it never forms a region.
        for (int i = 0; i < arr.E.Count; i++) { if (arr.ML[i] != 0) usedMasks.Add(arr.ML[i]); if (arr.MR[i] != 0) usedMasks.Add(arr.MR[i]); }
        List<PolyRegion> acc = new List<PolyRegion>();
        foreach (int m in usedMasks.OrderBy(x => x))
            acc.AddRange(Extract(arr, mm => mm == m, m));
        return acc;
    }

    // helper: highest set bit index
    public static int TopIndex(int mask) { int idx = 0; for (int i = 0; i < 31; i++) if ((mask & (1 << i)) != 0) idx = i; return idx; }
}
