/*
 * SetItemDisplays builds an empty list and lets a subclass fill it between ItemDisplays.LazyInit
 * and DisposeWhenDone. It then replaces the rule set's groups with that list as an array.
 */
using RoR2;
using System.Collections.Generic;

namespace JJBAMod.Modules.Characters
{
    public abstract class ItemDisplaysBase
    {
        protected abstract void SetItemDisplayRules(List<ItemDisplayRuleSet.KeyAssetRuleGroup> itemDisplayRules);

        public void SetItemDisplays(ItemDisplayRuleSet itemDisplayRuleSet)
        {
            List<ItemDisplayRuleSet.KeyAssetRuleGroup> itemDisplayRules = new List<ItemDisplayRuleSet.KeyAssetRuleGroup>();

            ItemDisplays.LazyInit();

            SetItemDisplayRules(itemDisplayRules);

            itemDisplayRuleSet.keyAssetRuleGroups = itemDisplayRules.ToArray();

            ItemDisplays.DisposeWhenDone();
        }
    }
}
