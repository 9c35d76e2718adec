/*
 * Adds three rebindable keys for a stand special, an ultimate and a heat attack, and ties them to
 * skills on character bodies. Init binds the keys through Config and hooks HUD.Awake so each HUD
 * gets one ExtraSkillHud per key. A body prefab carries one ExtraSkillSlot holding up to three
 * GenericSkills. Every frame, on the local player's own body, the slot checks each key and fires
 * the matching skill if it is ready. The order of the Keys array fixes slot indices 0 to 2, and
 * the slots and the HUD displays both rely on it.
 */
using BepInEx.Configuration;
using R2API;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;

namespace JJBAMod.Modules
{
    public static class ExtraSkills
    {
        public static ConfigEntry<KeyboardShortcut> standSpecialKey;
        public static ConfigEntry<KeyboardShortcut> ultimateKey;
        public static ConfigEntry<KeyboardShortcut> heatAttackKey;

        /// <summary>
        /// A new array is built on each read, always in the order stand special (0), ultimate (1),
        /// heat attack (2).
        /// </summary>
        public static ConfigEntry<KeyboardShortcut>[] Keys => new[] { standSpecialKey, ultimateKey, heatAttackKey };

        public static void Init()
        {
            // These bindings are not marked restart required, and a saved binding overrides the G,
            // X and T defaults.
            standSpecialKey = Config.BindAndOptions(
                "Controls",
                "Stand Special Keybind",
                new KeyboardShortcut(KeyCode.G),
                "Key for each stand's unique special, like The World's road roller");

            ultimateKey = Config.BindAndOptions(
                "Controls",
                "Ultimate Keybind",
                new KeyboardShortcut(KeyCode.X),
                "Key for ultimates like Kira's Bites the Dust");

            heatAttackKey = Config.BindAndOptions(
                "Controls",
                "Heat Attack Keybind",
                new KeyboardShortcut(KeyCode.T),
                "Key for heat attacks like Dio's road roller");

            // Each HUD gets one display per extra skill key.
            On.RoR2.UI.HUD.Awake += HUD_Awake;
        }

        /// <summary>
        /// An existing slot component is reused, so repeated calls on one prefab share a single
        /// ExtraSkillSlot.
        /// </summary>
        public static ExtraSkillSlot Slots(GameObject bodyPrefab)
        {
            ExtraSkillSlot slots = bodyPrefab.GetComponent<ExtraSkillSlot>();
            return slots ? slots : bodyPrefab.AddComponent<ExtraSkillSlot>();
        }

        public static GenericSkill AddStandSpecial(GameObject bodyPrefab, SkillDef skillDef)
        {
            // AddStandSpecial fills only slot 0, the one the stand special key fires.
            GenericSkill skill = Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, "StandSpecial", "StandSpecial");
            Skills.AddSkillToFamily(skill.skillFamily, skillDef);
            Slots(bodyPrefab).standSpecial = skill;
            return skill;
        }

        // True on the frame the main key goes down while all modifiers are held.
        public static bool KeyPressed(ConfigEntry<KeyboardShortcut> key)
        {
            KeyboardShortcut shortcut = key.Value;
            // A main key of None counts as unbound and never fires. Otherwise the main key must go
            // down this frame.
            if (shortcut.MainKey == KeyCode.None || !Input.GetKeyDown(shortcut.MainKey))
            {
                return false;
            }

            // For Shift+G, pressing G while Shift is held returns true and G alone returns false.
            // Keys held beyond the listed modifiers are not checked, so Ctrl+G still matches plain
            // G.
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (!Input.GetKey(modifier))
                {
                    return false;
                }
            }

            return true;
        }

        static void HUD_Awake(On.RoR2.UI.HUD.orig_Awake orig, HUD self)
        {
            // The original Awake runs first, so the HUD is set up before the displays are
            // attached.
            orig(self);
            for (int index = 0; index < Keys.Length; index++)
            {
                // One display is added per key, three in all, each given the HUD and its key
                // index.
                ExtraSkillHud display = self.gameObject.AddComponent<ExtraSkillHud>();
                display.hud = self;
                display.index = index;
            }
        }
    }

    public class ExtraSkillSlot : MonoBehaviour
    {
        public GenericSkill standSpecial;
        /// <summary>
        /// The field named skill is index 1, the slot fired by the ultimate key.
        /// </summary>
        public GenericSkill skill;
        public GenericSkill heatAttack;
        CharacterBody body;

        // Indices follow Keys: standSpecial, ultimateKey, heatAttackKey.
        public GenericSkill Get(int index)
        {
            // Any index other than 0 or 1, including a negative one, returns heatAttack.
            return index switch
            {
                0 => standSpecial,
                1 => skill,
                _ => heatAttack
            };
        }

        void Awake()
        {
            // If the prefab has no CharacterBody, body stays null and Update always returns early.
            body = GetComponent<CharacterBody>();
        }

        void Update()
        {
            // Only the copy with effective authority on a player body reads input, so other
            // players' copies of the body ignore this machine's keys.
            if (!body || !body.hasEffectiveAuthority || !body.isPlayerControlled)
            {
                return;
            }

            LocalUser user = LocalUserManager.GetFirstLocalUser();
            // Only the first local user is checked, and keys are ignored while that user's UI has
            // focus.
            if (user == null || user.cachedBody != body || user.isUIFocused)
            {
                return;
            }

            ConfigEntry<KeyboardShortcut>[] keys = ExtraSkills.Keys;
            for (int index = 0; index < keys.Length; index++)
            {
                GenericSkill skill = Get(index);
                // Empty slots are skipped, and ExecuteIfReady fires only when the skill can be
                // used, so a press during cooldown is dropped, not queued.
                if (skill && ExtraSkills.KeyPressed(keys[index]))
                {
                    skill.ExecuteIfReady();
                }
            }
        }
    }
}
