// J7 to J9: the config file, the extra skill keys and their HUD icons.
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using EntityStates;
using HostStubs;
using JJBAMod.Modules;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using TMPro;
using UnityEngine;
using Xunit;
using Cfg = JJBAMod.Modules.Config;

namespace JJBAMod.Tests
{
    /// <summary>
    /// Counts every entry, so Fire can tell how many times a skill really started.
    /// </summary>
    public class KeysFired : EntityState { public static int count; public override void OnEnter() => count++; }

    public class KeysTests
    {
        static GameObject prefab;
        static SkillDef def;

        /// <summary>
        /// Built once: a player-controlled body holding only a stand special, whose state is
        /// KeysFired and whose icon is a 1 by 1 sprite with no texture.
        /// </summary>
        public KeysTests()
        {
            Game.Start();
            if (prefab) return;
            prefab = Game.Body("KeysTestBody", TeamIndex.Player);
            prefab.GetComponent<CharacterBody>().isPlayerControlled = true;
            def = ScriptableObject.CreateInstance<SkillDef>();
            def.activationState = new SerializableEntityStateType(typeof(KeysFired));
            def.icon = Sprite.Create(null, new Rect(0, 0, 1, 1), Vector2.zero);
            ExtraSkills.AddStandSpecial(prefab, def);
        }

        /// <summary>
        /// Registers the body as a local player's and runs two steps before handing it back.
        /// </summary>
        static CharacterBody Player(out LocalUser user)
        {
            CharacterBody body = Game.Spawn(prefab, Vector3.zero);
            user = LocalUserManager.AddLocalUser(body);
            World.Steps(2);
            return body;
        }

        // Presses and releases keys over one frame plus the frame the state starts in, and returns how many states started.
        static int Fire(params KeyCode[] keys)
        {
            int before = KeysFired.count;
            foreach (KeyCode k in keys) Input.Press(k);
            World.Steps(2);
            foreach (KeyCode k in keys) Input.Release(k);
            World.Step();
            return KeysFired.count - before;
        }

        /// <summary>
        /// Searches inactive children too, since icons for skills the body lacks are inactive.
        /// </summary>
        static GameObject Icon(HUD hud, int index) => hud.GetComponentsInChildren<Transform>(true).Single(t => t.name == "ExtraSkillIcon" + index).gameObject;

        /// <summary>
        /// Rewrites the stand special line in place, which only works while that line still reads
        /// G; Done sets the key back to G for the tests that follow.
        /// </summary>
        static void Rebind(string text)
        {
            File.WriteAllText(Game.ConfigPath, File.ReadAllText(Game.ConfigPath).Replace("Stand Special Keybind = G", "Stand Special Keybind = " + text));
            Cfg.MyConfig.Reload();
        }

        /// <summary>
        /// Undoes what a keys test changed: the shared key, the local users and the bodies, which
        /// are destroyed at once.
        /// </summary>
        static void Done(params CharacterBody[] bodies)
        {
            ExtraSkills.standSpecialKey.Value = new KeyboardShortcut(KeyCode.G);
            LocalUserManager.ClearLocalUsers();
            foreach (CharacterBody b in bodies) Object.DestroyImmediate(b.gameObject);
        }

        [Fact]
        public void ConfigWritesEntriesAndASavedValueWins()
        {
            // The asserted text shows the slider's restart flag appended to its description as
            // "(restart required)" and the shortcut written as "P + LeftControl".
            Cfg.BindAndOptions("Test", "Plain", 3);
            Cfg.BindAndOptionsSlider("Test", "Slider", 1.5f, "How far", 0f, 5f, true);
            Cfg.CharacterEnableConfig("Test", "Hero");
            Cfg.BindAndOptions("Test", "Shortcut", new KeyboardShortcut(KeyCode.P, KeyCode.LeftControl));
            string text = File.ReadAllText(Game.ConfigPath);
            Assert.Contains("\n## Plain\n# Setting type: Int32\n# Default value: 3\nPlain = 3\n", text);
            Assert.Contains("\n## How far (restart required)\n# Setting type: Single\n# Default value: 1.5\nSlider = 1.5\n", text);
            Assert.Contains("\n## Set to false to disable this character and as much of its code and content as possible (restart required)\n# Setting type: Boolean\n# Default value: true\nEnable Hero = true\n", text);
            Assert.Contains("\nShortcut = P + LeftControl\n", text);
            // A value already in the file wins over the bind's default: Saved is written as 9,
            // then bound with a default of 4.
            File.WriteAllText(Game.ConfigPath, text.Replace("Plain = 3", "Plain = 3\nSaved = 9"));
            Cfg.MyConfig.Reload();
            Assert.Equal(9, Cfg.BindAndOptions("Test", "Saved", 4).Value);

            KeyboardShortcut shiftG = new KeyboardShortcut(KeyCode.G, KeyCode.LeftShift);
            // With only G down, a Shift+G shortcut is false while a plain G shortcut is true.
            Input.Press(KeyCode.G);
            Assert.False(Cfg.GetKeyPressed(shiftG));
            Assert.True(Cfg.GetKeyPressed(new KeyboardShortcut(KeyCode.G)));
            Input.Release(KeyCode.G);
            Input.Press(KeyCode.LeftShift);
            World.Step();
            // Shift has been held since the previous frame and G goes down now, giving true. On
            // the next frame it is false, so a held key counts only in the frame it goes down.
            Input.Press(KeyCode.G);
            Assert.True(Cfg.GetKeyPressed(shiftG));
            World.Step();
            Assert.False(Cfg.GetKeyPressed(shiftG));
            Input.Release(KeyCode.G);
            Input.Release(KeyCode.LeftShift);
            World.Step();
        }

