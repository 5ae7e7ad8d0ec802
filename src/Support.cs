/*
 * Adds a game-console command that reports the structural support and health of the building piece
 * under the crosshair and of the pieces touching it. A Harmony postfix on the terminal setup
 * creates the command, and its handler sends the text built by Run to the console one line at a
 * time. Run picks the target piece by raycast and finds neighbours with box overlaps. Line formats
 * each piece's readout, and Get reads its support value by reflection.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace TelneRex
{
    // Support/health readout. "vrh_support" (Terminal command):
    //   Lists the piece under the crosshair (raycast from the camera, the player skipped) with its
    //   WearNTear support value, material type and health — then every other WearNTear whose
    //   collider overlaps it, with the same readout (first 25 only).
    internal static class Support
    {
        internal static class Register
        {
            /// <summary>
            /// Runs after Terminal.InitTerminal. Any exception is only logged as a warning, so a
            /// failure here never reaches the game's own terminal setup.
            /// </summary>
            [HarmonyPatch(typeof(Terminal), "InitTerminal")]
            [HarmonyPostfix]
            private static void Postfix()
            {
                try
                {
                    new Terminal.ConsoleCommand("vrh_support",
                        "Roundhouse: support/health of the piece you look at and the pieces touching it",
                        (Terminal.ConsoleEventArgs args) =>
                        {
                            try
                            {
                                // Run returns one string joined with '\n', so each line is passed
                                // to AddString separately.
                                foreach (string line in Run().Split('\n'))
                                {
                                    args.Context.AddString(line);
                                }
                            }
                            catch (Exception ex)
                            {
                                args.Context.AddString("vrh_support failed: " + ex.Message);
                            }
                        });
                }
                catch (Exception ex)
                {
                    Plugin.Warn("vrh_support not registered: " + ex.Message);
                }
            }
        }

        private static string Run()
        {
            Camera cam = Camera.main;
            if (cam == null || Player.m_localPlayer == null)
            {
                return "vrh_support: load a world first.";
            }
            // The same mask is used for the raycast and for the overlap tests, so pieces on any
            // other layer are never found as a target or as a neighbour.
            int mask = LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid",
                "Default_small", "vehicle");
            RaycastHit[] hits = Physics.RaycastAll(cam.transform.position, cam.transform.forward, 30f, mask);
            // RaycastAll gives no guaranteed order, so the hits are sorted nearest-first. That way
            // the closest qualifying piece wins.
            Array.Sort(hits, (RaycastHit a, RaycastHit b) => a.distance.CompareTo(b.distance));
            WearNTear own = null;
            foreach (RaycastHit h in hits)
            {
                // Colliders under the local Player are skipped so the character's own body cannot
                // block the ray.
                if (h.collider.GetComponentInParent<Player>() != null)
                {
                    continue;
                }
                // A hit with no WearNTear above it, such as terrain, leaves own null, and the loop
                // goes on to the next farther hit.
                own = h.collider.GetComponentInParent<WearNTear>();
                if (own != null)
                {
                    break;
                }
            }
            if (own == null)
            {
                return "vrh_support: no building piece under the crosshair (30 m).";
            }
            StringBuilder sb = new StringBuilder("vrh_support: " + Line(own));
            int shown = 0;
            // A piece may have several colliders, and each solid one is tested on its own. The
            // same neighbour can therefore turn up more than once.
            foreach (Collider c in own.GetComponentsInChildren<Collider>())
            {
                if (c.isTrigger)
                {
                    continue;
                }
                Bounds b = c.bounds;
                // Expand grows the size, so each side moves out by 0.05 m. This catches pieces
                // that only touch. The box is the axis-aligned world bounds, so it is not rotated.
                b.Expand(0.1f);
                foreach (Collider o in Physics.OverlapBox(b.center, b.extents, Quaternion.identity, mask))
                {
                    WearNTear other = o.GetComponentInParent<WearNTear>();
                    if (other == null || other == own)
                    {
                        continue;
                    }
                    string line = "\n  touching: " + Line(other);
                    // Duplicates are removed by comparing text. Two different neighbours with
                    // identical readouts are shown only once.
                    if (sb.ToString().Contains(line))
                    {
                        continue;
                    }
                    sb.Append(line);
                    // When the 25th line is added, the method returns at once, which ends both
                    // loops.
                    if (++shown >= 25)
                    {
                        sb.Append("\n  (first 25 only)");
                        return sb.ToString();
                    }
                }
            }
            if (shown == 0)
            {
                sb.Append("\n  touching: nothing");
            }
            return sb.ToString();
        }

        private static string Line(WearNTear w)
        {
            Piece pc = w.GetComponent<Piece>();
            // The localized piece name is used when there is a Piece component; otherwise the
            // GameObject name is used.
            string name = pc != null ? Localization.instance.Localize(pc.m_name) : w.name;
            float support = Get(w, "GetSupport", "m_support");
            float hp = w.GetHealthPercentage();
            string extra = string.Empty;
            try
            {
                // Reflected; only the four-argument form is read.
                MethodInfo mi = AccessTools.Method(typeof(WearNTear), "GetMaterialProperties");
                if (mi != null && mi.GetParameters().Length == 4)
                {
                    // Invoke copies by-ref results back into this array, which is why a[0] and
                    // a[1] are read after the call. Any exception leaves extra empty.
                    object[] a = { 0f, 0f, 0f, 0f };
                    mi.Invoke(w, a);
                    extra = " / max " + ((float)a[0]).ToString("0", CultureInfo.InvariantCulture)
                        + " (min " + ((float)a[1]).ToString("0", CultureInfo.InvariantCulture) + ")";
                }
            }
            catch
            {
            }
            return name + " [" + w.m_materialType + "] support "
                + (float.IsNaN(support) ? "?" : support.ToString("0.#", CultureInfo.InvariantCulture)) + extra
                + ", health " + (hp * 100f).ToString("0", CultureInfo.InvariantCulture)
                + " % of " + w.m_health.ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Get tries a parameterless method first, then a field. A failure in either step falls
        /// through to the next, and NaN is returned when both fail.
        /// </summary>
        private static float Get(object o, string method, string field)
        {
            try
            {
                MethodInfo mi = AccessTools.Method(o.GetType(), method);
                if (mi != null && mi.GetParameters().Length == 0)
                {
                    return Convert.ToSingle(mi.Invoke(o, null));
                }
            }
            catch
            {
            }
            try
            {
                FieldInfo fi = AccessTools.Field(o.GetType(), field);
                if (fi != null)
                {
                    return Convert.ToSingle(fi.GetValue(o));
                }
            }
            catch
            {
            }
            return float.NaN;
        }
    }
}
