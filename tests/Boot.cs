using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using TelneRex;
using UnityEngine;
using Xunit;

// One game per test run, as one host process has: the plug-in's state is static and it builds its
// pieces once per process, so every test class shares this start and runs in one collection.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    [CollectionDefinition("Game")]
    public class GameCollection
    {
    }

    /// <summary>
    /// Starts as the host does, once: a fresh BepInEx folder, the .cfg file as a user has edited it,
    /// content packs under plugins/ (packs are found once, on the first ObjectDB wake), the loader
    /// loads the plug-in, then the game wakes.
    /// </summary>
    public static class Boot
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "telnerex-tests-" + Guid.NewGuid().ToString("N"), "BepInEx");
        /// <summary>Every log line since the start: level, then text.</summary>
        public static readonly List<KeyValuePair<string, string>> Log = new List<KeyValuePair<string, string>>();
        public static string ConfigFile { get { return Path.Combine(BepInEx.Paths.ConfigPath, Plugin.PluginGuid + ".cfg"); } }
        private static bool s_started;

        public const string EditedConfig =
            "[Materials]\nDumpMaterials = true\nFilter = Bilinear\nValueNoise = false\n\n" +
            "[Seating]\nSeatLower = 0.2\n\n[Test (Admin A/B)]\nFloorQuarterRotatedOverlap = true\n";

        public static void Start()
        {
            if (s_started) return;
            s_started = true;
            BepInEx.Logging.Logger.Logged += (level, text) => { lock (Log) Log.Add(new KeyValuePair<string, string>(level, text)); };
            Chainloader.Initialize(Root);
            File.WriteAllText(ConfigFile, EditedConfig);
            Packs();
            Chainloader.Load(typeof(Plugin).Assembly);
            World.Start();
        }

        /// <summary>The packs the pack tests look at.</summary>
        private static void Packs()
        {
            string plugins = BepInEx.Paths.PluginPath;
            Pack(Path.Combine(plugins, "good"), "{\"name\":\"Good\",\"pieces\":\"content\",\"prefix\":\"PK_\"}", "content", "pk_block");
            Pack(Path.Combine(plugins, "tooltable"), "{\"name\":\"ToolTable\",\"table\":\"Hammer\",\"prefix\":\"TT_\"}", "pieces", "tt_block");
            Pack(Path.Combine(plugins, "later"), "{\"name\":\"Later\",\"table\":\"_LaterPieceTable\",\"prefix\":\"LT_\"}", "pieces", "lt_block");
            Pack(Path.Combine(plugins, "z_clash"), "{\"name\":\"Clash\",\"prefix\":\"VRH_\"}", "pieces", "rh_wall");
            Pack(Path.Combine(plugins, "escape"), "{\"name\":\"Escape\",\"pieces\":\"../good/content\"}", null, null);
            Pack(Path.Combine(plugins, "broken"), "[\"not\", \"an object\"]", null, null);
        }

        private static void Pack(string dir, string packJson, string pieces, string piece)
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "vrh_pack.json"), packJson);
            if (piece != null) Content.Piece(Path.Combine(dir, pieces, piece), "{\"name\":\"" + piece + "\"}");
        }

        /// <summary>The log lines written while the action ran.</summary>
        public static List<string> Logged(Action action)
        {
            int from;
            lock (Log) from = Log.Count;
            action();
            lock (Log) return Log.Skip(from).Select(kv => kv.Value).ToList();
        }

        /// <summary>Types a line into the game's console and returns what the console printed for it.</summary>
        public static List<string> Run(string line)
        {
            Start();
            int from = World.Console.m_chatBuffer.Count;
            World.Run(line);
            return World.Console.m_chatBuffer.Skip(from).ToList();
        }

        /// <summary>A placed copy of a built piece, as the game's spawn command places it.</summary>
        public static GameObject Spawn(string prefab, Vector3 at, float yaw = 0f)
        {
            Start();
            GameObject p = ZNetScene.instance.GetPrefab(prefab);
            Assert.NotNull(p);
            GameObject placed = UnityEngine.Object.Instantiate(p, at, Quaternion.Euler(0f, yaw, 0f));
            s_placed.Add(placed);
            return placed;
        }

        private static readonly List<GameObject> s_placed = new List<GameObject>();

        /// <summary>Removes what the tests placed, so the next test starts from the empty world.</summary>
        public static void Clear()
        {
            foreach (GameObject go in s_placed) UnityEngine.Object.Destroy(go);
            s_placed.Clear();
            foreach (Piece p in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
                if (p.transform.parent == null && p.gameObject.name.EndsWith("(Clone)", StringComparison.Ordinal)) UnityEngine.Object.Destroy(p.gameObject);
            Run("goto 0 1 0 0 0");
        }
    }

    /// <summary>Piece folders in the sidecar format, with box models, made by the tests.</summary>
    public static class Content
    {
        public static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "telnerex-content-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// A piece folder: the sidecar's fields (without braces, or a whole object) plus, unless the
        /// caller gives its own, one wood box part and one box collider.
        /// </summary>
        public static string Piece(string dir, string sidecar, string file = "piece_metadata.json")
        {
            Directory.CreateDirectory(dir);
            string body = sidecar.Trim();
            if (body.StartsWith("{")) body = body.Substring(1, body.Length - 2);
            if (!body.Contains("\"render_parts\""))
                body += ",\"render_parts\":[{\"model\":\"box.obj\",\"material_role\":\"wood\"}]";
            if (!body.Contains("\"box_colliders_blender_z_up\""))
                body += ",\"box_colliders_blender_z_up\":[{\"center\":[0,0,1],\"size\":[2,0.2,2]}]";
            File.WriteAllText(Path.Combine(dir, file), "{" + body.TrimStart(',') + "}");
            Box(Path.Combine(dir, "box.obj"), 1f, 0.1f, 1f, 0f, 0f, 1f);
            return dir;
        }

        /// <summary>An axis-aligned box in the model's Z-up frame: half sizes, then centre.</summary>
        public static void Box(string path, float hx, float hy, float hz, float cx, float cy, float cz)
        {
            var lines = new List<string>();
            for (int i = 0; i < 8; i++)
                lines.Add(FormattableString.Invariant($"v {cx + ((i & 1) == 0 ? -hx : hx)} {cy + ((i & 2) == 0 ? -hy : hy)} {cz + ((i & 4) == 0 ? -hz : hz)}"));
            lines.AddRange(new[] { "f 1 3 4 2", "f 5 6 8 7", "f 1 2 6 5", "f 3 7 8 4", "f 1 5 7 3", "f 2 4 8 6" });
            File.WriteAllLines(path, lines);
        }

        /// <summary>Builds a test folder through the builder's own overload, as Packs does.</summary>
        public static List<GameObject> Build(string root, string prefix)
        {
            Boot.Start();
            return Builder.BuildAll(ObjectDB.instance, ZNetScene.instance, root, prefix);
        }
    }
}
