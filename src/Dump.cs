/*
 * Collects build pieces, either Jotunn custom pieces found by reflection or scene prefabs matched
 * by name prefix, and writes their names, costs, stats, bounds, render counts and snap points as a
 * hand-built JSON file. A console command registered by a Harmony postfix on Terminal.InitTerminal
 * drives this. Fort overrides the four material-property outputs of
 * WearNTear.GetMaterialProperties for pieces listed by name, but only once Bind has run and its
 * switch is on. Hearth turns a piece into a cooking station by copying field values from the
 * vanilla cauldron, and adds collider targets whose CauldronTarget forwards hover and use to that
 * station. HingeLeaf turns a pivot toward an angle taken from the networked "state" value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TelneRex
{
    /// Authoring aid: dumps any piece's dimensions, snap points, costs, stats and labels to JSON.
    /// In-game console command 'vrh_dump'.
    internal static partial class Dump
    {
        /// Enumerates Jotunn's registered custom pieces (not in ZNetScene until first spawn).
        internal static List<KeyValuePair<string, GameObject>> JotunnPieces()
        {
            // Holds pairs of mod GUID and piece prefab. Whenever Jotunn, its manager or its
            // instance is missing, the list comes back empty.
            var found = new List<KeyValuePair<string, GameObject>>();
            var pm = AccessTools.TypeByName("Jotunn.Managers.PieceManager");
            if (pm == null) return found; // Jotunn not installed: vanilla pieces still work
            // Instance is read as a static property; a missing property also yields null.
            var inst = AccessTools.Property(pm, "Instance")?.GetValue(null, null);
            if (inst == null) return found;
            // Reads every declared field, static or instance. A dictionary contributes its values
            // and any other enumerable is walked directly.
            foreach (var fld in AccessTools.GetDeclaredFields(pm))
            {
                object container = fld.GetValue(fld.IsStatic ? null : inst);
                IDictionary dict = container as IDictionary;
                IEnumerable items = dict != null ? dict.Values : container as IEnumerable;
                // Strings are enumerable (as chars), so they are excluded here, together with null
                // or non-enumerable fields.
                if (items == null || container is string) continue;
                foreach (var cp in items)
                {
                    // Matching on the simple type name needs no compile-time reference to Jotunn.
                    if (cp == null || cp.GetType().Name != "CustomPiece") continue;
                    object mod = AccessTools.Property(cp.GetType(), "SourceMod")?.GetValue(cp, null);
                    // The GUID falls back to "?" when SourceMod is absent or its GUID is not a
                    // string.
                    string guid = mod == null ? "?" : (AccessTools.Property(mod.GetType(), "GUID")?.GetValue(mod, null) as string ?? "?");
                    var prefab = AccessTools.Property(cp.GetType(), "PiecePrefab")?.GetValue(cp, null) as GameObject;
                    if (prefab != null) found.Add(new KeyValuePair<string, GameObject>(guid, prefab));
                }
                // Once one field has produced any prefab, the remaining fields are not read.
                if (found.Count > 0) break; // the first field holding custom pieces is enough
            }
            return found;
        }

        static string Run(string arg) // entry point; arg: 'mods', a GUID, or a prefab prefix
        {
            // Fetched in every mode, because a GUID match is tried before the prefix search.
            var cps = JotunnPieces();
            if (arg == "mods")
            {
                var sm = new SortedDictionary<string, int>();
                // TryGetValue leaves c at 0 for a new key, so a mod's first piece stores 1 and its
                // third stores 3.
                foreach (var kv in cps) { int c; sm.TryGetValue(kv.Key, out c); sm[kv.Key] = c + 1; }
                var sb = new StringBuilder("vrh_dump: Jotunn pieces by mod: ");
                foreach (var kv in sm) sb.Append(kv.Key).Append(" (").Append(kv.Value).Append(")  ");
                // With no pieces, the summary text that was built is thrown away and the hint
                // message is returned instead.
                return sm.Count == 0 ? "vrh_dump: no Jotunn pieces found (try a prefab prefix)." : sb.ToString();
            }
            var gos = new List<GameObject>();
            foreach (var kv in cps)
                if (string.Equals(kv.Key, arg, StringComparison.OrdinalIgnoreCase)) gos.Add(kv.Value);
            // The prefix search runs only when no GUID matched and a ZNetScene exists. Each match
            // must carry a Piece component; for example, the prefix "ab" matches "ABwall".
            if (gos.Count == 0 && ZNetScene.instance != null) // prefab-prefix mode covers vanilla and non-Jotunn mods
                foreach (var go in ZNetScene.instance.m_prefabs)
                    if (go != null && go.name.StartsWith(arg, StringComparison.OrdinalIgnoreCase) && go.GetComponent<Piece>() != null)
                        gos.Add(go);
            if (gos.Count == 0) return "vrh_dump: nothing matches '" + arg + "'. Try `vrh_dump mods`.";
            // Ordinal sorting by prefab name keeps the order stable between runs.
            gos.Sort((a, b) => string.CompareOrdinal(a.name, b.name));

            var json = new StringBuilder();
            // JSON is assembled by hand; every string value passes through Q for escaping.
            json.Append("{\"source\":").Append(Q(arg)).Append(",\"tool\":").Append(Q("TelneRex 0.5.7 vrh_dump"));
            json.Append(",\"utc\":").Append(Q(DateTime.UtcNow.ToString("o")));
            json.Append(",\"units\":\"metres, Unity axes (x right, y up, z forward), relative to the piece origin\"");
            json.Append(",\"pieces\":[");
            for (int i = 0; i < gos.Count; i++)
            {
                if (i > 0) json.Append(',');
                json.Append(PieceJson(gos[i]));
            }
            json.Append("]}");
            string dir = Path.Combine(Paths.ConfigPath, "TelneRex");
            Directory.CreateDirectory(dir);
            // Dots become dashes and the name is cut to its first 40 characters, so "a.b.c"
            // becomes "a-b-c".
            string safe = new string(arg.Replace('.', '-').ToCharArray(), 0, Math.Min(arg.Length, 40));
            // Any character the file system refuses in a file name is replaced with '_'.
            foreach (var c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
            // The UTC stamp has one-second resolution, so two dumps of the same argument within
            // one second write the same path and the later one replaces the earlier.
            string file = Path.Combine(dir, "piece_dump_" + safe + "_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".json");
            File.WriteAllText(file, json.ToString());
            return "vrh_dump: " + gos.Count + " pieces -> " + file;
        }

        static string PieceJson(GameObject go)
        {
            // Jotunn prefabs are never checked for a Piece, so piece can be null here. In that
            // case name, cost and placement are left out.
            var piece = go.GetComponent<Piece>();
            var root = go.transform;
            var j = new StringBuilder("{");
            j.Append("\"prefab\":").Append(Q(go.name));
            if (piece != null)
            {
                j.Append(",\"name\":").Append(Q(Loc(piece.m_name))).Append(",\"description\":").Append(Q(Loc(piece.m_description)));
                j.Append(",\"category\":").Append(Q(piece.m_category.ToString()));
                // m_usage is read by reflection and is omitted when the field does not exist or
                // holds null.
                var usage = AccessTools.Field(typeof(Piece), "m_usage")?.GetValue(piece);
                if (usage != null) j.Append(",\"usage\":").Append(Q(usage.ToString()));
                // A piece that needs no crafting station gets an empty string.
                j.Append(",\"station\":").Append(Q(piece.m_craftingStation != null ? piece.m_craftingStation.m_name : ""));
                j.Append(",\"comfort\":").Append(piece.m_comfort).Append(",\"ground_only\":").Append(piece.m_groundOnly ? "true" : "false");
                j.Append(",\"cost\":[");
                bool fr = true;
                // A null resource array counts as empty, and entries without an item are skipped.
                // fr keeps commas only between written entries.
                foreach (var r in piece.m_resources ?? new Piece.Requirement[0])
                {
                    if (r == null || r.m_resItem == null) continue;
                    if (!fr) j.Append(',');
                    fr = false;
                    j.Append("{\"item\":").Append(Q(r.m_resItem.name)).Append(",\"amount\":").Append(r.m_amount).Append(",\"recover\":").Append(r.m_recover ? "true" : "false").Append('}');
                }
                j.Append(']');
            }
            var wnt = go.GetComponent<WearNTear>();
            if (wnt != null)
            {
                j.Append(",\"health\":").Append(N(wnt.m_health)).Append(",\"material\":").Append(Q(wnt.m_materialType.ToString()));
            }
            // The name filters decide which fields of the component appear under "wear" and
            // "placement".
            if (wnt != null) j.Append(",\"wear\":").Append(Prims(wnt, n => n == "m_supports" || n == "m_noSupportWear" || n == "m_noRoofWear" || n == "m_ashDamageImmune" || n.StartsWith("m_damages")));
            if (piece != null) j.Append(",\"placement\":").Append(Prims(piece, n => n.StartsWith("m_notOn") || n.StartsWith("m_only") || n == "m_inCeilingOnly"
                || n == "m_noClipping" || n == "m_groundPiece" || n == "m_groundOnly" || n == "m_cultivatedGroundOnly" || n == "m_allowAltGroundPlacement"
                || n == "m_clipGround" || n == "m_clipEverything" || n == "m_noInWater" || n == "m_waterPiece" || n == "m_spaceRequirement" || n == "m_vegetationGroundOnly"));
            // Only the first component whose type name is "Turret" is written, searching inactive
            // children too.
            foreach (var t in go.GetComponentsInChildren<Component>(true))
                if (t != null && t.GetType().Name == "Turret") { j.Append(",\"turret\":").Append(Prims(t, n => true)); break; }

            // Components.
            var comps = new SortedSet<string>();
            // The set removes duplicate type names and sorts them. Transforms, mesh filters, mesh
            // renderers and colliders are left out as noise.
            foreach (var c in go.GetComponentsInChildren<Component>(true))
                if (c != null && !(c is Transform) && !(c is MeshFilter) && !(c is MeshRenderer) && !(c is Collider)) comps.Add(c.GetType().Name);
            j.Append(",\"components\":[");
            bool fc = true;
            foreach (var cn in comps) { if (!fc) j.Append(','); fc = false; j.Append(Q(cn)); }
            j.Append(']');

            // Bounds in root-local space.
            Bounds? cb = null, vb = null;
            // Trigger colliders are skipped. If no solid collider exists, cb stays null and
            // "collider_bounds" is omitted.
            foreach (var col in go.GetComponentsInChildren<Collider>(true))
            {
                if (col.isTrigger) continue;
                // ColliderBox gives a box in the collider's own local space; LocalBox moves it
                // into root space.
                var bb = LocalBox(root, col.transform, ColliderBox(col));
                cb = cb == null ? bb : Enc(cb.Value, bb);
            }
            // Triangles and materials count only meshes outside any LODGroup or in LOD 0, while
            // the visual bounds take in every level.
            int tris = 0, mats = 0;
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                var mr = mf.GetComponent<Renderer>();
                // A mesh with no renderer is excluded from the counts and from the visual bounds.
                if (mr == null) continue; // mesh without a renderer
                bool lod0 = mf.GetComponentInParent<LODGroup>() == null || IsLod0(mf.transform);
                if (lod0) { tris += Tris(mf.sharedMesh); mats += mr.sharedMaterials.Length; }
                var bb = LocalBox(root, mf.transform, mf.sharedMesh.bounds);
                vb = vb == null ? bb : Enc(vb.Value, bb);
            }
            if (vb != null) j.Append(",\"visual_bounds\":").Append(B(vb.Value));
            if (cb != null) j.Append(",\"collider_bounds\":").Append(B(cb.Value));
            j.Append(",\"triangles_lod0\":").Append(tris).Append(",\"materials\":").Append(mats);
            // Reports the level count of the first LODGroup found, or 0 when there is none.
            j.Append(",\"lod_levels\":").Append(go.GetComponentInChildren<LODGroup>(true) != null ? go.GetComponentInChildren<LODGroup>(true).lodCount : 0);

            // Snap points.
            j.Append(",\"snap_points\":[");
            bool fs = true;
            // Snap points are every transform tagged "snappoint", inactive ones included, with the
            // root itself excluded.
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
            {
                if (t == root || !t.CompareTag("snappoint")) continue;
                if (!fs) j.Append(',');
                fs = false;
                // Converts the world position into root-local coordinates, the same space used by
                // the bounds.
                var lp = root.InverseTransformPoint(t.position);
                j.Append("{\"name\":").Append(Q(t.name)).Append(",\"pos\":").Append(V(lp)).Append('}');
            }
            j.Append("]}");
            return j.ToString();
        }

        /// <summary>
        /// The caller runs this only when GetComponentInParent found a LODGroup, so lg is not null
        /// here.
        /// </summary>
        internal static bool IsLod0(Transform t) // first renderer group of its nearest LODGroup
        {
            var lg = t.GetComponentInParent<LODGroup>();
            var lods = lg.GetLODs();
            // A group with no LODs treats every mesh as LOD 0. Otherwise only a renderer sitting
            // on this exact transform counts.
            if (lods.Length == 0) return true;
            foreach (var ren in lods[0].renderers) if (ren != null && ren.transform == t) return true;
            return false;
        }

        internal static int Tris(Mesh m)
        {
            // Adds index count / 3 for each submesh; 36 indices give 12 triangles. Any exception
            // makes the result 0.
            try { int sum = 0; for (int s = 0; s < m.subMeshCount; s++) sum += (int)m.GetIndexCount(s) / 3; return sum; }
            catch { return 0; }
        }

        internal static Bounds ColliderBox(Collider c)
        {
            // A sphere becomes a cube one diameter wide. A capsule spans its diameter on two axes
            // and max(height, diameter) on its own axis: radius 0.5, height 0.6 gives (1,1,1). Any
            // other collider, including a mesh collider with no mesh, gives a zero box at the
            // origin, which still pulls the union out to include that point.
            if (c is BoxCollider) { var b = (BoxCollider)c; return new Bounds(b.center, b.size); }
            if (c is MeshCollider && ((MeshCollider)c).sharedMesh != null) return ((MeshCollider)c).sharedMesh.bounds;
            if (c is SphereCollider) { var s = (SphereCollider)c; return new Bounds(s.center, Vector3.one * s.radius * 2f); }
            if (c is CapsuleCollider) { var k = (CapsuleCollider)c; var sz = Vector3.one * k.radius * 2f; sz[k.direction] = Mathf.Max(k.height, k.radius * 2f); return new Bounds(k.center, sz); }
            return new Bounds(Vector3.zero, Vector3.zero);
        }

        internal static Bounds LocalBox(Transform root, Transform t, Bounds b) // root-relative box around the eight transformed corners
        {
            // The combined matrix maps the child's local space straight into the root's local
            // space.
            var m = root.worldToLocalMatrix * t.localToWorldMatrix;
            // Starts as a zero-size box at the mapped min corner; the loop then adds all eight
            // corners, min included again.
            var first = new Bounds(m.MultiplyPoint3x4(b.min), Vector3.zero);
            for (int i = 0; i < 8; i++)
                first.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z)));
            return first;
        }

        /// <summary>
        /// Bounds is a struct, so a is a copy that becomes the union, and neither argument changes.
        /// </summary>
        internal static Bounds Enc(Bounds a, Bounds b) { a.Encapsulate(b); return a; }

        internal static string Loc(string s) // tags come back as loc keys; dump the localized text
        {
            // Null is treated as "". If Localization throws, the raw key is returned.
            try { return Localization.instance != null ? Localization.instance.Localize(s ?? "") : (s ?? ""); } catch { return s ?? ""; }
        }

        internal static string B(Bounds b) { return "{\"min\":" + V(b.min) + ",\"max\":" + V(b.max) + ",\"size\":" + V(b.size) + "}"; }
        internal static string V(Vector3 v) { return "[" + N(v.x) + "," + N(v.y) + "," + N(v.z) + "]"; }
        /// <summary>
        /// Up to three decimals with a '.' separator in any locale: 1.23456 prints "1.235" and 2
        /// prints "2".
        /// </summary>
        internal static string N(float f) { return f.ToString("0.###", CultureInfo.InvariantCulture); }
        internal static string Q(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (var c in s ?? "")
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        internal static class Register
        {
            /// <summary>
            /// The postfix runs every time InitTerminal runs; the command object is constructed and
            /// not stored.
            /// </summary>
            [HarmonyPatch(typeof(Terminal), "InitTerminal")]
            [HarmonyPostfix]
            static void Postfix()
            {
                try
                {
                    new Terminal.ConsoleCommand("vrh_dump", "Roundhouse: write size/snap/cost reference for another mod's pieces (vrh_dump mods | vrh_dump <GUID or prefab prefix>)", args =>
                    {
                        // With no argument the command defaults to "mods", and only the first word
                        // is used. Exceptions become a console message rather than propagating.
                        try { args.Context.AddString(Run(args.Args.Length > 1 ? args.Args[1] : "mods")); }
                        catch (Exception e) { args.Context.AddString("vrh_dump failed: " + e.Message); }
                    });
                }
                catch (Exception e) { Plugin.Warn("vrh_dump not registered: " + e.Message); }
            }
        }
    }

    /// Earth-filled support: fort walls, towers and deck weigh like stone (max 1000) so stone and wood pieces can be built on top.
    internal static class Fort
    {
        /// <summary>
        /// Null until Bind runs; the support patch returns early while it is null.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> EarthSupport;

        internal static void Bind(BepInEx.Configuration.ConfigFile cfg)
        {
            // Defaults to on. The description warns that pieces already loaded need a restart.
            EarthSupport = cfg.Bind("Fort", "EarthFilledSupport", true, "Fort walls, towers and decks support like stone (max 1000) so stone and wood pieces can be built on top. Off = plain wood support. Restart to apply to pieces already loaded.");
        }

        // Piece names whose support is raised to stone grade.
        internal static readonly HashSet<string> EarthFilled = new HashSet<string>(StringComparer.Ordinal);

        // Listed fort pieces count as stone-grade support so stone and wood pieces can be built on top.
        internal static class SupportPatch
        {
            [HarmonyPatch(typeof(WearNTear), "GetMaterialProperties")]
            [HarmonyPostfix]
            static void Postfix(WearNTear __instance, ref float __0, ref float __1, ref float __2, ref float __3)
            {
                // When the switch is off or unbound, the original method's values stay as they
                // were.
                if (Fort.EarthSupport == null || !Fort.EarthSupport.Value) return;
                if (__instance == null) return;
                string nm = __instance.gameObject.name;
                // Cuts at the first "(Clone)" and trims, so "X (Clone)" becomes "X".
                int i = nm.IndexOf("(Clone)", StringComparison.Ordinal);
                if (i >= 0) nm = nm.Substring(0, i);
                if (!Fort.EarthFilled.Contains(nm.Trim())) return;
                // As a postfix this runs after the original has filled the four by-position
                // outputs, so these values replace it.
                __0 = 1000f; __1 = 20f; __2 = 0.2f; __3 = 0.1f;
            }
        }
    }

    internal static class Hearth
    {
        // Adds a cooking station copied from the vanilla cauldron; the piece's own fire feeds it.
        internal static void MakeCauldron(GameObject piece, string displayName, Meta meta)
        {
            try
            {
                // A missing piece or an existing station makes this a no-op, so repeated calls
                // never add a second station.
                if (piece == null || piece.GetComponent<CraftingStation>() != null) return;
                var proto = Builder.FindStationPrefab("piece_cauldron");
                var pot = proto != null ? proto.GetComponent<CraftingStation>() : null;
                if (pot == null)
                {
                    Plugin.Warn(piece.name + ": vanilla cauldron not found; no cooking station added.");
                    return;
                }
                var st = piece.AddComponent<CraftingStation>();
                int copied = 0;
                // Shallow copy of instance fields. Readonly and const fields are skipped, as are
                // references to components, GameObjects and Transforms, which would point into the
                // cauldron prefab. Fields that fail to copy are silently skipped and not counted.
                foreach (var f in typeof(CraftingStation).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (f.IsInitOnly || f.IsLiteral) continue;
                    var ft = f.FieldType;
                    if (ft == typeof(ZNetView) || typeof(Component).IsAssignableFrom(ft) || ft == typeof(GameObject) || ft == typeof(Transform)) continue;
                    try { f.SetValue(st, f.GetValue(pot)); copied++; } catch { }
                }
                // Field overrides applied after the copy. Each helper is skipped silently when its
                // field is absent or the type does not fit.
                SetBool(st, "m_craftRequireRoof", false);
                SetBool(st, "m_craftRequireFire", true);
                // The piece root becomes both the roof check point and the connection point.
                SetObj(st, "m_roofCheckPoint", piece.transform);
                SetObj(st, "m_connectionPoint", piece.transform);
                SetObj(st, "m_haveFireObject", null);
                SetObj(st, "m_inUseObject", null);
                SetObj(st, "m_areaMarker", null);
                int targets = AddTargets(piece, meta);
                Plugin.Note(piece.name + ": cooking station added (" + st.m_name + ", " + copied + " fields from piece_cauldron, roof check off, fire = own hearth, " + targets + " hover/use targets route to it; rim stones keep the fireplace).");
            }
            catch (Exception e) { Plugin.Warn(piece.name + ": cooking station failed: " + e.Message); }
        }

        // Spits belong to the larger mod, which this source does not hold; nothing is added here.
        internal static void MakeSpits(GameObject piece, Meta meta) { }

        // Target boxes route Hover/Use to the station: the declared pot box plus narrow, elevated rig colliders.
        static int AddTargets(GameObject piece, Meta meta)
        {
            // The target takes the piece's layer so raycasts that hit the piece can hit it too.
            int layer = piece.layer;
            // Default pot box: centred 0.8 up, 0.72 × 0.62 × 0.72.
            var center = new Vector3(0f, 0.8f, 0f);
            var size = new Vector3(0.72f, 0.62f, 0.72f);
            var rot = Quaternion.identity;
            if (meta != null && meta.cauldron_target != null)
            {
                Vector3 c, s; Quaternion r;
                // The default pose is replaced only when BoxPose reports success; otherwise the
                // defaults stay with a warning.
                if (Builder.BoxPose(meta.cauldron_target, out c, out s, out r)) { center = c; size = s; rot = r; }
                else Plugin.Warn(piece.name + ": cauldron_target has no usable center/size; default pot box used.");
            }
            // Only a positive offset applies; 0.25 raises the default centre to 1.05.
            if (meta != null && meta.ground_offset > 0f) center.y += meta.ground_offset; // raise by the piece's ground offset
            var go = new GameObject("rh_cauldron_target");
            go.layer = layer;
            // Passing false keeps the local values, which are then set explicitly.
            go.transform.SetParent(piece.transform, false);
            go.transform.localPosition = center;
            go.transform.localRotation = rot;
            var box = go.AddComponent<BoxCollider>();
            box.size = size;
            go.AddComponent<CauldronTarget>();
            int n = 1;
            var added = new List<string>();
            // Only direct children named "rh_col_…" that carry a BoxCollider and are not yet
            // targets are considered.
            foreach (Transform ch in piece.transform)
            {
                if (!ch.name.StartsWith("rh_col_", StringComparison.Ordinal)) continue;
                if (ch.GetComponent<CauldronTarget>() != null) continue;
                var bc = ch.GetComponent<BoxCollider>();
                if (bc == null) continue;
                // Piece-local centre of the collider.
                var wc = ch.localPosition + ch.localRotation * bc.center;
                float planar = new Vector2(wc.x, wc.z).magnitude;
                // Pot only: elevated and narrow.
                if (planar < 0.6f && wc.y > 0.4f) { ch.gameObject.AddComponent<CauldronTarget>(); n++; added.Add(ch.name); }
            }
            Plugin.Note(piece.name + ": pot box centre " + center.ToString("F2") + " size " + size.ToString("F2") + "; rig colliders routed to the cauldron: " + (added.Count > 0 ? string.Join(", ", added.ToArray()) : "none") + ".");
            // One for the pot box plus one per routed rig collider.
            return n;
        }

        static void SetBool(object o, string field, bool v)
        {
            var f = o.GetType().GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (f != null && f.FieldType == typeof(bool)) f.SetValue(o, v);
        }
        static void SetObj(object o, string field, UnityEngine.Object v)
        {
            var f = o.GetType().GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (f == null) return;
            // Null is always written. Any other object is written only when its type fits the
            // field.
            if (v == null || f.FieldType.IsInstanceOfType(v)) f.SetValue(o, v);
        }
    }

    /// <summary>
    /// Forwards hover and use to the nearest CraftingStation above it, returning empty text, 0 or
    /// false when there is none.
    /// </summary>
    internal sealed class CauldronTarget : MonoBehaviour, Hoverable, Interactable
    {
        CraftingStation m_station;
        CraftingStation Station()
        {
            // Unity's null check also treats a destroyed station as null, so the lookup runs again
            // after the station is destroyed.
            if (m_station == null) m_station = GetComponentInParent<CraftingStation>();
            return m_station;
        }
        public string GetHoverText() { var s = Station(); return s != null ? s.GetHoverText() : ""; }
        public string GetHoverName() { var s = Station(); return s != null ? s.GetHoverName() : ""; }
        public float GetHoverOffset() { var s = Station(); return s != null ? s.GetHoverOffset() : 0f; }
        public bool Interact(Humanoid user, bool hold, bool alt) { var s = Station(); return s != null && s.Interact(user, hold, alt); }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { var s = Station(); return s != null && s.UseItem(user, item); }
    }

    // Swings the pivot toward the synced state (-1/0/+1 times the open angle).
    public class HingeLeaf : MonoBehaviour
    {
        /// <summary>
        /// The pivot turns about its local Y axis.
        /// </summary>
        public Transform m_pivot;
        public float m_openDegrees = 90f;
        public float m_speed = 200f;
        ZNetView m_nview;
        /// <summary>
        /// Current local angle. It starts at 0, is never synced and only eases toward the target.
        /// </summary>
        float m_angle;

        void Awake() { m_nview = GetComponent<ZNetView>(); }

        void Update()
        {
            if (m_pivot == null) return;
            int state = 0;
            // Without a valid network view the state counts as 0, the closed position.
            if (m_nview != null && m_nview.IsValid()) state = m_nview.GetZDO().GetInt("state", 0);
            // State 2 clamps to 1 and gives +90°; -1 gives -90°.
            float target = Mathf.Clamp(state, -1, 1) * m_openDegrees;
            if (Mathf.Approximately(m_angle, target)) return;
            // At speed 200 with a 0.02 s frame the leaf moves 4° per frame, so a 90° swing takes
            // about 0.45 s.
            m_angle = Mathf.MoveTowards(m_angle, target, m_speed * Time.deltaTime);
            // This replaces the pivot's whole local rotation, so any other rotation set on it is
            // lost.
            m_pivot.localRotation = Quaternion.AngleAxis(m_angle, Vector3.up);
        }
    }
}
