using System;
using System.Collections.Generic;
using System.Numerics;

namespace QuabeTec.EarthModels
{
    /// <summary>
    /// Globe projection for the geography view: unit vectors with Y as the polar axis, turned into
    /// camera space (Z &gt; 0 faces the viewer) and projected orthographically, north up.
    /// </summary>
    public static class Geometry
    {
        public static Vector3 LatLonToUnit(double lat, double lon)
        {
            var la = lat * Math.PI / 180d;
            var lo = lon * Math.PI / 180d;
            return new Vector3((float)(Math.Cos(la) * Math.Sin(lo)), (float)Math.Sin(la), (float)(Math.Cos(la) * Math.Cos(lo)));
        }

        public static Vector3 ToCamera(Vector3 v, Matrix4x4 model, Matrix4x4 view) =>
            Vector3.Transform(Vector3.Transform(v, model), view);

        public static Vector2 Project(Vector3 v, float r, float cx, float cy) => new(cx + v.X * r, cy - v.Y * r);

        /// <summary>A line of [lon, lat] points; points with fewer than two numbers are invalid.</summary>
        public static List<List<Vector2>> ProjectPolyline(IReadOnlyList<double[]> latLon, Matrix4x4 model, Matrix4x4 view,
            float r, float cx, float cy, bool closed)
        {
            var units = new Vector3[latLon.Count];
            var valid = new bool[latLon.Count];
            for (var i = 0; i < latLon.Count; i++)
            {
                if (latLon[i].Length < 2) continue;
                units[i] = LatLonToUnit(latLon[i][1], latLon[i][0]);
                valid[i] = true;
            }
            return ProjectUnitPolyline(units, valid, model, view, r, cx, cy, closed);
        }

        /// <summary>
        /// The visible pieces of a line on the globe. A piece ends where the line meets an invalid
        /// point or passes behind the globe (cut at the limb); a closed line whose first and last
        /// pieces meet at the start is joined back into one piece.
        /// </summary>
        public static List<List<Vector2>> ProjectUnitPolyline(Vector3[] units, bool[] valid, Matrix4x4 model, Matrix4x4 view,
            float r, float cx, float cy, bool closed)
        {
            var pieces = new List<List<Vector2>>();
            var n = units.Length;
            if (n == 0) return pieces;
            List<Vector2>? current = null;
            Vector3? previous = null;
            var firstStartsAtZero = false;
            var steps = closed ? n + 1 : n;
            for (var s = 0; s < steps; s++)
            {
                var i = s % n;
                if (!valid[i])
                {
                    Close(pieces, ref current);
                    previous = null;
                    continue;
                }
                var v = ToCamera(units[i], model, view);
                if (v.Z <= 0f)
                {
                    // Leaving the visible side: the piece ends on the limb.
                    if (current != null && previous is { } a) current.Add(Project(Limb(a, v), r, cx, cy));
                    Close(pieces, ref current);
                    previous = v;
                    continue;
                }
                if (current == null)
                {
                    current = new List<Vector2>();
                    if (s == 0) firstStartsAtZero = true;
                    // Coming round from behind: the piece starts on the limb.
                    else if (previous is { } b && b.Z <= 0f) current.Add(Project(Limb(b, v), r, cx, cy));
                }
                current.Add(Project(v, r, cx, cy));
                previous = v;
            }
            var endsAtStart = current != null;
            Close(pieces, ref current);
            if (closed && endsAtStart && firstStartsAtZero && pieces.Count > 1)
            {
                var last = pieces[^1];
                pieces.RemoveAt(pieces.Count - 1);
                last.AddRange(pieces[0].GetRange(1, pieces[0].Count - 1));
                pieces[0] = last;
            }
            return pieces;
        }

        private static void Close(List<List<Vector2>> pieces, ref List<Vector2>? current)
        {
            if (current is { Count: >= 2 }) pieces.Add(current);
            current = null;
        }

        /// <summary>The point between a and b where the line crosses Z = 0, pushed onto the sphere.</summary>
        private static Vector3 Limb(Vector3 a, Vector3 b)
        {
            var t = a.Z / (a.Z - b.Z);
            var p = Vector3.Lerp(a, b, t);
            p.Z = 0;
            return p.LengthSquared() > 1e-12f ? Vector3.Normalize(p) : p;
        }
    }
}
