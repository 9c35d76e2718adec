/*
 * Gathers game content into one RoR2 content pack. Other modules fill the shared static lists.
 * Initialize subscribes to ContentManager.collectContentPackProviders, and when the game collects
 * providers this instance adds itself. The game then calls LoadStaticContentAsync, which copies
 * every list into the pack, GenerateContentPackAsync, which copies the pack into the game's
 * output, and FinalizeAsync. Anything added to the lists after LoadStaticContentAsync has run is
 * left out of the pack.
 */
using R2API;
using RoR2;
using RoR2.Skills;
using RoR2.ContentManagement;
using System.Collections.Generic;
using System;
using UnityEngine.AddressableAssets;

using System.Collections;
using UnityEngine;
using BepInEx;

namespace JJBAMod.Modules
{
    internal class ContentPacks : IContentPackProvider
    {
        /// <summary>
        /// The pack is filled once, in LoadStaticContentAsync, and later copied out; it is never
        /// handed to the game directly.
        /// </summary>
        internal ContentPack contentPack = new ContentPack();

        /// <summary>
        /// The pack identifier is the plugin's unique ID.
        /// </summary>
        public string identifier => JJBAPlugin.MODUID;

        /// <summary>
        /// These lists are static, so every module adds to the same collections whatever instance
        /// exists; duplicates are not filtered here.
        /// </summary>
        public static List<GameObject> bodyPrefabs = new List<GameObject>();
        public static List<GameObject> masterPrefabs = new List<GameObject>();
        public static List<GameObject> projectilePrefabs = new List<GameObject>();
        public static List<SurvivorDef> survivorDefs = new List<SurvivorDef>();
        public static List<UnlockableDef> unlockableDefs = new List<UnlockableDef>();
        public static List<SkillFamily> skillFamilies = new List<SkillFamily>();
        public static List<SkillDef> skillDefs = new List<SkillDef>();
        public static List<Type> entityStates = new List<Type>();
        public static List<BuffDef> buffDefs = new List<BuffDef>();
        public static List<EffectDef> effectDefs = new List<EffectDef>();
        public static List<NetworkSoundEventDef> networkSoundEventDefs = new List<NetworkSoundEventDef>();

        public void Initialize()
        {
            // Only subscribes here; nothing is read from the lists until the game starts loading.
            ContentManager.collectContentPackProviders += ContentManager_collectContentPackProviders;
        }

        private void ContentManager_collectContentPackProviders(ContentManager.AddContentPackProviderDelegate addContentPackProvider)
        {
            addContentPackProvider(this);
        }

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            contentPack.identifier = identifier;

            // ToArray takes a snapshot of each list at this moment, so later additions to a list
            // do not reach the pack.
            contentPack.bodyPrefabs.Add(bodyPrefabs.ToArray());
            contentPack.masterPrefabs.Add(masterPrefabs.ToArray());
            contentPack.projectilePrefabs.Add(projectilePrefabs.ToArray());
            contentPack.survivorDefs.Add(survivorDefs.ToArray());
            contentPack.unlockableDefs.Add(unlockableDefs.ToArray());
            contentPack.skillDefs.Add(skillDefs.ToArray());
            contentPack.skillFamilies.Add(skillFamilies.ToArray());
            contentPack.entityStateTypes.Add(entityStates.ToArray());
            contentPack.buffDefs.Add(buffDefs.ToArray());
            contentPack.effectDefs.Add(effectDefs.ToArray());
            contentPack.networkSoundEventDefs.Add(networkSoundEventDefs.ToArray());

            // All the work is done synchronously, so progress is reported as complete and the
            // coroutine ends without yielding a frame.
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            // This copies the pack built during static loading into the game's output rather than
            // rebuilding it.
            ContentPack.Copy(contentPack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            // There is nothing to finalize, so this step completes at once.
            args.ReportProgress(1f);
            yield break;
        }
    }
}
