// Stand-in for TextMesh Pro (no TMP here): text graphics that keep their text, font, material and layout settings, nothing drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 0x101, Top = 0x102, TopRight = 0x104, Left = 0x201, Center = 0x202, Right = 0x204, BottomLeft = 0x401, Bottom = 0x402,
        BottomRight = 0x404, BaselineLeft = 0x801, Baseline = 0x802, BaselineRight = 0x804, MidlineLeft = 0x1001, Midline = 0x1002, MidlineRight = 0x1004
    }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public class TMP_FontAsset : ScriptableObject { public Material material; }

    public abstract class TMP_Text : MaskableGraphic
    {
        public string text = "";
        public TMP_FontAsset font;
        Material sharedMaterial;
        // Unset, the shared material is the font's own, as TMP assigns it with the font.
        public Material fontSharedMaterial { get => sharedMaterial ? sharedMaterial : font ? font.material : null; set => sharedMaterial = value; }
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool enableAutoSizing, enableWordWrapping = true;
        public float fontSize = 36f, fontSizeMin = 18f, fontSizeMax = 72f;
        public TextOverflowModes overflowMode;
        public float alpha { get => color.a; set => color.a = value; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public static class ShaderUtilities
    {
        public static string Keyword_Outline = "OUTLINE_ON";
        public static int ID_OutlineColor = Shader.PropertyToID("_OutlineColor");
        public static int ID_OutlineWidth = Shader.PropertyToID("_OutlineWidth");
    }
}
