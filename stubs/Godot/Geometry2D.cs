// Stand-in for the Godot engine: Geometry2D.TriangulatePolygon, by ear clipping.
using System.Collections.Generic;

namespace Godot;

public static partial class Geometry2D
{
    // Counter-clockwise triangles as index triples; empty when the polygon cannot be cut.
    public static int[] TriangulatePolygon(Vector2[] polygon)
    {
        int n = polygon.Length;
        float area = 0;
        for (int i = 0; i < n; i++)
        {
            Vector2 a = polygon[i], b = polygon[(i + 1) % n];
            area += a.X * b.Y - b.X * a.Y;
        }
        var left = new List<int>();
        for (int i = 0; i < n; i++)
            left.Add(area >= 0 ? i : n - 1 - i);
        var tris = new List<int>();
        while (left.Count > 2)
        {
            bool cut = false;
            for (int k = 0; k < left.Count && !cut; k++)
            {
                int u = left[(k + left.Count - 1) % left.Count], v = left[k], w = left[(k + 1) % left.Count];
                Vector2 a = polygon[u], b = polygon[v], c = polygon[w];
                if (Cross(a, b, c) <= 1e-10f)
                    continue;
                bool empty = true;
                foreach (int p in left)
                    if (p != u && p != v && p != w && Cross(a, b, polygon[p]) >= 0 && Cross(b, c, polygon[p]) >= 0
                        && Cross(c, a, polygon[p]) >= 0)
                    {
                        empty = false;
                        break;
                    }
                if (!empty)
                    continue;
                tris.AddRange(new[] { u, v, w });
                left.RemoveAt(k);
                cut = true;
            }
            if (!cut)
                return new int[0];
        }
        return tris.ToArray();
    }

    private static float Cross(Vector2 a, Vector2 b, Vector2 c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
}
