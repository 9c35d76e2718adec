/*
 * Binds entries in the plugin's BepInEx config file through wrappers that fill in missing
 * descriptions and add a restart note, and reads keyboard shortcuts from the keyboard. Every
 * binding overload funnels into the min/max BindAndOptions, and that overload is the only one that
 * calls Bind. The first use of this class reads the plugin instance, so JJBAPlugin.Awake has to
 * assign it before any module binds an entry.
 */
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using System.Runtime.CompilerServices;
using UnityEngine;
using RoR2;

namespace JJBAMod.Modules
{
    public static class Config
    {
        /// <summary>
        /// This is read once, when the class is first touched, so it is null-safe only after
        /// JJBAPlugin.instance has been set.
        /// </summary>
        public static ConfigFile MyConfig = JJBAPlugin.instance.Config;

        public static ConfigEntry<bool> CharacterEnableConfig(string section, string characterName, string description = "", bool enabledByDefault = true)
        {
            // Character toggles always pass restartRequired as true, so their text always ends
            // with the restart note.
            if (string.IsNullOrEmpty(description))
                description = $"Set to false to disable this character and as much of its code and content as possible";

            return BindAndOptions(section, "Enable " + characterName, enabledByDefault, description, true);
        }

        #region Wrappers

        public static ConfigEntry<T> BindAndOptions<T>(string section, string name, T defaultValue, string description = "", bool restartRequired = false)
        {
            // Calls without an explicit range get the range 0 to 20.
            return BindAndOptions(section, name, defaultValue, 0f, 20f, description, restartRequired);
        }

        public static ConfigEntry<T> BindAndOptions<T>(string section, string name, T defaultValue, float min, float max, string description = "", bool restartRequired = false)
        {
            // For example, name "Ultimate Keybind" with an empty description and restartRequired
            // true gives the text "Ultimate Keybind (restart required)".
            if (string.IsNullOrEmpty(description))
            {
                description = name;
            }
            if (restartRequired)
            {
                description += " (restart required)";
            }

            // A value already saved in the config file overrides defaultValue, so a changed
            // default only reaches users who have no saved value.
            ConfigEntry<T> entry = MyConfig.Bind(section, name, defaultValue, description);

            Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions");

            return entry;
        }

        public static ConfigEntry<float> BindAndOptionsSlider(string section, string name, float defaultValue, string description, float min = 0f, float max = 20f, bool restartRequired = false)
        {
            return BindAndOptions(section, name, defaultValue, min, max, description, restartRequired);
        }

        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static void TryRegisterOption<T>(ConfigEntry<T> entry, float min, float max, bool restartRequired)
        {
        }
        #endregion Wrappers

        //git keypress getter
        public static bool GetKeyPressed(KeyboardShortcut entry)
        {
            // Every modifier must be held; with no modifiers the check reduces to the main key
            // alone.
            foreach (KeyCode modifier in entry.Modifiers)
                if (!Input.GetKey(modifier))
                    return false;

            // GetKeyDown is true only on the frame the key goes down, so holding the key fires
            // once.
            return Input.GetKeyDown(entry.MainKey);
        }
    }
}
