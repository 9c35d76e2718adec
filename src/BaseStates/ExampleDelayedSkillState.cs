/*
 * Uses the same 1.5 duration and 0.2 cast start as the timed sample, but sets no cast end and only
 * overrides OnCastEnter.
 */
using EntityStates;
using RoR2;
using RoR2.Skills;

namespace JJBAMod.Modules.BaseStates
{
    public class ExampleDelayedSkillState : BaseTimedSkillState
    {
        public override float TimedBaseDuration { get; } = 1.5f;
        public override float TimedBaseCastStartPercentTime { get; } = 0.2f;

        protected override void OnCastEnter()
        {
        }
    }
}
