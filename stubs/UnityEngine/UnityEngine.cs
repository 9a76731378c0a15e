// Stand-in for UnityEngine, the game's engine: behaviours on game objects, a few value types, the clock
// and the keys pressed in this frame. Only what the plugin and the host call.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public class MonoBehaviour
    {
    }

    public class GameObject
    {
        public string name;
        public readonly List<MonoBehaviour> componentes = new List<MonoBehaviour>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public MonoBehaviour AddComponent(Type componentType)
        {
            // Unity runs Awake and OnEnable inside AddComponent; here the component is only
            // constructed with Activator.CreateInstance.
            MonoBehaviour componente = (MonoBehaviour)Activator.CreateInstance(componentType);
            componentes.Add(componente);
            return componente;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (MonoBehaviour componente in componentes)
            {
                if (componente is T achado) return achado;
            }
            return null;
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Vector2
    {
        public static Vector2 zero => new Vector2();
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            a = 1f;
        }
    }

    public class Sprite
    {
    }

    // The host's text screen has a fixed size.
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Time
    {
        private static readonly Stopwatch relogio = Stopwatch.StartNew();

        /// <summary>
        /// This value is read from a stopwatch on every call, so it advances within a frame, while
        /// Unity's Time.time stays fixed for the whole frame.
        /// </summary>
        public static float time => (float)relogio.Elapsed.TotalSeconds;
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Mouse0, Mouse1, Mouse2
    }

    public enum CursorLockMode
    {
        None,
        Locked
    }

    public enum EventType
    {
        Repaint,
        KeyDown,
        Used
    }

    public class Event
    {
        public static Event current = new Event();

        public EventType type;
        public KeyCode keyCode;

        public void Use()
        {
            type = EventType.Used;
        }
    }

    // Keys are pressed for one frame: down in it, up in the next.
    public static class Input
    {
        private static HashSet<KeyCode> apertadas = new HashSet<KeyCode>();
        private static HashSet<KeyCode> soltas = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key)
        {
            return apertadas.Contains(key);
        }

        public static bool GetKeyUp(KeyCode key)
        {
            return soltas.Contains(key);
        }

        public static void Apertar(KeyCode key)
        {
            apertadas.Add(key);
        }

        public static void ProximoQuadro()
        {
            soltas = apertadas;
            apertadas = new HashSet<KeyCode>();
        }
    }
}
