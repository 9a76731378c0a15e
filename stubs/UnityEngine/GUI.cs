// Stand-in for UnityEngine's immediate-mode GUI, drawn as text: a window is a block of lines, a label is a
// line, a button is [text] (or [*text] when drawn in another colour than its window's) and returns true
// once when the host clicks that text; horizontal groups share a line, scroll views indent.
using System.Text;

namespace UnityEngine
{
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static Color backgroundColor = new Color(1f, 1f, 1f);

        // Set by the host: the text of the button to click in this frame; cleared when the click is taken.
        public static string clique;
        // What the windows drew in this frame; the host clears it before each frame.
        public static string desenho = "";

        private static StringBuilder linhas = new StringBuilder();
        private static Color corJanela;
        private static string horizontal;
        private static int recuo;

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            corJanela = backgroundColor;
            linhas.Clear();
            linhas.AppendLine("== " + text + " ==");
            func(id);
            desenho += linhas.ToString();
            return clientRect;
        }

        // There is no mouse to drag a window with.
        public static void DragWindow()
        {
        }

        internal static void Escrever(string texto)
        {
            if (horizontal != null)
            {
                horizontal = horizontal.Length == 0 ? texto : horizontal + " " + texto;
                return;
            }
            linhas.Append(' ', recuo * 2).AppendLine(texto);
        }

        internal static bool Botao(string texto)
        {
            bool outraCor = !backgroundColor.Equals(corJanela);
            Escrever("[" + (outraCor ? "*" : "") + texto + "]");
            if (clique != texto) return false;
            clique = null;
            return true;
        }

        internal static void Recuar(int passos)
        {
            recuo += passos;
        }

        internal static void Horizontal(bool comeca)
        {
            if (comeca)
            {
                horizontal = "";
                return;
            }
            string linha = horizontal;
            horizontal = null;
            Escrever(linha);
        }
    }

    public sealed class GUILayoutOption
    {
    }

    public static class GUILayout
    {
        public static GUILayoutOption Height(float height)
        {
            return new GUILayoutOption();
        }

        public static GUILayoutOption Width(float width)
        {
            return new GUILayoutOption();
        }

        public static void Label(string text, params GUILayoutOption[] options)
        {
            GUI.Escrever(text);
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            return GUI.Botao(text);
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            GUI.Recuar(1);
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            GUI.Recuar(-1);
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
            GUI.Horizontal(true);
        }

        public static void EndHorizontal()
        {
            GUI.Horizontal(false);
        }

        public static void Space(float pixels)
        {
            GUI.Escrever("");
        }
    }
}
