/*
 * Adds one HUD icon for an extra skill slot by cloning the last non-null native skill icon, so the
 * new icon matches the native ones. Start builds the clone once and leaves it hidden. Each
 * LateUpdate then reads the target body's ExtraSkillSlot, passes the skill at index to the icon,
 * and shows the icon only while that skill exists. Place then lines the icon up along the row of
 * native icons.
 */
using System.Linq;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JJBAMod.Modules
{
    public class ExtraSkillHud : MonoBehaviour
    {
        /// <summary>
        /// Rank of each extra slot in the row; index must be 0 to 2 because Place reads
        /// rowOrder[index], and a higher rank puts the icon nearer the first native icon.
        /// </summary>
        static readonly int[] rowOrder = new[] { 0, 2, 1 };

        public HUD hud;
        public int index;
        GameObject iconObject;
        SkillIcon icon;

        void Start()
        {
            SkillIcon source = hud && hud.skillIcons != null ? hud.skillIcons.LastOrDefault(i => i) : null;
            if (!source) return;
            iconObject = Object.Instantiate(source.gameObject, source.transform.parent);
            iconObject.name = "ExtraSkillIcon" + index;
            icon = iconObject.GetComponent<SkillIcon>();
            icon.targetSkillSlot = (SkillSlot)(-1);
            icon.targetSkill = null;
            LayoutElement layout = iconObject.GetComponent<LayoutElement>() ?? iconObject.AddComponent<LayoutElement>();
            // The parent's layout group ignores the clone, so Place can set its position freely.
            layout.ignoreLayout = true;
            foreach (InputBindingDisplayController binding in iconObject.GetComponentsInChildren<InputBindingDisplayController>(true))
            {
                // Disabled so that the label shows only the key configured for this slot in
                // ExtraSkills.Keys.
                binding.enabled = false;
                TextMeshProUGUI key = binding.GetComponent<TextMeshProUGUI>();
                if (key) key.text = ExtraSkills.Keys[index].Value.MainKey.ToString();
            }
            iconObject.SetActive(false);
        }

        void LateUpdate()
        {
            if (!iconObject) return;
            GameObject body = hud.targetBodyObject;
            ExtraSkillSlot slot = body ? body.GetComponent<ExtraSkillSlot>() : null;
            GenericSkill skill = slot ? slot.Get(index) : null;
            icon.targetSkill = skill;
            if (iconObject.activeSelf != (bool)skill) iconObject.SetActive(skill);
            if (skill) Place(slot);
        }

        void Place(ExtraSkillSlot slot)
        {
            SkillIcon[] anchors = hud.skillIcons;
            if (anchors == null || anchors.Length < 2 || !anchors[0] || !anchors[1]) return;
            int visible = 0, earlier = 0;
            for (int i = 0; i < rowOrder.Length; i++)
            {
                if (!slot.Get(i)) continue;
                visible++;
                if (rowOrder[i] < rowOrder[index]) earlier++;
            }
            Vector3 home = anchors[0].transform.position;
            Vector3 step = anchors[1].transform.position - home;
            if (step.sqrMagnitude < 0.0001f) return;
            // Example with all three slots filled: visible is 3 and index 1 has two earlier slots,
            // so it sits one step back from icon 0; index 2 sits two steps back and index 0 three
            // steps back.
            iconObject.transform.position = home - step * (visible - earlier);
        }
    }
}
