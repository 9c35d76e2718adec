/*
 * Gives the local player's camera a brief close-up of a character. Begin attaches this provider as
 * the override camera of the rig that follows the body. GetCameraState eases the shot inward in
 * front of the target each frame. Update ages the shot and calls End once the duration has passed.
 */
using RoR2;
using UnityEngine;

namespace JJBAMod.Modules.Stands
{
    public class StandZoomCamera : MonoBehaviour, ICameraStateProvider
    {
        private CameraRigController rig;
        private Transform target;
        private Vector3 facing;
        private float height;
        private float duration;
        private float age;
        private bool ended;

        public static StandZoomCamera Begin(CharacterBody body, Vector3 facing, float height, float duration)
        {
            foreach (var cr in CameraRigController.readOnlyInstancesList)
            {
                // Skips destroyed rigs, rigs following another body and rigs with no local viewer,
                // so only the local player's view changes.
                if (!cr || cr.targetBody != body || cr.localUserViewer == null) continue;
                var go = new GameObject("StandZoomCamera");
                var zoom = go.AddComponent<StandZoomCamera>();
                zoom.rig = cr;
                zoom.target = body.transform;
                // A near-zero facing falls back to the body's forward direction.
                zoom.facing = facing.sqrMagnitude > 0.001f ? facing.normalized : body.transform.forward;
                zoom.height = height;
                zoom.duration = duration;
                cr.SetOverrideCam(zoom, 0.2f);
                return zoom;
            }
            // Returns null when no local rig follows the body, so callers must expect null.
            return null;
        }

        public void End()
        {
            // This guard lets Update and outside callers both call End safely.
            if (ended) return;
            ended = true;
            if (rig && rig.IsOverrideCam(this)) rig.SetOverrideCam(null, 0.35f);
            Destroy(gameObject, 0.5f);
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (!ended && age >= duration) End();
        }

        private void OnDestroy()
        {
            // Covers destruction before End runs by releasing the rig with no transition.
            if (rig && rig.IsOverrideCam(this)) rig.SetOverrideCam(null, 0f);
        }

        public void GetCameraState(CameraRigController cameraRigController, ref CameraState cameraState)
        {
            if (!target) return;
            float t = Mathf.Clamp01(age / duration);
            // Ease-out: at t = 0.5, ease is 0.75, so the distance is 2.7 and the FOV is 43.75.
            float ease = 1f - (1f - t) * (1f - t);
            Vector3 right = Vector3.Cross(Vector3.up, facing);
            Vector3 pivot = target.position + Vector3.up * (height - 0.9f);
            float dist = Mathf.Lerp(4.2f, 2.2f, ease);
            Vector3 position = pivot
                + facing * dist
                + right * Mathf.Lerp(1.2f, 0.5f, ease)
                + Vector3.up * Mathf.Lerp(-0.3f, 0.05f, ease);
            cameraState.position = position;
            cameraState.rotation = Quaternion.LookRotation(pivot - position, Vector3.up);
            cameraState.fov = Mathf.Lerp(55f, 40f, ease);
        }

        /// <summary>
        /// While the override is active, these three return false, so looking, movement input and
        /// the HUD are all blocked.
        /// </summary>
        public bool IsUserLookAllowed(CameraRigController cameraRigController) => false;
        public bool IsUserControlAllowed(CameraRigController cameraRigController) => false;
        public bool IsHudAllowed(CameraRigController cameraRigController) => false;
    }
}
