/*
 * Drives the plugin's console commands through Boot.Run and checks the lines they print and the
 * JSON and CSV files they write under config/TelneRex. Most tests start with Boot.Clear, spawn
 * pieces at fixed coordinates, move the player with goto and then run one command. The helpers
 * Written, Json and Floats turn a printed "-> path" line into the parsed file and its number
 * arrays. The mat test and the docks test change shared game state, and each puts it back in a
 * finally block so that later tests see the default look and dry weather.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using TelneRex;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xunit never runs test classes of the same collection in parallel, which matters because they
    /// all share one game scene and one Boot.Log.
    /// </summary>
    [Collection("Game")]
    public class CommandTests
    {
        /// <summary>
        /// xunit builds a new instance for each test, so Boot.Start runs before every test in this
        /// class.
        /// </summary>
        public CommandTests() { Boot.Start(); }

        private static string Dir { get { return Path.Combine(BepInEx.Paths.ConfigPath, "TelneRex"); } }

        /// <summary>The file a command printed after "-> ", which must exist under config/TelneRex.</summary>
        private static string Written(string line)
        {
            // Ordinal search for the arrow, for example "x -> /a/b" gives i = 1 and the path
            // "/a/b" starts 4 characters later; i > 0 also fails lines that have no arrow.
            int i = line.IndexOf(" -> ", StringComparison.Ordinal);
            Assert.True(i > 0, line);
            string path = line.Substring(i + 4);
            // The appended separator makes the check fail for a sibling folder whose name merely
            // starts with "TelneRex".
            Assert.StartsWith(Dir + Path.DirectorySeparatorChar, path);
            Assert.True(File.Exists(path), path);
            return path;
        }

        private static JsonElement Json(string path) { return JsonDocument.Parse(File.ReadAllText(path)).RootElement; }

        /// <summary>
        /// GetSingle throws on any element that is not a number, so a malformed array fails the
        /// test here.
        /// </summary>
        private static float[] Floats(JsonElement array) { return array.EnumerateArray().Select(e => e.GetSingle()).ToArray(); }

        private static GameObject Placed(string prefab)
        {
            // Unity names instantiated copies "<prefab>(Clone)"; Assert.Single fails if the scene
            // holds zero or several such pieces, so callers must Clear first.
            return Assert.Single(UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None), p => p.gameObject.name == prefab + "(Clone)").gameObject;
        }

        [Fact]
        public void CaptureWritesTheTwoNearestPiecesAndTheirClosestSnapPair()
        {
            // Clear first so pieces left by other tests cannot be counted as nearby.
            Boot.Clear();
            Boot.Run("spawn VRH_rh_wall 0 1 25");
            // A single piece, even one 25 m away, is reported as found 1 and no file is written.
            Assert.Equal(new[] { "vrh_capture: need two placed Roundhouse pieces near you (found 1)." }, Boot.Run("vrh_capture"));
            // The second wall sits 2.01 m from the first, so the snap gap asserted below is 10 mm
            // (0.01 m) rather than zero.
            Boot.Run("spawn VRH_rh_wall 2.01 1 3");
            Boot.Run("spawn VRH_rh_wall 0 1 3");
            // With three walls the two at z = 3 are picked over the one at z = 25, and exactly one
            // output line is expected.
            string line = Assert.Single(Boot.Run("vrh_capture"));
            Assert.StartsWith("vrh_capture: rh_wall (_snappoint) + rh_wall (_snappoint), snap gap 10.0 mm -> " + Path.Combine(Dir, "captured_pair_"), line);
            JsonElement json = Json(Written(line));
            JsonElement[] inst = json.GetProperty("instances").EnumerateArray().ToArray();
            Assert.Equal(new[] { "A", "B" }, inst.Select(i => i.GetProperty("id").GetString()));
            // A is the wall at x = 0 and B the one at x = 2.01.
            Assert.Equal(new[] { 0f, 1f, 3f }, Floats(inst[0].GetProperty("position_unity")));
            Assert.Equal(new[] { 2.01f, 1f, 3f }, Floats(inst[1].GetProperty("position_unity")));
            // Element [0][3] is row 0, column 3 of the 4x4 matrix, the x translation, so it must
            // match B's x of 2.01.
            Assert.Equal(2.01f, inst[1].GetProperty("root_world_matrix")[0][3].GetSingle());
            JsonElement joint = Assert.Single(json.GetProperty("joints").EnumerateArray());
            Assert.Equal("_snappoint", joint.GetProperty("a_snap").GetString());
            // Compared to 4 decimals because 0.01 is not exact as a float.
            Assert.Equal(0.01f, joint.GetProperty("observed_snap_gap_m").GetSingle(), 4);
        }

        [Fact]
        public void DocksReportsWearWithinTwentyMetresAndTheFilterNarrowsByName()
        {
            Boot.Clear();
            // The pier is 6 m and the first wall 3 m from the origin; the wall at z = 30 lies
            // beyond the 20 m range and must not appear.
            Boot.Run("spawn VRH_vd_pier 0 1 6");
            Boot.Run("spawn VRH_rh_wall 3 1 0");
            Boot.Run("spawn VRH_rh_wall 0 1 30");
            List<string> all, docks;
            // Rain is forced on for this test and turned off again in finally, so other tests
            // never see wet weather even when an assertion throws.
            EnvMan.instance.m_raining = true;
            try
            {
                // Five seconds of game time in the rain is what takes the unproofed wall down to
                // 95 % health in the expected line.
                Boot.Run("wait 5");
                all = Boot.Run("vrh_docks");
                // The filter "VD_" still keeps VRH_vd_pier, so the name match here does not depend
                // on case.
                docks = Boot.Run("vrh_docks VD_");
            }
            finally
            {
                EnvMan.instance.m_raining = false;
            }
            // The header's count is read from Docks.Proofed itself, so it does not depend on how
            // many dock prefabs are proofed.
            Assert.Contains("vd_pier", Docks.Proofed);
            string head = "vrh_docks: Weatherproof=True, dock prefabs proofed=" + Docks.Proofed.Count + ", raining/wet weather=True";
            string pier = "VRH_vd_pier                  6.0 m  health 100.0%  rainWaterWear=off  wet=True underwater=False roof=False";
            // Rows are ordered by distance (3.0 m before 6.0 m); the proofed pier keeps 100 %
            // health with rainWaterWear off.
            Assert.Equal(new[]
            {
                head,
                "VRH_rh_wall                  3.0 m  health  95.0%  rainWaterWear=ON  wet=True underwater=False roof=False",
                pier,
            }, all);
            Assert.Equal(new[] { head, pier }, docks);
            // No name matches "gate", so line [1], after the header, reports that nothing was
            // found.
            Assert.Equal("no pieces within 20 m.", Boot.Run("vrh_docks gate")[1]);
        }

        [Fact]
        public void DumpListsModsAndWritesPiecesByGuidOrPrefix()
        {
            // The trailing two spaces belong to the expected output.
            Assert.Equal(new[] { "vrh_dump: Jotunn pieces by mod: pretend.lanterns (1)  " }, Boot.Run("vrh_dump mods"));

            // The GUID is given in mixed case and still matches; in the file name its "." becomes
            // "-".
            string byGuid = Assert.Single(Boot.Run("vrh_dump Pretend.Lanterns"));
            Assert.StartsWith("vrh_dump: 1 pieces -> " + Path.Combine(Dir, "piece_dump_Pretend-Lanterns_"), byGuid);
            JsonElement lantern = Assert.Single(Json(Written(byGuid)).GetProperty("pieces").EnumerateArray());
            Assert.Equal("piece_pretend_lantern", lantern.GetProperty("prefab").GetString());
            Assert.Equal("Hanging lantern", lantern.GetProperty("name").GetString());
            Assert.Equal("Wood", lantern.GetProperty("cost")[0].GetProperty("item").GetString());
            Assert.Equal(2, lantern.GetProperty("cost")[0].GetProperty("amount").GetInt32());
            Assert.Equal(new[] { 0f, 0.5f, 0f }, Floats(Assert.Single(lantern.GetProperty("snap_points").EnumerateArray()).GetProperty("pos")));

            // "stone" matches no mod GUID, so it is used as a prefab prefix and finds two vanilla
            // pieces, stone_stair before stone_wall_1x1.
            string byPrefix = Assert.Single(Boot.Run("vrh_dump stone"));
            Assert.StartsWith("vrh_dump: 2 pieces -> " + Path.Combine(Dir, "piece_dump_stone_"), byPrefix);
            JsonElement[] stone = Json(Written(byPrefix)).GetProperty("pieces").EnumerateArray().ToArray();
            Assert.Equal(new[] { "stone_stair", "stone_wall_1x1" }, stone.Select(p => p.GetProperty("prefab").GetString()));
            Assert.Equal("Stone", stone[1].GetProperty("material").GetString());
            Assert.Equal(1500f, stone[1].GetProperty("health").GetSingle());
            Assert.Equal(new[] { 1f, 1f, 1f }, Floats(stone[1].GetProperty("collider_bounds").GetProperty("size")));

            // Anything matching neither a GUID nor a prefix prints a hint to list the mods.
            Assert.Equal(new[] { "vrh_dump: nothing matches 'nosuch'. Try `vrh_dump mods`." }, Boot.Run("vrh_dump nosuch"));
        }

        [Fact]
        public void ShipsMeasuresEveryShipPrefabWithOneLineEach()
        {
            List<string> lines = Boot.Run("vrh_ships");
            // One header line plus one line per ship prefab, so a single ship gives 2 lines.
            Assert.Equal(2, lines.Count);
            Assert.StartsWith("vrh_ships: 1 ship prefabs -> " + Path.Combine(Dir, "ship_dump_"), lines[0]);
            Assert.Equal("Karve (Karve, not buildable): visual L 7 x W 2.5 x H 6.1; collider L 7 x W 2.4; float box y -0.5..0.1; (not a Jotunn piece: vanilla or own loader)", lines[1]);
            JsonElement karve = Assert.Single(Json(Written(lines[0])).GetProperty("ships").EnumerateArray());
            Assert.Equal("Karve", karve.GetProperty("prefab").GetString());
            Assert.False(karve.GetProperty("player_buildable").GetBoolean());
            Assert.Equal(new[] { -1.1f, -0.5f, -3.3f }, Floats(karve.GetProperty("float_collider").GetProperty("min")));
            Assert.Equal(new[] { "mast", "ladder" }, karve.GetProperty("parts").EnumerateArray().Select(p => p.GetProperty("path").GetString()));
            // ToDictionary throws on a repeated key, so each attach type must appear only once.
            var sites = karve.GetProperty("attach_points").EnumerateArray().ToDictionary(a => a.GetProperty("type").GetString(), a => Floats(a.GetProperty("pos")));
            // Keys are sorted ordinally because the dictionary's order is not something to assert
            // on.
            Assert.Equal(new[] { "Chair", "Ladder", "ShipControlls" }, sites.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal(new[] { 0.55f, 0.7f, -1f }, sites["Ladder"]);
            Assert.Equal(new[] { 0f, 0.7f, -3.3f }, sites["ShipControlls"]);
        }

        [Fact]
        public void SupportReadsThePieceUnderTheCrosshairAndThePiecesTouchingIt()
        {
            Boot.Clear();
            // The stone wall at x = 1.5 touches the first wall; the wall at x = 6 touches nothing.
            Boot.Run("spawn VRH_rh_wall 0 1 3");
            Boot.Run("spawn stone_wall_1x1 1.5 1 3");
            Boot.Run("spawn VRH_rh_wall 6 1 3");
            // Standing at the origin with this view puts the first wall under the crosshair.
            Boot.Run("goto 0 1 0 0 10");
            Assert.Equal(new[]
            {
                "vrh_support: Roundhouse: Wattle and daub wall [Wood] support 100 / max 100 (min 10), health 100 % of 400",
                "  touching: Stone wall 1x1 [Stone] support 1000 / max 1000 (min 100), health 100 % of 1500",
            }, Boot.Run("vrh_support"));
            Boot.Run("goto 6 1 0 0 10");
            Assert.Equal("  touching: nothing", Boot.Run("vrh_support")[1]);
            // Only the fourth goto value changes, to 180, which leaves no piece under the
            // crosshair within 30 m.
            Boot.Run("goto 0 1 0 180 10");
            Assert.Equal(new[] { "vrh_support: no building piece under the crosshair (30 m)." }, Boot.Run("vrh_support"));
        }

        [Fact]
        public void PortSurveyAtThePierEdgeWritesTheSupportLaneAndMetaFiles()
        {
            Boot.Clear();
            // The pier is spawned at z = 6 and rotated by 90.
            Boot.Run("spawn VRH_vd_pier 0 1 6 90");
            // The player stands at the pier's edge facing 20 off, which the command still accepts,
            // while 40 is refused at the end of this test.
            Boot.Run("goto 0.5 1 7.9 20 0");
            List<string> lines = Boot.Run("vrh_port_survey");
            Assert.Equal(4, lines.Count);
            // The origin's x is 0 although the player stands at x = 0.5.
            Assert.Equal("vrh_port_survey: pier piece VRH_vd_pier, heading 0 deg, origin 0, 1, 7.9", lines[0]);
            Assert.Equal("  26 points: 26 measured; seabed -0.036 to -5.904 m below the deck; calm water -1 m", lines[1]);
            Assert.Equal("  shallowest water in the boat lanes: -1 m", lines[2]);
            Match m = Regex.Match(lines[3], @"^  written: (.+\.csv) \(\+ _meta\.json, _lanes\.csv\)$");
            Assert.True(m.Success, lines[3]);
            string csv = m.Groups[1].Value;
            Assert.StartsWith(Path.Combine(Dir, "port_survey_"), csv);
            string[] points = File.ReadAllLines(csv);
            // A header plus one row for each of the 26 points.
            Assert.Equal(27, points.Length);
            Assert.Equal("support_id,x_m,z_m,deck_bearing_y_m,bed_y_m", points[0]);
            Assert.Equal("deck_01_-1.78_-1.78,-1.78,0.22,-0.32,-0.036", points[1]);
            Assert.Equal("landing_pile_1,4.0,2.82,-1.34,-0.816", points[25]);
            string[] lanes = File.ReadAllLines(csv.Replace(".csv", "_lanes.csv"));
            // The lanes file has one header, then 65 and 261 further rows, starting with a
            // small_boat row and ending with a large_boat row.
            Assert.Equal(1 + 65 + 261, lanes.Length);
            Assert.Equal("small_boat,4.63,-4,0,-1", lanes[1]);
            Assert.Equal("large_boat,10.12,36.55,-9,8", lanes[lanes.Length - 1]);
            JsonElement meta = Json(csv.Replace(".csv", "_meta.json"));
            Assert.Equal(new[] { 0f, 1f, 7.9f }, Floats(meta.GetProperty("origin_world")));
            Assert.Equal(0f, meta.GetProperty("yaw_deg").GetSingle());
            Assert.Equal("VRH_vd_pier", meta.GetProperty("pier_piece").GetString());
            // All 26 points were measured, so none is missing.
            Assert.Equal(0, meta.GetProperty("missing_points").GetInt32());
            Assert.Equal(-1f, meta.GetProperty("shallowest_lane_depth_m").GetSingle());

            // Near the edge of the loaded area the far support points are not loaded.
            Boot.Clear();
            // Spawned at z = 50 so that the far support points fall outside the loaded area.
            Boot.Run("spawn VRH_vd_pier 0 1 50");
            Boot.Run("goto 0 1 51.9 0 0");
            lines = Boot.Run("vrh_port_survey");
            // Eight of the 26 points cannot be read and are reported as not loaded.
            Assert.StartsWith("  26 points: 18 measured, 8 NOT LOADED (walk closer and rerun); ", lines[1]);
            // A looser pattern than above, capturing the path up to the first space.
            csv = Regex.Match(lines[3], @"written: (.+\.csv) ").Groups[1].Value;
            points = File.ReadAllLines(csv);
            // A point that was not measured keeps its row but leaves bed_y_m empty, so the line
            // ends in a comma.
            Assert.Equal("deck_05_1.78_1.78,1.78,19.78,-0.32,", points[20]);
            // The 8 empty rows match the count reported in the meta file.
            Assert.Equal(8, points.Count(p => p.EndsWith(",", StringComparison.Ordinal)));
            Assert.Equal(8, Json(csv.Replace(".csv", "_meta.json")).GetProperty("missing_points").GetInt32());

            Boot.Run("goto 0 1 51.9 40 0");
            // Facing 40 degrees off the axis is refused before anything is measured or written.
            Assert.Equal(new[] { "vrh_port_survey: you're facing 40 degrees off the pier's axis - face straight out to sea and run it again." }, Boot.Run("vrh_port_survey"));
        }

        [Fact]
        public void MatTogglesAndResetsOurMaterialsAndProbeReportsTheNearestPiece()
        {
            Boot.Clear();
            // Run before any spawn, so nothing lies within 20 m.
            Assert.Equal(new[] { "vrh_probe: no Roundhouse piece within 20 m." }, Boot.Run("vrh_probe"));
            Boot.Run("spawn VRH_rh_wall 0 1 3");
            // rh_new_1 is the wall's daub part; its shared material and mesh are held so that the
            // commands' changes can be seen on them directly.
            Transform daubPart = Placed("VRH_rh_wall").GetComponentsInChildren<Transform>().Single(t => t.name == "rh_new_1");
            Material daub = daubPart.GetComponent<MeshRenderer>().sharedMaterial;
            Mesh mesh = daubPart.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal("vrh_daub", daub.name);
            try
            {
                List<string> status = Boot.Run("vrh_mat");
                // Captures the material count, the parallax count, the triplanar count and the
                // smooth-filter count so that later lines can be built from them; value noise
                // starts at 0.
                Match m = Regex.Match(status[0], @"^vrh_mat: (\d+) Roundhouse materials: parallax on (\d+), value noise on 0, triplanar on (\d+), smooth filter (\d+)\.$");
                Assert.True(m.Success, status[0]);
                string n = m.Groups[1].Value, parallax = m.Groups[2].Value, triplanar = m.Groups[3].Value;
                Assert.Contains("  vrh_daub (Custom/Piece) keywords: _NORMALMAP _PARALLAXMAP", status);
                Assert.Equal(0f, daub.GetFloat("_ValueNoise"));

                // Parallax off reports the same count n as changed and leaves all other counts as
                // they were.
                Assert.Equal(new[] { "vrh_mat: parallax off on " + n + " materials. " + n + " Roundhouse materials: parallax on 0, value noise on 0, triplanar on " + triplanar + ", smooth filter " + m.Groups[4].Value + "." },
                    Boot.Run("vrh_mat parallax off"));
                Assert.False(daub.IsKeywordEnabled("_PARALLAXMAP"));
                // The command words are echoed, hence "noise on on".
                Assert.StartsWith("vrh_mat: noise on on " + n + " materials.", Assert.Single(Boot.Run("vrh_mat noise on")));
                Assert.Equal(0.5f, daub.GetFloat("_ValueNoise"));
                Assert.True(daub.IsKeywordEnabled("_VALUENOISEVERTEX_ON"));
                Assert.EndsWith(", smooth filter 0.", Assert.Single(Boot.Run("vrh_mat filter point")));
                // "filter point" switches the main texture to point sampling, and the
                // smooth-filter count drops to 0.
                Assert.Equal(FilterMode.Point, daub.GetTexture("_MainTex").filterMode);
                Assert.Matches(@"^vrh_mat: vcolor black on [1-9]\d* materials\.", Assert.Single(Boot.Run("vrh_mat vcolor black")));
                // vcolor black writes one black colour per vertex into the shared mesh.
                Assert.All(mesh.colors, c => Assert.Equal(Color.black, c));
                Assert.Equal(mesh.vertexCount, mesh.colors.Length);

                List<string> probe = Boot.Run("vrh_probe");
                Assert.Equal("vrh_probe 0.5.25: VRH_rh_wall(Clone) at (0.000, 1.000, 3.000) rot (0.00, 0.00, 0.00) lossyScale (1.0000, 1.0000, 1.0000) parent none", probe[0]);
                // The daub renderer's line names the mesh and its vertex count and marks the
                // material as ours.
                Assert.Contains(probe, l => l.StartsWith("  MeshRenderer rh_new_1 ls (1.0000, 1.0000, 1.0000) static False | vrh_rh_wall_daub v36 vertices=as loaded vcolor | vrh_daub [Custom/Piece] ours kw: ", StringComparison.Ordinal));
                // rh_new_0 uses the wood material, which is reported as NOT OURS.
                Assert.Contains(probe, l => l.StartsWith("  MeshRenderer rh_new_0 ", StringComparison.Ordinal) && l.Contains("| wood [Custom/Piece] NOT OURS kw: "));
                // From the fourth line on, the probe lists exactly the four components of the
                // placed piece.
                Assert.Equal(new[] { "  component UnityEngine.Transform", "  component Piece", "  component ZNetView", "  component WearNTear" }, probe.Skip(3));

                // An unknown argument prints the full usage line.
                Assert.Equal(new[] { "vrh_mat: unknown 'bogus'. Use: vrh_mat | parallax off|on | vnoise off|on | vcolor black|white|grey|none | gloss off|on | snow off|on | noise off|on | triplanar off|on | filter point|bilinear | all off|on | reset" },
                    Boot.Run("vrh_mat bogus"));

                string reset = Assert.Single(Boot.Run("vrh_mat reset"));
                // Reset brings the parallax count back to its starting value and turns the keyword
                // on again.
                Assert.StartsWith("vrh_mat: reset  on " + n + " materials. " + n + " Roundhouse materials: parallax on " + parallax + ",", reset);
                Assert.True(daub.IsKeywordEnabled("_PARALLAXMAP"));
                // After reset the value noise stays at 0.5 and the filter is bilinear again.
                Assert.Equal(0.5f, daub.GetFloat("_ValueNoise"));
                Assert.Equal(FilterMode.Bilinear, daub.GetTexture("_MainTex").filterMode);
            }
            finally
            {
                // Back to the look the edited .cfg gives (ValueNoise = false, Filter = Bilinear) for the other tests.
                Boot.Run("vrh_mat reset");
                // Reset alone leaves the noise at 0.5, so noise is turned off, the filter set and
                // vertex colours removed by explicit commands.
                Boot.Run("vrh_mat noise off");
                Boot.Run("vrh_mat filter bilinear");
                Boot.Run("vrh_mat vcolor none");
            }
            // vcolor none leaves the shared mesh with no colour array at all.
            Assert.Empty(mesh.colors);
        }

        [Fact]
        public void UsedDoorSwingsItsLeafToTheOpenAngleOverFrames()
        {
            Boot.Clear();
            // The door is 2 m ahead, and the goto view aims at it.
            Boot.Run("spawn VRH_rh_door 0 1 2");
            Boot.Run("goto 0 1 0 0 20");
            // use prints the hover name, the key prompt and then "Used.".
            Assert.Equal(new[] { "Roundhouse: Plank door", "[E] Open", "Used." }, Boot.Run("use"));
            HingeLeaf leaf = Placed("VRH_rh_door").GetComponent<HingeLeaf>();
            Assert.Equal(90f, leaf.m_openDegrees);
            Boot.Run("wait 0.2");
            // DeltaAngle maps the stored euler angle into -180..180, for example 320 becomes -40;
            // after 0.2 s the leaf is 40 of its 90 degrees open, checked to 2 decimals.
            Assert.Equal(-40f, Mathf.DeltaAngle(0f, leaf.m_pivot.localEulerAngles.y), 2);
            Boot.Run("wait 1");
            // After 1.2 s in all, the swing has reached the full 90 degrees.
            Assert.Equal(-90f, Mathf.DeltaAngle(0f, leaf.m_pivot.localEulerAngles.y), 2);
        }

        [Fact]
        public void UseAndHoverOnTheFirepitsCauldronTargetReachTheCookingStation()
        {
            Boot.Clear();
            Boot.Run("spawn VRH_rh_firepit 0 1 2");
            Boot.Run("goto 0 1 0.5 0 30");
            Fireplace fire = Placed("VRH_rh_firepit").GetComponent<Fireplace>();
            // The use is aimed at the firepit's cauldron target, and afterwards the fireplace
            // reads 3 fuel.
            Assert.Equal(new[] { "Cauldron", "[E] Use", "Used." }, Boot.Run("use"));
            Assert.Equal(3f, fire.GetFuel());
            // The fuel is zeroed in the network data directly, and with it at 0 the same use
            // reports "Nothing happened.".
            fire.GetComponent<ZNetView>().GetZDO().Set("fuel", 0f);
            Assert.Equal(new[] { "Cauldron", "[E] Use", "Nothing happened." }, Boot.Run("use"));
        }
    }
}
