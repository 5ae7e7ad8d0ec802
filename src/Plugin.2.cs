using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TelneRex
{
    /// Builds the roundhouse pieces and registers them in the hammer's build menu and the scene's prefab lists.
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the Harmony id; BepInEx names the config file after it, so changing it starts a
        /// fresh config.
        /// </summary>
        public const string PluginGuid = "fentetor.draravo.roundhouse";
        public const string PluginName = "TelneRex";
        public const string PluginVersion = "0.5.7";

        internal static Plugin Instance;
        internal const string Prefix = "VRH_";

        // pieces/menu_hidden.txt keeps listed pieces out of the build menu; they stay registered
        // so anything already built keeps working
        internal static ConfigEntry<bool> HideMenuDuplicates;
        /// <summary>
        /// One-shot flag: OnObjectDB runs on every ObjectDB and ZNetScene wake, and the hidden
        /// summary should be logged once.
        /// </summary>
        private static bool s_hiddenNoted;

        private void Awake()
        {
            Instance = this;
            try
            {
                HideMenuDuplicates = Config.Bind("Build menu", "HideListedPieces", true,
                    "Hide the hammer-menu entries named in pieces/menu_hidden.txt. Menu only: the pieces stay registered, so anything already built keeps loading. Restart to apply.");
                Seats.Bind(Config);
                Fort.Bind(Config);
                Docks.Bind(Config);
                Harmony harmony = new Harmony(PluginGuid);
                SafePatch.Apply(harmony, typeof(Patches), (string msg) => Logger.LogWarning(msg), null);
                SafePatch.Apply(harmony, typeof(Capture.Register), (string msg) => Logger.LogWarning(msg), null);
                SafePatch.Apply(harmony, typeof(Dump.Register), (string msg) => Logger.LogWarning(msg), null);
                SafePatch.Apply(harmony, typeof(Support.Register), (string msg) => Logger.LogWarning(msg), null);
                SafePatch.Apply(harmony, typeof(Ships.Register), (string msg) => Logger.LogWarning(msg), null);
                SafePatch.Apply(harmony, typeof(Docks.Register), (string msg) => Logger.LogWarning(msg), null);
                SafePatch.Apply(harmony, typeof(Fort.SupportPatch), (string msg) => Logger.LogWarning(msg), null);
                Logger.LogInfo(PluginName + " " + PluginVersion + " loaded (pieces folder: " + PiecesDir() + ").");
            }
            catch (System.Exception e)
            {
                Logger.LogError(PluginName + ": startup failed, mod inactive: " + e);
            }
        }

        /// <summary>
        /// Both are silent until Awake has set Instance.
        /// </summary>
        internal static void Warn(string s) { if (Instance != null) Instance.Logger.LogWarning(PluginName + ": " + s); }
        internal static void Note(string s) { if (Instance != null) Instance.Logger.LogInfo(PluginName + ": " + s); }

        /// Our built pieces, by name.
        internal static readonly Dictionary<string, GameObject> s_pieces = new Dictionary<string, GameObject>();

        internal static string PiecesDir()
        {
            // The pieces folder sits next to the plugin assembly; this needs Instance, so it is
            // only valid after Awake.
            return Path.Combine(Path.GetDirectoryName(Instance.Info.Location), "pieces");
        }

        internal static GameObject FindItem(ObjectDB db, string name)
        {
            foreach (GameObject g in db.m_items)
                if (g != null && g.name == name) return g;
            return null;
        }

        /// Prefab lookup: by name in the scene, then through every item's build piece table
        /// when the name is not directly registered.
        internal static GameObject FindPrefab(ObjectDB db, ZNetScene zs, string name)
        {
            if (zs != null)
            {
                // Scene registration wins; the piece-table scan finds pieces reachable only
                // through a tool's menu.
                GameObject p = zs.GetPrefab(name);
                if (p != null) return p;
            }
            foreach (GameObject item in db.m_items)
            {
                ItemDrop d = item != null ? item.GetComponent<ItemDrop>() : null;
                PieceTable t = d != null && d.m_itemData != null && d.m_itemData.m_shared != null ? d.m_itemData.m_shared.m_buildPieces : null;
                if (t == null) continue;
                foreach (GameObject g in t.m_pieces)
                    if (g != null && g.name == name) return g;
            }
            return null;
        }

        /// The first of the named prefabs that is a networked piece.
        internal static GameObject FirstPiece(ObjectDB db, ZNetScene zs, params string[] names)
        {
            foreach (string name in names)
            {
                GameObject g = FindPrefab(db, zs, name);
                // Names are tried in order; a match without both Piece and ZNetView is skipped,
                // not returned.
                if (g != null && g.GetComponent<Piece>() != null && g.GetComponent<ZNetView>() != null) return g;
            }
            return null;
        }

        internal static void OnObjectDB(ObjectDB db)
        {
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            if (FindItem(db, "Wood") == null) return; // not the complete vanilla list
            ZNetScene zs = ZNetScene.instance;
            if (zs == null) return;
            // s_tried is set before building, so a failed or empty build is never retried in this
            // session.
            if (s_pieces.Count == 0 && !s_tried)
            {
                s_tried = true;
                foreach (GameObject roundhouse in Builder.BuildAll(db, zs))
                    s_pieces[roundhouse.name] = roundhouse;
                Note(s_pieces.Count + " pieces built.");
            }

            // add our pieces to the hammer, except those listed in menu_hidden.txt
            GameObject hammer = FindItem(db, "Hammer");
            PieceTable table = hammer != null ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            if (table != null)
            {
                HashSet<string> hide = MenuHidden();
                int h = 0;
                foreach (GameObject g in s_pieces.Values)
                {
                    // Removed as well as skipped, so a hidden piece already put into this table by
                    // an earlier pass is taken out.
                    if (hide.Contains(g.name)) { table.m_pieces.Remove(g); h++; continue; }
                    // The Contains check keeps repeated passes from adding duplicates.
                    if (!table.m_pieces.Contains(g)) table.m_pieces.Add(g);
                }
                if (h > 0 && !s_hiddenNoted)
                {
                    s_hiddenNoted = true;
                    Note(h + " pieces hidden from the build menu (still registered for existing builds): " + string.Join(", ", new List<string>(hide).ToArray()));
                }
            }
            // Scene registration covers hidden pieces too, so existing builds still load.
            OnZNetScene(zs);
        }

        /// pieces/menu_hidden.txt: one piece key per line, # starts a comment, keys without the VRH_
        /// prefix count too. Unknown keys are warned about and skipped.
        internal static HashSet<string> MenuHidden()
        {
            // Ordinal, so keys are case-sensitive: "vrh_Hall" becomes "VRH_vrh_Hall" and matches
            // nothing.
            HashSet<string> set = new HashSet<string>(System.StringComparer.Ordinal);
            // Setting off gives an empty set, so every piece goes to the menu.
            if (HideMenuDuplicates == null || !HideMenuDuplicates.Value) return set;
            string path = Path.Combine(PiecesDir(), "menu_hidden.txt");
            if (!File.Exists(path)) return set;
            foreach (string raw in File.ReadAllLines(path))
            {
                string t = raw.Trim();
                int hash = t.IndexOf('#');
                if (hash >= 0) t = t.Substring(0, hash).Trim();
                if (t.Length == 0) continue;
                // "Hall" and "VRH_Hall" both give the key VRH_Hall.
                string key = t.StartsWith(Prefix, System.StringComparison.Ordinal) ? t : Prefix + t;
                // Matches only built pieces, so this must run after s_pieces is filled.
                if (s_pieces.ContainsKey(key)) set.Add(key);
                else if (!s_hiddenNoted) Warn("menu_hidden.txt: no built piece named " + key + " (ignored).");
            }
            return set;
        }
        private static bool s_tried;

        internal static void OnZNetScene(ZNetScene zs)
        {
            if (zs == null || s_pieces.Count == 0) return;
            // Private field read by reflection; if it is absent this is null and only m_prefabs is
            // updated.
            Dictionary<int, GameObject> named = Traverse.Create(zs).Field("m_namedPrefabs").GetValue<Dictionary<int, GameObject>>();
            foreach (GameObject g in s_pieces.Values)
            {
                if (!zs.m_prefabs.Contains(g)) zs.m_prefabs.Add(g);
                // Keyed by the name's stable hash; the indexer overwrites on a repeat instead of
                // throwing.
                if (named != null) named[StringExtensionMethods.GetStableHashCode(g.name)] = g;
            }
        }

        [HarmonyPatch]
        internal static class Patches
        {
            [HarmonyPatch(typeof(ObjectDB), "Awake")]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Low)]
            private static void ObjectDB_Awake(ObjectDB __instance)
            {
                // Exceptions are logged, never rethrown, so a content failure does not abort the
                // game's Awake.
                try { OnObjectDB(__instance); } catch (System.Exception e) { Warn("content: " + e); }
            }
            /// <summary>
            /// Pieces are re-added after CopyOtherDB as well.
            /// </summary>
            [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Low)]
            private static void ObjectDB_Copy(ObjectDB __instance)
            {
                try { OnObjectDB(__instance); } catch (System.Exception e) { Warn("content: " + e); }
            }
            [HarmonyPatch(typeof(ZNetScene), "Awake")]
            [HarmonyPostfix]
            private static void ZNetScene_Awake(ZNetScene __instance)
            {
                try
                {
                    // OnObjectDB returns early while ZNetScene.instance is null; this covers an
                    // ObjectDB that woke before the scene. Repeats are harmless: both lists are
                    // checked or overwritten.
                    if (ObjectDB.instance != null) OnObjectDB(ObjectDB.instance);
                    OnZNetScene(__instance);
                }
                catch (System.Exception e) { Warn("content: " + e); }
            }
        }
    }
}
