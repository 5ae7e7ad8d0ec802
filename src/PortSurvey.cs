// "vrh_port_survey": stand at the middle of a dock's seaward edge, face out
// to sea and run it. If a pier piece is underfoot, the heading snaps to the
// piece's nearest quarter-turn and the origin to its axis.
//
// The seabed is read from the heightmap, not by raycast, so the deck does not
// answer for the ground; a spot without a loaded heightmap is reported as
// missing.
//
// OUTPUTS (all in BepInEx/config/TelneRex, named by UTC time):
//   port_survey_<utc>.csv        the support points with their bed height
//   port_survey_<utc>_lanes.csv  every metre across the two boat lanes
//   port_survey_<utc>_meta.json  origin/yaw, pier piece, sea level and the
//                                build command

using System;
using System.Globalization;
using System.IO;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace TelneRex
{
    /// <summary>
    /// Survey points live in a frame whose origin sits on the pier's centre line at deck height,
    /// with +z pointing out to sea along the heading and +x to the right. Each point is turned into
    /// world space as origin + rotation * local offset.
    /// </summary>
    internal static class PortSurvey
    {
        // support_id, local x, local z, deck bearing y.
        private static readonly string[] Points =
        {
            "deck_01_-1.78_-1.78,-1.78,0.22,-0.32",
            "deck_01_-1.78_1.78,-1.78,3.78,-0.32",
            "deck_01_1.78_-1.78,1.78,0.22,-0.32",
            "deck_01_1.78_1.78,1.78,3.78,-0.32",
            "deck_02_-1.78_-1.78,-1.78,4.22,-0.32",
            "deck_02_-1.78_1.78,-1.78,7.78,-0.32",
            "deck_02_1.78_-1.78,1.78,4.22,-0.32",
            "deck_02_1.78_1.78,1.78,7.78,-0.32",
            "deck_03_-1.78_-1.78,-1.78,8.22,-0.32",
            "deck_03_-1.78_1.78,-1.78,11.78,-0.32",
            "deck_03_1.78_-1.78,1.78,8.22,-0.32",
            "deck_03_1.78_1.78,1.78,11.78,-0.32",
            "deck_04_-1.78_-1.78,-1.78,12.22,-0.32",
            "deck_04_-1.78_1.78,-1.78,15.78,-0.32",
            "deck_04_1.78_-1.78,1.78,12.22,-0.32",
            "deck_04_1.78_1.78,1.78,15.78,-0.32",
            "deck_05_-1.78_-1.78,-1.78,16.22,-0.32",
            "deck_05_-1.78_1.78,-1.78,19.78,-0.32",
            "deck_05_1.78_-1.78,1.78,16.22,-0.32",
            "deck_05_1.78_1.78,1.78,19.78,-0.32",
            "cargo_deck_-1.78_-1.78,-5.78,0.22,-0.32",
            "cargo_deck_-1.78_1.78,-5.78,3.78,-0.32",
            "cargo_deck_1.78_-1.78,-2.22,0.22,-0.32",
            "cargo_deck_1.78_1.78,-2.22,3.78,-0.32",
            "landing_pile_1,4.0,2.82,-1.34",
            "landing_pile_2,4.0,1.18,-1.34",
        };

        // Lane extents: x from, x to, z from, z to (small boat, large boat).
        private static readonly float[][] Lanes =
        {
            new[] { 4.63f, 8.75f, -4f, 8.25f },
            new[] { 2.12f, 10.62f, 8.55f, 36.55f },
        };

        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark, so the CSV commas stay column
        /// separators; at most three decimals are shown and trailing zeros are dropped, so 0.220
        /// prints as 0.22.
        /// </summary>
        private static string F(float v)
        {
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        // Ground height, only where a heightmap is there to answer.
        private static bool Bed(Vector3 p, out float h)
        {
            // h is 0 on failure, and a real bed can also be 0, so callers check the return value,
            // not h.
            h = 0f;
            // Ground height is asked for only where a heightmap covers the point; otherwise the
            // point counts as missing.
            if (Heightmap.FindHeightmap(p) == null) return false;
            h = ZoneSystem.instance.GetGroundHeight(p);
            return true;
        }

        private static string Run()
        {
            var player = Player.m_localPlayer;
            if (player == null) return "vrh_port_survey: no local player.";
            var pos = player.transform.position;
            var facing = player.transform.forward;
            // Flattened to the horizontal so looking up or down does not tilt the heading; looking
            // nearly straight up or down leaves almost nothing, and the run is refused.
            facing.y = 0f;
            if (facing.sqrMagnitude < 0.0001f) return "vrh_port_survey: can't tell which way you face.";
            facing.Normalize();

            Piece pier = null;
            RaycastHit hit;
            // Casts 3 m down from half a metre above the feet, so a deck at or just above foot
            // level is hit; the pier is the Piece that owns the hit collider.
            if (Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.down, out hit, 3f,
                    LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid")))
                pier = hit.collider.GetComponentInParent<Piece>();

            float yaw;
            var origin = pos;
            string pierName = "(none - using your facing)";
            if (pier != null)
            {
                pierName = Utils.GetPrefabName(pier.gameObject);
                float best = 999f;
                yaw = 0f;
                // Tries the pier's yaw plus 0, 90, 180 and 270 degrees and keeps the one nearest
                // the player's facing. With pier yaw 10 and facing 95, the candidates are 10, 100,
                // 190 and 280, so 100 wins at 5 degrees off.
                for (int quarter = 0; quarter < 4; quarter++)
                {
                    float angle = pier.transform.eulerAngles.y + 90f * quarter;
                    float off = Vector3.Angle(Quaternion.Euler(0f, angle, 0f) * Vector3.forward, facing);
                    if (off < best)
                    {
                        best = off;
                        yaw = Mathf.Repeat(angle, 360f);
                    }
                }
                // More than 30 degrees off means the facing lies well between two quarter-turns,
                // so the chosen heading would be ambiguous.
                if (best > 30f)
                    return "vrh_port_survey: you're facing " + best.ToString("0")
                        + " degrees off the pier's axis - face straight out to sea and run it again.";
                var across = Quaternion.Euler(0f, yaw, 0f) * Vector3.right;
                // Removes the sideways part of the player's offset from the pier centre, which
                // puts the origin on the pier's axis while keeping the player's distance along it;
                // the height comes from the deck surface that was hit.
                origin = pos - across * Vector3.Dot(pos - pier.transform.position, across);
                origin.y = hit.point.y;
            }
            else
            {
                // Atan2(x, z) gives a yaw where 0 faces +z, so facing (1, 0, 0) yields 90, and
                // Repeat folds negatives, so -90 becomes 270.
                yaw = Mathf.Repeat(Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg, 360f);
            }

            var rot = Quaternion.Euler(0f, yaw, 0f);
            // Sea level as a world height; lane depths are measured against it.
            float sea = ZoneSystem.instance.m_waterLevel;
            var dir = Path.Combine(BepInEx.Paths.ConfigPath, "TelneRex");
            Directory.CreateDirectory(dir);
            // One UTC stamp names all three output files so they pair up.
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            var csvPath = Path.Combine(dir, "port_survey_" + stamp + ".csv");

            var csv = new StringBuilder("support_id,x_m,z_m,deck_bearing_y_m,bed_y_m\n");
            int missing = 0;
            float lowest = 999f;
            float highest = -999f;
            foreach (var row in Points)
            {
                // Each Points row holds an id, local x, local z and a bearing value. Only x and z
                // are parsed, and the whole row is copied into the CSV with the bed height
                // appended.
                var cols = row.Split(',');
                float x = float.Parse(cols[1], CultureInfo.InvariantCulture);
                float z = float.Parse(cols[2], CultureInfo.InvariantCulture);
                float bed;
                // A missing point still gets a row with an empty bed column, so every run lists
                // all supports.
                if (!Bed(origin + rot * new Vector3(x, 0f, z), out bed))
                {
                    missing++;
                    csv.Append(row).Append(",\n");
                    continue;
                }
                // Bed heights are stored relative to the deck origin, so negative values lie below
                // the deck; lowest and highest keep their 999 and -999 seeds if no point was
                // measured.
                float rel = bed - origin.y;
                lowest = Mathf.Min(lowest, rel);
                highest = Mathf.Max(highest, rel);
                csv.Append(row).Append(',').Append(F(rel)).Append('\n');
            }
            File.WriteAllText(csvPath, csv.ToString());

            var lanes = new StringBuilder("lane,x_m,z_m,bed_y_m,water_depth_m\n");
            float shallowest = 999f;
            for (int lane = 0; lane < Lanes.Length; lane++)
            {
                // Each Lanes row is x from, x to, z from, z to, stepped in whole metres from the
                // start value, and the 0.001 slack lets a float end value still be included. The
                // small-boat lane gives x 4.63 to 8.63 (5 values) by z -4 to 8 (13 values), which
                // makes 65 samples.
                for (float x = Lanes[lane][0]; x <= Lanes[lane][1] + 0.001f; x++)
                {
                    for (float z = Lanes[lane][2]; z <= Lanes[lane][3] + 0.001f; z++)
                    {
                        float bed;
                        // Unlike support points, lane samples without a heightmap are left out of
                        // the file altogether.
                        if (!Bed(origin + rot * new Vector3(x, 0f, z), out bed)) continue;
                        // Depth is sea level minus bed in world heights; shallowest stays at 999
                        // when nothing was sampled.
                        float depth = sea - bed;
                        shallowest = Mathf.Min(shallowest, depth);
                        lanes.Append(lane == 0 ? "small_boat" : "large_boat")
                            .Append(',').Append(F(x))
                            .Append(',').Append(F(z))
                            .Append(',').Append(F(bed - origin.y))
                            .Append(',').Append(F(depth))
                            .Append('\n');
                    }
                }
            }
            File.WriteAllText(Path.Combine(dir, "port_survey_" + stamp + "_lanes.csv"), lanes.ToString());

            // Sea level relative to the deck origin, reused in the meta file, its command string
            // and the console summary.
            var water = F(sea - origin.y);
            var meta = "{\n"
                + " \"utc\": \"" + stamp + "\",\n"
                + " \"origin_world\": [" + F(origin.x) + ", " + F(origin.y) + ", " + F(origin.z) + "],\n"
                + " \"yaw_deg\": " + F(yaw) + ",\n"
                + " \"pier_piece\": \"" + pierName + "\",\n"
                + " \"sea_level_world\": " + F(sea) + ",\n"
                + " \"water_y_rel_deck\": " + water + ",\n"
                + " \"missing_points\": " + missing + ",\n"
                + " \"shallowest_lane_depth_m\": " + F(shallowest) + ",\n"
                + " \"build\": \"python build_berth.py --survey port_survey_" + stamp + ".csv --water-y " + water + " --out site_review\",\n"
                + " \"spawn_hint\": \"spawn_blueprint VRH_FirstPortBerth_ANCHOR_PROBE from=" + F(origin.x) + "," + F(origin.z) + "," + F(origin.y)
                + " refRot=" + F(yaw) + "  (confirm WEC help first)\"\n"
                + "}\n";
            File.WriteAllText(Path.Combine(dir, "port_survey_" + stamp + "_meta.json"), meta);

            Plugin.Note("port survey: origin " + origin + " yaw " + F(yaw) + " pier " + pierName + " -> " + csvPath);
            // The fixed 26 matches the number of rows in Points, and each newline-separated part
            // of this result becomes one console line.
            return "vrh_port_survey: pier piece " + pierName + ", heading " + F(yaw) + " deg, origin "
                + F(origin.x) + ", " + F(origin.y) + ", " + F(origin.z)
                + "\n  26 points: " + (26 - missing) + " measured"
                + (missing > 0 ? ", " + missing + " NOT LOADED (walk closer and rerun)" : "")
                + "; seabed " + F(highest) + " to " + F(lowest) + " m below the deck; calm water " + water
                + " m\n  shallowest water in the boat lanes: " + F(shallowest)
                + " m\n  written: " + csvPath + " (+ _meta.json, _lanes.csv)";
        }

        internal static class Register
        {
            /// <summary>
            /// Runs after each InitTerminal call to create the console command.
            /// </summary>
            [HarmonyPatch(typeof(Terminal), "InitTerminal")]
            [HarmonyPostfix]
            private static void Postfix()
            {
                try
                {
                    // Errors inside the command are caught and printed to the console, while a
                    // failure to create the command only logs a warning.
                    new Terminal.ConsoleCommand("vrh_port_survey",
                        "Roundhouse: measure the seabed for the first port berth (stand at the middle of the pier's seaward edge, face the sea)",
                        args =>
                        {
                            try
                            {
                                foreach (var line in Run().Split('\n'))
                                    args.Context.AddString(line);
                            }
                            catch (Exception e)
                            {
                                args.Context.AddString("vrh_port_survey failed: " + e.Message);
                            }
                        },
                        false, false, false, false, false, false, null, false, false, false);
                }
                catch (Exception e)
                {
                    Plugin.Warn("vrh_port_survey not registered: " + e.Message);
                }
            }
        }
    }
}
