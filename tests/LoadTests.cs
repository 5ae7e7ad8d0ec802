/*
 * Checks that the loaded plugin has written its settings, built its pieces and registered its
 * console commands, and tests SafePatch.Apply, which applies the patches of a class, warns about
 * each patch whose target method does not exist and returns how many were missing. Two small
 * target classes and their patch classes show one patch declared per method and one declared on
 * the class.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using HarmonyLib;
using TelneRex;
using Xunit;

namespace Tests
{
    [Collection("Game")]
    public class LoadTests
    {
        public LoadTests() { Boot.Start(); }

        [Fact]
        public void LoadedPluginBindsItsSettingsAndAppliesItsPatches()
        {
            Assert.NotNull(Plugin.Instance);
            // The version number in this line must match the one vrh_probe prints.
            Assert.Contains(Boot.Log, kv => kv.Value.StartsWith("TelneRex 0.5.25 loaded (pieces folder: "));
            // Each listed section header, key and range comment must appear somewhere in the
            // generated config file.
            string cfg = File.ReadAllText(Boot.ConfigFile);
            foreach (string line in new[] { "[Build menu]", "HideListedPieces = true", "[Fort]", "EarthFilledSupport = true", "[Docks]", "Weatherproof = true",
                "[Seating]", "SeatLower = 0.2", "# Acceptable value range: From -0.6 to 0.6", "[Materials]", "DumpMaterials = true", "FloorQuarterRotatedOverlap = true" })
                Assert.Contains(line, cfg);
            // The postfixes on ObjectDB.Awake and Terminal.InitTerminal ran: pieces built, commands there.
            Assert.Contains("VRH_rh_wall", Plugin.s_pieces.Keys);
            foreach (string c in new[] { "vrh_capture", "vrh_docks", "vrh_dump", "vrh_mat", "vrh_probe", "vrh_port_survey", "vrh_ships", "vrh_support" })
                Assert.True(Terminal.commands.ContainsKey(c), c);
            // SafePatch warnings end in " is OFF.", so no patch of the plugin may have missed its
            // target.
            Assert.DoesNotContain(Boot.Log, kv => kv.Key == "Warning" && kv.Value.Contains(" is OFF."));
        }

        public static class Target
        {
            /// <summary>
            /// NoInlining keeps the JIT from inlining the call, which would let a caller bypass the
            /// Harmony patch.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static int Answer() { return 1; }
        }

        /// <summary>
        /// One patch names a method that does not exist and one names a real method, so both
        /// outcomes can be seen in a single Apply.
        /// </summary>
        internal static class MixedPatches
        {
            [HarmonyPatch(typeof(Target), "NoSuchMethod"), HarmonyPostfix]
            private static void Gone() { }

            [HarmonyPatch(typeof(Target), "Answer"), HarmonyPostfix]
            private static void Doubled(ref int __result) { __result *= 2; }
        }

        public static class ClassTarget
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static int Answer() { return 1; }
        }

        // The target stands on the class; the method is marked postfix alone.
        [HarmonyPatch(typeof(ClassTarget), "Answer")]
        internal static class ClassLevelPatch
        {
            [HarmonyPostfix]
            private static void Tripled(ref int __result) { __result *= 3; }
        }

        [Fact]
        public void SafePatchReportsAMissingTargetAndAppliesTheRest()
        {
            var warnings = new List<string>();
            // Apply returns 1 for the missing target and passes each warning to the delegate.
            int missing = SafePatch.Apply(new Harmony("tests.safepatch"), typeof(MixedPatches), m => warnings.Add(m), null);
            Assert.Equal(1, missing);
            Assert.Equal("MixedPatches: Target.NoSuchMethod not found (game update?) - Gone is OFF.", Assert.Single(warnings));
            // The missing target did not stop the other patch: 1 doubled gives 2.
            Assert.Equal(2, Target.Answer());
            // The target declared on the class with the postfix marked alone is also found: 0
            // missing, and 1 tripled gives 3.
            Assert.Equal(0, SafePatch.Apply(new Harmony("tests.safepatch"), typeof(ClassLevelPatch), m => warnings.Add(m), null));
            Assert.Equal(3, ClassTarget.Answer());
        }
    }
}
