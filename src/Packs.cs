/*
 * Finds content packs by scanning the plugin tree for vrh_pack.json, builds each pack's pieces
 * once and hooks them into a build table. Find reads and checks the manifests. BuildAll is guarded
 * by s_built: it runs Find, drops any piece whose name clashes with the mod's own pieces or an
 * earlier pack's, and records the rest in Pieces and s_packs. AddToTables is meant to be called
 * repeatedly: it places each pack's pieces into its table once that table exists, then marks the
 * pack Added so later calls skip it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace TelneRex
{
    // Content packs: other plugin folders carrying a vrh_pack.json get their
    // pieces built with the same builder and added to the Hammer or to the
    // table the pack names.
    internal static class Packs
    {
        /// <summary>
        /// Set before the first build so later ObjectDB callbacks never rebuild, even if the first
        /// pass built nothing.
        /// </summary>
        private static bool s_built;
        private static readonly List<Pack> s_packs = new List<Pack>();
        /// <summary>
        /// Every accepted pack piece across all packs, kept for prefab registration and for the
        /// duplicate-name check in BuildAll.
        /// </summary>
        internal static readonly List<GameObject> Pieces = new List<GameObject>();
        /// <summary>
        /// Starts far in the past so the first missing-table note prints at once; it is shared by
        /// all packs, so at most one such note prints per minute in total.
        /// </summary>
        private static float s_lastWarn = -100f;

        /// <summary>
        /// One parsed manifest. Pieces is a folder relative to Dir, an empty Table means the
        /// Hammer, and Added flips once the built pieces are in their table.
        /// </summary>
        internal sealed class Pack
        {
            public bool Added;
            public string Name = "";
            public string Dir = "";
            public string Pieces = "pieces";
            public string Table = "";
            public string Prefix = "";
            public List<GameObject> Built = new List<GameObject>();
        }

        internal static List<Pack> Find()
        {
            var packs = new List<Pack>();
            // The mod's own folder, skipped below so a manifest sitting there is not loaded as a
            // pack.
            var own = Path.GetDirectoryName(Plugin.Instance.Info.Location);
            string[] files;
            try
            {
                // A failing directory scan gives up on every pack rather than loading some of
                // them.
                files = Directory.GetFiles(BepInEx.Paths.PluginPath, "vrh_pack.json", SearchOption.AllDirectories);
            }
            catch (Exception e)
            {
                Plugin.Warn("content packs: " + e.Message);
                return packs;
            }
            // Sorting fixes the load order, and so which pack wins a name clash in BuildAll,
            // independent of the order the file system lists files in.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (var file in files)
            {
                try
                {
                    var dir = Path.GetDirectoryName(file);
                    if (string.Equals(dir, own, StringComparison.OrdinalIgnoreCase)) continue;
                    var json = Json.Parse(File.ReadAllText(file)) as Dictionary<string, object>;
                    if (json == null)
                    {
                        Plugin.Warn(file + ": not a JSON object.");
                        continue;
                    }
                    var pack = new Pack { Dir = dir };
                    // Missing keys fall back: the name to the folder name, pieces to "pieces", and
                    // table and prefix to empty.
                    pack.Name = Json.S(json, "name") ?? Path.GetFileName(dir);
                    pack.Pieces = Json.S(json, "pieces") ?? "pieces";
                    pack.Table = Json.S(json, "table") ?? "";
                    pack.Prefix = Json.S(json, "prefix") ?? "";
                    // Keeps the pieces folder under the pack: "sub/pieces" passes, while
                    // "../other" or an absolute path is refused. Any value containing two dots in
                    // a row is also refused.
                    if (pack.Pieces.Contains("..") || Path.IsPathRooted(pack.Pieces))
                    {
                        Plugin.Warn(file + ": pieces must be a folder inside the pack.");
                        continue;
                    }
                    packs.Add(pack);
                }
                catch (Exception e)
                {
                    // A bad manifest only skips that pack; the scan carries on with the next file.
                    Plugin.Warn(file + ": " + e.Message);
                }
            }
            return packs;
        }

        internal static void BuildAll(ObjectDB db, ZNetScene zs)
        {
            if (s_built) return;
            s_built = true;
            foreach (var pack in Find())
            {
                // The pack's prefix is passed to the same builder the mod uses for its own pieces.
                foreach (var g in Builder.BuildAll(db, zs, Path.Combine(pack.Dir, pack.Pieces), pack.Prefix))
                {
                    // Names must be unique across the mod's pieces and all packs built so far; the
                    // first one seen keeps the name.
                    if (Plugin.s_pieces.ContainsKey(g.name) || Pieces.Exists(x => x.name == g.name))
                    {
                        Plugin.Warn("content pack " + pack.Name + ": " + g.name + " already exists - skipped.");
                        continue;
                    }
                    pack.Built.Add(g);
                    Pieces.Add(g);
                }
                // Packs are recorded even when none of their pieces survived; AddToTables then
                // skips them.
                s_packs.Add(pack);
                Plugin.Note("content pack " + pack.Name + ": " + pack.Built.Count + " pieces built from " + pack.Dir
                    + (pack.Table.Length > 0 ? " for table " + pack.Table : " for the Hammer") + ".");
            }
        }

        internal static void AddToTables()
        {
            foreach (var pack in s_packs)
            {
                // Skips packs already placed and packs with nothing to add, so repeat calls cost
                // little.
                if (pack.Added || pack.Built.Count == 0) continue;
                var table = FindTable(pack.Table);
                if (table == null)
                {
                    if (Time.realtimeSinceStartup - s_lastWarn > 60f)
                    {
                        s_lastWarn = Time.realtimeSinceStartup;
                        Plugin.Note("content pack " + pack.Name + ": table " + pack.Table + " not there yet (retrying).");
                    }
                    // The pack stays pending and is tried again on the next call.
                    continue;
                }
                foreach (var p in pack.Built)
                    if (!table.m_pieces.Contains(p)) table.m_pieces.Add(p);
                pack.Added = true;
                Plugin.Note("content pack " + pack.Name + ": " + pack.Built.Count + " pieces added to " + table.name + ".");
            }
        }

        private static PieceTable FindTable(string name)
        {
            var db = ObjectDB.instance;
            // An empty name means the Hammer's own build table.
            if (string.IsNullOrEmpty(name))
            {
                var hammer = db != null ? Plugin.FindItem(db, "Hammer") : null;
                if (hammer == null) return null;
                return hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            }
            if (db != null)
            {
                foreach (var item in db.m_items)
                {
                    var drop = item != null ? item.GetComponent<ItemDrop>() : null;
                    var table = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                        ? drop.m_itemData.m_shared.m_buildPieces : null;
                    if (table == null) continue;
                    // A table matches by its component name, its object name or the name of the
                    // item that carries it.
                    if (table.name == name || table.gameObject.name == name || item.name == name) return table;
                }
            }
            // Falls back to any loaded PieceTable, which can find tables that no database item
            // holds.
            foreach (var table in Resources.FindObjectsOfTypeAll<PieceTable>())
                if (table != null && table.name == name) return table;
            return null;
        }
    }
}
