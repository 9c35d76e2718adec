// The one stand-in world the tests share: the plug-in loaded by the stand-in loader from a plugins folder, a character
// add-on's part (a stand user's body prefab with its stand, tracker and stand special), and the game's load, once.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using EntityStates;
using HostStubs;
using JJBAMod.Modules;
using JJBAMod.Modules.Stands;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JJBAMod.Tests
{
    /// <summary>
    /// Shared set-up that every test class calls into. Start fills its statics once and every test
    /// then reads them, and the assembly attribute runs tests one at a time so none of them races
    /// on this state.
    /// </summary>
    public static class Game
    {
        /// <summary>
        /// Everything the loader and the config writer touch sits under the test output folder, so
        /// Start can wipe it and rebuild it.
        /// </summary>
        public static readonly string Root = Path.Combine(AppContext.BaseDirectory, "BepInEx");
        public static readonly string PluginFolder = Path.Combine(Root, "plugins", "JJBACore");
        /// <summary>
        /// Path where the loader's config file ends up; KeysTests and LoadingTests read it and
        /// rewrite it.
        /// </summary>
        public static string ConfigPath => Path.Combine(Root, "config", JJBAPlugin.MODUID + ".cfg");
        public static JJBAPlugin Plugin;
        public static GameObject StandUserPrefab, EnemyPrefab, StandModel;
        public static StandDefinition Definition;
        public static StandSkillDef Special;
        static bool started;

        // Loads the plug-in, lets the add-on add its content, then runs the game's load.
        public static void Start()
        {
            // Makes Start idempotent: the first call does all the work and later calls return at
            // once.
            if (started) return;
            started = true;
            // The old tree is deleted first so the config file is written fresh from defaults,
            // which the text matching in the config tests relies on.
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            Directory.CreateDirectory(PluginFolder);
            // The plug-in's assembly and two further files are copied side by side into the folder
            // that JJBAPlugin.Folder is later expected to report.
            foreach (string file in new[] { "JJBACore.dll", "jjbacore", "JJBACore.bnk" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(PluginFolder, file));
            // Server mode is turned on before the plug-in starts; GaugeTests switches it off
            // briefly to read the gauge the way a client sees it.
            NetworkServer.active = true;
            // Single() throws unless exactly one plug-in was found, so a missing or extra dll
            // fails here.
            Plugin = (JJBAPlugin)Chainloader.Start(Path.Combine(Root, "plugins"), Path.Combine(Root, "config")).Single();
            // AddOn has to run between the plug-in start and RoR2Application.Load, because content
            // added after the load never reaches the catalogs (see
            // ContentReachesTheCatalogsBeforeTheLoadOnly).
            AddOn();
            RoR2Application.Load();
        }

        /// <summary>
        /// Builds what a character add-on would contribute: a stand model, a stand user body wired
        /// to its definition, tracker and special, and a plain enemy. Both bodies are then queued
        /// for the content pack.
        /// </summary>
        static void AddOn()
        {
            StandModel = Prefab("TestStandModel");
            Animator animator = StandModel.AddComponent<Animator>();
            foreach (string state in new[] { "Idle", "MoveF", "MoveB", "MoveL", "MoveR", "MoveFast", "Appear", "Rush", "RushFinish", "Punch3" })
                animator.AddState(state);
            GameObject skin = Child(StandModel, "Body");
            // The bone weights below index into this array, so index 0 is the first child, 1 the
            // second and 2 the spine.
            Transform[] bones = { Child(StandModel, "腕.L").transform, Child(StandModel, "肩.L").transform, Child(StandModel, "spine").transform };
            Mesh mesh = new Mesh { vertices = new Vector3[9] };
            // Faces 0-2 lie on the arm, 3-5 touch the shoulder, 6-8 on the spine.
            mesh.boneWeights = new[] { 0, 0, 0, 0, 0, 1, 2, 2, 2 }.Select(b => new BoneWeight { boneIndex0 = b, weight0 = 1f }).ToArray();
            // The triangle indices are just 0 to 8, so vertices 0-2, 3-5 and 6-8 form the three
            // triangles. Only the middle triangle mixes bones, with two vertices on bone 0 and one
            // on bone 1.
            mesh.triangles = Enumerable.Range(0, 9).ToArray();
            SkinnedMeshRenderer renderer = skin.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh;
            renderer.bones = bones;
            // Bounds are centred one unit up with size 2, so the box spans 0 to 2 on y.
            renderer.localBounds = new Bounds(Vector3.up, Vector3.one * 2f);

            // The name token gets its text on the next line, and HudTests expects "Test Stand" as
            // the gauge bar label.
            Definition = new StandDefinition { standNameToken = "TEST_STAND_NAME", standModelPrefab = StandModel, color = Color.red };
            JJBAMod.Modules.Language.Add("TEST_STAND_NAME", "Test Stand");
            StandUserPrefab = Body("TestStandUserBody", TeamIndex.Player);
            Stands.AddStandUser(StandUserPrefab, "TEST_STAND", Definition);
            StandUserPrefab.AddComponent<StandTracker>();
            // The special enters the stock Idle state and costs 20 gauge; LoadingTests checks that
            // it ends up in the mod's content pack skill list.
            Special = ScriptableObject.CreateInstance<StandSkillDef>();
            Special.activationState = new SerializableEntityStateType(typeof(Idle));
            Special.standCost = 20f;
            ExtraSkills.AddStandSpecial(StandUserPrefab, Special);
            EnemyPrefab = Body("TestEnemyBody", TeamIndex.Monster);
            // Both bodies go into the pack before the load, which is how
            // BodyCatalog.FindBodyIndex("TestStandUserBody") resolves later.
            ContentPacks.bodyPrefabs.Add(StandUserPrefab);
            ContentPacks.bodyPrefabs.Add(EnemyPrefab);
        }

        /// <summary>
        /// Clones a scratch object through PrefabAPI without network registration, then destroys
        /// the scratch so only the clone is left.
        /// </summary>
        public static GameObject Prefab(string name)
        {
            GameObject source = new GameObject(name);
            GameObject prefab = PrefabAPI.InstantiateClone(source, name, false);
            UnityEngine.Object.DestroyImmediate(source);
            return prefab;
        }

        /// <summary>
        /// Passing worldPositionStays false keeps the child's local position and rotation at their
        /// defaults relative to the parent.
        /// </summary>
        public static GameObject Child(GameObject parent, string name)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        // A plain body as a character add-on builds one: stats, health, team, aim, a Body and a Weapon state
        // machine, a model with an animator, and a hurt box on the model.
        public static GameObject Body(string name, TeamIndex team)
        {
            GameObject body = Prefab(name);
            body.AddComponent<TeamComponent>().teamIndex = team;
            body.AddComponent<CharacterBody>();
            HealthComponent health = body.AddComponent<HealthComponent>();
            body.AddComponent<InputBankTest>();
            body.AddComponent<CharacterDirection>();
            body.AddComponent<CharacterMotor>();
            body.AddComponent<SkillLocator>();
            // KeysTests looks up the Weapon machine to see which state a skill started.
            foreach (string machine in new[] { "Body", "Weapon" }) body.AddComponent<EntityStateMachine>().customName = machine;
            GameObject model = Child(body, "Model");
            Animator animator = model.AddComponent<Animator>();
            animator.AddLayer("Gesture, Override");
            animator.AddLayer("FullBody, Override");
            model.AddComponent<CharacterModel>();
            // ModelLocator points at the child model so code starting from the body can reach its
            // animator, CharacterModel and hurt box.
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            GameObject hurt = Child(model, "HurtBox");
            hurt.transform.localPosition = Vector3.up;
            hurt.AddComponent<SphereCollider>();
            HurtBox hurtBox = hurt.AddComponent<HurtBox>();
            // The hurt box reports hits to the body's own HealthComponent, and isBullseye marks it
            // as the main target box.
            hurtBox.healthComponent = health;
            hurtBox.isBullseye = true;
            return body;
        }

        /// <summary>
        /// Calls Start so any test can spawn first; facing defaults to world forward. One
        /// World.Step runs before the CharacterBody is returned, so the new body has been through a
        /// frame.
        /// </summary>
        public static CharacterBody Spawn(GameObject prefab, Vector3 position, Vector3? facing = null)
        {
            Start();
            GameObject body = UnityEngine.Object.Instantiate(prefab, position, Quaternion.LookRotation(facing ?? Vector3.forward));
            World.Step();
            return body.GetComponent<CharacterBody>();
        }

        /// <summary>
        /// Returns the newest log line containing the text, or null when no line does.
        /// </summary>
        public static string LastLog(string contains) => BepInEx.Logging.Logger.Lines.LastOrDefault(l => l.Contains(contains));
    }
}
