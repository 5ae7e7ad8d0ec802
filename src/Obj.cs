/*
 * Parses an OBJ file line by line, first filling pools of positions, normals and UVs, which are
 * converted to Y-up on read. Each face is fan-triangulated; near-zero-area triangles are dropped
 * and the others are oriented to agree with their corner normals. Every emitted triangle gets
 * three new vertices of its own. The result becomes a Unity Mesh that is registered with
 * MatDiag.TrackMesh so vrh_probe can later check its vertices. Load returns null when no triangle
 * survives.
 */
namespace TelneRex;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

// Minimal Wavefront OBJ loader: v / vn / vt / f lines, polygons fan-triangulated,
// positions and normals converted from the model's Z-up frame to Unity's Y-up.
internal static class Obj
{
    // Z-up model frame to Unity's Y-up: swap Y and Z.
    internal static UnityEngine.Vector3 Pos(float x, float y, float z)
    {
        return new UnityEngine.Vector3(x, z, y);
    }

    // The loaded mesh, its triangle count and how many triangles had their winding reversed.
    internal sealed class Result
    {
        internal UnityEngine.Mesh Mesh;
        /// <summary>
        /// Counts emitted triangles only, so degenerate ones are excluded; Reordered counts the
        /// ones whose winding was flipped.
        /// </summary>
        internal int Triangles;
        internal int Reordered;
    }

    internal static Result Load(string path, string meshName)
    {
        // V, VN and VT are the file's pools that face tokens index into; verts, normals and uvs
        // hold the mesh's per-corner output.
        var V = new List<UnityEngine.Vector3>();
        var VN = new List<UnityEngine.Vector3>();
        var VT = new List<UnityEngine.Vector2>();
        var verts = new List<UnityEngine.Vector3>();
        var normals = new List<UnityEngine.Vector3>();
        var uvs = new List<UnityEngine.Vector2>();
        var tris = new List<int>();
        var reorder = 0;
        var triCount = 0;
        var seps = new[] { ' ', '\t' };
        // Scratch arrays are reused across faces and grown only for polygons with more than four
        // corners.
        var corner = new int[4];
        var cvt = new int[4];
        var cvn = new int[4];
        var tri = new int[3];
        foreach (var raw in File.ReadLines(path))
        {
            var ln = raw.Trim();
            // Lines shorter than two characters and # comments are skipped; keywords other than v,
            // vn, vt and f are ignored.
            if (ln.Length < 2 || ln[0] == '#')
            {
                continue;
            }
            var p = ln.Split(seps, StringSplitOptions.RemoveEmptyEntries);
            if (p[0] == "v" && p.Length >= 4)
            {
                V.Add(Pos(F(p[1]), F(p[2]), F(p[3])));
            }
            else if (p[0] == "vn" && p.Length >= 4)
            {
                // Normals are unit length after the axis swap.
                VN.Add(Pos(F(p[1]), F(p[2]), F(p[3])).normalized);
            }
            else if (p[0] == "vt" && p.Length >= 3)
            {
                // Only u and v are read; a third texture coordinate is ignored.
                VT.Add(new UnityEngine.Vector2(F(p[1]), F(p[2])));
            }
            else if (p[0] == "f" && p.Length >= 4)
            {
                var n = p.Length - 1;
                if (corner.Length < n)
                {
                    corner = new int[n];
                    cvt = new int[n];
                    cvn = new int[n];
                }
                for (var i = 0; i < n; i++)
                {
                    var tok = p[i + 1];
                    var s = 0;
                    // s is a cursor shared by the three reads. Example: "5//2" gives position 4,
                    // then the empty slot yields -1 for the UV, then normal 1; a bare "5" yields
                    // -1 for both optional parts.
                    corner[i] = ReadIndex(tok, ref s, V.Count);
                    cvt[i] = ReadOptionalIndex(tok, ref s, VT.Count);
                    cvn[i] = ReadOptionalIndex(tok, ref s, VN.Count);
                }
                // Fan triangulation around corner 0: a quad gives (0,1,2) and (0,2,3).
                for (var t = 1; t + 1 < n; t++)
                {
                    tri[0] = 0;
                    tri[1] = t;
                    tri[2] = t + 1;
                    var p0 = V[corner[tri[0]]];
                    var p1 = V[corner[tri[1]]];
                    var p2 = V[corner[tri[2]]];
                    var gn = UnityEngine.Vector3.Cross(p1 - p0, p2 - p0);
                    // Triangles with near-zero area are skipped before anything is emitted or
                    // counted.
                    if (gn.sqrMagnitude < 1e-14f)
                    {
                        continue;
                    }
                    // Reverse the winding where it disagrees with the averaged corner normals;
                    // without corner normals the winding is always reversed.
                    var avg = UnityEngine.Vector3.zero;
                    foreach (var k in tri)
                    {
                        if (cvn[k] >= 0) avg += VN[cvn[k]];
                    }
                    if (avg.sqrMagnitude < 1e-10f) avg = -gn;
                    var flip = UnityEngine.Vector3.Dot(gn, avg) < 0f;
                    if (flip)
                    {
                        tri[1] = t + 1;
                        tri[2] = t;
                        reorder++;
                    }
                    triCount++;
                    // This flat normal is used only for corners without a file normal, and it
                    // follows the final winding.
                    var nf = flip ? -gn.normalized : gn.normalized;
                    foreach (var k in tri)
                    {
                        // Each triangle appends three new vertices instead of sharing them, so
                        // normals and UVs stay per face.
                        tris.Add(verts.Count);
                        verts.Add(V[corner[k]]);
                        normals.Add(cvn[k] >= 0 ? VN[cvn[k]] : nf);
                        uvs.Add(cvt[k] >= 0 ? VT[cvt[k]] : UnityEngine.Vector2.zero);
                    }
                }
            }
        }
        if (tris.Count == 0)
        {
            return null;
        }
        var mesh = new UnityEngine.Mesh { name = meshName };
        // 16-bit indices top out at 65535, so larger meshes switch to 32-bit indices.
        if (verts.Count > 65000)
        {
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        }
        mesh.SetVertices(verts);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();
        // Tangents are computed from the normals and UVs, so they must be set before this call.
        mesh.RecalculateTangents();
        MatDiag.TrackMesh(mesh);
        return new Result { Mesh = mesh, Triangles = triCount, Reordered = reorder };
    }

