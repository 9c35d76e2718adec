// J10 and J11: the HUD layout for stand users and the stand gauge bar.
using System;
using System.Collections.Generic;
using System.Linq;
using HostStubs;
using JJBAMod.Modules;
using JJBAMod.Modules.Stands;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace JJBAMod.Tests
{
    /// <summary>
    /// Each test gets a fresh HUD, and everything it creates is listed in made and destroyed
    /// immediately in Dispose.
    /// </summary>
    public class HudTests : IDisposable
    {
        readonly HUD hud;
        readonly List<Object> made = new List<Object>();
        public HudTests() { Game.Start(); hud = HUD.Create(); made.Add(hud.gameObject); }

        public void Dispose()
        {
            made.ForEach(Object.DestroyImmediate);
            World.Step();
        }

        /// <summary>
        /// Points the HUD at a newly spawned body and steps once so the HUD reacts before the
        /// asserts.
        /// </summary>
        StandUser Play(GameObject prefab)
        {
            GameObject body = Game.Spawn(prefab, Vector3.zero).gameObject;
            made.Add(body);
            hud.targetBodyObject = body;
            World.Step();
            return StandUser.Of(body);
        }

        /// <summary>
        /// GetWorldCorners fills bottom-left, top-left, top-right and bottom-right in that order,
        /// so corners 0 and 2 give the world-space rectangle.
        /// </summary>
        static Rect Corners(Transform t)
        {
            Vector3[] c = new Vector3[4];
            ((RectTransform)t).GetWorldCorners(c);
            return Rect.MinMaxRect(c[0].x, c[0].y, c[2].x, c[2].y);
        }

        /// <summary>
        /// Null until the layout code has created the gauge bar under the skill panel.
        /// </summary>
        Transform Bar => HudLayout.SkillPanel(hud).Find("JJBAStandGauge");
        string Text(string label) => Bar.Find(label).GetComponent<TextMeshProUGUI>().text;

        [Fact]
        public void StandUserHidesSprintAndPutsTheKeyItemRightOfTheBars()
        {
            // The key item is switched on before the body is played, so the test measures where
            // the layout puts a visible icon.
            hud.keyItemIcon.SetKeyItem(true);
            Play(Game.StandUserPrefab);
            Rect bars = Corners(hud.healthBar.transform), exp = Corners(hud.expBar.transform), key = Corners(hud.keyItemIcon.transform);
            Assert.Equal(Vector3.zero, hud.sprintIcon.transform.localScale);
            Assert.Same(hud.healthBar.transform.parent, hud.keyItemIcon.transform.parent);
            Assert.Equal(Vector3.one, hud.keyItemIcon.transform.localScale);
            // The key item is expected 0.3 skill-icon widths right of the health bar, on the exp
            // bar's bottom edge.
            Assert.Equal(bars.xMax + 0.3f * Corners(hud.skillIcons[0].iconImage.transform).width, key.xMin, 3);
            Assert.Equal(exp.yMin, key.yMin, 3);
        }

        [Fact]
        public void StandUserSeesItsGaugeBarOverTheSkillIcons()
        {
            StandUser user = Play(Game.StandUserPrefab);
            World.Run(0.3f);
            Rect bar = Corners(Bar);
            Rect[] icons = HudLayout.SkillPanel(hud).GetComponentsInChildren<SkillIcon>().Select(i => Corners(i.iconImage.transform)).ToArray();
            // The bar must span exactly from the leftmost to the rightmost of the panel's five
            // icons and sit above all of them.
            Assert.Equal(5, icons.Length);
            Assert.Equal(icons.Min(r => r.xMin), bar.xMin, 3);
            Assert.Equal(icons.Max(r => r.xMax), bar.xMax, 3);
            Assert.True(bar.yMin > icons.Max(r => r.yMax));
            Assert.Equal("Test Stand", Text("Label"));
            // The test definition leaves maxGauge unset, and a full gauge reads 100.
            Assert.Equal("100", Text("Value"));

            RectTransform fill = (RectTransform)Bar.Find("Fill");
            // Regen is held so that only the spend and the restore move the numbers.
            user.HoldRegen(1f);
            user.Spend(50f);
            World.Step();
            Assert.Equal(0.5f, fill.anchorMax.x, 3);
            Assert.Equal("50", Text("Value"));
            // The text jumps to 100 on the next step, but the fill only moves from 0.5 to 0.55. It
            // reaches 1 within 0.2 s, so the fill catches up over time.
            user.Restore(50f);
            World.Step();
            Assert.Equal(0.55f, fill.anchorMax.x, 3);
            Assert.Equal("100", Text("Value"));
            World.Run(0.2f);
            Assert.Equal(1f, fill.anchorMax.x, 3);
        }

        [Fact]
        public void OtherBodiesGetTheGameLayoutBackWithoutTheBar()
        {
            Transform[] moved = { hud.sprintIcon.transform, hud.keyItemIcon.transform };
            // Snapshots the parent, sibling index, local position, scale and world rect of both
            // icons, so the last play can be compared with the untouched layout.
            Func<object[]> place = () => moved.Select(t => (object)(t.parent, t.GetSiblingIndex(), t.localPosition, t.localScale, Corners(t))).ToArray();
            object[] before = place();
            // This body has the extra skill slots but no stand. The key item still moves beside
            // the bars but is at scale zero because no key item was set, and no bar exists yet.
            GameObject slotOnly = Game.Body("HudSlotOnlyBody", TeamIndex.Player);
            ExtraSkills.Slots(slotOnly);
            made.Add(slotOnly);
            Play(slotOnly);
            Assert.Same(hud.healthBar.transform.parent, moved[1].parent);
            Assert.Equal(Vector3.zero, moved[1].localScale);
            Assert.Null(Bar);
            Play(Game.StandUserPrefab);
            Assert.True(Bar.gameObject.activeSelf);
            // An enemy without slots restores both icons exactly and drops the added
            // LayoutElement. The bar made for the stand user is kept but deactivated.
            Play(Game.EnemyPrefab);
            Assert.Equal(before, place());
            Assert.Null(moved[1].GetComponent<UnityEngine.UI.LayoutElement>());
            Assert.False(Bar.gameObject.activeSelf);
        }

        [Fact]
        public void SealedAndBrokenStandsSaySoOnTheBar()
        {
            Modules.Language.Add("TEST_SEAL", "Frozen");
            StandUser user = Play(Game.StandUserPrefab);
            // A 2.5 s seal shows 3, and 2 a second later, so part of a second counts as a whole
            // one.
            user.Seal(2.5f, "TEST_SEAL");
            World.Step();
            Assert.Equal(("Frozen", "3"), (Text("Label"), Text("Value")));
            World.Run(1f);
            Assert.Equal("2", Text("Value"));
            user.Unseal();
            // DrainAll empties the gauge; the Spend of 1 after it is what sets off the break, and
            // the break label has no value text.
            user.DrainAll();
            user.Spend(1f);
            World.Step();
            Assert.Equal(("STAND BREAK", ""), (Text("Label"), Text("Value")));
        }
    }
}
