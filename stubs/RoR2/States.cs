// Stand-in for the game's entity states and skills (no game here): states run on EntityStateMachines, skills restock and put states on their machine.
using System;
using System.Linq;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    [Serializable]
    public struct SerializableEntityStateType
    {
        public string _typeName;
        public SerializableEntityStateType(Type stateType) : this() { this.stateType = stateType; }
        // Found by its assembly-qualified name, else by its full name among the loaded assemblies.
        public Type stateType
        {
            get
            {
                if (string.IsNullOrEmpty(_typeName)) return null;
                string name = _typeName;
                var t = Type.GetType(name, false) ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name.Split(',')[0], false)).FirstOrDefault(x => x != null);
                return t != null && typeof(EntityState).IsAssignableFrom(t) ? t : null;
            }
            set => _typeName = value != null && typeof(EntityState).IsAssignableFrom(value) ? value.AssemblyQualifiedName : "";
        }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        protected internal float fixedAge, age;
        protected GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        protected CharacterBody characterBody => outer.GetComponent<CharacterBody>();
        protected InputBankTest inputBank => outer.GetComponent<InputBankTest>();
        protected CharacterMotor characterMotor => outer.GetComponent<CharacterMotor>();
        protected CharacterDirection characterDirection => outer.GetComponent<CharacterDirection>();
        protected ModelLocator modelLocator => outer.GetComponent<ModelLocator>();
        protected bool isAuthority { get { var b = characterBody; return !b || b.hasEffectiveAuthority; } }
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { }
        public virtual void Update() { }
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        protected T GetComponent<T>() where T : Component => outer.GetComponent<T>();
        protected Transform GetModelTransform() { var m = modelLocator; return m ? m.modelTransform : null; }
        protected Animator GetModelAnimator() { var t = GetModelTransform(); return t ? t.GetComponentInChildren<Animator>() : null; }
        protected Ray GetAimRay()
        {
            var bank = inputBank;
            if (bank) return new Ray(bank.aimOrigin, bank.aimDirection);
            var b = characterBody;
            return new Ray(b ? b.corePosition : transform.position, transform.forward);
        }
        protected void PlayAnimation(string layerName, string animationStateName) => Play(layerName, animationStateName, null, 0f, 0f);
        protected void PlayAnimation(string layerName, string animationStateName, string playbackRateParam, float duration, float transition = 0f)
        {
            if (duration > 0f) Play(layerName, animationStateName, playbackRateParam, duration, transition);
        }
        void Play(string layerName, string stateName, string rateParam, float duration, float transition)
        {
            var animator = GetModelAnimator();
            if (!animator) return;
            int layer = animator.GetLayerIndex(layerName);
            if (layer < 0) return;
            if (transition > 0f) animator.CrossFadeInFixedTime(stateName, transition, layer);
            else animator.Play(stateName, layer, 0f);
            // The playback rate stretches the state's length over the duration, as the game's does.
            if (rateParam == null) return;
            float length = (transition > 0f ? animator.GetNextAnimatorStateInfo(layer) : animator.GetCurrentAnimatorStateInfo(layer)).length;
            animator.SetFloat(rateParam, (length > 0f ? length : 1f) / duration);
        }
    }

    public class Idle : EntityState { }

    public class BaseState : EntityState
    {
        protected float damageStat, critStat, moveSpeedStat, attackSpeedStat = 1f;
        public override void OnEnter()
        {
            base.OnEnter();
            var b = characterBody;
            if (!b) return;
            damageStat = b.damage; attackSpeedStat = b.attackSpeed; critStat = b.crit; moveSpeedStat = b.moveSpeed;
        }
        protected bool RollCrit() => characterBody && Util.CheckRoll(critStat);
        protected TeamIndex GetTeam() => TeamComponent.GetObjectTeam(gameObject);
    }

    public interface ISkillState { GenericSkill activatorSkillSlot { get; set; } }

    public class BaseSkillState : BaseState, ISkillState
    {
        public GenericSkill activatorSkillSlot { get; set; }
    }
}

// Only its name is used (a using directive); a namespace exists in an assembly only through a type in it.
namespace EntityStates.Huntress { internal static class NamespaceAnchor { } }

namespace RoR2
{
    using EntityStates;

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType, mainStateType;
        public EntityState state { get; private set; }
        EntityState nextState;

