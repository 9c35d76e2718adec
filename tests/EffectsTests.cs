// J6, J23 to J28: the explosion flipbook, knife guard, display facing, FX, tokens, item displays and timed states.
using System.Collections.Generic;
using JJBAMod.Modules;
using JJBAMod.Modules.BaseStates;
using JJBAMod.Modules.Characters;
using JJBAMod.Modules.Stands;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;
using static HostStubs.World;
using static Xunit.Assert;
using static JJBAMod.Modules.FX;
using static JJBAMod.Modules.Tokens;
using Group = RoR2.ItemDisplayRuleSet.KeyAssetRuleGroup;
using static UnityEngine.Object;

namespace JJBAMod.Tests
{
    public class EffectsTests
    {
        /// <summary>
        /// xUnit builds a new instance for each fact, so each test starts from a fresh game.
        /// </summary>
        public EffectsTests() => Game.Start();

        /// <summary>
        /// Instantiates the prefab under an optional parent and takes the first T on the clone or
        /// its children. It then destroys the prefab, so only the clone stays in the scene.
        /// </summary>
        static T Made<T>(GameObject prefab, Transform parent = null) where T : Component { T c = Instantiate(prefab, parent).GetComponentInChildren<T>(); DestroyImmediate(prefab); return c; }

        [Fact]
        public void ExplosionFlipbookPlaysFacesTheCameraAndGoes()
        {
            // The camera is tagged MainCamera and tilted and turned so that a billboard copying
            // its rotation can be told apart from an unrotated one.
            Camera cam = new GameObject("Cam") { tag = "MainCamera" }.AddComponent<Camera>();
            cam.transform.rotation = Quaternion.Euler(20, 45, 0);
            EffectManager.SpawnEffect(SharedEffects.bitesTheDustExplosionEffect, new EffectData { origin = Vector3.up }, false);
            SpriteFlipbook flip = FindObjectOfType<SpriteFlipbook>();
            SpriteRenderer r = flip.GetComponent<SpriteRenderer>();
            Run(0.51f);
            // About half a second in, the sprite shows a 128-pixel cell of the sheet. At 128
            // pixels per unit that cell is one unit wide.
            Equal((new Rect(128, 512, 128, 128), 128f), (r.sprite.rect, r.sprite.pixelsPerUnit));
            // The flipbook copies the camera's rotation, so it always faces the view.
            Equal(cam.transform.rotation, flip.transform.rotation);
            True(r.enabled);
            // At 1.29 s the last frame is over and the renderer is hidden, but the object lives on
            // until 1.44 s.
            Run(0.78f);
            False(r.enabled);
            True(flip);
            Run(0.15f);
            False(flip);
            DestroyImmediate(cam.gameObject);
        }

        [Fact]
        public void FlipbookWrapsOnlyWithLoop()
        {
            // Passing true finds the flipbook even if it sits on an inactive child of the effect
            // prefab. Both copies play from the same sheet.
            SpriteFlipbook sheet = SharedEffects.bitesTheDustExplosionEffect.GetComponentInChildren<SpriteFlipbook>(true);
            SpriteRenderer once = Instantiate(sheet).GetComponent<SpriteRenderer>(), looped = Instantiate(sheet).GetComponent<SpriteRenderer>();
            looped.GetComponent<SpriteFlipbook>().loop = true;
            Run(1.3f);
            False(once.enabled);
            True(looped.enabled);
            // Without loop the sheet stops and hides by 1.3 s. With loop it wraps round and is
            // showing another cell at the same time.
            Equal(new Rect(128, 896, 128, 128), looped.sprite.rect);
            foreach (var f in new[] { once, looped }) DestroyImmediate(f.gameObject);
        }

