/*
 * Builds visual effects in code: a shared sprite material, procedurally drawn alpha textures,
 * effect prefabs, and helpers that configure a particle system one module at a time. A caller
 * creates a prefab with NewEffect and adds systems with Particles. It then shapes each system with
 * Burst, Life, Colors, Grow or Blast, Sphere or Circle, Gravity and Drag, and can add a fading
 * point light with AddLight. Textures and the sprite material are created on first access and
 * cached in static fields, so later calls reuse the same objects.
 */
using System;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.UI;
using R2API;

namespace JJBAMod.Modules
{
    public static class FX
    {
        static Material sprite;

        public static Material SpriteMaterial
        {
            get
            {
                // A throwaway SpriteRenderer supplies Unity's default sprite material; the probe
                // object is destroyed at once and only the material reference is kept.
                if (!sprite)
                {
                    GameObject probe = new GameObject("FXProbe");
                    sprite = probe.AddComponent<SpriteRenderer>().sharedMaterial;
                    UnityEngine.Object.DestroyImmediate(probe);
                }
                return sprite;
            }
        }

        public static Material Material(Texture texture, Color color, int renderQueue = 3100)
        {
            // Each call returns a new material that copies the sprite shader and replaces the
            // texture, tint and render queue; the default 3100 draws after Unity's Transparent
            // queue at 3000.
            return new Material(SpriteMaterial) { mainTexture = texture, color = color, renderQueue = renderQueue };
        }

        #region Textures

        // Soft glow; the quadratic falloff keeps the disc edge from showing.
        static Texture2D softDot;
        public static Texture2D SoftDot
        {
            get
            {
                // Alpha is (1 - r) squared: 1 at the centre, 0.25 halfway out, 0 at the edge.
                if (!softDot) return softDot = Radial("FXSoftDot", 64, r => Mathf.Pow(Mathf.Clamp01(1f - r), 2f));
                return softDot;
            }
        }

        // Glowing annulus with a faint fill inside it.
        static Texture2D ring;
        public static Texture2D Ring
        {
            get
            {
                // A Gaussian peak of 1 at r = 0.85 with width 0.06, plus a fill that rises
                // linearly toward 0.15 just inside the peak and is cut off from r = 0.85 outward.
                if (!ring) return ring = Radial("FXRing", 128, r => Mathf.Exp(-Mathf.Pow((r - 0.85f) / 0.06f, 2f)) + 0.15f * Mathf.Clamp01(r / 0.85f) * (r < 0.85f ? 1f : 0f));
                return ring;
            }
        }

        // Bright core with a soft halo; good for shockwaves and sparks.
        static Texture2D spark;
        public static Texture2D Spark
        {
            get
            {
                // The sum of a quadratic falloff that reaches zero at r ≈ 0.83 and a narrow core
                // exp(-40 r²); at the centre the sum is 2, which Radial clamps to 1.
                if (!spark) return spark = Radial("FXSpark", 32, r => Mathf.Clamp01(1f - r * 1.2f) * Mathf.Clamp01(1f - r * 1.2f) + Mathf.Exp(-r * r * 40f));
                return spark;
            }
        }

        // Elongated 4:1 glow for speed lines.
        static Texture2D streak;
        public static Texture2D Streak
        {
            get
            {
                if (streak) return streak;
                streak = new Texture2D(128, 32, TextureFormat.RGBA32, false) { name = "FXStreak" };
                streak.wrapMode = TextureWrapMode.Clamp;
                for (int v = 0; v < 32; v++)
                {
                    // across is 0 on the middle row and 1 on both edge rows, so fade is 1 at the
                    // centre and about 0.0025 at the edges.
                    float across = Mathf.Abs(v / 31f * 2f - 1f);
                    float fade = Mathf.Exp(-across * across * 6f);
                    for (int u = 0; u < 128; u++)
                    {
                        float along = u / 127f;
                        // The ends taper over the first and last sixth of the length: at along =
                        // 1/12 the cap is 0.5, and from 1/6 to 5/6 it is 1.
                        float cap = Mathf.Clamp01(Mathf.Min(along, 1f - along) * 6f);
                        streak.SetPixel(u, v, new Color(1f, 1f, 1f, fade * cap));
                    }
                }
                streak.Apply();
                return streak;
            }
        }

