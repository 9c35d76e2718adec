// J16 to J19: the stand body, its tracker, a rush derived from StandRush and the arm barrage.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using HostStubs;
using JJBAMod.Modules.Stands;
using RoR2;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace JJBAMod.Tests;

public class StandBodyTests : IDisposable
{
    /// <summary>
    /// A concrete rush with fixed numbers so the tests can predict its effects: five hits at
    /// coefficient 1, a finisher at 3, a stand cost of 10, one swing sound per hit, and the recover
    /// sound as the hit sound.
    /// </summary>
    class Rush : StandRush
    {
        protected override int Hits => 5;
        protected override float HitDamageCoefficient => 1f;
        protected override float FinisherDamageCoefficient => 3f;
        protected override float StandCost => 10f;
        protected override string StartSound => "Start";
        protected override string FinishSound => "Finish";
        protected override string[] SwingSounds => new[] { "Swing" };
        protected override NetworkSoundEventDef[] HitSounds => new[] { Stands.standRecoverSound };
    }
    /// <summary>
    /// Static, so it is built by the first Ally call and reused by every later test in the class;
    /// it is never put in spawned, so it outlives each test.
    /// </summary>
    static GameObject allyPrefab;
    /// <summary>
    /// Every body or prefab a test creates is recorded here so Dispose can destroy it after the
    /// test.
    /// </summary>
    readonly List<GameObject> spawned = new();
    public StandBodyTests() => Game.Start();
    /// <summary>
    /// Destroys everything the test spawned, then steps the world twice.
    /// </summary>
    public void Dispose() { foreach (var g in spawned) Object.DestroyImmediate(g); World.Steps(2); }

