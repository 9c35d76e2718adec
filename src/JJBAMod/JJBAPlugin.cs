/*
 * Sets up the whole add-on when the plugin loads. Awake stores the singleton first, because other
 * modules reach the plugin's folder and config file through it. It then starts logging and runs
 * the module inits in a fixed order: language, stands, extra keys, HUD layout, sound banks, asset
 * bundles and shared effects. It registers the content pack provider last. Safely runs a character
 * setup delegate so that one failing character is logged and loading carries on.
 */
using System;
using System.IO;
using R2API.Utils;
using BepInEx.Configuration;
using BepInEx;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using R2API;
using JJBAMod.Modules;
using JJBAMod.Modules.Stands;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using System.IO.Compression;
using RoR2.ContentManagement;
using UnityEngine.AddressableAssets;

namespace JJBAMod
{
    //dependencies
    [BepInDependency("com.bepis.r2api.damagetype", BepInDependency.DependencyFlags.HardDependency)]

    //This attribute is required, and lists metadata for your plugin.
    [BepInPlugin(MODUID, MODNAME, MODVERSION)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]

    public class JJBAPlugin : BaseUnityPlugin
    {
        public const string MODUID = "com.teltelix.JJBACore";
        public const string MODNAME = "JJBACore";
        public const string MODVERSION = "1.0.4";
        public const string DEVELOPER_PREFIX = "TELTELIX";

        public static JJBAPlugin instance;
        public static string Folder => Path.GetDirectoryName(instance.Info.Location);

        void Awake()
        {
            // This must run before the module inits, because Folder and the static initializer of
            // Config.MyConfig both read instance, and ExtraSkills.Init already calls into Config.
            instance = this;
            Log.Init(Logger);

            Modules.Language.Init();
            Stands.Init();
            ExtraSkills.Init();
            HudLayout.Init();

            // Start core sound banks
            SoundBanks.Init();
            // Folder is the directory holding the plugin DLL, so the bank file is expected next to
            // it.
            SoundBanks.Add(Folder, "JJBACore.bnk");

            Asset.AddBundleFolder(Folder);
            SharedEffects.Init(Asset.LoadAssetBundle("jjbacore"));

            // Initialize only subscribes to the provider event, so content that modules add to the
            // ContentPacks lists still gets in if it is added before the game loads static
            // content.
            new ContentPacks().Initialize();
        }

        // Character initialization

        public static void Safely(Action initialize)
        {
            try
            {
                initialize();
            }
            catch (Exception exception)
            {
                // Every exception type is caught and logged, so the caller's next setup step still
                // runs.
                Log.Error($"a character failed to load: {exception}");
            }
        }
    }
}
