// Stand-in for the game's bodies, damage, effects and projectiles (no game here): buffs, stat recalculation, the damage hook chain and its events.
using System;
using System.Collections.Generic;
using R2API;
using UnityEngine;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
        public class TimedBuff { public BuffIndex buffIndex; public float timer; }
        public HealthComponent healthComponent; public InputBankTest inputBank; public TeamComponent teamComponent; public CharacterDirection characterDirection;
        public CharacterMotor characterMotor; public ModelLocator modelLocator; public SkillLocator skillLocator; public HurtBox mainHurtBox;
        public BodyIndex bodyIndex = BodyIndex.None;
        public float coreHeight = 1f;
        public float baseMaxHealth = 110f, baseDamage = 12f, baseAttackSpeed = 1f, baseMoveSpeed = 7f, baseArmor, baseCrit = 1f, sprintingSpeedMultiplier = 1.45f;
        public float maxHealth, damage, attackSpeed, moveSpeed, armor, crit;
        public bool isPlayerControlled, hasEffectiveAuthority = true;
        bool sprinting;
        public bool isSprinting { get => sprinting; set { if (sprinting == value) return; sprinting = value; RecalculateStats(); } }
        public Vector3 footPosition => transform.position;
        public Vector3 corePosition => transform.position + Vector3.up * coreHeight;
        int[] buffs;
        List<TimedBuff> timed;
        int[] Buffs => buffs ?? (buffs = new int[BuffCatalog.buffCount]);
        public List<TimedBuff> timedBuffs => timed ?? (timed = new List<TimedBuff>());

        void Awake()
        {
            buffs = new int[BuffCatalog.buffCount];
            timed = new List<TimedBuff>();
            FindComponents();
            RecalculateStats();
            if (healthComponent) healthComponent.health = healthComponent.fullHealth;
        }
        void Start() { if (!healthComponent) { FindComponents(); RecalculateStats(); } }
        void FindComponents()
        {
            healthComponent = GetComponent<HealthComponent>(); inputBank = GetComponent<InputBankTest>(); teamComponent = GetComponent<TeamComponent>();
            characterDirection = GetComponent<CharacterDirection>(); characterMotor = GetComponent<CharacterMotor>(); modelLocator = GetComponent<ModelLocator>(); skillLocator = GetComponent<SkillLocator>();
            mainHurtBox = GetComponentInChildren<HurtBox>(true) ?? (modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.GetComponentInChildren<HurtBox>(true) : null);
        }

        // Timed buffs run out on the fixed step; each one that runs out takes one stack away.
        void FixedUpdate()
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                TimedBuff t = timedBuffs[i];
                if ((t.timer -= Time.fixedDeltaTime) > 0f) continue;
                timedBuffs.RemoveAt(i);
                RemoveBuff(t.buffIndex);
            }
        }

        public int GetBuffCount(BuffIndex i) => i >= 0 && (int)i < Buffs.Length ? Buffs[(int)i] : 0;
        public int GetBuffCount(BuffDef def) => def ? GetBuffCount(def.buffIndex) : 0;
        public bool HasBuff(BuffIndex i) => GetBuffCount(i) > 0;
        public bool HasBuff(BuffDef def) => GetBuffCount(def) > 0;
        public void AddBuff(BuffDef def) { if (def) AddBuff(def.buffIndex); }
        public void AddBuff(BuffIndex i)
        {
            BuffDef def = BuffCatalog.GetBuffDef(i);
            if (def && (def.canStack || !HasBuff(i))) SetBuffCount(i, GetBuffCount(i) + 1);
        }
        public void RemoveBuff(BuffDef def) { if (def) RemoveBuff(def.buffIndex); }
        public void RemoveBuff(BuffIndex i) { if (HasBuff(i)) SetBuffCount(i, GetBuffCount(i) - 1); }
        public void SetBuffCount(BuffIndex i, int count)
        {
            if (i < 0 || (int)i >= BuffCatalog.buffCount || (count = Mathf.Max(0, count)) == GetBuffCount(i)) return;
            if ((int)i >= Buffs.Length) Array.Resize(ref buffs, BuffCatalog.buffCount);
            buffs[(int)i] = count;
            RecalculateStats();
        }
        public void AddTimedBuff(BuffDef def, float duration) { if (def) AddTimedBuff(def.buffIndex, duration); }
        // A non-stacking buff keeps one timer, refreshed to the longer duration; a stacking one gets a timer per stack.
        public void AddTimedBuff(BuffIndex i, float duration)
        {
            BuffDef def = BuffCatalog.GetBuffDef(i);
            if (!def) return;
            TimedBuff old = def.canStack ? null : timedBuffs.Find(t => t.buffIndex == i);
            if (old != null) { old.timer = Mathf.Max(old.timer, duration); return; }
            timedBuffs.Add(new TimedBuff { buffIndex = i, timer = duration });
            AddBuff(i);
        }

        // Stats from the base values and R2API's stat hooks, the way R2API folds its arguments in.
        public void RecalculateStats()
        {
            var a = RecalculateStatsAPI.Collect(this);
            float oldMax = maxHealth;
            maxHealth = (baseMaxHealth + a.baseHealthAdd) * (1f + a.healthMultAdd);
            damage = (baseDamage + a.baseDamageAdd) * (1f + a.damageMultAdd);
            attackSpeed = (baseAttackSpeed + a.baseAttackSpeedAdd) * (1f + a.attackSpeedMultAdd) / (1f + a.attackSpeedReductionMultAdd);
            moveSpeed = (baseMoveSpeed + a.baseMoveSpeedAdd) * (1f + a.moveSpeedMultAdd) / (1f + a.moveSpeedReductionMultAdd) * (isSprinting ? sprintingSpeedMultiplier : 1f);
            armor = (baseArmor + a.armorAdd) * (1f + a.armorMultAdd);
            crit = baseCrit + a.critAdd;
            if (!healthComponent) return;
            healthComponent.fullHealth = maxHealth;
            if (healthComponent.alive && maxHealth > oldMax) healthComponent.health += maxHealth - oldMax;
            healthComponent.health = Mathf.Min(healthComponent.health, maxHealth);
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public CharacterBody body;
        public float health, shield, fullHealth = 100f;
        public bool godMode;
        public float fullCombinedHealth => fullHealth + shield;
        public float combinedHealth => health + shield;
        public bool alive => health > 0f;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            if (body && !body.healthComponent) { body.healthComponent = this; if (body.maxHealth > 0f) fullHealth = body.maxHealth; }
            health = fullHealth;
        }

        public void TakeDamage(DamageInfo damageInfo) => On.RoR2.HealthComponent.RunTakeDamageProcess(this, damageInfo);

        // The game's own part, innermost in the hook chain (no armor or crit math in the stand-in).
        internal void TakeDamageProcess(DamageInfo damageInfo)
        {
            if (damageInfo == null || damageInfo.rejected || !alive) return;
            if (godMode || body && (body.HasBuff(RoR2Content.Buffs.HiddenInvincibility) || body.HasBuff(RoR2Content.Buffs.Immune))) { damageInfo.rejected = true; return; }
            float before = combinedHealth, amount = Mathf.Max(0f, damageInfo.damage), toShield = Mathf.Min(shield, amount);
            shield -= toShield;
            // DamageType.NonLethal is not looked at here, so such a hit can bring health to zero,
            // whereas the game keeps a NonLethal hit from dropping health below one.
            health = Mathf.Max(0f, health - (amount - toShield));
            var report = new DamageReport(damageInfo, this, amount, before);
            GlobalEventManager.ServerDamageDealt(report);
            if (!alive) GlobalEventManager.ServerCharacterDeath(report);
        }
    }

    public class DamageInfo
    {
        public float damage, procCoefficient = 1f;
        public bool crit, rejected;
        public GameObject attacker, inflictor;
        public Vector3 position, force;
        public DamageTypeCombo damageType;
    }
    [Flags] public enum DamageType : uint { Generic = 0, NonLethal = 1, BypassArmor = 2, SlowOnHit = 8, Stun1s = 32, AOE = 4096 }
    [Flags] public enum DamageSource { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8, Equipment = 16, Hazard = 32 }
    [Serializable] public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageSource damageSource;
        public DamageTypeCombo(DamageType damageType, DamageSource damageSource) { this.damageType = damageType; this.damageSource = damageSource; }
        public static DamageTypeCombo GenericPrimary => new DamageTypeCombo(DamageType.Generic, DamageSource.Primary);
        public static DamageTypeCombo GenericSecondary => new DamageTypeCombo(DamageType.Generic, DamageSource.Secondary);
        public static DamageTypeCombo GenericUtility => new DamageTypeCombo(DamageType.Generic, DamageSource.Utility);
        public static DamageTypeCombo GenericSpecial => new DamageTypeCombo(DamageType.Generic, DamageSource.Special);
        public static implicit operator DamageTypeCombo(DamageType t) => new DamageTypeCombo(t, DamageSource.NoneSpecified);
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody, attackerBody;
        public readonly GameObject attacker;
        public readonly float damageDealt, combinedHealthBeforeDamage;
        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo; this.victim = victim; this.damageDealt = damageDealt; this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            victimBody = victim ? victim.body : null;
            attacker = damageInfo.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
        }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static event Action<DamageReport> onServerDamageDealt, onCharacterDeathGlobal;
        public static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
        internal static void ServerCharacterDeath(DamageReport report) => onCharacterDeathGlobal?.Invoke(report);
    }

    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
    }
    public class EffectComponent : MonoBehaviour
    {
        public EffectData effectData;
        public bool applyScale, parentToReferencedTransform, positionAtReferencedTransform;
        public string soundName;
        void Start() { if (!string.IsNullOrEmpty(soundName)) Util.PlaySound(soundName, gameObject); }
    }
    public class VFXAttributes : MonoBehaviour
    {
        public enum VFXPriority { Low, Medium, Always }
        public enum VFXIntensity { Low, Medium, High }
        public VFXPriority vfxPriority;
        public VFXIntensity vfxIntensity;
    }
    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration;
        float age;
        void FixedUpdate() { if ((age += Time.fixedDeltaTime) >= duration) Destroy(gameObject); }
    }

    public static class EffectManager
    {
        // As in the game, only a prefab registered in the EffectCatalog can be spawned.
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            EffectIndex i = EffectCatalog.FindEffectIndexFromPrefab(effectPrefab);
            if (i == EffectIndex.Invalid) Debug.LogError($"Unable to SpawnEffect from prefab named {(effectPrefab ? effectPrefab.name : "null")}: it is not in the EffectCatalog.");
            else SpawnEffect(i, effectData, transmit);
        }
        /// <summary>
        /// The transmit flag is ignored, and the effect is only created locally, whereas the game
        /// sends the effect to clients when transmit is set on the server.
        /// </summary>
        public static void SpawnEffect(EffectIndex effectIndex, EffectData effectData, bool transmit)
        {
            EffectDef def = EffectCatalog.GetEffectDef(effectIndex);
            if (def == null || !def.prefab || effectData == null) return;
            GameObject fx = UnityEngine.Object.Instantiate(def.prefab, effectData.origin, effectData.rotation);
            if (!(fx.GetComponent<EffectComponent>() is EffectComponent ec)) return;
            ec.effectData = effectData;
            if (ec.applyScale) fx.transform.localScale = Vector3.one * effectData.scale;
        }
        /// <summary>
        /// The position and the transmit flag are ignored, and the event is posted with no game
        /// object, whereas the game plays the sound at the given position.
        /// </summary>
        public static void SimpleSoundEffect(NetworkSoundEventIndex soundEventIndex, Vector3 position, bool transmit)
        {
            string eventName = NetworkSoundEventCatalog.GetEventNameFromNetworkIndex(soundEventIndex);
            if (!string.IsNullOrEmpty(eventName)) AkSoundEngine.PostEvent(eventName, null);
        }
    }

    public static class Util
    {
        public static uint PlaySound(string soundString, GameObject gameObject) => string.IsNullOrEmpty(soundString) ? 0u : AkSoundEngine.PostEvent(soundString, gameObject);
        public static bool CheckRoll(float percentChance) => percentChance > 0f && UnityEngine.Random.Range(0f, 100f) <= percentChance;
    }

    public static class InstanceTracker
    {
        static class Store<T> { public static readonly List<T> list = new List<T>(); }
        public static void Add<T>(T instance) where T : MonoBehaviour => Store<T>.list.Add(instance);
        public static void Remove<T>(T instance) where T : MonoBehaviour => Store<T>.list.Remove(instance);
        public static List<T> GetInstancesList<T>() where T : MonoBehaviour => Store<T>.list;
    }
}

