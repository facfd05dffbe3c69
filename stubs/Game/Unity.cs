// Stand-in for the Unity engine parts the plugin touches: the application name, the clock, the
// keyboard, game objects with components and a transform tree, and the few UI types it draws with.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Application
    {
        public static string productName { get; set; } = "VRising";
    }

    public static class Time
    {
        // Moved on by the host's frame loop.
        public static float unscaledTime { get; set; }
    }

    public enum KeyCode
    {
        None = 0,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        /// <summary>The host's hands: the key goes down this frame with the modifiers held.</summary>
        public static void Press(KeyCode key, IEnumerable<KeyCode> modifiers)
        {
            Held.UnionWith(modifiers);
            Held.Add(key);
            Down.Add(key);
        }

        /// <summary>Every key is let go at the end of the frame.</summary>
        public static void EndFrame()
        {
            // Unity keeps GetKey true every frame a key is held, but here held keys are cleared
            // each frame, so GetKey is true only in the frame of the press.
            Held.Clear();
            Down.Clear();
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
        public override string ToString() => $"RGBA({r:0.00}, {g:0.00}, {b:0.00}, {a:0.00})";
    }

    public class Object
    {
        private static readonly List<Object> Live = new List<Object>();
        protected Object() => Live.Add(this);
        public string name { get; set; }

        /// <summary>
        /// Unlike Unity, which skips objects on inactive game objects, this returns every object
        /// ever made, inactive ones included.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().ToArray();
    }

    public class Sprite : Object
    {
    }

    public class Transform
    {
        private readonly List<Transform> _children = new List<Transform>();
        internal Transform(GameObject owner) => gameObject = owner;
        public GameObject gameObject { get; }
        public Transform parent { get; private set; }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        /// <summary>
        /// Unity's Find also takes a slash-separated path to a deeper child, but this stub matches
        /// only a direct child's name.
        /// </summary>
        public Transform Find(string name) => _children.FirstOrDefault(c => c.gameObject.name == name);

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            parent?._children.Remove(this);
            parent = newParent;
            newParent?._children.Add(this);
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform(this);
        }

        public Transform transform { get; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            _components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component => _components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>The engine's player loop: calls Update on every enabled behaviour that has one.</summary>
        public static void UpdateAll()
        {
            foreach (var behaviour in FindObjectsOfType<MonoBehaviour>())
            {
                // Unity also requires the behaviour's game object to be active in the hierarchy,
                // but this stub checks only enabled, so behaviours on inactive objects still
                // update.
                if (!behaviour.enabled) continue;
                // As the engine does, an exception is logged and the other behaviours still run.
                try
                {
                    behaviour.GetType()
                        .GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?.Invoke(behaviour, null);
                }
                catch (TargetInvocationException ex)
                {
                    Console.WriteLine("[Error  :     Unity] " + ex.InnerException);
                }
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = new Color(1f, 1f, 1f);
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
    }
}
