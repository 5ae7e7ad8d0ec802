/*
 * Adds a vrh_capture console command that records how the two placed VRH_ pieces nearest the local
 * player sit against each other. Register's Harmony postfix on Terminal.InitTerminal creates the
 * command, and its handler calls Run and prints the message Run returns. Run gathers networked
 * VRH_ pieces, keeps the closest two, finds their nearest pair of snap points, and writes a JSON
 * file that it builds by hand with the small formatting helpers Q, N, V, R and M. Each outcome,
 * including a failure, comes back to the console as a single line of text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TelneRex
{
    internal static class Capture
    {
        private static string Run()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return "vrh_capture: no local player.";
            List<Piece> kit = new List<Piece>();
            foreach (Piece pc in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
            {
                // Keeps only VRH_ pieces that have a valid ZNetView. The prefix match is ordinal
                // and case-sensitive, so a name must start with exactly VRH_.
                if (pc != null && pc.gameObject.name.StartsWith("VRH_", StringComparison.Ordinal) && pc.GetComponent<ZNetView>() != null && pc.GetComponent<ZNetView>().IsValid()) kit.Add(pc);
            }
            Vector3 me = p.transform.position;
            // Sorts by squared distance to the player, which gives the same order as true distance
            // without taking square roots, so kit[0] and kit[1] are the two nearest pieces.
            kit.Sort((Piece a, Piece b) => { Vector3 da = a.transform.position - me, db = b.transform.position - me; return da.sqrMagnitude.CompareTo(db.sqrMagnitude); });
            if (kit.Count < 2) return "vrh_capture: need two placed Roundhouse pieces near you (found " + kit.Count + ").";
            Piece A = kit[0], B = kit[1];
            Transform aS = null, bS = null; float best = float.MaxValue;
            // Compares every snap on A with every snap on B: 4 snaps on A and 6 on B make 24
            // comparisons, and the pair with the smallest squared gap is kept in best.
            foreach (Transform sa in Snaps(A)) foreach (Transform sb in Snaps(B))
            {
                float d = (sa.position - sb.position).sqrMagnitude;
                if (d < best) { best = d; aS = sa; bS = sb; }
            }
            // aS stays null only when a piece yields no snap points, because any real pair gives a
            // d below float.MaxValue.
            if (aS == null) return "vrh_capture: the pieces have no snap points.";
            string dir = Path.Combine(BepInEx.Paths.ConfigPath, "TelneRex");
            // The file name carries the UTC time to the second, so two captures in the same second
            // write the same path and the later one replaces the earlier.
            Directory.CreateDirectory(dir); string path = Path.Combine(dir, "captured_pair_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".json");
            string json = "{\"provenance\":" + Q("CAPTURED runtime transform pair; TelneRex 0.5.7; " + DateTime.UtcNow.ToString("o")) + ",\"instances\":[" + Instance("A", A) + "," + Instance("B", B) +
                "],\"joints\":[{\"a\":\"A\",\"b\":\"B\",\"a_snap\":" + Q(aS.name) + ",\"b_snap\":" + Q(bS.name) + ",\"observed_snap_gap_m\":" + N(Mathf.Sqrt(best)) + "}]}";
            File.WriteAllText(path, json);
            // best is a squared distance, so it is rooted before display: a best of 0.0004 gives
            // 0.02 m, which is shown as 20.0 mm.
            return "vrh_capture: " + Name(A) + " (" + aS.name + ") + " + Name(B) + " (" + bS.name + "), snap gap " + (Mathf.Sqrt(best) * 1000f).ToString("0.0", CultureInfo.InvariantCulture) + " mm -> " + path;
        }
        /// <summary>
        /// Searches inactive children too and skips the piece's own transform, yielding only
        /// transforms tagged snappoint.
        /// </summary>
        private static IEnumerable<Transform> Snaps(Piece pc) { foreach (Transform t in pc.GetComponentsInChildren<Transform>(true)) if (t != pc.transform && t.CompareTag("snappoint")) yield return t; }
        /// <summary>
        /// Removes (Clone) wherever it appears, trims, then drops a leading VRH_, so
        /// VRH_wall(Clone) becomes wall.
        /// </summary>
        private static string Name(Piece pc) { string n = pc.gameObject.name.Replace("(Clone)", string.Empty).Trim(); return n.StartsWith("VRH_", StringComparison.Ordinal) ? n.Substring("VRH_".Length) : n; }
        private static string Instance(string id, Piece pc)
        {
            // The visual is the rh_new child when present. Without that child, vr is the root
            // itself and visual works out to the identity matrix.
            Transform root = pc.transform, vr = root.Find("rh_new") ?? root;
            Matrix4x4 visual = root.worldToLocalMatrix * vr.localToWorldMatrix;
            // snaps_local_matrix is written as the identity for every piece.
            return "{\"id\":" + Q(id) + ",\"kit\":\"uniform_kit_v1\",\"piece\":" + Q(Name(pc)) + ",\"position_unity\":" + V(root.position) + ",\"rotation_xyzw\":" + R(root.rotation) + ",\"scale\":" + V(root.lossyScale) +
                ",\"root_world_matrix\":" + M(root.localToWorldMatrix) + ",\"visual_local_matrix\":" + M(visual) + ",\"snaps_local_matrix\":" + M(Matrix4x4.identity) + "}";
        }
        private static string Q(string s) { StringBuilder sb = new StringBuilder("\""); foreach (char c in s) { if (c == '\\' || c == '"') sb.Append('\\').Append(c); else if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c); } return sb.Append('"').ToString(); }
        /// <summary>
        /// The R format with invariant culture keeps a float's round-trip precision and always uses
        /// a dot, so the numbers read back the same under any locale.
        /// </summary>
        private static string N(float x) { return x.ToString("R", CultureInfo.InvariantCulture); }
        private static string V(Vector3 v) { return "[" + N(v.x) + "," + N(v.y) + "," + N(v.z) + "]"; }
        private static string R(Quaternion q) { return "[" + N(q.x) + "," + N(q.y) + "," + N(q.z) + "," + N(q.w) + "]"; }
        /// <summary>
        /// Writes the matrix row by row as four arrays of four values, where m[r, c] is row r,
        /// column c.
        /// </summary>
        private static string M(Matrix4x4 m) { StringBuilder sb = new StringBuilder("["); for (int r = 0; r < 4; r++) { if (r > 0) sb.Append(','); sb.Append('['); for (int c = 0; c < 4; c++) { if (c > 0) sb.Append(','); sb.Append(N(m[r, c])); } sb.Append(']'); } return sb.Append(']').ToString(); }

        internal static class Register
        {
            /// <summary>
            /// Runs after Terminal.InitTerminal. Constructing the ConsoleCommand is the only
            /// registration step here, and a failure at that point is only logged through
            /// Plugin.Warn.
            /// </summary>
            [HarmonyPatch(typeof(Terminal), "InitTerminal"), HarmonyPostfix]
            private static void Postfix()
            {
                try
                {
                    // The handler catches its own exceptions and prints the message, so a failed
                    // capture appears in the console instead of propagating.
                    new Terminal.ConsoleCommand("vrh_capture", "Roundhouse: write a fitbench capture of the two nearest Roundhouse pieces", (Terminal.ConsoleEventArgs args) =>
                    { try { args.Context.AddString(Run()); } catch (Exception e) { args.Context.AddString("vrh_capture failed: " + e.Message); } });
                }
                catch (Exception e) { Plugin.Warn("vrh_capture not registered: " + e.Message); }
            }
        }
    }
}
