/*
 * Creates game definitions and adds each to its ContentPacks list, so that it reaches the game
 * with the pack when the game loads content.
 */
using RoR2;
using UnityEngine;

namespace JJBAMod.Modules
{
    internal static class Content
    {
        public static BuffDef CreateAndAddBuff(string buffName, Sprite buffIcon, Color buffColor, bool canStack, bool isDebuff)
        {
            // Created through ScriptableObject.CreateInstance, as Unity requires for
            // ScriptableObject types.
            BuffDef buffDef = ScriptableObject.CreateInstance<BuffDef>();
            buffDef.name = buffName;
            buffDef.iconSprite = buffIcon;
            buffDef.buffColor = buffColor;
            buffDef.canStack = canStack;
            buffDef.isDebuff = isDebuff;
            // Nothing checks for an earlier def of the same name, so two calls with one name list
            // two buffs.
            ContentPacks.buffDefs.Add(buffDef);
            return buffDef;
        }

        public static NetworkSoundEventDef CreateAndAddNetworkSoundEventDef(string eventName)
        {
            NetworkSoundEventDef soundDef = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
            soundDef.name = eventName;
            // One string serves as both the asset name and the event that is played.
            soundDef.eventName = eventName;
            ContentPacks.networkSoundEventDefs.Add(soundDef);
            return soundDef;
        }

        public static EffectDef CreateAndAddEffectDef(GameObject effectPrefab)
        {
            // Asset.LoadEffect calls this after adding the EffectComponent, VFXAttributes and
            // timer, so the prefab already carries them when it is wrapped.
            EffectDef effectDef = new EffectDef(effectPrefab);
            ContentPacks.effectDefs.Add(effectDef);
            return effectDef;
        }
    }
}
