using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TelneRex
{
    /// <summary>
    /// How far anyone sitting on our seats is lowered.
    ///
    /// The drop is measured from the vanilla chairs: for each, the top of the lowest
    /// non-trigger collider at, above or up to 0.02 m below its attach point (whose
    /// footprint covers it) is compared with the attach point, and the median of those
    /// distances is used. The SeatLower setting adds to it. When no chair can be measured
    /// the drop stays 0.
    /// </summary>
    internal static partial class Seats
    {
        /// <summary>
        /// Name of the attach point child created under our seats. ApplyLive only moves
        /// attach points with this name.
        /// </summary>
        internal const string AttachName = "rh_attach";

        /// <summary>
        /// Vertical distance, metres, measured from the vanilla chairs (median).
        /// </summary>
        internal static float Drop;

        /// <summary>True once calibration ran and found a seat surface.</summary>
        internal static bool Measured = false;

        /// <summary>Extra lowering set by the player.</summary>
        internal static BepInEx.Configuration.ConfigEntry<float> SeatLower = null;

        internal static void Bind(BepInEx.Configuration.ConfigFile cfg)
        {
            SeatLower = cfg.Bind(
                "Seating", "SeatLower", 0.0f,
                new BepInEx.Configuration.ConfigDescription(
                    "Extra metres to lower anyone sitting on a Roundhouse/village seat, "
                    + "on top of the drop measured from the vanilla chairs. Negative raises. "
                    + "Applies live, no restart; stand up and sit again to see it.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(-0.6f, 0.6f)
                ));
            // Seats already placed are moved at once; new seats read Offset when MakeAttach runs.
            SeatLower.SettingChanged += (s, e) => ApplyLive();
        }

        /// <summary>Metres below the seat surface for sitters: measured drop plus SeatLower.</summary>
        internal static float Offset { get { return Drop + (SeatLower != null ? SeatLower.Value : 0f); } }

        /// <summary>
        /// Measure the seat surface under each vanilla chair's attach point (see class
        /// docs) and take the median as the drop.
        /// </summary>
        internal static void Calibrate(ObjectDB db, ZNetScene zs)
        {
            var drops = new List<float>();
            // Chairs missing from the game are skipped; the median comes from whichever of these
            // still exist.
            string[] names = { "piece_chair", "piece_chair02", "piece_chair03", "piece_bench01", "piece_throne01", "piece_blackmarble_bench" };
            foreach (var name in names)
            {
                var go = Plugin.FirstPiece(db, zs, name);
                if (go == null) continue;
                try
                {
                    var chair = go.GetComponentInChildren<Chair>(true);
                    if (chair == null || chair.m_attachPoint == null) { Plugin.Note("seat calibration: " + name + " has no chair attach point."); continue; }
                    var t = go.transform;
                    // The attach point is taken into the chair's local space so it can be compared
                    // with the local collider bounds.
                    var ap = t.InverseTransformPoint(chair.m_attachPoint.position);
                    float best = float.PositiveInfinity;
                    var report = new List<string>();
                    foreach (var col in go.GetComponentsInChildren<Collider>(true))
                    {
                        Bounds lb;
                        if (!LocalBounds(col, t, out lb)) continue;
                        // Trigger colliders are written to the report before being skipped, so the
                        // log shows every collider.
                        report.Add(col.GetType().Name + " " + col.name + " y " + F(lb.min.y) + ".." + F(lb.max.y) + " x " + F(lb.min.x) + ".." + F(lb.max.x) + " z " + F(lb.min.z) + ".." + F(lb.max.z) + (col.isTrigger ? " trigger" : ""));
                        if (col.isTrigger) continue;
                        // The seat is the collider whose footprint covers the attach point
                        // (0.05 m slack) and whose top is not more than 0.02 m below it;
                        // the lowest such top wins.
                        if (ap.x < lb.min.x - 0.05f || ap.x > lb.max.x + 0.05f) continue;
                        if (ap.z < lb.min.z - 0.05f || ap.z > lb.max.z + 0.05f) continue;
                        // A top up to 0.02 m below the attach point still counts, to allow for
                        // small authoring error.
                        if (lb.max.y < ap.y - 0.02f) continue;
                        if (lb.max.y < best) best = lb.max.y;
                    }
                    string line = "seat calibration: " + name + " attach " + F(ap.x) + "," + F(ap.y) + "," + F(ap.z) + "; colliders: " + string.Join(" | ", report.ToArray());
                    // Only drops from -0.02 m (the tolerance above) up to but not including 0.8 m
                    // are kept; a larger gap means the collider found is not the seat.
                    if (!float.IsInfinity(best) && best - ap.y >= -0.02f && best - ap.y < 0.8f)
                    {
                        drops.Add(best - ap.y);
                        line += " -> seat top " + F(best) + ", drop " + F(best - ap.y);
                    }
                    else line += " -> no seat surface under the attach point";
                    Plugin.Note(line);
                }
                catch (Exception ex) { Plugin.Warn("seat calibration: " + name + " failed: " + ex.Message); }
            }
            if (drops.Count > 0)
            {
                drops.Sort();
                // Upper median: drops 0.1, 0.2, 0.3, 0.4 give index 2, so 0.3.
                Drop = drops[drops.Count / 2];
                Measured = true;
                Plugin.Note("seat calibration: using drop " + F(Drop) + " m (median of " + drops.Count + "), plus SeatLower " + F(SeatLower != null ? SeatLower.Value : 0f) + ".");
            }
            else
            {
                // Drop is reset rather than kept, so a second calibration that finds nothing
                // cannot leave an old value behind.
                Drop = 0f;
                Measured = false;
                Plugin.Warn("seat calibration: no vanilla chair could be measured; sitters use the authored surface point plus SeatLower only.");
            }
        }

        /// <summary>
        /// Create a seat's attach point under the seat, Offset metres below the seat's
        /// own origin.
        /// </summary>
        internal static Transform MakeAttach(Transform seat)
        {
            var go = new GameObject(AttachName);
            go.transform.SetParent(seat, false);
            // Negative y lowers the sitter: with Drop 0.45 and SeatLower 0.1, the point sits at y
            // -0.55.
            go.transform.localPosition = new Vector3(0f, -Offset, 0f);
            go.transform.localRotation = Quaternion.identity;
            return go.transform;
        }

        /// <summary>Re-position the attach point of every placed seat for a new SeatLower value, live.</summary>
        internal static void ApplyLive()
        {
            int n = 0;
            try
            {
                // FindObjectsOfTypeAll also returns inactive and prefab chairs; the name check
                // limits changes to attach points MakeAttach created.
                foreach (var chair in Resources.FindObjectsOfTypeAll<Chair>())
                {
                    // Vanilla chairs never carry AttachName, so they are never moved.
                    if (chair == null || chair.m_attachPoint == null || chair.m_attachPoint.name != AttachName) continue;
                    chair.m_attachPoint.localPosition = new Vector3(0f, -Offset, 0f);
                    n++;
                }
                Plugin.Note("seat height: " + n + " seat(s) now " + F(Offset) + " m below the seat surface.");
            }
            catch (Exception ex) { Plugin.Warn("seat height update failed: " + ex.Message); }
        }

        /// <summary>
        /// Invariant culture keeps a dot as decimal separator in the log whatever the system
        /// locale.
        /// </summary>
        private static string F(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
    }
}
