/*
 * Readies the display prefabs that item display rules draw on: every follower prefab in the rule
 * sets of the game's bodies, by name. LazyInit gathers them once, and DisposeWhenDone lets them go
 * when the displays are set.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace JJBAMod.Modules
{
    public static class ItemDisplays
    {
        public static Dictionary<string, GameObject> itemDisplayPrefabs;

        public static void LazyInit()
        {
            if (itemDisplayPrefabs != null) return;
            itemDisplayPrefabs = new Dictionary<string, GameObject>();
            foreach (GameObject body in BodyCatalog.bodyPrefabs)
            {
                CharacterModel model = body ? body.GetComponentInChildren<CharacterModel>(true) : null;
                if (!model || !model.itemDisplayRuleSet) continue;
                foreach (ItemDisplayRuleSet.KeyAssetRuleGroup group in model.itemDisplayRuleSet.keyAssetRuleGroups)
                    foreach (ItemDisplayRule rule in group.displayRuleGroup.rules ?? new ItemDisplayRule[0])
                        if (rule.followerPrefab) itemDisplayPrefabs[rule.followerPrefab.name] = rule.followerPrefab;
            }
        }

        public static void DisposeWhenDone() => itemDisplayPrefabs = null;
    }
}
