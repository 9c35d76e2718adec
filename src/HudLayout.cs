/*
 * While the HUD's target body has an ExtraSkillSlot or a StandUser, moves the sprint icon and key
 * item icon into the health bar's parent and lines them up to the right of the health and
 * experience bars. A hook on HUD.Awake attaches one instance to each HUD. LateUpdate calls Move or
 * Restore only when PlayingJJBA changes, and runs Place every frame while active. Move saves each
 * element's parent, sibling index, layout and transform values in a Moved record, and Restore puts
 * them back.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using JJBAMod.Modules.Stands;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace JJBAMod.Modules
{
    public class HudLayout : MonoBehaviour
    {
        // Gap between the moved elements, as a share of a skill icon's width.
        const float gapScale = 0.3f;

        HUD hud;

        public static void Init()
        {
            On.RoR2.UI.HUD.Awake += HUD_Awake;
        }

        static void HUD_Awake(On.RoR2.UI.HUD.orig_Awake orig, HUD self)
        {
            // orig runs first so the HUD is fully set up before this component stores it.
            orig(self);
            self.gameObject.AddComponent<HudLayout>().hud = self;
        }

        // The cluster the native canvas draws its health group in.
        public static Transform Cluster(HUD hud)
        {
            return hud && hud.healthBar ? hud.healthBar.transform.parent : null;
        }

        // The nearest container holding every skill icon.
        public static Transform SkillPanel(HUD hud)
        {
            SkillIcon[] icons = hud ? hud.skillIcons : null;
            if (icons == null || icons.Length == 0 || !icons[0]) return null;
            Transform panel = icons[0].transform.parent;
            while (panel && !icons.All(i => !i || i.transform.IsChildOf(panel))) panel = panel.parent;
            return panel;
        }

        // Both bars; a hidden element contributes nothing.
        public static bool HealthBlock(HUD hud, Transform space, out Rect block)
        {
            block = default(Rect);
            if (!hud || !hud.healthBar || !space) return false;
            bool any = false;
            foreach (Component element in new Component[] { hud.healthBar, hud.expBar })
            {
                if (!element || !element.gameObject.activeInHierarchy) continue;
                Rect r = LocalRect((RectTransform)element.transform, space);
                block = any ? Rect.MinMaxRect(Mathf.Min(block.xMin, r.xMin), Mathf.Min(block.yMin, r.yMin), Mathf.Max(block.xMax, r.xMax), Mathf.Max(block.yMax, r.yMax)) : r;
                any = true;
            }
            // Returns false when neither bar is active or the union has zero width, in which case
            // Place does nothing.
            return any && block.width > 0f;
        }

        public static Rect IconRect(SkillIcon icon, Transform space)
        {
            return LocalRect(icon.iconImage ? icon.iconImage.rectTransform : (RectTransform)icon.transform, space);
        }

        static readonly Vector3[] corners = new Vector3[4];

        public static Rect LocalRect(RectTransform rect, Transform space)
        {
            // Projects the four world corners into space and takes their axis-aligned bounds, so
            // any rotation or scaling between the two transforms is folded in; every call reuses
            // the static corners buffer.
            rect.GetWorldCorners(corners);
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (Vector3 world in corners)
            {
                Vector3 p = space.InverseTransformPoint(world);
                minX = Mathf.Min(minX, p.x); minY = Mathf.Min(minY, p.y);
                maxX = Mathf.Max(maxX, p.x); maxY = Mathf.Max(maxY, p.y);
            }
            return Rect.MinMaxRect(minX, minY, maxX, maxY);
        }

        // Union of what the element actually draws: the graphics with alpha that lay out in full.
        static bool VisibleRect(RectTransform rect, Transform space, out Rect bounds)
        {
            bounds = default(Rect);
            bool any = false;
            foreach (Graphic graphic in rect.GetComponentsInChildren<Graphic>(false))
            {
                // Skips disabled graphics, nearly transparent ones with alpha at or below 0.01,
                // and zero-width ones; inactive children are already excluded by
                // GetComponentsInChildren(false).
                if (!graphic.enabled || graphic.color.a <= 0.01f || graphic.rectTransform.rect.width <= 0f) continue;
                Rect r = LocalRect(graphic.rectTransform, space);
                bounds = any ? Rect.MinMaxRect(Mathf.Min(bounds.xMin, r.xMin), Mathf.Min(bounds.yMin, r.yMin), Mathf.Max(bounds.xMax, r.xMax), Mathf.Max(bounds.yMax, r.yMax)) : r;
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Looked up by reflection once; if HUD has no public keyItemIcon field, this is null and
        /// only the sprint icon is handled.
        /// </summary>
        static readonly FieldInfo keyItemIconField = typeof(HUD).GetField("keyItemIcon");

        /// <summary>
        /// Holds a moved element's original state, the scale it shows at after the move, and
        /// whether it is always hidden.
        /// </summary>
        class Moved
        {
            public RectTransform rect;
            public Transform parent;
            public int siblingIndex;
            public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;
            public Vector3 localScale;
            public Vector3 shownScale;
            public bool alwaysHidden;
            public LayoutElement layout;
            public bool hadLayout, ignoredLayout;
        }
        readonly List<Moved> moved = new List<Moved>();

        static Component KeyItemIcon(HUD hud)
        {
            return keyItemIconField != null ? keyItemIconField.GetValue(hud) as Component : null;
        }

        static FieldInfo displayDataField;
        static PropertyInfo hasKeyItemProperty;

        // Read through the icon's private display data; true when it cannot be read.
        static bool HasKeyItem(Component icon)
        {
            if (displayDataField == null)
            {
                // The field and property are taken from the first icon's type and cached for every
                // later call.
                displayDataField = icon.GetType().GetField("currentDisplayData", BindingFlags.NonPublic | BindingFlags.Instance);
                hasKeyItemProperty = displayDataField?.FieldType.GetProperty("hasKeyItem");
            }
            // Treating unreadable data as having a key item keeps the icon shown rather than
            // hiding it.
            if (displayDataField == null || hasKeyItemProperty == null) return true;
            return (bool)hasKeyItemProperty.GetValue(displayDataField.GetValue(icon));
        }

        static bool PlayingJJBA(HUD hud)
        {
            GameObject body = hud ? hud.targetBodyObject : null;
            return body && (body.GetComponent<ExtraSkillSlot>() || StandUser.Of(body));
        }

        bool active;
        Transform skillPanel;
        void LateUpdate()
        {
            bool on = PlayingJJBA(hud);
            if (on != active)
            {
                // If Move finds no cluster it leaves active false, so the move is tried again next
                // frame.
                if (on) Move();
                else Restore();
            }
            if (active) Place();
        }

        // The element sits either on the column row itself or inside a slot of a shared container.
        Transform SlotOf(Component element)
        {
            Transform child = element.transform;
            if (skillPanel && child.IsChildOf(skillPanel))
            {
                while (child.parent && child.parent != skillPanel) child = child.parent;
                // If the panel's direct child holding the element also holds a skill icon, it is a
                // shared container, so the element itself is moved instead of dragging skill icons
                // with it.
                if (child.GetComponentInChildren<SkillIcon>(true)) child = element.transform;
            }
            return child;
        }

        void Move()
        {
            Transform cluster = Cluster(hud);
            skillPanel = SkillPanel(hud);
            if (!cluster) return;
            active = true;
            moved.Clear();
            foreach (Component live in new Component[] { hud.sprintIcon, KeyItemIcon(hud) })
            {
                if (!live) continue;
                Transform slot = SlotOf(live);
                // Skips anything that is not a RectTransform, anything already inside the cluster,
                // and a slot already recorded, which happens when both elements share one slot.
                if (!(slot is RectTransform rect) || rect.IsChildOf(cluster) || moved.Any(m => m.rect == rect)) continue;
                Moved m = new Moved
                {
                    rect = rect, parent = rect.parent, siblingIndex = rect.GetSiblingIndex(),
                    anchorMin = rect.anchorMin, anchorMax = rect.anchorMax, pivot = rect.pivot,
                    anchoredPosition = rect.anchoredPosition, sizeDelta = rect.sizeDelta,
                    localScale = rect.localScale, layout = rect.GetComponent<LayoutElement>()
                };
                m.hadLayout = m.layout;
                if (!m.layout) m.layout = rect.gameObject.AddComponent<LayoutElement>();
                m.ignoredLayout = m.layout.ignoreLayout;
                // Size is read before reparenting; with both anchors on one point, sizeDelta
                // equals the size, so the element keeps its width and height.
                Vector2 size = rect.rect.size;
                // World position is kept so the element starts where it was; ignoreLayout stops
                // the cluster's layout group from placing it.
                rect.SetParent(cluster, true);
                m.layout.ignoreLayout = true;
                rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.sizeDelta = size;
                // Read after reparenting, when the local scale has been adjusted to preserve the
                // world scale.
                m.shownScale = rect.localScale;
                m.alwaysHidden = live == hud.sprintIcon;
                moved.Add(m);
            }
        }

        void Restore()
        {
            active = false;
            foreach (Moved m in moved)
            {
                if (!m.rect) continue;
                // Reparented without keeping world position because every saved local value is
                // reapplied right after; the sibling index is set after the parent so it indexes
                // the original sibling list.
                m.rect.SetParent(m.parent, false);
                m.rect.SetSiblingIndex(m.siblingIndex);
                m.rect.anchorMin = m.anchorMin;
                m.rect.anchorMax = m.anchorMax;
                m.rect.pivot = m.pivot;
                m.rect.anchoredPosition = m.anchoredPosition;
                m.rect.sizeDelta = m.sizeDelta;
                m.rect.localScale = m.localScale;
                // A LayoutElement added by Move is destroyed; one that already existed gets its
                // old flag back.
                if (m.hadLayout) m.layout.ignoreLayout = m.ignoredLayout;
                else if (m.layout) Destroy(m.layout);
            }
            moved.Clear();
        }

        void Place()
        {
            Transform cluster = Cluster(hud);
            if (!cluster || !HealthBlock(hud, cluster, out Rect block)) return;
            // Default gap when no skill icon can be measured; otherwise the gap is 0.3 of the
            // first icon's width, so a 50-wide icon gives 15.
            float gap = 12f;
            if (hud.skillIcons != null && hud.skillIcons.Length > 0 && hud.skillIcons[0])
            {
                gap = IconRect(hud.skillIcons[0], cluster).width * gapScale;
            }
            Component keyItem = KeyItemIcon(hud);
            float left = block.xMax + gap;
            foreach (Moved m in moved)
            {
                if (!m.rect) continue;
                // Reads as alwaysHidden || (key item inside this element && no key item held);
                // zero scale hides the element while leaving it active.
                bool hidden = m.alwaysHidden || (keyItem && keyItem.transform.IsChildOf(m.rect)) && !HasKeyItem(keyItem);
                m.rect.localScale = hidden ? Vector3.zero : m.shownScale;
                if (hidden || !m.rect.gameObject.activeInHierarchy || !VisibleRect(m.rect, cluster, out Rect bounds)) continue;
                // Moves the drawn bounds so their left edge sits at left and their bottom matches
                // the bars' bottom; once aligned, the shift is zero, so repeating this every frame
                // holds the element still. For example, bars ending at 200 with gap 15 put the
                // first element at 215 and, if it is 40 wide, the next at 270.
                Vector2 shift = new Vector2(left - bounds.xMin, block.yMin - bounds.yMin);
                m.rect.localPosition += (Vector3)shift;
                left += bounds.width + gap;
            }
        }
    }
}
