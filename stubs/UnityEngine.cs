// Stand-in for the Unity engine: the members the plugin calls, and the pressed keys a host sets each frame.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine {
    public class MonoBehaviour {
        // The engine calls Awake, Start, Update and OnGUI by name, whatever their access.
        public void SendMessage(string methodName) {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
    }

    public enum KeyCode { Backspace = 8, LeftBracket = 91, Backslash = 92, RightBracket = 93 }

    public static class Input {
        public static readonly HashSet<KeyCode> keysDown = new();

        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
    }

    // The console is the screen.
    public static class GUI {
        public static void Label(Rect position, string text, GUIStyle style) => Console.WriteLine(text);
    }

    public class GUIStyle {
        public FontStyle fontStyle;
        public int fontSize;
        public GUIStyleState normal = new();
    }

    public class GUIStyleState {
        public Color textColor;
    }

    public enum FontStyle { Normal, Bold }

    public struct Color {
        public float r, g, b, a;
        public static Color red => new Color { r = 1, a = 1 };
    }

    public struct Rect {
        public Rect(float x, float y, float width, float height) { }
    }
}
