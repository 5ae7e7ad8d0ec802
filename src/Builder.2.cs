using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TelneRex
{
    /// <summary>
    /// Turns Blender's test exports into vanilla building pieces.
    ///   - geometry = the committed render_parts .obj files,
    ///   - an invisible collision frame = the committed box_colliders sidecar,
    ///   - look = vanilla materials (wood/stone/thatch), one per material role,
    ///   - WearNTear params = the sidecar's structural block,
    ///   - cost from the sidecar or the kind, category from the base piece.
    /// </summary>
    internal static partial class Builder
    {
        /// <summary>
        /// Inactive root for all built prefabs, so the copies never wake up, run Awake logic or
        /// show in the world; children of an inactive parent stay dormant until instantiated
        /// elsewhere.
        /// </summary>
        private static GameObject s_holder;
        private static Material s_wood;
        private static Material s_stone;
        private static Material s_thatch;
        /// <summary>
        /// Cached per piece folder, so every daub part of one folder shares a single material.
        /// </summary>
        private static readonly Dictionary<string, Material> s_daub = new Dictionary<string, Material>();
        /// <summary>
        /// Keyed by kind or template slot name ("roof26", "roof45", "pole", "stair",
        /// "wood_stair"...); cleared and refilled on every BuildAll, so Template() only sees the
        /// slots filled in the last pass.
        /// </summary>
        private static readonly Dictionary<string, GameObject> s_templates = new Dictionary<string, GameObject>();
        internal static readonly string[] KnownKinds =
        {
            "fort_wall", "fort_tower", "fort_stair", "fort_gate", "fort_door",
            "fort_bridge", "fort_deck",
            "wall", "gable", "diagnostic", "base", "floor", "floor_adapter", "step", "roof",
            "roof_transition", "roof_cap", "smoke_collar", "smoke_cowl",
            "ridge", "porch_roof", "post", "beam", "railing", "brace", "roof_batten",
            "railing_gate", "gate", "door", "torch", "firepit", "decor", "decor_stone"
        };
        private static ObjectDB s_db;
        private static ZNetScene s_zs;
        private static Chair s_chair; // vanilla chair template (attach animation)

        /// <summary>
        /// Creates the inactive holder on first use and keeps it across scene loads; a destroyed
        /// holder compares equal to null in Unity and is rebuilt.
        /// </summary>
        private static Transform Holder()
        {
            if (s_holder == null)
            {
                s_holder = new GameObject("TelneRex_Prefabs");
                s_holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(s_holder);
            }
            return s_holder.transform;
        }

        /// <summary>
        /// Registers nothing itself: returns the built prefabs, empty when the pieces folder or the
        /// vanilla wall templates are missing. Templates, chair and materials are resolved before
        /// any folder is read, because Make and RoleMaterial depend on them.
        /// </summary>
        internal static List<GameObject> BuildAll(ObjectDB db, ZNetScene zs)
        {
            var built = new List<GameObject>();
            string root = Plugin.PiecesDir();
            if (!Directory.Exists(root))
            {
                Plugin.Warn("no pieces folder at " + root);
                return built;
            }

            // --- vanilla templates ---
            var woodWall = Plugin.FirstPiece(db, zs, "woodwall", "wood_wall_half", "wood_floor");
            var stoneWall = Plugin.FirstPiece(db, zs, "stone_wall_1x1", "stone_wall_2x1", "stone_floor_2x2");
            // Every other template falls back to one of these two, so without them nothing can be
            // built.
            if (woodWall == null || stoneWall == null)
            {
                Plugin.Warn("vanilla base pieces not found (woodwall / stone_wall_1x1).");
                return built;
            }
            s_templates.Clear();
            s_templates["wall"] = woodWall;
            s_templates["base"] = stoneWall;
            s_templates["floor"] = Plugin.FirstPiece(db, zs, "wood_floor", "wood_floor_1x1") ?? woodWall;
            s_templates["roof26"] = Plugin.FirstPiece(db, zs, "wood_roof", "darkwood_roof") ?? woodWall;
            s_templates["roof45"] = Plugin.FirstPiece(db, zs, "wood_roof_45", "darkwood_roof_45", "wood_roof") ?? woodWall;
            s_templates["pole"] = Plugin.FirstPiece(db, zs, "wood_pole2", "wood_pole") ?? woodWall;
            s_templates["beam"] = Plugin.FirstPiece(db, zs, "wood_beam", "wood_beam_1") ?? woodWall;
            s_templates["stair"] = Plugin.FirstPiece(db, zs, "stone_stair", "wood_stair") ?? stoneWall;
            s_templates["wood_stair"] = Plugin.FirstPiece(db, zs, "wood_stair", "stone_stair") ?? woodWall;
            // Station lookups in Make and FindStationPrefab need these before the first piece is
            // made.
            s_db = db;
            s_zs = zs;
            s_templates["gate"] = Plugin.FirstPiece(db, zs, "wood_gate", "wood_door") ?? woodWall;
            s_templates["door"] = Plugin.FirstPiece(db, zs, "wood_door", "wood_gate") ?? woodWall;
            // No torch piece falls back to the beam slot, which was filled above; the order of
            // these assignments matters.
            s_templates["torch"] = Plugin.FirstPiece(db, zs, "piece_walltorch", "piece_groundtorch_wood") ?? s_templates["beam"];
            s_templates["firepit"] = Plugin.FirstPiece(db, zs, "fire_pit", "fire_pit_iron", "hearth") ?? stoneWall;

            // Vanilla chair: seat anchors copy its name, use distance,
            // attach animation and stand-up offset.
            var chairPrefab = Plugin.FirstPiece(db, zs, "piece_chair", "piece_chair02", "piece_bench01");
            s_chair = chairPrefab != null ? chairPrefab.GetComponentInChildren<Chair>(true) : null;
            if (s_chair == null) Plugin.Warn("no vanilla chair found; seat anchors use built-in chair settings.");
            Seats.Calibrate(db, zs);

            s_wood = PieceMaterial(woodWall);
            var stoneFloor = Plugin.FirstPiece(db, zs, "stone_floor_2x2", "stone_floor");
            s_stone = PieceMaterial(stoneFloor != null ? stoneFloor : stoneWall);
            // Prefers a straw material from the shallow roof, then the steep one, and finally
            // plain wood so s_thatch is never null while a wood material exists.
            s_thatch = ThatchMaterial(s_templates["roof26"]) ?? ThatchMaterial(s_templates["roof45"]) ?? s_wood;
            Plugin.Note("templates: wall " + woodWall.name + ", base " + stoneWall.name +
                        ", floor " + s_templates["floor"].name +
                        ", roofs " + s_templates["roof26"].name + "/" + s_templates["roof45"].name +
                        ", pole " + s_templates["pole"].name + ", beam " + s_templates["beam"].name +
                        ", stair " + s_templates["stair"].name + ", gate " + s_templates["gate"].name +
                        "; materials: wood=" + Name(s_wood) + ", stone=" + Name(s_stone) + ", thatch=" + Name(s_thatch));

            // --- one piece per experiment folder that has a sidecar ---
            var dirs = Directory.GetDirectories(root);
            // Sorted case-insensitively so pieces build and log in the same order on every
            // platform, regardless of file system order.
            Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);

            // Retired pieces are never registered: retired.txt lists one
            // experiment folder per line, lines starting with '#' are comments.
            var retired = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string retireFile = Path.Combine(root, "retired.txt");
            if (File.Exists(retireFile))
            {
                foreach (var line in File.ReadAllLines(retireFile))
                {
                    string t = line.Trim();
                    // Blank lines and '#' lines are ignored; entries match the folder name only,
                    // not a path, and case is ignored.
                    if (t.Length > 0 && !t.StartsWith("#")) retired.Add(t);
                }
            }
            if (retired.Count > 0)
                Plugin.Note(retired.Count + " retired piece folders skipped: " +
                            string.Join(", ", new List<string>(retired).ToArray()));

            foreach (var dir in dirs)
            {
                if (retired.Contains(Path.GetFileName(dir))) continue;
                // A folder holding both sidecars yields two pieces, one per file; each file is
                // handled and failed separately.
                foreach (var sidecar in new[] { "piece_metadata.json", "base_metadata.json" })
                {
                    string metaPath = Path.Combine(dir, sidecar);
                    if (!File.Exists(metaPath)) continue;
                    // Any exception from one sidecar is logged and the loop moves on, so one
                    // broken folder cannot stop the rest from loading.
                    try
                    {
                        var raw = Meta.Read(File.ReadAllText(metaPath));
                        // This summary log assumes the three arrays are non-null once Meta.Read
                        // returns an object; Make itself guards each with "?? new T[0]".
                        if (raw != null)
                            Plugin.Note(Path.GetFileName(dir) + "/" + Path.GetFileName(metaPath) + ": " +
                                        raw.render_parts.Length + " parts, " + raw.snap_points.Length +
                                        " snaps, " + raw.box_colliders_blender_z_up.Length + " boxes.");
                        if (raw == null || string.IsNullOrEmpty(raw.name))
                        {
                            Plugin.Warn(metaPath + ": no name.");
                            continue;
                        }
                        // Kind: a base_ sidecar is always "base", otherwise the
                        // sidecar's kind (default wall); a name containing
                        // "diagnostic" forces that kind. decor + stone parts = stone decor.
                        bool baseFile = sidecar.StartsWith("base", StringComparison.Ordinal);
                        string kind = baseFile ? "base"
                                    : string.IsNullOrEmpty(raw.kind) ? "wall" : raw.kind.ToLowerInvariant();
                        // Applied after the base rule, so even a base_ sidecar named
                        // "...diagnostic..." becomes a diagnostic piece.
                        if (raw.name.IndexOf("diagnostic", StringComparison.OrdinalIgnoreCase) >= 0) kind = "diagnostic";
                        // Any single stone part is enough: a decor piece with wood and stone parts
                        // becomes decor_stone.
                        if (kind == "decor") foreach (var rp in raw.render_parts) if (string.Equals(rp.material_role, "stone", StringComparison.OrdinalIgnoreCase)) kind = "decor_stone";
                        if (Array.IndexOf(KnownKinds, kind) < 0)
                            Plugin.Warn(raw.name + ": unknown kind \"" + kind + "\" - built as a plain wall. Add it to the loader or change the sidecar.");
                        // Sidecar costs replace the kind default entirely; a cost list whose items
                        // are all unknown gives a free piece rather than the default.
                        var reqs = raw.cost.Count > 0 ? CostFromSidecar(db, raw) : Cost(db, kind);
                        var piece = Make(raw, dir, Template(kind, raw.pitch_degrees, raw.material), reqs, kind);
                        if (piece != null) built.Add(piece);
                    }
                    catch (Exception e)
                    {
                        Plugin.Warn(metaPath + ": " + e);
                    }
                }
            }
            return built;
        }

        // kind + roof pitch -> vanilla template
        private static GameObject Template(string kind, float pitch, string material)
        {
            // Pitches of 35 degrees and up use the 45-degree roof, so a 30-degree roof snaps like
            // the 26-degree one.
            string roof = pitch >= 35f ? "roof45" : "roof26";
            bool stone = IsStone(material);
            switch (kind)
            {
                case "fort_wall": case "fort_tower":
                    // Stone, marble and ashstone fort pieces come from the stone base so they
                    // inherit its stone health and material type.
                    return stone ? s_templates["base"] : s_templates["wall"];
                case "fort_stair":
                    return stone ? s_templates["stair"] : s_templates["wood_stair"];
                case "fort_gate":
                    return s_templates["gate"];
                case "fort_door":
                    return s_templates["door"];
                case "fort_bridge": case "fort_deck":
                    return stone ? s_templates["base"] : s_templates["floor"];
                case "base": return s_templates["base"];
                case "floor": case "floor_adapter": return s_templates["floor"];
                case "step": return s_templates["stair"];
                case "roof": case "roof_transition": case "roof_cap":
                case "smoke_collar": case "smoke_cowl": case "ridge": case "porch_roof":
                    return s_templates[roof];
                case "post": return s_templates["pole"];
                case "railing_gate": case "gate": return s_templates["gate"];
                case "door": return s_templates["door"];
                case "torch": return s_templates["torch"];
                case "firepit": return s_templates["firepit"];
                case "decor_stone": return s_templates["base"];               // inherits Stone
                case "decor": return s_templates["beam"];                     // inherits Wood
                case "beam": case "railing": case "brace": case "roof_batten": return s_templates["beam"];
                // Unknown kinds also land here, matching the warning issued in BuildAll.
                default: return s_templates["wall"];                         // wall, diagnostic, gable
            }
        }

        // fallback cost by kind when the sidecar lists none
        private static Piece.Requirement[] Cost(ObjectDB db, string kind)
        {
            // Each branch returns an empty array if the item is missing from the ObjectDB (see
            // Reqs).
            switch (kind)
            {
                case "base":
                    return Reqs(db, "Stone", 3);
                case "step":
                    return Reqs(db, "Stone", 2);
                case "diagnostic": case "post": case "beam": case "railing":
                case "brace": case "roof_batten": case "ridge":
                    return Reqs(db, "Wood", 1);
                case "railing_gate": case "gate": case "door":
                    return Reqs(db, "Wood", 4);
                case "decor_stone":
                    return Reqs(db, "Stone", 4);
                case "decor":
                    return Reqs(db, "Wood", 2);
                case "torch":
                    return Reqs(db, "Wood", 2);
                case "firepit":
                    return Reqs(db, "Stone", 5);
                case "floor": case "floor_adapter":
                case "roof": case "roof_transition": case "roof_cap":
                case "smoke_collar": case "smoke_cowl": case "porch_roof": case "gable":
                    return Reqs(db, "Wood", 2);
                default:
                    return Reqs(db, "Wood", 3);                               // wall and anything else
            }
        }

        /// <summary>
        /// Builds one prefab copy under the inactive holder. Returns null, destroying the copy,
        /// when no model part loads or the sidecar has no box colliders. The template's own
        /// renderers, colliders and snap points are replaced, but its components (WearNTear, Door,
        /// Fireplace, Piece) are kept and retuned.
        /// </summary>
        private static GameObject Make(Meta meta, string dir, GameObject basePiece,
                                       Piece.Requirement[] reqs, string kind)
        {
            var parts = new List<KeyValuePair<Mesh, Material>>();
            int tris = 0; int reordered = 0;
            // Reset per piece so RoleMaterial only records the roles bound for this piece.
            s_boundLog = string.Empty;
            foreach (var part in meta.render_parts ?? new MetaPart[0])
            {
                string p = Path.Combine(dir, part.model);
                if (!File.Exists(p)) { Plugin.Warn(meta.name + ": missing " + part.model); continue; }
                var r = Obj.Load(p, "vrh_" + meta.name + "_" + part.material_role);
                if (r == null) { Plugin.Warn(meta.name + ": " + part.model + " has no faces."); continue; }
                tris += r.Triangles; reordered += r.Reordered;
                parts.Add(new KeyValuePair<Mesh, Material>(r.Mesh, RoleMaterial(part.material_role, dir)));
            }
            if (parts.Count == 0) { Plugin.Warn(meta.name + ": nothing to show, skipped."); return null; }

            // Instantiated under the inactive holder, so the copy's components stay dormant while
            // it is rewired.
            var go = (GameObject)UnityEngine.Object.Instantiate(basePiece, Holder(), false);
            go.name = "VRH_" + meta.name;
            // All new children copy the template root's layer so placement and raycasts treat them
            // like vanilla piece parts.
            int layer = go.layer;

            // Hide the template's renderers (its fire objects excepted; they
            // are moved to the flame anchor), and drop its colliders except
            // trigger effect areas: the sidecar supplies the collision.
            var fireRoots = FireRoots(go);
            // Disabled rather than destroyed, so template fields that reference these renderers
            // stay valid.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                bool onFire = false;
                foreach (var fr in fireRoots)
                    if (r.transform.IsChildOf(fr)) { onFire = true; break; }
                if (!onFire) r.enabled = false;
            }
            // Must run before the colliders are dropped and before the ground lift, which then
            // raises the fire together with the rest.
            if (fireRoots.Count > 0) MoveFire(go, fireRoots, meta);
            // Keeps only triggers that carry an EffectArea, such as a fire's heat or comfort zone;
            // every solid collider and every bare trigger goes.
            foreach (var col in go.GetComponentsInChildren<Collider>(true))
                if (!col.isTrigger || col.GetComponent<EffectArea>() == null)
                    UnityEngine.Object.DestroyImmediate(col);

            // Vanilla snap markers (tag "snappoint" or named "_snappoint...")
            // are removed; the sidecar brings its own.
            var markedSnaps = new List<GameObject>();
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
                if (t != go.transform && (t.CompareTag("snappoint") || t.name.StartsWith("_snappoint", StringComparison.OrdinalIgnoreCase)))
                    markedSnaps.Add(t.gameObject);
            // Collected first, then destroyed, so the child list is not changed while it is
            // walked.
            foreach (var t in markedSnaps) UnityEngine.Object.DestroyImmediate(t);

            var newViz = Visual(go.transform, "rh_new", parts, layer);
            // Three visual generations for WearNTear's health stages; worn and
            // broken copy the intact model (meshes and materials are shared).
            var newVisual = newViz;
            // The three visuals share mesh and material objects, so extra health stages cost no
            // more geometry memory.
            var wornVisual = Visual(go.transform, "rh_worn", parts, layer);
            var brokenVisual = Visual(go.transform, "rh_broken", parts, layer);
            wornVisual.SetActive(false);
            brokenVisual.SetActive(false);

            int boxes = 0;
            foreach (var b in meta.box_colliders_blender_z_up ?? new MetaBox[0])
            {
                // Boxes whose pose cannot be read are skipped and do not count towards the minimum
                // of one.
                if (!BoxPose(b, out var pos, out var size, out var rot)) continue;
                var c = new GameObject("rh_col_" + boxes);
                c.layer = layer;
                c.transform.SetParent(go.transform, false);
                c.transform.localPosition = pos;
                c.transform.localRotation = rot;
                var bc = c.AddComponent<BoxCollider>();
                bc.size = size;
                boxes++;
            }
            if (boxes == 0)
            {
                Plugin.Warn(meta.name + ": no box colliders in the sidecar, piece skipped (it could not be placed or hit).");
                // DestroyImmediate, not Destroy: the copy must be gone before the method returns,
                // because the caller never sees it.
                UnityEngine.Object.DestroyImmediate(go);
                return null;
            }

            // Moving parts: each leaf gets a pivot at its hinge carrying its
            // own visual and colliders, swung by a HingeLeaf.
            int leaves = 0;
            foreach (var leaf in meta.interactive_components ?? new MetaLeaf[0])
                if (AddLeaf(go, leaf, dir, layer, meta.name)) leaves++;
            // HingeLeaf components are still added; without a Door nothing drives them open.
            if ((meta.interactive_components ?? new MetaLeaf[0]).Length > 0 && go.GetComponent<Door>() == null)
                Plugin.Warn(meta.name + ": has a moving leaf but its template " + basePiece.name + " has no Door; the leaf will not open.");

            int snaps = 0;
            foreach (var sp in meta.snap_points ?? new MetaSnap[0])
            {
                // A snap point needs three coordinates; shorter arrays are dropped silently.
                if (sp.position_blender_z_up == null || sp.position_blender_z_up.Length < 3) continue;
                var s = new GameObject(string.IsNullOrEmpty(sp.name) ? "_snappoint" : sp.name);
                // The tag is what vanilla placement uses to find snap points, the same tag that
                // was removed from the template above.
                s.tag = "snappoint";
                s.layer = layer;
                s.transform.SetParent(go.transform, false);
                s.transform.localPosition = Obj.Pos(sp.position_blender_z_up[0], sp.position_blender_z_up[1], sp.position_blender_z_up[2]);
                snaps++;
            }

            int seats = AddSeats(go, meta, layer);

            // Lift every direct child of the piece by the sidecar's ground offset.
            if (meta.ground_offset > 0f)
            {
                var lift = new Vector3(0f, meta.ground_offset, 0f);
                foreach (Transform t in go.transform) t.localPosition += lift;
                Plugin.Note(meta.name + ": lifted " + meta.ground_offset.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) +
                            " m (placement_ground_offset_m).");
            }

            // --- health & materials ---
            var wnt = go.GetComponent<WearNTear>();
            if (wnt != null)
            {
                wnt.m_new = newVisual; wnt.m_worn = wornVisual; wnt.m_broken = brokenVisual;
                // A health of zero or less keeps the template's value.
                if (meta.health > 0f) wnt.m_health = meta.health;
                if (!string.IsNullOrEmpty(meta.material))
                {
                    // Parse ignores case, so "stone" and "Stone" both work; a bad name throws and
                    // keeps the template's type.
                    try { wnt.m_materialType = (WearNTear.MaterialType)Enum.Parse(typeof(WearNTear.MaterialType), meta.material, true); }
                    catch { Plugin.Warn(meta.name + ": unknown material \"" + meta.material + "\" (Wood, Stone, Iron, HardWood, Marble, Ashstone); template's kept."); }
                }
                // Fragments come from our own intact model, not the template's.
                SetField(wnt, "m_fragmentRoots", new GameObject[] { newVisual });
                // Emptied because the template's entries refer to renderers that are now hidden.
                ClearArray(wnt, "m_nonSolidRenderers");
                Docks.Apply(meta.name, wnt);
            }

            // --- piece stats ---
            var piece = go.GetComponent<Piece>();
            string label = string.IsNullOrEmpty(meta.label) ? meta.name : meta.label;
            bool isBase = kind == "base";
            // Fort pieces get a "Fort: " label and a description built from the kind after its
            // 5-character "fort_" prefix, e.g. fort_gate -> "gate".
            bool isFort = kind.StartsWith("fort_", StringComparison.Ordinal);
            // Earth-filled fort pieces: walls, towers, decks, bridges and doors.
            if (kind == "fort_wall" || kind == "fort_tower" || kind == "fort_deck" ||
                kind == "fort_bridge" || kind == "fort_door")
                Fort.EarthFilled.Add(go.name);
            piece.m_name = (isFort ? "Fort: " : isBase ? "Roundhouse base: " : "Roundhouse: ") + label;
            piece.m_description = isFort
                ? "Draravo fortification, " + kind.Substring(5).Replace('_', ' ') + " (test build)."
                : "Hearth & Hull " + kind.Replace('_', ' ') + " (test build). " +
                  (meta.radius_m > 0f ? meta.radius_m.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " m ring, " +
                   meta.angle_degrees.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " degree section."
                                       : string.Empty);
            piece.m_resources = reqs;
            if (!string.IsNullOrEmpty(meta.station))
            {
                // "none" clears the station so the piece can be built anywhere; an unknown station
                // name keeps the template's.
                if (meta.station.Equals("none", StringComparison.OrdinalIgnoreCase))
                    piece.m_craftingStation = null;
                else
                {
                    var station = Station(meta.station, meta.name);
                    if (station != null) piece.m_craftingStation = station;
                }
            }
            // has_ground_only separates "not set" from false, so only an explicit value overrides
            // the template.
            if (meta.has_ground_only) piece.m_groundOnly = meta.ground_only;
            var doorComp = go.GetComponent<Door>();
            if (doorComp != null) doorComp.m_name = piece.m_name;   // hover text uses the piece name
            var fire = go.GetComponent<Fireplace>();
            if (fire != null) fire.m_name = piece.m_name;
            // Needs the final piece name, so it must run after m_name is set.
            if (kind == "firepit") Hearth.MakeCauldron(go, piece.m_name, meta);

            // Rendered last, after the ground lift and all visuals, so the icon shows the finished
            // model.
            var icon = Icon.Render(go, meta.name);   // our own shot beats anything copied
            if (icon != null) piece.m_icon = icon;

            Plugin.Note(go.name + ": " + parts.Count + " parts, " + tris + " triangles (" +
                        reordered + " reordered to match their normals), " + boxes + " colliders, " +
                        snaps + " snap points, " + leaves + " hinged leaves, " +
                        (s_boundLog.Length > 0 ? "bound textures: " + s_boundLog.Trim() + ", " : string.Empty) +
                        "kind " + kind + ", from " + basePiece.name +
                        (wnt != null ? ", health " + wnt.m_health.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " " + wnt.m_materialType : string.Empty) +
                        (piece.m_craftingStation != null ? ", station " + piece.m_craftingStation.name : string.Empty) +
                        (piece.m_groundOnly ? ", ground only" : string.Empty) +
                        (string.IsNullOrEmpty(meta.import_contract_revision) ? string.Empty : ", contract " + meta.import_contract_revision));
            return go;
        }

        // The Fireplace's fire objects (enabled objects and smoke spawner):
        // they stay visible and are moved to the flame anchor.
        private static List<Transform> FireRoots(GameObject piece)
        {
            var roots = new List<Transform>();
            var fire = piece.GetComponent<Fireplace>();
            if (fire == null) return roots;
            foreach (string field in new[] { "m_enabledObject", "m_enabledObjectLow", "m_enabledObjectHigh" })
            {
                var f = typeof(Fireplace).GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var go = f != null ? f.GetValue(fire) as GameObject : null;
                if (go != null && !roots.Contains(go.transform)) roots.Add(go.transform);
            }
            var smokeField = typeof(Fireplace).GetField("m_smokeSpawner", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var spawner = smokeField != null ? smokeField.GetValue(fire) as Component : null;
            if (spawner != null && !roots.Contains(spawner.transform)) roots.Add(spawner.transform);
            return roots;
        }

        // One sittable chair per "seat..." effect anchor, turned by its facing;
        // a piece with seats counts as chair comfort.
        private static int AddSeats(GameObject piece, Meta meta, int layer)
        {
            int count = 0;
            foreach (var anchor in meta.effect_anchors ?? new MetaSnap[0])
            {
                if (anchor == null || anchor.name == null || !anchor.name.StartsWith("seat", StringComparison.OrdinalIgnoreCase) ||
                    anchor.position_blender_z_up == null || anchor.position_blender_z_up.Length < 3) continue;
                var seat = new GameObject("rh_" + anchor.name);
                seat.layer = layer;
                seat.transform.SetParent(piece.transform, false);
                seat.transform.localPosition = Obj.Pos(anchor.position_blender_z_up[0], anchor.position_blender_z_up[1], anchor.position_blender_z_up[2]);
                seat.transform.localRotation = Quaternion.Euler(0f, -anchor.facing_degrees, 0f);
                var box = seat.AddComponent<BoxCollider>();
                // A thin 0.45 x 0.08 x 0.45 m pad sitting on the anchor, so there is something to
                // aim at when using the seat.
                box.center = new Vector3(0f, 0.04f, 0f);
                box.size = new Vector3(0.45f, 0.08f, 0.45f);
                var chair = seat.AddComponent<Chair>();
                // Each setting falls back to a fixed value when no vanilla chair was found.
                chair.m_name = s_chair != null ? s_chair.m_name : "$piece_chair";
                chair.m_useDistance = s_chair != null ? s_chair.m_useDistance : 2f;
                chair.m_attachAnimation = s_chair != null ? s_chair.m_attachAnimation : "attach_chair";
                chair.m_detachOffset = s_chair != null ? s_chair.m_detachOffset : new Vector3(0f, 0.5f, 0f);
                chair.m_inShip = false;
                chair.m_attachPoint = Seats.MakeAttach(seat.transform);
                count++;
            }
            if (count > 0)
            {
                var p = piece.GetComponent<Piece>();
                if (p != null)
                {
                    if (p.m_comfort < 1) p.m_comfort = 1;
                    p.m_comfortGroup = Piece.ComfortGroup.Chair;
                }
                Plugin.Note(meta.name + ": " + count + " seat(s).");
            }
            return count;
        }

        // Moves the fire objects rigidly so the first one sits on the flame
        // anchor (else the first effect anchor); nested ones follow their parent.
        private static void MoveFire(GameObject piece, List<Transform> fire, Meta meta)
        {
            MetaSnap anchor = null;
            foreach (var a in meta.effect_anchors ?? new MetaSnap[0])
                if (a.name == "flame" || anchor == null) anchor = a;
            if (anchor == null || anchor.position_blender_z_up == null || anchor.position_blender_z_up.Length < 3)
            {
                Plugin.Note(meta.name + ": no flame anchor; fire left at the template's spot (piece origin for fire pits).");
                return;
            }
            var target = Obj.Pos(anchor.position_blender_z_up[0], anchor.position_blender_z_up[1], anchor.position_blender_z_up[2]);
            // The offset is taken in piece space and turned back into world space, so every root
            // moves by the same delta and keeps its spacing.
            var current = piece.transform.InverseTransformPoint(fire[0].position);
            var delta = piece.transform.TransformVector(target - current);
            var moved = new HashSet<Transform>();
            foreach (var t in fire)
            {
                bool parentSelected = false;
                foreach (var other in fire)
                {
                    if (other != t && t.IsChildOf(other)) { parentSelected = true; break; }
                }
                // A root nested under another selected root is skipped, because moving its parent
                // already carries it; moving it too would shift it twice.
                if (parentSelected || !moved.Add(t)) continue;
                t.position += delta;
            }
            Plugin.Note(meta.name + ": fire moved to flame anchor " + target.ToString("F2") + " (" + fire.Count + " fire objects).");
        }

        /// <summary>
        /// Returns false without adding anything when the hinge lacks three coordinates or no leaf
        /// model loads. Each leaf adds its own HingeLeaf, so a piece can end up with several.
        /// </summary>
        private static bool AddLeaf(GameObject piece, MetaLeaf leaf, string dir, int layer, string pieceName)
        {
            if (leaf.hinge_blender_z_up == null || leaf.hinge_blender_z_up.Length < 3)
            {
                Plugin.Warn(pieceName + ": leaf " + leaf.name + " has no hinge."); return false;
            }
            var hinge = Obj.Pos(leaf.hinge_blender_z_up[0], leaf.hinge_blender_z_up[1], leaf.hinge_blender_z_up[2]);
            var parts = new List<KeyValuePair<Mesh, Material>>();
            foreach (var part in leaf.render_parts ?? new MetaPart[0])
            {
                string p = Path.Combine(dir, part.model);
                if (!File.Exists(p)) { Plugin.Warn(pieceName + ": missing leaf model " + part.model); continue; }
                var r = Obj.Load(p, "vrh_" + pieceName + "_leaf_" + part.material_role);
                if (r != null) parts.Add(new KeyValuePair<Mesh, Material>(r.Mesh, RoleMaterial(part.material_role, dir)));
            }
            if (parts.Count == 0) return false;
            var pivot = new GameObject("rh_leaf_pivot_" + leaf.name);
            pivot.layer = layer;
            pivot.transform.SetParent(piece.transform, false);
            // The pivot sits at the hinge; the visual and colliders are moved back by -hinge so
            // they keep their model position while rotating about the pivot. Example: a hinge at
            // (1,0,0) puts a vertex at (1.5,1,0) at local (0.5,1,0).
            pivot.transform.localPosition = hinge;                         // world position == model coords
            var vis = Visual(pivot.transform, "rh_leaf_" + leaf.name, parts, layer);
            vis.transform.localPosition = -hinge;
            int n = 0;
            foreach (var b in leaf.boxes ?? new MetaBox[0])
            {
                if (!BoxPose(b, out var p, out var s, out var r)) continue;
                var c = new GameObject("rh_leaf_col_" + (n++)); c.layer = layer;
                c.transform.SetParent(pivot.transform, false);
                c.transform.localPosition = p - hinge;
                c.transform.localRotation = r;
                c.AddComponent<BoxCollider>().size = s;
            }
            var hinged = piece.AddComponent<HingeLeaf>();
            hinged.m_pivot = pivot.transform;
            hinged.m_openDegrees = leaf.open_degrees;
            return true;
        }

        /// <summary>
        /// Builds one child per part under an empty root. Meshes and materials are assigned shared,
        /// never copied, so edits to them show on every visual that uses them.
        /// </summary>
        private static GameObject Visual(Transform parent, string name, List<KeyValuePair<Mesh, Material>> parts, int layer)
        {
            var root = new GameObject(name);
            root.layer = layer;
            root.transform.SetParent(parent, false);
            int i = 0;
            foreach (var part in parts)
            {
                var child = new GameObject(name + "_" + (i++));
                child.layer = layer;
                child.transform.SetParent(root.transform, false);
                child.AddComponent<MeshFilter>().sharedMesh = part.Key;
                var mr = child.AddComponent<MeshRenderer>();
                mr.sharedMaterial = part.Value;
            }
            return root;
        }

        // --- texture slots: what may be bound -------------------------------
        // material_bindings.json in the piece folder may bind an albedo map
        // to a material role; it is applied on a copy of the role's vanilla
        // base material when the bound file exists in that folder. A missing
        // file or binding keeps the vanilla roles below.
        private static readonly Dictionary<string, Material> s_bound = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
        private static string s_boundLog = string.Empty;

        /// <summary>
        /// Returns null for any gap (no file, no role, no albedo, file missing or not decodable),
        /// which sends RoleMaterial back to the vanilla look. Results are cached per role and
        /// texture path, so several pieces binding the same file share one material.
        /// </summary>
        private static Material Bound(string role, string dir)
        {
            var path = Path.Combine(dir, "material_bindings.json");
            if (!File.Exists(path)) return null;
            var root = Json.Parse(File.ReadAllText(path)) as Dictionary<string, object>;
            object rolesObj;
            if (root == null || !root.TryGetValue("roles", out rolesObj)) return null;
            var roles = rolesObj as Dictionary<string, object>;
            object perObj;
            if (roles == null || !roles.TryGetValue(role, out perObj)) return null;
            var per = perObj as Dictionary<string, object>;
            string file = Json.S(per, "albedo");
            if (string.IsNullOrEmpty(file)) return null;
            string texPath = Path.Combine(dir, file);
            if (!File.Exists(texPath)) { Plugin.Warn(Path.GetFileName(dir) + ": bound texture " + file + " missing, using the vanilla look."); return null; }
            string key = role + "|" + texPath;
            Material cached;
            if (s_bound.TryGetValue(key, out cached)) return cached;
            var baseMat = BaseRole(role);
            if (baseMat == null) return null;

            // 2x2 is only a placeholder size; LoadImage resizes the texture to the decoded image.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(texPath)))
            {
                Plugin.Warn(texPath + ": could not decode."); return null;
            }
            // Keep the colors but make every pixel opaque, so transparent
            // gaps in the map never turn into see-through holes.
            var colors = tex.GetPixels32();
            for (int i = 0; i < colors.Length; i++)
                colors[i].a = 255;
            tex.SetPixels32(colors);
            // Rebuilds the mipmaps from the now opaque pixels and keeps the texture readable.
            tex.Apply(true, false);
            string filter = Json.S(per, "filter");
            // Anything other than "Bilinear" gives point filtering; anything other than "Clamp"
            // gives repeat wrapping.
            tex.filterMode = string.Equals(filter, "Bilinear", StringComparison.OrdinalIgnoreCase) ? FilterMode.Bilinear : FilterMode.Point;
            tex.wrapMode = string.Equals(Json.S(per, "wrap"), "Clamp", StringComparison.OrdinalIgnoreCase) ? TextureWrapMode.Clamp : TextureWrapMode.Repeat;
            tex.name = "vrh_" + Path.GetFileName(dir) + "_" + role;
            var m = new Material(baseMat);
            m.name = "vrh_bound_" + role;
            if (m.HasProperty("_MainTex"))
            {
                m.SetTexture("_MainTex", tex);
                float[] sc = Json.Floats(per, "texture_scale");
                float[] of = Json.Floats(per, "texture_offset");
                // A missing or short scale or offset array gives scale (1,1) and offset (0,0).
                m.SetTextureScale("_MainTex", sc != null && sc.Length >= 2 ? new Vector2(sc[0], sc[1]) : Vector2.one);
                m.SetTextureOffset("_MainTex", of != null && of.Length >= 2 ? new Vector2(of[0], of[1]) : Vector2.zero);
            }
            // The vanilla normal map would not line up with the new albedo, so it is removed and
            // its strength set to zero.
            if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
            if (m.HasProperty("_BumpScale")) m.SetFloat("_BumpScale", 0f);
            m.DisableKeyword("_NORMALMAP");
            if (m.HasProperty("_Cutoff")) m.SetFloat("_Cutoff", 0f); // vanilla cutout materials cull alpha<cutoff
            s_bound[key] = m;
            return m;
        }

        private static Material BaseRole(string role)
        {
            switch ((role ?? string.Empty).ToLowerInvariant())
            {
                case "stone": return s_stone;
                case "thatch": case "straw": return s_thatch;
                default: return s_wood;
            }
        }

        // A bound texture wins; otherwise the vanilla look per role:
        //   stone          -> vanilla stone
        //   thatch, straw  -> roof thatch
        //   daub           -> daub_albedo.png from the piece folder, else a flat daub tone
        //   anything else  -> vanilla wood
        private static Material RoleMaterial(string role, string dir)
        {
            // The role is lowercased for the lookup, but s_boundLog records it as written.
            var bound = Bound((role ?? string.Empty).ToLowerInvariant(), dir);
            if (bound != null)
            {
                if (s_boundLog.IndexOf(role + " ", StringComparison.Ordinal) < 0) s_boundLog += role + " ";
                return bound;
            }
            switch ((role ?? string.Empty).ToLowerInvariant())
            {
                case "stone": return s_stone;
                case "thatch": case "straw": return s_thatch;
                case "daub": return Daub(dir);
                default: return s_wood;
            }
        }

        /// <summary>
        /// Unlike Bound, a file that fails to decode is not reported, and the alpha channel is left
        /// as loaded.
        /// </summary>
        private static Material Daub(string dir)
        {
            string tex = Path.Combine(dir, "daub_albedo.png");
            Material cached;
            // Checked after the path is built but before any file access, so each folder reads its
            // albedo only once.
            if (s_daub.TryGetValue(dir, out cached)) return cached;
            var m = new Material(s_wood);
            m.name = "vrh_daub";
            if (File.Exists(tex))
            {
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                ImageConversion.LoadImage(t, File.ReadAllBytes(tex));
                t.filterMode = FilterMode.Point;
                t.wrapMode = TextureWrapMode.Repeat;
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", t);
            }
            else if (m.HasProperty("_Color"))
            {
                m.SetColor("_Color", new Color(0.86f, 0.80f, 0.64f)); // no albedo: flat daub tone
            }
            s_daub[dir] = m;
            return m;
        }

        // any renderer under the prefab whose sharedMaterial belongs to a
        // Piece shader (the visible model is a child; the root may hold
        // non-visual renderers)
        private static Material PieceMaterial(GameObject prefab)
        {
            foreach (var mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
                if (mr.sharedMaterial != null && mr.sharedMaterial.shader != null &&
                    mr.sharedMaterial.shader.name.Contains("Piece"))
                    return mr.sharedMaterial;
            foreach (var mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
                if (mr.sharedMaterial != null) return mr.sharedMaterial;
            return null;
        }

        // a roof's straw material, else any material named "roof"
        private static Material ThatchMaterial(GameObject roof)
        {
            if (roof == null) return null;
            foreach (var mr in roof.GetComponentsInChildren<MeshRenderer>(true))
                foreach (var m in mr.sharedMaterials)
                    if (m != null && m.name.IndexOf("straw", StringComparison.OrdinalIgnoreCase) >= 0) return m;
            foreach (var mr in roof.GetComponentsInChildren<MeshRenderer>(true))
                foreach (var m in mr.sharedMaterials)
                    if (m != null && m.name.IndexOf("roof", StringComparison.OrdinalIgnoreCase) >= 0) return m;
            return null;
        }

        /// <summary>
        /// A near-zero quaternion (length below 1e-6) becomes identity instead of dividing by
        /// almost nothing.
        /// </summary>
        private static Quaternion Norm(Quaternion q)
        {
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return m < 1e-6f ? Quaternion.identity : new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }

        private static string Name(Material m) { return m == null ? "none" : m.name + (m.shader != null ? " (" + m.shader.name + ")" : string.Empty); }

        private static bool IsStone(string material)
        {
            return !string.IsNullOrEmpty(material) && (material.Equals("stone", StringComparison.OrdinalIgnoreCase) ||
                   material.Equals("marble", StringComparison.OrdinalIgnoreCase) ||
                   material.Equals("ashstone", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Each unknown item is skipped with a warning; the rest are kept. The per-level amount
        /// equals the base amount, and resources are recovered when the piece is removed.
        /// </summary>
        private static Piece.Requirement[] CostFromSidecar(ObjectDB db, Meta meta)
        {
            var reqs = new List<Piece.Requirement>();
            foreach (var kv in meta.cost)
            {
                var item = Plugin.FindItem(db, kv.Key);
                if (item == null) { Plugin.Warn(meta.name + ": cost item \"" + kv.Key + "\" not found, skipped."); continue; }
                reqs.Add(new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = kv.Value, m_amountPerLevel = kv.Value, m_recover = true });
            }
            return reqs.ToArray();
        }

        internal static GameObject FindStationPrefab(string prefab)
        {
            return s_db != null && s_zs != null ? Plugin.FindPrefab(s_db, s_zs, prefab) : null;
        }

        // Station aliases map to vanilla prefab names; anything else is
        // looked up as a prefab name as it stands.
        private static CraftingStation Station(string name, string pieceName)
        {
            string prefab;
            // Lowercased only to match an alias; an unmatched name is passed on unchanged, in its
            // original case.
            switch (name.ToLowerInvariant())
            {
                case "workbench": prefab = "piece_workbench"; break;
                case "stonecutter": prefab = "piece_stonecutter"; break;
                case "forge": prefab = "forge"; break;
                case "blackforge": case "black_forge": prefab = "blackforge"; break;
                case "artisan": case "artisan_table": prefab = "piece_artisanstation"; break;
                case "magetable": case "galdr_table": prefab = "piece_magetable"; break;
                default: prefab = name; break;
            }
            var go = s_db != null && s_zs != null ? Plugin.FindPrefab(s_db, s_zs, prefab) : null;
            var station = go != null ? go.GetComponent<CraftingStation>() : null;
            if (station == null) Plugin.Warn(pieceName + ": station \"" + name + "\" not found; keeping the template's.");
            return station;
        }

        private static Piece.Requirement[] Reqs(ObjectDB db, string item, int n)
        {
            var it = Plugin.FindItem(db, item);
            if (it == null) return new Piece.Requirement[0];
            return new[] { new Piece.Requirement { m_resItem = it.GetComponent<ItemDrop>(), m_amount = n, m_amountPerLevel = n, m_recover = true } };
        }

        // array or List<T> field, whatever WearNTear's version expects
        private static void SetField(object o, string field, GameObject[] value)
        {
            var fi = o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (fi == null) return;
            if (fi.FieldType == typeof(GameObject[])) fi.SetValue(o, value);
            else if (fi.FieldType == typeof(List<GameObject>)) fi.SetValue(o, new List<GameObject>(value));
        }

        private static void ClearArray(object o, string field)
        {
            var fi = o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (fi == null) return;
            // Replaces the value with a fresh empty array or list instead of clearing it, so the
            // template's own collection is never touched.
            if (fi.FieldType.IsArray) fi.SetValue(o, Array.CreateInstance(fi.FieldType.GetElementType(), 0));
            else if (fi.FieldType.IsGenericType) fi.SetValue(o, Activator.CreateInstance(fi.FieldType));
        }
    }
}
