using System.Linq;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JJBAMod.Modules.Stands
{
    // Shows what the user's stand is worth - its gauge, and whether it is sealed or broken - as a bar
    // drawn on its own above the skill icons.
    public class StandHud: MonoBehaviour
    {
        public static void Init()
        {
            On.RoR2.UI.HUD.Awake += HUD_Awake;
        }

        private static void HUD_Awake(On.RoR2.UI.HUD.orig_Awake orig, HUD self)
        {
            orig(self);
            self.gameObject.AddComponent<StandHud>().hud = self;
        }

        private static readonly Color backgroundColor = new Color(0f, 0f, 0f, 0.65f);
        private static readonly Color trailColor = new Color(1f, 1f, 1f, 0.55f);
        private static readonly Color breakColor = new Color(0.9f, 0.15f, 0.2f);

        // A dark border around the panel.
        private static readonly Color borderColor = new Color(0f, 0f, 0f, 0.9f);
        private static Material outlinedMaterial;

        // How the bar sits on the panel, as fractions of a skill icon's height rather than pixels, so the
        // same look holds at any resolution or window size. It sits just above the icons and the game's
        // binding labels over them.
        public const float heightScale = 0.24f;
        private const float inset = 2f;
        public const float gapScale = 0.06f;

        // Inset of the labels from each end of the bar.
        private const float textMargin = 6f;

        private readonly Vector3[] corners = new Vector3[4];

        private HUD hud;
        private GameObject lastTarget;
        private StandUser standUser;
        private bool built;

        private Transform panel;                // the bottom-left row
        private RectTransform root;
        private RectTransform fillRect, trailRect;
        private Image fillImage, trailImage;
        private TextMeshProUGUI label;          // the stand's name, on the left end
        private TextMeshProUGUI valueLabel;     // its gauge as a number, on the right
        private string valueText;

        // Found once and kept rather than asked for on every frame. SkillIcons are re-made when the loadout
        // changes, so the set is checked again only occasionally.
        private SkillIcon[] rowIcons;
        private float rowIconsAge;

        // The gauge is shown eased rather than raw, because the raw value jumps with every attack landed or
        // spent. The fall is the faster of the two, so a spend reads at a glance.
        private float shownFraction;        // what the bar draws
        private float trailFraction;        // what the trail behind it is at
        private string labelText;           // and what the two labels are last set to, so they are not
                                            // rewritten every frame they do not change

        private void OnDestroy()
        {
            // The gauge belongs to the HUD - destroy it rather than only deactivating, because the next run
            // gets a fresh HUD.
            if (root)
                Destroy(root.gameObject);
        }

        private void Update()
        {
            var target = hud ? hud.targetBodyObject : null;

            if (target != lastTarget)
            {
                lastTarget = target;
                standUser = StandUser.Of(target);
                // A fresh gauge has nothing to tween down from, so start where it is.
                if (standUser)
                    shownFraction = trailFraction = standUser.GaugeFraction;
            }

            if (!standUser || standUser.definition == null)
            {
                if (root)
                    root.gameObject.SetActive(false);
                return;
            }

            if (!built && !Build())
                return;

            root.gameObject.SetActive(true);

            // The bar is measured off the row on every frame, which also catches the game moving or
            // resizing the row after this component exists. It is skipped rather than left stale when the
            // row or the icons have not come back yet.
            if (!Place())
                return;

            var delta = Time.unscaledDeltaTime;
            var actual = standUser.GaugeFraction;

            // Down is immediate, up is not - a hit landing shows at once, but whatever the gauge regained in
            // the meantime eases in rather than jumping.
            shownFraction = actual < shownFraction
                ? actual
                : Mathf.MoveTowards(shownFraction, actual, 3f * delta);

            // The trail catches up to the fill, which means it only appears while it is behind it - that is
            // what makes a spend read as "just gone" rather than a bar that is clearly shorter than it was.
            trailFraction = Mathf.Max(shownFraction, Mathf.MoveTowards(trailFraction, shownFraction, 0.6f * delta));

            SetFill(fillRect, fillImage, shownFraction);
            SetFill(trailRect, trailImage, trailFraction);

            var broken = standUser.IsBroken;

            if (standUser.IsSealed)
            {
                fillImage.color = Color.Lerp(standUser.definition.color, Color.gray, 0.6f);
                SetLabel(Language.GetString(standUser.SealLabelToken), Mathf.CeilToInt(standUser.SealRemaining).ToString());
            }
            else if (broken)
            {
                var pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 10f);
                fillImage.color = Color.Lerp(breakColor * 0.6f, breakColor, pulse);
                SetLabel(Language.GetString("JJBA_STAND_BREAK"), "");
            }
            else
            {
                var accent = standUser.definition.color;

                // Brighter while the stand is manifested.
                fillImage.color = standUser.IsManifested ? Color.Lerp(accent, Color.white, 0.25f) : accent * 0.85f;

                SetLabel(Language.GetString(standUser.definition.standNameToken), Mathf.CeilToInt(standUser.Gauge).ToString());
            }
        }

        private void SetLabel(string text, string value)
        {
            if (label && text != labelText)
            {
                labelText = text;
                label.text = text;
            }

            // The gauge as a number rather than a percentage.
            if (valueLabel && value != valueText)
            {
                valueText = value;
                valueLabel.text = value;
            }
        }

        private static void SetFill(RectTransform rect, Image image, float fraction)
        {
            image.enabled = fraction > 0.001f;
            // Only the right-hand anchor moves, so the bar shrinks towards its left edge.
            rect.anchorMax = new Vector2(fraction, 1f);
        }

        private bool Build()
        {
            var icons = hud ? hud.skillIcons : null;
            if (icons == null || icons.Length == 0 || !icons[0])
                return false;

            panel = HudLayout.SkillPanel(hud);
            if (!panel)
                return false;

            var go = new GameObject("JJBAStandGauge", typeof(RectTransform));
            root = (RectTransform)go.transform;
            root.SetParent(panel, false);

            // A layout group above it would otherwise size it.
            var layout = go.AddComponent<LayoutElement>();
            layout.ignoreLayout = true;

            root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
            root.pivot = Vector2.zero;

            var image = go.AddComponent<Image>();
            image.color = backgroundColor;
            image.raycastTarget = false;

            var border = go.AddComponent<Outline>();
            border.effectColor = borderColor;
            border.effectDistance = new Vector2(1.5f, -1.5f);

            trailRect = CreateFill("Trail", out trailImage);
            trailImage.color = trailColor;         // tinted once, rather than every frame

            fillRect = CreateFill("Fill", out fillImage);

            label = CreateLabel("Label", TextAlignmentOptions.MidlineLeft);
            valueLabel = CreateLabel("Value", TextAlignmentOptions.MidlineRight);

            built = true;
            return true;
        }

        // A label inset from each end of the bar. Auto-sized down to its rect rather than overflowing it, so
        // a longer name shrinks to fit instead of running off either end.
        private TextMeshProUGUI CreateLabel(string name, TextAlignmentOptions alignment)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(root, false);

            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(textMargin, 0f);
            rect.offsetMax = new Vector2(-textMargin, 0f);

            var text = go.AddComponent<TextMeshProUGUI>();

            // Built from RoR2's own HUD text rather than TMP's default. The first one that actually has a
            // font is used rather than the first found: some components reference none.
            var source = hud.GetComponentsInChildren<TextMeshProUGUI>(true).FirstOrDefault(t => t.font && t.fontSharedMaterial);
            if (source)
            {
                text.font = source.font;
                text.fontSharedMaterial = OutlinedMaterial(source.fontSharedMaterial);
            }

            text.alignment = alignment;
            text.enableAutoSizing = true;
            text.fontSizeMin = 6;
            text.fontSizeMax = 18;
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.raycastTarget = false;
            text.color = Color.white;
            return text;
        }

        // The game's own font material plus TMP's outline pass, so the labels read over the fill as well as
        // over the empty bar. Shared across every instance.
        private static Material OutlinedMaterial(Material fontMaterial)
        {
            if (!outlinedMaterial && fontMaterial)
            {
                outlinedMaterial = new Material(fontMaterial) { name = "StandHudOutlined" };
                outlinedMaterial.EnableKeyword(ShaderUtilities.Keyword_Outline);
                outlinedMaterial.SetColor(ShaderUtilities.ID_OutlineColor, Color.black);
                outlinedMaterial.SetFloat(ShaderUtilities.ID_OutlineWidth, 0.2f);
            }

            return outlinedMaterial ? outlinedMaterial : fontMaterial;
        }

        private RectTransform CreateFill(string name, out Image image)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(root, false);

            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = Vector2.zero;
            rect.offsetMin = new Vector2(inset, inset);
            rect.offsetMax = new Vector2(-inset, -inset);

            image = go.AddComponent<Image>();
            image.raycastTarget = false;
            return rect;
        }

        // Sizes and places the bar from the row itself: as wide as the active icons span, a fraction of an
        // icon's height tall, and just above the icons and the binding labels over them. Returns false
        // while there is no row to measure.
        private bool Place()
        {
            float left = float.MaxValue, right = float.MinValue, textTop = float.MinValue, height = 0f;

            rowIconsAge -= Time.unscaledDeltaTime;
            if (rowIcons == null || rowIconsAge <= 0f)
            {
                rowIcons = panel.GetComponentsInChildren<SkillIcon>(false);
                rowIconsAge = 0.25f;
            }

            // Only the icons that are showing on the row.
            foreach (var icon in rowIcons)
            {
                if (!icon || !icon.gameObject.activeInHierarchy)
                    continue;

                var rect = HudLayout.IconRect(icon, panel);
                left = Mathf.Min(left, rect.xMin);
                right = Mathf.Max(right, rect.xMax);
                textTop = Mathf.Max(textTop, rect.yMax);
                height = Mathf.Max(height, rect.height);

                // Only the binding labels that have text are measured - an empty one is the game's filler
                // for a bind that is not showing.
                foreach (var display in icon.GetComponentsInChildren<InputBindingDisplayController>(false))
                {
                    var tmp = display.GetComponent<TMP_Text>();
                    var textRect = tmp ? tmp.rectTransform : (RectTransform)display.transform;

                    if (!tmp || !string.IsNullOrEmpty(tmp.text))
                    {
                        textRect.GetWorldCorners(corners);
                        textTop = Mathf.Max(textTop, panel.InverseTransformPoint(corners[1]).y, panel.InverseTransformPoint(corners[2]).y);
                    }
                }
            }

            if (height <= 0f || right <= left)
                return false;

            var barHeight = height * heightScale;
            root.localPosition = new Vector3(left, textTop + height * gapScale, 0f);
            root.sizeDelta = new Vector2(right - left, barHeight);
            return true;
        }
    }
}
