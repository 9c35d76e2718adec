// J12 to J15: the stand gauge, shielding, refills and the break slow, on a body spawned from an add-on's prefab.
using System;
using System.Collections.Generic;
using System.Linq;
using HostStubs;
using JJBAMod.Modules;
using JJBAMod.Modules.Stands;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace JJBAMod.Tests
{
    /// <summary>
    /// Each test spawns its own user from a shared prefab, and Dispose destroys it, so no gauge
    /// state carries over between tests.
    /// </summary>
    public class GaugeTests : IDisposable
    {
        /// <summary>
        /// Every expected number below is traced from this definition: gauge 80, regen 12/s (6/s
        /// while manifested), a 1 s delay after a hit, half regen for 0.5 s after a spend, a 2 s
        /// break, 5 per kill and fragility 2.
        /// </summary>
        static readonly StandDefinition D = new StandDefinition { maxGauge = 80, regenPerSecond = 12, manifestedRegenPerSecond = 6, regenDelayAfterHit = 1, regenSlowAfterSpend = 0.5f, spendRegenMultiplier = 0.5f, breakDuration = 2, gaugeOnKill = 5, fragility = 2 };
        static GameObject prefab;
        readonly List<GameObject> spawned = new List<GameObject>();

        public GaugeTests()
        {
            Game.Start();
            // xUnit builds a new instance for each test, so the prefab is static and is built only
            // by the first one.
            if (prefab) return;
            prefab = Game.Body("GaugeUserBody", TeamIndex.Player);
            // 100 max health keeps the traces round: the expected values fit 5 shielded points
            // costing 5% of 80, times fragility 2, which is 8.
            prefab.GetComponent<CharacterBody>().baseMaxHealth = 100;
            Stands.AddStandUser(prefab, "GAUGE_TEST", D);
            ExtraSkills.AddStandSpecial(prefab, Game.Special);
        }

        public void Dispose()
        {
            // J12 switches server mode off between its asserts, so it is switched back on before
            // cleanup.
            NetworkServer.active = true;
            spawned.ForEach(g => UnityEngine.Object.Destroy(g));
            // Destroy only takes effect at the end of a frame, hence the two steps before the next
            // test spawns.
            World.Steps(2);
        }

        (StandUser, CharacterBody) Spawn()
        {
            CharacterBody b = Game.Spawn(prefab, Vector3.zero);
            spawned.Add(b.gameObject);
            return (StandUser.Of(b.gameObject), b);
        }

        static void Hit(CharacterBody victim, float damage, GameObject attacker = null, DamageTypeCombo type = default) =>
            victim.healthComponent.TakeDamage(new DamageInfo { damage = damage, attacker = attacker, damageType = type });
        /// <summary>
        /// Half-point tolerance for values read after World.Run, where frame steps don't land
        /// exactly on the requested time.
        /// </summary>
        static void Near(float expected, float actual) => Assert.InRange(actual, expected - 0.5f, expected + 0.5f);
        static string LastSound => AkSoundEngine.Posted.Last().eventName;

        [Fact]
        public void J12_GaugeSpendsBreaksRefillsAndReachesClients()
        {
            var (u, b) = Spawn();
            GenericSkill skill = b.GetComponent<ExtraSkillSlot>().standSpecial;
            Assert.Same(D, u.definition);
            Assert.Equal(80f, u.Gauge);
            // No frame runs between the spend and the read, so the result is exactly 80 - 30.5
            // with no regen mixed in.
            u.Spend(30.5f);
            Assert.Equal(49.5f, u.Gauge);
            // With server mode off the gauge is read as a client sees it, as a whole number: 49.5
            // shows as 50.
            NetworkServer.active = false;
            Assert.Equal(50f, u.Gauge);
            NetworkServer.active = true;

            u.Manifest();
            // Spending the rest while manifested reaches zero, which breaks the stand, unmanifests
            // it and blocks the skill.
            u.Spend(49.5f);
            Assert.True(u.IsBroken && !u.IsManifested && !skill.IsReady());
            Assert.Equal("Play_item_proc_armorReduction_shatter", LastSound);
            // During the 2 s break the gauge refills to 40, half of 80. The extra 0.1 s at 12/s
            // adds about 1.2, which gives 41.
            World.Run(2.1f);
            Assert.False(u.IsBroken);
            Near(41, u.Gauge);
            Assert.Equal("Play_UI_cooldownRefresh", LastSound);
            Assert.True(skill.IsReady());

            u.Seal(0.5f, "SEAL");
            Assert.False(skill.IsReady());
            World.Run(0.6f);
            Assert.True(skill.IsReady());
            float gauge = u.Gauge;
            // DrainAll returns the fraction of the 80-point gauge it removed.
            Assert.Equal(gauge / 80f, u.DrainAll());
            Assert.Equal(0f, u.Gauge);
        }

        [Fact]
        public void J13_ManifestedStandShieldsItsUser()
        {
            var (u, b) = Spawn();
            // With 100 armor, the 20-point hit is expected to cost 10 health and 8 gauge. That is
            // the same gauge cost an unarmored 10-point hit has in HitDuringRegenDelayRestartsIt.
            b.baseArmor = 100;
            b.RecalculateStats();
            u.Manifest();
            Hit(b, 20);
            Assert.Equal(90f, b.healthComponent.health);
            Assert.Equal(72f, u.Gauge);
            u.Spend(72);
            // Once the gauge is emptied and the stand broken, this 10-point hit is expected to
            // cost 15 health.
            Hit(b, 10);
            Assert.Equal(75f, b.healthComponent.health);
        }

        [Fact]
        public void J14_HitsAndKillsRefillTheGauge()
        {
            CharacterBody enemy = Game.Spawn(Game.EnemyPrefab, Vector3.forward * 3);
            spawned.Add(enemy.gameObject);
            var (u, b) = Spawn();
            // From 40 with no frames run, every change comes from a hit. A primary hit adds 3
            // (43), a secondary and a utility hit add 4 together (47), and the untagged killing
            // blow adds only the 5 per kill (52).
            u.Spend(40);
            Hit(enemy, 1, b.gameObject, DamageTypeCombo.GenericPrimary);
            Assert.Equal(43f, u.Gauge);
            Hit(enemy, 1, b.gameObject, DamageTypeCombo.GenericSecondary);
            Hit(enemy, 1, b.gameObject, DamageTypeCombo.GenericUtility);
            Assert.Equal(47f, u.Gauge);
            Hit(enemy, 1000, b.gameObject);
            Assert.False(enemy.healthComponent.alive);
            Assert.Equal(52f, u.Gauge);
            // Hitting oneself refills nothing.
            Hit(b, 1, b.gameObject, DamageTypeCombo.GenericPrimary);
            Assert.Equal(52f, u.Gauge);
        }

        [Fact]
        public void J15_BrokenUserIsSlowed()
        {
            var (u, b) = Spawn();
            Assert.Equal(7f, b.moveSpeed);
            // The break scales move speed by 0.7 until it ends after 2 s.
            u.Spend(80);
            Assert.Equal(7f * 0.7f, b.moveSpeed, 4);
            World.Run(2.1f);
            Assert.Equal(7f, b.moveSpeed);
        }

        [Fact]
        public void RegenSlowsAfterSpendWhileManifestedAndWhileHeld()
        {
            var (u, _) = Spawn();
            // Trace from 50: 0.25 s at the halved 6/s gives 51.5. The slow's last 0.25 s adds 1.5
            // and then 0.5 s at 12/s adds 6, giving 59. Manifested for 1 s at 6/s gives 65, and
            // HoldRegen freezes the gauge for the next second.
            u.Spend(30);
            World.Run(0.25f);
            Near(51.5f, u.Gauge);
            World.Run(0.75f);
            Near(59, u.Gauge);
            u.Manifest(3);
            World.Run(1);
            Near(65, u.Gauge);
            u.HoldRegen(1);
            World.Run(1);
            Near(65, u.Gauge);
        }

        [Fact]
        public void HitDuringRegenDelayRestartsIt()
        {
            var (u, b) = Spawn();
            u.Manifest(5);
            // The 10-point hit splits in half: 5 goes to health and 5 is shielded, at a cost of 8
            // gauge.
            Hit(b, 10);
            Assert.Equal(95f, b.healthComponent.health);
            Assert.Equal(72f, u.Gauge);
            World.Run(0.5f);
            // This hit costs 8 more and restarts the 1 s delay, so nothing refills in the next
            // 0.75 s. The delay ends 0.25 s into the 1.25 s run, and the remaining 1 s at 6/s
            // gives 70.
            Hit(b, 10);
            Assert.Equal(64f, u.Gauge);
            World.Run(0.75f);
            Assert.Equal(64f, u.Gauge);
            World.Run(1.25f);
            Near(70, u.Gauge);
        }

        [Fact]
        public void BreakingHitUnmanifestsAndTheBreakRefusesSpendsRefillsAndShielding()
        {
            var (u, b) = Spawn();
            u.Manifest();
            // Half of 100 is shielded, costing 50% of 80 times 2, which is 80 and the whole gauge.
            // The hit therefore breaks the stand, and health takes the other 50.
            Hit(b, 100);
            Assert.True(u.IsBroken && !u.IsManifested);
            Assert.Equal(50f, b.healthComponent.health);
            // While the stand is broken, Restore, Spend and DrainAll change nothing.
            u.Restore(10);
            u.Spend(10);
            Assert.Equal(0f, u.DrainAll());
            Assert.Equal(0f, u.Gauge);
            // The break refills on its own: 20 after 1 s and 40 at its 2 s end. Then 0.5 s at 12/s
            // gives 46, and Restore works again.
            World.Run(1);
            Near(20, u.Gauge);
            World.Run(1.5f);
            Near(46, u.Gauge);
            u.Restore(10);
            Near(56, u.Gauge);
        }

        [Fact]
        public void AoeGodModeInvincibleAndImmuneDamageIsNotShielded()
        {
            var (u, b) = Spawn();
            HealthComponent health = b.healthComponent;
            u.Manifest();
            // AOE damage is not shielded: health takes all 10 and the gauge stays full.
            Hit(b, 10, null, DamageType.AOE);
            Assert.Equal(90f, health.health);
            // God mode, hidden invincibility and immunity each stop the hit from reaching health
            // or the gauge.
            health.godMode = true;
            Hit(b, 10);
            health.godMode = false;
            foreach (BuffDef buff in new[] { RoR2Content.Buffs.HiddenInvincibility, RoR2Content.Buffs.Immune })
            {
                b.AddBuff(buff);
                Hit(b, 10);
                b.RemoveBuff(buff);
            }
            Assert.Equal(90f, health.health);
            Assert.Equal(80f, u.Gauge);
            // A plain hit afterwards still costs the usual 8, showing the shield is still active.
            Hit(b, 10);
            Assert.Equal(72f, u.Gauge);
        }
    }
}
