/*
 * Sets up the shared stand meter: Init creates the buffs, sounds and text once and hooks the
 * damage, kill and stat events. Incoming server-side damage on a StandUser body is either passed
 * through AbsorbDamage or, while the stand is broken, multiplied. Hits from a user's primary or
 * secondary skills refill the meter, and so do its kills. Definitions live in a keyed registry
 * shared by Register, Get and AddStandUser. Bodies with the break buff are slowed.
 */
using R2API;
using RoR2;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace JJBAMod.Modules.Stands;

public static class Stands
{
    public static BuffDef gaugeBuff;
    public static BuffDef standBreakBuff;
    public static NetworkSoundEventDef standBreakSound;
    public static NetworkSoundEventDef standRecoverSound;

    private static bool initialized = false;
    private static readonly Dictionary<string, StandDefinition> definitions = new Dictionary<string, StandDefinition>();

    public const float gaugeOnPrimaryHit = 3f;
    public const float gaugeOnSecondaryHit = 4f;

    public static void Init()
    {
        // The guard stops repeated calls from creating duplicate content or attaching every hook
        // twice.
        if (initialized)
        {
            return;
        }
        initialized = true;

        gaugeBuff = Content.CreateAndAddBuff("JJBAStandGauge", null, Color.white, true, false);
        // The gauge buff is hidden, so it never shows an icon on the HUD.
        gaugeBuff.isHidden = true;

        var pulverizedBuff = LegacyResourcesAPI.Load<BuffDef>("BuffDefs/Pulverized");
        standBreakBuff = Content.CreateAndAddBuff("JJBAStandBreak",
            pulverizedBuff ? pulverizedBuff.iconSprite : null,
            new Color(0.85f, 0.2f, 0.25f),
            false, true);

        standBreakSound = Content.CreateAndAddNetworkSoundEventDef("Play_item_proc_armorReduction_shatter");
        standRecoverSound = Content.CreateAndAddNetworkSoundEventDef("Play_UI_cooldownRefresh");

        Language.Add("JJBA_STAND_BREAK", "STAND BREAK");
        Language.Add("KEYWORD_JJBA_STAND", "<style=cKeywordName>Stand</style><style=cSub>Stand attacks spend the <style=cIsUtility>stand meter</style>, which refills over time and on kills. While your stand is out it takes <style=cIsHealing>half the damage</style> aimed at you, draining the meter. At zero your stand <style=cDeath>breaks</style>: stand skills are locked, you are <style=cIsDamage>slowed</style> and take <style=cIsDamage>50% more damage</style> until it recovers.</style>");

        StandHud.Init();

        On.RoR2.HealthComponent.TakeDamageProcess += HealthComponent_TakeDamageProcess;
        GlobalEventManager.onCharacterDeathGlobal += GlobalEventManager_onCharacterDeathGlobal;
        GlobalEventManager.onServerDamageDealt += GlobalEventManager_onServerDamageDealt;
        RecalculateStatsAPI.GetStatCoefficients += RecalculateStatsAPI_GetStatCoefficients;
    }

    public static void Register(string key, StandDefinition definition)
    {
        // Registering an existing key replaces the earlier definition.
        definitions[key] = definition;
    }

    public static StandDefinition Get(string key)
    {
        // Null or unknown keys return null instead of throwing.
        return key != null && definitions.TryGetValue(key, out var definition) ? definition : null;
    }

    public static StandUser AddStandUser(GameObject bodyPrefab, string key, StandDefinition definition)
    {
        Register(key, definition);
        // The component goes on the prefab, so every body spawned from it carries the key.
        var user = bodyPrefab.AddComponent<StandUser>();
        user.standKey = key;
        return user;
    }

    private static void HealthComponent_TakeDamageProcess(On.RoR2.HealthComponent.orig_TakeDamageProcess orig, HealthComponent self, DamageInfo damageInfo)
    {
        // Only server-side, positive, unrejected damage is changed; everything else reaches the
        // original method untouched.
        if (NetworkServer.active && self && self.body && damageInfo != null && !damageInfo.rejected && damageInfo.damage > 0f)
        {
            var user = self.body.GetComponent<StandUser>();
            if (user && !IsIgnoredDamage(self, damageInfo))
            {
                if (user.IsBroken)
                {
                    // While broken, the hit is scaled up by the definition's multiplier instead of
                    // being absorbed.
                    damageInfo.damage *= user.definition.breakDamageTakenMultiplier;
                }
                else
                {
                    // Otherwise AbsorbDamage decides how much of the hit still reaches health.
                    damageInfo.damage = user.AbsorbDamage(damageInfo.damage);
                }
            }
        }

        // orig always runs, so the hit is applied whether or not a stand changed it.
        orig(self, damageInfo);
    }

    /// <summary>
    /// Damage to invincible or immune bodies bypasses the stand, and so do area-of-effect hits.
    /// </summary>
    private static bool IsIgnoredDamage(HealthComponent self, DamageInfo damageInfo)
    {
        if (self.godMode || self.body.HasBuff(RoR2Content.Buffs.HiddenInvincibility) || self.body.HasBuff(RoR2Content.Buffs.Immune))
        {
            return true;
        }
        if ((damageInfo.damageType.damageType & DamageType.AOE) != 0)
        {
            return true;
        }
        return false;
    }

    private static void GlobalEventManager_onServerDamageDealt(DamageReport report)
    {
        // Damage without an attacker, and self-damage, never refill the meter.
        if (!report.attackerBody || report.attackerBody == report.victimBody)
        {
            return;
        }

        var user = report.attackerBody.GetComponent<StandUser>();
        if (!user)
        {
            return;
        }

        var source = report.damageInfo.damageType.damageSource;
        // Primary wins when a source has both flags; a primary hit restores 3 and a secondary hit
        // restores 4.
        if ((source & DamageSource.Primary) != 0)
        {
            user.Restore(gaugeOnPrimaryHit);
        }
        else if ((source & DamageSource.Secondary) != 0)
        {
            user.Restore(gaugeOnSecondaryHit);
        }
    }

    private static void GlobalEventManager_onCharacterDeathGlobal(DamageReport report)
    {
        // Kill refills run only on the server and use the attacker's own definition amount.
        if (!NetworkServer.active || !report.attackerBody)
        {
            return;
        }

        var user = report.attackerBody.GetComponent<StandUser>();
        if (user)
        {
            user.Restore(user.definition.gaugeOnKill);
        }
    }

    private static void RecalculateStatsAPI_GetStatCoefficients(CharacterBody sender, RecalculateStatsAPI.StatHookEventArgs args)
    {
        if (!sender.HasBuff(standBreakBuff))
        {
            return;
        }
        var user = sender.GetComponent<StandUser>();
        // Bodies with the break buff but no StandUser fall back to a 0.7 speed multiplier.
        float slow = user ? user.definition.breakMoveSpeedMultiplier : 0.7f;
        // A zero or negative multiplier is skipped, because 1/slow would be undefined or negative.
        if (slow > 0f)
        {
            // Turns a speed multiplier into a reduction term: for 0.7, 1/0.7 - 1 ≈ 0.43. Speed
            // divided by 1.43 is then 70% of normal.
            args.moveSpeedReductionMultAdd += 1f / slow - 1f;
        }
    }
}
