// Stand-in for the game's combat pieces (no game here): teams, hurt boxes, hit boxes and overlap attacks, bullseye searches, indicators and body parts.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Lunar, Void, Count }

    public struct TeamMask
    {
        public int a;
        public static readonly TeamMask all = new TeamMask { a = (1 << (int)TeamIndex.Count) - 1 };
        public bool HasTeam(TeamIndex teamIndex) => teamIndex >= 0 && teamIndex < TeamIndex.Count && (a & 1 << (int)teamIndex) != 0;
        public void RemoveTeam(TeamIndex teamIndex) { if (teamIndex >= 0 && teamIndex < TeamIndex.Count) a &= ~(1 << (int)teamIndex); }
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
        public static TeamIndex GetObjectTeam(GameObject gameObject) =>
            gameObject && gameObject.GetComponent<TeamComponent>() is TeamComponent t && t ? t.teamIndex : TeamIndex.None;
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public bool isBullseye;
        Collider col;
        public Collider collider { get => col ? col : col = GetComponent<Collider>(); set => col = value; }
        bool hasTeam;
        TeamIndex explicitTeam;
        // The team is the one set on the hurt box, else that of its health component's object.
        public TeamIndex teamIndex
        {
            get => hasTeam ? explicitTeam : healthComponent ? TeamComponent.GetObjectTeam(healthComponent.gameObject) : TeamIndex.None;
            set { hasTeam = true; explicitTeam = value; }
        }
        // Every enabled hurt box; the bullseyes among them are read at the time of asking, so a flag set after OnEnable counts.
        internal static readonly List<HurtBox> all = new List<HurtBox>();
        public static IReadOnlyList<HurtBox> readOnlyBullseyesList => all.Where(h => h && h.isBullseye).ToList();
        public Vector3 center => collider && collider.bounds.size != Vector3.zero ? collider.bounds.center : transform.position;

        void Awake() { if (!healthComponent) healthComponent = GetComponentInParent<HealthComponent>(); }
        void OnEnable() => all.Add(this);
        void OnDisable() => all.Remove(this);
    }

    // Stand-in: the reference keeps the hurt box itself; on the wire it travels as an id into a registry of written hurt boxes.
    public struct HurtBoxReference
    {
        HurtBox hurtBox;
        internal static readonly Dictionary<int, HurtBox> registry = new Dictionary<int, HurtBox>();
        public static HurtBoxReference FromHurtBox(HurtBox hurtBox) => new HurtBoxReference { hurtBox = hurtBox ? hurtBox : null };
        public HurtBox ResolveHurtBox() => hurtBox ? hurtBox : null;
        internal int Id { get { if (!hurtBox) return 0; int id = hurtBox.GetInstanceID(); registry[id] = hurtBox; return id; } }
        internal static HurtBoxReference FromId(int id) => FromHurtBox(registry.TryGetValue(id, out var h) ? h : null);
    }

    public static class NetworkExtensions
    {
        public static void Write(this NetworkWriter writer, HurtBoxReference hurtBoxReference) => writer.Write(hurtBoxReference.Id);
        public static HurtBoxReference ReadHurtBoxReference(this NetworkReader reader) => HurtBoxReference.FromId(reader.ReadInt32());
    }

    // A hit box is the unit cube of its transform: a point is inside when it lies within +-0.5 on each local axis.
    public class HitBox : MonoBehaviour
    {
        public bool Contains(Vector3 point)
        {
            var p = transform.InverseTransformPoint(point);
            return Mathf.Abs(p.x) <= 0.5f && Mathf.Abs(p.y) <= 0.5f && Mathf.Abs(p.z) <= 0.5f;
        }
    }

    public class HitBoxGroup : MonoBehaviour
    {
        public string groupName;
        public HitBox[] hitBoxes = Array.Empty<HitBox>();
    }

    public class OverlapAttack
    {
        public GameObject attacker, inflictor, hitEffectPrefab;
        public TeamIndex teamIndex = TeamIndex.None;
        public float damage = 1f, procCoefficient = 1f, pushAwayForce;
        public Vector3 forceVector;
        public HitBoxGroup hitBoxGroup;
        public bool isCrit;
        public DamageTypeCombo damageType;
        public NetworkSoundEventIndex impactSound = NetworkSoundEventIndex.Invalid;
        readonly List<HealthComponent> ignoredHealthComponentList = new List<HealthComponent>();

        // Hits every live hurt box inside the group's boxes that is not on the attacker's team nor its own body, each health component once per attack.
        public bool Fire(List<HurtBox> hitResults = null)
        {
            if (!hitBoxGroup || hitBoxGroup.hitBoxes == null) return false;
            var boxes = hitBoxGroup.hitBoxes.Where(b => b && b.isActiveAndEnabled).ToArray();
            bool hit = false;
            // The hit effect prefab is never spawned in this stub, whereas the game's
            // OverlapAttack spawns hitEffectPrefab as an impact effect at each hit.
            foreach (var hurtBox in HurtBox.all.ToArray())
            {
                if (!hurtBox || !hurtBox.isActiveAndEnabled) continue;
                var health = hurtBox.healthComponent;
                if (!health || !health.alive || ignoredHealthComponentList.Contains(health)) continue;
                if (attacker && health.gameObject == attacker) continue;
                if (teamIndex != TeamIndex.None && hurtBox.teamIndex == teamIndex) continue;
                var position = hurtBox.center;
                if (!boxes.Any(b => b.Contains(position))) continue;
                ignoredHealthComponentList.Add(health);
                hitResults?.Add(hurtBox);
                hit = true;
                var push = attacker ? position - attacker.transform.position : Vector3.zero;
                health.TakeDamage(new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor, damage = damage, crit = isCrit, procCoefficient = procCoefficient,
                    force = forceVector + pushAwayForce * push.normalized, damageType = damageType, position = position
                });
                if (impactSound != NetworkSoundEventIndex.Invalid) EffectManager.SimpleSoundEffect(impactSound, position, true);
            }
            return hit;
        }
    }

    public class BullseyeSearch
    {
        public enum SortMode { None, Distance, Angle, DistanceAndAngle }
        public Vector3 searchOrigin, searchDirection;
        public float minDistanceFilter, maxDistanceFilter = float.PositiveInfinity, minAngleFilter, maxAngleFilter = 180f;
        public bool filterByLoS = true;
        public TeamMask teamMaskFilter = TeamMask.all;
        public SortMode sortMode = SortMode.Distance;
        List<HurtBox> candidates = new List<HurtBox>();

        // Live bullseyes of the wanted teams within distance and angle of the search, one per health component, sorted. There is no world to block sight.
        public void RefreshCandidates()
        {
            var found = new List<(HurtBox box, float distance, float angle)>();
            var seen = new HashSet<HealthComponent>();
            foreach (var hurtBox in HurtBox.readOnlyBullseyesList)
            {
                if (!hurtBox || !hurtBox.isActiveAndEnabled || !teamMaskFilter.HasTeam(hurtBox.teamIndex)) continue;
                var health = hurtBox.healthComponent;
                if (health && !health.alive) continue;
                var to = hurtBox.transform.position - searchOrigin;
                float distance = to.magnitude, angle = searchDirection == Vector3.zero ? 0f : Vector3.Angle(searchDirection, to);
                if (distance < minDistanceFilter || distance > maxDistanceFilter || angle < minAngleFilter || angle > maxAngleFilter) continue;
                if (health && !seen.Add(health)) continue;
                found.Add((hurtBox, distance, angle));
            }
            IEnumerable<(HurtBox box, float distance, float angle)> sorted = sortMode switch
            {
                SortMode.Distance => found.OrderBy(c => c.distance),
                SortMode.Angle => found.OrderBy(c => c.angle),
                SortMode.DistanceAndAngle => found.OrderBy(c => c.distance * (1f + c.angle / 90f)),
                _ => found
            };
            candidates = sorted.Select(c => c.box).ToList();
        }

        public void FilterOutGameObject(GameObject gameObject) =>
            candidates.RemoveAll(h => !h || h.healthComponent && h.healthComponent.gameObject == gameObject);
        public IEnumerable<HurtBox> GetResults() => candidates.Where(h => h).ToArray();
    }

    // Shows a live copy of its prefab on the target while active (destroyed when inactive); it ticks at the start of every frame step while active or showing.
    public class Indicator
    {
        public GameObject owner, visualizerPrefab, visualizerInstance;
        bool activeField, ticking;
        Transform target;
        public Indicator(GameObject owner, GameObject visualizerPrefab) { this.owner = owner; this.visualizerPrefab = visualizerPrefab; }
        public bool active { get => activeField; set { activeField = value; Refresh(); } }
        public Transform targetTransform { get => target; set { target = value; Refresh(); } }

        void Refresh()
        {
            bool show = activeField && target && owner;
            if (show && !visualizerInstance && visualizerPrefab) visualizerInstance = UnityEngine.Object.Instantiate(visualizerPrefab);
            if (visualizerInstance)
            {
                if (show) visualizerInstance.transform.position = target.position;
                if (visualizerInstance.activeSelf != show) visualizerInstance.SetActive(show);
                if (!activeField || !owner) { UnityEngine.Object.Destroy(visualizerInstance); visualizerInstance = null; }
            }
            bool tick = activeField && owner;
            if (tick == ticking) return;
            ticking = tick;
            if (tick) HostStubs.World.FrameStarted += Refresh; else HostStubs.World.FrameStarted -= Refresh;
        }
    }

    public class InputBankTest : MonoBehaviour
    {
        Vector3? origin, direction;
        public Vector3 aimOrigin
        {
            get => origin ?? (GetComponent<CharacterBody>() is CharacterBody b && b ? b.corePosition : transform.position);
            set => origin = value;
        }
        public Vector3 aimDirection { get => direction ?? transform.forward; set => direction = value.normalized; }
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform;
        bool hasForward;
        Vector3 forwardField;
        // Setting it turns the model (targetTransform), or the object itself when there is none, to face it on the ground plane.
        public Vector3 forward
        {
            get => hasForward ? forwardField : (targetTransform ? targetTransform : transform).forward;
            set
            {
                value.y = 0f;
                if (value.sqrMagnitude < 1e-8f) return;
                hasForward = true;
                forwardField = value.normalized;
                (targetTransform ? targetTransform : transform).rotation = Quaternion.LookRotation(forwardField);
            }
        }
    }

    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity;
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class CharacterModel : MonoBehaviour
    {
        public CharacterBody body;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        bool disableFade;
        void Awake() { if (!body) body = GetComponentInParent<CharacterBody>(); }
    }

    public struct LayerIndex
    {
        public readonly int intVal;
        LayerIndex(string name) { intVal = LayerMask.NameToLayer(name); }
        public static readonly LayerIndex entityPrecise = new LayerIndex("EntityPrecise"), projectile = new LayerIndex("Projectile");
    }
}
