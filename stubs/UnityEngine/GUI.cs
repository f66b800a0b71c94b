// A stand-in for Unity's immediate-mode GUI, which can't be had here. It draws nothing:
// it keeps the text of every control drawn in the last OnGUI, a line a control or a
// horizontal row, so the host can read the window, and it takes the user's clicks,
// toggles and slider moves for the next OnGUI.
using System.Collections.Generic;

namespace UnityEngine
{
    public class GUISkin
    {
    }

    public class GUILayoutOption
    {
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static List<string> drawing = new List<string>();
        private static List<string> row;
        private static readonly HashSet<string> clicks = new HashSet<string>();
        private static readonly HashSet<string> flips = new HashSet<string>();
        private static readonly Dictionary<string, float> slides = new Dictionary<string, float>();
        private static string lastLabel;

        public static GUISkin skin { get; set; }

        // What the last OnGUI drew.
        public static List<string> Drawn { get; private set; } = new List<string>();

        // The user clicks the button with this caption.
        public static void Click(string caption)
        {
            clicks.Add(caption);
        }

        // The user flips the toggle with this caption.
        public static void Flip(string caption)
        {
            flips.Add(caption);
        }

        // The user moves the first slider drawn after this label.
        public static void Slide(string label, float value)
        {
            slides[label] = value;
        }

        // Windows are moved by the mouse, which the stand-in has none of.
        public static void DragWindow()
        {
        }

        internal static void BeginFrame()
        {
            drawing = new List<string>();
            lastLabel = null;
        }

        // Input that found no control is dropped, as a click on nothing is.
        internal static void EndFrame()
        {
            Drawn = drawing;
            clicks.Clear();
            flips.Clear();
            slides.Clear();
        }

        internal static void Record(string text)
        {
            if (row != null)
            {
                row.Add(text);
            }
            else
            {
                drawing.Add(text);
            }
        }

        internal static void BeginRow()
        {
            row = new List<string>();
        }

        internal static void EndRow()
        {
            List<string> done = row;
            row = null;
            if (done.Count > 0)
            {
                Record(string.Join("  ", done.ToArray()));
            }
        }

        internal static void Label(string text)
        {
            lastLabel = text;
            Record(text);
        }

        internal static bool Button(string text)
        {
            Record("[" + text + "]");
            return clicks.Remove(text);
        }

        internal static bool Toggle(bool value, string text)
        {
            bool now = flips.Remove(text) ? !value : value;
            Record((now ? "[x] " : "[ ] ") + text);
            return now;
        }

        internal static float Slider(float value, float min, float max)
        {
            float moved;
            if (lastLabel != null && slides.TryGetValue(lastLabel, out moved))
            {
                slides.Remove(lastLabel);
                value = Mathf.Clamp(moved, min, max);
            }
            Record("slider=" + value.ToString("0.###"));
            return value;
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            GUI.Record(text);
            func(id);
            return screenRect;
        }

        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { GUI.BeginRow(); }
        public static void EndHorizontal() { GUI.EndRow(); }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }
        public static void Space(float pixels) { }

        public static void Label(string text, params GUILayoutOption[] options)
        {
            GUI.Label(text);
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            return GUI.Button(text);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            return GUI.Toggle(value, text);
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            return GUI.Slider(value, leftValue, rightValue);
        }
    }
}
