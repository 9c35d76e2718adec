/*
 * Gives a body prefab a skill slot with a family of its own, and adds skill defs to a family. The
 * family and the skill defs go into the ContentPacks lists.
 */
using System;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace JJBAMod.Modules
{
    public static class Skills
    {
        public static GenericSkill CreateGenericSkillWithSkillFamily(GameObject bodyPrefab, string familyName, string skillName)
        {
            GenericSkill skill = bodyPrefab.AddComponent<GenericSkill>();
            skill.skillName = skillName;
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = bodyPrefab.name + familyName + "Family";
            family.variants = new SkillFamily.Variant[0];
            skill._skillFamily = family;
            ContentPacks.skillFamilies.Add(family);
            return skill;
        }

        public static void AddSkillToFamily(SkillFamily family, SkillDef skillDef)
        {
            Array.Resize(ref family.variants, family.variants.Length + 1);
            family.variants[family.variants.Length - 1] = new SkillFamily.Variant { skillDef = skillDef };
            if (!ContentPacks.skillDefs.Contains(skillDef))
                ContentPacks.skillDefs.Add(skillDef);
        }
    }
}
