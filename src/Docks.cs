/*
 * Binds the Docks.Weatherproof setting and lets Apply adjust the WearNTear of pieces whose name
 * starts with vd_. It also registers a vrh_docks console command that reports the wear state of
 * nearby pieces. Apply records each name it changes in the shared Proofed set, which Report reads
 * back as a count. Report reads the WearNTear members IsWet, IsUnderWater and m_haveRoof through
 * reflection handles that are resolved once into static fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TelneRex
{
    /// <summary>
    /// Roundhouse docks: dock pieces <c>vd_*</c> can be made weatherproof, so their
    /// <see cref="WearNTear"/> takes no wear from rain or standing in water.
    /// </summary>
    internal static class Docks
    {
        internal static ConfigEntry<bool> Weatherproof;

        internal static void Bind(ConfigFile cfg)
        {
            Weatherproof = cfg.Bind("Docks", "Weatherproof", true,
                "Dock pieces (vd_*) take no wear from rain or standing in water. Support, damage and" +
                " repair are unchanged. Restart to apply.");
        }

        internal static bool IsDock(string pieceName)
        {
            // Uses an ordinal, case-sensitive prefix test, so vd_pier matches but VD_pier does
            // not, and a null name is never a dock.
            return pieceName != null && pieceName.StartsWith("vd_", StringComparison.Ordinal);
        }

        internal static void Apply(string pieceName, WearNTear wnt)
        {
            if (wnt == null || !IsDock(pieceName))
                return;
            // A null entry, meaning Bind has not run, is treated as enabled; only an explicit
            // false value skips the change.
            if (Weatherproof != null && !Weatherproof.Value)
                return;
            // Clears m_noRoofWear. The report prints this flag in its rainWaterWear column, so a
            // piece handled here shows there as off.
            wnt.m_noRoofWear = false;
            // Proofed is a set, so it counts distinct piece names rather than placed instances,
            // and applying the same name many times adds only one entry.
            Proofed.Add(pieceName);
        }

        private static System.Collections.Generic.List<string> Report(string filter)
        {
            System.Collections.Generic.List<string> o = new System.Collections.Generic.List<string>();
            Player p = Player.m_localPlayer;
            if (p == null)
                { o.Add("vrh_docks: no local player."); return o; }
            // Weatherproof prints as True while the entry is unbound, matching how Apply treats a
            // null entry.
            o.Add("vrh_docks: Weatherproof=" + (Weatherproof == null || Weatherproof.Value) +
                ", dock prefabs proofed=" + Proofed.Count + ", raining/wet weather=" + EnvMan.IsWet());

            var rows = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<float, string>>();
            foreach (WearNTear w in WearNTear.GetAllInstances())
            {
                if (w == null)
                    continue;
                // Each WearNTear instance is measured against a 20 m radius around the player, and
                // pieces outside it are skipped before any formatting.
                float d = Vector3.Distance(w.transform.position, p.transform.position);
                if (d > 20f)
                    continue;
                string nm = w.gameObject.name;
                // Cuts the name at (Clone), so both filtering and display use the prefab name.
                int j = nm.IndexOf("(Clone)");
                if (j >= 0)
                    nm = nm.Substring(0, j);
                // The filter is a case-insensitive substring match, so "vrh_docks VD_" and
                // "vrh_docks vd_" list the same rows.
                if (!string.IsNullOrEmpty(filter) &&
                    nm.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                // When a reflection handle did not resolve, its column prints False instead of
                // throwing.
                bool wet = s_isWet != null && (bool)s_isWet.Invoke(w, null);
                bool under = s_under != null && (bool)s_under.Invoke(w, null);
                bool roof = s_roof != null && (bool)s_roof.GetValue(w);
                rows.Add(new System.Collections.Generic.KeyValuePair<float, string>(d,
                    string.Format(CultureInfo.InvariantCulture,
                    "{0,-26} {1,5:0.0} m  health {2,5:0.0}%  rainWaterWear={3}  wet={4} underwater={5} roof={6}",
                    nm, d, w.GetHealthPercentage() * 100f,
                    w.m_noRoofWear ? "ON" : "off", wet, under, roof)));
            }
            // Sorts rows nearest first, using the distance kept as each row's key.
            rows.Sort((System.Collections.Generic.KeyValuePair<float, string> a,
                       System.Collections.Generic.KeyValuePair<float, string> b) => a.Key.CompareTo(b.Key));
            int n = 0;
            foreach (System.Collections.Generic.KeyValuePair<float, string> r in rows)
            {
                // Prints at most 25 rows. With 30 rows, n reaches 25 on the 26th row, a line
                // reports 5 more, and the loop stops.
                if (n++ >= 25) { o.Add("… " + (rows.Count - 25) + " more (add a name filter: vrh_docks vd_)"); break; }
                o.Add(r.Value);
            }
            // The result is also empty when a filter excludes every nearby piece, even though this
            // message mentions only distance.
            if (rows.Count == 0)
                o.Add("no pieces within 20 m.");
            return o;
        }

        internal static readonly System.Collections.Generic.HashSet<string> Proofed =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// Resolved once when the class is first used. AccessTools gives null for a member it
        /// cannot find, and Report checks for that before each call.
        /// </summary>
        private static readonly MethodInfo s_isWet = AccessTools.Method(typeof(WearNTear), "IsWet");
        private static readonly MethodInfo s_under = AccessTools.Method(typeof(WearNTear), "IsUnderWater");
        private static readonly FieldInfo s_roof = AccessTools.Field(typeof(WearNTear), "m_haveRoof");

        internal static class Register
        {
            /// <summary>
            /// Registers the command after Terminal.InitTerminal. Registration failures are logged,
            /// and failures while the command runs are printed to the console.
            /// </summary>
            [HarmonyPatch(typeof(Terminal), "InitTerminal"), HarmonyPostfix]
            private static void Postfix()
            {
                try
                {
                    new Terminal.ConsoleCommand("vrh_docks",
                        "Roundhouse: wear report for pieces within 20 m (health %, rain/water wear, wet, underwater, roof)",
                        (Terminal.ConsoleEventArgs args) =>
                        {
                            try
                            {
                                // The first argument after the command name, if present, becomes
                                // the name filter. Without it, every piece within 20 m is listed.
                                System.Collections.Generic.List<string> lines = Report(args.Length > 1 ? args[1] : null);
                                foreach (string l in lines) args.Context.AddString(l);
                            }
                            catch (Exception e) { args.Context.AddString("vrh_docks failed: " + e.Message); }
                        });
                }
                catch (Exception e) { Plugin.Warn("vrh_docks not registered: " + e.Message); }
            }
        }
    }
}
