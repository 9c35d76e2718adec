/*
 * Shows a sliced image on a local screen that is viewing a given body. Show picks the first
 * matching rig and builds a screen-space canvas of strips, each sampling one horizontal band of
 * the texture. Update advances an unscaled clock, repositions every strip through Place and
 * destroys the object once the last strip has gone.
 */
using RoR2;
using UnityEngine;
using UnityEngine.UI;

namespace JJBAMod.Modules.Stands
{
    /// <summary>
    /// A cut-in image for the local viewer: the texture is cut into horizontal strips that slide in from
    /// alternating sides one after another, hold, and slide away.
    /// </summary>
    public class StandCutIn : MonoBehaviour
    {
        /// <summary>
        /// Each strip slides in over 0.12 s, starting 0.07 s after the one above, holds for 0.75 s
        /// and leaves over 0.15 s.
        /// </summary>
        private const float slideIn = 0.12f, stagger = 0.07f;
        private const float hold = 0.75f;
        private const float slideOut = 0.15f;
        private RectTransform[] panels;
        private float age;

        public static void Show(CharacterBody body, Texture texture, int panelCount)
        {
            if (!texture || !body) return;
            foreach (CameraRigController controller in CameraRigController.readOnlyInstancesList)
            {
                if (!controller || controller.targetBody != body || controller.localUserViewer == null) continue;
                new GameObject("StandCutIn").AddComponent<StandCutIn>().Build(texture, panelCount);
                return;
            }
        }

        private void Build(Texture texture, int panelCount)
        {
            Canvas canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 450;
            CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            float width = 1100f;
            // Strip height keeps the texture's aspect at 1100 units wide: a 1024 by 1024 texture
            // cut into four strips gives 1100 * 256 / 1024 = 275.
            float height = width * ((float)texture.height / panelCount) / texture.width;
            panels = new RectTransform[panelCount];
            for (int i = 0; i < panelCount; i++)
            {
                GameObject panel = new GameObject("Panel" + i, typeof(RectTransform));
                panel.transform.SetParent(transform, false);
                RectTransform rect = (RectTransform)panel.transform;
                rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.sizeDelta = new Vector2(width, height);
                RawImage image = panel.AddComponent<RawImage>();
                image.texture = texture;
                // UV y runs from the bottom, so strip 0 takes the top band; with four strips it
                // samples y 0.75 to 1.0.
                image.uvRect = new Rect(0f, 1f - (i + 1f) / panelCount, 1f, 1f / panelCount);
                image.raycastTarget = false;
                panels[i] = rect;
            }
            Place();
        }

        private void Update()
        {
            // Unscaled time keeps the timing unchanged when the game's time scale changes.
            age += Time.unscaledDeltaTime;
            Place();
            // Lifetime is 0.12 + 0.07 * n + 0.75 + 0.15 s, which is 1.30 s for four strips, a
            // little after the last strip finishes leaving.
            if (age > slideIn + stagger * panels.Length + hold + slideOut) Destroy(gameObject);
        }

        // Top strip first, alternating sides. In, drift, out.
        private void Place()
        {
            float screen = 1920f;
            float rowHeight = panels.Length > 0 ? panels[0].sizeDelta.y * 1.02f : 0f;
            for (int i = 0; i < panels.Length; i++)
            {
                // Even strips come from the left and odd from the right. Before its turn a strip's
                // phase is negative, the clamp gives 0, and it waits off screen at side * 1920.
                float side = i % 2 == 0 ? -1f : 1f;
                float phase = age - stagger * i;
                float x;
                // During the hold a strip creeps 12 units the way it was travelling, then leaves
                // by the side opposite the one it entered from.
                if (phase < slideIn) x = Mathf.Lerp(side * screen, 0f, Ease(Mathf.Clamp01(phase / slideIn)));
                else if (phase < slideIn + hold) x = side * -12f * ((phase - slideIn) / hold);
                else x = Mathf.Lerp(side * -12f, -side * screen, Ease(Mathf.Clamp01((phase - slideIn - hold) / slideOut)));
                // Strips are centred vertically with a 2% gap: four strips of height 275 put the
                // top one at 1.5 * 280.5 = 420.75.
                float y = ((panels.Length - 1) / 2f - i) * rowHeight;
                panels[i].anchoredPosition = new Vector2(x, y);
            }
        }

        /// <summary>
        /// Quadratic ease-out: t = 0.5 gives 0.75.
        /// </summary>
        private static float Ease(float t) => 1f - (1f - t) * (1f - t);
    }
}
