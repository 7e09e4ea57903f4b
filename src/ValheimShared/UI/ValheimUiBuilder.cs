/*
 * Builds Valheim-styled uGUI widgets at runtime by borrowing the look of objects the game already
 * has loaded: a text element for its font and material, a wood panel, a button, and sprites looked
 * up by name. Each lookup tries the barber screen's instance first, then falls back to scene or
 * loaded-resource searches, and caches what it finds in a static field for later calls. The Create
 * methods copy a template when one exists. Otherwise they assemble plain objects with sprite or
 * colour fallbacks, all using the shared colour constants. Buttons and inputs get their text
 * through CreateLabel, and button and toggle callbacks are preceded by PlayButtonClickAudio.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace ValheimShared.UI
{
    /// <summary>
    /// All state lives in static fields, so caches last for the whole process. Unity's overloaded
    /// null compare makes a destroyed cached object read as null, so each getter's first check
    /// rebuilds or re-finds it instead of returning a dead reference.
    /// </summary>
    public static class ValheimUiBuilder
    {
        /// <summary>
        /// Set only inside GetOrCreateTextTemplate, from the first usable game text it finds; both
        /// stay null until such a text exists.
        /// </summary>
        private static TMP_FontAsset s_valheimFont;
        private static Material s_valheimFontMaterial;
        
        /// <summary>
        /// Shared palette. Gold is used for button labels, slider fills, caret and checkmarks, and
        /// parchment is the default label colour. Muted is for placeholders. The two sunken colours
        /// and the divider gold are plain fills used when the box_sunken sprite is not found.
        /// </summary>
        public static readonly Color ColorNorseGold      = new Color(1.00f, 0.73f, 0.25f, 1.0f);
        public static readonly Color ColorParchment      = new Color(0.88f, 0.82f, 0.72f, 1.0f);
        public static readonly Color ColorMutedText      = new Color(0.7f, 0.65f, 0.55f, 1.0f);
        public static readonly Color ColorSunkenDark     = new Color(0.08f, 0.07f, 0.06f, 0.9f);
        public static readonly Color ColorSunkenBg       = new Color(0.06f, 0.05f, 0.04f, 0.65f);
        public static readonly Color ColorDividerGold    = new Color(0.75f, 0.58f, 0.22f, 0.4f);

        /// <summary>
        /// The wood panel and button caches hold the game's own live objects, not copies, so the
        /// Create methods Instantiate them and leave the originals untouched. The text cache is a
        /// private hidden copy.
        /// </summary>
        private static GameObject s_woodPanelTemplate;
        private static TMP_Text s_cleanTextTemplate;
        private static Button s_buttonTemplate;
        /// <summary>
        /// Keys ignore case, matching the case-insensitive name compare in GetValheimSprite, so
        /// "Box_Sunken" and "box_sunken" share one entry.
        /// </summary>
        private static Dictionary<string, Sprite> s_spriteCache = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns a hidden text object that survives scene loads and is stripped to its text
        /// essentials, for CreateLabel to copy. It is taken from the barber's selected-hair text,
        /// else the first text with a font under the barber root panel, else the first text with a
        /// font among all loaded TMP_Text objects.
        /// </summary>
        public static TMP_Text GetOrCreateTextTemplate()
        {
            if (s_cleanTextTemplate != null) return s_cleanTextTemplate;

            TMP_Text vanillaText = null;
            if (PlayerCustomizaton.m_barberInstance != null && PlayerCustomizaton.m_barberInstance.m_selectedHair != null)
            {
                vanillaText = PlayerCustomizaton.m_barberInstance.m_selectedHair;
            }
            else if (PlayerCustomizaton.m_barberInstance != null && PlayerCustomizaton.m_barberInstance.m_rootPanel != null)
            {
                TMP_Text[] panelTexts = PlayerCustomizaton.m_barberInstance.m_rootPanel.GetComponentsInChildren<TMP_Text>(true);
                for (int i = 0; i < panelTexts.Length; i++)
                {
                    if (panelTexts[i] != null && panelTexts[i].font != null)
                    {
                        vanillaText = panelTexts[i];
                        break;
                    }
                }
            }
            
            // FindObjectsOfTypeAll also returns inactive objects and loaded assets outside any
            // scene, so a font can be found even when no game screen is open. The first entry with
            // a font wins, in whatever order Unity returns them.
            if (vanillaText == null)
            {
                TMP_Text[] allTexts = Resources.FindObjectsOfTypeAll<TMP_Text>();
                if (allTexts != null)
                {
                    for (int i = 0; i < allTexts.Length; i++)
                    {
                        if (allTexts[i] != null && allTexts[i].font != null)
                        {
                            vanillaText = allTexts[i];
                            break;
                        }
                    }
                }
            }

            if (vanillaText != null)
            {
                // Font and material are recorded before the copy is attempted, so GetValheimFont
                // and GetValheimFontMaterial still return values if the copy below throws.
                s_valheimFont = vanillaText.font;
                s_valheimFontMaterial = vanillaText.fontSharedMaterial;

                try
                {
                    // The copy is kept inactive so it never renders and survives scene changes,
                    // keeping the cache valid. CreateLabel activates each of its own copies.
                    GameObject go = UnityEngine.Object.Instantiate(vanillaText.gameObject);
                    go.name = "ValheimUi_CleanTextTemplate";
                    go.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(go);

                    // Localize components are removed from the copy and all its children before
                    // the children themselves are deleted.
                    StripLocalize(go);

                    // Deletes children back to front, because DestroyImmediate removes each at
                    // once and would shift the later indices down.
                    for (int i = go.transform.childCount - 1; i >= 0; i--)
                    {
                        UnityEngine.Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
                    }

                    // Removes every component except Transform/RectTransform, the text component
                    // and its CanvasRenderer, so copies carry no scripts, layout or effects from
                    // the game object they came from.
                    Component[] comps = go.GetComponents<Component>();
                    for (int i = 0; i < comps.Length; i++)
                    {
                        Component c = comps[i];
                        if (c == null) continue;
                        if (c is Transform || c is RectTransform || c is TMP_Text || c is CanvasRenderer) continue;
                        
                        UnityEngine.Object.DestroyImmediate(c);
                    }

                    s_cleanTextTemplate = go.GetComponent<TMP_Text>();
                    if (s_cleanTextTemplate != null)
                    {
                        // Resets the template so every label starts from fixed sizing: no
                        // auto-size, no margin, a single line, ellipsis on overflow and zero rect
                        // offsets.
                        s_cleanTextTemplate.enableAutoSizing = false;
                        s_cleanTextTemplate.margin = Vector4.zero;
                        s_cleanTextTemplate.textWrappingMode = TextWrappingModes.NoWrap;
                        s_cleanTextTemplate.overflowMode = TextOverflowModes.Ellipsis;
                        s_cleanTextTemplate.rectTransform.anchoredPosition = Vector2.zero;
                        s_cleanTextTemplate.rectTransform.offsetMin = Vector2.zero;
                        s_cleanTextTemplate.rectTransform.offsetMax = Vector2.zero;
                    }

                    return s_cleanTextTemplate;
                }
                catch
                {
                    // On any failure the game's own text object is returned and nothing is cached,
                    // so the next call tries the copy again; a caller that copies this gets the
                    // original's components and children too.
                    return vanillaText;
                }
            }

            // Null when no loaded text has a font; CreateLabel then builds a bare TextMeshProUGUI
            // instead.
            return null;
        }

        /// <summary>
        /// Runs the template lookup only for its side effect of filling the font field; the result
        /// can still be null if no game text was found.
        /// </summary>
        public static TMP_FontAsset GetValheimFont()
        {
            if (s_valheimFont != null) return s_valheimFont;
            GetOrCreateTextTemplate();
            return s_valheimFont;
        }

        /// <summary>
        /// Same pattern as GetValheimFont, for the font's shared material.
        /// </summary>
        public static Material GetValheimFontMaterial()
        {
            if (s_valheimFontMaterial != null) return s_valheimFontMaterial;
            GetOrCreateTextTemplate();
            return s_valheimFontMaterial;
        }

        /// <summary>
        /// Returns the first loaded sprite whose name matches, ignoring case; a null or empty name
        /// returns null without searching.
        /// </summary>
        public static Sprite GetValheimSprite(string spriteName)
        {
            if (string.IsNullOrEmpty(spriteName)) return null;
            
            Sprite cached;
            // A cached sprite that has since been destroyed compares equal to null, so the lookup
            // falls through to a fresh search and the entry is overwritten.
            if (s_spriteCache.TryGetValue(spriteName, out cached) && cached != null)
            {
                return cached;
            }

            // Each miss scans every loaded Sprite and is not cached, so a name that never exists
            // costs a full scan on every call. The ?? chains used by the Create methods scan once
            // per name until one hits.
            Sprite[] sprites = Resources.FindObjectsOfTypeAll<Sprite>();
            if (sprites != null)
            {
                for (int i = 0; i < sprites.Length; i++)
                {
                    if (sprites[i] != null && string.Equals(sprites[i].name, spriteName, StringComparison.OrdinalIgnoreCase))
                    {
                        s_spriteCache[spriteName] = sprites[i];
                        return sprites[i];
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the game's own panel object, not a copy. It tries the barber root panel, then
        /// the inventory trophies panel, then the root panel of the first PlayerCustomizaton found
        /// under the active scene's roots, counting inactive children.
        /// </summary>
        public static GameObject GetOrCreateWoodPanelTemplate()
        {
            if (s_woodPanelTemplate != null) return s_woodPanelTemplate;

            if (PlayerCustomizaton.m_barberInstance != null && PlayerCustomizaton.m_barberInstance.m_rootPanel != null)
            {
                s_woodPanelTemplate = PlayerCustomizaton.m_barberInstance.m_rootPanel;
                return s_woodPanelTemplate;
            }

            if (InventoryGui.instance != null && InventoryGui.instance.m_trophiesPanel != null)
            {
                s_woodPanelTemplate = InventoryGui.instance.m_trophiesPanel;
                return s_woodPanelTemplate;
            }

            // Only the active scene's root objects are searched, so objects in other loaded scenes
            // or under DontDestroyOnLoad are not seen here.
            GameObject[] roots = SceneManager.GetActiveScene().GetRootGameObjects();
            if (roots != null)
            {
                for (int i = 0; i < roots.Length; i++)
                {
                    PlayerCustomizaton pc = roots[i].GetComponentInChildren<PlayerCustomizaton>(true);
                    if (pc != null && pc.m_rootPanel != null)
                    {
                        s_woodPanelTemplate = pc.m_rootPanel;
                        return s_woodPanelTemplate;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Plays the click by instantiating the sfx prefab from the button template's ButtonSfx
        /// component.
        /// </summary>
        public static void PlayButtonClickAudio()
        {
            try
            {
                // The game's own button carries its click sound; nothing plays when there is none.
                Button gameButton = GetOrCreateButtonTemplate();
                ButtonSfx sfx = gameButton != null ? gameButton.GetComponent<ButtonSfx>() : null;
                // The empty catch below swallows any exception, so a failure here never stops the
                // click callbacks that call this first.
                if (sfx != null && sfx.m_sfxPrefab != null) UnityEngine.Object.Instantiate(sfx.m_sfxPrefab);
            }
            catch { }
        }

        /// <summary>
        /// True while the EventSystem's selected object sits on or under a TMP_InputField or legacy
        /// InputField; false when there is no EventSystem or nothing is selected.
        /// </summary>
        public static bool IsAnyInputFocused()
        {
            if (EventSystem.current != null)
            {
                GameObject selected = EventSystem.current.currentSelectedGameObject;
                if (selected != null)
                {
                    if (selected.GetComponentInParent<TMP_InputField>() != null ||
                        selected.GetComponentInParent<InputField>() != null)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a panel centred on its parent at the given size and attaches ValheimUiPanel,
        /// passing name, title, size, onClose and draggable to its Initialize. The look comes from
        /// a gutted copy of the wood panel template, or from a new Image when no template exists.
        /// </summary>
        public static ValheimUiPanel CreatePanel(string name, string title, Vector2 size, Transform parent = null, Action onClose = null, bool draggable = true)
        {
            // Parent falls back to the HUD root, then any Canvas in the scene; if neither is found
            // it stays null and the panel lands at the scene root.
            if (parent == null)
            {
                if (Hud.instance != null && Hud.instance.m_rootObject != null)
                {
                    parent = Hud.instance.m_rootObject.transform;
                }
                else
                {
                    Canvas canvas = UnityEngine.Object.FindAnyObjectByType<Canvas>();
                    if (canvas != null) parent = canvas.transform;
                }
            }

            GameObject template = GetOrCreateWoodPanelTemplate();
            GameObject panelGo;
            
            if (template != null)
            {
                // worldPositionStays is false so the copy takes its placement from the new
                // parent's local space rather than keeping the template's world position.
                panelGo = UnityEngine.Object.Instantiate(template, parent, false);
                panelGo.name = name;

                // Removes each MonoBehaviour whose type name is none of the three listed. Layout
                // groups, the size fitter, CanvasGroup and Animator are then removed one by one,
                // so the copy's size and visibility come only from the settings below.
                MonoBehaviour[] mbs = panelGo.GetComponents<MonoBehaviour>();
                for (int i = 0; i < mbs.Length; i++)
                {
                    if (mbs[i] != null && mbs[i].GetType().Name != "RectTransform" && mbs[i].GetType().Name != "Image" && mbs[i].GetType().Name != "CanvasRenderer")
                    {
                        UnityEngine.Object.DestroyImmediate(mbs[i]);
                    }
                }

                VerticalLayoutGroup vlg = panelGo.GetComponent<VerticalLayoutGroup>();
                if (vlg != null) UnityEngine.Object.DestroyImmediate(vlg);

                HorizontalLayoutGroup hlg = panelGo.GetComponent<HorizontalLayoutGroup>();
                if (hlg != null) UnityEngine.Object.DestroyImmediate(hlg);

                ContentSizeFitter csf = panelGo.GetComponent<ContentSizeFitter>();
                if (csf != null) UnityEngine.Object.DestroyImmediate(csf);

                CanvasGroup cg = panelGo.GetComponent<CanvasGroup>();
                if (cg != null) UnityEngine.Object.DestroyImmediate(cg);

                // The Animator is looked up by its type name as a string.
                Component animator = panelGo.GetComponent("Animator");
                if (animator != null) UnityEngine.Object.DestroyImmediate(animator);

                // The background is the root's own Image, or else the first Image among its
                // children, inactive ones included.
                Image rootImage = panelGo.GetComponent<Image>();
                if (rootImage == null) rootImage = panelGo.GetComponentInChildren<Image>(true);

                // Every child is destroyed except the one whose GameObject holds that image, back
                // to front for the same index reason as in the text template.
                for (int i = panelGo.transform.childCount - 1; i >= 0; i--)
                {
                    Transform child = panelGo.transform.GetChild(i);
                    if (rootImage != null && child.gameObject == rootImage.gameObject) continue; 
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
                }

                if (rootImage != null)
                {
                    // Only a pure white image gets the brown tint; an image that already carries a
                    // tint keeps its colour.
                    if (rootImage.color == Color.white)
                    {
                        rootImage.color = new Color(0.24f, 0.17f, 0.12f, 0.98f);
                    }
                    // When the image sits on a child, it is stretched to fill the panel with zero
                    // offsets and unit scale, so it follows the size set on the root below.
                    if (rootImage.gameObject != panelGo)
                    {
                        RectTransform ir = rootImage.rectTransform;
                        ir.anchorMin = Vector2.zero;
                        ir.anchorMax = Vector2.one;
                        ir.offsetMin = Vector2.zero;
                        ir.offsetMax = Vector2.zero;
                        ir.localScale = Vector3.one;
                    }
                }
                else
                {
                    // When no image exists anywhere, one is added using woodpanel_settings, else
                    // box_sunken. Sliced mode keeps the sprite borders at their size when
                    // stretched, and the brown tint is set either way, which is all that shows
                    // when neither sprite is found.
                    rootImage = panelGo.AddComponent<Image>();
                    Sprite bg = GetValheimSprite("woodpanel_settings") ?? GetValheimSprite("box_sunken");
                    if (bg != null)
                    {
                        rootImage.sprite = bg;
                        rootImage.type = Image.Type.Sliced;
                    }
                    rootImage.color = new Color(0.24f, 0.17f, 0.12f, 0.98f);
                }
            }
            else
            {
                // With no template, a plain object gets the same sprite chain and tint as the
                // no-image case above.
                panelGo = new GameObject(name, typeof(RectTransform), typeof(Image));
                panelGo.transform.SetParent(parent, false);
                Image rootImage = panelGo.GetComponent<Image>();
                Sprite bg = GetValheimSprite("woodpanel_settings") ?? GetValheimSprite("box_sunken");
                if (bg != null)
                {
                    rootImage.sprite = bg;
                    rootImage.type = Image.Type.Sliced;
                }
                rootImage.color = new Color(0.24f, 0.17f, 0.12f, 0.98f);
            }

            // Both paths converge here. Anchors and pivot at the centre with zero position place
            // the panel centred on its parent at exactly the requested size.
            RectTransform root = panelGo.GetComponent<RectTransform>();
            root.anchorMin = new Vector2(0.5f, 0.5f);
            root.anchorMax = new Vector2(0.5f, 0.5f);
            root.pivot = new Vector2(0.5f, 0.5f);
            root.anchoredPosition = Vector2.zero;
            root.sizeDelta = size;
            root.localScale = Vector3.one;
            panelGo.transform.localScale = Vector3.one;

            // ValheimUiPanel is added after the MonoBehaviour sweep, so the sweep cannot remove
            // it.
            ValheimUiPanel panelScript = panelGo.AddComponent<ValheimUiPanel>();
            panelScript.Initialize(name, title, size, onClose, draggable);
            return panelScript;
        }

        /// <summary>
        /// Builds a banner centred on its parent from two full-size layered images and attaches
        /// ValheimUiBanner, with no template copy; the parent falls back exactly as in CreatePanel.
        /// </summary>
        public static ValheimUiBanner CreateBanner(string name, string title, string status, Vector2 size, Transform parent = null, bool draggable = true)
        {
            if (parent == null)
            {
                if (Hud.instance != null && Hud.instance.m_rootObject != null)
                {
                    parent = Hud.instance.m_rootObject.transform;
                }
                else
                {
                    Canvas canvas = UnityEngine.Object.FindAnyObjectByType<Canvas>();
                    if (canvas != null) parent = canvas.transform;
                }
            }

            GameObject bannerGo = new GameObject(name, typeof(RectTransform));
            bannerGo.transform.SetParent(parent, false);
            RectTransform bannerRt = bannerGo.GetComponent<RectTransform>();
            bannerRt.anchorMin = new Vector2(0.5f, 0.5f);
            bannerRt.anchorMax = new Vector2(0.5f, 0.5f);
            bannerRt.pivot = new Vector2(0.5f, 0.5f);
            bannerRt.anchoredPosition = Vector2.zero;
            bannerRt.sizeDelta = size;
            bannerRt.localScale = Vector3.one;

            // The background is the first child, so it draws beneath the frame. Its raycastTarget
            // lets pointer events over the banner hit it instead of whatever lies behind.
            GameObject bgGo = new GameObject("BannerBackground", typeof(RectTransform), typeof(Image));
            bgGo.transform.SetParent(bannerGo.transform, false);
            RectTransform bgRt = bgGo.GetComponent<RectTransform>();
            bgRt.anchorMin = Vector2.zero;
            bgRt.anchorMax = Vector2.one;
            bgRt.offsetMin = Vector2.zero;
            bgRt.offsetMax = Vector2.zero;
            Image bgImage = bgGo.GetComponent<Image>();
            bgImage.color = new Color(0.18f, 0.13f, 0.09f, 0.98f);
            bgImage.raycastTarget = true;

            // The frame draws over the background; with raycastTarget off it takes no pointer
            // events away from the background.
            GameObject frameGo = new GameObject("BannerFrame", typeof(RectTransform), typeof(Image));
            frameGo.transform.SetParent(bannerGo.transform, false);
            RectTransform frameRt = frameGo.GetComponent<RectTransform>();
            frameRt.anchorMin = Vector2.zero;
            frameRt.anchorMax = Vector2.one;
            frameRt.offsetMin = Vector2.zero;
            frameRt.offsetMax = Vector2.zero;
            Image frameImage = frameGo.GetComponent<Image>();
            frameImage.raycastTarget = false;

            // Uses the first of five sprite names that is found, each miss costing a full sprite
            // scan. The frame is tinted warm when a sprite is found and made clear otherwise,
            // leaving only the plain background visible.
            Sprite frameSprite = GetValheimSprite("woodpanel_settings") ?? GetValheimSprite("woodpanel_popup") ?? GetValheimSprite("woodpanel_modal") ?? GetValheimSprite("crafting_panel") ?? GetValheimSprite("box_sunken");
            if (frameSprite != null)
            {
                frameImage.sprite = frameSprite;
                frameImage.type = Image.Type.Sliced;
                frameImage.color = new Color(0.90f, 0.75f, 0.60f, 0.95f);
            }
            else
            {
                frameImage.color = Color.clear;
            }

            // The component is added after both children exist, and its Initialize receives the
            // same arguments this method was given.
            ValheimUiBanner comp = bannerGo.AddComponent<ValheimUiBanner>();
            comp.Initialize(name, title, status, size, draggable);
            return comp;
        }

        /// <summary>
        /// Returns a single-line text under parent that takes no clicks. It copies the hidden text
        /// template when one exists, activating the copy since the template is inactive; otherwise
        /// it builds a new TextMeshProUGUI with the game font and material when those are known.
        /// </summary>
        public static TMP_Text CreateLabel(Transform parent, string text, float fontSize = 14f, Color? color = null, TextAlignmentOptions align = TextAlignmentOptions.Left, float width = 0f, float height = 0f, FontStyles fontStyle = FontStyles.Normal)
        {
            TMP_Text template = GetOrCreateTextTemplate();
            GameObject go;
            TMP_Text tmp;

            if (template != null)
            {
                go = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
                // The object name embeds the full label text.
                go.name = "Label_" + text;
                go.transform.localScale = Vector3.one; 
                go.SetActive(true);
                tmp = go.GetComponent<TMP_Text>();
            }
            else
            {
                go = new GameObject("Label_" + text, typeof(RectTransform), typeof(TextMeshProUGUI));
                // With a null parent the new object stays at the scene root.
                if (parent != null) go.transform.SetParent(parent, false);
                go.transform.localScale = Vector3.one;
                tmp = go.GetComponent<TextMeshProUGUI>();
                
                TMP_FontAsset font = GetValheimFont();
                if (font != null)
                {
                    tmp.font = font;
                    Material mat = GetValheimFontMaterial();
                    if (mat != null) tmp.fontSharedMaterial = mat;
                }
            }

            tmp.text = text;
            tmp.enableAutoSizing = false;
            tmp.fontSize = fontSize;
            tmp.fontStyle = fontStyle;
            tmp.margin = Vector4.zero;
            tmp.color = color ?? ColorParchment;
            tmp.alignment = align;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            // Labels never take pointer events, so clicks pass through to buttons or panels
            // beneath them.
            tmp.raycastTarget = false;

            RectTransform rt = tmp.rectTransform;
            // For each axis, an explicit size above zero wins, then the template's existing
            // sizeDelta, then 160 by 24. With width 0 on a template whose sizeDelta is (0, 30),
            // the label comes out 160 by 30.
            float w = width > 0 ? width : (rt.sizeDelta.x > 0 ? rt.sizeDelta.x : 160f);
            float h = height > 0 ? height : (rt.sizeDelta.y > 0 ? rt.sizeDelta.y : 24f);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = Vector2.zero;

            // A LayoutElement is touched only when a size was passed; min and preferred are both
            // set so a layout group controlling child size keeps that axis, while a 0 leaves that
            // axis to the layout.
            if (width > 0 || height > 0)
            {
                LayoutElement le = go.GetComponent<LayoutElement>();
                if (le == null) le = go.AddComponent<LayoutElement>();
                if (width > 0)
                {
                    le.minWidth = width;
                    le.preferredWidth = width;
                }
                if (height > 0)
                {
                    le.minHeight = height;
                    le.preferredHeight = height;
                }
            }

            return tmp;
        }

        /// <summary>
        /// Returns the barber's apply button, else the first loaded Button, inactive ones included,
        /// that has a TMP_Text on or under it. This is a live game object, cached for later calls.
        /// </summary>
        public static Button GetOrCreateButtonTemplate()
        {
            if (s_buttonTemplate != null) return s_buttonTemplate;

            if (PlayerCustomizaton.m_barberInstance != null && PlayerCustomizaton.m_barberInstance.m_apply != null)
            {
                s_buttonTemplate = PlayerCustomizaton.m_barberInstance.m_apply;
                return s_buttonTemplate;
            }

            Button[] allButtons = Resources.FindObjectsOfTypeAll<Button>();
            if (allButtons != null)
            {
                for (int i = 0; i < allButtons.Length; i++)
                {
                    // Requiring a TMP_Text means CreateButton's copy finds text to restyle rather
                    // than adding its own label.
                    if (allButtons[i] != null && allButtons[i].GetComponentInChildren<TMP_Text>() != null)
                    {
                        s_buttonTemplate = allButtons[i];
                        return s_buttonTemplate;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Disables, then immediately destroys, every component whose type name is exactly
        /// "Localize" on go and all its descendants, inactive ones included; a null go does
        /// nothing.
        /// </summary>
        public static void StripLocalize(GameObject go)
        {
            if (go == null) return;
            Component[] comps = go.GetComponentsInChildren(typeof(Component), true);
            for (int i = 0; i < comps.Length; i++)
            {
                if (comps[i] != null && comps[i].GetType().Name == "Localize")
                {
                    Behaviour b = comps[i] as Behaviour;
                    if (b != null) b.enabled = false;
                    UnityEngine.Object.DestroyImmediate(comps[i]);
                }
            }
        }

        /// <summary>
        /// Colours the first TMP_Text found on or under the button; does nothing when the button is
        /// null or has no text.
        /// </summary>
        public static void SetButtonTextColor(Button btn, Color col)
        {
            if (btn == null) return;
            TMP_Text txt = btn.GetComponentInChildren<TMP_Text>();
            if (txt != null) txt.color = col;
        }

        /// <summary>
        /// Same lookup as SetButtonTextColor, setting the font size instead.
        /// </summary>
        public static void SetButtonFontSize(Button btn, float fontSize)
        {
            if (btn == null) return;
            TMP_Text txt = btn.GetComponentInChildren<TMP_Text>();
            if (txt != null) txt.fontSize = fontSize;
        }

        /// <summary>
        /// Defaults to 120 by 32 with 14.5 text. It copies or builds the button, then applies size,
        /// layout limits, the click handler, label styling and activation, in that order.
        /// </summary>
        public static Button CreateButton(Transform parent, string label, Action onClick, Vector2? size = null, float fontSize = 14.5f)
        {
            Vector2 sz = size ?? new Vector2(120f, 32f);
            Button template = GetOrCreateButtonTemplate();
            Button btn = null;

            if (template != null)
            {
                btn = UnityEngine.Object.Instantiate(template, parent, false);
                btn.name = "Btn_" + label;

                // Localize components are stripped before the label text is set further down.
                StripLocalize(btn.gameObject);
                
                // A fresh event replaces the copy's listeners, so the copied button does not also
                // run the game button's actions.
                btn.onClick = new Button.ButtonClickedEvent();
            }
            else
            {
                // The fallback uses the button_normal sprite, else box_sunken, else a flat brown
                // colour.
                GameObject go = new GameObject("Btn_" + label, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
                go.transform.SetParent(parent, false);
                btn = go.GetComponent<Button>();
                btn.onClick = new Button.ButtonClickedEvent();

                Image img = go.GetComponent<Image>();
                Sprite btnSpr = GetValheimSprite("button_normal") ?? GetValheimSprite("box_sunken");
                if (btnSpr != null)
                {
                    img.sprite = btnSpr;
                    img.type = Image.Type.Sliced;
                }
                else
                {
                    img.color = new Color(0.25f, 0.2f, 0.16f, 1f);
                }
            }

            RectTransform btnRt = btn.GetComponent<RectTransform>();
            btnRt.sizeDelta = sz;

            // Min and preferred both equal the requested size, so layout groups keep the button at
            // that size.
            LayoutElement btnLe = btn.GetComponent<LayoutElement>();
            if (btnLe == null) btnLe = btn.gameObject.AddComponent<LayoutElement>();
            btnLe.minWidth = sz.x;
            btnLe.preferredWidth = sz.x;
            btnLe.minHeight = sz.y;
            btnLe.preferredHeight = sz.y;

            // The wrapper plays the click sound before running onClick; a null onClick adds no
            // listener, so the button makes no sound either.
            if (onClick != null)
            {
                btn.onClick.AddListener(delegate {
                    ValheimUiBuilder.PlayButtonClickAudio();
                    onClick();
                });
            }

            // Reuses the button's existing text if it has one; otherwise a bold, gold, centred
            // label is created and stretched over the whole button with sizeDelta zero.
            TMP_Text labelTmp = btn.GetComponentInChildren<TMP_Text>();
            if (labelTmp == null)
            {
                labelTmp = CreateLabel(btn.transform, label, fontSize, ColorNorseGold, TextAlignmentOptions.Center, 0f, 0f, FontStyles.Bold);
                RectTransform tRt = labelTmp.rectTransform;
                tRt.anchorMin = Vector2.zero;
                tRt.anchorMax = Vector2.one;
                tRt.sizeDelta = Vector2.zero;
            }
            else
            {
                // Restyles the template's text to the same bold gold centred look, so copied and
                // built buttons match.
                labelTmp.text = label;
                labelTmp.enableAutoSizing = false;
                labelTmp.fontSize = fontSize;
                labelTmp.fontStyle = FontStyles.Bold;
                labelTmp.margin = Vector4.zero;
                labelTmp.color = ColorNorseGold;
                labelTmp.alignment = TextAlignmentOptions.Center;
                RectTransform tRt = labelTmp.rectTransform;
                tRt.anchorMin = Vector2.zero;
                tRt.anchorMax = Vector2.one;
                tRt.offsetMin = Vector2.zero;
                tRt.offsetMax = Vector2.zero;
            }

            // The copy inherits the template's active state, which is off when the template came
            // from a hidden screen, so it is switched on here.
            btn.gameObject.SetActive(true);
            return btn;
        }

        /// <summary>
        /// Default 24 by 22; the label is dropped to 14 bold after CreateButton's 14.5.
        /// </summary>
        public static Button CreateSmallButton(Transform parent, string label, Action onClick, float width = 24f, float height = 22f)
        {
            Button btn = CreateButton(parent, label, onClick, new Vector2(width, height), 14.5f);
            btn.name = "SmallBtn_" + label;
            TMP_Text txt = btn.GetComponentInChildren<TMP_Text>();
            if (txt != null)
            {
                txt.fontSize = 14f;
                txt.fontStyle = FontStyles.Bold;
            }
            return btn;
        }

        /// <summary>
        /// Default 36 by 30; the label is raised to 16 bold.
        /// </summary>
        public static Button CreateArrowButton(Transform parent, string label, Action onClick, float width = 36f, float height = 30f)
        {
            Button btn = CreateButton(parent, label, onClick, new Vector2(width, height), 14.5f);
            btn.name = "Arrow_" + label;
            TMP_Text txt = btn.GetComponentInChildren<TMP_Text>();
            if (txt != null)
            {
                txt.fontSize = 16f;
                txt.fontStyle = FontStyles.Bold;
            }
            return btn;
        }

        /// <summary>
        /// Each call captures its own tabIndex in the delegate, so every button reports its own
        /// index. The wrapper delegate is never null, so even with a null onTabSelected the click
        /// sound still plays.
        /// </summary>
        public static Button CreateTabButton(Transform parent, string label, int tabIndex, Action<int> onTabSelected, float width = 96f, float height = 32f, float fontSize = 13.5f)
        {
            Button btn = CreateButton(parent, label, delegate {
                if (onTabSelected != null) onTabSelected(tabIndex);
            }, new Vector2(width, height), fontSize);
            btn.name = "TabBtn_" + label;

            TMP_Text txt = btn.GetComponentInChildren<TMP_Text>();
            if (txt != null)
            {
                txt.fontSize = fontSize;
                txt.fontStyle = FontStyles.Bold;
                txt.margin = Vector4.zero;
                txt.rectTransform.offsetMin = Vector2.zero;
                txt.rectTransform.offsetMax = Vector2.zero;
                txt.textWrappingMode = TextWrappingModes.NoWrap;
                // Overflow rather than the label's ellipsis lets a long tab name spill past the
                // button edge instead of being cut short.
                txt.overflowMode = TextOverflowModes.Overflow;
            }
            return btn;
        }

        /// <summary>
        /// The layout neither sizes nor stretches its children, so each tab keeps the width
        /// CreateButton gave it, centred with 5 between tabs. buttonsOut holds the buttons in tab
        /// order, so index i matches the value passed to onTabSelected.
        /// </summary>
        public static GameObject CreateTabBar(Transform parent, string[] tabs, Action<int> onTabSelected, out List<Button> buttonsOut, float width = 395f, float height = 32f, float fontSize = 13.5f)
        {
            GameObject barGo = new GameObject("TabBar", typeof(RectTransform), typeof(HorizontalLayoutGroup));
            barGo.transform.SetParent(parent, false);
            RectTransform barRt = barGo.GetComponent<RectTransform>();
            barRt.sizeDelta = new Vector2(width, height);

            HorizontalLayoutGroup hlg = barGo.GetComponent<HorizontalLayoutGroup>();
            hlg.childControlWidth = false;
            hlg.childControlHeight = false;
            hlg.childForceExpandWidth = false;
            hlg.childForceExpandHeight = false;
            hlg.spacing = 5f;
            hlg.childAlignment = TextAnchor.MiddleCenter;

            buttonsOut = new List<Button>();
            if (tabs != null)
            {
                // Splits the bar width across the tabs after the 5-unit gaps of hlg.spacing, with
                // 60 as a floor. 395 across 3 tabs gives (395 − 10) / 3 ≈ 128.3
                // each. 8 tabs would give 45, raised to 60, so the row (8 × 60 + 35 = 515) is
                // wider than the bar. An empty array makes an empty bar.
                float tabWidth = Mathf.Max(60f, (width - (tabs.Length - 1) * hlg.spacing) / tabs.Length);
                for (int i = 0; i < tabs.Length; i++)
                {
                    Button btn = CreateTabButton(barGo.transform, tabs[i], i, onTabSelected, tabWidth, height, fontSize);
                    buttonsOut.Add(btn);
                }
            }
            return barGo;
        }

        /// <summary>
        /// Lays out a label, a slider and a value readout left to right in a 370-wide row. The
        /// layout leaves child widths alone, so the 110 + 170 + 50 widths plus two 8 gaps fill 346
        /// of the row.
        /// </summary>
        public static GameObject CreateSliderRow(Transform parent, string label, float min, float max, float initialValue, Action<float> onValueChanged, out Slider sliderOut, out TMP_Text valueTextOut)
        {
            GameObject rowGo = new GameObject("SliderRow_" + label, typeof(RectTransform), typeof(HorizontalLayoutGroup));
            rowGo.transform.SetParent(parent, false);
            RectTransform rowRt = rowGo.GetComponent<RectTransform>();
            rowRt.sizeDelta = new Vector2(370f, 28f);

            HorizontalLayoutGroup rowHlg = rowGo.GetComponent<HorizontalLayoutGroup>();
            rowHlg.childControlWidth = false;
            rowHlg.childControlHeight = true;
            rowHlg.childForceExpandWidth = false;
            rowHlg.spacing = 8f;
            rowHlg.childAlignment = TextAnchor.MiddleCenter;

            TMP_Text labelTmp = CreateLabel(rowGo.transform, label, 13f, ColorParchment, TextAlignmentOptions.Left, 0f, 0f, FontStyles.Normal);
            labelTmp.rectTransform.sizeDelta = new Vector2(110f, 26f);

            // The slider's parts are built by hand (background, a fill area holding the fill, a
            // slide area holding the handle) and wired to the Slider below.
            GameObject sliderGo = new GameObject("Slider", typeof(RectTransform), typeof(Slider));
            sliderGo.transform.SetParent(rowGo.transform, false);
            RectTransform sliderRt = sliderGo.GetComponent<RectTransform>();
            sliderRt.sizeDelta = new Vector2(170f, 18f);

            GameObject bgGo = new GameObject("Background", typeof(RectTransform), typeof(Image));
            bgGo.transform.SetParent(sliderGo.transform, false);
            RectTransform bgRt = bgGo.GetComponent<RectTransform>();
            bgRt.anchorMin = Vector2.zero;
            bgRt.anchorMax = Vector2.one;
            bgRt.sizeDelta = Vector2.zero;
            Image bgImg = bgGo.GetComponent<Image>();
            Sprite bgSpr = GetValheimSprite("box_sunken");
            if (bgSpr != null)
            {
                bgImg.sprite = bgSpr;
                bgImg.type = Image.Type.Sliced;
            }
            else
            {
                bgImg.color = ColorSunkenDark;
            }

            GameObject fillAreaGo = new GameObject("Fill Area", typeof(RectTransform));
            fillAreaGo.transform.SetParent(sliderGo.transform, false);
            RectTransform fillAreaRt = fillAreaGo.GetComponent<RectTransform>();
            // The fill area covers the middle half of the height. With stretched anchors, the -10
            // width makes it 10 narrower than the slider, 5 per side at the default centre pivot,
            // matching the handle slide area.
            fillAreaRt.anchorMin = new Vector2(0f, 0.25f);
            fillAreaRt.anchorMax = new Vector2(1f, 0.75f);
            fillAreaRt.sizeDelta = new Vector2(-10f, 0f);

            GameObject fillGo = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fillGo.transform.SetParent(fillAreaGo.transform, false);
            RectTransform fillRt = fillGo.GetComponent<RectTransform>();
            fillRt.sizeDelta = Vector2.zero;
            Image fillImg = fillGo.GetComponent<Image>();
            fillImg.color = ColorNorseGold;

            GameObject handleSlideGo = new GameObject("Handle Slide Area", typeof(RectTransform));
            handleSlideGo.transform.SetParent(sliderGo.transform, false);
            RectTransform handleSlideRt = handleSlideGo.GetComponent<RectTransform>();
            handleSlideRt.anchorMin = Vector2.zero;
            handleSlideRt.anchorMax = Vector2.one;
            handleSlideRt.sizeDelta = new Vector2(-10f, 0f);

            GameObject handleGo = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            handleGo.transform.SetParent(handleSlideGo.transform, false);
            RectTransform handleRt = handleGo.GetComponent<RectTransform>();
            // The handle is 14 wide; the Slider sets its anchors from the current value.
            handleRt.sizeDelta = new Vector2(14f, 0f);
            Image handleImg = handleGo.GetComponent<Image>();
            handleImg.color = new Color(0.95f, 0.85f, 0.65f, 1f);

            // Min is set before max, and the value after both, so the value is applied against the
            // final range.
            Slider sliderComp = sliderGo.GetComponent<Slider>();
            sliderComp.fillRect = fillRt;
            sliderComp.handleRect = handleRt;
            sliderComp.targetGraphic = handleImg;
            sliderComp.direction = Slider.Direction.LeftToRight;
            sliderComp.minValue = min;
            sliderComp.maxValue = max;
            // The value is set before the listener is added, so the initial value does not reach
            // onValueChanged; the readout is formatted separately below.
            sliderComp.value = initialValue;

            // Shows one decimal place: 12 reads "12.0" and 2.345 reads "2.3".
            TMP_Text valTxt = CreateLabel(rowGo.transform, string.Format("{0:0.0}", initialValue), 13f, ColorNorseGold, TextAlignmentOptions.Right, 0f, 0f, FontStyles.Normal);
            valTxt.rectTransform.sizeDelta = new Vector2(50f, 26f);

            // The readout updates on every change, even when onValueChanged is null, before the
            // callback runs.
            sliderComp.onValueChanged.AddListener(delegate(float v) {
                valTxt.text = string.Format("{0:0.0}", v);
                if (onValueChanged != null) onValueChanged(v);
            });

            sliderOut = sliderComp;
            valueTextOut = valTxt;
            return rowGo;
        }

        /// <summary>
        /// Defaults to 180 by 26 with 14 text. The box is built from a background Image with an
        /// Outline, a clipping text area, and the text and placeholder labels wired into the
        /// TMP_InputField.
        /// </summary>
        public static TMP_InputField CreateInputField(Transform parent, string placeholder, string initialText, Action<string> onValueChanged, Vector2? size = null, float fontSize = 14f)
        {
            Vector2 sz = size ?? new Vector2(180f, 26f);

            GameObject go = new GameObject("InputField", typeof(RectTransform), typeof(Image), typeof(Outline), typeof(TMP_InputField), typeof(LayoutElement));
            if (parent != null) go.transform.SetParent(parent, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.sizeDelta = sz;

            LayoutElement le = go.GetComponent<LayoutElement>();
            if (le == null) le = go.AddComponent<LayoutElement>();
            le.minWidth = sz.x;
            le.preferredWidth = sz.x;
            le.minHeight = sz.y;
            le.preferredHeight = sz.y;

            Image bg = go.GetComponent<Image>();
            Sprite sunkenSpr = GetValheimSprite("box_sunken");
            if (sunkenSpr != null)
            {
                bg.sprite = sunkenSpr;
                bg.type = Image.Type.Sliced;
                bg.color = new Color(0.12f, 0.10f, 0.08f, 0.95f);
            }
            else
            {
                bg.color = new Color(0.05f, 0.04f, 0.035f, 0.95f);
            }

            Outline outline = go.GetComponent<Outline>();
            outline.effectColor = new Color(0.45f, 0.35f, 0.2f, 0.85f);
            outline.effectDistance = new Vector2(1f, -1f);

            // The text area is inset 6 horizontally and 2 vertically, and RectMask2D clips text
            // that runs past it.
            GameObject textArea = new GameObject("TextArea", typeof(RectTransform), typeof(RectMask2D));
            textArea.transform.SetParent(go.transform, false);
            RectTransform taRt = textArea.GetComponent<RectTransform>();
            taRt.anchorMin = Vector2.zero;
            taRt.anchorMax = Vector2.one;
            taRt.offsetMin = new Vector2(6f, 2f);
            taRt.offsetMax = new Vector2(-6f, -2f);

            // The text is a CreateLabel copy stretched over the text area; a null initialText
            // becomes empty.
            TMP_Text textComp = CreateLabel(textArea.transform, initialText ?? "", fontSize, ColorNorseGold, TextAlignmentOptions.Left, 0f, 0f, FontStyles.Normal);
            textComp.name = "Text";
            RectTransform tRt = textComp.rectTransform;
            tRt.anchorMin = Vector2.zero;
            tRt.anchorMax = Vector2.one;
            tRt.offsetMin = Vector2.zero;
            tRt.offsetMax = Vector2.zero;

            // The background is the graphic that shows hover and press states, and the text area
            // is the viewport that the text scrolls within.
            TMP_InputField input = go.GetComponent<TMP_InputField>();
            input.targetGraphic = bg;
            input.textViewport = taRt;
            input.textComponent = textComp;

            // A placeholder is created only for a non-empty string, in italic muted text over the
            // same area.
            if (!string.IsNullOrEmpty(placeholder))
            {
                TMP_Text phComp = CreateLabel(textArea.transform, placeholder, fontSize, ColorMutedText, TextAlignmentOptions.Left, 0f, 0f, FontStyles.Italic);
                phComp.name = "Placeholder";
                phComp.fontStyle = FontStyles.Italic;
                RectTransform phRt = phComp.rectTransform;
                phRt.anchorMin = Vector2.zero;
                phRt.anchorMax = Vector2.one;
                phRt.offsetMin = Vector2.zero;
                phRt.offsetMax = Vector2.zero;
                input.placeholder = phComp;
            }

            // Gold caret 2 wide, with a translucent gold selection highlight.
            input.customCaretColor = true;
            input.caretColor = ColorNorseGold;
            input.caretWidth = 2;
            input.selectionColor = new Color(1f, 0.73f, 0.25f, 0.35f);
            // The text is set before the listener is added, so the initial text is not reported to
            // onValueChanged.
            input.text = initialText ?? "";

            if (onValueChanged != null)
            {
                // Each new text is passed straight to the callback.
                input.onValueChanged.AddListener(onValueChanged.Invoke);
            }

            return input;
        }

        /// <summary>
        /// The toggle's own object lays out a 22 by 22 box and its label left-aligned with an 8
        /// gap; the checkmark sits inside the box, inset 15% on each side.
        /// </summary>
        public static Toggle CreateToggle(Transform parent, string label, bool initialValue, Action<bool> onValueChanged)
        {
            GameObject toggleGo = new GameObject("Toggle_" + label, typeof(RectTransform), typeof(Toggle), typeof(HorizontalLayoutGroup));
            toggleGo.transform.SetParent(parent, false);

            HorizontalLayoutGroup hlg = toggleGo.GetComponent<HorizontalLayoutGroup>();
            hlg.childControlWidth = false;
            hlg.childControlHeight = true;
            hlg.spacing = 8f;
            hlg.childAlignment = TextAnchor.MiddleLeft;

            GameObject bgGo = new GameObject("Background", typeof(RectTransform), typeof(Image));
            bgGo.transform.SetParent(toggleGo.transform, false);
            bgGo.GetComponent<RectTransform>().sizeDelta = new Vector2(22f, 22f);
            Image bgImg = bgGo.GetComponent<Image>();
            Sprite bgSpr = GetValheimSprite("box_sunken");
            if (bgSpr != null)
            {
                bgImg.sprite = bgSpr;
                bgImg.type = Image.Type.Sliced;
            }
            else
            {
                bgImg.color = ColorSunkenDark;
            }

            GameObject checkGo = new GameObject("Checkmark", typeof(RectTransform), typeof(Image));
            checkGo.transform.SetParent(bgGo.transform, false);
            RectTransform checkRt = checkGo.GetComponent<RectTransform>();
            checkRt.anchorMin = new Vector2(0.15f, 0.15f);
            checkRt.anchorMax = new Vector2(0.85f, 0.85f);
            checkRt.sizeDelta = Vector2.zero;
            Image checkImg = checkGo.GetComponent<Image>();
            checkImg.color = ColorNorseGold;

            CreateLabel(toggleGo.transform, label, 13f, ColorParchment, TextAlignmentOptions.Left, 0f, 0f, FontStyles.Normal);

            Toggle toggleComp = toggleGo.GetComponent<Toggle>();
            // The checkmark is the graphic shown while on; the box takes the hover and press
            // colours.
            toggleComp.graphic = checkImg;
            toggleComp.targetGraphic = bgImg;
            // isOn is set before the listener is added, so the initial state does not reach
            // onValueChanged.
            toggleComp.isOn = initialValue;
            if (onValueChanged != null)
            {
                // The click sound plays on every change that raises the event, before the
                // callback.
                toggleComp.onValueChanged.AddListener(delegate(bool state) {
                    ValheimUiBuilder.PlayButtonClickAudio();
                    onValueChanged(state);
                });
            }

            return toggleComp;
        }

        public static GameObject CreateDivider(Transform parent, float width = 370f)
        {
            GameObject divGo = new GameObject("Divider", typeof(RectTransform), typeof(Image));
            divGo.transform.SetParent(parent, false);
            RectTransform rt = divGo.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(width, 2f);
            Image img = divGo.GetComponent<Image>();
            img.color = ColorDividerGold;
            img.raycastTarget = false;
            return divGo;
        }

        /// <summary>
        /// A vertical-only scroll area; the content RectTransform comes back through contentOut for
        /// callers to add rows to.
        /// </summary>
        public static GameObject CreateScrollView(Transform parent, Vector2 size, out RectTransform contentOut)
        {
            GameObject scrollGo = new GameObject("ScrollView", typeof(RectTransform), typeof(ScrollRect), typeof(Image));
            scrollGo.transform.SetParent(parent, false);
            scrollGo.GetComponent<RectTransform>().sizeDelta = size;

            Image bgImg = scrollGo.GetComponent<Image>();
            Sprite bgSpr = GetValheimSprite("box_sunken");
            if (bgSpr != null)
            {
                bgImg.sprite = bgSpr;
                bgImg.type = Image.Type.Sliced;
            }
            else
            {
                bgImg.color = ColorSunkenBg;
            }

            ScrollRect scrollComp = scrollGo.GetComponent<ScrollRect>();
            scrollComp.horizontal = false;
            scrollComp.vertical = true;
            scrollComp.scrollSensitivity = 25f;

            // The Mask clips content to the viewport; the Mask needs the viewport's Image as its
            // shape, and showMaskGraphic false keeps that Image from drawing.
            GameObject viewportGo = new GameObject("Viewport", typeof(RectTransform), typeof(Mask), typeof(Image));
            viewportGo.transform.SetParent(scrollGo.transform, false);
            RectTransform viewportRt = viewportGo.GetComponent<RectTransform>();
            viewportRt.anchorMin = Vector2.zero;
            viewportRt.anchorMax = Vector2.one;
            viewportRt.sizeDelta = Vector2.zero;
            viewportGo.GetComponent<Mask>().showMaskGraphic = false;

            GameObject contentGo = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            contentGo.transform.SetParent(viewportGo.transform, false);
            RectTransform contentRt = contentGo.GetComponent<RectTransform>();
            // Anchored across the top with its pivot at the top, so the content keeps its width
            // and grows downward as rows are added.
            contentRt.anchorMin = new Vector2(0f, 1f);
            contentRt.anchorMax = new Vector2(1f, 1f);
            contentRt.pivot = new Vector2(0.5f, 1f);
            contentRt.sizeDelta = Vector2.zero;

            // Rows stretch to the content width and keep their preferred heights. Three rows of
            // preferred height 24 give 4 + 72 + 8 + 4 = 88 for the content height.
            VerticalLayoutGroup vlg = contentGo.GetComponent<VerticalLayoutGroup>();
            vlg.childControlWidth = true;
            vlg.childControlHeight = true;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;
            vlg.spacing = 4f;
            vlg.padding = new RectOffset(4, 4, 4, 4);

            ContentSizeFitter csf = contentGo.GetComponent<ContentSizeFitter>();
            // The fitter sets the content height to its preferred height, so the scroll range
            // follows the number of rows.
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Viewport and content are assigned only after both exist and are parented.
            scrollComp.viewport = viewportRt;
            scrollComp.content = contentRt;

            contentOut = contentRt;
            return scrollGo;
        }
    }
}
