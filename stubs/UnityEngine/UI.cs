// Stand-in for Unity's UI module (no uGUI here): canvases and graphics that keep their values and live on RectTransforms, nothing drawn.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    [RequireComponent(typeof(RectTransform))]
    public class Canvas : MonoBehaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        // A root overlay canvas covers the stand-in's 1920x1080 screen (its place is left as it is).
        void LateUpdate() { if (renderMode == RenderMode.ScreenSpaceOverlay && !transform.parent) ((RectTransform)transform).sizeDelta = new Vector2(1920f, 1080f); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    // Unity's UI components require a RectTransform: adding one to a plain object swaps its transform (Core's AddComponent honours this).
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
    }

    [RequireComponent(typeof(RectTransform))]
    public class Shadow : UIBehaviour
    {
        public Color effectColor = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance = new Vector2(1f, -1f);
    }

    public class Outline : Shadow { }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout;
    }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
    }
}
