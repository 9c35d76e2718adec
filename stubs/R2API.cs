// Stand-in for R2API (no R2API here): inert prefab clones under an inactive holder, the stat hook event, and the network compatibility attribute.
using System;
using RoR2;
using UnityEngine;

namespace R2API
{
    public static class PrefabAPI
    {
        static GameObject holder;
        // One shared inactive object; everything under it is inactive in hierarchy, so prefab copies never wake or tick.
        internal static Transform Holder
        {
            get
            {
                if (!holder) { holder = new GameObject("PrefabHolder"); holder.SetActive(false); }
                return holder.transform;
            }
        }
        public static GameObject InstantiateClone(this GameObject g, string nameToSet, bool registerNetwork = true)
        {
            GameObject copy = UnityEngine.Object.Instantiate(g, Holder, false);
            copy.name = nameToSet;
            return copy;
        }
    }

    public static class RecalculateStatsAPI
    {
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;

        public class StatHookEventArgs
        {
            public float baseHealthAdd, healthMultAdd;
            public float baseMoveSpeedAdd, moveSpeedMultAdd, moveSpeedReductionMultAdd;
            public float baseDamageAdd, damageMultAdd;
            public float baseAttackSpeedAdd, attackSpeedMultAdd, attackSpeedReductionMultAdd;
            public float critAdd, armorAdd, armorMultAdd;
        }

        // Each handler runs on its own, as R2API does, so one throwing handler does not stop the others.
        internal static StatHookEventArgs Collect(CharacterBody body)
        {
            var args = new StatHookEventArgs();
            if (GetStatCoefficients != null)
                foreach (StatHookEventHandler h in GetStatCoefficients.GetInvocationList())
                    try { h(body, args); } catch (Exception e) { Debug.LogError(e); }
            return args;
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public CompatibilityLevel CompatibilityLevel { get; }
        public VersionStrictness VersionStrictness { get; }
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness versionStrictness = VersionStrictness.EveryoneNeedSameModVersion)
        { CompatibilityLevel = compatibility; VersionStrictness = versionStrictness; }
    }
}
