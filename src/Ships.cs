/*
 * Builds a JSON measurement sheet of every prefab in ZNetScene that carries a Ship component,
 * written to a timestamped file under the TelneRex config folder. Run first builds two lookups,
 * prefab name to Jotunn piece id and prefab name to the build tools that list it. It then hands
 * each ship, sorted by name, to ShipJson, which returns that ship's JSON object and a one-line
 * summary. The console command vrh_ships, registered by a Terminal.InitTerminal postfix, calls Run
 * and prints each returned line. Every bound and position is expressed in the ship root's local
 * space.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TelneRex
{
    /// <summary>
    /// A read-only map of the ships: for every ship prefab in ZNetScene.m_prefabs, its
    /// identity (Jotunn piece or not), which build tools carry it and what it costs, and
    /// facts about its geometry so roundhouse docks can be fitted to the actual ships.
    ///
    /// Written as JSON under the config folder; one summary line per ship goes to the
    /// console.
    ///
    /// The geometry fields:
    ///   - Ship.m_floatCollider, the hull float box.
    ///   - Visual bounds (all mesh renderers) and collider bounds (all non-trigger
    ///     colliders), plus the largest colliders by footprint.
    ///   - The extent of named parts (mast, sail, rudder, oar, ladder, outrigger,
    ///     shield, dragon, head).
    ///   - Attachment sites: Chair, ShipControlls and Ladder components.
    /// Bounds are relative to the ship's own transform.
    /// </summary>
    internal static class Ships
    {
        /// <summary>
        /// Returns the console lines: the header (file path and ship count) first, then one summary
        /// per ship.
        /// </summary>
        private static List<string> Run()
        {
            var log = new List<string>();
            // Without a loaded world there are no prefabs to scan, so only the hint line is
            // returned and no file is written.
            if (ZNetScene.instance == null) { log.Add("vrh_ships: load a world first (ZNetScene missing)."); return log; }

            // prefab name -> Jotunn piece id, for identity lines
            var fromJotunn = new Dictionary<string, string>();
            // Only entries with a prefab are kept; if two piece ids share a prefab name, the later
            // id replaces the earlier one.
            foreach (var kv in Dump.JotunnPieces())
                if (kv.Value != null) fromJotunn[kv.Value.name] = kv.Key;

            // prefab name -> tool items whose build table carries it
            var toolsByPiece = new Dictionary<string, List<string>>();
            // When ObjectDB is not ready this map stays empty and every ship is reported with no
            // build tools and as not player-buildable.
            if (ObjectDB.instance != null)
                foreach (var tool in ObjectDB.instance.m_items)
                {
                    var item = tool != null ? tool.GetComponent<ItemDrop>() : null;
                    var tbl = item != null ? item.m_itemData.m_shared.m_buildPieces : null;
                    if (tbl == null || tbl.m_pieces == null) continue;
                    foreach (var piece in tbl.m_pieces)
                    {
                        if (piece == null) continue;
                        List<string> t;
                        // Creates the list on the first sighting of a piece name and stores it in
                        // the map and in t in one step.
                        if (!toolsByPiece.TryGetValue(piece.name, out t)) toolsByPiece[piece.name] = t = new List<string>();
                        // A tool that lists the same piece twice is recorded only once.
                        if (!t.Contains(tool.name)) t.Add(tool.name);
                    }
                }

            var ships = new List<GameObject>();
            foreach (var p in ZNetScene.instance.m_prefabs)
                if (p != null && p.GetComponent<Ship>() != null) ships.Add(p);
            // Ordinal comparison gives the same ship order on every run, whatever the culture
            // setting.
            ships.Sort((a, b) => string.CompareOrdinal(a.name, b.name));

            var sb = new System.Text.StringBuilder(
                "{\"tool\":" + Dump.Q("TelneRex 0.5.7 vrh_ships")
                + ",\"utc\":" + Dump.Q(DateTime.UtcNow.ToString("o"))
                + ",\"units\":\"metres, prefab-local Unity axes: x = beam (port/starboard), y = up, z = length (bow +z on vanilla ships), origin = ship transform\""
                + ",\"ships\":[");

            for (int i = 0; i < ships.Count; i++)
            {
                var go = ships[i];
                // Objects are joined by commas by hand, since the whole document is built as one
                // string.
                if (i > 0) sb.Append(',');
                string src;
                string bsrc;
                // The Jotunn piece id when there is one, otherwise a note saying the ship is not a
                // Jotunn piece.
                src = fromJotunn.TryGetValue(go.name, out bsrc) ? bsrc : "(not a Jotunn piece: vanilla or own loader)";
                List<string> tools;
                // tools stays null for a ship that no build table carries; ShipJson treats that as
                // no tools.
                toolsByPiece.TryGetValue(go.name, out tools);
                var line = ShipJson(go, src, tools, out var summary);
                sb.Append(line);
                log.Add(summary);
            }
            sb.Append("]}");

            string dir = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "TelneRex");
            System.IO.Directory.CreateDirectory(dir);
            // The UTC timestamp is formatted with the invariant culture, so the file name has the
            // same form on any locale; two runs in the same second write the same path.
            string path = System.IO.Path.Combine(dir, "ship_dump_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".json");
            System.IO.File.WriteAllText(path, sb.ToString());
            // Inserted at index 0 so the file path is the first line the console shows.
            log.Insert(0, "vrh_ships: " + ships.Count + " ship prefabs -> " + path);
            return log;
        }

        /// <summary>
        /// Appends the fields in a fixed order: identity, build route and cost, raw Ship fields,
        /// float box, visual and collider bounds, largest colliders, named parts, attach points and
        /// other component types. Also fills summary with a one-line recap of the same data.
        /// </summary>
        private static string ShipJson(GameObject go, string src, List<string> tools, out string summary)
        {
            Transform root = go.transform;
            Ship ship = go.GetComponent<Ship>();
            Piece piece = go.GetComponent<Piece>();
            var sb = new System.Text.StringBuilder("{\"prefab\":" + Dump.Q(go.name));
            sb.Append(",\"display_name\":").Append(Dump.Q(piece != null ? Dump.Loc(piece.m_name) : ""));
            sb.Append(",\"source\":").Append(Dump.Q(src));

            // ---------------------------------------------------------- build routes
            sb.Append(",\"build_tools\":[");
            if (tools != null)
                for (int i = 0; i < tools.Count; i++) { if (i > 0) sb.Append(','); sb.Append(Dump.Q(tools[i])); }
            // True only when at least one tool carries the ship, it has a Piece component, and
            // that component is enabled.
            sb.Append("],\"player_buildable\":")
              .Append((tools != null && tools.Count > 0 && piece != null && piece.enabled) ? "true" : "false");
            if (piece != null)
            {
                sb.Append(",\"station\":").Append(Dump.Q(piece.m_craftingStation != null ? piece.m_craftingStation.m_name : ""));
                sb.Append(",\"cost\":[");
                bool first = true;
                // A null resource array is treated as empty, so cost comes out as an empty list.
                foreach (var r in piece.m_resources ?? new Piece.Requirement[0])
                {
                    // Requirements with no item are skipped; first tracks whether a comma is
                    // needed before the next entry.
                    if (r == null || r.m_resItem == null) continue;
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append("{\"item\":").Append(Dump.Q(r.m_resItem.name)).Append(",\"amount\":").Append(r.m_amount).Append('}');
                }
                sb.Append(']');
            }

            // ---------------------------------------------- ship data fields (raw)
            sb.Append(",\"ship_fields\":").Append(Dump.Prims(ship, n => true));

            // ------------------------------------------ hull collider, visual extent
            Bounds? floatBox = null;
            // The float collider is read through reflection by field name; if the field is absent
            // or does not hold a BoxCollider, float_collider is left out of the JSON and out of
            // the summary.
            var fc = AccessTools.Field(typeof(Ship), "m_floatCollider");
            if (fc != null && fc.GetValue(ship) is BoxCollider bc)
            {
                floatBox = Dump.LocalBox(root, bc.transform, new Bounds(bc.center, bc.size));
                sb.Append(",\"float_collider\":").Append(Dump.B(floatBox.Value));
            }

            Bounds? visual = null;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers have no mesh extent to measure, so they are excluded by type
                // name.
                if (r.GetType().Name == "ParticleSystemRenderer") continue;
                Bounds local;
                var mf = r.GetComponent<MeshFilter>();
                // Each mesh's bounds are converted from its own transform into root space before
                // being folded into the running total.
                if (mf != null && mf.sharedMesh != null) local = Dump.LocalBox(root, mf.transform, mf.sharedMesh.bounds);
                else if (r is SkinnedMeshRenderer sk && sk.sharedMesh != null) local = Dump.LocalBox(root, sk.transform, sk.sharedMesh.bounds);
                else continue;
                // The first box found starts the total; each later box is merged into it through
                // Dump.Enc.
                visual = visual.HasValue ? Dump.Enc(visual.Value, local) : local;
            }
            Bounds? colliderAll = null;
            var cols = new List<KeyValuePair<string, Bounds>>();
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
            {
                // Triggers are skipped, so only colliders that take part in collisions count
                // toward collider_bounds and largest_colliders.
                if (c.isTrigger) continue;
                Bounds lb = Dump.LocalBox(root, c.transform, Dump.ColliderBox(c));
                colliderAll = colliderAll.HasValue ? Dump.Enc(colliderAll.Value, lb) : lb;
                cols.Add(new KeyValuePair<string, Bounds>(Path(root, c.transform) + " [" + c.GetType().Name + ", layer " + LayerMask.LayerToName(c.gameObject.layer) + "]", lb));
            }
            if (visual.HasValue) sb.Append(",\"visual_bounds\":").Append(Dump.B(visual.Value));
            if (colliderAll.HasValue) sb.Append(",\"collider_bounds\":").Append(Dump.B(colliderAll.Value));
            // Sorted by descending footprint, x size times z size, with height ignored: a 4 x 10 m
            // deck (40) comes before a 2 x 3 m box (6), however tall either is.
            cols.Sort((a, b) => (b.Value.size.x * b.Value.size.z).CompareTo(a.Value.size.x * a.Value.size.z));
            sb.Append(",\"largest_colliders\":[");
            // At most 16 colliders are written.
            for (int i = 0; i < cols.Count && i < 16; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append("{\"path\":").Append(Dump.Q(cols[i].Key)).Append(",\"bounds\":").Append(Dump.B(cols[i].Value)).Append('}');
            }
            sb.Append(']');

            // ---------------------------------------- named extents (mast, rudder, oar, ...)
            sb.Append(",\"parts\":[");
            bool anyPart = false;
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                // Matching is a lowercase substring test, so any transform whose name contains one
                // of these words is included, at any depth.
                string name = t.name.ToLowerInvariant();
                if (!name.Contains("mast") && !name.Contains("sail") && !name.Contains("rudder") && !name.Contains("oar")
                     && !name.Contains("ladder") && !name.Contains("outrigger") && !name.Contains("shield") && !name.Contains("dragon") && !name.Contains("head")) continue;
                Bounds? lb2 = null;
                foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true))
                {
                    var mf = r.GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null) continue;
                    Bounds b = Dump.LocalBox(root, mf.transform, mf.sharedMesh.bounds);
                    lb2 = lb2.HasValue ? Dump.Enc(lb2.Value, b) : b;
                }
                // Parts with no MeshFilter mesh anywhere beneath them give no bounds and are left
                // out.
                if (!lb2.HasValue) continue;
                if (anyPart) sb.Append(',');
                anyPart = true;
                // Records activeSelf, so a part that is switched off on the prefab is still listed
                // but marked inactive.
                sb.Append("{\"path\":").Append(Dump.Q(Path(root, t))).Append(",\"active\":").Append(t.gameObject.activeSelf ? "true" : "false")
                  .Append(",\"bounds\":").Append(Dump.B(lb2.Value)).Append('}');
            }
            sb.Append(']');

            // ------------------------------- attachment sites: chairs, controls, ladders
            sb.Append(",\"attach_points\":[");
            bool anyAp = false;
            // Scans every component, including those on inactive children, for three kinds of
            // attachment site.
            foreach (Component comp in go.GetComponentsInChildren<Component>(true))
            {
                if (comp == null) continue;
                Transform ap = null;
                if (comp is Chair ch) ap = ch.m_attachPoint;
                else if (comp is ShipControlls sc) ap = sc.m_attachPoint;
                else if (comp.GetType().Name == "Ladder")
                {
                    var fieldInfo = AccessTools.Field(comp.GetType(), "m_targetPos");
                    ap = fieldInfo != null ? fieldInfo.GetValue(comp) as Transform : null;
                    if (ap == null) ap = comp.transform; // no target: use the ladder's own transform
                }
                else continue;
                // A Chair or ShipControlls without an attach point adds nothing.
                if (ap == null) continue;
                if (anyAp) sb.Append(',');
                anyAp = true;
                sb.Append("{\"type\":").Append(Dump.Q(comp.GetType().Name))
                  .Append(",\"path\":").Append(Dump.Q(Path(root, ap)))
                  .Append(",\"pos\":").Append(Dump.V(root.InverseTransformPoint(ap.position))).Append('}');
            }
            sb.Append(']');

            // ---------------------------------------------------- what else is on it
            var compNames = new SortedSet<string>();
            foreach (Component comp in go.GetComponentsInChildren<Component>(true))
                if (comp != null && !(comp is Transform) && !(comp is MeshFilter) && !(comp is Renderer) && !(comp is Collider))
                    compNames.Add(comp.GetType().Name);
            sb.Append(",\"components\":[");
            bool c1 = true;
            foreach (string n in compNames)
            {
                if (!c1) sb.Append(',');
                c1 = false;
                sb.Append(Dump.Q(n));
            }
            sb.Append("]}");

            // In the summary L is the z size, W the x size and H the y size, following the axis
            // note in the file header.
            summary = go.name + " (" + (piece != null ? Dump.Loc(piece.m_name) : "?") + ", "
                + (tools != null && tools.Count > 0 ? "build: " + string.Join("/", tools.ToArray()) : "not buildable") + "): "
                + (visual.HasValue ? "visual L " + Dump.N(visual.Value.size.z) + " x W " + Dump.N(visual.Value.size.x) + " x H " + Dump.N(visual.Value.size.y) : "no mesh")
                + (colliderAll.HasValue ? "; collider L " + Dump.N(colliderAll.Value.size.z) + " x W " + Dump.N(colliderAll.Value.size.x) : "")
                + (floatBox.HasValue ? "; float box y " + Dump.N(floatBox.Value.min.y) + ".." + Dump.N(floatBox.Value.max.y) : "")
                + "; " + src;
            return sb.ToString();
        }

        private static string Path(Transform root, Transform t)
        {
            var parts = new List<string>();
            // Walks up the parents until it reaches root, putting each name at the front, so the
            // path runs from just below root down to t; root itself gives "(root)".
            for (Transform c = t; c != null && c != root; c = c.parent) parts.Insert(0, c.name);
            return parts.Count == 0 ? "(root)" : string.Join("/", parts.ToArray());
        }

        // --------------------------------------------------------------- console command
        internal static class Register
        {
            /// <summary>
            /// Runs after Terminal.InitTerminal, so the vrh_ships command is set up at the same
            /// point as the game's own commands.
            /// </summary>
            [HarmonyPatch(typeof(Terminal), "InitTerminal")]
            [HarmonyPostfix]
            private static void Postfix()
            {
                try
                {
                    new Terminal.ConsoleCommand("vrh_ships",
                        "Roundhouse: write a measurement sheet of every ship prefab (dock fit matrix)",
                        (Terminal.ConsoleEventArgs args) =>
                        {
                            // A failure inside Run is printed to the console rather than thrown,
                            // and the lines already built for that run are not printed.
                            try { foreach (var line in Ships.Run()) args.Context.AddString(line); }
                            catch (Exception ex) { args.Context.AddString("vrh_ships failed: " + ex.Message); }
                        });
                }
                catch (Exception ex) { Plugin.Warn("vrh_ships not registered: " + ex.Message); }
            }
        }
    }
}
