// Stand-in for RoR2's HUD and token lookup (no game here): a HUD built the way the game lays it out, its Awake hook chain, and Language.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class HUD : MonoBehaviour
    {
        public GameObject mainContainer, mainUIPanel;
        public CameraRigController cameraRigController;
        public HealthBar healthBar;
        public ExpBar expBar;
        public SkillIcon[] skillIcons;
        public SprintIcon sprintIcon;
        public KeyItemIcon keyItemIcon;
        GameObject targetBodyStandIn;
        // The rig's target when a rig is set, else the value a caller set.
        public GameObject targetBodyObject
        {
            get => cameraRigController ? (cameraRigController.targetBody ? cameraRigController.targetBody.gameObject : null) : targetBodyStandIn;
            set => targetBodyStandIn = value;
        }

        void Awake() => global::On.RoR2.UI.HUD.Run(this, self => { });

        // As the game's HUD does: each skill icon follows the target body's skill in its slot.
        void Update()
        {
            GameObject body = targetBodyObject;
            SkillLocator locator = body ? body.GetComponent<SkillLocator>() : null;
            if (skillIcons != null) foreach (SkillIcon icon in skillIcons) if (icon) icon.targetSkill = locator ? locator.GetSkill(icon.targetSkillSlot) : null;
        }

        static TMP_FontAsset font;
        public static string[] skillKeys = { "M1", "M2", "Shift", "R" };

        // The plain HUD, laid out in units of a 1920x1080 canvas centred on the origin. The root is built inactive so the fields are
        // set before HUD.Awake (and the hook chain) runs on activation.
        public static HUD Create(CameraRigController rig = null)
        {
            GameObject root = new GameObject("HUDSimple", typeof(RectTransform));
            root.SetActive(false);
            ((RectTransform)root.transform).sizeDelta = new Vector2(1920f, 1080f);
            root.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            CanvasScaler scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            if (!font)
            {
                font = ScriptableObject.CreateInstance<TMP_FontAsset>();
                font.name = "BOMBARDIER SDF";
                font.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "BOMBARDIER SDF Material" };
            }
            RectTransform main = Stretch("MainContainer", root.transform), area = Stretch("MainUIArea", main);
            RectTransform left = Node("BottomLeftCluster", area, Vector2.zero, new Vector2(40f, 40f), new Vector2(560f, 100f));
            RectTransform health = Node("HealthBar", left, Vector2.zero, new Vector2(0f, 14f), new Vector2(420f, 36f));
            RectTransform exp = Node("ExpBar", left, Vector2.zero, Vector2.zero, new Vector2(420f, 8f));
            Paint<Image>(health, new Color(0.36f, 0.85f, 0.36f));
            Paint<Image>(exp, new Color(0.3f, 0.6f, 1f));
            RectTransform right = Node("BottomRightCluster", area, new Vector2(1f, 0f), new Vector2(-40f, 40f), new Vector2(480f, 140f));
            RectTransform row = Node("SkillIconContainer", Stretch("Scaler", right), Vector2.zero, Vector2.zero, new Vector2(310f, 100f));
            SkillIcon[] icons = new SkillIcon[4];
            for (int i = 0; i < 4; i++)
            {
                RectTransform slot = Node("Skill" + (i + 1) + "Root", row, Vector2.zero, new Vector2(80f * i, 24f), new Vector2(70f, 70f));
                icons[i] = slot.gameObject.AddComponent<SkillIcon>();
                icons[i].targetSkillSlot = (SkillSlot)i;
                icons[i].iconImage = Paint<Image>(Stretch("IconImage", slot), Color.white);
                RectTransform key = Node("SkillKeyText", slot, new Vector2(0.5f, 0f), Vector2.zero, new Vector2(60f, 20f));
                key.pivot = new Vector2(0.5f, 0.5f);
                TextMeshProUGUI text = Paint<TextMeshProUGUI>(key, Color.white);
                text.font = font;
                text.text = skillKeys[i];
                text.alignment = TextAlignmentOptions.Center;
                text.fontSize = 16f;
                key.gameObject.AddComponent<InputBindingDisplayController>().actionName = InputBindingDisplayController.skillActions[i];
            }
            RectTransform sprint = Stretch("SprintIcon", Node("SprintCluster", row.parent, Vector2.zero, new Vector2(330f, 34f), new Vector2(50f, 50f)));
            Paint<Image>(sprint, new Color(1f, 0.85f, 0.3f));
            RectTransform keyItem = Stretch("KeyItemIcon", Node("KeyItemCluster", row.parent, Vector2.zero, new Vector2(400f, 34f), new Vector2(50f, 50f)));
            Paint<Image>(keyItem, Color.white);
            HUD hud = root.AddComponent<HUD>();
            hud.mainContainer = main.gameObject;
            hud.mainUIPanel = area.gameObject;
            hud.cameraRigController = rig;
            hud.healthBar = health.gameObject.AddComponent<HealthBar>();
            hud.expBar = exp.gameObject.AddComponent<ExpBar>();
            hud.skillIcons = icons;
            hud.sprintIcon = sprint.gameObject.AddComponent<SprintIcon>();
            hud.keyItemIcon = keyItem.gameObject.AddComponent<KeyItemIcon>();
            root.SetActive(true);
            return hud;
        }

        // A rect whose anchors and pivot sit at `corner` of its parent, offset by `position`.
        static RectTransform Node(string name, Transform parent, Vector2 corner, Vector2 position, Vector2 size)
        {
            RectTransform r = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            r.SetParent(parent, false);
            r.anchorMin = r.anchorMax = r.pivot = corner;
            r.anchoredPosition = position;
            r.sizeDelta = size;
            return r;
        }

        static RectTransform Stretch(string name, Transform parent)
        {
            RectTransform r = Node(name, parent, Vector2.zero, Vector2.zero, Vector2.zero);
            r.anchorMax = Vector2.one;
            r.pivot = new Vector2(0.5f, 0.5f);
            return r;
        }

        static T Paint<T>(RectTransform r, Color color) where T : Graphic
        {
            T g = r.gameObject.AddComponent<T>();
            g.color = color;
            return g;
        }
    }

    /// <summary>
    /// These three are empty here, so nothing shows health, experience or sprinting. In the game,
    /// the bar and icon components draw these for the target body.
    /// </summary>
    public class HealthBar : MonoBehaviour { }
    public class ExpBar : MonoBehaviour { }
    public class SprintIcon : MonoBehaviour { }

    public class KeyItemIcon : MonoBehaviour
    {
        public struct DisplayData { public bool hasKeyItem { get; set; } }
        DisplayData currentDisplayData;
        public void SetKeyItem(bool hasKeyItem) => currentDisplayData.hasKeyItem = hasKeyItem;
    }

    public class SkillIcon : MonoBehaviour
    {
        public GenericSkill targetSkill;
        public SkillSlot targetSkillSlot;
        public Image iconImage;
        /// <summary>
        /// Only the icon sprite follows the skill here. In the game, the skill icon also shows the
        /// skill's cooldown and stock.
        /// </summary>
        void Update() { if (iconImage) iconImage.sprite = targetSkill ? targetSkill.icon : null; }
    }

    // Shows on its sibling text the key bound to its action; the binding table is the stand-in's.
    public class InputBindingDisplayController : MonoBehaviour
    {
        public static readonly string[] skillActions = { "PrimarySkill", "SecondarySkill", "UtilitySkill", "SpecialSkill" };
        public static readonly Dictionary<string, string> bindings = new Dictionary<string, string>
        { ["PrimarySkill"] = "M1", ["SecondarySkill"] = "M2", ["UtilitySkill"] = "Shift", ["SpecialSkill"] = "R", ["Sprint"] = "Ctrl" };
        public string actionName;
        void Update()
        {
            TMP_Text text = GetComponent<TMP_Text>();
            if (text && actionName != null && bindings.TryGetValue(actionName, out string key)) text.text = key;
        }
    }
}

