using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RunSaves;

/// <summary>
/// A small on-screen message - whatever needs the player to know something
/// happened without losing their place in the game. One toast at a time,
/// hidden after a few seconds, at the top right.
/// </summary>
internal static class Toast
{
    private static GameObject canvas;
    private static GameObject panel;
    private static TextMeshProUGUI text;
    private static float hideAt;

    private const float ToastWidth = 360f;

    internal static void Show(string message, float seconds)
    {
        try
        {
            // Built once on first use and reused; each later call only replaces the text and
            // timer.
            if (panel == null)
            {
                var font = UiKit.Font();
                // With no font there is no UI, so the message goes to the log instead and nothing
                // is cached, letting a later call try again.
                if (font == null) { Plugin.Log.LogInfo(message); return; }

                canvas = UiKit.Canvas("RunSaves_Toast", 520);
                panel = UiKit.Rect("Toast", canvas.transform, Vector2.zero, new Vector2(ToastWidth, 40));
                var rt = panel.GetComponent<RectTransform>();
                // Pinned to the top-right corner and inset 20 units, so it grows downward and
                // leftward.
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(1f, 1f);
                rt.anchoredPosition = new Vector2(-20, -20);
                var image = panel.AddComponent<Image>();
                image.color = new Color(0.08f, 0.05f, 0.14f, 0.85f);
                image.raycastTarget = false;
                text = UiKit.Text("Text", panel.transform, font, 15f, Vector2.zero, new Vector2(ToastWidth - 20, 30),
                    TextAlignmentOptions.Left);
            }

            text.text = message;
            // Size the panel to the text so a two-line message does not overflow.
            float lines = 0f;
            // Measured height for the given width; if that throws or gives zero, 19 units per line
            // is used instead, so two lines give 38.
            try { lines = text.GetPreferredValues(message, ToastWidth - 20, 0f).y; } catch { }
            if (lines <= 0f) lines = message.Split('\n').Length * 19f;
            panel.GetComponent<RectTransform>().sizeDelta = new Vector2(ToastWidth, lines + 14);
            text.GetComponent<RectTransform>().sizeDelta = new Vector2(ToastWidth - 20, lines + 4);

            canvas.SetActive(true);
            // A new toast replaces the old one and restarts its timer; unscaled time keeps it
            // running while the game is paused.
            hideAt = Time.unscaledTime + seconds;
        }
        catch (Exception e) { Plugin.Log.LogError($"Toast: {e.Message}"); }
    }

    /// <summary>
    /// Must be called every frame for toasts to hide.
    /// </summary>
    internal static void Tick()
    {
        if (canvas != null && canvas.activeSelf && Time.unscaledTime >= hideAt)
            canvas.SetActive(false);
    }
}
