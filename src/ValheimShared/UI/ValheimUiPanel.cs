/*
 * Builds a closable window that can optionally be dragged. Initialize creates a header strip
 * holding a centered title and an X button, plus a content area whose vertical layout stacks the
 * controls added later through the Add methods, and then deactivates the object. Show and Hide
 * switch IsOpen together with the active state. Show frees the cursor; Hide re-locks it unless the
 * game's inventory screen is open, then runs OnCloseCallback. While the panel is open, Update
 * keeps the cursor free, closes the panel on Escape and lets the top strip of the panel be
 * dragged.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ValheimShared.UI
{
    public class ValheimUiPanel : MonoBehaviour
    {
        public bool IsOpen { get; private set; }
        public GameObject ContentArea { get; private set; }
        /// <summary>
        /// This field is public and can be reassigned. Initialize sets it from onClose, and Hide
        /// invokes it on every close path: the X button, Escape and Toggle.
        /// </summary>
        public Action OnCloseCallback;

        private TMP_Text _titleLabel;
        private bool _draggable;
        private bool _isDragging;
        private Vector2 _lastMousePos;
        /// <summary>
        /// Cached in Initialize; while it is null, Update skips the drag code.
        /// </summary>
        private RectTransform _panelRt;

        /// <summary>
        /// Initialize the panel with Valheim-styled header, close button, and content area.
        /// Call immediately after AddComponent&lt;ValheimUiPanel&gt;().
        /// </summary>
        public void Initialize(string name, string title, Vector2 size, Action onClose, bool draggable)
        {
            _panelRt = GetComponent<RectTransform>();
            _draggable = draggable;
            OnCloseCallback = onClose;

            // -- Header bar --
            var headerGo = new GameObject("PanelHeader", typeof(RectTransform));
            headerGo.transform.SetParent(transform, false);
            var headerRt = headerGo.GetComponent<RectTransform>();
            // Stretched along the top edge with a top pivot, the header sits 8 units below the
            // panel's top. It is 28 units narrower than the panel, 14 on each side, and 32 units
            // tall.
            headerRt.anchorMin = new Vector2(0f, 1f);
            headerRt.anchorMax = new Vector2(1f, 1f);
            headerRt.pivot = new Vector2(0.5f, 1f);
            headerRt.anchoredPosition = new Vector2(0f, -8f);
            headerRt.sizeDelta = new Vector2(-28f, 32f);

            _titleLabel = ValheimUiBuilder.CreateLabel(headerGo.transform, title, 20f,
                ValheimUiBuilder.ColorNorseGold, TextAlignmentOptions.Center,
                0f, 0f);
            // The title is stretched to fill the whole header, which overrides the zero size
            // passed to CreateLabel and centers the text across the header width.
            var titleRt = _titleLabel.rectTransform;
            titleRt.anchorMin = Vector2.zero;
            titleRt.anchorMax = Vector2.one;
            titleRt.pivot = new Vector2(0.5f, 0.5f);
            titleRt.offsetMin = Vector2.zero;
            titleRt.offsetMax = Vector2.zero;
            titleRt.anchoredPosition = Vector2.zero;
            titleRt.sizeDelta = Vector2.zero;

            // Close X button
            var closeBtn = ValheimUiBuilder.CreateButton(headerGo.transform, "X", () => Hide(),
                new Vector2(28f, 26f), 14.5f);
            var closeBtnRt = closeBtn.GetComponent<RectTransform>();
            // Anchored and pivoted at the header's right-middle, the button's right edge sits on
            // the header's right edge and the button is centered vertically.
            closeBtnRt.anchorMin = new Vector2(1f, 0.5f);
            closeBtnRt.anchorMax = new Vector2(1f, 0.5f);
            closeBtnRt.pivot = new Vector2(1f, 0.5f);
            closeBtnRt.anchoredPosition = Vector2.zero;

            // -- Content area --
            var contentGo = new GameObject("PanelContent", typeof(RectTransform), typeof(VerticalLayoutGroup));
            contentGo.transform.SetParent(transform, false);
            ContentArea = contentGo;
            var contentRt = contentGo.GetComponent<RectTransform>();
            contentRt.anchorMin = new Vector2(0f, 0f);
            contentRt.anchorMax = new Vector2(1f, 1f);
            contentRt.pivot = new Vector2(0.5f, 0.5f);
            contentRt.offsetMin = new Vector2(16f, 16f);
            // The 44-unit top inset covers the header's 8-unit gap plus its 32-unit height, which
            // leaves 4 units of space before the content begins. The other three sides keep a
            // 16-unit margin.
            contentRt.offsetMax = new Vector2(-16f, -44f); // leave room for header
            contentRt.localScale = Vector3.one;

            var layout = contentGo.GetComponent<VerticalLayoutGroup>();
            // The layout sets each child's width to the content width minus 4 units of padding on
            // each side, but leaves the height to each child. It stacks the children top-down in
            // sibling order, with 6 units between them.
            layout.childControlWidth = true;
            layout.childControlHeight = false;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.spacing = 6f;
            layout.padding = new RectOffset(4, 4, 4, 4);

            // Start hidden
            gameObject.SetActive(false);
        }

        /// <summary>Change the panel title text.</summary>
        public void SetTitle(string newTitle)
        {
            // Before Initialize the label is null, and the call is ignored.
            if (_titleLabel != null) _titleLabel.text = newTitle;
        }

        public void Show()
        {
            IsOpen = true;
            gameObject.SetActive(true);
            // Explicitly free the cursor for interacting with this panel.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        public void Hide()
        {
            IsOpen = false;
            gameObject.SetActive(false);
            // Only re-lock if no native Valheim GUI is currently capturing the mouse
            if (InventoryGui.instance == null || !InventoryGui.IsVisible())
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
            // The callback runs after the cursor handling, so it already sees IsOpen as false.
            if (OnCloseCallback != null) OnCloseCallback();
        }

        public void Toggle()
        {
            // The branch follows IsOpen rather than the active state, so if other code activates
            // the object, Toggle still calls Show.
            if (IsOpen) Hide(); else Show();
        }

        private void Update()
        {
            if (!IsOpen) return;

            // Keep the cursor free while this panel is open
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // Escape key to close
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Hide deactivates the object, but this Update call still runs to the end, so the
                // drag code below runs once more on this frame.
                Hide();
            }

            // Drag logic applied to panel header
            if (_draggable && _panelRt != null)
            {
                Canvas canvas = GetComponentInParent<Canvas>();
                // With no canvas, the camera is null, which is how an overlay canvas is treated.
                Camera uiCam = (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay) ? canvas.worldCamera : null;

                // Start drag only when clicking anywhere in the header bar
                if (Input.GetMouseButtonDown(0))
                {
                    Vector2 mousePos = Input.mousePosition;
                    Vector2 localPoint;
                    if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_panelRt, mousePos, uiCam, out localPoint))
                    {
                        // Header is the top strip inside the panel
                        if (_panelRt.rect.Contains(localPoint) && localPoint.y > (_panelRt.rect.height / 2f - 50f))
                        {
                            // Local coordinates are measured from the pivot, so with a centered
                            // pivot the panel's top edge is at height/2. For a panel 400 tall the
                            // threshold is 150, which makes the top 50 units the drag handle, and
                            // they contain the whole header.
                            _isDragging = true;
                            _lastMousePos = mousePos;
                        }
                    }
                }
                else if (Input.GetMouseButtonUp(0))
                {
                    _isDragging = false;
                }

                if (_isDragging && Input.GetMouseButton(0))
                {
                    Vector2 currentMousePos = Input.mousePosition;
                    Vector2 delta = currentMousePos - _lastMousePos;
                    _lastMousePos = currentMousePos;

                    // Scale delta by the canvas scale factor
                    float scale = (canvas != null && canvas.scaleFactor > 0f) ? canvas.scaleFactor : 1f;
                    // Screen pixels are divided by the canvas scale factor: at a factor of 1.5, a
                    // 30-pixel mouse move shifts the panel by 20 units.
                    _panelRt.anchoredPosition += delta / scale;
                }
                else if (_isDragging && !Input.GetMouseButton(0))
                {
                    // Ends a drag whose release was never reported here, for example one made
                    // while the panel was closed and Update returned early.
                    _isDragging = false;
                }
            }
        }

        // -- Element factories (add children to ContentArea) --

        public TMP_Text AddLabel(string text, float fontSize = 14f, Color? color = null)
        {
            // Every Add method parents its control to ContentArea, where the vertical layout
            // places it by its order among the content's children. Calling one before Initialize
            // fails, because ContentArea is still null.
            return ValheimUiBuilder.CreateLabel(ContentArea.transform, text, fontSize, color);
        }

        public Button AddButton(string label, Action onClick, Vector2? size = null)
        {
            return ValheimUiBuilder.CreateButton(ContentArea.transform, label, onClick, size);
        }

        public GameObject AddSlider(string label, float min, float max, float current,
            Action<float> onChanged, out Slider slider, out TMP_Text valText)
        {
            // Returns the row's GameObject, and hands back the slider and its value label through
            // the out parameters.
            return ValheimUiBuilder.CreateSliderRow(ContentArea.transform, label, min, max, current,
                onChanged, out slider, out valText);
        }

        public TMP_InputField AddInputField(string placeholder, string initialText,
            Action<string> onChanged, Vector2? size = null)
        {
            return ValheimUiBuilder.CreateInputField(ContentArea.transform, placeholder, initialText,
                onChanged, size);
        }

        public Toggle AddToggle(string label, bool initial, Action<bool> onChanged)
        {
            return ValheimUiBuilder.CreateToggle(ContentArea.transform, label, initial, onChanged);
        }

        public GameObject AddDivider(float width = 370f)
        {
            return ValheimUiBuilder.CreateDivider(ContentArea.transform, width);
        }
    }
}
