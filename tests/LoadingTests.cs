// J1 to J5: loading the plug-in, Safely, the content pack, the sound banks and the shared effects.
using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HostStubs;
using JJBAMod.Modules;
using JJBAMod.Modules.Stands;
using RoR2;
using RoR2.ContentManagement;
using RoR2.UI;
using UnityEngine;
using Xunit;

namespace JJBAMod.Tests
{
    /// <summary>
    /// Relies on the one load done by Game.Start and checks what it left in the catalogs, the
    /// config file and the log.
    /// </summary>
    public class LoadingTests
    {
        public LoadingTests() => Game.Start();

        [Fact]
        public void PluginLoadsWritesItsKeysAndSetsUpTheHud()
        {
            Assert.Same(Game.Plugin, JJBAPlugin.instance);
            // Folder reports the directory the plug-in's files were copied into.
            Assert.Equal(Game.PluginFolder, JJBAPlugin.Folder);
            string config = File.ReadAllText(Game.ConfigPath);
            Assert.Contains("[Controls]", config);
            // The three key entries are written under a Controls section with defaults G, X and T.
            Assert.Contains("## Key for each stand's unique special, like The World's road roller\n# Setting type: KeyboardShortcut\n# Default value: G\nStand Special Keybind = G", config);
            Assert.Contains("## Key for ultimates like Kira's Bites the Dust\n# Setting type: KeyboardShortcut\n# Default value: X\nUltimate Keybind = X", config);
            Assert.Contains("## Key for heat attacks like Dio's road roller\n# Setting type: KeyboardShortcut\n# Default value: T\nHeat Attack Keybind = T", config);

            // Tokens the plug-in registers resolve through the game's language lookup.
            Assert.Equal("STAND BREAK", RoR2.Language.GetString("JJBA_STAND_BREAK"));
            Assert.StartsWith("<style=cKeywordName>Stand</style>", RoR2.Language.GetString("KEYWORD_JJBA_STAND"));

            // A newly created HUD already carries the stand HUD, the layout and three extra skill
            // HUDs, indexed 0, 1 and 2 in order.
            HUD hud = HUD.Create();
            Assert.NotNull(hud.GetComponent<StandHud>());
            Assert.NotNull(hud.GetComponent<HudLayout>());
            Assert.Equal(new[] { 0, 1, 2 }, hud.GetComponents<ExtraSkillHud>().Select(h => h.index));
            UnityEngine.Object.Destroy(hud.gameObject);

            Assert.Contains(ContentManager.allLoadedContentPacks, pack => pack.identifier == JJBAPlugin.MODUID);
        }

        [Fact]
        public void SafelyLogsAFailingCharacterAndGoesOn()
        {
            bool next = false;
            // Safely catches the exception, logs it with this prefix, and returns, so the next
            // call still runs.
            JJBAPlugin.Safely(() => throw new InvalidOperationException("no model"));
            JJBAPlugin.Safely(() => next = true);
            Assert.StartsWith("[Error  : JJBACore] a character failed to load: System.InvalidOperationException: no model", Game.LastLog("a character failed"));
            Assert.True(next);
        }

        [Fact]
        public void ContentReachesTheCatalogsBeforeTheLoadOnly()
        {
            BuffDef gauge = BuffCatalog.GetBuffDef(BuffCatalog.FindBuffIndex("JJBAStandGauge"));
            Assert.Same(Stands.gaugeBuff, gauge);
            // The gauge buff is hidden and stacks; the break buff is a debuff that does not stack.
            Assert.True(gauge.isHidden && gauge.canStack && !gauge.isDebuff);
            BuffDef broken = BuffCatalog.GetBuffDef(Stands.standBreakBuff.buffIndex);
            Assert.Same(Stands.standBreakBuff, broken);
            Assert.True(broken.isDebuff && !broken.canStack);
            Assert.Equal("Play_item_proc_armorReduction_shatter", NetworkSoundEventCatalog.GetEventNameFromNetworkIndex(Stands.standBreakSound.index));
            Assert.Equal("Play_UI_cooldownRefresh", NetworkSoundEventCatalog.GetEventNameFromNetworkIndex(Stands.standRecoverSound.index));
            Assert.Equal(SharedEffects.bitesTheDustExplosionEffect, EffectCatalog.GetEffectDef(EffectCatalog.FindEffectIndexFromPrefab(SharedEffects.bitesTheDustExplosionEffect)).prefab);
            // The test body added by Game.AddOn is found by name.
            Assert.Same(Game.StandUserPrefab, BodyCatalog.GetBodyPrefab(BodyCatalog.FindBodyIndex("TestStandUserBody")));
            Assert.Contains(Game.Special, ContentManager.allLoadedContentPacks.Single(p => p.identifier == JJBAPlugin.MODUID).skillDefs);

            // A buff added after the first load gets no index and can't be found by name, even
            // after a second RoR2Application.Load. It is removed from the list again so later
            // tests don't see it.
            BuffDef late = ScriptableObject.CreateInstance<BuffDef>();
            late.name = "AddedAfterTheLoad";
            ContentPacks.buffDefs.Add(late);
            RoR2Application.Load();
            ContentPacks.buffDefs.Remove(late);
            Assert.Equal(BuffIndex.None, late.buffIndex);
            Assert.Equal(-1, (int)BuffCatalog.FindBuffIndex("AddedAfterTheLoad"));
        }

