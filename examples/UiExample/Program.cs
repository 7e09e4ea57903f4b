// The UI library's example: in the stand-in game, a panel with one of each widget and a banner,
// used as a player would, printing what each callback received and what the objects hold.
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimShared.UI;

// Builds a panel with one widget of each kind and a separate banner, and each callback prints what
// it receives. The script then invokes the button's onClick, assigns the slider, input and toggle
// values directly, and queues Escape before running one frame. The last lines print what the
// widgets, banner, panel and cursor hold afterwards.
World.Start();

ValheimUiPanel panel = ValheimUiBuilder.CreatePanel("ExamplePanel", "Forge Settings", new Vector2(400f, 300f), null, () => Say("panel closed"));
TMP_Text label = panel.AddLabel("Choose your settings");
Button button = panel.AddButton("Apply", () => Say("button clicked"));
panel.AddSlider("Ratio", 1f, 10f, 3f, v => Say("slider: " + v), out Slider slider, out TMP_Text sliderText);
TMP_InputField input = panel.AddInputField("Name...", "", text => Say("input: " + text));
Toggle toggle = panel.AddToggle("Effects", true, on => Say("toggle: " + on));
panel.AddDivider();
ValheimUiBanner banner = ValheimUiBuilder.CreateBanner("ExampleBanner", "-- TITLE --", "status", new Vector2(520f, 88f));
banner.SetStatus("Ready", ValheimUiBuilder.ColorNorseGold);
banner.Show();
panel.Show();
Say($"panel '{panel.name}' open: {panel.IsOpen}, copied from the game's panel: {panel.GetComponent<Image>() != null}, font: {label.font.name}");

button.onClick.Invoke();
slider.value = 7.46f;
input.text = "Sigrun";
toggle.isOn = !toggle.isOn;
// The key counts as pressed only during the next RunFrame, which clears it at its end.
Input.keysDown.Add(KeyCode.Escape);
FrameLoop.RunFrame();

// Counts every live object with that clone name, inactive ones included.
Say($"click sounds played: {System.Array.FindAll(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name == "sfx_gui_button(Clone)").Length}");
Say($"slider holds {slider.value} and shows \"{sliderText.text}\"; input holds \"{input.text}\"; toggle is {toggle.isOn}");
Say($"banner: {banner.TitleLabel.text} | {banner.StatusLabel.text} (visible: {banner.IsVisible})");
Say($"panel open: {panel.IsOpen}, cursor: {Cursor.lockState}");

static void Say(string text)
{
    System.Console.WriteLine(text);
}