    CharacterBody Spawn(GameObject prefab, float x, float z) { var b = Game.Spawn(prefab, V(x, 0, z)); spawned.Add(b.gameObject); return b; }
    /// <summary>
    /// The ??= builds the ally prefab only when the static field is still null.
    /// </summary>
    CharacterBody Ally(float x, float z) => Spawn(allyPrefab ??= Game.Body("AllyBody", TeamIndex.Player), x, z);
    static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);
    StandUser SpawnUser() => Spawn(Game.StandUserPrefab, 0, 0).GetComponent<StandUser>();
    static Animator Anim(StandUser u) => u.StandObject.GetComponentInChildren<Animator>(true);
    /// <summary>
    /// Checks both the current and the next state on layer 0, so a state counts as playing while a
    /// transition into it is still underway.
    /// </summary>
    static bool On(StandUser u, string s) => Anim(u).GetCurrentAnimatorStateInfo(0).IsName(s) || Anim(u).GetNextAnimatorStateInfo(0).IsName(s);
    static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 0.01f, $"{expected} != {actual}");
    /// <summary>
    /// Callers read AkSoundEngine.Posted.Count before an action and pass it here, so only the
    /// sounds posted after that point are compared.
    /// </summary>
    static string[] Sounds(int from) => AkSoundEngine.Posted.Skip(from).Select(p => p.eventName).ToArray();
    static float Health(CharacterBody b) => b.healthComponent.health;
    static MeshFilter[] Ghosts() => Object.FindObjectsOfType<MeshFilter>().Where(f => f.name == "StandArmGhost").ToArray();
    static MaterialPropertyBlock Block(Renderer r) { var b = new MaterialPropertyBlock(); r.GetPropertyBlock(b); return b; }
    /// <summary>
    /// Reads _Fade from the property block of the stand's skinned renderer, searching inactive
    /// children too because the model may still be hidden.
    /// </summary>
    static float Fade(StandUser u) => Block(u.StandObject.GetComponentInChildren<SkinnedMeshRenderer>(true)).GetFloat("_Fade");
    /// <summary>
    /// Swaps the StandSpecial skill's base definition for one that starts Rush, asserts that it
    /// fires, and steps once so the state is entered; the state machine is returned so tests can
    /// inspect or cancel it.
    /// </summary>
    static EntityStateMachine Fire(StandUser u)
    {
        var def = ScriptableObject.CreateInstance<StandSkillDef>();
        def.activationState = new SerializableEntityStateType(typeof(Rush));
        var skill = u.body.skillLocator.FindSkill("StandSpecial");
        skill.SetBaseSkill(def);
        Assert.True(skill.ExecuteIfReady());
        World.Step();
        return skill.stateMachine;
    }

    /// <summary>
    /// Follows one stand through its setup, manifesting, moving, pinning, sealing, model swapping
    /// and idle hide-away.
    /// </summary>
    [Fact]
    public void StandBodyAppearsFollowsActsAndGoesBack()
    {
        var u = SpawnUser();
        var enemy = Spawn(Game.EnemyPrefab, 0, 8);
        var root = u.StandObject.transform;
        var model = Anim(u).gameObject;
        Assert.Equal(u.name + "Stand", root.name);
        Assert.Equal(("StandGroup", V(3, 3, 3.2f)), (u.hitBoxGroup.groupName, u.hitBoxGroup.hitBoxes[0].transform.localScale));
        Assert.Equal("StandRushGroup", u.rushHitBoxGroup.groupName);
        // The rush box is the stand box scaled by 1.3, 1.25 and 1.35 per axis: 3×1.3 = 3.9, 3×1.25
        // = 3.75, 3.2×1.35 = 4.32.
        Near(V(3.9f, 3.75f, 4.32f), u.rushHitBoxGroup.hitBoxes[0].transform.localScale);
        // Before Manifest the cloned model sits under the stand root but is inactive.
        Assert.Equal(("TestStandModel(Clone)", root, false), (model.name, model.transform.parent, model.activeSelf));

        int sounds = AkSoundEngine.Posted.Count;
        u.Manifest();
        World.Step();
        Assert.True(model.activeSelf);
        // Straight after manifesting, the fade is only part way up; after 0.3 s it must reach
        // exactly 1.
        Assert.InRange(Fade(u), 0.05f, 0.5f);
        Assert.Contains(("Play_JJBA_StandAppear", root.gameObject), AkSoundEngine.Posted.Skip(sounds));
        World.Run(0.3f);
        Assert.Equal(1f, Fade(u));
        // With the user at the origin, the resting stand sits at the offset (0.45, 1.69, -0.7).
        Near(V(0.45f, 1.69f, -0.7f), u.StandPosition);

        // Moving 3 units to the right keeps the resting height of 1.69, and five steps are enough
        // to arrive.
        u.BeginAction(Vector3.right, 3f, 1f);
        Assert.False(u.ActionArrived(0.1f));
        World.Steps(5);
        Assert.True(u.ActionArrived(0.1f));
        Near(V(3, 1.69f, 0), u.StandPosition);
        // The enemy stands at z 8, and the targeted action ends at (0, 1, 7), one unit short of it
        // on the user's side.
        u.BeginTargetedAction(enemy.mainHurtBox, 1f, 0.15f);
        World.Steps(10);
        Assert.True(u.ActionArrived(0.1f));
        Near(V(0, 1, 7), u.StandPosition);
        u.EndAction();
        World.Run(0.5f);

        u.FloatWhileFollowing = false;
        // Twenty steps of 0.2 move the user 4 units right, so the stand keeps its offset at x 0.45
        // + 4 = 4.45 and plays MoveR while following.
        for (int i = 0; i < 20; i++) { u.transform.position += Vector3.right * 0.2f; World.Step(); }
        Assert.True(On(u, "MoveR"));
        Near(V(4.45f, 1.69f, -0.7f), u.StandPosition);
        World.Run(0.5f);
        Assert.True(On(u, "Idle") && !On(u, "MoveR"));

        // Pinning places the model at the given world position and scale; Unpin must restore both
        // the following offset and unit scale.
        u.Pin(V(-5, 0, 5), Quaternion.identity, 2f);
        World.Step();
        Near(V(-5, 0, 5), model.transform.position);
        Assert.Equal(Vector3.one * 2f, model.transform.localScale);
        u.Unpin();
        World.Run(0.5f);
        Near(V(4.45f, 1.69f, -0.7f), u.StandPosition);
        Near(Vector3.one, model.transform.localScale);

        u.Seal(1f, "SEALED");
        // A seal both unmanifests the stand and blocks use, even at zero cost.
        Assert.False(u.IsManifested || u.CanUseStand(0f));
        u.Unseal();
        Assert.True(u.CanUseStand(0f));
        u.Manifest();
        var other = Game.Prefab("OtherStandModel");
        other.AddComponent<Animator>().AddState("Appear");
        u.SetStandModel(other);
        spawned.Add(other);
        World.Step();
        // Unity's overloaded == reports the destroyed old model as null once SetStandModel has
        // replaced it.
        Assert.True(model == null);
        Assert.Equal(("OtherStandModel(Clone)", root, true), (Anim(u).name, Anim(u).transform.parent, Anim(u).gameObject.activeSelf));
        Assert.True(On(u, "Appear"));

        sounds = AkSoundEngine.Posted.Count;
        // Left idle for 3 s, the stand hides itself and posts only the disappear sound.
        World.Run(3f);
        Assert.False(Anim(u).gameObject.activeSelf);
        Assert.Equal(new[] { "Play_JJBA_StandDisappear" }, Sounds(sounds));
    }

    /// <summary>
    /// The enemies stand at z 15 straight ahead, at (5, 8) and (2, 8), and the expected pick is (1,
    /// 10); the ally at (0, 5) must never be chosen.
    /// </summary>
    [Fact]
    public void TrackerMarksTheEnemyNearestTheAim()
    {
        var u = SpawnUser();
        Ally(0, 5);
        Spawn(Game.EnemyPrefab, 0, 15);
        Spawn(Game.EnemyPrefab, 5, 8);
        Spawn(Game.EnemyPrefab, 2, 8);
        var aimed = Spawn(Game.EnemyPrefab, 1, 10);
        World.Run(0.2f);
        var tracker = StandTracker.Of(u.gameObject);
        Assert.Same(aimed.mainHurtBox, tracker.GetTrackingTarget());
        var mark = Object.FindObjectsOfType<SpriteRenderer>().Single(r => r.transform.root.name == "StandTrackingIndicator(Clone)");
        Assert.Equal(Color.red, mark.color);
        Near(aimed.mainHurtBox.transform.position, mark.transform.position);

        // The target clears while sealed and comes back on Unseal; draining the gauge also clears
        // it.
        u.Seal(1f, null);
        Assert.Null(tracker.GetTrackingTarget());
        u.Unseal();
        Assert.NotNull(tracker.GetTrackingTarget());
        u.DrainAll();
        Assert.Null(tracker.GetTrackingTarget());
        // Spending with an empty gauge breaks the stand, which clears the target and hides the red
        // indicator.
        u.Spend(1f);
        World.Run(0.2f);
        Assert.True(u.IsBroken);
        Assert.Null(tracker.GetTrackingTarget());
        Assert.False(mark.gameObject.activeInHierarchy);
    }

    [Fact]
    public void RushHitsTheTargetInsideItsBoxAndEndsInMain()
    {
        var u = SpawnUser();
        var enemy = Spawn(Game.EnemyPrefab, 0, 6);
        var aside = Spawn(Game.EnemyPrefab, 4, 6);
        var ally = Ally(0.5f, 6);
        var animator = u.body.modelLocator.modelTransform.GetComponent<Animator>();
        animator.AddState("StandRush", 1);
        World.Run(0.2f);
        int sounds = AkSoundEngine.Posted.Count;
        var machine = Fire(u);
        Assert.IsType<Rush>(machine.state);
        // Firing takes the rush cost of 10, so the gauge is expected just above 90.
        Assert.InRange(u.Gauge, 90f, 90.1f);
        Assert.True(animator.GetCurrentAnimatorStateInfo(1).IsName("StandRush"));
        // The playback rate is compared to four decimals against 1/1.9, about 0.5263.
        Assert.Equal(1f / 1.9f, animator.GetFloat("ThrowBomb.playbackRate"), 4);
        World.Run(0.2f);
        Near(V(0, 1, 5), u.StandPosition);
        Assert.True(On(u, "Rush"));
        // Bodies start at 110 health, so the first hit takes 12. Five hits plus a finisher at 3
        // give 8 coefficients: 8 × 12 = 96, and 110 − 96 = 14 at the end.
        Assert.Equal(98f, Health(enemy));
        World.Run(1.8f);
        Assert.True(On(u, "RushFinish"));
        Assert.IsType<Idle>(machine.state);
        // The enemy at x 4 lies outside the rush box, and the ally is never damaged, so both stay
        // at 110.
        Assert.Equal((14f, 110f, 110f), (Health(enemy), Health(aside), Health(ally)));
        string hit = Stands.standRecoverSound.eventName;
        var swings = Enumerable.Repeat(new[] { "Swing", hit }, 5).SelectMany(s => s);
        // Expected order: start, appear, then a swing and a hit sound for each of the five hits,
        // then the finish and one more hit sound.
        Assert.Equal(new[] { "Start", "Play_JJBA_StandAppear" }.Concat(swings).Concat(new[] { "Finish", hit }), Sounds(sounds));
    }

    [Fact]
    public void BarrageThrowsArmAfterimagesUntilTheRushEnds()
    {
        var u = SpawnUser();
        Fire(u);
        World.Steps(3);
        var ghost = Ghosts()[0];
        // Each afterimage mesh holds a single triangle, and it must move forward along z within
        // one step.
        Assert.All(Ghosts(), g => Assert.Equal(new[] { 0, 1, 2 }, g.sharedMesh.triangles));
        Vector3 start = ghost.transform.position;
        World.Step();
        Assert.True(ghost.transform.position.z > start.z);
        Assert.InRange(Block(ghost.GetComponent<MeshRenderer>()).GetColor("_Color").a, 0.01f, 0.64f);
        var particles = u.StandObject.GetComponentsInChildren<ParticleSystem>();
        Assert.Equal(2, particles.Length);
        Assert.All(particles, p => Assert.True(p.isEmitting));
        // A ghost lasts under 0.17 s; after the rush ends, all ghosts are gone and both particle
        // systems stop emitting.
        World.Run(0.17f);
        Assert.True(ghost == null);

        World.Run(2f);
        Assert.Empty(Ghosts());
        Assert.All(particles, p => Assert.False(p.isEmitting));

        u.Manifest();
        int played = Anim(u).Played.Count;
        // Four afterimages over 0.4 s cycle through the two given states, so Punch3 and RushFinish
        // alternate twice.
        u.ShowAfterimages("Rush", 0.4f, 4, "Punch3", "RushFinish");
        World.Run(0.4f);
        Assert.Equal(new[] { "Punch3", "RushFinish", "Punch3", "RushFinish" }, Anim(u).Played.Skip(played));
    }

    [Fact]
    public void UntargetedRushFollowsTheAim()
    {
        var u = SpawnUser();
        // The enemy at (3, 0) is off the forward aim and untouched at first; turning the aim to
        // the right swings the stand to (2.6, 1.69, 0), and the enemy then takes damage.
        var enemy = Spawn(Game.EnemyPrefab, 3, 0);
        World.Run(0.2f);
        Fire(u);
        World.Run(0.3f);
        Near(V(0, 1.69f, 2.6f), u.StandPosition);
        Assert.Equal(110f, Health(enemy));
        u.body.inputBank.aimDirection = Vector3.right;
        World.Run(0.5f);
        Near(V(2.6f, 1.69f, 0), u.StandPosition);
        Assert.True(Health(enemy) < 110f);
    }

    [Fact]
    public void DeadTargetLeavesTheStandInPlaceOrOnTheAim()
    {
        var u = SpawnUser();
        // Runs the same kill once with a plain targeted action and once with a rush.
        foreach (bool rush in new[] { false, true })
        {
            var enemy = Spawn(Game.EnemyPrefab, 0, 6);
            World.Run(0.2f);
            if (rush) Fire(u);
            else { u.Manifest(); u.BeginTargetedAction(enemy.mainHurtBox, 3f, 0.15f); }
            World.Run(0.3f);
            Near(V(0, 1, 5), u.StandPosition);
            enemy.healthComponent.TakeDamage(new DamageInfo { damage = 1000f });
            World.Run(0.3f);
            Assert.True(u.IsActing);
            // After the target dies, the action keeps running: the plain action holds at (0, 1,
            // 5), while the rush falls back to the aim point (0, 1.69, 2.6).
            Near(rush ? V(0, 1.69f, 2.6f) : V(0, 1, 5), u.StandPosition);
        }
    }

    [Fact]
    public void CancelledRushPutsTheStandBackToIdle()
    {
        var u = SpawnUser();
        var enemy = Spawn(Game.EnemyPrefab, 0, 6);
        World.Run(0.2f);
        var machine = Fire(u);
        World.Run(0.5f);
        int sounds = AkSoundEngine.Posted.Count;
        float health = Health(enemy);
        // Cancelling mid-rush must return both the machine and the stand to idle, clear the ghosts
        // and particles, and stop all further damage and the finish sound.
        machine.SetNextStateToMain();
        World.Run(0.3f);
        Assert.IsType<Idle>(machine.state);
        Assert.True(u.IsManifested && On(u, "Idle"));
        Assert.Empty(Ghosts());
        Assert.All(u.StandObject.GetComponentsInChildren<ParticleSystem>(), p => Assert.False(p.isEmitting));
        World.Run(1.5f);
        Assert.Equal(health, Health(enemy));
        Assert.DoesNotContain("Finish", Sounds(sounds));
    }

    [Fact]
    public void AfterimagesKeepOnlyFacesWhollyOnArmBones()
    {
        var model = Game.Prefab("BonesStandModel");
        model.AddComponent<Animator>().AddState("Idle");
        var bones = new[] { "Hand_R", "左ひじ", "Clavicle_Arm.L", "肩腕.R", "Head" }.Select(n => Game.Child(model, n).transform).ToArray();
        var mesh = new Mesh { vertices = new Vector3[15] };
        // Vertices map to bones in threes, giving five faces: bone 0 only, bones 0 and 1 mixed,
        // bone 2 only, bone 3 only, and bones 0 and 4 (Head).
        mesh.boneWeights = new[] { 0, 0, 0, 0, 1, 1, 2, 2, 2, 3, 3, 3, 0, 0, 4 }.Select(b => new BoneWeight { boneIndex0 = b, weight0 = 1f }).ToArray();
        mesh.triangles = Enumerable.Range(0, 15).ToArray();
        var skin = Game.Child(model, "Body").AddComponent<SkinnedMeshRenderer>();
        (skin.sharedMesh, skin.bones) = (mesh, bones);
        var u = SpawnUser();
        u.SetStandModel(model);
        spawned.Add(model);
        u.Manifest();
        u.ShowAfterimages("Rush", 0.2f);
        World.Steps(3);
        Assert.NotEmpty(Ghosts());
        // Each ghost is expected to hold two faces re-indexed as 0 to 5.
        Assert.All(Ghosts(), g => Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, g.sharedMesh.triangles));
    }
}
