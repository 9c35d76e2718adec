/*
 * Takes over the local camera that follows one character and plays a scripted sequence of shots.
 * Begin finds the rig viewing the body, builds a screen overlay and registers itself as that rig's
 * override camera. From then on the rig calls GetCameraState each frame, which maps the elapsed
 * time onto a shot and interpolates the track's keys into world space around origin and facing.
 * Update drives the bars, tint, title and flash from the same clock. After End it fades them and
 * destroys the object. SetOrigin and SetScale can move or resize the shot while it plays.
 */
using System.Collections.Generic;
using System.Globalization;
using RoR2;
using RoR2.CameraModes;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace JJBAMod.Modules.Stands
{
    /// <summary>
    /// Plays an authored camera over its subject: every frame's position, forward, up and field of view are read
    /// from a camera track and replayed on an override camera, masked by cinema bars, tinted, titled, and
    /// flashed on demand. A cinematic is a sequence of shots, each a range of frames of one track segment; the
    /// player can neither look nor move, and the HUD is hidden while it plays.
    ///
    /// The track holds one line per frame of
    ///   segment  frame  px py pz  fx fy fz  ux uy uz  fov
    /// in the subject's own coordinates.
    /// </summary>
    public class StandCinematic : MonoBehaviour, ICameraStateProvider
    {
        /// <summary>One camera key of one segment: position, forward, up and field of view.</summary>
        internal struct CameraKey { public Vector3 position, forward, up; public float fov; }

        /// <summary>
        /// Camera keys grouped by segment name, in the order their rows appear.
        /// </summary>
        public class Track
        {
            internal readonly Dictionary<string, List<CameraKey>> segments = new Dictionary<string, List<CameraKey>>();
            public bool Has(string segment) => segments.ContainsKey(segment);
        }

        /// <summary>
        /// duration is in seconds; firstFrame and frameCount give the span of keys, indexed by
        /// position in the segment's list, that the shot sweeps across in that time.
        /// </summary>
        public struct Shot { public string segment; public float duration, firstFrame, frameCount; }

        /// <summary>Reads a camera track from a TextAsset; empty if it is absent.</summary>
        public static Track LoadTrack(TextAsset asset)
        {
            Track track = new Track();
            if (!asset) return track;
            foreach (string row in asset.text.Split('\n'))
            {
                // Trim strips carriage returns and padding, and rows with fewer than twelve
                // fields, such as blank lines, are skipped. The frame column is never read, so a
                // key's index is its row order within its segment.
                string[] parts = row.Trim().Split(' ');
                float F(int index) => float.Parse(parts[index], CultureInfo.InvariantCulture);
                if (parts.Length < 12) continue;
                if (!track.segments.TryGetValue(parts[0], out List<CameraKey> keys))
                    track.segments[parts[0]] = keys = new List<CameraKey>();
                keys.Add(new CameraKey
                {
                    position = new Vector3(F(2), F(3), F(4)),
                    forward = new Vector3(F(5), F(6), F(7)),
                    up = new Vector3(F(8), F(9), F(10)),
                    fov = F(11),
                });
            }
            return track;
        }

        private CameraRigController rig;
        private Track track;
        private Shot[] shots;
        private Vector3 origin;
        private Quaternion facing;
        private float age, scale = 1f, endTime = -1f, flashTime = -1f;
        private Color tintColor;
        private GameObject overlay;
        private RectTransform topBar, bottomBar;
        private Image tint, flash;
        private Color flashColor;
        private TextMeshProUGUI title;
        private CameraState lastState;
        private bool hasLastState;

        /// <summary>Begins the cinema over the viewer of `body`, or null if there is no viewer to direct.</summary>
        public static StandCinematic Begin(CharacterBody body, Track track, Vector3 origin, Quaternion facing, float scale, Shot[] shots, string titleText, Color color, Color tint)
        {
            // An empty track yields no cinematic, so callers must handle null.
            if (track == null || track.segments.Count == 0) return null;
            foreach (CameraRigController controller in CameraRigController.readOnlyInstancesList)
            {
                // Only a rig with a local viewer that follows this body qualifies, and the first
                // match wins; other screens keep their normal camera.
                if (!controller || controller.targetBody != body || controller.localUserViewer == null) continue;
                StandCinematic cinematic = new GameObject("StandCinematic").AddComponent<StandCinematic>();
                cinematic.rig = controller;
                cinematic.track = track;
                cinematic.origin = origin;
                cinematic.facing = facing;
                cinematic.scale = scale;
                cinematic.shots = shots;
                cinematic.tintColor = tint;
                cinematic.BuildOverlay(titleText, color);
                // The rig blends in over 0.15 s and from now on calls GetCameraState and the three
                // Is...Allowed checks.
                controller.SetOverrideCam(cinematic, 0.15f);
                return cinematic;
            }
            return null;
        }

        public void SetOrigin(Vector3 origin, Quaternion facing) { this.origin = origin; this.facing = facing; }
        public void SetScale(float scale) { this.scale = scale; }

        /// <summary>
        /// Calls after the first do nothing. The camera blends back over 0.4 s while Update fades
        /// the overlay and then destroys the object.
        /// </summary>
        public void End()
        {
            if (endTime >= 0f) return;
            endTime = age;
            if (rig && rig.IsOverrideCam(this)) rig.SetOverrideCam(null, 0.4f);
        }

        /// <summary>Flashes the overlay in the given colour.</summary>
        public void Flash(Color color) { flashColor = color; flashTime = age; }

        private void OnDestroy()
        {
            // Destroying before End still hands the camera back, with no blend.
            if (rig && rig.IsOverrideCam(this)) rig.SetOverrideCam(null, 0f);
            if (overlay) Destroy(overlay);
        }

        private void Update()
        {
            age += Time.deltaTime;
            // presence ramps from 0 to 1 over the first 0.25 s and, after End, back to 0 over 0.4
            // s.
            float presence = endTime < 0f ? Mathf.Clamp01(age / 0.25f) : 1f - Mathf.Clamp01((age - endTime) / 0.4f);
            if (topBar)
            {
                // Each bar covers at most 12% of screen height; at presence 0.5 the top bar spans
                // anchors 0.94 to 1.
                topBar.anchorMin = new Vector2(0f, 1f - 0.12f * presence);
                bottomBar.anchorMax = new Vector2(1f, 0.12f * presence);
                tint.color = new Color(tintColor.r, tintColor.g, tintColor.b, tintColor.a * presence);
            }
            // last is the time since the first shot ended and is negative before then. The title
            // fades in over 0.3 s from that point: with a 1 s first shot it reaches half alpha at
            // age 1.15 s.
            float last = shots.Length > 0 ? age - shots[0].duration : age;
            if (title) title.alpha = endTime < 0f ? Mathf.Clamp01(last / 0.3f) : presence;
            // The flash fades linearly from the colour's own alpha to zero over 0.6 s after each
            // Flash call.
            if (flash) flash.color = new Color(flashColor.r, flashColor.g, flashColor.b, flashTime < 0f ? 0f : flashColor.a * (1f - Mathf.Clamp01((age - flashTime) / 0.6f)));
            // The object lasts 0.5 s past End, or 0.7 s if a flash was ever fired, so that flash
            // can finish fading.
            if (endTime >= 0f && age - endTime > (flashTime >= 0f ? 0.7f : 0.5f)) Destroy(gameObject);
        }

        /// <summary>
        /// When the track gives no key, the last good state is repeated; before any success the
        /// rig's own state is left as it is.
        /// </summary>
        public void GetCameraState(CameraRigController cameraRigController, ref CameraState cameraState)
        {
            if (TrackState(ref cameraState))
            {
                lastState = cameraState;
                hasLastState = true;
                return;
            }
            if (hasLastState) cameraState = lastState;
        }

        /// <summary>
        /// Walks the shots in order, subtracting the durations of those already over. The last shot
        /// is never skipped, so past the total time its final frame is held. Example: shots of 1 s
        /// and 2 s at age 1.525 give elapsed 0.525 in the second; with firstFrame 10 and frameCount
        /// 40 the frame is 20.5, blending keys 20 and 21 equally.
        /// </summary>
        private bool TrackState(ref CameraState cameraState)
        {
            float elapsed = age;
            for (int i = 0; i < shots.Length; i++)
            {
                Shot shot = shots[i];
                if (elapsed > shot.duration && i < shots.Length - 1) { elapsed -= shot.duration; continue; }
                // A missing or empty segment fails the whole query, which falls back to the last
                // state.
                if (!track.segments.TryGetValue(shot.segment, out List<CameraKey> keys) || keys.Count == 0) return false;
                float frame = shot.firstFrame + Mathf.Clamp01(elapsed / shot.duration) * shot.frameCount;
                // Both indices are clamped to the list, so frames beyond the segment hold its last
                // key.
                int a = Mathf.Clamp(Mathf.FloorToInt(frame), 0, keys.Count - 1);
                int b = Mathf.Min(a + 1, keys.Count - 1);
                float blend = Mathf.Clamp01(frame - a);
                CameraKey ka = keys[a], kb = keys[b];
                // Key positions are scaled, rotated by facing and offset by origin to reach world
                // space; forward and up are only rotated.
                cameraState.position = origin + facing * (Vector3.Lerp(ka.position, kb.position, blend) * scale);
                cameraState.rotation = Quaternion.LookRotation(facing * Vector3.Lerp(ka.forward, kb.forward, blend), facing * Vector3.Lerp(ka.up, kb.up, blend));
                cameraState.fov = Mathf.Lerp(ka.fov, kb.fov, blend);
                return true;
            }
            return false;
        }

        /// <summary>
        /// While this is the override camera, look, movement and HUD are all refused.
        /// </summary>
        public bool IsUserLookAllowed(CameraRigController cameraRigController) => false;
        public bool IsUserControlAllowed(CameraRigController cameraRigController) => false;
        public bool IsHudAllowed(CameraRigController cameraRigController) => false;

        private void BuildOverlay(string titleText, Color color)
        {
            overlay = new GameObject("StandCinematicOverlay");
            Canvas canvas = overlay.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Order 500 draws this overlay above the cut-in canvas at 450.
            canvas.sortingOrder = 500;
            CanvasScaler scaler = overlay.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Later siblings draw on top, so the tint sits under the bars and the flash covers
            // both. The bars start with zero height and grow in Update.
            tint = Panel("Tint", Vector2.zero, Vector2.one, Color.clear);
            topBar = Panel("TopBar", new Vector2(0f, 1f), Vector2.one, Color.black).rectTransform;
            bottomBar = Panel("BottomBar", Vector2.zero, new Vector2(1f, 0f), Color.black).rectTransform;
            flash = Panel("Flash", Vector2.zero, Vector2.one, Color.clear);
            GameObject textObject = new GameObject("Title", typeof(RectTransform));
            // The title is a child of the bottom bar and stretches to fill it, so it only shows as
            // the bar opens, auto-sizing between 10 and 48.
            textObject.transform.SetParent(bottomBar, false);
            RectTransform rect = (RectTransform)textObject.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            title = textObject.AddComponent<TextMeshProUGUI>();
            // When the rig has a HUD, the title borrows the font and material of the first text
            // found there.
            TextMeshProUGUI source = rig.hud ? rig.hud.GetComponentInChildren<TextMeshProUGUI>(true) : null;
            if (source)
            {
                title.font = source.font;
                title.fontSharedMaterial = source.fontSharedMaterial;
            }
            title.text = titleText;
            title.alignment = TextAlignmentOptions.Center;
            title.enableAutoSizing = true;
            title.fontSizeMin = 10f;
            title.fontSizeMax = 48f;
            title.color = color;
            // The title stays invisible until Update starts its fade-in.
            title.alpha = 0f;
        }

        private Image Panel(string name, Vector2 anchorMin, Vector2 anchorMax, Color color)
        {
            GameObject panel = new GameObject(name, typeof(RectTransform));
            panel.transform.SetParent(overlay.transform, false);
            RectTransform rect = (RectTransform)panel.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            // Zero offsets make the panel fill exactly its anchor rectangle; with raycastTarget
            // off it does not catch pointer input.
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            Image image = panel.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }
    }
}
