/*
 * Provides shared runtime assets: custom Wwise banks that load once the game finishes loading, and
 * combat effects built from an asset bundle. SoundBanks.Add only records paths, and the handler
 * that Init attaches to RoR2Application.onLoad walks that list, so a path added after the event
 * fires is never loaded. SharedEffects.Init loads two effects from the bundle and assembles an
 * explosion prefab. Its child SpriteFlipbook slices a sprite sheet into frames, plays them over
 * time and turns them to face the camera.
 */
using BepInEx;
using R2API;
using System.IO;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2.Skills;
using RoR2;
using RoR2.UI;
using UnityEngine;
using EntityStates.Huntress;
using UnityEngine.AddressableAssets;
using BepInEx.Configuration;
using System.Linq;
using System;
using System.Runtime.InteropServices;
using UnityEngine.Assertions;
using Path = System.IO.Path;
using File = System.IO.File;
using Material = UnityEngine.Material;
using RoR2.ContentManagement;

namespace JJBAMod.Modules
{
    public class CustomRendererInfo
    {
        public string childName;
        public Material material;

        public bool dontHotpoo;

        public bool ignoreOverlays;
    }
    public static class SoundBanks
    {
        /// <summary>
        /// Becomes true once any bank loads and never goes back to false; it stays false if every
        /// file is missing or fails.
        /// </summary>
        public static bool loaded { get; private set; }
        public static void Init()
        {
            RoR2Application.onLoad += () =>
            {
                foreach (string bank in banks) Load(bank);
            };
        }
        static readonly List<string> banks = new List<string>();
        public static void Add(string pluginFolder, string bankFile) => banks.Add(Path.Combine(pluginFolder, bankFile));
        static void Load(string path)
        {
            string file = Path.GetFileName(path);
            if (!File.Exists(path))
            {
                Log.Warning($"no {file}, its sounds will be missing");
                return;
            }
            byte[] bytes = File.ReadAllBytes(path);
            // The array is pinned so the collector cannot move it while native code reads from its
            // address; the pin is released in finally whether the call succeeds or throws.
            GCHandle pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                AKRESULT result = AkSoundEngine.LoadBankMemoryCopy(pin.AddrOfPinnedObject(), (uint)bytes.Length, out uint id);
                bool ok = result == AKRESULT.AK_Success;
                loaded |= ok;
                // The size is reported in whole kilobytes by integer division, so a 1500-byte bank
                // logs as 1 KB.
                if (ok) Log.Info($"loaded {file} ({bytes.Length / 1024} KB, id {id})");
                else Log.Error($"couldn't load {file}: {result}");
            }
            catch (Exception e)
            {
                Log.Error($"couldn't load {file}: {e}");
            }
            finally
            {
                pin.Free();
            }
        }
    }
    public static class SharedEffects
	{
        public static GameObject punchSwingEffect;
        public static GameObject punchHitImpactEffect;
        public static GameObject bitesTheDustExplosionEffect;
        public const string explosionSound = "Play_engi_M2_explo";

		public static readonly string[] vanillaSoundbanks = new[] { "char_loader", "char_Commando", "char_Engi", "char_bandit2", "char_Merc" };
        public static void Init(AssetBundle bundle)
        {
            // With no bundle, all three effect fields stay null; with no explosion texture, the
            // two punch effects load but the explosion field stays null.
            if (!bundle) return;
            punchSwingEffect = Asset.LoadEffect(bundle, "HenrySwordSwingEffect", true);
            punchHitImpactEffect = Asset.LoadEffect(bundle, "ImpactHenrySlash", "", false);
            Texture2D explosionTexture = bundle.LoadAsset<Texture2D>("texBitesTheDustExplosion");
            if (!explosionTexture) return;
            GameObject prefab = new GameObject("KiraBitesTheDustExplosion");
            bitesTheDustExplosionEffect = PrefabAPI.InstantiateClone(prefab, "KiraBitesTheDustExplosion", false);
            UnityEngine.Object.Destroy(prefab);
            EffectComponent effect = bitesTheDustExplosionEffect.AddComponent<EffectComponent>();
            effect.applyScale = true;
            effect.soundName = explosionSound;
            VFXAttributes vfx = bitesTheDustExplosionEffect.AddComponent<VFXAttributes>();
            vfx.vfxPriority = VFXAttributes.VFXPriority.Always;
            vfx.vfxIntensity = VFXAttributes.VFXIntensity.High;
            // The flipbook's 32 frames at 26 frames per second last about 1.23 seconds, so the
            // animation finishes before the 1.4-second timer removes the object.
            bitesTheDustExplosionEffect.AddComponent<DestroyOnTimer>().duration = 1.4f;
            GameObject flip = new GameObject("Flipbook");
            flip.transform.SetParent(bitesTheDustExplosionEffect.transform, false);
            var flipbook = flip.AddComponent<SpriteFlipbook>();
            flipbook.texture = explosionTexture;
            flipbook.columns = 4;
            flipbook.rows = 8;
            flipbook.framesPerSecond = 26;
            flipbook.size = 1.6f;
            Content.CreateAndAddEffectDef(bitesTheDustExplosionEffect);
        }
    }
    public class SpriteFlipbook : MonoBehaviour
    {
        /// <summary>
        /// Keyed by texture alone, so a second flipbook on the same texture gets the first slicing,
        /// whatever its columns, rows or frameCount.
        /// </summary>
        static readonly Dictionary<Texture2D, Sprite[]> cache = new Dictionary<Texture2D, Sprite[]>();

        public Texture2D texture;
        public int columns = 1, rows = 1;
        public float framesPerSecond = 30;
        public float size = 1;
        public Color color = Color.white;
        public int frameCount;
        public bool loop;
        public bool randomStart;

        SpriteRenderer spriteRenderer;
        Sprite[] frames;
        float time;

        void Awake()
        {
            spriteRenderer = gameObject.AddComponent<SpriteRenderer>();
        }
        void OnEnable()
        {
            frames = Frames(texture, columns, rows, frameCount);
            // randomStart picks a whole frame index below the frame count and converts it to
            // seconds, so playback starts on a frame boundary.
            time = randomStart && frames.Length > 0 ? UnityEngine.Random.Range(0, frames.Length) / framesPerSecond : 0;
            spriteRenderer.color = color;
            spriteRenderer.enabled = frames.Length > 0;
            transform.localScale = Vector3.one * size;
        }
        void Update()
        {
            if (frames.Length == 0) return;
            time += Time.deltaTime;
            // The frame index is elapsed time times the rate, truncated: at 26 fps, 0.5 seconds
            // gives frame 13.
            int frame = (int)(time * framesPerSecond);
            if (frame >= frames.Length)
            {
                if (loop)
                    frame %= frames.Length;
                else
                {
                    // Without loop, the sprite is hidden once the last frame has passed and stays
                    // hidden until the component is enabled again.
                    spriteRenderer.enabled = false;
                    return;
                }
            }
            spriteRenderer.sprite = frames[frame];
            spriteRenderer.color = color;
        }
        void LateUpdate()
        {
            var camera = Camera.main;
            // Falls back to the first camera rig's scene camera when there is no main camera;
            // copying the camera's rotation keeps the sprite facing the view.
            if (!camera && CameraRigController.readOnlyInstancesList.Count > 0)
                camera = CameraRigController.readOnlyInstancesList[0].sceneCam;
            if (camera)
                transform.rotation = camera.transform.rotation;
        }

        static Sprite[] Frames(Texture2D texture, int columns, int rows, int frameCount)
        {
            if (!texture) return new Sprite[0];
            if (cache.TryGetValue(texture, out Sprite[] cached)) return cached;
            // A positive frameCount trims the sheet but can never exceed columns times rows; zero
            // or less uses every cell.
            int count = frameCount > 0 ? Mathf.Min(frameCount, columns * rows) : columns * rows;
            float w = (float)texture.width / columns, h = (float)texture.height / rows;
            Sprite[] sprites = new Sprite[count];
            for (int i = 0; i < count; i++)
            {
                // Cells run left to right from the top row, because texture y starts at the
                // bottom. With 4 columns on a 512x1024 sheet, w and h are 128, so i = 5 gives x
                // 128 and y 768.
                Rect rect = new Rect(i % columns * w, texture.height - (i / columns + 1) * h, w, h);
                // Pixels per unit equals the cell height, so every frame is one world unit tall
                // before size scales it.
                sprites[i] = Sprite.Create(texture, rect, new Vector2(0.5f, 0.5f), h);
            }
            cache[texture] = sprites;
            return sprites;
        }
    }
}
