/*
 * A skill state timed as shares of its duration, which is the base duration divided by attack
 * speed. OnCastEnter runs once the cast start share has passed, OnCastFixedUpdate on every fixed
 * update while casting, OnCastExit once the cast end share (by default the whole duration) has
 * passed, and the state returns to main when the duration is over.
 */
using EntityStates;

namespace JJBAMod.Modules.BaseStates
{
    public abstract class BaseTimedSkillState : BaseSkillState
    {
        public abstract float TimedBaseDuration { get; }
        public abstract float TimedBaseCastStartPercentTime { get; }
        public virtual float TimedBaseCastEndPercentTime { get; } = 1f;

        protected float duration;
        protected float castStartTime;
        protected float castEndTime;
        protected bool hasFired;
        protected bool hasExited;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = TimedBaseDuration / attackSpeedStat;
            castStartTime = TimedBaseCastStartPercentTime * duration;
            castEndTime = TimedBaseCastEndPercentTime * duration;
        }

        protected virtual void OnCastEnter() { }
        protected virtual void OnCastFixedUpdate() { }
        protected virtual void OnCastExit() { }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!hasFired && fixedAge >= castStartTime)
            {
                hasFired = true;
                OnCastEnter();
            }
            if (hasFired && !hasExited)
            {
                OnCastFixedUpdate();
                if (fixedAge >= castEndTime)
                {
                    hasExited = true;
                    OnCastExit();
                }
            }
            if (isAuthority && fixedAge >= duration)
                outer.SetNextStateToMain();
        }
    }
}
