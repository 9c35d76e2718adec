/*
 * When a projectile with this component starts, it gathers colliders from its owner, the owner's
 * model, the StandUser's StandObject and every other tracked projectile carrying this component.
 * It then turns off physics contact between each of those and each of its own colliders. Impacts
 * only write a log line.
 */
using System.Collections.Generic;
using JJBAMod.Modules.Stands;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace JJBAMod.Modules
{
    public class KnifeCollisionGuard : MonoBehaviour, IProjectileImpactBehavior
    {
        private void Start()
        {
            Collider[] colliders = GetComponentsInChildren<Collider>();
            GameObject owner = GetComponent<ProjectileController>()?.owner;
            List<Collider> ownerColliders = new List<Collider>();

            if (owner)
            {
                // Passing true also collects colliders on inactive children.
                ownerColliders.AddRange(owner.GetComponentsInChildren<Collider>(true));

                ModelLocator locator = owner.GetComponent<ModelLocator>();
                if (locator && locator.modelTransform)
                    ownerColliders.AddRange(locator.modelTransform.GetComponentsInChildren<Collider>(true));

                StandUser standUser = StandUser.Of(owner);
                // The check skips StandObject when it is the owner, whose colliders are already
                // listed.
                if (standUser && standUser.StandObject != owner)
                    ownerColliders.AddRange(standUser.StandObject.GetComponentsInChildren<Collider>(true));
            }

            // Knives already flying don't collide with each other at all (so
            // multiple throws at once pass through one another).
            foreach (ProjectileController other in InstanceTracker.GetInstancesList<ProjectileController>())
            {
                // IgnoreCollision works on the pair, so this call alone makes the two knives pass
                // through each other. Earlier knives need no update.
                if (other && other.gameObject != gameObject && other.GetComponent<KnifeCollisionGuard>())
                    ownerColliders.AddRange(other.GetComponentsInChildren<Collider>());
            }

            foreach (Collider col in colliders)
            {
                foreach (Collider ownerCol in ownerColliders)
                {
                    // Example: 2 knife colliders and 10 listed colliders give 20 calls. Duplicates
                    // in the list only repeat a call.
                    if (col && ownerCol && col != ownerCol)
                        Physics.IgnoreCollision(col, ownerCol, true);
                }
            }
        }

        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            // diagnostic: what is the knife hitting? (the owner's own pieces
            // are already excluded; this catches any other stray collider)
            Collider hit = impactInfo.collider;
            if (hit)
            {
                Log.Message($"knife hit {hit.name} (layer {LayerMask.LayerToName(hit.gameObject.layer)}, root {hit.transform.root.name})");
            }
        }
    }
}