        [Fact]
        public void TheStandSpecialKeyFiresTheSkillOnTheLocalPlayersBody()
        {
            CharacterBody body = Player(out _);
            // One G press starts one skill, on the Weapon machine.
            Assert.Equal(1, Fire(KeyCode.G));
            Assert.IsType<KeysFired>(EntityStateMachine.FindByCustomName(body.gameObject, "Weapon").state);
            // An immediate second press starts nothing; the one-second run afterwards lets the
            // skill become usable again before the rebind checks.
            Assert.Equal(0, Fire(KeyCode.G));
            World.Run(1f);
            Rebind("G + LeftShift");
            // After rebinding to G + LeftShift, G alone does nothing and both keys together fire
            // the skill.
            Assert.Equal(0, Fire(KeyCode.G));
            Assert.Equal(1, Fire(KeyCode.LeftShift, KeyCode.G));
            LocalUserManager.ClearLocalUsers();
            HUD hud = LocalUserManager.AddLocalUser(body).cameraRigController.hud;
            World.Step();
            // The icon is labelled with the main key only, "G", although the binding also needs
            // LeftShift.
            Assert.Equal("G", Icon(hud, 0).GetComponentInChildren<TextMeshProUGUI>(true).text);
            Done(body);
        }

        [Fact]
        public void KeysDoNothingWhenUnboundFocusedEmptyOrOnAnotherBody()
        {
            CharacterBody body = Player(out LocalUser user), other = Game.Spawn(prefab, Vector3.one);
            int logged = Debug.Lines.Count;
            // X and T are the ultimate and heat attack keys, whose slots this body leaves empty,
            // so they start nothing and log nothing.
            Assert.Equal(0, Fire(KeyCode.X, KeyCode.T));
            Assert.Equal(logged, Debug.Lines.Count);
            user.isUIFocused = true;
            Assert.Equal(0, Fire(KeyCode.G));
            user.isUIFocused = false;
            // With cachedBody pointing elsewhere, the key fires on that body. The extra
            // LeftControl does not block a binding that doesn't need it.
            user.cachedBody = other;
            Assert.Equal(1, Fire(KeyCode.LeftControl, KeyCode.G));
            Assert.IsType<KeysFired>(EntityStateMachine.FindByCustomName(other.gameObject, "Weapon").state);
            Assert.IsNotType<KeysFired>(EntityStateMachine.FindByCustomName(body.gameObject, "Weapon").state);
            World.Run(1f);
            // "None" parses to KeyCode.None as the main key, and G then no longer fires.
            Rebind("None");
            Assert.Equal(KeyCode.None, ExtraSkills.standSpecialKey.Value.MainKey);
            Assert.Equal(0, Fire(KeyCode.G));
            Done(body, other);
        }

        [Fact]
        public void EachHudGetsThreeIconsShownForTheSkillsTheBodyHolds()
        {
            CharacterBody body = Player(out LocalUser user);
            HUD hud = user.cameraRigController.hud;
            GameObject[] icons = Enumerable.Range(0, 3).Select(i => Icon(hud, i)).ToArray();
            // Icons 0, 1 and 2 carry the stand special, ultimate and heat attack keys; only the
            // slot this body fills is shown.
            Assert.Equal(new[] { "G", "X", "T" }, icons.Select(i => i.GetComponentInChildren<TextMeshProUGUI>(true).text));
            Assert.Equal(new[] { true, false, false }, icons.Select(i => i.activeSelf));
            SkillIcon icon = icons[0].GetComponent<SkillIcon>();
            Assert.True(icon.iconImage.transform.IsChildOf(icons[0].transform));
            Assert.Same(def.icon, icon.iconImage.sprite);
            // home is skill icon 0's position and step is the gap to icon 1. Shown extra icons sit
            // left of home one step apart, with the last shown icon nearest.
            Vector3 home = hud.skillIcons[0].transform.position, step = hud.skillIcons[1].transform.position - home;
            Assert.Equal(home - step, icons[0].transform.position);

            // Filling the heat attack slot shows icon 2 one step left of home and pushes icon 0
            // two steps left.
            body.GetComponent<ExtraSkillSlot>().heatAttack = body.GetComponent<GenericSkill>();
            World.Step();
            Assert.Equal(new[] { true, false, true }, icons.Select(i => i.activeSelf));
            Assert.Equal(home - step * 2f, icons[0].transform.position);
            Assert.Equal(home - step, icons[2].transform.position);
            // With no target body every extra icon hides.
            user.cameraRigController.targetBody = null;
            World.Step();
            Assert.DoesNotContain(icons, i => i.activeSelf);
            Done(body);
        }
    }
}
