using System;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace RunSaves;

/// <summary>
/// Shared UI and input helpers for Run Saves' screens. The game renders
/// its text with TextMeshPro, so everything here is built the same way:
/// a ScreenSpaceOverlay canvas that survives scene loads, with plain panels,
/// buttons, and text parented under it.
/// </summary>
internal static class UiKit
{
    /// <summary>
    /// The game's body font, borrowed from an existing TextMeshProUGUI so our
    /// screens match the UI, else TextMeshPro's default font. Null if neither
    /// is available.
    /// </summary>
    internal static TMP_FontAsset Font()
    {
        TMP_FontAsset font = null;
        try
        {
            // Borrows the font of whichever TextMeshProUGUI Unity finds first, so the result
            // depends on what UI is loaded at that moment.
            var existing = UnityEngine.Object.FindObjectOfType<TextMeshProUGUI>();
            if (existing != null) font = existing.font;
            if (font == null) font = TMP_Settings.defaultFontAsset;
        }
        catch { }
        return font;
    }

    /// <summary>
    /// Caller owns the returned object; DontDestroyOnLoad keeps it across scenes, so it must be
    /// destroyed explicitly if no longer wanted.
    /// </summary>
    internal static GameObject Canvas(string name, int order)
    {
        var go = new GameObject(name);
        UnityEngine.Object.DontDestroyOnLoad(go);
        var canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Higher sorting orders draw on top of other overlay canvases; the toast uses 520 to sit
        // above the game's UI.
        canvas.sortingOrder = order;
        var scaler = go.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // Layout values are in 1920x1080 units; a match of 0.5 blends width and height scaling, so
        // a 3840x2160 screen doubles every size.
        scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.matchWidthOrHeight = 0.5f;
        go.AddComponent<GraphicRaycaster>();
        return go;
    }

    internal static GameObject Rect(string name, Transform parent, Vector2 pos, Vector2 size)
    {
        var go = new GameObject(name);
        var rt = go.AddComponent<RectTransform>();
        // Parented with worldPositionStays false so the local position and size set next are not
        // distorted by the parent's transform.
        go.transform.SetParent(parent, false);
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        return go;
    }

    internal static TextMeshProUGUI Text(string name, Transform parent, TMP_FontAsset font,
        float size, Vector2 pos, Vector2 box, TextAlignmentOptions align = TextAlignmentOptions.Center)
    {
        var go = Rect(name, parent, pos, box);
        var t = go.AddComponent<TextMeshProUGUI>();
        t.font = font;
        t.fontSize = size;
        t.alignment = align;
        t.textWrappingMode = TextWrappingModes.Normal;
        t.overflowMode = TextOverflowModes.Overflow;
        t.richText = true;
        // Text never takes clicks, so a label inside a button leaves the click to the button's
        // image.
        t.raycastTarget = false;
        t.color = Color.white;
        return t;
    }

    internal static (Button, TextMeshProUGUI) Button(string name, Transform parent, TMP_FontAsset font,
        string label, Vector2 pos, Vector2 size, UnityEngine.Events.UnityAction onClick, Color color)
    {
        var go = Rect(name, parent, pos, size);
        var image = go.AddComponent<Image>();
        image.color = color;
        var button = go.AddComponent<Button>();
        button.targetGraphic = image;
        button.onClick.AddListener(onClick);

        // The label fills the whole button, with its size equal to the button and its position
        // centred.
        var text = Text("Label", go.transform, font, 22f, Vector2.zero, size, TextAlignmentOptions.Center);
        text.text = label;
        return (button, text);
    }

    /// <summary>
    /// True on the frame a key bound by name ("F9", "PageDown") is pressed.
    /// Uses the keyboard directly so no InputAction machinery is needed.
    /// </summary>
    internal static bool Pressed(string keyName)
    {
        var kb = Keyboard.current;
        if (kb == null || string.IsNullOrEmpty(keyName)) return false;
        // Names parse case-insensitively against the Input System Key enum; unknown names and
        // Key.None count as not pressed.
        if (!Enum.TryParse<Key>(keyName, ignoreCase: true, out var key) || key == Key.None) return false;
        var control = kb[key];
        return control != null && control.wasPressedThisFrame;
    }
}