        [Fact]
        public void KnivesIgnoreTheirOwnerAndEachOtherAndLogHits()
        {
            CharacterBody user = Game.Spawn(Game.StandUserPrefab, Vector3.zero), enemy = Game.Spawn(Game.EnemyPrefab, Vector3.forward * 5);
            // The stand gets its own collider so the test can check that a knife ignores the stand
            // as well as its owner.
            Collider stand = StandUser.Of(user.gameObject).StandObject.AddComponent<BoxCollider>();
            Collider self = user.GetComponentInChildren<Collider>(), target = enemy.GetComponentInChildren<Collider>();
            // The target's collider goes on the EntityPrecise layer because the hit log names the
            // layer it was struck on.
            target.gameObject.layer = LayerIndex.entityPrecise.intVal;
            // Builds a knife prefab with a collider, an owned projectile controller and the guard,
            // then keeps only the instantiated clone.
            ProjectileController Throw(GameObject owner)
            {
                var knife = Game.Prefab("Knife");
                knife.AddComponent<BoxCollider>();
                knife.AddComponent<ProjectileController>().owner = owner;
                knife.AddComponent<KnifeCollisionGuard>();
                return Made<ProjectileController>(knife);
            }
            ProjectileController a = Throw(user.gameObject), b = Throw(user.gameObject), stray = Throw(null);
            // One step lets the clones run a frame before any impact is tested.
            Step();
            // Knife a must not hit its owner, the stand, or another knife. This includes the
            // ownerless stray, so knives ignore each other whatever their owner.
            foreach (Collider c in new[] { self, stand, b.GetComponent<Collider>(), stray.GetComponent<Collider>() })
                False(a.Impact(c));
            // A knife with no owner has no one to ignore, so it hits the user.
            True(stray.Impact(self));
            True(a.Impact(target));
            // The log line names the hit collider, its layer and its root object.
            EndsWith("knife hit HurtBox (layer EntityPrecise, root TestEnemyBody(Clone))", Game.LastLog("knife hit"));
            // Destroy is deferred, so the following Step lets the removals happen before the next
            // test.
            foreach (Component c in new Component[] { a, b, stray, user, enemy }) Destroy(c.gameObject);
            Step();
        }

        /// <summary>
        /// Builds a display model with a mesh, a head (頭) and a "c nose" point at +x (face 1) or -x
        /// (face -1) of the head. With shoulders set, 肩.R sits at z -0.2 and 肩.L at z +0.2. It
        /// returns the facing component, the mesh renderer and the nose of the instantiated clone.
        /// </summary>
        static (DisplayFacing, Renderer, Transform) Display(Transform slot, bool shoulders, float face = 1)
        {
            var model = Game.Prefab("Display");
            Game.Child(model, "Mesh").AddComponent<MeshRenderer>();
            if (shoulders)
            {
                Game.Child(model, "肩.R").transform.localPosition = new Vector3(0, 1, -0.2f);
                Game.Child(model, "肩.L").transform.localPosition = new Vector3(0, 1, 0.2f);
            }
            Game.Child(model, "頭").transform.localPosition = Vector3.up;
            Game.Child(model, "c nose").transform.localPosition = new Vector3(face, 1, 0);
            model.AddComponent<DisplayFacing>();
            DisplayFacing d = Made<DisplayFacing>(model, slot);
            return (d, d.GetComponentInChildren<Renderer>(), d.transform.Find("c nose"));
        }

        [Fact]
        public void DisplayModelFacesTheSlotOnceSettled()
        {
            var slot = new GameObject("Slot").transform;
            slot.rotation = Quaternion.Euler(0, 30, 0);
            var (facing, r, nose) = Display(slot, true);
            var (_, back, nose2) = Display(slot, true, -1);
            // The model settles while time is frozen. At 0.1 s it is still hidden while it waits,
            // and by 0.22 s it is shown and its facing component has switched itself off.
            Time.timeScale = 0f;
            Run(0.1f);
            bool waited = !r.enabled;
            Run(0.12f);
            Time.timeScale = 1f;
            True(waited && r.enabled && back.enabled && !facing.enabled);
            // A nose that starts in front of the head and one that starts behind both end up
            // pointing along the slot's forward axis, within a tenth of a degree.
            foreach (Transform n in new[] { nose, nose2 })
                True(Vector3.Angle(n.position - n.parent.Find("頭").position, slot.forward) < 0.1f);
            DestroyImmediate(slot.gameObject);
        }

        [Fact]
        public void DisplayFacingNeedsShouldersAndShowsOnDisable()
        {
            var slot = new GameObject("Slot").transform;
            var (bare, r, _) = Display(slot, false);
            // Without shoulder bones there is nothing to turn by. The model is shown at once, the
            // component disables itself, and the rotation stays identity.
            True(r.enabled && !bare.enabled);
            Run(1.1f);
            Equal(Quaternion.identity, bare.transform.rotation);
            var (early, r2, _) = Display(slot, true);
            False(r2.enabled);
            // Disabling the component while the model waits shows the renderer immediately.
            early.enabled = false;
            True(r2.enabled);
            DestroyImmediate(slot.gameObject);
        }

