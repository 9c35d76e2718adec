// Stand-in for RoR2's camera rigs and local users (no game here): rigs that follow their body or apply an override camera's state to their scene camera each frame.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2.CameraModes;
using RoR2.UI;
using UnityEngine;

namespace RoR2
{
    public struct CameraState { public Vector3 position; public Quaternion rotation; public float fov; }

    public interface ICameraStateProvider
    {
        void GetCameraState(CameraRigController cameraRigController, ref CameraState cameraState);
        bool IsUserLookAllowed(CameraRigController cameraRigController);
        bool IsUserControlAllowed(CameraRigController cameraRigController);
        bool IsHudAllowed(CameraRigController cameraRigController);
    }

    public class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> instancesList = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = instancesList.AsReadOnly();
        public Camera sceneCam;
        public CharacterBody targetBody;
        public LocalUser localUserViewer;
        public HUD hud;
        public CameraModeBase cameraMode = CameraModePlayerBasic.playerBasic;
        public CameraState currentCameraState;
        public bool isUserLookAllowed = true, isControlAllowed = true, isHudAllowed = true;
        ICameraStateProvider overrideCam;
        public float overrideLerpDuration;

        void Awake()
        {
            if (!sceneCam)
            {
                GameObject cam = new GameObject("Scene Camera") { tag = "MainCamera" };
                cam.transform.SetParent(transform, false);
                sceneCam = cam.AddComponent<Camera>();
            }
            currentCameraState = new CameraState { position = sceneCam.transform.position, rotation = sceneCam.transform.rotation, fov = sceneCam.fieldOfView };
        }

        void OnEnable() => instancesList.Add(this);
        void OnDisable() => instancesList.Remove(this);

        // The stand-in switches at once; the lerp duration is only kept.
        public void SetOverrideCam(ICameraStateProvider provider, float lerpDuration = 1f) { overrideCam = provider; overrideLerpDuration = lerpDuration; }
        public bool IsOverrideCam(ICameraStateProvider provider) => overrideCam == provider;

        // The override (a destroyed one is dropped) or the camera mode turns the current state into this frame's, which goes on the scene camera.
        void LateUpdate()
        {
            if (overrideCam is Object o && !o) overrideCam = null;
            CameraState state = currentCameraState;
            if (overrideCam != null) overrideCam.GetCameraState(this, ref state);
            else cameraMode?.UpdateState(this, ref state);
            isUserLookAllowed = overrideCam?.IsUserLookAllowed(this) ?? true;
            isControlAllowed = overrideCam?.IsUserControlAllowed(this) ?? true;
            bool hudAllowed = overrideCam?.IsHudAllowed(this) ?? true;
            if (hudAllowed != isHudAllowed)
            {
                isHudAllowed = hudAllowed;
                if (hud) hud.gameObject.SetActive(hudAllowed);
            }
            currentCameraState = state;
            if (!sceneCam) return;
            sceneCam.transform.SetPositionAndRotation(state.position, state.rotation);
            sceneCam.fieldOfView = state.fov;
        }
    }

    /// <summary>
    /// Holds only an id, a body, a UI focus flag and a rig; the game's LocalUser also carries the
    /// player's input and profile.
    /// </summary>
    public class LocalUser
    {
        public int id;
        public CharacterBody cachedBody;
        public bool isUIFocused;
        public CameraRigController cameraRigController;
    }

    public static class LocalUserManager
    {
        static readonly List<LocalUser> localUsersList = new List<LocalUser>();
        public static LocalUser GetFirstLocalUser() => localUsersList.Count > 0 ? localUsersList[0] : null;

        // Stand-in: a local user viewing `body` through a new rig ("CameraRig") with a HUD built by HUD.Create.
        public static LocalUser AddLocalUser(CharacterBody body)
        {
            LocalUser user = new LocalUser { id = localUsersList.Count + 1, cachedBody = body };
            CameraRigController rig = new GameObject("CameraRig").AddComponent<CameraRigController>();
            rig.targetBody = body;
            rig.localUserViewer = user;
            user.cameraRigController = rig;
            rig.hud = HUD.Create(rig);
            localUsersList.Add(user);
            return user;
        }

        public static void ClearLocalUsers()
        {
            foreach (LocalUser user in localUsersList)
            {
                CameraRigController rig = user.cameraRigController;
                if (rig && rig.hud) Object.DestroyImmediate(rig.hud.gameObject);
                if (rig) Object.DestroyImmediate(rig.gameObject);
            }
            localUsersList.Clear();
        }
    }
}

namespace RoR2.CameraModes
{
    public abstract class CameraModeBase { public abstract void UpdateState(CameraRigController rig, ref CameraState state); }

    // Follows the target from behind and above, fov 60; with no target the state stays.
    public class CameraModePlayerBasic : CameraModeBase
    {
        public static readonly CameraModePlayerBasic playerBasic = new CameraModePlayerBasic();
        public float distance = 6f, pivotHeight = 1.5f, height = 1.5f, fov = 60f;
        /// <summary>
        /// Reads no player input, so the view stays straight behind the body and cannot be turned,
        /// and nothing keeps it out of walls, unlike the game's mode, which takes pitch and yaw
        /// from the player.
        /// </summary>
        public override void UpdateState(CameraRigController rig, ref CameraState state)
        {
            if (!rig.targetBody) return;
            Transform t = rig.targetBody.transform;
            Vector3 pivot = t.position + Vector3.up * pivotHeight;
            state.position = pivot - t.forward * distance + Vector3.up * height;
            state.rotation = Quaternion.LookRotation(pivot - state.position);
            state.fov = fov;
        }
    }
}
