/*
 * Builds a Unity UI list of the items burned in one building, plus a text button that opens and
 * closes it. Each Show call rebuilds the whole hierarchy when the owner window changes or after
 * Size dropped the cached window, moves the button, and refills the rows from Ledger when the
 * building key changes or half a second has passed. Hide only deactivates the button and the list.
 * Rows are pooled in four parallel lists that share one index. A panel built beside a window
 * copies that window's background and shows energy; otherwise it shows points.
 */
namespace TrashStation
{
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.Events;
    using UnityEngine.UI;
    using Object = UnityEngine.Object;

    internal sealed class BurnPanel
    {
        /// <summary>
        /// A panel beside a window starts closed and waits for its button; the building's own list
        /// starts open.
        /// </summary>
        internal BurnPanel(bool besideWindow, Vector2 size)
        {
            this.besideWindow = besideWindow;
            this.size = size;
            this.open = !besideWindow;
        }

        /// <summary>
        /// Clearing window makes the next Show see window != owner and rebuild at the new size; an
        /// equal size changes nothing, so the UI is not torn down.
        /// </summary>
        internal void Size(Vector2 value)
        {
            if (value != this.size)
            {
                this.size = value;
                this.window = null;
            }
        }

        /// <summary>
        /// key selects whose Ledger rows are listed; topLeft is the world position of the button's
        /// top-left corner, since its pivot is (0,1); listAt is used only when the panel is not
        /// beside a window and defaults to Vector3.zero.
        /// </summary>
        internal void Show(RectTransform owner, Font font, long key, Vector3 topLeft, Vector3 listAt = default)
        {
            // Unity's overloaded == treats a destroyed object as null, so a button destroyed with
            // its parent also forces a rebuild.
            if (this.window != owner || this.button == null)
            {
                this.Build(owner, font);
            }

            if (!this.button.gameObject.activeSelf)
            {
                this.button.gameObject.SetActive(true);
            }

            this.button.position = topLeft;
            // The panel follows open on every call, so a click on the button takes effect at the
            // next Show.
            this.panel.gameObject.SetActive(this.open);
            if (!this.open)
            {
                return;
            }

            // shown is -1 after a build or a toggle, which forces a fill; otherwise rows refresh
            // at most every 0.5 s of unscaled time, so they still update while game time is scaled
            // or paused.
            if (key != this.shown || Time.unscaledTime >= this.nextRefresh)
            {
                this.Fill(key);
            }

            if (this.besideWindow)
            {
                // Falls back to the owner itself when Build found no "panel-bg" child.
                var bg = this.ownerBg != null ? this.ownerBg : owner;
                var at = bg.rect;
                // The panel's top-left pivot goes to the background's right edge less BgRight and
                // its top less BgTop. Its height is the background height less BgTop and BgBottom;
                // a 400-tall background gives 357.
                this.panel.position = bg.TransformPoint(new Vector3(at.xMax - BgRight, at.yMax - BgTop, 0));
                this.panel.sizeDelta = new Vector2(this.size.x, at.height - BgTop - BgBottom);
            }
            else
            {
                this.panel.position = listAt;
            }
        }