        [Fact]
        public void FxBuildsTexturesParticlesAndLights()
        {
            // Each texture is checked at a pixel that should be solid and one that should be
            // clear. For example, Ring is opaque at (118,64) but clear at its centre (64,64), and
            // Spark is clear at its right edge (31,16).
            foreach (var (t, x, y, ox, oy) in new[] { (SoftDot, 32, 32, 0, 0), (Ring, 118, 64, 64, 64), (Spark, 16, 16, 31, 16), (Streak, 64, 16, 0, 16), (Band, 1, 16, 1, 0) })
                True(t.GetPixel(x, y).a > 0.95f && t.GetPixel(ox, oy).a < 0.05f);
            True(Streak.GetPixel(64, 0).a < 0.01f);

            // The effect keeps a 0.5 s lifetime and the sound name, which ends up on its
            // EffectComponent.
            var fx = NewEffect("TestBurst", 0.5f, "Play_test");
            Equal("Play_test", fx.GetComponent<EffectComponent>().soundName);
            var ps = Particles(fx, "Sparks", Spark, Facing.Stretched);
            Burst(ps, 12);
            Life(ps, 0.2f, 0.4f, 1, 2);
            Colors(ps, Color.red, Color.blue);
            Blast(ps, 0.5f, 2);
            Circle(ps, 3);
            Gravity(ps, 0.5f);
            Drag(ps, 0.3f);
            var b = new ParticleSystem.Burst[1];
            ps.emission.GetBursts(b);
            var main = ps.main;
            // Checks how the helper arguments land on the particle system: 12 particles per burst,
            // lifetime max 0.4, size max 2, gravity 0.5, drag 0.3 as the dampen value, and a
            // circle of radius 3 turned -90 on x.
            Equal((12f, 0.4f, 2f, 0.5f, 0.3f, 3f, -90f), (b[0].count.constant, main.startLifetime.constantMax, main.startSize.constantMax, main.gravityModifier.constant, ps.limitVelocityOverLifetime.dampen, ps.shape.radius, ps.shape.rotation.x));
            // Colors fades from red to blue and ends at zero alpha.
            Equal((Color.blue, 0f, 6f), (ps.colorOverLifetime.color.gradient.colorKeys[1].color, ps.colorOverLifetime.color.gradient.Evaluate(1).a, ps.sizeOverLifetime.size.curve.keys[0].outTangent));
            Grow(ps, 1, 3);
            Sphere(ps, 2);
            // Grow(1, 3) makes a size curve that reads 2 halfway through: 1 + (3 - 1) × 0.5.
            Equal((2f, ParticleSystemShapeType.Sphere), (ps.sizeOverLifetime.size.curve.Evaluate(0.5f), ps.shape.shapeType));
            AddLight(fx, Color.yellow, 5, 2, 0.5f);
            var light = Made<Light>(fx);
            Equal((Color.yellow, 5f), (light.color, light.range));
            Run(0.25f);
            // The light starts at intensity 2 and is near 1 a quarter second in, halfway through
            // the effect's 0.5 s. By 0.55 s it is gone with the effect.
            InRange(light.intensity, 0.9f, 1.1f);
            Run(0.3f);
            False(light);
        }

        [Fact]
        public void TokensStyleTextsAndNameAchievements()
        {
            JJBAMod.Modules.Language.Add("TEST_DESC", agilePrefix + DamageValueText(2.5f) + UtilityText("a") + DamageText("b") + HealthText("c") + RedText("d") + KeywordText("K", "s") + ScepterDescription("e"));
            // Each helper wraps its text in a game style tag. DamageValueText(2.5) becomes "250%
            // damage", and the scepter line is added after a newline in its own colour.
            Equal("<style=cIsUtility>Agile.</style> <style=cIsDamage>250% damage</style><style=cIsUtility>a</style><style=cIsDamage>b</style><style=cIsHealth>c</style><style=cIsHealth>d</style><style=cKeywordName>K</style><style=cSub>s</style>\n<color=#d299ff>SCEPTER: e</color>",
                RoR2.Language.GetString("TEST_DESC"));
            // The achievement id is upper-cased between ACHIEVEMENT_ and _NAME or _DESCRIPTION, so
            // "myId" gives ACHIEVEMENT_MYID_NAME.
            Equal("ACHIEVEMENT_MYID_NAME ACHIEVEMENT_MYID_DESCRIPTION", GetAchievementNameToken("myId") + " " + GetAchievementDescriptionToken("myId"));
        }