    private static float F(string s)
    {
        // Invariant culture makes "1.5" parse the same way in every locale; bad text throws
        // FormatException.
        return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    private static int ReadOptionalIndex(string token, ref int start, int count)
    {
        // The token has run out, so this optional component is absent.
        if (start >= token.Length)
        {
            return -1;
        }
        // An empty slot, as in "5//2": the slash is consumed and the component counts as absent.
        if (token[start] == '/')
        {
            start += 1;
            return -1;
        }
        return ReadIndex(token, ref start, count);
    }

    private static int ReadIndex(string token, ref int start, int count)
    {
        var slash = token.IndexOf('/', start);
        if (slash < 0)
        {
            slash = token.Length;
        }
        var v = 0;
        // The fast path accumulates plain digits; a sign, any other character or overflow sends
        // the text to int.Parse instead.
        var plain = slash > start;
        for (var i = start; plain && i < slash; i++)
        {
            var d = token[i] - '0';
            if (d < 0 || d > 9 || v > (int.MaxValue - d) / 10)
            {
                plain = false;
            }
            else
            {
                v = v * 10 + d;
            }
        }
        if (!plain)
        {
            v = int.Parse(token.Substring(start, slash - start), CultureInfo.InvariantCulture);
        }
        // Moves the cursor past the slash, or past the end of the token when there is none.
        start = slash + 1;
        // OBJ indices start at 1, and negative ones count back from the end of the pool: with
        // count 10, 3 gives 2 and -1 gives 9. A value of 0 gives count, which is out of range and
        // throws.
        var idx = v > 0 ? v - 1 : count + v;
        if (idx < 0 || idx >= count)
        {
            throw new FormatException("index " + v + " out of range");
        }
        return idx;
    }
}
