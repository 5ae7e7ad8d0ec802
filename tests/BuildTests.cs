/*
 * Each test boots the one shared game through Boot.Start, then does one of two things. Some tests
 * inspect what the plug-in built when the game woke: Plugin.s_pieces, the Hammer's piece table and
 * ZNetScene. Others write throw-away piece folders with Content.Piece and build them under a
 * prefix of their own, reading the log lines written during the build through Boot.Logged. Config
 * entries are static and every test in the process sees them, so any test that changes one
 * restores it in a finally block. Tests that place pieces call Boot.Clear first so earlier
 * placements do not interfere.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TelneRex;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>
/// Joins the collection defined next to Boot, so these tests never run in parallel with other game
/// tests and all of them share the one static game.
/// </summary>
[Collection("Game")]
public class BuildTests
{
    /// <summary>
    /// xUnit creates a new instance for every test, but Boot.Start returns at once after its first
    /// call, so only the first test pays for booting.
    /// </summary>
    public BuildTests() { Boot.Start(); }

    /// <summary>
    /// The piece table held in the Hammer item's shared data. The tests treat it as the build
    /// menu's list, so a piece is in the menu exactly when it is in m_pieces.
    /// </summary>
    private static PieceTable Hammer() { return ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces; }

    /// A piece folder; the sidecar is written with ' for ".
    private static string Folder(string root, string name, string sidecar, string file = "piece_metadata.json") { return Content.Piece(Path.Combine(root, name), sidecar.Replace('\'', '"'), file); }

    /// <summary>
    /// Builds one render_parts member with a box.obj part per role, written with apostrophes for
    /// Folder to turn into quotes. For example, Parts("wood","stone") gives two parts in that
    /// order. Because the member is present, Content.Piece does not add its default wood part.
    /// </summary>
    private static string Parts(params string[] roles) { return "'render_parts':[" + string.Join(",", roles.Select(r => "{'model':'box.obj','material_role':'" + r + "'}")) + "]"; }

    /// <summary>
    /// Writes material_bindings.json from the inner members of a roles object, using the same
    /// apostrophe-for-quote convention as Folder.
    /// </summary>
    private static void Bindings(string dir, string roles) { File.WriteAllText(Path.Combine(dir, "material_bindings.json"), ("{'roles':{" + roles + "}}").Replace('\'', '"')); }

    /// A 2x2 RGBA PNG (top row red and half-clear green, bottom row blue and clear white); the tag
    /// bytes after its end give each test a file of its own hash.
    private static void Png(string path, byte tag = 0)
    {
        byte[] png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAYAAABytg0kAAAAFUlEQVR4nGP4z8DwHwgbGIA0CDAAAEPTCHnJFRwPAAAAAElFTkSuQmCC");
        // With the default tag 0 no byte is appended, so two calls without a tag write identical
        // files.
        File.WriteAllBytes(path, tag == 0 ? png : png.Concat(new[] { tag }).ToArray());
    }

    /// <summary>
    /// The made list is assigned inside the lambda, which Boot.Logged runs before it returns. The
    /// out log therefore holds only the lines written by this one build.
    /// </summary>
    private static List<GameObject> Build(string root, string prefix, out List<string> log)
    {
        List<GameObject> made = null;
        log = Boot.Logged(() => made = Content.Build(root, prefix));
        return made;
    }

    /// <summary>
    /// Assert.Single fails on zero matches or on several, so this also proves that the built name
    /// is unique.
    /// </summary>
    private static GameObject Named(List<GameObject> made, string name) { return Assert.Single(made, g => g.name == name); }

    private static Vector3 V(float x, float y, float z) { return new Vector3(x, y, z); }

    /// <summary>
    /// Passes when the distance between the vectors is under 1e-4. The failure message prints both
    /// vectors to four decimals.
    /// </summary>
    private static void Near(Vector3 e, Vector3 a) { Assert.True((e - a).magnitude < 1e-4f, e.ToString("F4") + " != " + a.ToString("F4")); }

    private static void Near(Vector3 expected, Transform t) { Near(expected, t.localPosition); }

    /// <summary>
    /// Checks x, y and w together as a vector within 1e-4, and checks z on its own to four decimal
    /// places. q and -q are the same rotation but fail here, so the expected value must carry the
    /// sign the builder produces.
    /// </summary>
    private static void Near(Quaternion e, Quaternion a) { Near(V(e.x, e.y, e.w), V(a.x, a.y, a.w)); Assert.Equal(e.z, a.z, 4); }

    /// <summary>
    /// The builder puts part number N of the sidecar under rh_new/rh_new_N. If Find returns null,
    /// the GetComponent call throws instead of failing an assertion.
    /// </summary>
    private static Material Mat(GameObject piece, int part) { return piece.transform.Find("rh_new/rh_new_" + part).GetComponent<MeshRenderer>().sharedMaterial; }

    /// <summary>
    /// The material on a game prefab's "new" child. The tests compare against it to check that a
    /// role reuses the template's material.
    /// </summary>
    private static Material Vanilla(string prefab) { return ZNetScene.instance.GetPrefab(prefab).transform.Find("new").GetComponent<MeshRenderer>().sharedMaterial; }

    private static float MaxSupport(GameObject go)
    {
        // Four boxed zeros stand in for the method's out parameters. MethodInfo.Invoke writes the
        // out values back into this array.
        object[] a = { 0f, 0f, 0f, 0f };
        AccessTools.Method(typeof(WearNTear), "GetMaterialProperties").Invoke(go.GetComponent<WearNTear>(), a);
        // The first value written back, which the fort test compares as maximum support.
        return (float)a[0];
    }

    [Fact]
    public void WakeBuildsShippedPiecesOnceIntoHammerAndScene()
    {
        // The six folders that ship with the plug-in, already sorted, so they can be compared with
        // the sorted keys of s_pieces.
        string[] folders = { "VRH_floor_aligned_SW", "VRH_fort_wall", "VRH_rh_door", "VRH_rh_firepit", "VRH_rh_wall", "VRH_vd_pier" };
        Assert.Equal(folders, Plugin.s_pieces.Keys.OrderBy(n => n).ToArray());
        // ZNetScene keeps a private map from each prefab name's stable hash to its prefab. Network
        // lookups by hash go through this map, so it is read by reflection.
        var named = (Dictionary<int, GameObject>)typeof(ZNetScene).GetField("m_namedPrefabs", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ZNetScene.instance);
        // Running CopyOtherDB again replays an ObjectDB wake. No new "pieces built." line may
        // appear, which shows the build runs only once per process.
        Assert.DoesNotContain(Boot.Logged(() => ObjectDB.instance.CopyOtherDB(ObjectDB.instance)), l => l.EndsWith(" pieces built."));
        foreach (string name in folders)
        {
            GameObject p = Plugin.s_pieces[name];
            // Each built piece must appear exactly once in the Hammer table, once in the scene's
            // prefab list and once in the hash map, so repeated wakes add no duplicates.
            Assert.Single(Hammer().m_pieces, g => g == p);
            Assert.Single(ZNetScene.instance.m_prefabs, g => g == p);
            Assert.Same(p, named[name.GetStableHashCode()]);
        }
        // Searches the whole log since boot, not just this test's lines, for exactly one summary
        // line.
        Assert.Single(Boot.Log, kv => kv.Value == "TelneRex: 6 pieces built.");
    }

    [Fact]
    public void BuildSkipsRetiredBrokenAndIncompleteFolders()
    {
        string root = Content.TempDir();
        Folder(root, "a_good", "'name':'s_good'");
        Folder(root, "b_retired", "'name':'s_retired'");
        // The retired list holds a comment line, an upper-case name padded with spaces and blank
        // lines. Skipping b_retired shows that names are trimmed and matched without regard to
        // case, and the log echoes the name as written.
        File.WriteAllText(Path.Combine(root, "retired.txt"), "# set aside\n  B_RETIRED  \n\n");
        Directory.CreateDirectory(Path.Combine(root, "c_broken"));
        string broken = Path.Combine(root, "c_broken", "piece_metadata.json");
        // Truncated JSON. The expected log line carries the file's full path and the parser's
        // FormatException text.
        File.WriteAllText(broken, "{\"name\":\"s_broken\",");
        Folder(root, "d_nomodel", "'name':'s_nomodel','render_parts':[{'model':'gone.obj','material_role':'wood'}]");
        // An explicit empty list. Content.Piece only adds its default collider when the key is
        // absent, so this piece really has no colliders.
        Folder(root, "e_nobox", "'name':'s_nobox','box_colliders_blender_z_up':[]");
        Folder(root, "f_both", "'name':'s_top'");
        // The same folder also gets base_metadata.json, so f_both holds two sidecars. Both pieces
        // are built.
        Folder(root, "f_both", "'name':'s_found'", "base_metadata.json");
        List<GameObject> made = Build(root, "SK_", out List<string> log);
        // The expected order follows folder names, and inside f_both it puts piece_metadata.json
        // before base_metadata.json. The three broken folders produce nothing.
        Assert.Equal(new[] { "SK_s_good", "SK_s_top", "SK_s_found" }, made.Select(g => g.name).ToArray());
        Assert.Contains("TelneRex: 1 retired piece folders skipped: B_RETIRED", log);
        Assert.Contains(log, l => l.StartsWith("TelneRex: " + broken + ": System.FormatException: JSON: expected a member name at position "));
        Assert.Contains("TelneRex: s_nomodel: nothing to show, skipped.", log);
        Assert.Contains("TelneRex: s_nobox: no box colliders in the sidecar, piece skipped (it could not be placed or hit).", log);
    }

    [Fact]
    public void KindPicksTemplateDefaultCostNameAndUsage()
    {
        // Each row gives a folder name, extra sidecar members, and the expected kind, template
        // prefab, cost item and amount. k_wall has no kind and expects wall. k_base sets kind
        // floor yet expects base, because its sidecar is base_metadata.json.
        var rows = new (string name, string sidecar, string kind, string from, string item, int amount)[]
        {
            ("k_base", "'kind':'floor','label':'Footing'", "base", "stone_wall_1x1", "Stone", 3),
            ("k_Diagnostic_grid", "'kind':'beam'", "diagnostic", "woodwall", "Wood", 1),
            ("k_fest", "'kind':'Festival_Banner'", "decor", "wood_beam", "Wood", 2),
            ("k_decor_stone", "'kind':'decor'," + Parts("wood", "Stone"), "decor_stone", "stone_wall_1x1", "Stone", 4),
            ("k_odd", "'kind':'Tower_Of_Doom'", "tower_of_doom", "woodwall", "Wood", 3),
            ("k_wall", "'label':'Low wall','radius_m':4.0,'angle_degrees':30", "wall", "woodwall", "Wood", 3),
            ("k_fort_marble", "'kind':'fort_wall','material':'Marble'", "fort_wall", "stone_wall_1x1", "Wood", 3),
            ("k_fort_bridge", "'kind':'fort_bridge','label':'Span'", "fort_bridge", "wood_floor", "Wood", 3),
            ("k_step", "'kind':'step'", "step", "stone_stair", "Stone", 2),
            ("vfest_pole", "'kind':'post','label':'Maypole'", "post", "wood_pole2", "Wood", 1),
            ("k_gate", "'kind':'gate','label':'Back gate'", "gate", "wood_door", "Wood", 4),
            ("k_fire", "'kind':'firepit'", "firepit", "fire_pit", "Stone", 5),
            ("guild_sign_builder", "'kind':'decor'", "decor", "wood_beam", "Wood", 2),
            ("crew_split_fang_feast_table", "'kind':'furniture'", "furniture", "wood_beam", "Wood", 4),
        };
        string root = Content.TempDir();
        // Only k_base is written as base_metadata.json; every other row uses the default sidecar
        // file name.
        foreach (var r in rows) Folder(root, r.name, "'name':'" + r.name + "'," + r.sidecar, r.name == "k_base" ? "base_metadata.json" : "piece_metadata.json");
        List<GameObject> made = Build(root, "KT_", out List<string> log);
        // An unknown kind is logged in lower case and falls back to a plain wall, which is why
        // k_odd expects woodwall and Wood 3.
        Assert.Contains("TelneRex: k_odd: unknown kind \"tower_of_doom\" - built as a plain wall. Add it to the loader or change the sidecar.", log);
        foreach (var r in rows)
        {
            // The one build-summary line for each piece is picked out by the " triangles (" text
            // it contains.
            string line = Assert.Single(log, l => l.StartsWith("TelneRex: KT_" + r.name + ": ") && l.Contains(" triangles ("));
            Assert.Contains(", kind " + r.kind + ", from " + r.from + ", health ", line);
            Piece.Requirement req = Assert.Single(Named(made, "KT_" + r.name).GetComponent<Piece>().m_resources);
            // The name goes into both tuples so a failed row names itself. Default costs expect
            // equal amount and per-level amount, with recovery on.
            Assert.Equal((r.name, r.item, r.amount, r.amount, true), (r.name, req.m_resItem.gameObject.name, req.m_amount, req.m_amountPerLevel, req.m_recover));
        }
        Func<string, Piece> piece = n => Named(made, "KT_" + n).GetComponent<Piece>();
        // The labels get a family prefix such as "Roundhouse:", "Roundhouse base:", "Fort:" or
        // "Festival:". The k_wall description is built from radius_m 4.0 and angle_degrees 30.
        var texts = new (string name, string label, string description)[]
        {
            ("k_wall", "Roundhouse: Low wall", "Hearth & Hull wall (test build). 4 m ring, 30 degree section."),
            ("k_base", "Roundhouse base: Footing", "Hearth & Hull base (test build). "),
            ("k_fort_bridge", "Fort: Span", "Draravo fortification, bridge (test build)."),
            ("vfest_pole", "Festival: Maypole", "Built for the Draravo games."),
        };
        foreach (var e in texts) Assert.Equal(e, (e.name, piece(e.name).m_name, piece(e.name).m_description));
        // A gate's label also reaches its Door component, the name the interaction shows.
        Assert.Equal("Roundhouse: Back gate", piece("k_gate").GetComponent<Door>().m_name);
        // A guild_sign name with kind decor expects the Furniture category and only the Festival
        // usage flag.
        Assert.Equal((Piece.PieceCategory.Furniture, Piece.UsageTagFlags.Festival), (piece("guild_sign_builder").m_category, piece("guild_sign_builder").m_usage));
        Assert.Equal(Piece.UsageTagFlags.Building | Piece.UsageTagFlags.Festival, piece("crew_split_fang_feast_table").m_usage);
    }

    [Fact]
    public void SidecarSetsCostStationGroundOnlyHealthAndMaterial()
    {
        string root = Content.TempDir();
        // A fractional amount of 6.6 expects a whole 7. The unknown item "Nope" is logged and
        // dropped, leaving a single requirement.
        Folder(root, "o_cost", "'name':'o_cost','cost':[{'item':'Stone','amount':6.6},{'item':'Nope','amount':1}]");
        Folder(root, "o_bench", "'name':'o_bench','kind':'firepit','station':'WorkBench'");
        Folder(root, "o_pot", "'name':'o_pot','station':'piece_cauldron','ground_only':true");
        Folder(root, "o_none", "'name':'o_none','station':'none'");
        Folder(root, "o_cutter", "'name':'o_cutter','station':'stonecutter'");
        Folder(root, "o_free", "'name':'o_free','kind':'firepit','ground_only':false");
        Folder(root, "o_tough", "'name':'o_tough','health':777,'material':'stone'");
        List<GameObject> made = Build(root, "OV_", out List<string> log);
        Func<string, Piece> piece = n => Named(made, "OV_" + n).GetComponent<Piece>();
        Piece.Requirement cost = Assert.Single(piece("o_cost").m_resources);
        Assert.Equal(("Stone", 7, 7, true), (cost.m_resItem.gameObject.name, cost.m_amount, cost.m_amountPerLevel, cost.m_recover));
        Assert.Contains("TelneRex: o_cost: cost item \"Nope\" not found, skipped.", log);

        CraftingStation bench = ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<CraftingStation>();
        CraftingStation pot = ZNetScene.instance.GetPrefab("piece_cauldron").GetComponent<CraftingStation>();
        // Expected stations, in order. "WorkBench" resolves to piece_workbench, a prefab name is
        // used as given, and "none" clears the station to null. The unknown "stonecutter" keeps
        // the station of woodwall, the template for the default wall kind, which is the workbench.
        Assert.Equal(new[] { bench, pot, null, bench }, new[] { "o_bench", "o_pot", "o_none", "o_cutter" }.Select(n => piece(n).m_craftingStation).ToArray());
        Assert.Contains("TelneRex: o_cutter: station \"stonecutter\" not found; keeping the template's.", log);

        // Expected ground_only values, in order. o_bench shows the firepit kind is ground-only by
        // default, o_pot sets it explicitly, o_free turns the firepit default off, and o_none, a
        // plain wall, is not ground-only.
        Assert.Equal(new[] { true, true, false, false }, new[] { "o_bench", "o_pot", "o_free", "o_none" }.Select(n => piece(n).m_groundOnly).ToArray());
        WearNTear tough = piece("o_tough").GetComponent<WearNTear>();
        // An explicit health of 777 is used as given, and the lower-case material "stone" maps to
        // the Stone material type.
        Assert.Equal((777f, WearNTear.MaterialType.Stone), (tough.m_health, tough.m_materialType));
    }

    [Fact]
    public void RoleMaterialsDaubAndBindings()
    {
        // Saves the two global settings this test changes. An empty Filter and ValueNoise on set
        // the conditions the assertions below rely on.
        string filter = MatDiag.Filter.Value;
        bool noise = MatDiag.ValueNoise.Value;
        try
        {
            MatDiag.Filter.Value = "";
            MatDiag.ValueNoise.Value = true;
            string root = Content.TempDir();
            // A folder with four roles and a daub texture but no bindings file, so every role
            // takes its default material.
            Png(Path.Combine(Folder(root, "plain", "'name':'plain'," + Parts("wood", "stone", "thatch", "daub")), "daub_albedo.png"));
            string a = Folder(root, "bound_a", "'name':'bound_a'," + Parts("wood", "stone", "thatch", "daub"));
            Png(Path.Combine(a, "look.png"), 1);
            Bindings(a, "'wood':{'albedo':'look.png','texture_scale':[2,3],'texture_offset':[0.5,0.25],'filter':'bilinear','wrap':'Clamp','fitted_stone':true}," +
                "'stone':{'albedo':'look.png','fitted_stone':true},'thatch':{'albedo':'look.png','disable_vertex_ripple':true}");
            List<GameObject> made = Content.Build(root, "RO_");

            GameObject plain = Named(made, "RO_plain"), ga = Named(made, "RO_bound_a");
            // With no bindings, wood, stone and thatch take the very material instances of the
            // woodwall, stone_wall_1x1 and wood_roof templates.
            Assert.Equal(new[] { Vanilla("woodwall"), Vanilla("stone_wall_1x1"), Vanilla("wood_roof") }, new[] { 0, 1, 2 }.Select(i => Mat(plain, i)).ToArray());
            var tex = (Texture2D)Mat(plain, 3).GetTexture("_MainTex");
            // With Filter empty, the daub texture loads at its own 2x2 size with Point filtering
            // and Repeat wrapping.
            Assert.Equal((2, 2, FilterMode.Point, TextureWrapMode.Repeat), (tex.width, tex.height, tex.filterMode, tex.wrapMode));
            // Daub keeps the image's partial alpha of 128. Compare the bound wood texture below,
            // where the same pixel is 255.
            Assert.Equal(new Color32(0, 255, 0, 128), tex.GetPixels32()[3]);

            Material wood = Mat(ga, 0), stone = Mat(ga, 1), thatch = Mat(ga, 2);
            // A bound role gets a new material named vrh_bound_<role>. Daub keeps vrh_daub and the
            // tint color given here.
            Assert.Equal(("vrh_bound_wood", "vrh_daub", new Color(0.86f, 0.80f, 0.64f)), (wood.name, Mat(ga, 3).name, Mat(ga, 3).GetColor("_Color")));
            var wt = (Texture2D)wood.GetTexture("_MainTex");
            var st = (Texture2D)stone.GetTexture("_MainTex");
            // The wood texture is named vrh_ after its file and takes bilinear filtering and clamp
            // wrapping from its binding. Stone binds the same file without those keys and keeps
            // Point and Repeat, so these settings apply per role.
            Assert.Equal(("vrh_look", FilterMode.Bilinear, TextureWrapMode.Clamp, FilterMode.Point, TextureWrapMode.Repeat), (wt.name, wt.filterMode, wt.wrapMode, st.filterMode, st.wrapMode));
            Assert.Equal(new Color32(0, 255, 0, 255), wt.GetPixels32()[3]);
            // texture_scale and texture_offset from the binding become the material's _MainTex
            // scale and offset.
            Assert.Equal((new Vector2(2f, 3f), new Vector2(0.5f, 0.25f)), (wood.GetTextureScale("_MainTex"), wood.GetTextureOffset("_MainTex")));
            Assert.Equal((0.5f, 0f), (wood.GetFloat("_ValueNoise"), stone.GetFloat("_ValueNoise")));
            // disable_vertex_ripple sets ripple distance to 0 on the bound thatch material, while
            // the vanilla wood_roof material still has 1.5. The bound material is therefore a
            // separate copy.
            Assert.Equal((0f, 1.5f), (thatch.GetFloat("_RippleDistance"), Vanilla("wood_roof").GetFloat("_RippleDistance")));
        }
        finally
        {
            MatDiag.Filter.Value = filter;
            MatDiag.ValueNoise.Value = noise;
        }
    }

    [Fact]
    public void BoxesSnapsSeatsAndLeavesLandAsAuthored()
    {
        string root = Content.TempDir();
        // Blender Z-up coordinates (x,y,z) become Unity (x,z,y). So center [1,2,3] lands at
        // (1,3,2), and size [2,-0.2,3] becomes (2,3,0.2) once made positive.
        Folder(root, "geo", "'name':'geo','kind':'door'," + Parts("wood") +
            ",'box_colliders_blender_z_up':[{'center':[1,2,3],'size':[2,-0.2,3],'rotation_z_degrees':90}," +
            "{'center':[0,0,1],'size':[1,1,1],'rotation_quaternion_blender_wxyz':[0.7071068,0,0,0.7071068]}," +
            "{'center_unity_xyz':[0,1,0],'size_unity_xyz':[-1,2,3],'rotation_unity_xyzw':[0,0,0,2],'center':[9,9,9],'size':[9,9,9]}]," +
            "'snap_points':[{'name':'top','position_blender_z_up':[1,2,3]},{'position_blender_z_up':[0,0]},{'position_blender_z_up':[0,0,0]}]," +
            "'effect_anchors':[{'name':'seat_left','position_blender_z_up':[0.5,0,0.45],'facing_degrees':90}]," +
            "'interactive_components':[{'name':'leaf','hinge_blender_z_up':[0.5,0,0],'open_degrees':110," + Parts("wood") +
            ",'box_colliders_blender_z_up':[{'center':[0.9,0,1],'size':[0.8,0.1,2]}]}]");
        GameObject go = Assert.Single(Content.Build(root, "GE_"));
        Transform t = go.transform;
        // A quarter turn of -90 degrees about Unity's Y axis. Blender rotation_z_degrees 90 and
        // the wxyz quaternion for 90 degrees about Z both come out as this value.
        Quaternion quarter = new Quaternion(0f, -0.70710677f, 0f, 0.70710677f);

        Near(V(1f, 3f, 2f), t.Find("rh_col_0"));
        Near(V(2f, 3f, 0.2f), t.Find("rh_col_0").GetComponent<BoxCollider>().size);
        Near(quarter, t.Find("rh_col_0").localRotation);
        Near(quarter, t.Find("rh_col_1").localRotation);
        // Fields ending in _unity_xyz take precedence over the 9s in center and size, with no axis
        // swap. Size -1,2,3 becomes 1,2,3, and the rotation (0,0,0,2) normalizes to identity.
        Near(V(1f, 2f, 3f), t.Find("rh_col_2").GetComponent<BoxCollider>().size);
        Near(Quaternion.identity, t.Find("rh_col_2").localRotation);

        List<Transform> snaps = go.GetComponentsInChildren<Transform>(true).Where(s => s.CompareTag("snappoint")).ToList();
        // Only two snap points survive: the named one, and one unnamed one that is given the name
        // _snappoint.
        Assert.Equal(new[] { "top", "_snappoint" }, snaps.Select(s => s.name).ToArray());
        Near(V(1f, 3f, 2f), snaps[0]);

        Transform seat = t.Find("rh_seat_left");
        // The seat anchor (0.5,0,0.45) in Blender becomes (0.5,0.45,0), and facing_degrees 90
        // gives the same quarter turn as the colliders.
        Near(V(0.5f, 0.45f, 0f), seat);
        Near(quarter, seat.localRotation);
        Chair chair = seat.GetComponent<Chair>();
        Assert.Equal(("$piece_chair", "rh_attach", seat, Piece.ComfortGroup.Chair), (chair.m_name, chair.m_attachPoint.name, chair.m_attachPoint.parent, go.GetComponent<Piece>().m_comfortGroup));
        Assert.Equal(0.1f, Seats.Drop, 4);
        // The sit point lies below the seat by Drop plus SeatLower. With Drop at 0.1 and SeatLower
        // at 0.2 from the edited cfg, that is y = -0.3.
        Near(V(0f, -(Seats.Drop + Seats.SeatLower.Value), 0f), chair.m_attachPoint);

        Transform pivot = t.Find("rh_leaf_pivot_leaf");
        // The pivot sits at the hinge, and the leaf is offset by minus the hinge, so the leaf
        // renders where it was authored. Its collider center (0.9,0,1) becomes (0.9,1,0), which is
        // (0.4,1,0) relative to the pivot.
        Near(V(0.5f, 0f, 0f), pivot);
        Near(V(-0.5f, 0f, 0f), pivot.Find("rh_leaf_leaf"));
        Near(V(0.4f, 1f, 0f), pivot.Find("rh_leaf_col_0"));
        HingeLeaf hinge = Assert.Single(go.GetComponents<HingeLeaf>());
        Assert.Equal((pivot, 110f), (hinge.m_pivot, hinge.m_openDegrees));
    }

    [Fact]
    public void FirePitMovesFireLiftsAndCarriesACauldron()
    {
        string root = Content.TempDir();
        // The whole model is lifted 0.25 m by placement_ground_offset_m, so every Y value below
        // includes that lift.
        Folder(root, "pit", "'name':'pit','kind':'firepit','label':'Cook pit','placement_ground_offset_m':0.25," +
            "'box_colliders_blender_z_up':[{'center':[0,0,0.125],'size':[1.2,1.2,0.25]},{'center':[0,0,0.9],'size':[0.1,0.1,0.2]},{'center':[1,0,1],'size':[0.1,0.1,2]}]," +
            "'effect_anchors':[{'name':'vent','position_blender_z_up':[0,0,2]},{'name':'flame','position_blender_z_up':[0.2,0.3,0.5]}]," +
            "'cauldron_target':{'center':[0,0,0.8],'size':[0.7,0.7,0.6]}");
        List<GameObject> made = Build(root, "FP_", out List<string> log);
        Transform pit = Assert.Single(made).transform;

        // The flame anchor (0.2,0.3,0.5) becomes (0.2,0.5,0.3), and the 0.25 lift makes it
        // (0.2,0.75,0.3). The smoke keeps the flame's x and z.
        Near(V(0.2f, 0.75f, 0.3f), pit.Find("_enabled"));
        Near(V(0.2f, 1.7f, 0.3f), pit.Find("smoke"));

        Near(V(0f, 0.25f, 0f), pit.Find("rh_new"));
        // Collider 0 has center z 0.125 in Blender, which becomes y 0.125 + 0.25 = 0.375.
        Near(V(0f, 0.375f, 0f), pit.Find("rh_col_0"));
        Assert.Contains("TelneRex: pit: lifted 0.25 m (placement_ground_offset_m).", log);

        CraftingStation st = pit.GetComponent<CraftingStation>();
        // The firepit's station is named as a cauldron and needs fire but no roof. Its roof check
        // point and connection point are the pit's root transform.
        Assert.Equal(("$piece_cauldron", false, true, pit, pit), (st.m_name, st.m_craftRequireRoof, st.m_craftRequireFire, st.m_roofCheckPoint, st.m_connectionPoint));
        Transform target = pit.Find("rh_cauldron_target");
        // The target center z 0.8 becomes y 0.8 + 0.25 = 1.05. Its size (0.7,0.7,0.6) becomes
        // (0.7,0.6,0.7).
        Near(V(0f, 1.05f, 0f), target);
        Near(V(0.7f, 0.6f, 0.7f), target.GetComponent<BoxCollider>().size);
        // Of the three colliders, only rh_col_1 lies inside the target box; the ground slab and
        // the post at x=1 do not. The assertion expects a CauldronTarget on the target and on
        // rh_col_1 only.
        Assert.Equal(new[] { true, false, true, false }, new[] { "rh_cauldron_target", "rh_col_0", "rh_col_1", "rh_col_2" }.Select(n => pit.Find(n).GetComponent<CauldronTarget>() != null).ToArray());
    }

    [Fact]
    public void MenuHiddenTakesPiecesOutOfHammerOnly()
    {
        string file = Path.Combine(Plugin.PiecesDir(), "menu_hidden.txt");
        try
        {
            // The file holds a comment, a full name, a bare name padded and followed by a trailing
            // comment, and an unknown name. The bare name gets the VRH_ prefix before matching.
            File.WriteAllText(file, "# pieces the menu does not need\nVRH_rh_door\n  floor_aligned_SW   # the quarter\nno_such_piece\n");
            // Replaying the wake applies the file again to the already-built pieces.
            List<string> log = Boot.Logged(() => ObjectDB.instance.CopyOtherDB(ObjectDB.instance));
            foreach (string hidden in new[] { "VRH_rh_door", "VRH_floor_aligned_SW" })
            {
                Assert.DoesNotContain(Plugin.s_pieces[hidden], Hammer().m_pieces);
                // A hidden piece leaves the menu but stays registered, so prefabs already placed
                // still resolve.
                Assert.Same(Plugin.s_pieces[hidden], ZNetScene.instance.GetPrefab(hidden));
            }
            Assert.Contains("TelneRex: menu_hidden.txt: no built piece named VRH_no_such_piece (ignored).", log);
            Assert.Contains(log, l => l.StartsWith("TelneRex: 2 pieces hidden from the build menu (still registered for existing builds): "));

            // With the option off, the same file no longer hides anything.
            Plugin.HideMenuDuplicates.Value = false;
            ObjectDB.instance.CopyOtherDB(ObjectDB.instance);
            Assert.Contains(Plugin.s_pieces["VRH_rh_door"], Hammer().m_pieces);
            Assert.Contains(Plugin.s_pieces["VRH_floor_aligned_SW"], Hammer().m_pieces);
        }
        finally
        {
            File.Delete(file);
            Plugin.HideMenuDuplicates.Value = true;
            // Runs the wake again after restoring the file and flag, so later tests see the
            // shipped Hammer table.
            ObjectDB.instance.CopyOtherDB(ObjectDB.instance);
        }
    }

    [Fact]
    public void SeatLowerMovesPlacedSeatsAtOnce()
    {
        Boot.Clear();
        Assert.Equal(0.2f, Seats.SeatLower.Value);
        // The shipped firepit has a seat. Its sit point starts at -(0.1 + 0.2).
        Transform attach = Boot.Spawn("VRH_rh_firepit", V(3f, 1f, 3f)).GetComponentInChildren<Chair>().m_attachPoint;
        Near(V(0f, -(Seats.Drop + 0.2f), 0f), attach);
        try
        {
            Seats.SeatLower.Value = 0.5f;
            // Changing the setting moves the already-placed seat's existing transform straight
            // away, without rebuilding or respawning.
            Near(V(0f, -(Seats.Drop + 0.5f), 0f), attach);
            // The vanilla chair's sit point stays at 0.4, so the setting only moves the plug-in's
            // seats.
            Near(V(0f, 0.4f, 0f), ZNetScene.instance.GetPrefab("piece_chair").GetComponent<Chair>().m_attachPoint);
        }
        finally
        {
            Seats.SeatLower.Value = 0.2f;
        }
    }

    [Fact]
    public void EarthFilledFortsSupportLikeStone()
    {
        Boot.Clear();
        string root = Content.TempDir();
        Folder(root, "t", "'name':'t_tower','kind':'fort_tower'");
        Folder(root, "g", "'name':'t_gate','kind':'fort_gate'");
        List<GameObject> made = Content.Build(root, "EF_");
        GameObject placed = Boot.Spawn("VRH_fort_wall", V(-3f, 1f, 3f));
        // Expected maximum support: 1000 for the placed fort wall, its prefab and fort_tower, and
        // 100 for fort_gate and the roundhouse wall.
        Assert.Equal((1000f, 1000f, 1000f, 100f, 100f), (MaxSupport(placed), MaxSupport(Plugin.s_pieces["VRH_fort_wall"]), MaxSupport(Named(made, "EF_t_tower")),
            MaxSupport(Named(made, "EF_t_gate")), MaxSupport(Plugin.s_pieces["VRH_rh_wall"])));
        try
        {
            Fort.EarthSupport.Value = false;
            // Turning the option off drops the placed wall and the tower to 100 straight away.
            // Support is therefore read at call time, not fixed at build.
            Assert.Equal((100f, 100f), (MaxSupport(placed), MaxSupport(Named(made, "EF_t_tower"))));
        }
        finally
        {
            Fort.EarthSupport.Value = true;
        }
    }

    [Fact]
    public void WeatherproofDocksTakeNoRainOrWaterWear()
    {
        Boot.Clear();
        // EngineLoop.Step changes the frame time, so the old value is put back in finally.
        float dt = Time.deltaTime;
        try
        {
            WearNTear pierSunk = Boot.Spawn("VRH_vd_pier", V(-20f, -3f, 30f)).GetComponent<WearNTear>();
            WearNTear wallSunk = Boot.Spawn("VRH_rh_wall", V(-30f, -3f, 30f)).GetComponent<WearNTear>();
            // Five one-second steps with the sunk pieces under water and no rain, before anything
            // is spawned in the rain.
            for (int i = 0; i < 5; i++) EngineLoop.Step(1f);
            EnvMan.instance.m_raining = true;
            WearNTear pierRain = Boot.Spawn("VRH_vd_pier", V(20f, 5f, -20f)).GetComponent<WearNTear>();
            WearNTear wallRain = Boot.Spawn("VRH_rh_wall", V(30f, 5f, -20f)).GetComponent<WearNTear>();
            for (int i = 0; i < 5; i++) EngineLoop.Step(1f);
            Assert.Equal((1f, 1f), (pierSunk.GetHealthPercentage(), pierRain.GetHealthPercentage()));
            Assert.Equal(0.95f, wallRain.GetHealthPercentage(), 3);
            // The sunk wall spent all ten steps in water and ends at 0.90. The rain wall saw only
            // the last five steps and ends at 0.95. Both piers stay at full health.
            Assert.Equal(0.90f, wallSunk.GetHealthPercentage(), 3);
        }
        finally
        {
            EnvMan.instance.m_raining = false;
            Time.deltaTime = dt;
            Boot.Clear();
        }
    }

    [Fact]
    public void MaterialSettingsApplyToTrackedMaterials()
    {
        // DumpMaterials is on in the edited cfg, so boot logged each base material once, with its
        // shader and properties.
        foreach (var (label, name) in new[] { ("wood base", "wood"), ("stone base", "stone"), ("thatch base", "straw") })
            Assert.Single(Boot.Log, kv => kv.Value.StartsWith("TelneRex: material " + label + ": " + name + " (Custom/Piece)\n  _Color (Color) = "));

        Material shipped = Mat(Plugin.s_pieces["VRH_rh_wall"], 1);
        // The shipped daub has ValueNoise at 0 and its vertex keyword off, matching ValueNoise =
        // false in the cfg. Parallax is still on at this point.
        Assert.Equal(("vrh_daub", 0f, false, true), (shipped.name, shipped.GetFloat("_ValueNoise"), shipped.IsKeywordEnabled("_VALUENOISEVERTEX_ON"), shipped.IsKeywordEnabled("_PARALLAXMAP")));
        try
        {
            MatDiag.Parallax.Value = false;
            MatDiag.Triplanar.Value = false;
            string root = Content.TempDir();
            string dir = Folder(root, "tracked", "'name':'tracked'," + Parts("daub", "stone"));
            Png(Path.Combine(dir, "daub_albedo.png"));
            Png(Path.Combine(dir, "rock.png"), 2);
            Bindings(dir, "'stone':{'albedo':'rock.png'}");
            GameObject made = Named(Content.Build(root, "MS_"), "MS_tracked");
            Material daub = Mat(made, 0), stone = Mat(made, 1);
            // Materials built after Parallax is turned off come without the parallax keyword.
            // Daub's texture follows Filter = Bilinear from the cfg.
            Assert.Equal((FilterMode.Bilinear, false, 0f), (daub.GetTexture("_MainTex").filterMode, daub.IsKeywordEnabled("_PARALLAXMAP"), daub.GetFloat("_ValueNoise")));
            Assert.Equal((FilterMode.Bilinear, false, 0f, 0f, true), (stone.GetTexture("_MainTex").filterMode, stone.IsKeywordEnabled("_PARALLAXMAP"),
                stone.GetFloat("_TriplanarMap"), stone.GetFloat("_ValueNoise"), stone.IsKeywordEnabled("_METALLICGLOSSMAP")));
            // A material built after boot is also logged, under the "bound stone" label.
            Assert.Contains(Boot.Log, kv => kv.Value.StartsWith("TelneRex: material bound stone: vrh_bound_stone (Custom/Piece)\n"));
        }
        finally
        {
            MatDiag.Parallax.Value = true;
            MatDiag.Triplanar.Value = true;
        }
    }

    [Fact]
    public void FloorQuarterAllowsRotatedOverlap()
    {
        Assert.True(Plugin.s_pieces["VRH_floor_aligned_SW"].GetComponent<Piece>().m_allowRotatedOverlap);
        Assert.False(Plugin.s_pieces["VRH_vd_pier"].GetComponent<Piece>().m_allowRotatedOverlap);
        // The A/B option in the edited cfg enables rotated overlap on the quarter floor even
        // though its template did not have it. The log line reports both facts.
        Assert.Contains(Boot.Log, kv => kv.Value == "TelneRex: VRH_floor_aligned_SW: rotated overlap inherited=False; A/B side B: enabled.");
    }

    [Fact]
    public void ObjLoaderFansFacesTurnsWindingToTheNormalsAndRefusesBadIndices()
    {
        string dir = Content.TempDir();
        string good = Path.Combine(dir, "good.obj"), bad = Path.Combine(dir, "bad.obj"), empty = Path.Combine(dir, "empty.obj");
        // A unit quad on the model's ground (Z up), listed once each way round with an up normal, then a
        // degenerate triangle and one by negative indices without normals.
        File.WriteAllLines(good, new[] { "# quad", "v 0 0 0", "v 1 0 0", "v 1 1 0", "v 0 1 0", "vn 0 0 1", "vt 0 0",
            "f 1/1/1 2/1/1 3/1/1 4/1/1", "f 4//1 3//1 2//1 1//1", "f 1 2 2", "f -4 -3 -2" });
        File.WriteAllLines(bad, new[] { "v 0 0 0", "v 1 0 0", "f 1 2 3" });
        File.WriteAllLines(empty, new[] { "v 0 0 0", "vn 0 0 1" });

        Obj.Result r = Obj.Load(good, "m");
        // Five counted triangles, from the two quads fanned into two each plus only one of the two
        // single faces.
        Assert.Equal(5, r.Triangles);
        Assert.Equal(3, r.Reordered);
        // Fifteen vertices, three unshared ones for each of the five triangles.
        Assert.Equal(15, r.Mesh.vertexCount);
        Near(V(0.5f, 0f, 0.5f), r.Mesh.bounds.center);
        Near(V(1f, 0f, 1f), r.Mesh.bounds.size);
        Vector3[] v = r.Mesh.vertices, n = r.Mesh.normals;
        int[] t = r.Mesh.triangles;
        for (int i = 0; i < t.Length; i += 3)
            Assert.True(Vector3.Dot(Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]), n[t[i]]) > 0f, "triangle " + i / 3 + " faces against its normal");
        Near(Vector3.up, n[0]);
        Assert.Equal("index 3 out of range", Assert.Throws<FormatException>(() => Obj.Load(bad, "b")).Message);
        // A file with vertices but no faces loads as null, not as an empty mesh.
        Assert.Null(Obj.Load(empty, "e"));
    }
}
