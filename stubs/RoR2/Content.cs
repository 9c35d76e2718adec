// Stand-in for the game's content system (no game here): content pack providers are collected and run, their packs go into the catalogs, then onLoad fires.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }
    public class LoadStaticContentAsyncArgs { public float progress; public void ReportProgress(float value) => progress = value; }
    public class GetContentPackAsyncArgs : LoadStaticContentAsyncArgs { public ContentPack output; }
    public class FinalizeAsyncArgs : LoadStaticContentAsyncArgs { }

    interface IAssetList { IList List { get; } }
    public class NamedAssetCollection<T> : IEnumerable<T>, IAssetList
    {
        readonly List<T> assets = new List<T>();
        IList IAssetList.List => assets;
        public void Add(T[] newAssets) { foreach (T a in newAssets) if (!(a is null) && !assets.Contains(a)) assets.Add(a); }
        public IEnumerator<T> GetEnumerator() => assets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ContentPack
    {
        public string identifier;
        public NamedAssetCollection<GameObject> bodyPrefabs = new(), masterPrefabs = new(), projectilePrefabs = new();
        public NamedAssetCollection<SurvivorDef> survivorDefs = new();
        public NamedAssetCollection<UnlockableDef> unlockableDefs = new();
        public NamedAssetCollection<SkillDef> skillDefs = new();
        public NamedAssetCollection<SkillFamily> skillFamilies = new();
        public NamedAssetCollection<Type> entityStateTypes = new();
        public NamedAssetCollection<BuffDef> buffDefs = new();
        public NamedAssetCollection<EffectDef> effectDefs = new();
        public NamedAssetCollection<NetworkSoundEventDef> networkSoundEventDefs = new();
        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            foreach (var f in typeof(ContentPack).GetFields())
                if (f.GetValue(dest) is IAssetList d) { d.List.Clear(); foreach (object a in (IEnumerable)f.GetValue(src)) d.List.Add(a); }
        }
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider provider);
        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;
        public static ContentPack[] allLoadedContentPacks { get; private set; } = new ContentPack[0];
        public static bool loaded { get; private set; }

        // The game's load, once: the game's own pack, then each collected provider (a taken identifier is refused) runs
        // its three steps phase by phase; a provider that throws is dropped; then every pack's content goes into the catalogs.
        public static void LoadContentPacks()
        {
            if (loaded) return;
            loaded = true;
            var providers = new List<IContentPackProvider> { new RoR2Content() };
            collectContentPackProviders?.Invoke(p => { if (p != null && providers.All(q => q.identifier != p.identifier)) providers.Add(p); else Debug.LogError($"content pack provider {p?.identifier} refused"); });
            var outputs = providers.ToDictionary(p => p, p => new ContentPack { identifier = p.identifier });
            foreach (Func<IContentPackProvider, IEnumerator> step in new Func<IContentPackProvider, IEnumerator>[] {
                p => p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()), p => p.GenerateContentPackAsync(new GetContentPackAsyncArgs { output = outputs[p] }), p => p.FinalizeAsync(new FinalizeAsyncArgs()) })
                foreach (var p in providers.ToArray())
                    try { Drain(step(p)); } catch (Exception e) { providers.Remove(p); Debug.LogError($"content pack {p.identifier} failed to load: {e}"); }
            ContentPack[] packs = allLoadedContentPacks = providers.Select(p => outputs[p]).ToArray();
            T[] All<T>(Func<ContentPack, NamedAssetCollection<T>> of) => packs.SelectMany(of).Where(a => !(a is UnityEngine.Object o) || o).ToArray();
            BuffCatalog.Set(All(p => p.buffDefs));
            EffectCatalog.Set(All(p => p.effectDefs));
            NetworkSoundEventCatalog.Set(All(p => p.networkSoundEventDefs));
            BodyCatalog.Set(All(p => p.bodyPrefabs));
            SkillCatalog.Set(All(p => p.skillDefs), All(p => p.skillFamilies));
        }

        // Runs a coroutine to its end at once; an IEnumerator it yields is run to its end first.
        static void Drain(IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>(new[] { routine });
            while (stack.Count > 0)
                if (!stack.Peek().MoveNext()) stack.Pop();
                else if (stack.Peek().Current is IEnumerator nested) stack.Push(nested);
        }
    }
}

namespace RoR2
{
    public class RoR2Application : MonoBehaviour
    {
        public static event Action onLoad;
        // The stand-in game load: content into the catalogs (first call only), then onLoad fires (every call).
        public static void Load() { ContentManager.LoadContentPacks(); onLoad?.Invoke(); }
    }

