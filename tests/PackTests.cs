/*
 * Tests content packs, folders beside the plugin holding a vrh_pack.json: how Packs.Find reads and
 * rejects them, how their pieces are built with a name prefix and registered, and how they are
 * added to their tool's piece table. A pack whose table does not exist yet is added on a later
 * ObjectDB copy, and only once. Messages are read back from Boot.Log by level or caught with
 * Boot.Logged.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TelneRex;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("Game")]
    public class PackTests
    {
        public PackTests() { Boot.Start(); }

        private static PieceTable HammerTable()
        {
            // The piece table that the Hammer item builds from.
            return ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        }

        private static GameObject PackPiece(string name)
        {
            // Returns null when no pack piece has that name, and throws if two do.
            return Packs.Pieces.SingleOrDefault(p => p.name == name);
        }

        private static List<string> Lines(string level)
        {
            // The lock is held while ToList copies the matching messages out of the shared log.
            lock (Boot.Log) return Boot.Log.Where(kv => kv.Key == level).Select(kv => kv.Value).ToList();
        }

        [Fact]
        public void PacksBesideThePluginAreBuiltWithTheirPrefixAndAddedToTheirTables()
        {
            string plugins = BepInEx.Paths.PluginPath;
            // Each piece name is its pack's prefix plus the piece's own name, for example PK_ +
            // pk_block.
            Assert.Equal(new[] { "PK_pk_block", "LT_lt_block", "TT_tt_block" }, Packs.Pieces.Select(p => p.name).ToArray());
            PieceTable hammer = HammerTable();
            Assert.Contains(PackPiece("PK_pk_block"), hammer.m_pieces);
            Assert.Contains(PackPiece("TT_tt_block"), hammer.m_pieces);
            // The Later pack's table does not exist yet, so its piece is built but not added to
            // the Hammer.
            Assert.DoesNotContain(hammer.m_pieces, p => p.name == "LT_lt_block");
            foreach (GameObject p in Packs.Pieces)
            {
                // Every pack piece is also registered in ZNetScene under its own name.
                Assert.Same(p, ZNetScene.instance.GetPrefab(p.name));
                Assert.NotNull(p.GetComponent<Piece>());
            }

            List<string> notes = Lines("Info");
            Assert.Contains("TelneRex: content pack Good: 1 pieces built from " + Path.Combine(plugins, "good") + " for the Hammer.", notes);
            Assert.Contains("TelneRex: content pack Good: 1 pieces added to _HammerPieceTable.", notes);
            Assert.Contains("TelneRex: content pack ToolTable: 1 pieces built from " + Path.Combine(plugins, "tooltable") + " for table Hammer.", notes);
            Assert.Contains("TelneRex: content pack ToolTable: 1 pieces added to _HammerPieceTable.", notes);
            // A missing table is logged as info and retried, not treated as a failure.
            Assert.Contains("TelneRex: content pack Later: table _LaterPieceTable not there yet (retrying).", notes);
            // The Clash pack builds nothing because its only piece would reuse an existing name.
            Assert.Contains("TelneRex: content pack Clash: 0 pieces built from " + Path.Combine(plugins, "z_clash") + " for the Hammer.", notes);
            // The escape and broken packs must produce no info lines, only the warnings checked
            // below.
            Assert.DoesNotContain(notes, n => n.StartsWith("TelneRex: content pack Escape") || n.StartsWith("TelneRex: content pack broken"));

            List<string> warnings = Lines("Warning");
            Assert.Contains("TelneRex: content pack Clash: VRH_rh_wall already exists - skipped.", warnings);
            // This pack's pieces path leaves the pack folder and is refused.
            Assert.Contains("TelneRex: " + Path.Combine(plugins, "escape", "vrh_pack.json") + ": pieces must be a folder inside the pack.", warnings);
            Assert.Contains("TelneRex: " + Path.Combine(plugins, "broken", "vrh_pack.json") + ": not a JSON object.", warnings);
            // The plugin's own wall is not replaced by the clashing pack: it is the registered
            // prefab and appears once on the Hammer.
            GameObject own = Plugin.s_pieces["VRH_rh_wall"];
            Assert.Same(own, ZNetScene.instance.GetPrefab("VRH_rh_wall"));
            Assert.Single(hammer.m_pieces, p => p.name == "VRH_rh_wall");
            Assert.Contains(own, hammer.m_pieces);
        }

        [Fact]
        public void FindReadsPackFilesAndRefusesPathsLeavingThePack()
        {
            string plugins = BepInEx.Paths.PluginPath;
            var made = new List<string>();
            // Writes a vrh_pack.json into a new folder under the plugins folder and records the
            // folder so finally can delete it.
            System.Action<string, string> pack = (dir, json) =>
            {
                string d = Path.Combine(plugins, dir);
                made.Add(d);
                Directory.CreateDirectory(d);
                File.WriteAllText(Path.Combine(d, "vrh_pack.json"), json);
            };
            try
            {
                pack("t_bare", "{}");
                // Nested two levels deep; Find still finds it.
                pack(Path.Combine("t_nest", "inner"), "{\"name\":\"Inner\",\"pieces\":\"sub/set\",\"table\":\"_T\",\"prefix\":\"IN_\"}");
                // An absolute path outside the pack; backslashes are doubled so that a Windows
                // path stays valid inside the JSON string.
                pack("t_rooted", "{\"pieces\":\"" + Path.Combine(Path.GetTempPath(), "x").Replace("\\", "\\\\") + "\"}");
                // A name that merely contains ".." is refused as well.
                pack("t_dots", "{\"pieces\":\"a..b\"}");
                // Truncated JSON, which fails to parse.
                pack("t_bad", "{\"name\": ");
                List<Packs.Pack> found = null;
                // Boot.Logged returns the lines logged while the action ran.
                List<string> logged = Boot.Logged(() => found = Packs.Find());

                // Only the readable packs are returned, in this order; the three refused t_ packs
                // are left out.
                Assert.Equal(new[] { "Good", "Later", "ToolTable", "t_bare", "Inner", "Clash" }, found.Select(p => p.Name).ToArray());
                Packs.Pack bare = found.Single(p => p.Name == "t_bare");
                Assert.Equal(Path.Combine(plugins, "t_bare"), bare.Dir);
                // An empty object defaults to the folder name, a "pieces" subfolder and empty
                // table and prefix.
                Assert.Equal(new[] { "pieces", "", "" }, new[] { bare.Pieces, bare.Table, bare.Prefix });
                Packs.Pack inner = found.Single(p => p.Name == "Inner");
                Assert.Equal(Path.Combine(plugins, "t_nest", "inner"), inner.Dir);
                Assert.Equal(new[] { "sub/set", "_T", "IN_" }, new[] { inner.Pieces, inner.Table, inner.Prefix });

                string refused = ": pieces must be a folder inside the pack.";
                Assert.Contains("TelneRex: " + Path.Combine(plugins, "t_rooted", "vrh_pack.json") + refused, logged);
                Assert.Contains("TelneRex: " + Path.Combine(plugins, "t_dots", "vrh_pack.json") + refused, logged);
                // The parse error is logged under the file's path with a different message than
                // the folder refusal.
                Assert.Contains(logged, l => l.StartsWith("TelneRex: " + Path.Combine(plugins, "t_bad", "vrh_pack.json") + ": ") && !l.EndsWith(refused));
                // Five lines in all, three of them for the t_ packs written here.
                Assert.Equal(5, logged.Count);
            }
            finally
            {
                foreach (string d in made) Directory.Delete(d, true);
                // made holds t_nest/inner, not t_nest itself, so the outer folder is removed here.
                Directory.Delete(Path.Combine(plugins, "t_nest"), true);
            }
        }

        [Fact]
        public void PackForATableNotThereYetLandsOnALaterObjectDBWake()
        {
            GameObject lt = PackPiece("LT_lt_block");
            Assert.NotNull(lt);
            // A tool item whose build table carries the name the Later pack waits for.
            GameObject tool = new GameObject("LaterTool");
            GameObject tableObject = new GameObject("_LaterPieceTable");
            PieceTable table = tableObject.AddComponent<PieceTable>();
            tool.AddComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
            GameObject menu = new GameObject("_MenuObjectDB");
            // Deactivated before the ObjectDB component is added, so Unity does not run that
            // component's Awake.
            menu.SetActive(false);
            ObjectDB other = menu.AddComponent<ObjectDB>();
            try
            {
                // The other database holds every live item plus the new tool.
                other.m_items = new List<GameObject>(ObjectDB.instance.m_items) { tool };
                // Copying the other database into the live ObjectDB is what lets the waiting pack
                // find its table.
                List<string> logged = Boot.Logged(() => ObjectDB.instance.CopyOtherDB(other));
                Assert.Equal(new[] { lt }, table.m_pieces.ToArray());
                Assert.Contains("TelneRex: content pack Later: 1 pieces added to _LaterPieceTable.", logged);
                // The piece goes only to its own table.
                Assert.DoesNotContain(lt, HammerTable().m_pieces);

                // A second copy adds nothing more and logs no pack message, so the piece lands
                // once.
                logged = Boot.Logged(() => ObjectDB.instance.CopyOtherDB(other));
                Assert.Single(table.m_pieces);
                Assert.DoesNotContain(logged, l => l.Contains("content pack"));
            }
            finally
            {
                // The tool is taken back out of the live item list before the objects are
                // destroyed.
                ObjectDB.instance.m_items.Remove(tool);
                Object.Destroy(menu);
                Object.Destroy(tool);
                Object.Destroy(tableObject);
            }
        }
    }
}