namespace RoR2.Projectile
{
    public struct ProjectileImpactInfo { public Collider collider; public Vector3 estimatedPointOfImpact, estimatedImpactNormal; }
    public interface IProjectileImpactBehavior { void OnProjectileImpact(ProjectileImpactInfo impactInfo); }
    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
        void OnEnable() => InstanceTracker.Add(this);
        void OnDisable() => InstanceTracker.Remove(this);
        // Stand-in for the physics contact: false when every collider of the projectile ignores the one hit (Physics.IgnoreCollision).
        public bool Impact(Collider collider)
        {
            if (!collider) return false;
            Collider[] own = GetComponentsInChildren<Collider>();
            if (own.Length > 0 && Array.TrueForAll(own, c => Physics.GetIgnoreCollision(c, collider))) return false;
            Vector3 point = collider.transform.position, normal = transform.position - point;
            var info = new ProjectileImpactInfo { collider = collider, estimatedPointOfImpact = point, estimatedImpactNormal = normal == Vector3.zero ? Vector3.up : normal.normalized };
            foreach (IProjectileImpactBehavior b in GetComponents<IProjectileImpactBehavior>()) b.OnProjectileImpact(info);
            return true;
        }
    }
}

namespace On.RoR2
{
    public static class HealthComponent
    {
        public delegate void orig_TakeDamageProcess(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamageProcess(orig_TakeDamageProcess orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        static readonly List<hook_TakeDamageProcess> hooks = new List<hook_TakeDamageProcess>();
        public static event hook_TakeDamageProcess TakeDamageProcess { add => hooks.Add(value); remove => hooks.Remove(value); }
        // The newest hook is outermost; the innermost orig is the game's own TakeDamageProcess.
        internal static void RunTakeDamageProcess(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo)
        {
            orig_TakeDamageProcess orig = (s, d) => s.TakeDamageProcess(d);
            foreach (hook_TakeDamageProcess hook in hooks.ToArray()) { orig_TakeDamageProcess inner = orig; orig = (s, d) => hook(inner, s, d); }
            orig(self, damageInfo);
        }
    }
}
