/*
 * Sample state with a base duration of 1.5, a cast start at 0.2 and a cast end at 0.9. All three
 * cast hooks are empty.
 */
using EntityStates;
using RoR2;
using RoR2.Skills;

namespace JJBAMod.Modules.BaseStates
{
    public class ExampleTimedSkillState : BaseTimedSkillState
    {
        public override float TimedBaseDuration { get; } = 1.5f;
        public override float TimedBaseCastStartPercentTime { get; } = 0.2f;
        public override float TimedBaseCastEndPercentTime { get; } = 0.9f;

        protected override void OnCastEnter()
        {
        }

        protected override void OnCastFixedUpdate()
        {
        }

        protected override void OnCastExit()
        {
        }
    }
}