        internal void Hide()
        {
            if (this.button != null && this.button.gameObject.activeSelf)
            {
                this.button.gameObject.SetActive(false);
            }

            if (this.panel != null && this.panel.gameObject.activeSelf)
            {
                this.panel.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Object.Destroy is deferred to the end of the frame, so the old objects may linger for
        /// that frame while the new ones already exist. The pools are cleared because their
        /// components were children of the destroyed panel.
        /// </summary>
        void Build(RectTransform owner, Font font)
        {
            if (this.button != null)
            {
                Object.Destroy(this.button.gameObject);
            }

            if (this.panel != null)
            {
                Object.Destroy(this.panel.gameObject);
            }

            this.icons.Clear();
            this.names.Clear();
            this.counts.Clear();
            this.points.Clear();
            this.window = owner;
            this.font = font;
            this.shown = -1;
            // The toggle also resets shown, so reopening fills the list at once instead of waiting
            // for the half-second refresh.
            this.button = TextButton(owner, font, Lang.T("Burned"), () => { this.open = !this.open; this.shown = -1; });

            // Only a panel beside a window looks for "panel-bg"; when found, the panel's own Image
            // is made clear and a copy of that background supplies its look.
            var background = this.besideWindow ? owner.Find("panel-bg") : null;
            this.ownerBg = background as RectTransform;
            this.panel = Box("trash-burned-list", owner, this.size, background != null ? Color.clear : (this.besideWindow ? Back : Shade));
            if (background != null)
            {
                var glass = (RectTransform)Object.Instantiate(background.gameObject, this.panel, false).transform;
                glass.name = "glass";
                // Walks backwards because DestroyImmediate removes children at once and shifts
                // later indices. Any child holding Text, Button or UIButton is removed, so only
                // decoration is copied.
                for (var i = glass.childCount - 1; i >= 0; i--)
                {
                    var part = glass.GetChild(i);
                    if (part.GetComponentInChildren<Text>(true) != null || part.GetComponentInChildren<Button>(true) != null || part.GetComponentInChildren<UIButton>(true) != null)
                    {
                        Object.DestroyImmediate(part.gameObject);
                    }
                }

                // Stretches the copy over the panel and extends it past each edge by the same Bg
                // margins Show uses to inset the panel, so it covers the full background
                // footprint.
                glass.anchorMin = Vector2.zero;
                glass.anchorMax = Vector2.one;
                glass.pivot = new Vector2(0.5f, 0.5f);
                glass.offsetMin = new Vector2(-BgRight, -BgBottom);
                glass.offsetMax = new Vector2(BgRight, BgTop);
                // An x scale of -1 mirrors the copy horizontally.
                glass.localScale = new Vector3(-1, 1, 1);
                // First sibling draws it behind every other child of the panel.
                glass.SetAsFirstSibling();
            }

            const int Left = 8;
            // Top is 50 so the header at y -8 and the column titles at y -30 sit above the
            // scrolled rows.
            const int Top = 30 + 20;
            const int Right = 8;
            const int Bottom = 8;
            // Row width inside the viewport: with size.x 300 it is 300 - 8 - 6 - 8 - 4 = 274.
            // Titles add Left because they sit in panel space, while rows sit in content space
            // that already starts at Left.
            var width = this.size.x - Left - Bar - Right - 4;

            Title(font, "Item", TextAnchor.MiddleLeft, Left + 24, 100);
            Title(font, "Count", TextAnchor.MiddleRight, Left + width - 130, 56);
            Title(font, this.besideWindow ? "Energy" : "Points", TextAnchor.MiddleRight, Left + width - 70, 70);
            this.header = Label(this.panel, font, 14, TextAnchor.UpperLeft, Line);
            At(this.header.rectTransform, Left, -8, this.size.x - Left - Right, 18);

            // RectMask2D clips rows to the viewport; its right offset leaves room for the
            // scrollbar.
            var viewport = new GameObject("view", typeof(RectTransform), typeof(RectMask2D)).GetComponent<RectTransform>();
            viewport.SetParent(this.panel, false);
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = new Vector2(Left, Bottom);
            viewport.offsetMax = new Vector2(-(Right + Bar + 4), -Top);

            // Anchored to the top and stretched horizontally; Fill sets its height, which drives
            // scrolling.
            this.content = new GameObject("content", typeof(RectTransform)).GetComponent<RectTransform>();
            this.content.SetParent(viewport, false);
            this.content.anchorMin = new Vector2(0, 1);
            this.content.anchorMax = Vector2.one;
            this.content.pivot = new Vector2(0, 1);
            this.content.sizeDelta = Vector2.zero;

            // Scrollbar track along the right edge, Bar wide, spanning the same height as the
            // viewport.
            var bar = Box("bar", this.panel, Vector2.zero, new Color(1, 1, 1, 0.08f));
            bar.anchorMin = new Vector2(1, 0);
            bar.anchorMax = Vector2.one;
            bar.pivot = new Vector2(1, 1);
            bar.offsetMin = new Vector2(-(Right + Bar), Bottom);
            bar.offsetMax = new Vector2(-Right, -Top);
            var handle = Box("handle", bar, Vector2.zero, new Color(Line.r, Line.g, Line.b, 0.6f));
            // Zero offsets let the Scrollbar size the handle through its anchors.
            handle.offsetMin = handle.offsetMax = Vector2.zero;
            var scrollbar = bar.gameObject.AddComponent<Scrollbar>();
            scrollbar.handleRect = handle;
            scrollbar.targetGraphic = handle.GetComponent<Image>();
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.navigation = new Navigation { mode = Navigation.Mode.None };

            this.panel.gameObject.AddComponent<UIScrollZone>();
            var scroll = this.panel.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = this.content;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 40;
            scroll.verticalScrollbar = scrollbar;
            // AutoHide hides the bar whenever the content fits inside the viewport.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // Starts inactive; Show turns it on only while open.
            this.panel.gameObject.SetActive(false);
        }

        // the beside panel counts in energy, the building's own list in points
        static double Efficiency => Plugin.PowerPerPoint / 100000.0;

        /// <summary>
        /// Column heading in panel space, 30 units below the top, in a dimmed white.
        /// </summary>
        void Title(Font font, string english, TextAnchor align, float x, float width)
        {
            var text = Label(this.panel, font, 12, align, new Color(1, 1, 1, 0.55f));
            text.text = Lang.T(english);
            At(text.rectTransform, x, -30, width, 18);
        }

        /// <summary>
        /// The new row goes below the existing ones: with two rows pooled, y = -2 * 20 = -40. Pad
        /// equals Left and Right, so this width matches Build's.
        /// </summary>
        void AddRow()
        {
            var y = -this.icons.Count * RowHeight;
            var width = this.size.x - Pad - Bar - Pad - 4;

            var icon = new GameObject("icon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            icon.transform.SetParent(this.content, false);
            icon.raycastTarget = false;
            At(icon.rectTransform, 0, y, 18, 18);
            this.icons.Add(icon);

            var name = Label(this.content, this.font, 13, TextAnchor.MiddleLeft, Color.white);
            // The name gets width - 158 so it stops before the count column, and its RectMask2D
            // cuts off long names that overflow.
            At(name.rectTransform, 24, y, width - 130 - 20 - 8, RowHeight);
            name.gameObject.AddComponent<RectMask2D>();
            this.names.Add(name);

            var count = Label(this.content, this.font, 13, TextAnchor.MiddleRight, Color.white);
            At(count.rectTransform, width - 130, y, 56, RowHeight);
            this.counts.Add(count);

            var value = Label(this.content, this.font, 13, TextAnchor.MiddleRight, Line);
            At(value.rectTransform, width - 70, y, 70, RowHeight);
            this.points.Add(value);
        }

        /// <summary>
        /// Ledger.Read returns a copy sorted by points, highest first; the totals are summed from
        /// it for the header.
        /// </summary>
        void Fill(long building)
        {
            this.shown = building;
            this.nextRefresh = Time.unscaledTime + 0.5f;
            var lines = Ledger.Read(building);
            long total = 0;
            long burned = 0;
            foreach (var line in lines)
            {
                total += line.Value.Points;
                burned += line.Value.Count;
            }

            // Beside a window the total shows as energy, points times Efficiency; otherwise as raw
            // points.
            this.header.text = lines.Count == 0
                ? Lang.T("Nothing burned yet")
                : (this.besideWindow ? Lang.F("Burned: {0} items = {1}", Value.Short(burned), Value.Energy(total * Efficiency)) : Lang.F("Burned: {0} items, {1} points", Value.Short(burned), Value.Short(total)));
            // The pool only grows; rows beyond the current line count are hidden below rather than
            // destroyed.
            while (this.icons.Count < lines.Count)
            {
                this.AddRow();
            }

            for (var i = 0; i < this.icons.Count; i++)
            {
                var has = i < lines.Count;
                this.icons[i].gameObject.SetActive(has);
                this.names[i].gameObject.SetActive(has);
                this.counts[i].gameObject.SetActive(has);
                this.points[i].gameObject.SetActive(has);
                if (!has)
                {
                    continue;
                }

                // The lookup can return null for an unknown id; the row then shows "#" and the id
                // and hides the icon.
                var item = LDB.items.Select(lines[i].Key);
                this.icons[i].sprite = item?.iconSprite;
                this.icons[i].enabled = this.icons[i].sprite != null;
                this.names[i].text = item != null ? item.name : "#" + lines[i].Key;
                this.counts[i].text = "×" + Value.Short(lines[i].Value.Count);
                this.points[i].text = this.besideWindow ? Value.Energy(lines[i].Value.Points * Efficiency) : Value.Short(lines[i].Value.Points);
            }

            // Content height is rows times 20, so 12 rows give 240, and the ScrollRect clamps
            // scrolling to it.
            this.content.sizeDelta = new Vector2(0, lines.Count * RowHeight);
        }

        /// <summary>
        /// The width comes from preferredWidth after the text is set, plus 8. The top-left pivot
        /// lets Show place the corner directly.
        /// </summary>
        static RectTransform TextButton(Transform parent, Font font, string text, UnityAction onClick)
        {
            var label = Label(parent, font, 15, TextAnchor.MiddleLeft, Color.white);
            label.name = "trash-burned-button";
            label.text = text;
            label.raycastTarget = true;
            var rect = label.rectTransform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0, 1);
            rect.sizeDelta = new Vector2(label.preferredWidth + 8, 24);
            var button = label.gameObject.AddComponent<Button>();
            button.targetGraphic = label;
            var colors = button.colors;
            // Normal and selected share one color so the label does not stay highlighted after a
            // click.
            colors.normalColor = colors.selectedColor = Word;
            colors.highlightedColor = Line;
            colors.pressedColor = new Color(1, 1, 1, 0.55f);
            colors.fadeDuration = 0.08f;
            button.colors = colors;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.AddListener(onClick);
            return rect;
        }

        static RectTransform Box(string name, Transform parent, Vector2 size, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0, 1);
            rect.sizeDelta = size;
            go.GetComponent<Image>().color = color;
            return rect;
        }

        /// <summary>
        /// Labels ignore raycasts so they never block clicks; TextButton turns it back on. Overflow
        /// modes keep text from wrapping or being cut, leaving clipping to masks.
        /// </summary>
        internal static Text Label(Transform parent, Font font, int size, TextAnchor align, Color color)
        {
            var text = new GameObject("text", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            text.transform.SetParent(parent, false);
            text.font = font;
            text.fontSize = size;
            text.alignment = align;
            text.color = color;
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            return text;
        }

        /// <summary>
        /// Places rect relative to its parent's top-left corner; negative y moves it down.
        /// </summary>
        static void At(RectTransform rect, float x, float y, float width, float height)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
            rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(width, height);
        }

        static readonly Color Back = new Color(0f, 0.17254902f, 0.21568628f, 0.96f);
        static readonly Color Shade = new Color(0, 0, 0, 0.3f);
        static readonly Color Line = new Color(0.654902f, 0.9137255f, 1, 1);
        static readonly Color Word = new Color(1, 1, 1, 0.8f);
        readonly bool besideWindow;
        Vector2 size;
        RectTransform window;
        RectTransform ownerBg;
        RectTransform button;
        RectTransform panel;
        RectTransform content;
        Font font;
        Text header;
        bool open;
        float nextRefresh;
        readonly List<Image> icons = new List<Image>();
        readonly List<Text> names = new List<Text>();
        readonly List<Text> counts = new List<Text>();
        readonly List<Text> points = new List<Text>();
        /// <summary>
        /// -1 makes the next Show fill the list.
        /// </summary>
        long shown = -1;
        const int RowHeight = 20;
        const int Pad = 8;
        const int Bar = 6;
        const float BgRight = 15;
        const float BgTop = 30;
        const float BgBottom = 13;
        const float BgLeft = 15;
    }
}
