/*
 * Turns folders of exported piece assets into buildable piece prefabs by cloning base game pieces.
 * BuildAll runs Prepare once on success; Prepare picks a template piece for each role into
 * s_templates and takes the wood, stone and thatch materials off them. BuildDir then walks each
 * piece folder, reads its sidecar, decides a kind, template and cost, and hands them to Make. Make
 * strips the clone's visuals, solid colliders and snap points and rebuilds them from the sidecar's
 * meshes, boxes, snap points, seats and hinged leaves. It then fills in the WearNTear and Piece
 * settings and renders an icon. Materials and textures go through static caches that nothing here
 * clears, and every prefab is parented under one inactive holder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace TelneRex
{
    internal static class Builder
    {
        /// <summary>
        /// Lazily created root for every built prefab; see Holder.
        /// </summary>
        private static GameObject s_holder;
        /// <summary>
        /// Base materials taken from the template pieces in Prepare. RoleMaterial, Bound and Daub
        /// return or copy them, so they stay null until Prepare succeeds.
        /// </summary>
        private static Material s_wood, s_stone, s_thatch;
        /// <summary>
        /// Set only at the end of a successful Prepare, so a Prepare that fails is tried again on
        /// the next BuildAll call.
        /// </summary>
        private static bool s_prepared;
        /// <summary>
        /// Kept for FindStationPrefab and Station, which need a database after Prepare has run;
        /// both stay null until then.
        /// </summary>
        private static ObjectDB s_db;
        private static ZNetScene s_zs;
        /// <summary>
        /// The base game chair found in Prepare. AddSeats copies its name, use distance, animation
        /// and detach offset, or uses fixed defaults when this is null.
        /// </summary>
        private static Chair s_chair;

        /// <summary>
        /// Returns the shared holder transform and creates it on the first call. The holder is
        /// inactive, so every clone placed under it is inactive in the hierarchy too and does not
        /// run as a live object. DontDestroyOnLoad keeps the holder and its prefabs across scene
        /// loads.
        /// </summary>
        private static Transform Holder()
        {
            if (s_holder == null)
            {
                s_holder = new GameObject("TelneRex_Prefabs");
                s_holder.SetActive(false);                 // prefabs stay inactive masters (creatures pattern)
                UnityEngine.Object.DontDestroyOnLoad(s_holder);
            }
            return s_holder.transform;
        }

        /// <summary>
        /// Default entry point: the plugin's pieces folder with the "VRH_" name prefix.
        /// </summary>
        internal static List<GameObject> BuildAll(ObjectDB db, ZNetScene zs) { return BuildAll(db, zs, Plugin.PiecesDir(), "VRH_"); }

        /// Each piece folder under root, built from its sidecar. root/retired.txt lists set-aside folders to
        /// skip. Callers may pass their own folder and prefix.
        internal static List<GameObject> BuildAll(ObjectDB db, ZNetScene zs, string root, string prefix)
        {
            List<GameObject> made = new List<GameObject>();
            // A missing folder yields an empty list and leaves the templates unprepared.
            if (!Directory.Exists(root)) { Plugin.Warn("no pieces folder at " + root); return made; }
            // Make reads s_prefix when naming clones; a null prefix means names with no prefix at
            // all.
            s_prefix = prefix ?? "";

            // Prepare runs until it first succeeds. If the required base pieces cannot be found,
            // nothing is built and the empty list is returned.
            if (!s_prepared && !Prepare(db, zs)) return made;
            BuildDir(db, root, made);
            // Restores the default prefix, so a later call through the short overload gets "VRH_"
            // even after a call with a custom prefix.
            s_prefix = "VRH_";
            return made;
        }

        /// <summary>
        /// Fills s_templates with one base game piece per role and pulls the base materials off
        /// them. Only the wooden wall and the stone piece are required. Every other role falls back
        /// through its candidate names and then to one of those two or to another role's template,
        /// so each key Template reads is filled. Returns false, leaving s_prepared unset, when
        /// either required piece is missing.
        /// </summary>
        private static bool Prepare(ObjectDB db, ZNetScene zs)
        {
            // Both of these must exist; every other role below can fall back to one of them.
            GameObject wall  = Plugin.FirstPiece(db, zs, "woodwall", "wood_wall_half", "wood_floor");
            GameObject stone = Plugin.FirstPiece(db, zs, "stone_wall_1x1", "stone_wall_2x1", "stone_floor_2x2");
            if (wall == null || stone == null) { Plugin.Warn("vanilla base pieces not found (woodwall / stone_wall_1x1)."); return false; }

            // Rebuilt from scratch each time Prepare runs.
            s_templates.Clear();
            s_templates["wall"]    = wall;
            s_templates["base"]    = stone;                     // needs ground support to be placed
            s_templates["floor"]   = Plugin.FirstPiece(db, zs, "wood_floor", "wood_floor_1x1") ?? wall;
            s_templates["roof26"]  = Plugin.FirstPiece(db, zs, "wood_roof", "darkwood_roof") ?? wall;
            s_templates["roof45"]  = Plugin.FirstPiece(db, zs, "wood_roof_45", "darkwood_roof_45", "wood_roof") ?? wall;
            s_templates["pole"]    = Plugin.FirstPiece(db, zs, "wood_pole2", "wood_pole") ?? wall;
            s_templates["beam"]    = Plugin.FirstPiece(db, zs, "wood_beam", "wood_beam_1") ?? wall;
            s_templates["stair"]   = Plugin.FirstPiece(db, zs, "stone_stair", "wood_stair") ?? stone;
            s_templates["wood_stair"] = Plugin.FirstPiece(db, zs, "wood_stair", "stone_stair") ?? wall;
            // Stored here so FindStationPrefab and Station can look up other prefabs later.
            s_db = db; s_zs = zs;
            s_templates["gate"]    = Plugin.FirstPiece(db, zs, "wood_gate", "wood_door") ?? wall;
            s_templates["door"]    = Plugin.FirstPiece(db, zs, "wood_door", "wood_gate") ?? wall;
            // Torch, item stand and furniture fall back to the beam template rather than the wall,
            // so "beam" must already be set when these lines run.
            s_templates["torch"]   = Plugin.FirstPiece(db, zs, "piece_walltorch", "piece_groundtorch_wood") ?? s_templates["beam"];
            s_templates["firepit"] = Plugin.FirstPiece(db, zs, "fire_pit", "fire_pit_iron", "hearth") ?? stone;
            // Bed and chest are looked up without a fallback so the warnings below can report a
            // missing piece. They then fall back to the furniture template, which therefore has to
            // be set before those checks.
            s_templates["bed"]     = Plugin.FirstPiece(db, zs, "bed", "piece_bed02");
            s_templates["chest"]   = Plugin.FirstPiece(db, zs, "piece_chest_wood", "piece_chest");
            s_templates["item_stand"] = Plugin.FirstPiece(db, zs, "itemstand", "itemstandh");
            // Same fallback pattern as bed and chest, but with no warning.
            if (s_templates["item_stand"] == null) s_templates["item_stand"] = s_templates["beam"];
            s_templates["furniture"] = Plugin.FirstPiece(db, zs, "piece_table", "piece_table_round", "piece_bench01") ?? s_templates["beam"];
            if (s_templates["bed"] == null) { Plugin.Warn("no vanilla bed found; bed pieces are built as furniture (no sleep/spawn)."); s_templates["bed"] = s_templates["furniture"]; }
            if (s_templates["chest"] == null) { Plugin.Warn("no vanilla wood chest found; chest pieces are built as furniture (no storage)."); s_templates["chest"] = s_templates["furniture"]; }
            GameObject chairRef = Plugin.FirstPiece(db, zs, "piece_chair", "piece_chair02", "piece_bench01");
            // Inactive children are searched too, so a Chair component on a disabled child is
            // still found.
            s_chair = chairRef != null ? chairRef.GetComponentInChildren<Chair>(true) : null;           // template for sit anchors
            if (s_chair == null) Plugin.Warn("no vanilla chair found; seat anchors use built-in chair settings.");

            Seats.Calibrate(db, zs);

            // PieceMaterial prefers a material whose shader name contains "Piece"; otherwise it
            // takes the first material on any renderer.
            s_wood  = PieceMaterial(wall);
            // The stone floor is preferred for the stone look, with the required stone piece as
            // the fallback.
            GameObject stoneFloor = Plugin.FirstPiece(db, zs, "stone_floor_2x2", "stone_floor");
            s_stone = PieceMaterial(stoneFloor != null ? stoneFloor : stone);
            // Thatch comes from the shallow roof first, then the steep roof, and falls back to
            // wood when neither carries a straw- or roof-named material.
            s_thatch = ThatchMaterial(s_templates["roof26"]) ?? ThatchMaterial(s_templates["roof45"]) ?? s_wood;
            MatDiag.DumpOnce("wood base", s_wood);
            MatDiag.DumpOnce("stone base", s_stone);
            MatDiag.DumpOnce("thatch base", s_thatch);

            Plugin.Note("templates: wall " + wall.name + ", base " + stone.name + ", floor " + s_templates["floor"].name +
                ", roofs " + s_templates["roof26"].name + "/" + s_templates["roof45"].name +
                ", pole " + s_templates["pole"].name + ", beam " + s_templates["beam"].name + ", stair " + s_templates["stair"].name +
                ", gate " + s_templates["gate"].name + "; materials: wood=" + Name(s_wood) + ", stone=" + Name(s_stone) + ", thatch=" + Name(s_thatch));
            // Only reached when both required templates exist, so every later BuildAll skips
            // Prepare.
            s_prepared = true;
            return true;
        }

        /// <summary>
        /// Builds every non-retired subfolder of root into prefabs and appends them to made.
        /// Folders are visited in case-insensitive name order, so build and log order do not depend
        /// on the order the file system returns. A folder may hold a piece sidecar, a base sidecar
        /// or both, and each one present builds its own prefab. A failure in one sidecar is logged
        /// and does not stop the rest.
        /// </summary>
        private static void BuildDir(ObjectDB db, string root, List<GameObject> made)
        {
            string[] dirs = Directory.GetDirectories(root);
            Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
            HashSet<string> retired = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // retired.txt holds one folder name per line, trimmed. Blank lines and lines starting
            // with # are ignored, and matching against folder names ignores case.
            string retiredFile = Path.Combine(root, "retired.txt");
            if (File.Exists(retiredFile))
            {
                foreach (string line in File.ReadAllLines(retiredFile))
                {
                    string t = line.Trim();
                    if (t.Length > 0 && !t.StartsWith("#")) retired.Add(t);
                }
                if (retired.Count > 0)
                    Plugin.Note(retired.Count + " retired piece folders skipped: " + string.Join(", ", new List<string>(retired).ToArray()));
            }
            foreach (string dir in dirs)
            {
                // Only the last path segment is compared, so retired entries are bare folder
                // names.
                if (retired.Contains(Path.GetFileName(dir))) continue;
                foreach (string sidecar in new string[] { "piece_metadata.json", "base_metadata.json" })
                {
                    string path = Path.Combine(dir, sidecar);
                    if (!File.Exists(path)) continue;
                    try
                    {
                        Meta meta = Meta.Read(File.ReadAllText(path));
                        if (meta != null)
                            Plugin.Note(Path.GetFileName(dir) + "/" + Path.GetFileName(path) + ": " + meta.render_parts.Length +
                                " parts, " + meta.snap_points.Length + " snaps, " + meta.box_colliders_blender_z_up.Length + " boxes.");
                        // A sidecar without a name is skipped, because the name becomes the prefab
                        // name.
                        if (meta == null || string.IsNullOrEmpty(meta.name)) { Plugin.Warn(path + ": no name."); continue; }
                        // Kind rules, in order: a base sidecar is always "base"; otherwise the
                        // sidecar's kind is lowercased, or "wall" when it has none. For example,
                        // kind "Roof" in piece_metadata.json becomes "roof".
                        string kind = sidecar.StartsWith("base", StringComparison.Ordinal) ? "base"
                            : string.IsNullOrEmpty(meta.kind) ? "wall" : meta.kind.ToLowerInvariant();
                        // A name containing "diagnostic" in any case overrides whatever kind the
                        // sidecar gave.
                        if (meta.name.IndexOf("diagnostic", StringComparison.OrdinalIgnoreCase) >= 0) kind = "diagnostic";
                        // Every festival_ kind shares the decor template and cost. A decor piece
                        // with any part whose material role is stone becomes decor_stone, so it is
                        // cloned from the base template and costs 4 Stone.
                        if (kind.StartsWith("festival_", StringComparison.Ordinal)) kind = "decor";
                        if (kind == "decor") foreach (MetaPart part in meta.render_parts)
                            if (string.Equals(part.material_role, "stone", StringComparison.OrdinalIgnoreCase)) kind = "decor_stone";
                        // Unknown kinds still build: Template's default returns the wall template
                        // and Cost's default charges 3 Wood.
                        if (Array.IndexOf(KnownKinds, kind) < 0)
                            Plugin.Warn(meta.name + ": unknown kind \"" + kind + "\" - built as a plain wall. Add it to the loader or change the sidecar.");
                        // A non-empty cost map in the sidecar replaces the per-kind default cost
                        // entirely.
                        Piece.Requirement[] reqs = meta.cost.Count > 0 ? CostFromSidecar(db, meta) : Cost(db, kind);
                        // Make returns null for skipped pieces (nothing visible or no colliders),
                        // and those are not added.
                        GameObject built = Make(meta, dir, Template(kind, meta.pitch_degrees, meta.material), reqs, kind);
                        if (built != null) made.Add(built);
                    }
                    catch (Exception e) { Plugin.Warn(path + ": " + e); }
                }
            }
        }

        /// The vanilla piece a kind is cloned from.
        private static GameObject Template(string kind, float pitch, string material)
        {
            // A pitch of 35 degrees or more uses the steep roof. A pitch of 45 picks roof45, while
            // 26 and 34.9 both pick roof26.
            string roof = pitch >= 35f ? "roof45" : "roof26";
            // Only the fort kinds read this. A material of stone, marble or ashstone sends them to
            // the stone-side templates.
            bool stone = IsStone(material);
            switch (kind)
            {
                case "fort_wall": case "fort_tower": return stone ? s_templates["base"] : s_templates["wall"];
                case "fort_stair": return stone ? s_templates["stair"] : s_templates["wood_stair"];
                case "fort_gate": return s_templates["gate"];
                case "fort_door": return s_templates["door"];
                case "fort_deck": case "fort_bridge": return stone ? s_templates["base"] : s_templates["floor"];
                case "base": return s_templates["base"];
                case "floor": case "floor_adapter": return s_templates["floor"];
                case "step": return s_templates["stair"];
                case "smoke_cowl": case "porch_roof": case "roof": case "ridge":
                case "roof_transition": case "roof_cap": case "smoke_collar": return s_templates[roof];
                case "post": return s_templates["pole"];
                case "gate": case "railing_gate": return s_templates["gate"];
                case "door": return s_templates["door"];
                case "torch": return s_templates["torch"];
                case "firepit": return s_templates["firepit"];
                case "bed": return s_templates["bed"];
                case "chest": return s_templates["chest"];
                case "furniture": return s_templates["furniture"];
                case "item_stand": return s_templates["item_stand"];
                case "decor_stone": return s_templates["base"];
                case "decor": return s_templates["beam"];
                case "roof_batten": case "beam": case "brace": case "railing": return s_templates["beam"];
                // Every kind not listed here, including wall, gable and diagnostic, uses the
                // wooden wall template.
                default: return s_templates["wall"];
            }
        }

        /// <summary>
        /// Default build cost per kind, used only when the sidecar lists no cost. Each entry is a
        /// single item, and unlisted kinds cost 3 Wood. For example, "chest" costs 10 Wood and
        /// "firepit" costs 5 Stone.
        /// </summary>
        private static Piece.Requirement[] Cost(ObjectDB db, string kind)
        {
            switch (kind)
            {
                case "base": return Reqs(db, "Stone", 3);
                case "step": return Reqs(db, "Stone", 2);
                case "beam": case "post": case "diagnostic": case "railing": case "brace": case "ridge": case "roof_batten":
                    return Reqs(db, "Wood", 1);
                case "gate": case "door": case "railing_gate":
                    return Reqs(db, "Wood", 4);
                case "decor_stone":
                    return Reqs(db, "Stone", 4);
                case "decor":
                    return Reqs(db, "Wood", 2);
                case "torch":
                    return Reqs(db, "Wood", 2);
                case "firepit":
                    return Reqs(db, "Stone", 5);
                case "bed":
                    return Reqs(db, "Wood", 8);
                case "chest":
                    return Reqs(db, "Wood", 10);
                case "furniture":
                    return Reqs(db, "Wood", 4);
                case "item_stand":
                    return Reqs(db, "Wood", 3);
                case "roof": case "smoke_cowl": case "porch_roof":
                case "floor": case "gable": case "smoke_collar": case "floor_adapter": case "roof_transition": case "roof_cap":
                    return Reqs(db, "Wood", 2);
                default:
                    return Reqs(db, "Wood", 3);
            }
        }

        /// <summary>
        /// Builds one prefab from a sidecar by cloning basePiece under the holder and replacing its
        /// look and shape. The order matters. Meshes load first, so a piece with nothing to show is
        /// skipped before any clone exists. The template's renderers, colliders and snap points are
        /// removed before the sidecar's own are added, so those sweeps never catch the new objects.
        /// The ground lift runs once every child is in place, and the icon is rendered last from
        /// the finished visuals.
        /// </summary>
        private static GameObject Make(Meta meta, string dir, GameObject basePiece, Piece.Requirement[] reqs, string kind)
        {
            List<KeyValuePair<Mesh, Material>> bodyParts = new List<KeyValuePair<Mesh, Material>>();
            int tris = 0, reordered = 0;
            // RoleMaterial appends bound role names to s_boundLog for this piece's log line, so it
            // starts empty for each piece.
            s_boundLog = "";
            // A null parts array counts as empty. Missing files and faceless meshes are warned
            // about and skipped, and the piece survives if any part loads.
            foreach (MetaPart mp in meta.render_parts ?? new MetaPart[0])
            {
                string obj = Path.Combine(dir, mp.model);
                if (!File.Exists(obj)) { Plugin.Warn(meta.name + ": missing " + mp.model); continue; }
                Obj.Result mesh = Obj.Load(obj, "vrh_" + meta.name + "_" + mp.material_role);
                if (mesh == null) { Plugin.Warn(meta.name + ": " + mp.model + " has no faces."); continue; }
                tris += mesh.Triangles; reordered += mesh.Reordered;
                bodyParts.Add(new KeyValuePair<Mesh, Material>(mesh.Mesh, RoleMaterial(mp.material_role, dir)));
            }
            if (bodyParts.Count == 0) { Plugin.Warn(meta.name + ": nothing to show, skipped."); return null; }

            // Instantiated under the inactive holder with local coordinates kept, so the clone
            // starts inactive at the holder's origin.
            GameObject go = UnityEngine.Object.Instantiate(basePiece, Holder(), false);
            go.name = s_prefix + meta.name;
            // Every child created below reuses the template's layer.
            int layer = go.layer;

            // Hide the template's visuals, keeping only its fire objects.
            List<Transform> fireRoots = FireRoots(go);
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                bool fire = false;
                foreach (Transform root in fireRoots)
                    if (r.transform.IsChildOf(root)) { fire = true; break; }
                if (!fire) r.enabled = false;
            }
            if (fireRoots.Count > 0) MoveFire(go, fireRoots, meta);

            // Only trigger colliders that carry an EffectArea survive; every solid collider and
            // every other trigger is destroyed at once, not at the end of the frame.
            foreach (Collider col in go.GetComponentsInChildren<Collider>(true))
                if (!col.isTrigger || col.GetComponent<EffectArea>() == null) UnityEngine.Object.DestroyImmediate(col);

            // Template snap points are found by tag or by a name starting with "_snappoint",
            // excluding the root itself, and destroyed after the search finishes.
            List<GameObject> oldSnaps = new List<GameObject>();
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                if (t != go.transform && (t.CompareTag("snappoint") || t.name.StartsWith("_snappoint", StringComparison.OrdinalIgnoreCase)))
                    oldSnaps.Add(t.gameObject);
            foreach (GameObject o in oldSnaps) UnityEngine.Object.DestroyImmediate(o);

            // Visuals:  rh_new  = the built look;
            //           rh_worn/rh_broken = hidden copies WearNTear shows when damaged.
            List<MeshRenderer> iconParts = new List<MeshRenderer>();
            // All three visuals share the same meshes and materials. Only rh_new reports its
            // renderers to iconParts, so the icon shows the intact look.
            GameObject mural = Visual(go.transform, "rh_new", bodyParts, layer, iconParts);
            GameObject worn = Visual(go.transform, "rh_worn", bodyParts, layer);
            GameObject broken = Visual(go.transform, "rh_broken", bodyParts, layer);
            // Worn and broken start hidden so only rh_new shows until WearNTear switches state.
            worn.SetActive(false);
            broken.SetActive(false);

            // BoxPose reads each box; boxes it cannot read are skipped and not counted.
            int cols = 0;
            foreach (MetaBox box in meta.box_colliders_blender_z_up ?? new MetaBox[0])
            {
                Vector3 c, size;
                Quaternion q;
                if (!BoxPose(box, out c, out size, out q)) continue;
                GameObject col = new GameObject("rh_col_" + cols);
                col.layer = layer;
                col.transform.SetParent(go.transform, false);
                col.transform.localPosition = c;
                col.transform.localRotation = q;
                col.AddComponent<BoxCollider>().size = size;
                cols++;
            }
            // A piece with no collider cannot be placed or hit, so the clone is destroyed and null
            // is returned.
            if (cols == 0)
            {
                Plugin.Warn(meta.name + ": no box colliders in the sidecar, piece skipped (it could not be placed or hit).");
                UnityEngine.Object.DestroyImmediate(go);
                return null;
            }

            // Moving parts: one pivoted leaf per interactive component.
            int leaves = 0;
            // Only leaves that AddLeaf actually builds are counted; a leaf with no hinge or no
            // loadable part is skipped.
            foreach (MetaLeaf mleaf in meta.interactive_components ?? new MetaLeaf[0])
                if (AddLeaf(go, mleaf, dir, layer, meta.name, iconParts)) leaves++;
            // The warning depends on the sidecar listing any leaves at all, even ones AddLeaf
            // skipped, combined with a template that has no Door.
            if ((meta.interactive_components ?? new MetaLeaf[0]).Length > 0 && go.GetComponent<Door>() == null)
                Plugin.Warn(meta.name + ": has a moving leaf but its template " + basePiece.name + " has no Door; the leaf will not open.");

            int snaps = 0;
            foreach (MetaSnap sp in meta.snap_points ?? new MetaSnap[0])
            {
                // A snap point needs at least three coordinates. It is tagged "snappoint", the
                // same tag used above to find the template's old ones.
                if (sp.position_blender_z_up == null || sp.position_blender_z_up.Length < 3) continue;
                GameObject s = new GameObject(string.IsNullOrEmpty(sp.name) ? "_snappoint" : sp.name);
                s.tag = "snappoint";
                s.layer = layer;
                s.transform.SetParent(go.transform, false);
                s.transform.localPosition = Obj.Pos(sp.position_blender_z_up[0], sp.position_blender_z_up[1], sp.position_blender_z_up[2]);
                snaps++;
            }

            // The returned seat count is not used here; AddSeats logs its own count.
            AddSeats(go, meta, layer);

            // RackSetup applies to this single named piece only.
            if (meta.name == "shield_weapon_rack") RackSetup.Apply(go, meta, tris);

            // Only a positive offset lifts the piece; zero or negative leaves it where it is.
            if (meta.ground_offset > 0f)
            {
                // Lift every child by the sidecar's ground offset.
                Vector3 shift = new Vector3(0f, meta.ground_offset, 0f);
                // Iterating a transform visits direct children only. Moving them carries visuals,
                // colliders, snap points, seats, fire objects and leaf pivots up together while
                // the piece origin stays on the ground. For example, an offset of 0.25 raises a
                // snap point at local y 1.0 to 1.25.
                foreach (Transform t in go.transform) t.localPosition += shift;
                Plugin.Note(meta.name + ": lifted " + meta.ground_offset.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " m (placement_ground_offset_m).");
            }

            WearNTear wnt = go.GetComponent<WearNTear>();
            if (wnt != null)
            {
                // Points WearNTear at the three visuals built above, so damage states show the
                // sidecar's meshes instead of the disabled template renderers.
                wnt.m_new = mural; wnt.m_worn = worn; wnt.m_broken = broken;
                // Zero or negative health keeps the template's value.
                if (meta.health > 0f) wnt.m_health = meta.health;
                if (!string.IsNullOrEmpty(meta.material))
                {
                    // The parse ignores case, so "stone" maps to Stone. A name the enum lacks
                    // throws, and the catch keeps the template's material type.
                    try { wnt.m_materialType = (WearNTear.MaterialType)Enum.Parse(typeof(WearNTear.MaterialType), meta.material, true); }
                    catch { Plugin.Warn(meta.name + ": unknown material \"" + meta.material + "\" (Wood, Stone, Iron, HardWood, Marble, Ashstone); template's kept."); }
                }
                // Fragments come only from the new visual. SetField and ClearArray work through
                // reflection, so they accept array or list fields and do nothing when the field is
                // absent.
                SetField(wnt, "m_fragmentRoots", new GameObject[] { mural });
                ClearArray(wnt, "m_nonSolidRenderers");
                Docks.Apply(meta.name, wnt);
            }
            Piece piece = go.GetComponent<Piece>();
            // Only the prefab named exactly VRH_floor_aligned_SW, which exists only under the
            // default prefix, is affected. Side B of the config switch turns rotated overlap on;
            // side A leaves the template's flag, and the inherited value is logged either way.
            if (kind == "floor" && string.Equals(go.name, "VRH_floor_aligned_SW", StringComparison.Ordinal))
            {
                bool inheritedRotatedOverlap = piece.m_allowRotatedOverlap;
                bool enableRotatedOverlap = Plugin.FloorQuarterAB != null && Plugin.FloorQuarterAB.Value;
                if (enableRotatedOverlap) piece.m_allowRotatedOverlap = true;
                Plugin.Note(go.name + ": rotated overlap inherited=" + inheritedRotatedOverlap +
                    (enableRotatedOverlap ? "; A/B side B: enabled." : "; A/B side A: left as inherited."));
            }
            // Falls back to the sidecar name when no label is given.
            string label = string.IsNullOrEmpty(meta.label) ? meta.name : meta.label;
            bool foundation = kind == "base";
            bool forts = kind.StartsWith("fort_", StringComparison.Ordinal);
            // These fort kinds are registered by prefab name in Fort.EarthFilled; fort_stair and
            // fort_gate are not.
            if (kind == "fort_wall" || kind == "fort_tower" || kind == "fort_deck" || kind == "fort_bridge" || kind == "fort_door") Fort.EarthFilled.Add(go.name);
            piece.m_name = (forts ? "Fort: " : foundation ? "Roundhouse base: " : "Roundhouse: ") + label;
            // Fort descriptions use the kind without its "fort_" prefix and with underscores as
            // spaces, so fort_deck gives "deck". Other pieces add the ring radius and section
            // angle only when radius_m is positive; for example, a radius of 4.5 and an angle of
            // 30 print "4.5 m ring, 30 degree section."
            piece.m_description = forts ? "Draravo fortification, " + kind.Substring(5).Replace('_', ' ') + " (test build)."
                : "Hearth & Hull " + kind.Replace('_', ' ') + " (test build). " +
                  (meta.radius_m > 0 ? meta.radius_m.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " m ring, " +
                                      meta.angle_degrees.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " degree section." : "");
            // vfest_ names replace both the display name and the description set above.
            if (meta.name.StartsWith("vfest_", StringComparison.Ordinal))
            {
                piece.m_name = "Festival: " + label;
                piece.m_description = "Built for the Draravo games.";
            }
            // These display pieces, matched by exact name, go to the Furniture category and have
            // their usage replaced by the Festival tag alone.
            if (meta.name == "guild_sign_builder" || meta.name == "guild_sign_weaponsmith" ||
                meta.name == "guild_sign_lumberjack" || meta.name == "guild_sign_farmer" ||
                meta.name == "guild_sign_angler" || meta.name == "guild_sign_sailor" ||
                meta.name == "guild_sign_rancher" || meta.name == "guild_sign_blacksmith" ||
                meta.name == "guild_sign_cook" || meta.name == "guild_sign_alchemist" ||
                meta.name == "guild_sign_miner" || meta.name == "guild_sign_explorer" ||
                meta.name == "saga_grand_trades_builder" || meta.name == "saga_grand_trades_weaponsmith" ||
                meta.name == "saga_grand_trades_lumberjack" || meta.name == "saga_grand_trades_farmer" ||
                meta.name == "saga_grand_trades_angler" || meta.name == "saga_grand_trades_sailor" ||
                meta.name == "saga_grand_trades_rancher" || meta.name == "saga_grand_trades_blacksmith" ||
                meta.name == "saga_grand_trades_cook" || meta.name == "saga_grand_trades_alchemist" ||
                meta.name == "saga_grand_trades_miner" || meta.name == "saga_grand_trades_explorer" ||
                meta.name == "saga_grand_biomes_plains" || meta.name == "saga_grand_biomes_meadows" ||
                meta.name == "saga_grand_biomes_black_forest" || meta.name == "saga_grand_biomes_mistlands" ||
                meta.name == "saga_grand_biomes_ashlands" || meta.name == "saga_grand_biomes_deep_north" ||
                meta.name == "saga_grand_biomes_ocean" || meta.name == "saga_grand_biomes_swamp" ||
                meta.name == "saga_grand_biomes_mountains" ||
                meta.name == "saga_grand_bosses_eikthyr" || meta.name == "saga_grand_bosses_the_elder" ||
                meta.name == "saga_grand_bosses_yagluth" || meta.name == "saga_grand_bosses_bonemass" ||
                meta.name == "saga_grand_bosses_the_queen" || meta.name == "saga_grand_bosses_moder" ||
                meta.name == "saga_grand_bosses_fader" || meta.name == "saga_grand_bosses_kall_fimbulbringer" ||
                meta.name == "saga_grand_voyage_departure" || meta.name == "saga_grand_voyage_homecoming" ||
                meta.name == "saga_grand_voyage_sea_serpent" ||
                meta.name == "hall_standard_hart_of_the_grove" || meta.name == "hall_standard_twin_ravens" ||
                meta.name == "hall_standard_split_fang" || meta.name == "hall_standard_serpent_of_the_sound" ||
                meta.name == "round_shield_display_split_fang" || meta.name == "vd_crew_splitfang_pennant" ||
                meta.name == "crew_split_fang_hall_runner" ||
                meta.name == "saga_frieze_departure" || meta.name == "saga_frieze_homecoming" ||
                meta.name == "saga_frieze_sea_serpent")
            {
                piece.m_category = Piece.PieceCategory.Furniture;
                piece.m_usage = Piece.UsageTagFlags.Festival;
            }
            // Replaces the template's requirements with the sidecar or per-kind cost chosen in
            // BuildDir.
            piece.m_resources = reqs;
            // "none" in any case removes the station requirement. Any other name is resolved by
            // Station, and one that cannot be resolved keeps the template's station.
            if (!string.IsNullOrEmpty(meta.station))                    // crafting stations
            {
                if (meta.station.Equals("none", StringComparison.OrdinalIgnoreCase))
                    piece.m_craftingStation = null;
                else
                {
                    CraftingStation st = Station(meta.station, meta.name);
                    if (st != null) piece.m_craftingStation = st;
                }
            }
            // has_ground_only separates an explicit false from an absent key, so the template's
            // ground-only flag is kept when the sidecar says nothing.
            if (meta.has_ground_only) piece.m_groundOnly = meta.ground_only;
            // These three pieces add the Festival tag on top of their existing usage, unlike the
            // list above, which replaces the usage and sets the category.
            if (meta.name == "crew_split_fang_feast_table" || meta.name == "crew_split_fang_bed_end" ||
                meta.name == "crew_split_fang_crew_chest") piece.m_usage |= Piece.UsageTagFlags.Festival;

            // Door and Fireplace carry their own names, copied from the piece so both match the
            // piece's display name.
            Door door = go.GetComponent<Door>();
            if (door != null) door.m_name = piece.m_name;
            Fireplace hearth = go.GetComponent<Fireplace>();
            if (hearth != null) hearth.m_name = piece.m_name;
            // Fire pits get the cauldron and spits after naming, since MakeCauldron receives the
            // final piece name.
            if (kind == "firepit") Hearth.MakeCauldron(go, piece.m_name, meta);
            if (kind == "firepit") Hearth.MakeSpits(go, meta);
            // Interior.Apply and Ring.Register each return text that is appended to the log line
            // below.
            string addBlurb = Interior.Apply(go, piece, meta, kind) + Ring.Register(go, meta);
            // Rendered once all children exist; when no sprite comes back, the template's icon
            // stays.
            Sprite icon = Icon.Render(go, meta.name, iconParts);                  // a thumbnail off the piece itself
            if (icon != null) piece.m_icon = icon;
            Plugin.Note(go.name + ": " + bodyParts.Count + " parts, " + tris + " triangles (" + reordered +
                " reordered to match their normals), " + cols + " colliders, " + snaps + " snap points, " + leaves + " hinged leaves, " +
                (s_boundLog.Length > 0 ? "bound textures: " + s_boundLog.Trim() + ", " : "") + "kind " + kind + ", from " + basePiece.name +
                (wnt != null ? ", health " + wnt.m_health.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " " + wnt.m_materialType : "") +
                (piece.m_craftingStation != null ? ", station " + piece.m_craftingStation.name : "") +
                (piece.m_groundOnly ? ", ground only" : "") +
                (string.IsNullOrEmpty(meta.import_contract_revision) ? "" : ", contract " + meta.import_contract_revision) + addBlurb);
            return go;
        }

        /// Fire objects of a clone: a Fireplace's enabled-object holders plus its smoke spawner.
        private static List<Transform> FireRoots(GameObject piece)
        {
            List<Transform> roots = new List<Transform>();
            Fireplace fp = piece.GetComponent<Fireplace>();
            if (fp == null) return roots;
            foreach (string f in new string[] { "m_enabledObject", "m_enabledObjectLow", "m_enabledObjectHigh" })
            {
                FieldInfo fi = typeof(Fireplace).GetField(f, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                GameObject g = fi != null ? fi.GetValue(fp) as GameObject : null;
                if (g != null && !roots.Contains(g.transform)) roots.Add(g.transform);
            }
            FieldInfo sm = typeof(Fireplace).GetField("m_smokeSpawner", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            Component spawner = sm != null ? sm.GetValue(fp) as Component : null;
            if (spawner != null && !roots.Contains(spawner.transform)) roots.Add(spawner.transform);
            return roots;
        }

        /// Sittable children at the piece's seat anchors, set up like the vanilla chair.
        private static int AddSeats(GameObject piece, Meta meta, int layer)
        {
            int seats = 0;
            foreach (MetaSnap sp in meta.effect_anchors ?? new MetaSnap[0])
            {
                if (sp == null || sp.name == null || !sp.name.StartsWith("seat", StringComparison.OrdinalIgnoreCase) ||
                    sp.position_blender_z_up == null || sp.position_blender_z_up.Length < 3) continue;
                GameObject seat = new GameObject("rh_" + sp.name);
                seat.layer = layer;
                seat.transform.SetParent(piece.transform, false);
                seat.transform.localPosition = Obj.Pos(sp.position_blender_z_up[0], sp.position_blender_z_up[1], sp.position_blender_z_up[2]);
                // Facing is negated about Y, so a facing of 90 degrees gives a local Y rotation of
                // -90.
                seat.transform.localRotation = Quaternion.Euler(0f, -sp.facing_degrees, 0f);
                BoxCollider col = seat.AddComponent<BoxCollider>();
                col.center = new Vector3(0f, 0.04f, 0f);
                col.size = new Vector3(0.45f, 0.08f, 0.45f);
                Chair chair = seat.AddComponent<Chair>();
                chair.m_name = s_chair != null ? s_chair.m_name : "$piece_chair";
                chair.m_useDistance = s_chair != null ? s_chair.m_useDistance : 2f;
                chair.m_attachAnimation = s_chair != null ? s_chair.m_attachAnimation : "attach_chair";
                chair.m_detachOffset = s_chair != null ? s_chair.m_detachOffset : new Vector3(0f, 0.5f, 0f);
                chair.m_inShip = false;                       // a base-snapped anchor is never a ship seat
                chair.m_attachPoint = Seats.MakeAttach(seat.transform);
                seats++;
            }
            if (seats > 0)
            {
                Piece p = piece.GetComponent<Piece>();
                if (p != null)
                {
                    // Comfort is only raised, never lowered: a template at 2 stays at 2, and one
                    // at 0 becomes 1.
                    if (p.m_comfort < 1) p.m_comfort = 1;
                    p.m_comfortGroup = Piece.ComfortGroup.Chair;
                }
                Plugin.Note(meta.name + ": " + seats + " seat(s).");
            }
            return seats;
        }

        /// Move the fire visuals (flame + smoke) to the flame anchor, shifting them together
        /// by the offset of the first fire object.
        private static void MoveFire(GameObject piece, List<Transform> fire, Meta meta)
        {
            MetaSnap flame = null;
            foreach (MetaSnap a in meta.effect_anchors ?? new MetaSnap[0]) if (a.name == "flame" || flame == null) flame = a;
            if (flame == null || flame.position_blender_z_up == null || flame.position_blender_z_up.Length < 3)
            {
                Plugin.Note(meta.name + ": no flame anchor; fire left at the template's spot (piece origin for fire pits).");
                return;
            }
            Vector3 want = Obj.Pos(flame.position_blender_z_up[0], flame.position_blender_z_up[1], flame.position_blender_z_up[2]);
            // Both points are in piece-local space. TransformVector turns their difference into a
            // world shift that respects the piece's rotation and scale; for example, want y 0.6
            // and have y 0.2 move the fire up 0.4 local units.
            Vector3 have = piece.transform.InverseTransformPoint(fire[0].position);   // the first fire object marks the old spot
            Vector3 shift = piece.transform.TransformVector(want - have);
            HashSet<Transform> done = new HashSet<Transform>();
            foreach (Transform t in fire)
            {
                bool nested = false;
                // A fire object nested under another listed one is not moved itself, because
                // moving its parent already carries it; moving both would shift it twice. The done
                // set keeps a repeated transform from moving twice.
                foreach (Transform o in fire) if (o != t && t.IsChildOf(o)) nested = true;
                if (!nested && done.Add(t)) t.position += shift;
            }
            Plugin.Note(meta.name + ": fire moved to flame anchor " + want.ToString("F2") + " (" + fire.Count + " fire objects).");
        }

        /// One hinged leaf: an empty pivot at the hinge with the leaf's own visuals and
        /// boxes parented under it (pivot-local). HingeLeaf drives the rotation.
        private static bool AddLeaf(GameObject piece, MetaLeaf leaf, string dir, int layer, string pieceName, List<MeshRenderer> iconParts)
        {
            if (leaf.hinge_blender_z_up == null || leaf.hinge_blender_z_up.Length < 3) { Plugin.Warn(pieceName + ": leaf " + leaf.name + " has no hinge."); return false; }
            Vector3 hinge = Obj.Pos(leaf.hinge_blender_z_up[0], leaf.hinge_blender_z_up[1], leaf.hinge_blender_z_up[2]);
            List<KeyValuePair<Mesh, Material>> parts = new List<KeyValuePair<Mesh, Material>>();
            foreach (MetaPart mp in leaf.render_parts ?? new MetaPart[0])
            {
                string obj = Path.Combine(dir, mp.model);
                if (!File.Exists(obj)) { Plugin.Warn(pieceName + ": missing leaf model " + mp.model); continue; }
                Obj.Result mesh = Obj.Load(obj, "vrh_" + pieceName + "_leaf_" + mp.material_role);
                if (mesh != null) parts.Add(new KeyValuePair<Mesh, Material>(mesh.Mesh, RoleMaterial(mp.material_role, dir)));
            }
            if (parts.Count == 0) return false;
            GameObject pivot = new GameObject("rh_leaf_pivot_" + leaf.name);
            pivot.layer = layer;
            pivot.transform.SetParent(piece.transform, false);
            pivot.transform.localPosition = hinge;
            GameObject vis = Visual(pivot.transform, "rh_leaf_" + leaf.name, parts, layer, iconParts);
            // For example, with the hinge at x 0.5 and a vertex at x 0.8, the pivot sits at 0.5
            // and the visual at -0.5 under it, so the vertex stays at 0.8 until the pivot turns.
            vis.transform.localPosition = -hinge;                        // meshes keep their piece-local coordinates

            int cols = 0;
            foreach (MetaBox box in leaf.boxes ?? new MetaBox[0])
            {
                Vector3 c, size;
                Quaternion q;
                if (!BoxPose(box, out c, out size, out q)) continue;
                GameObject col = new GameObject("rh_leaf_col_" + cols++);
                col.layer = layer;
                col.transform.SetParent(pivot.transform, false);
                // Same offset for boxes: the piece-local centre minus the hinge gives the
                // pivot-local centre.
                col.transform.localPosition = c - hinge;
                col.transform.localRotation = q;
                col.AddComponent<BoxCollider>().size = size;
            }
            HingeLeaf hl = piece.AddComponent<HingeLeaf>();
            hl.m_pivot = pivot.transform;
            hl.m_openDegrees = leaf.open_degrees;
            return true;
        }

        /// <summary>
        /// Creates one child per mesh and material pair, named name_0, name_1 and so on, all on the
        /// given layer. Renderers go into iconParts only when a list is passed, which Make does for
        /// rh_new and AddLeaf does for each leaf.
        /// </summary>
        private static GameObject Visual(Transform parent, string name, List<KeyValuePair<Mesh, Material>> parts, int layer, List<MeshRenderer> iconParts = null)
        {
            GameObject go = new GameObject(name);
            go.layer = layer;
            go.transform.SetParent(parent, false);
            int turn = 0;
            foreach (KeyValuePair<Mesh, Material> p in parts)
            {
                GameObject child = new GameObject(name + "_" + turn++);
                child.layer = layer;
                child.transform.SetParent(go.transform, false);
                child.AddComponent<MeshFilter>().sharedMesh = p.Key;
                MeshRenderer mr = child.AddComponent<MeshRenderer>();
                mr.sharedMaterial = p.Value;
                if (iconParts != null) iconParts.Add(mr);
            }
            return go;
        }

        /// A role's material from the piece folder's material_bindings.json: the vanilla base material
        /// with the bound albedo, tiling and offset; normal map and cutout off, and for fitted stone or
        /// when asked, the vertex ripple off too.
        private static Material Bound(string role, string dir)
        {
            string json = Path.Combine(dir, "material_bindings.json");
            if (!File.Exists(json)) return null;
            Dictionary<string, object> roles = Json.Parse(File.ReadAllText(json)) as Dictionary<string, object>;
            object roleObj;
            if (roles == null || !roles.TryGetValue("roles", out roleObj)) return null;
            Dictionary<string, object> roleMap = roleObj as Dictionary<string, object>;
            object bindingObj;
            if (roleMap == null || !roleMap.TryGetValue(role, out bindingObj)) return null;
            Dictionary<string, object> b = bindingObj as Dictionary<string, object>;
            string albedo = Json.S(b, "albedo");
            if (string.IsNullOrEmpty(albedo)) return null;
            string png = Path.Combine(dir, albedo);
            if (!File.Exists(png)) { Plugin.Warn(Path.GetFileName(dir) + ": bound texture " + albedo + " missing, using the vanilla look."); return null; }
            string key = role + "|" + png;
            Material got;
            if (s_bound.TryGetValue(key, out got)) return got;
            Material baseMat = BaseRole(role);
            if (baseMat == null) return null;

            Texture2D tex = BoundTexture(png, b);
            if (tex == null) return null;
            // Copies the base material, so the shared wood, stone or thatch material is left
            // untouched.
            got = new Material(baseMat);
            got.name = "vrh_bound_" + role;
            // Each property is set only when the shader has it, so a base material with a
            // different shader still gets every change it supports.
            if (got.HasProperty("_MainTex"))
            {
                got.SetTexture("_MainTex", tex);
                float[] sc = Json.Floats(b, "texture_scale"), off = Json.Floats(b, "texture_offset");
                got.SetTextureScale("_MainTex", sc != null && sc.Length >= 2 ? new Vector2(sc[0], sc[1]) : Vector2.one);
                got.SetTextureOffset("_MainTex", off != null && off.Length >= 2 ? new Vector2(off[0], off[1]) : Vector2.zero);
            }
            if (got.HasProperty("_BumpMap")) got.SetTexture("_BumpMap", null);
            if (got.HasProperty("_BumpScale")) got.SetFloat("_BumpScale", 0f);
            got.DisableKeyword("_NORMALMAP");
            if (got.HasProperty("_Cutoff")) got.SetFloat("_Cutoff", 0f);
            // fitted_stone only counts for the stone role; it also resets the tint to white and
            // zeroes the value noise.
            bool fitted = role == "stone" && Json.B(b, "fitted_stone");
            if (fitted)
            {
                if (got.HasProperty("_Color")) got.SetColor("_Color", Color.white);
                if (got.HasProperty("_ValueNoise")) got.SetFloat("_ValueNoise", 0f);
            }
            if (fitted || Json.B(b, "disable_vertex_ripple"))
            {
                if (got.HasProperty("_RippleDistance")) got.SetFloat("_RippleDistance", 0f);
            }
            MatDiag.Track(got);
            MatDiag.DumpOnce("bound " + role, got);
            s_bound[key] = got;
            return got;
        }

        /// PNG -> Texture2D with the binding's own filter and wrap, alpha forced opaque.
        /// Cached by content hash and settings, so pieces sharing an image share one texture.
        private static Texture2D BoundTexture(string png, Dictionary<string, object> binding)
        {
            byte[] bytes = File.ReadAllBytes(png);
            string hash;
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                hash = Convert.ToBase64String(sha.ComputeHash(bytes));
            FilterMode filter = string.Equals(Json.S(binding, "filter"), "Bilinear", StringComparison.OrdinalIgnoreCase) ? FilterMode.Bilinear : FilterMode.Point;
            TextureWrapMode wrap = string.Equals(Json.S(binding, "wrap"), "Clamp", StringComparison.OrdinalIgnoreCase) ? TextureWrapMode.Clamp : TextureWrapMode.Repeat;
            string key = hash + "|" + filter + "|" + wrap;
            Texture2D cached;
            if (s_textures.TryGetValue(key, out cached) && cached != null) return cached;

            // The finally destroys this texture on a failed decode or an exception. Clearing tex
            // before the return keeps the cached copy alive.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            try
            {
                if (!ImageConversion.LoadImage(tex, bytes)) { Plugin.Warn(png + ": could not decode."); return null; }
                Color32[] px = tex.GetPixels32();
                for (int i = 0; i < px.Length; i++) px[i].a = 255;
                tex.SetPixels32(px);                          // alpha cutouts must not reach the shader
                // Rebuilds the mipmaps from the changed pixels and keeps the texture readable.
                tex.Apply(true, false);
                tex.filterMode = filter;
                tex.wrapMode = wrap;
                tex.name = "vrh_" + Path.GetFileNameWithoutExtension(png);
                s_textures[key] = tex;
                Texture2D keep = tex;
                tex = null;
                return keep;
            }
            finally
            {
                if (tex != null) UnityEngine.Object.Destroy(tex);
            }
        }

        /// <summary>
        /// Base material for bound roles: stone, and thatch or straw, map to their own base. Every
        /// other role, daub included, copies wood.
        /// </summary>
        private static Material BaseRole(string role)
        {
            switch ((role ?? "").ToLowerInvariant())
            {
                case "stone": return s_stone;
                case "thatch": case "straw": return s_thatch;
                default: return s_wood;
            }
        }

        /// A part's material from its sidecar: a bound texture overrides, the roles map to the
        /// vanilla wood, stone or thatch material, daub gets its own skin.
        private static Material RoleMaterial(string role, string dir)
        {
            Material bound = Bound((role ?? "").ToLowerInvariant(), dir);
            if (bound != null)
            {
                // Name each bound role once in the piece's log line.
                if (s_boundLog.IndexOf(role + " ", StringComparison.Ordinal) < 0) s_boundLog = s_boundLog + role + " ";
                return bound;
            }
            switch ((role ?? "").ToLowerInvariant())
            {
                case "stone": return s_stone;
                case "thatch": case "straw": return s_thatch;
                case "daub": return Daub(dir);
                default: return s_wood;
            }
        }

        /// Daub skin: the folder's daub_albedo.png with nearest filtering, or a clay tint without it.
        private static Dictionary<string, Material> s_daub = new Dictionary<string, Material>();
        private static string s_prefix = "VRH_";
        /// <summary>
        /// Cached per folder, so every daub part in one folder shares one material. Without the
        /// image, the wood copy is tinted a clay colour of (0.86, 0.80, 0.64).
        /// </summary>
        private static Material Daub(string dir)
        {
            string png = Path.Combine(dir, "daub_albedo.png");
            Material got;
            if (s_daub.TryGetValue(dir, out got)) return got;
            got = new Material(s_wood);                        // vanilla's own lit material, wood tint fallback
            got.name = "vrh_daub";
            if (File.Exists(png))
            {
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                ImageConversion.LoadImage(tex, File.ReadAllBytes(png));
                tex.filterMode = FilterMode.Point;
                // Point filtering keeps texels sharp.
                tex.wrapMode = TextureWrapMode.Repeat;         // the UVs tile
                if (got.HasProperty("_MainTex")) got.SetTexture("_MainTex", tex);
            }
            else if (got.HasProperty("_Color")) got.SetColor("_Color", new Color(0.86f, 0.80f, 0.64f));
            MatDiag.Track(got);
            s_daub[dir] = got;
            return got;
        }

        /// <summary>
        /// Two passes: first a material whose shader name contains "Piece", then any non-null
        /// material. Returns null when the prefab has neither.
        /// </summary>
        private static Material PieceMaterial(GameObject prefab)
        {
            foreach (MeshRenderer r in prefab.GetComponentsInChildren<MeshRenderer>(true))
                if (r.sharedMaterial != null && r.sharedMaterial.shader != null && r.sharedMaterial.shader.name.Contains("Piece")) return r.sharedMaterial;
            foreach (MeshRenderer r in prefab.GetComponentsInChildren<MeshRenderer>(true))
                if (r.sharedMaterial != null) return r.sharedMaterial;
            return null;
        }

        /// Vanilla roof material: a material named "straw" on the roof piece, else one named "roof".
        private static Material ThatchMaterial(GameObject roof)
        {
            if (roof == null) return null;
            foreach (MeshRenderer r in roof.GetComponentsInChildren<MeshRenderer>(true))
                foreach (Material m in r.sharedMaterials)
                    if (m != null && m.name.IndexOf("straw", StringComparison.OrdinalIgnoreCase) >= 0) return m;
            foreach (MeshRenderer r in roof.GetComponentsInChildren<MeshRenderer>(true))
                foreach (Material m in r.sharedMaterials)
                    if (m != null && m.name.IndexOf("roof", StringComparison.OrdinalIgnoreCase) >= 0) return m;
            return null;
        }

        /// Box sidecars speak two dialects: Blender (center/size, Z-up, wxyz rotation or a Z angle) and Unity
        /// (center_unity_xyz, size_unity_xyz, rotation_unity_xyzw). The Unity block wins when present.
        internal static bool BoxPose(MetaBox b, out Vector3 c, out Vector3 size, out Quaternion q)
        {
            c = Vector3.zero; size = Vector3.one; q = Quaternion.identity;
            if (b.center_unity_xyz != null && b.center_unity_xyz.Length >= 3 &&
                b.size_unity_xyz != null && b.size_unity_xyz.Length >= 3)
            {
                c = new Vector3(b.center_unity_xyz[0], b.center_unity_xyz[1], b.center_unity_xyz[2]);
                size = new Vector3(Mathf.Abs(b.size_unity_xyz[0]), Mathf.Abs(b.size_unity_xyz[1]), Mathf.Abs(b.size_unity_xyz[2]));
                if (b.rotation_unity_xyzw != null && b.rotation_unity_xyzw.Length >= 4)
                    q = Norm(new Quaternion(b.rotation_unity_xyzw[0], b.rotation_unity_xyzw[1], b.rotation_unity_xyzw[2], b.rotation_unity_xyzw[3]));
                return true;
            }
            if (b.center == null || b.center.Length < 3 || b.size == null || b.size.Length < 3) return false;
            c = Obj.Pos(b.center[0], b.center[1], b.center[2]);
            size = new Vector3(Mathf.Abs(b.size[0]), Mathf.Abs(b.size[2]), Mathf.Abs(b.size[1]));

            float[] r = b.rotation_quaternion_blender_wxyz;
            // A wxyz quaternion (w, x, y, z) becomes Unity (-x, -z, -y, w). Without one, a Z angle
            // of 90 becomes a Y rotation of -90.
            q = r != null && r.Length >= 4 ? Norm(new Quaternion(-r[1], -r[3], -r[2], r[0]))
                                           : Quaternion.Euler(0f, -b.rotation_z_degrees, 0f);
            return true;
        }

        /// <summary>
        /// A near-zero length returns identity instead of dividing by zero; (0, 0, 0, 2) becomes
        /// (0, 0, 0, 1).
        /// </summary>
        private static Quaternion Norm(Quaternion q)
        {
            float n = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return n < 1e-6f ? Quaternion.identity : new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
        }

        /// <summary>
        /// Used only in Prepare's log line: material name plus shader name, or "none".
        /// </summary>
        private static string Name(Material m) { return m == null ? "none" : m.name + (m.shader != null ? " (" + m.shader.name + ")" : ""); }

        /// <summary>
        /// Keyed by role name; Prepare fills every key that Template reads.
        /// </summary>
        private static readonly Dictionary<string, GameObject> s_templates = new Dictionary<string, GameObject>();
        /// Every kind the loader knows; any other kind is built as a plain wall.
        internal static readonly string[] KnownKinds = new string[] { "fort_wall", "fort_tower", "fort_stair", "fort_gate", "fort_door", "fort_bridge", "fort_deck", "wall", "gable", "diagnostic", "base", "floor", "floor_adapter", "step", "roof", "roof_transition", "roof_cap", "smoke_collar", "smoke_cowl", "ridge", "porch_roof", "post", "beam", "railing", "brace", "roof_batten", "railing_gate", "gate", "door", "torch", "firepit", "decor", "decor_stone", "bed", "chest", "furniture", "item_stand" };
        /// <summary>
        /// Reset by Make for each piece.
        /// </summary>
        private static string s_boundLog = "";           // bound roles named in the current piece's log line
        /// <summary>
        /// Bound material cache keyed by "role|image path", compared ignoring case.
        /// </summary>
        private static Dictionary<string, Material> s_bound = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Texture cache keyed by content hash, filter and wrap.
        /// </summary>
        private static Dictionary<string, Texture2D> s_textures = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Stone, marble or ashstone in any case count as stone; null or empty does not.
        /// </summary>
        private static bool IsStone(string material) { return !string.IsNullOrEmpty(material) && (material.Equals("stone", StringComparison.OrdinalIgnoreCase) || material.Equals("marble", StringComparison.OrdinalIgnoreCase) || material.Equals("ashstone", StringComparison.OrdinalIgnoreCase)); }

        /// The piece's own set: cost item prefab names resolved against ObjectDB, amounts as listed
        private static Piece.Requirement[] CostFromSidecar(ObjectDB db, Meta meta)
        {
            List<Piece.Requirement> list = new List<Piece.Requirement>();
            foreach (KeyValuePair<string, int> c in meta.cost)
            {
                GameObject item = Plugin.FindItem(db, c.Key);
                if (item == null) { Plugin.Warn(meta.name + ": cost item \"" + c.Key + "\" not found, skipped."); continue; }
                list.Add(new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = c.Value, m_amountPerLevel = c.Value, m_recover = true });
            }
            return list.ToArray();
        }

        /// A vanilla prefab by name, once the templates have been prepared; null before that.
        internal static GameObject FindStationPrefab(string prefab)
        {
            if (s_db == null || s_zs == null) return null;
            return Plugin.FindPrefab(s_db, s_zs, prefab);
        }

        /// <summary>
        /// Maps friendly station names, in any case, to prefab names; for example, "Black_Forge"
        /// becomes "blackforge". An unlisted name is passed through unchanged. Returns null with a
        /// warning when no CraftingStation is found, and Make then keeps the template's station.
        /// </summary>
        private static CraftingStation Station(string name, string pieceName)
        {
            string prefab;
            switch (name.ToLowerInvariant())
            {
                case "workbench": prefab = "piece_workbench"; break;
                case "stonecutter": prefab = "piece_stonecutter"; break;
                case "forge": prefab = "forge"; break;
                case "black_forge": case "blackforge": prefab = "blackforge"; break;
                case "artisan": case "artisan_table": prefab = "piece_artisanstation"; break;
                case "magetable": case "galdr_table": prefab = "piece_magetable"; break;
                default: prefab = name; break;
            }
            GameObject go = s_db != null && s_zs != null ? Plugin.FindPrefab(s_db, s_zs, prefab) : null;
            CraftingStation station = go != null ? go.GetComponent<CraftingStation>() : null;
            if (station == null)
                Plugin.Warn(pieceName + ": station \"" + name + "\" not found; keeping the template's.");
            return station;
        }

        /// <summary>
        /// Returns an empty array when the item is not found, which leaves the piece with no
        /// requirements.
        /// </summary>
        private static Piece.Requirement[] Reqs(ObjectDB db, string item, int n)
        {
            GameObject icon = Plugin.FindItem(db, item);
            if (icon == null) return new Piece.Requirement[0];
            return new Piece.Requirement[] { new Piece.Requirement { m_resItem = icon.GetComponent<ItemDrop>(), m_amount = n, m_amountPerLevel = n, m_recover = true } };
        }

        /// <summary>
        /// Assigns the value to an array field, or to a List&lt;GameObject&gt; field as a new list.
        /// Any other field type, or a missing field, is left alone.
        /// </summary>
        private static void SetField(object o, string field, GameObject[] value)
        {
            FieldInfo f = o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (f == null) return;
            if (f.FieldType == typeof(GameObject[])) f.SetValue(o, value);
            else if (f.FieldType == typeof(List<GameObject>)) f.SetValue(o, new List<GameObject>(value));
        }

        /// <summary>
        /// An array field becomes an empty array of its element type; a generic field gets a new
        /// instance from its parameterless constructor. A missing field is ignored.
        /// </summary>
        private static void ClearArray(object o, string field)
        {
            FieldInfo f = o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (f == null) return;
            if (f.FieldType.IsArray) f.SetValue(o, Array.CreateInstance(f.FieldType.GetElementType(), 0));
            else if (f.FieldType.IsGenericType) f.SetValue(o, Activator.CreateInstance(f.FieldType));
        }
    }
}
