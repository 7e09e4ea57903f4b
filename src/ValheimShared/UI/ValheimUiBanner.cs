/*
 * Builds and drives a two-line banner overlay. Initialize caches the object's RectTransform,
 * creates a title label stretched over the upper part of the banner and a status label over the
 * lower part, and leaves the object inactive. Show and Hide keep IsVisible in step with the
 * object's active state, and SetTitle and SetStatus change the text after setup. While the banner
 * is visible and draggable, Update moves it with the left mouse button, converting screen-pixel
 * motion into canvas units. The other members need Initialize to have run first: the setters skip
 * their work while the labels are null, and dragging needs the cached RectTransform.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ValheimShared.UI
{
    public class ValheimUiBanner : MonoBehaviour
    {
        // Public properties
        public bool IsVisible { get; private set; }
        public TMP_Text TitleLabel { get; private set; }
        public TMP_Text StatusLabel { get; private set; }

        // Internal drag state
        private bool _draggable;
        private bool _isDragging;
        private Vector2 _lastMousePos;
        /// <summary>
        /// Cached in Initialize; it stays null if Initialize is never called, and Update then skips
        /// all drag handling.
        /// </summary>
        private RectTransform _bannerRt;

        /// <summary>
        /// Initializes the banner component programmatically.
        /// Call this after AddComponent&lt;ValheimUiBanner&gt;().
        /// </summary>
        public void Initialize(string name, string title, string status, Vector2 size, bool draggable)
        {
            _bannerRt = GetComponent<RectTransform>();
            _draggable = draggable;

            // Title Label at the top half
            TitleLabel = ValheimUiBuilder.CreateLabel(
                transform, 
                title, 
                20f, 
                ValheimUiBuilder.ColorNorseGold, 
                TextAlignmentOptions.Center,
                size.x - 24f,
                32f,
                FontStyles.Bold);
            // The width and height passed to CreateLabel are replaced here: once the offsets and
            // sizeDelta are zeroed, the label rect is exactly its anchor box, a fraction of the
            // banner. For a banner 400 by 100, the title covers x 8..392 and y 48..96.
            var titleRt = TitleLabel.rectTransform;
            titleRt.anchorMin = new Vector2(0.02f, 0.48f);
            titleRt.anchorMax = new Vector2(0.98f, 0.96f);
            titleRt.offsetMin = Vector2.zero;
            titleRt.offsetMax = Vector2.zero;
            titleRt.anchoredPosition = Vector2.zero;
            titleRt.sizeDelta = Vector2.zero;
            TitleLabel.outlineWidth = 0.2f;
            TitleLabel.outlineColor = new Color32(20, 14, 10, 255);

            // Status Label at the bottom half
            StatusLabel = ValheimUiBuilder.CreateLabel(
                transform, 
                status, 
                16f, 
                ValheimUiBuilder.ColorParchment, 
                TextAlignmentOptions.Center,
                size.x - 24f,
                28f,
                FontStyles.Bold);
            var statusRt = StatusLabel.rectTransform;
            // The status box spans 6% to 50% of the banner height, so it overlaps the title box by
            // two percent: on a banner 100 units tall it covers y 6..50, against the title's
            // 48..96.
            statusRt.anchorMin = new Vector2(0.02f, 0.06f);
            statusRt.anchorMax = new Vector2(0.98f, 0.50f);
            statusRt.offsetMin = Vector2.zero;
            statusRt.offsetMax = Vector2.zero;
            statusRt.anchoredPosition = Vector2.zero;
            statusRt.sizeDelta = Vector2.zero;
            StatusLabel.outlineWidth = 0.18f;
            StatusLabel.outlineColor = new Color32(20, 14, 10, 255);

            // The banner starts inactive with IsVisible false, so it appears only after Show or
            // SetVisible(true).
            gameObject.SetActive(false);
        }

        public void SetTitle(string title, Color? color = null)
        {
            // Before Initialize has created the label this call does nothing. A null color leaves
            // the label's current color unchanged.
            if (TitleLabel != null)
            {
                TitleLabel.text = title;
                if (color.HasValue) TitleLabel.color = color.Value;
            }
        }

        public void SetStatus(string status, Color? color = null)
        {
            if (StatusLabel != null)
            {
                StatusLabel.text = status;
                if (color.HasValue) StatusLabel.color = color.Value;
            }
        }

        public void Show()
        {
            // IsVisible and the active state are always set together, and Update uses IsVisible as
            // its gate.
            IsVisible = true;
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            IsVisible = false;
            gameObject.SetActive(false);
        }

        public void SetVisible(bool visible)
        {
            if (visible) Show(); else Hide();
        }

        private void Update()
        {
            if (!IsVisible) return;

            // Drag logic
            if (_draggable && _bannerRt != null)
            {
                // The canvas and its camera are looked up on every frame, so a change of parent
                // canvas or render mode takes effect without calling Initialize again.
                Canvas canvas = GetComponentInParent<Canvas>();
                // Only non-overlay canvases use a camera for the hit test
                Camera uiCam = (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay) ? canvas.worldCamera : null;

                if (Input.GetMouseButtonDown(0))
                {
                    Vector2 mousePos = Input.mousePosition;
                    Vector2 localPoint;
                    // Only a press inside the banner's rectangle starts a drag.
                    if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_bannerRt, mousePos, uiCam, out localPoint) && _bannerRt.rect.Contains(localPoint))
                    {
                        _isDragging = true;
                        _lastMousePos = mousePos;
                    }
                }
                else if (Input.GetMouseButtonUp(0))
                {
                    // Ends the drag on the frame the button is released, wherever the pointer
                    // happens to be.
                    _isDragging = false;
                }

                if (_isDragging && Input.GetMouseButton(0))
                {
                    Vector2 currentMousePos = Input.mousePosition;
                    Vector2 delta = currentMousePos - _lastMousePos;
                    _lastMousePos = currentMousePos;

                    // Scale delta by the canvas scale factor
                    float scale = (canvas != null && canvas.scaleFactor > 0f) ? canvas.scaleFactor : 1f;
                    // Dividing by the scale factor turns screen pixels into canvas units. With a
                    // scaleFactor of 2, a 10-pixel mouse move shifts anchoredPosition by 5, so the
                    // banner keeps up with the pointer. If there is no canvas, or its factor is
                    // zero or negative, the divisor falls back to 1.
                    _bannerRt.anchoredPosition += delta / scale;
                }
                else if (_isDragging && !Input.GetMouseButton(0))
                {
                    // Catches a release that was never reported here, such as one made while the
                    // banner was hidden and Update returned early, so a stale drag cannot resume
                    // when the banner is shown again.
                    _isDragging = false;
                }
            }
        }
    }
}
