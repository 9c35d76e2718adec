/*
 * In Awake it records the model's starting rotation, looks up named bones anywhere beneath it, and
 * hides every renderer that was enabled. Each LateUpdate adds unscaled time and measures the
 * body's yaw in the model's local space. The left-to-right span of the shoulders (and hips) gives
 * the axis, and the nose and lip offsets from the head tell front from back. Once 0.2 s has passed
 * with a measurement, or 1 s without one, it cancels the yaw if it has one, shows the renderers
 * and disables itself. Disabling at any point also shows them.
 */
using RoR2;
using System;
using System.Runtime;
using UnityEngine;

namespace JJBAMod.Modules
{
    // Turns a display model to face forward once its pose has settled,
    // keeping its renderers hidden until then.

    public class DisplayFacing : MonoBehaviour
    {
        /// <summary>
        /// Seconds of unscaled time to wait before the pose is trusted.
        /// </summary>
        const float settleTime = 0.2f;

        Transform shoulderR;
        Transform shoulderL;
        Transform hipR;
        Transform hipL;
        Transform head;
        Transform nose;
        Transform lip;
        Quaternion slotRotation;
        Renderer[] hidden;
        float age;

        void Awake()
        {
            // The correction is applied on top of this starting rotation, not on whatever rotation
            // the model has later.
            slotRotation = transform.rotation;
            // Bone names must match exactly, character for character.
            shoulderR = Find("肩.R");
            shoulderL = Find("肩.L");
            hipR = Find("足.R");
            hipL = Find("足.L");
            head = Find("頭");
            nose = Find("c nose");
            lip = Find("c lip 00");
            // Without both shoulders there is no axis to measure, so it disables itself before
            // hiding anything; OnDisable then finds hidden null and does nothing.
            if (!shoulderR || !shoulderL)
            {
                enabled = false;
                return;
            }

            // Only renderers that are enabled now are recorded, so renderers that were already off
            // stay off after Show.
            hidden = Array.FindAll(
                GetComponentsInChildren<Renderer>(),
                renderer => renderer.enabled);

            foreach (Renderer renderer in hidden)
            {
                renderer.enabled = false;
            }
        }

        Transform Find(string boneName)
        {
            // Searches the root and every child, including inactive ones, and returns the first
            // match in hierarchy order, or null.
            foreach (Transform child in GetComponentsInChildren<Transform>(true))
            {
                if (child.name == boneName)
                {
                    return child;
                }
            }

            return null;
        }

        void LateUpdate()
        {
            // Unscaled time keeps the settle delay running when the game's time scale is zero.
            age += Time.unscaledDeltaTime;
            bool measured = Measure(out float bodyYaw);
            // For example, at age 0.1 with a measurement it waits; at 0.3 it applies. If it never
            // measures, it waits until age 1 and then only shows the model.
            if (age < settleTime || (!measured && age < 1f))
            {
                return;
            }

            if (measured)
            {
                // For a measured yaw of 30°, this turns the model by -30° about its starting up
                // axis, so its front lines up with the starting forward.
                transform.rotation = slotRotation
                    * Quaternion.Euler(0, -bodyYaw, 0);
            }

            Show();
            // Setting enabled to false fires OnDisable, whose Show call does nothing because
            // hidden is already null.
            enabled = false;
        }

        void OnDisable()
        {
            // This covers the component being disabled or destroyed before the pose settles, so
            // the model is never left invisible.
            Show();
        }

        void Show()
        {
            if (hidden == null)
            {
                return;
            }

            foreach (Renderer renderer in hidden)
            {
                // Renderers destroyed in the meantime compare as false and are skipped.
                if (renderer)
                {
                    renderer.enabled = true;
                }
            }

            // Clearing the array makes a second Show do nothing.
            hidden = null;
        }

        /// <summary>
        /// Measures body yaw in the slot's local space from the shoulder,
        /// hip and face bones.
        /// </summary>
        bool Measure(out float bodyYaw)
        {
            bodyYaw = 0;
            // Right minus left points toward the body's right side; adding the hip span averages
            // out a twisted torso.
            Vector3 across = Local(shoulderR) - Local(shoulderL);
            if (hipR && hipL)
            {
                across += Local(hipR) - Local(hipL);
            }

            across.y = 0;
            // If the bones line up vertically or overlap, the horizontal span is near zero and
            // gives no direction.
            if (across.sqrMagnitude < 1e-6f)
            {
                return false;
            }

            // With across along +X (the body's right), the cross product with up gives +Z, so
            // forward comes out perpendicular to the shoulders.
            Vector3 forward = Vector3.Cross(across, Vector3.up).normalized;
            Vector3 facing = Vector3.zero;
            if (head && nose)
            {
                facing += Local(nose) - Local(head);
            }

            if (head && lip)
            {
                facing += Local(lip) - Local(head);
            }

            facing.y = 0;
            // If the face offsets point against forward, the body is turned away and forward is
            // flipped. With no face bones, facing is zero and nothing flips.
            if (Vector3.Dot(facing, forward) < 0)
            {
                forward = -forward;
            }

            // Forward (0,0,1) gives 0° and (1,0,0) gives 90°, measured about the up axis.
            bodyYaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
            return true;
        }

        Vector3 Local(Transform bone)
        {
            // Working in the model root's space keeps the measurement independent of where the
            // model sits in the world.
            return transform.InverseTransformPoint(bone.position);
        }
    }
}
