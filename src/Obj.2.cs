using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace TelneRex
{
    /// A deliberately small .obj reader.
    /// Supports v/vn/vt/f (inlined to meshes), and reorders any triangle whose vertex normals point
    /// against its winding. Normals are kept as authored; Unity recomputes bounds and tangents.
    internal static class Obj
    {
        internal sealed class Result
        {
            internal Mesh Mesh;
            internal int Triangles;
            internal int Reordered;
        }

        /// Swaps the y and z axes: (a, b, c) -> (a, c, b).
        internal static Vector3 Pos(float x, float y, float z) { return new Vector3(x, z, y); }

        internal static Result Load(string path, string meshName)
        {
            List<Vector3> v = new List<Vector3>(), vn = new List<Vector3>();
            List<Vector2> vt = new List<Vector2>();
            // Output lists: every triangle corner gets its own vertex, so vertex count is three
            // times the triangle count.
            List<Vector3> ov = new List<Vector3>(), on = new List<Vector3>();
            List<Vector2> ot = new List<Vector2>();
            List<int> tris = new List<int>();
            int reordered = 0, total = 0;

            char[] ws = { ' ', '\t' };
            foreach (string line in File.ReadAllLines(path))
            {
                string L = line.Trim();
                if (L.Length < 2 || L[0] == '#') continue;
                string[] p = L.Split(ws, StringSplitOptions.RemoveEmptyEntries);
                if (p[0] == "v" && p.Length >= 4) v.Add(Pos(F(p[1]), F(p[2]), F(p[3])));
                else if (p[0] == "vn" && p.Length >= 4) vn.Add(Pos(F(p[1]), F(p[2]), F(p[3])).normalized);
                else if (p[0] == "vt" && p.Length >= 3) vt.Add(new Vector2(F(p[1]), F(p[2])));
                else if (p[0] == "f" && p.Length >= 4)
                {
                    int n = p.Length - 1;
                    int[] pi = new int[n], ti = new int[n], ni = new int[n];
                    for (int i = 0; i < n; i++)
                    {
                        string[] d = p[i + 1].Split('/');
                        // Indices resolve against what has been read so far; an out-of-range index
                        // throws FormatException out of Load.
                        pi[i] = Idx(d[0], v.Count);
                        ti[i] = d.Length >= 2 && d[1].Length > 0 ? Idx(d[1], vt.Count) : -1;
                        ni[i] = d.Length >= 3 && d[2].Length > 0 ? Idx(d[2], vn.Count) : -1;
                    }
                    // fan-triangulate, correcting the winding per triangle: the triangle must face
                    // the way its own normals point
                    for (int k = 1; k + 1 < n; k++)
                    {
                        // Fan from corner 0: a quad 0,1,2,3 gives (0,1,2) and (0,2,3); n corners
                        // give n-2 triangles.
                        int[] fi = { 0, k, k + 1 };
                        Vector3 tp = v[pi[fi[0]]], b1 = v[pi[fi[1]]], b2 = v[pi[fi[2]]];
                        Vector3 geo = Vector3.Cross(b1 - tp, b2 - tp);
                        // Dropped triangles are not counted in total.
                        if (geo.sqrMagnitude < 1e-14f) continue; // hairline sliver, no defined face
                        Vector3 want = Vector3.zero;
                        foreach (int c in fi) if (ni[c] >= 0) want += vn[ni[c]];
                        // With no corner normals, want is -geo, so the dot product is negative and
                        // the triangle is always reversed and counted.
                        if (want.sqrMagnitude < 1e-10f) want = -geo;
                        bool flip = Vector3.Dot(geo, want) < 0f;
                        if (flip) { fi = new int[] { 0, k + 1, k }; reordered++; }
                        total++;
                        Vector3 nrm = flip ? -geo.normalized : geo.normalized;
                        foreach (int c in fi)
                        {
                            tris.Add(ov.Count);
                            ov.Add(v[pi[c]]);
                            on.Add(ni[c] >= 0 ? vn[ni[c]] : nrm);
                            ot.Add(ti[c] >= 0 ? vt[ti[c]] : Vector2.zero);
                        }
                    }
                }
            }
            // No usable faces gives null, not an empty mesh.
            if (tris.Count == 0) return null;

            Mesh mesh = new Mesh();
            mesh.name = meshName;
            // 16-bit indices stop at 65535; above 65000 vertices the mesh switches to 32-bit.
            if (ov.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(ov);
            mesh.SetNormals(on);
            mesh.SetUVs(0, ot);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            // Tangents use the normals, UVs and triangles set above, so this stays last.
            mesh.RecalculateTangents();
            return new Result { Mesh = mesh, Triangles = total, Reordered = reordered };
        }

        /// <summary>
        /// Invariant culture, so "0.5" parses the same under a comma-decimal locale; malformed
        /// numbers throw.
        /// </summary>
        private static float F(string s) { return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture); }

        private static int Idx(string s, int count)
        {
            int i = int.Parse(s, CultureInfo.InvariantCulture);
            // OBJ indices are 1-based and negatives count back from the end: with 10 read, "3"
            // gives 2, "-1" gives 9, "0" gives 10 and throws.
            int j = i > 0 ? i - 1 : count + i;
            if (j < 0 || j >= count) throw new FormatException("index " + s + " out of range");
            return j;
        }
    }
}