        /// <summary>
        /// Wraps one follower prefab in a rule group with a single rule.
        /// </summary>
        static Group Of(GameObject f) => new Group { displayRuleGroup = new DisplayRuleGroup { rules = new[] { new ItemDisplayRule { followerPrefab = f } } } };

        /// <summary>
        /// Keeps the prefab map it sees during SetItemDisplayRules and adds a rule that uses the
        /// test knife taken from that map.
        /// </summary>
        class Displays : ItemDisplaysBase
        {
            public Dictionary<string, GameObject> seen;
            protected override void SetItemDisplayRules(List<Group> rules)
            {
                seen = ItemDisplays.itemDisplayPrefabs;
                rules.Add(Of(seen["DisplayTestKnife"]));
            }
        }

        [Fact]
        public void ItemDisplaysDrawOnTheGamesPrefabsWhileSetting()
        {
            var knife = Game.Prefab("DisplayTestKnife");
            var (theirs, mine) = (ScriptableObject.CreateInstance<ItemDisplayRuleSet>(), ScriptableObject.CreateInstance<ItemDisplayRuleSet>());
            // The game's rule set includes an empty group, so groups without rules must be passed
            // over while prefabs are collected.
            theirs.keyAssetRuleGroups = new[] { new Group(), Of(knife) };
            var model = Game.EnemyPrefab.GetComponentInChildren<CharacterModel>(true);
            model.itemDisplayRuleSet = theirs;
            var displays = new Displays();
            displays.SetItemDisplays(mine);
            // The enemy prefab is shared between tests, so its rule set is cleared again before
            // the checks.
            model.itemDisplayRuleSet = null;
            Same(knife, displays.seen["DisplayTestKnife"]);
            Same(knife, Single(mine.keyAssetRuleGroups).displayRuleGroup.rules[0].followerPrefab);
            // The prefab map can be reached only while SetItemDisplays runs; afterwards it is null
            // again.
            Null(ItemDisplays.itemDisplayPrefabs);
            DestroyImmediate(knife);
        }

        /// <summary>
        /// Lasts one second at base speed and starts casting at 20%. It records fixedAge when the
        /// cast starts and ends, and counts the fixed updates in between.
        /// </summary>
        class Timed : BaseTimedSkillState
        {
            public float enter, exit;
            public int casting;
            public override float TimedBaseDuration => 1f;
            public override float TimedBaseCastStartPercentTime => 0.2f;
            protected override void OnCastEnter() => enter = fixedAge;
            protected override void OnCastFixedUpdate() => casting++;
            protected override void OnCastExit() => exit = fixedAge;
        }
        class TimedWithEnd : Timed { public override float TimedBaseCastEndPercentTime => 0.5f; }

        [Fact]
        public void TimedStatesCastOnTheirSharesThenGoToMain()
        {
            var body = Game.Spawn(Game.EnemyPrefab, Vector3.zero);
            // An attack speed of 2 halves every duration: 1 s becomes 0.5 s and the cast start
            // becomes 0.1 s.
            body.baseAttackSpeed = 2f;
            body.RecalculateStats();
            var weapon = EntityStateMachine.FindByCustomName(body.gameObject, "Weapon");
            foreach (var example in new BaseTimedSkillState[] { new ExampleTimedSkillState(), new ExampleDelayedSkillState() })
            {
                weapon.SetState(example);
                // Both example states are still running at 0.7 s even at double speed, and both
                // have returned to Idle by 0.8 s.
                Run(0.7f);
                Same(example, weapon.state);
                Run(0.1f);
                IsType<EntityStates.Idle>(weapon.state);
            }
            foreach (Timed t in new[] { new TimedWithEnd(), new Timed() })
            {
                weapon.SetState(t);
                Run(0.52f);
                // TimedWithEnd stops casting at 50% of 0.5 s, which is 0.25 s. Plain Timed casts
                // until its 0.5 s end.
                float end = t is TimedWithEnd ? 0.25f : 0.5f;
                InRange(t.enter, 0.1f, 0.12f);
                InRange(t.exit, end, end + 0.02f);
                // The count is close to one fixed update per sixtieth of a second of casting. For
                // Timed that is (0.5 - 0.1) × 60 = 24, with up to 2 extra allowed.
                InRange(t.casting, (end - t.enter) * 60, (end - t.enter) * 60 + 2);
                IsType<EntityStates.Idle>(weapon.state);
            }
            DestroyImmediate(body.gameObject);
        }
    }
}
