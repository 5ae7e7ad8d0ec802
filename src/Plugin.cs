/*
 * Plugin entry point: binds settings and applies the Harmony patch classes at load, then builds
 * and registers pieces whenever the game's item database or prefab scene comes up. The ObjectDB
 * and ZNetScene postfixes in Patches all lead into OnObjectDB. It builds the mod's pieces and then
 * the content packs in a single attempt, places packs into their tables, syncs the Hammer menu
 * against menu_hidden.txt and finally calls OnZNetScene. OnZNetScene adds every built prefab to
 * the scene's prefab list and to its name-hash lookup. s_pieces, keyed by prefab name, is the
 * shared record of built pieces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TelneRex
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "fentetor.draravo.roundhouse";
        public const string PluginName = "TelneRex";
        public const string PluginVersion = "0.5.25";

        /// <summary>
        /// Name prefix of the mod's pieces; MenuHidden adds it to bare names.
        /// </summary>
        internal const string Prefix = "VRH_";

        internal static Plugin Instance;
        /// <summary>
        /// Built pieces keyed by prefab name; a later piece with the same name replaces the earlier
        /// entry.
        /// </summary>
        internal static readonly Dictionary<string, GameObject> s_pieces = new Dictionary<string, GameObject>();
        /// <summary>
        /// Marks the one build attempt, so an empty result is not retried on every callback.
        /// </summary>
        private static bool s_tried;

        internal static string PiecesDir()
        {
            return System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(Instance.Info.Location),
                "pieces");
        }

        // Opt-out for piece-menu clutter: VRH pieces the client should not
        // place, one per line under pieces/menu_hidden.txt, VRH_ prefix
        // optional, '#' comments. Menu only: pieces stay registered and
        // prefab-patched, so anything already built keeps loading.
        internal static BepInEx.Configuration.ConfigEntry<bool> HideMenuDuplicates;
        // Admin A/B for Valheim's rotated-overlap support exception, scoped to
        // the rotatable floor quarter. Default false (release path).
        internal static BepInEx.Configuration.ConfigEntry<bool> FloorQuarterAB;

        private void Awake()
        {
            Instance = this;
            try
            {
                // Any exception from binding or patching lands in the catch below and is logged as
                // a startup failure.
                HideMenuDuplicates = Config.Bind("Build menu", "HideListedPieces", true,
                    "Hide the hammer-menu entries named in pieces/menu_hidden.txt. Menu only: the pieces stay registered, so anything already built keeps loading. Restart to apply.");
                FloorQuarterAB = Config.Bind("Test (Admin A/B)", "FloorQuarterRotatedOverlap", false,
                    "TEST BUILD ONLY. B side of the floor self-snap A/B: let the Rotatable plank floor quarter (VRH_floor_aligned_SW) use Valheim's rotated-overlap exception so four quarters can share one centre. Also allows 15/45 degree overlaps, so it is not a release setting. The inherited value is logged either way. Restart to apply.");
                Seats.Bind(Config);
                Fort.Bind(Config);
                Docks.Bind(Config);
                MatDiag.Bind(Config);
                Ring.Bind(Config);

                // One Harmony instance keyed by the plugin GUID applies every patch class, and
                // each SafePatch.Apply gets a logger that routes its messages to BepInEx warnings.
                var harmony = new Harmony(PluginGuid);
                SafePatch.Logger log = msg => Logger.LogWarning(msg);
                SafePatch.Apply(harmony, typeof(Patches), log, null);
                SafePatch.Apply(harmony, typeof(Capture.Register), log, null);
                SafePatch.Apply(harmony, typeof(PortSurvey.Register), log, null);
                SafePatch.Apply(harmony, typeof(Dump.Register), log, null);
                SafePatch.Apply(harmony, typeof(MatDiag.Register), log, null);
                SafePatch.Apply(harmony, typeof(Support.Register), log, null);
                SafePatch.Apply(harmony, typeof(Ships.Register), log, null);
                SafePatch.Apply(harmony, typeof(Docks.Register), log, null);
                SafePatch.Apply(harmony, typeof(Fort.SupportPatch), log, null);
                SafePatch.Apply(harmony, typeof(HearthDiag.Register), log, null);
                SafePatch.Apply(harmony, typeof(Interior.Register), log, null);
                // These two flags are set true only when Apply returns zero for their class, so
                // the features they guard follow that patch result.
                RackStorage.Destruction.Ready = SafePatch.Apply(harmony, typeof(RackStorage.Destruction), log, null) == 0;
                RackGate.JoinCheckActive = SafePatch.Apply(harmony, typeof(RackGate.Patches), log, null) == 0;
                RackGate.Bind(Config);
                SafePatch.Apply(harmony, typeof(Hang.GhostPatch), log, null);
                SafePatch.Apply(harmony, typeof(Ring.GhostPatch), log, null);
                SafePatch.Apply(harmony, typeof(RpcGuard), log, null);
                SafePatch.Apply(harmony, typeof(SpitFire), log, null);

                Logger.LogInfo("TelneRex 0.5.25 loaded (pieces folder: " + PiecesDir() + ").");
            }
            catch (Exception e)
            {
                Logger.LogError("TelneRex: startup failed, mod inactive: " + e);
            }
        }

        internal static void Warn(string s)
        {
            // Stays silent until Awake has set Instance.
            if (Instance != null) Instance.Logger.LogWarning("TelneRex: " + s);
        }

        internal static void Note(string s)
        {
            if (Instance != null) Instance.Logger.LogInfo("TelneRex: " + s);
        }

        internal static GameObject FindItem(ObjectDB db, string name)
        {
            foreach (var p in db.m_items)
                if (p != null && p.name == name) return p;
            return null;
        }

        internal static GameObject FindPrefab(ObjectDB db, ZNetScene zs, string name)
        {
            // Tries the scene's prefab lookup first, then every build table held by an item in the
            // database.
            if (zs != null)
            {
                var p = zs.GetPrefab(name);
                if (p != null) return p;
            }
            foreach (var item in db.m_items)
            {
                var drop = item != null ? item.GetComponent<ItemDrop>() : null;
                var table = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                    ? drop.m_itemData.m_shared.m_buildPieces : null;
                if (table == null) continue;
                foreach (var p in table.m_pieces)
                    if (p != null && p.name == name) return p;
            }
            return null;
        }

        // A missing reference piece falls through to the next name.
        internal static GameObject FirstPiece(ObjectDB db, ZNetScene zs, params string[] names)
        {
            foreach (var name in names)
            {
                var p = FindPrefab(db, zs, name);
                if (p != null && p.GetComponent<Piece>() != null && p.GetComponent<ZNetView>() != null) return p;
            }
            return null;
        }

        internal static void OnObjectDB(ObjectDB db)
        {
            // Returns early until the database is filled, holds the Wood item and a scene exists;
            // a later callback tries again.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            if (FindItem(db, "Wood") == null) return;        // stock template must exist
            var zs = ZNetScene.instance;
            if (zs == null) return;

            // Pack building follows the mod's own build so the clash check in Packs.BuildAll can
            // see s_pieces.
            if (s_pieces.Count == 0 && !s_tried)
            {
                s_tried = true;
                foreach (var p in Builder.BuildAll(db, zs))
                    s_pieces[p.name] = p;
                Note(s_pieces.Count + " pieces built.");
                Packs.BuildAll(db, zs);
            }

            // Runs on every callback so a pack whose table appears late still gets placed.
            Packs.AddToTables();

            var hammer = FindItem(db, "Hammer");
            var table = hammer != null
                ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            if (table != null)
            {
                var hidden = MenuHidden();
                int hiddenBuilt = 0;
                // Syncs the Hammer table both ways: hidden pieces are removed even if an earlier
                // call added them, and the others are added once. Pack pieces are not in s_pieces,
                // so they are never hidden here.
                foreach (var kv in s_pieces)
                {
                    if (hidden.Contains(kv.Value.name))
                    {
                        table.m_pieces.Remove(kv.Value);
                        hiddenBuilt++;
                        continue;
                    }
                    if (table.m_pieces.Contains(kv.Value)) continue;
                    table.m_pieces.Add(kv.Value);
                }
                // s_hiddenNoted limits this note to the first call that hides something.
                if (hiddenBuilt > 0 && !s_hiddenNoted)
                {
                    s_hiddenNoted = true;
                    Note(hiddenBuilt + " pieces hidden from the build menu (still registered for existing builds): "
                        + string.Join(", ", new List<string>(hidden).ToArray()));
                }
            }

            // Scene registration runs last, after the pieces exist.
            OnZNetScene(zs);
        }

        /// <summary>
        /// Once set, it also silences the unknown-name warnings in MenuHidden, so those print only
        /// until the first hiding note.
        /// </summary>
        private static bool s_hiddenNoted;

        // Reads pieces/menu_hidden.txt: VRH piece names, one per line, VRH_
        // prefix optional, '#' starts a comment. Any name that does not match a
        // built piece is ignored.
        internal static HashSet<string> MenuHidden()
        {
            // An ordinal set, so names match case-sensitively against the s_pieces keys.
            var held = new HashSet<string>(StringComparer.Ordinal);
            // The set is empty when the setting is off or not yet bound, or when the file is
            // absent.
            if (HideMenuDuplicates == null || !HideMenuDuplicates.Value) return held;
            var file = System.IO.Path.Combine(PiecesDir(), "menu_hidden.txt");
            if (!System.IO.File.Exists(file)) return held;
            foreach (var line in System.IO.File.ReadAllLines(file))
            {
                // For a line "  wall_x  # old", trimming and cutting at '#' leaves "wall_x", which
                // becomes "VRH_wall_x" and is kept only if that piece was built.
                var name = line.Trim();
                int hash = name.IndexOf('#');
                if (hash >= 0) name = name.Substring(0, hash).Trim();
                if (name.Length == 0) continue;
                if (!name.StartsWith(Prefix, StringComparison.Ordinal)) name = Prefix + name;
                if (s_pieces.ContainsKey(name)) held.Add(name);
                else if (!s_hiddenNoted) Warn("menu_hidden.txt: no built piece named " + name + " (ignored).");
            }
            return held;
        }

        internal static void OnZNetScene(ZNetScene zs)
        {
            // && binds tighter than ||, so this returns when there is no scene, or when neither
            // the mod nor any pack has built a piece.
            if (zs == null || s_pieces.Count == 0 && Packs.Pieces.Count == 0) return;
            // The scene's private name-hash table, read through Harmony's Traverse; if it comes
            // back null, only the prefab list is updated.
            var named = Traverse.Create(zs).Field("m_namedPrefabs").GetValue<Dictionary<int, GameObject>>();
            foreach (var kv in s_pieces)
            {
                // The Contains guards and keyed assignments make repeat calls leave one entry per
                // prefab.
                if (!zs.m_prefabs.Contains(kv.Value)) zs.m_prefabs.Add(kv.Value);
                // Keyed by the stable hash of the prefab name, so a lookup by that name returns
                // this prefab; an existing entry with the same hash is overwritten.
                if (named != null) named[kv.Value.name.GetStableHashCode()] = kv.Value;
            }
            foreach (var p in Packs.Pieces)
            {
                if (!zs.m_prefabs.Contains(p)) zs.m_prefabs.Add(p);
                if (named != null) named[p.name.GetStableHashCode()] = p;
            }
        }

        [HarmonyPatch]
        internal static class Patches
        {
            /// <summary>
            /// Low priority makes this postfix run after normal-priority postfixes, and the catch
            /// keeps an error here from escaping into the game's method.
            /// </summary>
            [HarmonyPatch(typeof(ObjectDB), "Awake")]
            [HarmonyPostfix, HarmonyPriority(Priority.Low)]
            private static void ObjectDB_Awake(ObjectDB __instance)
            {
                try { OnObjectDB(__instance); }
                catch (Exception e) { Warn("content: " + e); }
            }

            /// <summary>
            /// CopyOtherDB refills the database, so the same pass runs again; the guards in
            /// OnObjectDB keep that repeat from rebuilding.
            /// </summary>
            [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
            [HarmonyPostfix, HarmonyPriority(Priority.Low)]
            private static void ObjectDB_Copy(ObjectDB __instance)
            {
                try { OnObjectDB(__instance); }
                catch (Exception e) { Warn("content: " + e); }
            }

            [HarmonyPatch(typeof(ZNetScene), "Awake")]
            [HarmonyPostfix]
            private static void ZNetScene_Awake(ZNetScene __instance)
            {
                try
                {
                    // OnObjectDB returns early while ZNetScene.instance is null, so it is run
                    // again here once the scene exists, followed by registration on this scene
                    // instance.
                    if (ObjectDB.instance != null) OnObjectDB(ObjectDB.instance);
                    OnZNetScene(__instance);
                }
                catch (Exception e) { Warn("content: " + e); }
            }
        }
    }
}