        [Fact]
        public void SoundBankLoadsByItsHeaderOrIsReported()
        {
            // The bank in the plug-in folder was read at the first load, logged with its size and
            // id, and registered with the sound engine under that id.
            Assert.Contains("[Info   : JJBACore] loaded JJBACore.bnk (0 KB, id 2761431257)", Logger.Lines);
            Assert.Contains(2761431257u, AkSoundEngine.LoadedBanks);
            Assert.True(SoundBanks.loaded);

            // One folder has no bank and one has a file that isn't a bank. The next load reports
            // each: a warning for the missing bank and an error carrying the engine's result for
            // the other.
            string empty = Directory.CreateDirectory(Path.Combine(Game.Root, "nobank")).FullName;
            string junk = Directory.CreateDirectory(Path.Combine(Game.Root, "junkbank")).FullName;
            File.WriteAllText(Path.Combine(junk, "JJBACore.bnk"), "not a bank");
            SoundBanks.Add(empty, "JJBACore.bnk");
            SoundBanks.Add(junk, "JJBACore.bnk");
            RoR2Application.Load();
            Assert.Contains("[Warning: JJBACore] no JJBACore.bnk, its sounds will be missing", Logger.Lines);
            Assert.Contains("[Error  : JJBACore] couldn't load JJBACore.bnk: AK_InvalidFile", Logger.Lines);
        }

        [Fact]
        public void SharedEffectsComeFromTheBundle()
        {
            // Both punch effects need an EffectComponent and an entry in the effect catalog.
            foreach (GameObject effect in new[] { SharedEffects.punchSwingEffect, SharedEffects.punchHitImpactEffect })
            {
                Assert.NotNull(effect.GetComponent<EffectComponent>());
                Assert.NotEqual(EffectIndex.Invalid, EffectCatalog.FindEffectIndexFromPrefab(effect));
            }
            // The swing effect keeps its bundle name and parents itself to the referenced
            // transform.
            Assert.Equal("HenrySwordSwingEffect", SharedEffects.punchSwingEffect.name);
            Assert.True(SharedEffects.punchSwingEffect.GetComponent<EffectComponent>().parentToReferencedTransform);

            GameObject explosion = SharedEffects.bitesTheDustExplosionEffect;
            EffectComponent component = explosion.GetComponent<EffectComponent>();
            Assert.True(component.applyScale);
            Assert.Equal("Play_engi_M2_explo", component.soundName);
            VFXAttributes vfx = explosion.GetComponent<VFXAttributes>();
            Assert.Equal(VFXAttributes.VFXPriority.Always, vfx.vfxPriority);
            Assert.Equal(VFXAttributes.VFXIntensity.High, vfx.vfxIntensity);
            Assert.Equal(1.4f, explosion.GetComponent<DestroyOnTimer>().duration);
            // A 4 by 8 flipbook has 32 cells; on a 512 by 1024 texture each cell is 128 by 128.
            SpriteFlipbook flipbook = explosion.transform.Find("Flipbook").GetComponent<SpriteFlipbook>();
            Assert.Equal((4, 8, 26f, 1.6f), (flipbook.columns, flipbook.rows, flipbook.framesPerSecond, flipbook.size));
            Assert.Equal((512, 1024), (flipbook.texture.width, flipbook.texture.height));
        }

        [Fact]
        public void WithoutTheBundleTheEffectsStayNull()
        {
            // The loaded effects are static and other tests read them, so they are kept here and
            // put back at the end.
            GameObject[] kept = { SharedEffects.punchSwingEffect, SharedEffects.punchHitImpactEffect, SharedEffects.bitesTheDustExplosionEffect };
            SharedEffects.punchSwingEffect = SharedEffects.punchHitImpactEffect = SharedEffects.bitesTheDustExplosionEffect = null;
            // Init given a bundle that doesn't exist leaves all three effects null instead of
            // throwing.
            SharedEffects.Init(Asset.LoadAssetBundle("nosuchbundle"));
            Assert.Null(SharedEffects.punchSwingEffect);
            Assert.Null(SharedEffects.punchHitImpactEffect);
            Assert.Null(SharedEffects.bitesTheDustExplosionEffect);
            (SharedEffects.punchSwingEffect, SharedEffects.punchHitImpactEffect, SharedEffects.bitesTheDustExplosionEffect) = (kept[0], kept[1], kept[2]);
        }
    }
}
