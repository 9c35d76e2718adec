/*
 * Makes a skill ready only when the base SkillDef check passes and the body's StandUser can pay
 * standCost.
 */
using JetBrains.Annotations;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace JJBAMod.Modules.Stands;

public class StandSkillDef : SkillDef
{
    public float standCost = 0f;

    public override bool IsReady([NotNull] GenericSkill skillSlot)
    {
        return base.IsReady(skillSlot) && StandAvailable(skillSlot);
    }

    protected virtual bool StandAvailable(GenericSkill skillSlot)
    {
        var user = skillSlot.characterBody ? skillSlot.characterBody.GetComponent<StandUser>() : null;
        // Bodies without a StandUser skip the stand check, so the skill acts like a plain
        // SkillDef.
        return !user || user.CanUseStand(standCost);
    }
}
