// Stand-in for BepInEx's logging (no BepInEx on this machine): a named source that prints one
// line per call to the console, and an event tests can listen on.
using System;

namespace BepInEx.Logging
{
    /// Raised once for every line any ManualLogSource writes.
    public static class Logger
    {
        /// (level, text): level without padding ("Info", "Warning", ...), text as logged.
        public static event Action<string, string> Logged;

        internal static void Raise(string level, string text)
        {
            Logged?.Invoke(level, text);
        }
    }

    /// A log source: each call prints "[Level  :Source] text" on Console.Out (level padded to 7
    /// on the right, as in "[Info   :TelneRex]").
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName ?? "";
        }

        public void LogError(object data) { Write("Error", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogInfo(object data) { Write("Info", data); }

        private void Write(string level, object data)
        {
            string text = data == null ? "null" : data.ToString();
            Console.Out.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + text);
            Logger.Raise(level, text);
        }
    }
}
