using System;
using HarmonyLib;
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RunSaves;

/// <summary>
/// Adds "Save Run" to the pause menu (host only). A clone of the menu's
/// settings button, placed right after it, with custom text and click handler;
/// the clone sheds its localization component so the text we set is what
/// displays. Shown only to the host during an active run.
/// </summary>
[HarmonyPatch]
internal static class PauseButton
{
    private static GameObject button;
    private static TextMeshProUGUI label;
    private static UnityEngine.Events.UnityAction click;
    private static float resetLabelAt;

    [HarmonyPatch(typeof(PauseMenuManager), nameof(PauseMenuManager.Open))]
    [HarmonyPostfix]
    private static void Opened(PauseMenuManager __instance)
    {
        try
        {
            // Checked on every open, so the button hides whenever the settings or host status
            // change between opens.
            bool show = Plugin.Enabled.Value && Plugin.ShowSaveButton.Value
                     && Game.IsServer && Recorder.RunActive;

            // A clone from an earlier menu instance must be rebuilt against this one.
            if (!Alive(button) || !SameMenu(__instance))
            {
                // Dropped before rebuilding; when hidden, nothing is built, and the next open that
                // shows it builds a fresh clone.
                button = null;
                label = null;
                if (show) Build(__instance);
            }

            if (button != null) button.SetActive(show);
            if (label != null) label.text = "Save Run";
        }
        catch (Exception e) { Plugin.Log.LogError($"Pause menu button: {e}"); }
    }

    private static bool SameMenu(PauseMenuManager menu)
    {
        var anchor = menu.settingsButton != null ? menu.settingsButton : menu.resumeButton;
        // A destroyed button is ruled out first by Alive, so button.transform is never read on a
        // dead object.
        return anchor != null && button.transform.parent == anchor.transform.parent;
    }

    private static bool Alive(UnityEngine.Object o)
        => o is not null && !o.WasCollected && o != null;

    private static void Build(PauseMenuManager menu)
    {
        var anchor = menu.settingsButton != null ? menu.settingsButton : menu.resumeButton;
        if (anchor == null) return;

        button = UnityEngine.Object.Instantiate(anchor.gameObject, anchor.transform.parent);
        button.name = "RunSaves_SaveButton";
        // Placed right after the anchor so the menu layout lists it below settings.
        button.transform.SetSiblingIndex(anchor.transform.GetSiblingIndex() + 1);

        foreach (var c in button.GetComponentsInChildren<Component>(true))
        {
            // Localization would overwrite the custom text, so that component is removed; it is
            // matched by Il2Cpp type name.
            if (c != null && c.GetIl2CppType().Name == "LocalizeStringEvent")
                UnityEngine.Object.Destroy(c);
        }

        var b = button.GetComponent<Button>();
        // A new event drops the listeners copied from the cloned settings button, so a click only
        // saves.
        b.onClick = new Button.ButtonClickedEvent();
        // Converted once and cached, so each rebuilt button reuses the same Il2Cpp delegate.
        click ??= DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new Action(OnClick));
        b.onClick.AddListener(click);

        label = button.GetComponentInChildren<TextMeshProUGUI>(true);
        if (label != null) label.text = "Save Run";

        Plugin.Log.LogInfo("Added Save Run to the pause menu.");
    }

    private static void OnClick()
    {
        bool ok = Saver.SaveManual(out string msg);
        Toast.Show(msg, 3f);

        // Echo the result on the button, too - the player is looking at the
        // pause menu, not the top right corner.
        if (label != null)
        {
            label.text = ok ? "Saved!" : "Can't save";
            // Reset two seconds later by Tick; a zero value means no reset is pending.
            resetLabelAt = Time.unscaledTime + 2f;
        }
    }

    internal static void Tick()
    {
        if (resetLabelAt > 0f && Time.unscaledTime >= resetLabelAt)
        {
            resetLabelAt = 0f;
            if (Alive(label)) label.text = "Save Run";
        }
    }
}