    // The game's own content pack, loaded before any mod's.
    public class RoR2Content : IContentPackProvider
    {
        public static class Buffs
        {
            public static BuffDef HiddenInvincibility = Make("bdHiddenInvincibility", false, true), Immune = Make("bdImmune", false, false), Pulverized = Make("bdPulverized", true, false);
            static BuffDef Make(string name, bool isDebuff, bool isHidden) { var b = ScriptableObject.CreateInstance<BuffDef>(); b.name = name; b.isDebuff = isDebuff; b.isHidden = isHidden; return b; }
        }
        public string identifier => "RoR2.BaseContent";
        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) { yield break; }
        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) { args.output.buffDefs.Add(new[] { Buffs.HiddenInvincibility, Buffs.Immune, Buffs.Pulverized }); yield break; }
        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { yield break; }
    }

    public static class LegacyResourcesAPI
    {
        static GameObject indicator;
        /// <summary>
        /// Any path other than the two matched here gives null in this stub, whereas the game's
        /// LegacyResourcesAPI loads whatever asset lies at the given path.
        /// </summary>
        public static T Load<T>(string path) where T : UnityEngine.Object =>
            (path == "BuffDefs/Pulverized" ? RoR2Content.Buffs.Pulverized : path == "Prefabs/HuntressTrackingIndicator" ? (UnityEngine.Object)Indicator() : null) as T;
        // Built once, straight under the inactive prefab holder so it never wakes: a root with a white sprite child.
        static GameObject Indicator()
        {
            if (indicator) return indicator;
            indicator = new GameObject("HuntressTrackingIndicator");
            indicator.transform.SetParent(R2API.PrefabAPI.Holder, false);
            var sprite = new GameObject("Sprite");
            sprite.transform.SetParent(indicator.transform, false);
            sprite.AddComponent<SpriteRenderer>().color = Color.white;
            return indicator;
        }
    }

    public enum BuffIndex { None = -1 }
    public class BuffDef : ScriptableObject
    {
        public Sprite iconSprite;
        public Color buffColor = Color.white;
        public bool canStack, isDebuff, isHidden;
        public BuffIndex buffIndex = BuffIndex.None;
    }
    public static class BuffCatalog
    {
        public static BuffDef[] buffDefs = new BuffDef[0];
        public static int buffCount => buffDefs.Length;
        public static BuffDef GetBuffDef(BuffIndex i) => i >= 0 && (int)i < buffDefs.Length ? buffDefs[(int)i] : null;
        public static BuffIndex FindBuffIndex(string name) => (BuffIndex)Array.FindIndex(buffDefs, b => b.name == name);
        internal static void Set(BuffDef[] all) { buffDefs = all; for (int i = 0; i < all.Length; i++) all[i].buffIndex = (BuffIndex)i; }
    }

    public enum EffectIndex { Invalid = -1 }
    public class EffectDef
    {
        public GameObject prefab;
        public EffectIndex index = EffectIndex.Invalid;
        public string prefabName;
        public EffectDef(GameObject prefab) { this.prefab = prefab; }
    }
    public static class EffectCatalog
    {
        static EffectDef[] defs = new EffectDef[0];
        public static int effectCount => defs.Length;
        public static EffectDef GetEffectDef(EffectIndex i) => i >= 0 && (int)i < defs.Length ? defs[(int)i] : null;
        public static EffectIndex FindEffectIndexFromPrefab(GameObject prefab) => prefab ? (EffectIndex)Array.FindIndex(defs, d => d.prefab == prefab) : EffectIndex.Invalid;
        internal static void Set(EffectDef[] all)
        {
            defs = all.Where(d => d.prefab).ToArray();
            for (int i = 0; i < defs.Length; i++) { defs[i].index = (EffectIndex)i; defs[i].prefabName = defs[i].prefab.name; }
        }
    }

    public enum NetworkSoundEventIndex { Invalid = -1, None = -1 }
    public class NetworkSoundEventDef : ScriptableObject
    {
        public string eventName;
        public NetworkSoundEventIndex index = NetworkSoundEventIndex.Invalid;
    }
    public static class NetworkSoundEventCatalog
    {
        static NetworkSoundEventDef[] defs = new NetworkSoundEventDef[0];
        public static NetworkSoundEventDef GetNetworkSoundEventDef(NetworkSoundEventIndex i) => i >= 0 && (int)i < defs.Length ? defs[(int)i] : null;
        public static string GetEventNameFromNetworkIndex(NetworkSoundEventIndex i) => GetNetworkSoundEventDef(i)?.eventName ?? "";
        internal static void Set(NetworkSoundEventDef[] all) { defs = all; for (int i = 0; i < all.Length; i++) all[i].index = (NetworkSoundEventIndex)i; }
    }

    public enum BodyIndex { None = -1 }
    public static class BodyCatalog
    {
        public static GameObject[] bodyPrefabs = new GameObject[0];
        public static BodyIndex FindBodyIndex(string bodyName) => (BodyIndex)Array.FindIndex(bodyPrefabs, p => p.name == bodyName);
        public static GameObject GetBodyPrefab(BodyIndex i) => i >= 0 && (int)i < bodyPrefabs.Length ? bodyPrefabs[(int)i] : null;
        internal static void Set(GameObject[] all)
        {
            bodyPrefabs = all;
            for (int i = 0; i < all.Length; i++) if (all[i].GetComponent<CharacterBody>() is CharacterBody b) b.bodyIndex = (BodyIndex)i;
        }
    }

    public class SurvivorDef : ScriptableObject { }
    public class UnlockableDef : ScriptableObject { }
    [Serializable] public struct ItemDisplayRule
    {
        public GameObject followerPrefab;
    }
    [Serializable] public struct DisplayRuleGroup { public ItemDisplayRule[] rules; }
    public class ItemDisplayRuleSet : ScriptableObject
    {
        [Serializable] public struct KeyAssetRuleGroup { public DisplayRuleGroup displayRuleGroup; }
        public KeyAssetRuleGroup[] keyAssetRuleGroups = new KeyAssetRuleGroup[0];
    }
}

namespace RoR2.Skills
{
    // Indices are positions in these lists, also put into each def's skillIndex / catalogIndex.
    public static class SkillCatalog
    {
        public static SkillDef[] allSkillDefs = new SkillDef[0];
        public static SkillFamily[] allSkillFamilies = new SkillFamily[0];
        internal static void Set(SkillDef[] defs, SkillFamily[] families)
        {
            allSkillDefs = defs; allSkillFamilies = families;
            for (int i = 0; i < defs.Length; i++) defs[i].skillIndex = i;
            for (int i = 0; i < families.Length; i++) families[i].catalogIndex = i;
        }
    }
}
