// Stand-in for Unity's immediate GUI (GUI, GUIText, GUILayer, TextAnchor, TextAlignment): holds values, draws nothing.
namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft, UpperCenter, UpperRight,
        MiddleLeft, MiddleCenter, MiddleRight,
        LowerLeft, LowerCenter, LowerRight,
    }

    public enum TextAlignment
    {
        Left, Center, Right,
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        // Lays out the window: its contents function runs, as in the engine; nothing is shown.
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            if (func != null)
                func(id);
            return clientRect;
        }

        public static void Label(Rect position, string text) { }
    }

    public class GUIText : Behaviour
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
        public TextAlignment alignment { get; set; }
        public TextAnchor anchor { get; set; }
        public float lineSpacing { get; set; } = 1f;
        public Vector2 pixelOffset { get; set; }
    }

    public class GUILayer : Behaviour
    {
    }
}
