/*
 * Finds asset bundles by name in the folders added to it, and turns bundle prefabs into effects
 * that the game can spawn: each gets an EffectComponent, VFXAttributes and a timer that removes
 * it, and is registered as an effect def.
 */
using System.Collections.Generic;
using System.IO;
using RoR2;
using UnityEngine;

namespace JJBAMod.Modules
{
    public static class Asset
    {
        static readonly List<string> bundleFolders = new List<string>();

        public static void AddBundleFolder(string folder)
        {
            if (!bundleFolders.Contains(folder)) bundleFolders.Add(folder);
        }

        // Null when no folder holds a bundle of that name.
        public static AssetBundle LoadAssetBundle(string name)
        {
            foreach (string folder in bundleFolders)
            {
                string path = Path.Combine(folder, name);
                if (File.Exists(path)) return AssetBundle.LoadFromFile(path);
            }
            return null;
        }

        public static GameObject LoadEffect(AssetBundle bundle, string name, bool parentToTransform) => LoadEffect(bundle, name, "", parentToTransform);

        public static GameObject LoadEffect(AssetBundle bundle, string name, string soundName, bool parentToTransform)
        {
            GameObject prefab = bundle.LoadAsset<GameObject>(name);
            if (!prefab)
            {
                Log.Error($"no effect {name} in the bundle");
                return null;
            }
            EffectComponent effect = prefab.AddComponent<EffectComponent>();
            effect.applyScale = false;
            effect.parentToReferencedTransform = parentToTransform;
            effect.positionAtReferencedTransform = true;
            effect.soundName = soundName;
            VFXAttributes vfx = prefab.AddComponent<VFXAttributes>();
            vfx.vfxPriority = VFXAttributes.VFXPriority.Always;
            vfx.vfxIntensity = VFXAttributes.VFXIntensity.Medium;
            prefab.AddComponent<DestroyOnTimer>().duration = 12f;
            Content.CreateAndAddEffectDef(prefab);
            return prefab;
        }
    }
}
