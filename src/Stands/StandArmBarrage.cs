/*
 * Plays an arm-barrage effect on a stand. Begin starts a timed run. Each Update first ages, moves
 * and fades the live afterimages, then, while time remains, flips the animator between two states
 * and spawns afterimages at a fixed rate. Each afterimage is a baked copy of a skinned mesh cut
 * down to its arm faces, using a per-mesh index cache that all instances share, and placed on an
 * unparented object. Afterimages outlive the run: Stop and the timer's end only halt spawning and
 * particles, while OnDisable removes them at once. The emitters and material are built once and
 * reused by later Begin calls.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JJBAMod.Modules.Stands
{
    /// <summary>
    /// Arm barrage effect: the animator alternates between two attack states while afterimages of the arms are
    /// baked from the skinned meshes, thrown forward and faded out. Only arm faces are copied, so the rest of the
    /// body leaves no trail. Flashes and speed streaks are emitted around the barrage while it runs.
    /// </summary>
    public class StandArmBarrage : MonoBehaviour
    {
        /// <summary>
        /// At 34 per second a spawn falls due about every 0.029 s, so with a 0.17 s life roughly
        /// six waves are visible at once, each wave holding one ghost per renderer that has arm
        /// faces.
        /// </summary>
        private const float rate = 34f; // afterimages per second
        private const float life = 0.17f;
        /// <summary>
        /// Half-widths of the ellipse, sideways and upward, over which each wave's offset is
        /// scattered before the stand's x scale is applied.
        /// </summary>
        private const float spreadSide = 0.7f;
        private const float spreadUp = 0.5f;
        private const float pullBack = 0.35f; // they start just behind the arms
        /// <summary>
        /// Whole distance an afterimage travels forward over its life, also multiplied by the x
        /// scale.
        /// </summary>
        private const float thrust = 1.3f;
        private const float alternateInterval = 0.09f;

        /// <summary>
        /// remaining counts the run down; at or below zero nothing spawns or flips. spawnTimer
        /// keeps its fractional remainder across frames and runs, so the spawn rate stays even.
        /// </summary>
        private float remaining, spawnTimer;
        private Color color;
        private string alternateA, alternateB;
        private float alternateTimer;
        private bool alternateFlip;
        private Animator animator;
        private SkinnedMeshRenderer[] renderers;
        private Material material;
        private ParticleSystem flashes, lines;
        private readonly List<Ghost> ghosts = new List<Ghost>();
        /// <summary>
        /// Static cache keyed by shared mesh, filled on first use. An empty entry marks a mesh with
        /// no usable arm faces, which is then skipped without being scanned again.
        /// </summary>
        private static readonly Dictionary<Mesh, int[]> armTriangles = new Dictionary<Mesh, int[]>();

        /// <summary>
        /// Setting alternateTimer to 0 makes the first flip happen on the next Update.
        /// alternateFlip is not reset, so which state plays first follows the last flip of the
        /// previous run.
        /// </summary>
        public void Begin(float duration, Color tint, string alternateA, string alternateB)
        {
            remaining = duration;
            color = tint;
            this.alternateA = alternateA; this.alternateB = alternateB; alternateTimer = 0f;
            animator = GetComponentInChildren<Animator>(true);
            renderers = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (!material) material = new Material(FX.SpriteMaterial);
            SetUpParticles();
            SetParticles(true);
        }

        public void Stop() { remaining = 0f; SetParticles(false); }

        // Flashes face the camera in front of the arms; fast streaks stretch along their motion around them.
        private void SetUpParticles()
        {
            // Emitters hang off the parent when there is one, so they are not children of this
            // object; OnDestroy removes them explicitly.
            Transform anchor = transform.parent ? transform.parent : transform;
            if (!flashes)
            {
                flashes = FX.Particles(anchor.gameObject, "BarrageFlashes", FX.Spark, FX.Facing.Camera);
                flashes.transform.localPosition = new Vector3(0f, 0f, 1.5f);
                var main = flashes.main; main.playOnAwake = false; main.loop = true;
                FX.Life(flashes, 0.07f, 0.12f, 0.45f, 0.9f, 0f, 0f);
                FX.Blast(flashes, pullBack, 1.2f);
                Box(flashes, new Vector3(1.6f, 1.2f, 0.6f));
                var em = flashes.emission; em.rateOverTime = 26f;
            }
            if (!lines)
            {
                lines = FX.Particles(anchor.gameObject, "BarrageLines", FX.Streak, FX.Facing.Stretched);
                lines.transform.localPosition = new Vector3(0f, 0f, 0.4f);
                var main = lines.main; main.playOnAwake = false; main.loop = true;
                FX.Life(lines, 0.1f, 0.18f, 0.06f, 0.12f, 16f, 26f);
                Box(lines, new Vector3(2f, 1.6f, 0.2f));
                var em = lines.emission; em.rateOverTime = 45f;
            }
            // Colours are reapplied on every Begin, even when the emitters already exist, so a new
            // tint takes effect.
            Color glow = Color.Lerp(Color.white, color, 0.5f);
            FX.Colors(flashes, Color.white, new Color(glow.r, glow.g, glow.b, 0.6f), 0.001f);
            FX.Colors(lines, new Color(1f, 1f, 1f, 0.8f), new Color(color.r, color.g, color.b, 0.4f), 0.05f);
        }

        private static void Box(ParticleSystem particles, Vector3 size)
        {
            var shape = particles.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Box; shape.scale = size;
        }

        private void SetParticles(bool on)
        {
            // Stopping uses StopEmitting, so particles already out finish their life instead of
            // vanishing.
            foreach (var particles in new[] { flashes, lines })
                if (particles) { if (on) particles.Play(); else particles.Stop(true, ParticleSystemStopBehavior.StopEmitting); }
        }

        private void Update()
        {
            float dt = Time.deltaTime;

            // Ghosts are updated before the remaining check, so they keep moving and fading after
            // the run ends. Iterating backward lets RemoveAt drop an entry without skipping the
            // next one.
            for (int i = ghosts.Count - 1; i >= 0; i--)
            {
                Ghost g = ghosts[i];
                g.age += dt;
                // A ghost whose object was destroyed elsewhere is released too, which still frees
                // its baked mesh.
                if (g.age >= life || !g.gameObject) { Release(g); ghosts.RemoveAt(i); continue; }
                float phase = g.age / life;
                // Ease-out: at phase 0.5 the ghost has covered 0.75 of its path, so it leaves fast
                // and settles.
                float ease = 1f - (1f - phase) * (1f - phase);
                g.gameObject.transform.position = g.start + g.direction * ease;
                // Alpha rises over the first 15% of life, then falls to zero at the end; fade is
                // 0.5 at phase 0.075 and again at 0.575.
                float fade = phase < 0.15f ? phase / 0.15f : (1f - phase) / 0.85f;
                Color glow = Color.Lerp(Color.white, color, 0.6f);
                g.block.SetColor("_Color", new Color(glow.r, glow.g, glow.b, 0.65f * fade));
                g.renderer.SetPropertyBlock(g.block);
            }

            // On the frame the timer crosses zero the emitters stop; later frames return here
            // while the ghosts finish fading.
            if (remaining <= 0f) return;
            remaining -= dt;
            if (remaining <= 0f) { SetParticles(false); return; }

            // The animator flips between the two attack states at a fixed interval.
            if (alternateA != null && animator)
            {
                alternateTimer -= dt;
                if (alternateTimer <= 0f)
                {
                    alternateTimer = alternateInterval;
                    alternateFlip = !alternateFlip;
                    // Cross-fades over 0.03 s on layer 0, entering the target state 0.12 s into
                    // it.
                    animator.CrossFadeInFixedTime(alternateFlip ? alternateA : alternateB, 0.03f, 0, 0.12f);
                }
            }

            spawnTimer -= dt;
            // The loop catches up after a long frame: a 0.1 s frame spawns three or four waves.
            while (spawnTimer <= 0f)
            {
                spawnTimer += 1f / rate;
                Spawn();
            }
        }

        // An afterimage is the arm mesh itself, baked at the moment of spawning and gone in a fraction of a
        // second -- the trail the arms leave behind as they move.
        private void Spawn()
        {
            if (renderers == null || !material) return;
            Transform anchor = transform.parent ? transform.parent : transform;
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            // The square root spreads points evenly over the ellipse's area instead of bunching
            // them at its centre. One offset is shared by every renderer in the wave, so the arm
            // pieces stay together.
            float radius = Mathf.Sqrt(UnityEngine.Random.value);
            float scale = transform.lossyScale.x;
            // The forward part lies between -0.35 and -0.10, so each wave starts slightly behind
            // the arms.
            Vector3 offset = (anchor.right * Mathf.Cos(angle) * radius * spreadSide
                + anchor.up * Mathf.Sin(angle) * radius * spreadUp
                + anchor.forward * (UnityEngine.Random.Range(0f, 0.25f) - pullBack)) * scale;
            foreach (SkinnedMeshRenderer skinned in renderers)
            {
                if (!skinned || !skinned.enabled || !skinned.sharedMesh) continue;
                int[] triangles = ArmTriangles(skinned);
                if (triangles == null || triangles.Length == 0) continue;
                Ghost g = new Ghost { mesh = new Mesh(), block = new MaterialPropertyBlock() };
                // The bake keeps the shared mesh's vertex order, so the cached indices stay valid.
                // Collapsing to one submesh and setting those indices drops every non-arm face.
                skinned.BakeMesh(g.mesh, true);
                g.mesh.subMeshCount = 1;
                g.mesh.SetTriangles(triangles, 0);
                g.gameObject = new GameObject("StandArmGhost");
                // The ghost has no parent, so it stays where it spawned while the stand moves and
                // is not destroyed with it.
                g.gameObject.transform.SetPositionAndRotation(skinned.transform.position + offset, skinned.transform.rotation);
                g.gameObject.AddComponent<MeshFilter>().sharedMesh = g.mesh;
                g.renderer = g.gameObject.AddComponent<MeshRenderer>();
                g.renderer.sharedMaterial = material;
                g.renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                g.renderer.receiveShadows = false;
                // The arm's main texture is copied into the block when its material has one, so
                // the afterimage shows the arm's pattern under the tint.
                Texture texture = skinned.sharedMaterial && skinned.sharedMaterial.HasProperty("_MainTex") ? skinned.sharedMaterial.mainTexture : null;
                if (texture) g.block.SetTexture("_MainTex", texture);
                g.start = g.gameObject.transform.position;
                // direction holds the whole displacement, not a unit vector: Update adds direction
                // times the eased phase to start.
                g.direction = anchor.forward * thrust * scale;
                ghosts.Add(g);
            }
        }

        // The faces that belong to the arms: a bone counts as an arm bone when its name -- Japanese or English --
        // holds an arm part, shoulders and clavicles excepted; a face is kept only when all three of its vertices
        // are mainly weighted to arm bones. The result is cached per mesh.
        private static readonly string[] armBoneParts = { "腕", "ひじ", "手首", "指", "arm", "hand", "finger", "elbow", "wrist" };

        /// <summary>
        /// Only boneIndex0 of each vertex is consulted. If the weight array does not match the
        /// vertex count, nothing is kept and an empty array is cached. A missing bone gets an empty
        /// name and never counts as an arm bone.
        /// </summary>
        private static int[] ArmTriangles(SkinnedMeshRenderer skinned)
        {
            Mesh mesh = skinned.sharedMesh;
            if (armTriangles.TryGetValue(mesh, out int[] cached)) return cached;
            Transform[] bones = skinned.bones;
            bool[] armBone = new bool[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                string name = bones[i] ? bones[i].name.ToLowerInvariant() : "";
                // The first matching part settles the bone; the shoulder and clavicle checks can
                // then turn it off.
                foreach (string part in armBoneParts)
                    if (name.Contains(part)) { armBone[i] = !name.Contains("肩") && !name.Contains("clavicle"); break; }
            }
            var weights = mesh.boneWeights;
            // The length check treats a bone index past the renderer's bone list as non-arm.
            bool IsArm(int v) => armBone.Length > weights[v].boneIndex0 && armBone[weights[v].boneIndex0];
            var keep = new List<int>();
            if (weights.Length == mesh.vertexCount)
                for (int s = 0; s < mesh.subMeshCount; s++)
                {
                    int[] faces = mesh.GetTriangles(s);
                    for (int i = 0; i + 2 < faces.Length; i += 3)
                        if (IsArm(faces[i]) && IsArm(faces[i + 1]) && IsArm(faces[i + 2]))
                        { keep.Add(faces[i]); keep.Add(faces[i + 1]); keep.Add(faces[i + 2]); }
                }
            return armTriangles[mesh] = keep.ToArray();
        }

        private static void Release(Ghost ghost)
        {
            // The baked mesh is a separate object from the ghost's GameObject, so both are
            // destroyed.
            if (ghost.gameObject) Object.Destroy(ghost.gameObject);
            if (ghost.mesh) Object.Destroy(ghost.mesh);
        }

        private void OnDisable()
        {
            // Unlike Stop, disabling drops every ghost at once and ends the run, so a later enable
            // stays idle until Begin.
            foreach (Ghost g in ghosts) Release(g);
            ghosts.Clear();
            remaining = 0f;
            SetParticles(false);
        }

        private void OnDestroy()
        {
            // The emitters live on the parent and the material was created by Begin, so none of
            // them goes away with this object.
            if (flashes) UnityEngine.Object.Destroy(flashes.gameObject);
            if (lines) UnityEngine.Object.Destroy(lines.gameObject);
            if (material) UnityEngine.Object.Destroy(material);
        }

        /// <summary>
        /// One afterimage: its unparented object, baked mesh, property block and renderer, plus the
        /// start, displacement and age that Update reads.
        /// </summary>
        private class Ghost
        {
            public GameObject gameObject;
            public Mesh mesh;
            public MaterialPropertyBlock block;
            public MeshRenderer renderer;
            public Vector3 start, direction;
            public float age;
        }
    }
}
