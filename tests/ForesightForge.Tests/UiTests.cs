/*
 * Drives the shared UI builder's panels, banners and widgets under simulated mouse and key input.
 * It checks that they hang under the HUD root, take the game's look from copies of the barber
 * screen's parts without altering those parts, and call back as expected. Mouse sets the input for
 * one frame, so a press, a drag and a release each take one call. Tests that change the canvas
 * scale, the event system or a panel's state put them back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimShared.UI;
using Xunit;

namespace ForesightForge.Tests
{
    [Collection("Game")]
    public class UiTests
    {
        private static Transform Root
        {
            // Parent that built panels and banners are expected to attach to.
            get { return Hud.instance.m_rootObject.transform; }
        }

        private static int ClickSounds()
        {
            // FindObjectsOfTypeAll includes inactive objects, so each click sound made shows as
            // one more clone.
            return Resources.FindObjectsOfTypeAll<GameObject>().Count(g => g.name == "sfx_gui_button(Clone)");
        }

        /// <summary>One frame with the left button pressed, held or released at a point.</summary>
        private static void Mouse(float x, float y, bool down, bool held, bool up)
        {
            // Only button 0 is set; a press frame passes down and held true together, a drag frame
            // held alone, a release frame up alone.
            Input.mousePosition = new Vector3(x, y, 0f);
            Input.mouseButtonsDown[0] = down;
            Input.mouseButtonsHeld[0] = held;
            Input.mouseButtonsUp[0] = up;
            FrameLoop.RunFrame();
        }

        [Fact]
        public void A_panel_copies_the_game_panel_opens_closes_and_drags_by_its_header()
        {
            InventoryGui.instance.Hide();
            int closed = 0;
            // The close callback counts closes, so Escape and the close button can each be shown
            // to fire it once.
            ValheimUiPanel panel = ValheimUiBuilder.CreatePanel("TestPanel", "Forge", new Vector2(400f, 300f), null, () => closed++);
            Assert.Same(Root, panel.transform.parent);
            Assert.Equal("woodpanel_settings", panel.GetComponent<Image>().sprite.name);
            Assert.Null(panel.GetComponent<VerticalLayoutGroup>());
            Assert.Null(panel.GetComponent<CanvasGroup>());
            Assert.Equal(new[] { "PanelHeader", "PanelContent" }, Enumerable.Range(0, panel.transform.childCount).Select(i => panel.transform.GetChild(i).name));
            Assert.Equal("Forge", panel.GetComponentsInChildren<TMP_Text>(true)[0].text);
            // The barber screen still has its children, so the panel was built from copies and
            // took none of its parts.
            Assert.True(PlayerCustomizaton.m_barberInstance.m_rootPanel.transform.childCount > 0);

            panel.Show();
            Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
            // One frame with Escape down closes the panel, calls back and locks the cursor again.
            Input.keysDown.Add(KeyCode.Escape);
            FrameLoop.RunFrame();
            Assert.Equal((false, 1, CursorLockMode.Locked), (panel.IsOpen, closed, Cursor.lockState));
            panel.Show();
            panel.GetComponentInChildren<Button>().onClick.Invoke();
            Assert.Equal((false, 2), (panel.IsOpen, closed));

            panel.Show();
            Root.GetComponentInParent<Canvas>().scaleFactor = 2f;
            try
            {
                // At scale factor 2, pressing on the header at (0, 120) and moving to (20, 140) is
                // a 20 by 20 screen move, which shifts the panel by (10, 10).
                Mouse(0f, 120f, true, true, false);
                Mouse(20f, 140f, false, true, false);
                Assert.Equal((10f, 10f), (panel.GetComponent<RectTransform>().anchoredPosition.x, panel.GetComponent<RectTransform>().anchoredPosition.y));
                Mouse(20f, 140f, false, false, true);
                // Neither the press at y 0 nor the one at y 400 lies on the header, so the panel's
                // x stays at 10 through both drags.
                Mouse(10f, 0f, true, true, false);
                Mouse(50f, 40f, false, true, false);
                Mouse(50f, 40f, false, false, true);
                Mouse(10f, 400f, true, true, false);
                Mouse(50f, 440f, false, true, false);
                Assert.Equal(10f, panel.GetComponent<RectTransform>().anchoredPosition.x);
            }
            finally
            {
                // Releases the button and resets the scale so later tests start with no drag and
                // scale 1.
                Mouse(0f, 0f, false, false, false);
                Root.GetComponentInParent<Canvas>().scaleFactor = 1f;
                panel.Hide();
            }
        }

        [Fact]
        public void A_banner_shows_its_title_and_status_and_drags_only_when_pressed_on_it()
        {
            ValheimUiBanner banner = ValheimUiBuilder.CreateBanner("TestBanner", "Title", "Status", new Vector2(300f, 80f));
            Assert.Same(Root, banner.transform.parent);
            Assert.False(banner.IsVisible || banner.gameObject.activeSelf);

            banner.SetTitle("New title", Color.white);
            banner.SetStatus("New status");
            Assert.Equal(("New title", Color.white), (banner.TitleLabel.text, banner.TitleLabel.color));
            // Without a given color, the status takes the parchment color.
            Assert.Equal(("New status", ValheimUiBuilder.ColorParchment), (banner.StatusLabel.text, banner.StatusLabel.color));
            banner.SetVisible(true);
            Assert.True(banner.IsVisible && banner.gameObject.activeSelf);

            try
            {
                // A press at (-500, -500) misses the banner, so the following drag leaves it at
                // the origin.
                Mouse(-500f, -500f, true, true, false);
                Mouse(-490f, -480f, false, true, false);
                Mouse(-490f, -480f, false, false, true);
                Assert.Equal(Vector2.zero, banner.GetComponent<RectTransform>().anchoredPosition);
                // A press at (-140, -30) lands on it; at scale 1 the move of (10, 20) shifts it by
                // the same.
                Mouse(-140f, -30f, true, true, false);
                Mouse(-130f, -10f, false, true, false);
                Assert.Equal((10f, 20f), (banner.GetComponent<RectTransform>().anchoredPosition.x, banner.GetComponent<RectTransform>().anchoredPosition.y));
            }
            finally
            {
                // Mouse up ends the drag before the banner is hidden.
                Mouse(0f, 0f, false, false, true);
                banner.Hide();
            }
            Assert.False(banner.IsVisible || banner.gameObject.activeSelf);
        }

        [Fact]
        public void Widgets_call_back_on_changes_after_the_click_sound()
        {
            int sounds = ClickSounds(), clicks = 0;
            Button button = ValheimUiBuilder.CreateButton(Root, "Go", () =>
            {
                clicks++;
                // The count has already risen by one per click here, showing the sound plays
                // before the callback.
                Assert.Equal(sounds + clicks, ClickSounds());
            });
            button.onClick.Invoke();
            Assert.Equal(1, clicks);

            var tabs = new List<int>();
            ValheimUiBuilder.CreateTabBar(Root, new[] { "A", "B", "C" }, tabs.Add, out List<Button> buttons);
            // Three tabs split 385 into about 128.333 each; with eight, 385 / 8 is about 48.1, yet
            // each tab is 60 wide.
            Assert.Equal(385f / 3f, buttons[0].GetComponent<RectTransform>().sizeDelta.x, 3);
            buttons[2].onClick.Invoke();
            buttons[0].onClick.Invoke();
            Assert.Equal(new[] { 2, 0 }, tabs);
            ValheimUiBuilder.CreateTabBar(Root, new string[8], tabs.Add, out buttons);
            Assert.Equal(60f, buttons[0].GetComponent<RectTransform>().sizeDelta.x);

            var values = new List<float>();
            ValheimUiBuilder.CreateSliderRow(Root, "Ratio", 1f, 10f, 3f, values.Add, out Slider slider, out TMP_Text shown);
            Assert.Equal("3.0", shown.text);
            // 25 is held to the slider's maximum of 10; the label shows one decimal and the
            // callback gets 10.
            slider.value = 25f;
            Assert.Equal((10f, "10.0"), (slider.value, shown.text));
            Assert.Equal(new[] { 10f }, values);

            var states = new List<bool>();
            Toggle toggle = ValheimUiBuilder.CreateToggle(Root, "Effects", true, states.Add);
            // Setting on a toggle that is already on sends no call; only the change to off is
            // reported.
            toggle.isOn = true;
            toggle.isOn = false;
            Assert.Equal(new[] { false }, states);

            var texts = new List<string>();
            TMP_InputField input = ValheimUiBuilder.CreateInputField(Root, "Name...", "Eira", texts.Add);
            Assert.Equal("Name...", ((TMP_Text)input.placeholder).text);
            input.text = "Sigrun";
            Assert.Equal(new[] { "Sigrun" }, texts);
            Assert.Equal(sounds + 4, ClickSounds());
        }

        [Fact]
        public void Labels_and_buttons_take_the_game_look_from_clean_copies()
        {
            // The text template is inactive and childless and holds only a transform, a text and
            // its renderer, so copies carry no other scripts.
            TMP_Text template = ValheimUiBuilder.GetOrCreateTextTemplate();
            Assert.False(template.gameObject.activeSelf);
            Assert.Equal(0, template.transform.childCount);
            Assert.All(template.GetComponents<Component>(), c => Assert.True(c is Transform || c is TMP_Text || c is CanvasRenderer, c.GetType().Name));
            // The barber hair label still has its Localize component, so the template came from a
            // copy, not from stripping the original.
            Assert.NotNull(PlayerCustomizaton.m_barberInstance.m_selectedHair.GetComponent<Localize>());

            TMP_Text label = ValheimUiBuilder.CreateLabel(Root, "Hi");
            // A default label uses the game font at 160 by 24 with no layout element; passing a
            // width adds one with that preferred width.
            Assert.Equal(("Norse SDF", 160f, 24f), (label.font.name, label.rectTransform.sizeDelta.x, label.rectTransform.sizeDelta.y));
            Assert.Null(label.GetComponent<LayoutElement>());
            Assert.Equal(50f, ValheimUiBuilder.CreateLabel(Root, "Wide", 14f, null, TextAlignmentOptions.Left, 50f).GetComponent<LayoutElement>().preferredWidth);
            // The sprite lookup ignores case: BOX_SUNKEN finds box_sunken.
            Assert.Equal("box_sunken", ValheimUiBuilder.GetValheimSprite("BOX_SUNKEN").name);

            Button apply = PlayerCustomizaton.m_barberInstance.m_apply;
            // The template is the barber's apply button itself, yet clicking the copy leaves the
            // apply listener's count at 0.
            Assert.Same(apply, ValheimUiBuilder.GetOrCreateButtonTemplate());
            int applied = 0;
            apply.onClick.AddListener(() => applied++);
            Button copy = ValheimUiBuilder.CreateButton(Root, "Copy", () => { });
            copy.onClick.Invoke();
            Assert.Equal(0, applied);
            Assert.Equal("Copy", copy.GetComponentInChildren<TMP_Text>().text);
            // The copy has no Localize component while the original still has one, so the copy
            // keeps the text it was given.
            Assert.Empty(copy.GetComponentsInChildren<Localize>(true));
            Assert.NotEmpty(apply.GetComponentsInChildren<Localize>(true));
        }

        [Fact]
        public void Input_is_focused_only_while_the_selection_lies_in_an_input_field()
        {
            // A test-made event system becomes current and is cleared in finally; with none
            // current, no input counts as focused.
            EventSystem.current = new GameObject("EventSystem", typeof(EventSystem)).GetComponent<EventSystem>();
            try
            {
                TMP_InputField input = ValheimUiBuilder.CreateInputField(Root, "", "", null);
                // Selecting the field's text child still counts, so focus holds while the
                // selection lies inside an input field, not only on it.
                EventSystem.current.SetSelectedGameObject(input.textComponent.gameObject);
                Assert.True(ValheimUiBuilder.IsAnyInputFocused());
                EventSystem.current.SetSelectedGameObject(ValheimUiBuilder.CreateButton(Root, "B", null).gameObject);
                Assert.False(ValheimUiBuilder.IsAnyInputFocused());
            }
            finally
            {
                EventSystem.current = null;
            }
            Assert.False(ValheimUiBuilder.IsAnyInputFocused());
        }
    }
}
