/*
 * Writes the plugin's log lines through the BepInEx logger that JJBAPlugin.Awake hands to Init.
 */
using BepInEx.Logging;

namespace JJBAMod.Modules
{
    internal static class Log
    {
        static ManualLogSource logSource;

        public static void Init(ManualLogSource source) => logSource = source;

        public static void Info(object data) => logSource.LogInfo(data);
        public static void Message(object data) => logSource.LogMessage(data);
        public static void Warning(object data) => logSource.LogWarning(data);
        public static void Error(object data) => logSource.LogError(data);
    }
}
