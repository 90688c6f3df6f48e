// Stand-in for the engine's immediate-mode GUI (UnityEngine.GUI, GUILayout, Screen, Cursor), as a
// text screen: what a frame's OnGUI draws - labels and the captions of windows, buttons, toggles,
// toolbars and sliders, one line per row - is that frame's screen text. A click the host queues on
// a caption seen on the screen is taken by that control in the next frame, as a real click would be;
// a slider takes a value the host queues for it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum CursorLockMode { None, Locked, Confined }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyle
    {
        public int fontSize;
        public bool wordWrap;
        public bool richText;
        public FontStyle fontStyle;
        public RectOffset margin = new RectOffset(0, 0, 0, 0);
        public RectOffset padding = new RectOffset(0, 0, 0, 0);

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            wordWrap = other.wordWrap;
            richText = other.richText;
            fontStyle = other.fontStyle;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public class GUIContent
    {
        public string text;
        public string tooltip;
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
    }

    public sealed class GUILayoutOption { }

    public static class Screen
    {
        public static int width => 1920;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState;
        public static bool visible = true;
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private sealed class Element
        {
            internal string Text = "";
            internal string Caption = "";
            internal bool Clickable;
            internal int Row;
        }

        private static List<Element> drawing = new List<Element>();
        private static List<Element> shown = new List<Element>();
        private static int row, rowDepth;
        // A click is held as the control's caption and which of the controls so captioned it was, so
        // it lands on the same control in the next frame even if other text moved in above it.
        private static (string Caption, int Nth)? pendingClick, click;
        private static readonly Dictionary<string, int> drawn = new Dictionary<string, int>();
        private static float? pendingSlide, slide;

        public static GUISkin skin { get; } = new GUISkin();

        // Nothing is hovered on a text screen.
        public static string tooltip => "";

        public static void Label(Rect position, string text) => Draw(text, text, false);

        public static void DragWindow() { }

        // The last frame's screen, a line per row.
        public static string ScreenText =>
            string.Join(Environment.NewLine, shown.GroupBy(e => e.Row).Select(line => string.Join("  ", line.Select(e => e.Text))));

        // Finds the control on the last frame's screen: by its own caption first, else the first
        // control whose text, read on with the captions after it on its row, begins with the label
        // (so "[x] Flicker" is the untitled tick before the Flicker button). False when nothing
        // there matches.
        public static bool Click(string label)
        {
            string wanted = Squash(label);
            int index = shown.FindIndex(e => e.Clickable && string.Equals(Squash(e.Caption), wanted, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                index = shown.FindIndex(e => e.Clickable && Squash(e.Text + " " + string.Join(" ", shown.SkipWhile(o => o != e).Skip(1).TakeWhile(o => o.Row == e.Row).Select(o => o.Caption)))
                    .StartsWith(wanted, StringComparison.OrdinalIgnoreCase));
            if (index < 0) return false;
            string caption = shown[index].Caption;
            pendingClick = (caption, shown.Take(index).Count(e => e.Clickable && e.Caption == caption));
            return true;
        }

        public static void Slide(float value) => pendingSlide = value;

        internal static void BeginFrame()
        {
            drawing = new List<Element>();
            row = 0;
            rowDepth = 0;
            click = pendingClick;
            slide = pendingSlide;
            drawn.Clear();
            pendingClick = null;
            pendingSlide = null;
        }

        internal static void EndFrame() => shown = drawing;

        // Rows nest: a toolbar inside a horizontal group stays on its line.
        internal static void BeginRow() { if (rowDepth++ == 0) row++; }

        internal static void EndRow() => rowDepth--;

        // Returns whether the host's click landed on this control.
        internal static bool Draw(string text, string caption, bool clickable)
        {
            caption = caption ?? "";
            if (rowDepth == 0) row++;
            drawing.Add(new Element { Text = text ?? "", Caption = caption, Clickable = clickable, Row = row });
            if (!clickable) return false;
            drawn.TryGetValue(caption, out int nth);
            drawn[caption] = nth + 1;
            return click == (caption, nth);
        }

        internal static float Slider(float value, float left, float right)
        {
            float result = slide.HasValue ? Mathf.Clamp(slide.Value, left, right) : value;
            slide = null;
            Draw(FormattableString.Invariant($"<slider {result:0.00} of {left:0.##}-{right:0.##}>"), "", false);
            return result;
        }

        private static string Squash(string text) => string.Join(" ", text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            GUI.Draw("== " + text + " ==", text, false);
            func(id);
            return screenRect;
        }

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Draw(text, text, false);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Draw(text, text, false);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Draw(content.text, content.text, false);

        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Draw("[" + text + "]", text, true);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) =>
            GUI.Draw(((value ? "[x] " : "[ ] ") + text).Trim(), text.Trim(), true) ? !value : value;

        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options)
        {
            int result = selected;
            GUI.BeginRow();
            for (int i = 0; i < texts.Length; i++)
                if (GUI.Draw(i == selected ? "<" + texts[i] + ">" : texts[i], texts[i], true)) result = i;
            GUI.EndRow();
            return result;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) =>
            GUI.Slider(value, leftValue, rightValue);

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) => GUI.BeginRow();
        public static void EndHorizontal() => GUI.EndRow();
    }
}
