// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin, GUIUtility): styles hold their settings, layout calls draw nothing, the clipboard is kept in memory.
namespace UnityEngine
{
    public sealed class GUIStyle
    {
        public bool wordWrap { get; set; }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle textArea { get; set; } = new GUIStyle { wordWrap = true };
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption(string type, object value)
        {
            Type = type;
            Value = value;
        }

        internal string Type { get; }

        internal object Value { get; }
    }

    public static class GUI
    {
        private static GUISkin _skin;

        public static GUISkin skin
        {
            get
            {
                if (_skin == null)
                {
                    _skin = ScriptableObject.CreateInstance<GUISkin>();
                    _skin.name = "GameSkin";
                }

                return _skin;
            }
            set => _skin = value;
        }
    }

    /// <summary>Layout calls are accepted and draw nothing; controls return the value they were given, as an untouched control does.</summary>
    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect)
        {
        }

        public static void EndArea()
        {
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;

        public static void EndScrollView()
        {
        }

        public static string TextArea(string text, params GUILayoutOption[] options) => text;

        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);

        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);

        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("ExpandHeight", expand);
    }

    public static class GUIUtility
    {
        /// <summary>The system clipboard; the stand-in keeps it in memory for the run.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }
}