        // Streamer ribbon, soft across its 32px axis.
        static Texture2D band;
        public static Texture2D Band
        {
            get
            {
                if (band) return band;
                band = new Texture2D(4, 32, TextureFormat.RGBA32, false) { name = "FXBand" };
                band.wrapMode = TextureWrapMode.Clamp;
                for (int v = 0; v < 32; v++)
                {
                    float across = Mathf.Abs(v / 31f * 2f - 1f);
                    for (int u = 0; u < 4; u++) band.SetPixel(u, v, new Color(1f, 1f, 1f, Mathf.Exp(-across * across * 5f)));
                }
                band.Apply();
                return band;
            }
        }

        /// <summary>
        /// Draws a square white texture whose alpha depends only on distance from the centre; r is
        /// normalised so the inscribed circle has radius 1, and everything on or beyond it, corners
        /// included, is transparent.
        /// </summary>
        static Texture2D Radial(string name, int size, Func<float, float> alpha)
        {
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = name };
            t.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Pixel centres map into -1..1: with size 64, pixel 0 lands at -0.984 and
                    // pixel 63 at 0.984.
                    float fx = (x + 0.5f) / size * 2f - 1f;
                    float fy = (y + 0.5f) / size * 2f - 1f;
                    float r = Mathf.Sqrt(fx * fx + fy * fy);
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, r >= 1f ? 0f : Mathf.Clamp01(alpha(r))));
                }
            }
            t.Apply();
            return t;
        }
        #endregion

        #region Effects
        /// <summary>
        /// Creates an empty object, clones it into a prefab through PrefabAPI and destroys the
        /// scene original, then adds effect, VFX-priority and timed-destruction components; life is
        /// in seconds, and a null sound becomes an empty name.
        /// </summary>
        public static GameObject NewEffect(string name, float life, string sound = null)
        {
            GameObject prefab = new GameObject(name);
            GameObject fx = PrefabAPI.InstantiateClone(prefab, name, false);
            UnityEngine.Object.Destroy(prefab);
            EffectComponent effect = fx.AddComponent<EffectComponent>();
            effect.applyScale = true;
            effect.soundName = sound ?? "";
            VFXAttributes attributes = fx.AddComponent<VFXAttributes>();
            attributes.vfxPriority = VFXAttributes.VFXPriority.Always;
            attributes.vfxIntensity = VFXAttributes.VFXIntensity.Medium;
            fx.AddComponent<DestroyOnTimer>().duration = life;
            return fx;
        }

        public enum Facing { Camera, Ground, Stretched }

        // Billboard particles. Stopped, zero rate, no shape, so that
        // only Burst and its motion settings decide how they emit.
        public static ParticleSystem Particles(GameObject parent, string name, Texture texture, Facing facing = Facing.Camera)
        {
            GameObject holder = new GameObject(name);
            holder.transform.SetParent(parent.transform, false);
            ParticleSystem ps = holder.AddComponent<ParticleSystem>();
            // Stopped and cleared first because Unity does not allow changing the duration of a
            // playing system; playOnAwake then starts each spawned copy.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = true;
            main.loop = false;
            main.duration = 1f;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.startSpeed = 0f;
            main.maxParticles = 500;
            var emission = ps.emission;
            emission.rateOverTime = 0f;
            var shape = ps.shape;
            shape.enabled = false;
            ParticleSystemRenderer r = holder.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = Material(texture, Color.white);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.maxParticleSize = 10f;
            switch (facing)
            {
                case Facing.Ground:
                    r.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
                    break;
                case Facing.Stretched:
                    r.renderMode = ParticleSystemRenderMode.Stretch;
                    // Stretched particles lengthen with speed: length is twice the size plus 0.06
                    // of the velocity.
                    r.velocityScale = 0.06f;
                    r.lengthScale = 2f;
                    break;
            }
            return ps;
        }

        public static void Burst(ParticleSystem particles, int count, float delay = 0f)
        {
            // Replaces any existing bursts with a single one; count is narrowed to short for the
            // Burst constructor, and delay is in seconds after the system starts.
            particles.emission.SetBursts(new[] { new ParticleSystem.Burst(delay, (short)count) });
        }

        /// <summary>
        /// Each new particle picks its lifetime, size and speed uniformly between the given pairs;
        /// speed defaults to 0.
        /// </summary>
        public static void Life(ParticleSystem particles, float min, float max, float sizeMin, float sizeMax, float speedMin = 0f, float speedMax = 0f)
        {
            var main = particles.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(min, max);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speedMin, speedMax);
        }

        public static void Colors(ParticleSystem particles, Color from, Color to, float fadeIn = 0.05f)
        {
            var main = particles.main;
            // The start colour is reset to white so that colour over lifetime alone tints the
            // particle.
            main.startColor = Color.white;
            var color = particles.colorOverLifetime;
            color.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(from, 0f), new GradientColorKey(to, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(from.a, Mathf.Max(0.001f, fadeIn)), new GradientAlphaKey(to.a, 0.6f), new GradientAlphaKey(0f, 1f) });
            color.color = gradient;
        }

        public static void Grow(ParticleSystem particles, float from, float to)
        {
            var size = particles.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, from, 1f, to));
        }

        public static void Blast(ParticleSystem particles, float from, float to)
        {
            var size = particles.sizeOverLifetime;
            size.enabled = true;
            // Starts with an out-tangent four times the average slope and ends flat, so the size
            // jumps early; under Hermite interpolation from 0 to 1 the curve is 2t³ - 5t² + 4t,
            // which peaks near 1.04 at two-thirds of life before settling on to.
            AnimationCurve curve = new AnimationCurve(new Keyframe(0f, from, 0f, (to - from) * 4f), new Keyframe(1f, to));
            size.size = new ParticleSystem.MinMaxCurve(1f, curve);
        }

        public static void Sphere(ParticleSystem particles, float radius, float thickness = 1f)
        {
            var shape = particles.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = radius;
            // Thickness 1 emits from the whole volume, 0 only from the surface.
            shape.radiusThickness = thickness;
        }

        public static void Circle(ParticleSystem particles, float radius, float thickness = 1f)
        {
            var shape = particles.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = radius;
            shape.radiusThickness = thickness;
            // The circle shape lies in the local XY plane; tilting it -90° about X lays it flat on
            // the ground plane.
            shape.rotation = new Vector3(-90f, 0f, 0f);
        }

        public static void Gravity(ParticleSystem particles, float modifier)
        {
            var main = particles.main;
            main.gravityModifier = modifier;
        }

        public static void Drag(ParticleSystem particles, float drag)
        {
            var limit = particles.limitVelocityOverLifetime;
            limit.enabled = true;
            // With a speed limit of 0, every particle is over the limit, so dampen slows all of
            // them toward rest; drag is zeroed so that dampen is the only braking.
            limit.limit = 0f;
            limit.dampen = drag;
            limit.drag = 0f;
        }
        #endregion

        #region Lights
        /// <summary>
        /// Adds a shadowless point light as a child of parent; LightFade is added after intensity
        /// is set because its OnEnable reads that value as the starting brightness.
        /// </summary>
        public static Light AddLight(GameObject parent, Color color, float range, float intensity, float life)
        {
            GameObject go = new GameObject("Light");
            go.transform.SetParent(parent.transform, false);
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = range;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
            go.AddComponent<LightFade>().life = life;
            return light;
        }

        /// <summary>
        /// Fades the sibling Light linearly from its intensity at enable time down to 0 over life
        /// seconds; for example, life 0.5 halves it at 0.25 s. Afterwards the light stays at 0,
        /// since nothing here destroys it.
        /// </summary>
        public class LightFade : MonoBehaviour
        {
            public float life = 0.5f;
            Light lightComponent;
            float start;
            float age;

            void OnEnable()
            {
                lightComponent = GetComponent<Light>();
                start = lightComponent ? lightComponent.intensity : 0f;
                age = 0f;
            }

            void Update()
            {
                age += Time.deltaTime;
                if (lightComponent) lightComponent.intensity = start * Mathf.Clamp01(1f - age / life);
            }
        }
        #endregion
    }
}
