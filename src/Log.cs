/*
 * Forwards warnings and info to a BepInEx log source, dropping them until Source is set.
 */
using BepInEx.Logging;

namespace BriviTo.CoolerMultiplayer {
    internal static class Log {
        internal static ManualLogSource Source;
        internal static void Warn(string s) { if (Source != null) Source.LogWarning(s); }
        internal static void Info(string s) { if (Source != null) Source.LogInfo(s); }
    }
}