namespace On.RoR2.UI
{
    public static class HUD
    {
        public delegate void orig_Awake(global::RoR2.UI.HUD self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.UI.HUD self);
        static readonly System.Collections.Generic.List<hook_Awake> hooks = new System.Collections.Generic.List<hook_Awake>();
        public static event hook_Awake Awake { add => hooks.Add(value); remove => hooks.Remove(value); }

        // Each hook wraps the ones added before it: the newest runs outermost, the HUD's own body innermost.
        internal static void Run(global::RoR2.UI.HUD self, orig_Awake body)
        {
            orig_Awake chain = body;
            foreach (hook_Awake hook in hooks.ToArray()) { orig_Awake inner = chain; chain = s => hook(inner, s); }
            chain(self);
        }
    }
}

namespace RoR2
{
    // The game's token lookup: the current language, then English, then the token itself.
    public class Language
    {
        public readonly string name;
        readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        public Language(string name) { this.name = name; }
        public static readonly Language english = new Language("en");
        static Language current = english;
        public static event System.Action onCurrentLanguageChanged;
        public static Language currentLanguage { get => current; set { current = value; onCurrentLanguageChanged?.Invoke(); } }
        public void SetStringByToken(string token, string localizedString) => strings[token] = localizedString;
        public string GetLocalizedStringByToken(string token) =>
            token != null && strings.TryGetValue(token, out string s) ? s : this != english ? english.GetLocalizedStringByToken(token) : token;
        public static string GetString(string token) => string.IsNullOrEmpty(token) ? "" : (currentLanguage ?? english).GetLocalizedStringByToken(token);
    }
}