        internal static EntityState InstantiateState(SerializableEntityStateType type) => type.stateType is Type t ? (EntityState)Activator.CreateInstance(t, true) : null;
        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName) =>
            gameObject ? gameObject.GetComponents<EntityStateMachine>().FirstOrDefault(m => m && m.customName == customName) : null;

        void Awake() { state = null; nextState = null; }
        void Start() { if (state == null && nextState == null) SetState(InstantiateState(initialStateType) ?? InstantiateState(mainStateType) ?? new Idle()); }

        public void SetState(EntityState newState)
        {
            if (newState == null) return;
            nextState = null;
            newState.outer = this;
            var old = state;
            state = newState;
            old?.OnExit();
            if (state == newState) newState.OnEnter();
        }
        public void SetNextState(EntityState newNextState) { if (newNextState != null) { newNextState.outer = this; nextState = newNextState; } }
        public void SetNextStateToMain() => SetNextState(InstantiateState(mainStateType) ?? new Idle());
        public bool CanInterruptState(InterruptPriority interruptPriority) => (nextState ?? state) is EntityState s ? s.GetMinimumInterruptPriority() <= interruptPriority : true;
        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }

        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            if (state == null) return;
            state.fixedAge += Time.fixedDeltaTime;
            state.FixedUpdate();
        }
        void Update()
        {
            if (state == null) return;
            state.age += Time.deltaTime;
            state.Update();
        }
        void OnDestroy()
        {
            var old = state;
            state = null; nextState = null;
            old?.OnExit();
        }
    }

    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

    public class GenericSkill : MonoBehaviour
    {
        public string skillName;
        public SkillFamily _skillFamily;
        public SkillFamily skillFamily { get => _skillFamily; set => _skillFamily = value; }
        public int stock, maxStock;
        public float rechargeStopwatch;
        SkillDef baseSkill, assignedSkill;
        CharacterBody body;

        // The skill is the base one when set, else the family's default; a newly assigned skill sets the stock up.
        public SkillDef skillDef
        {
            get
            {
                var d = baseSkill ? baseSkill : _skillFamily ? _skillFamily.defaultSkillDef : null;
                if (d != assignedSkill) Assign(d);
                return d;
            }
        }
        void Assign(SkillDef d)
        {
            assignedSkill = d;
            rechargeStopwatch = 0f;
            maxStock = d ? d.baseMaxStock : 0;
            stock = d && d.fullRestockOnAssign ? maxStock : Mathf.Min(stock, maxStock);
        }
        public void SetBaseSkill(SkillDef newSkillDef) { baseSkill = newSkillDef; _ = skillDef; }
        public CharacterBody characterBody => body ? body : body = GetComponent<CharacterBody>();
        public EntityStateMachine stateMachine { get { var d = skillDef; return d ? EntityStateMachine.FindByCustomName(gameObject, d.activationStateMachineName) : null; } }
        public Sprite icon { get { var d = skillDef; return d ? d.icon : null; } }
        public float baseRechargeInterval { get { var d = skillDef; return d ? d.baseRechargeInterval : 0f; } }
        /// <summary>
        /// Here this returns the skill's base interval unchanged. In the game, the recharge
        /// interval also takes in the body's cooldown reductions.
        /// </summary>
        public float finalRechargeInterval => baseRechargeInterval;
        public bool IsReady() { var d = skillDef; return d && d.IsReady(this); }
        public bool CanExecute() { var d = skillDef; return d && d.CanExecute(this); }
        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            skillDef.OnExecute(this);
            return true;
        }

        void Awake() { body = GetComponent<CharacterBody>(); _ = skillDef; }

        void FixedUpdate()
        {
            var d = skillDef;
            if (!d || stock >= maxStock) { rechargeStopwatch = 0f; return; }
            // A skill that starts its cooldown when its state ends waits while its state runs.
            if (d.beginSkillCooldownOnSkillEnd && stateMachine is EntityStateMachine m && m.state is ISkillState s && s.activatorSkillSlot == this) return;
            rechargeStopwatch += Time.fixedDeltaTime;
            if (rechargeStopwatch < finalRechargeInterval) return;
            rechargeStopwatch -= finalRechargeInterval;
            stock = Mathf.Min(maxStock, stock + d.rechargeStock);
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
        public GenericSkill[] allSkills => GetComponents<GenericSkill>();
        public GenericSkill FindSkill(string skillName) => allSkills.FirstOrDefault(s => s.skillName == skillName);
        public GenericSkill GetSkill(SkillSlot skillSlot) => skillSlot switch
        {
            SkillSlot.Primary => primary, SkillSlot.Secondary => secondary, SkillSlot.Utility => utility, SkillSlot.Special => special, _ => null
        };
    }
}

namespace RoR2.Skills
{
    using EntityStates;

    public class SkillDef : ScriptableObject
    {
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName = "Weapon";
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool resetCooldownTimerOnUse, fullRestockOnAssign = true, beginSkillCooldownOnSkillEnd,
            cancelSprintingOnActivation = true;
        public int skillIndex = -1;

        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;
        public virtual bool CanExecute(GenericSkill skillSlot) { var m = skillSlot.stateMachine; return IsReady(skillSlot) && m && m.CanInterruptState(interruptPriority); }
        public virtual EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            var state = EntityStateMachine.InstantiateState(activationState);
            if (state is ISkillState s) s.activatorSkillSlot = skillSlot;
            return state;
        }
        public virtual void OnExecute(GenericSkill skillSlot)
        {
            var machine = skillSlot.stateMachine;
            if (machine) machine.SetInterruptState(InstantiateNextState(skillSlot), interruptPriority);
            var body = skillSlot.characterBody;
            if (cancelSprintingOnActivation && body) body.isSprinting = false;
            skillSlot.stock -= stockToConsume;
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
        }
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable] public struct Variant { public SkillDef skillDef; }
        public Variant[] variants = Array.Empty<Variant>();
        public uint defaultVariantIndex;
        public int catalogIndex = -1;
        public SkillDef defaultSkillDef => variants != null && defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;
    }
}
