// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events, the RectTransform of UnityEngine.CoreModule),
// TextMeshPro (TMPro) and the Input System's keyboard (UnityEngine.InputSystem). Nothing is drawn: the
// objects keep their values, a button's listeners run when it's clicked, and a key press lasts one frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public abstract class UnityEventBase
    {
        internal abstract UnityEventBase Copy();
    }

    public class UnityEvent : UnityEventBase
    {
        private List<UnityAction> listeners = new();
        public void AddListener(UnityAction call) { if (call != null) listeners.Add(call); }
        public void Invoke() { foreach (var l in listeners.ToArray()) l(); }
        internal override UnityEventBase Copy()
        {
            var copy = (UnityEvent)MemberwiseClone();
            copy.listeners = new List<UnityAction>(listeners);
            return copy;
        }
    }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public float matchWidthOrHeight { get; set; }
    }

    public class GraphicRaycaster : Behaviour { }

    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic { }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }
}

namespace TMPro
{
    using UnityEngine;

    public class TMP_FontAsset : Object { }

    public static class TMP_Settings
    {
        /// <summary>
        /// Nothing is read from TMP Settings here: on first use this stub makes a bare font asset
        /// with a fixed name and hands that same object back from then on.
        /// </summary>
        private static TMP_FontAsset fallback;
        /// <summary>The font TextMeshPro ships with.</summary>
        public static TMP_FontAsset defaultFontAsset => fallback ??= new TMP_FontAsset { name = "LiberationSans SDF" };
    }

    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }

    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;

        /// <summary>The size the text needs: each line is about 1.25 font sizes tall, and long lines wrap at the width.</summary>
        public Vector2 GetPreferredValues(string value, float width, float height)
        {
            // Glyphs are never measured: every character is taken as half the font size wide, and
            // each line as 1.25 font sizes tall. For example, at size 36 with width 180, a
            // character is 18 wide and 10 fit on a line, so a 12-character string takes 2 lines
            // and gives (180, 90). A width of 0 or less means no wrapping.
            float charWidth = fontSize * 0.5f;
            int perLine = width > 0 ? Math.Max(1, (int)(width / charWidth)) : int.MaxValue;
            int lines = 0;
            float widest = 0;
            foreach (var line in (value ?? "").Split('\n'))
            {
                lines += Math.Max(1, (line.Length + perLine - 1) / perLine);
                widest = Math.Max(widest, Math.Min(line.Length, perLine) * charWidth);
            }
            return new Vector2(widest, lines * fontSize * 1.25f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape, LeftArrow, RightArrow, UpArrow, DownArrow,
        Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class KeyControl
    {
        public Key keyCode { get; internal set; }
        public bool wasPressedThisFrame { get; internal set; }
    }

    public class Keyboard
    {
        /// <summary>
        /// This stub always has a keyboard, whereas the Input System gives null here when no
        /// keyboard is connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        private readonly Dictionary<Key, KeyControl> keys = new();
        private readonly List<Key> queued = new();

        public KeyControl this[Key key]
        {
            get
            {
                if (key == Key.None) return null;
                if (!keys.TryGetValue(key, out var k)) keys[key] = k = new KeyControl { keyCode = key };
                return k;
            }
        }

        /// <summary>Stand-in for a person at the keyboard: the key is down for the next frame only.</summary>
        public void PressNextFrame(Key key) => queued.Add(key);

        internal void NextFrame()
        {
            foreach (var k in keys.Values) k.wasPressedThisFrame = false;
            foreach (var key in queued) this[key].wasPressedThisFrame = true;
            queued.Clear();
        }
    }
}
