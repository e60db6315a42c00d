// Stand-in for the Unity engine: only the members that src/ calls. It runs the scripts' lifecycle,
// coroutines, game clock, key presses and UI state in this process, one World for each copy of the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// One copy of the game: its scene objects, coroutines, key presses and focused input field. The host
    /// runs one frame of each copy in turn on the shared clock.
    /// </summary>
    public class World
    {
        public static World Current;
        /// <summary>Runs first in every frame of a copy, with that copy current (Photon dispatches here).</summary>
        public static event Action FrameStarted;

        public List<GameObject> Roots = new List<GameObject>();
        public InputField Focused;
        public int PendingScene = -1;
        internal List<Coroutine> Coroutines = new List<Coroutine>();
        internal HashSet<KeyCode> KeysUp = new HashSet<KeyCode>();
        internal int FrameCount;

        public IEnumerable<GameObject> Objects() => Roots.SelectMany(r => r.Tree());

        public void PressKey(KeyCode key) => KeysUp.Add(key);

        public void Frame()
        {
            Current = this;
            FrameCount++;
            FrameStarted?.Invoke();
            foreach (var c in Objects().SelectMany(g => g.components).ToList())
            {
                if (!c.enabled) continue;
                if (!c.started) { c.started = true; c.Call("Start"); }
                if (c.enabled) c.Call("Update");
            }
            foreach (var co in Coroutines.ToList()) if (!co.Step()) Coroutines.Remove(co);
            KeysUp.Clear();
            if (PendingScene >= 0) SceneManagement.SceneManager.Load(this);
        }
    }

    public class Object
    {
        public string name;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        /// <summary>Clones the GameObject with its children and components; fields that pointed inside
        /// the original point to the copies.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Copies every instance field, private and non-serialized ones too, whereas Unity
            // copies only serialized fields.
            var map = new Dictionary<Object, Object>();
            var copy = Clone(original as GameObject ?? (original as Component).gameObject, map);
            foreach (var pair in map.Where(p => p.Key is Component && !(p.Key is Transform)))
                for (var t = pair.Key.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var value = f.GetValue(pair.Key);
                        f.SetValue(pair.Value, value is Object o && map.TryGetValue(o, out var mapped) ? mapped : value);
                    }
            copy.transform.SetParent(parent);
            return (T)map[original];
        }

        static GameObject Clone(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name) { activeSelf = original.activeSelf };
            map[original] = copy;
            map[original.transform] = copy.transform;
            foreach (var c in original.components.Skip(1))
                map[c] = copy.Add((Component)Activator.CreateInstance(c.GetType()));
            foreach (Transform child in original.transform)
                Clone(child.gameObject, map).transform.Attach(copy.transform);
            return copy;
        }

        /// <summary>
        /// Destroys the object at once and accepts only a GameObject, unlike Unity, which waits
        /// until the end of the frame and can also destroy a component.
        /// </summary>
        public static void Destroy(Object obj)
        {
            var g = (GameObject)obj;
            g.transform.Attach(null);
            g.world?.Roots.Remove(g);
            foreach (var o in g.Tree()) o.world = null;
            g.Sync();
        }
    }

    public class GameObject : Object
    {
        /// <summary>The copy it belongs to; null for prefabs and destroyed objects, which never run.</summary>
        internal World world = World.Current;
        internal List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            Add(new Transform());
            world?.Roots.Add(this);
        }

        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && world != null && (transform.parent?.gameObject.activeInHierarchy ?? true);
        public Transform transform => (Transform)components[0];

        public void SetActive(bool value)
        {
            activeSelf = value;
            Sync();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = Add(new T());
            c.Sync();
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        internal T Add<T>(T c) where T : Component
        {
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public IEnumerable<GameObject> Tree() => new[] { this }.Concat(transform.children.SelectMany(c => c.gameObject.Tree()));

        internal void Sync()
        {
            foreach (var c in Tree().SelectMany(g => g.components).ToList()) c.Sync();
        }
    }

    public class Component : Object
    {
        static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();
        public GameObject gameObject;
        internal bool awoken, enabled, started;

        public Transform transform => gameObject.transform;

        /// <summary>Calls a lifecycle method by name, as Unity does, private ones included.</summary>
        internal void Call(string method)
        {
            var key = (GetType(), method);
            if (!_methods.TryGetValue(key, out var m))
                _methods[key] = m = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try { m?.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException); }
        }

        /// <summary>Awake once and OnEnable when the object becomes active; OnDisable when it stops.</summary>
        internal void Sync()
        {
            var on = gameObject.activeInHierarchy;
            if (on == enabled) return;
            if (on && !awoken) { awoken = true; Call("Awake"); }
            enabled = on;
            Call(on ? "OnEnable" : "OnDisable");
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }

        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform p)
        {
            Attach(p);
            gameObject.Sync();
        }

        internal void Attach(Transform p)
        {
            if (parent == null) gameObject.world?.Roots.Remove(gameObject);
            else parent.children.Remove(this);
            parent = p;
            if (p == null) gameObject.world?.Roots.Add(gameObject);
            else p.children.Add(this);
        }

        /// <summary>Over a copy of the children, so a child can be destroyed inside the loop.</summary>
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { owner = this, routine = routine };
            var world = gameObject.world;
            if (c.Step()) world.Coroutines.Add(c);
            return c;
        }
    }

    public class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        double _resumeAt;
        int _frame = -1;

        /// <summary>Runs to the next yield once per frame when its wait is over; false once it has ended,
        /// by itself or with its object.</summary>
        internal bool Step()
        {
            var world = owner.gameObject.world;
            if (world == null || !owner.gameObject.activeInHierarchy) return false;
            if (_frame == world.FrameCount || Time.timeAsDouble < _resumeAt) return true;
            _frame = world.FrameCount;
            if (!routine.MoveNext()) return false;
            // Any yielded value other than WaitForSeconds, a yielded coroutine included, resumes
            // on the next frame, unlike Unity, which waits for a yielded coroutine to finish.
            _resumeAt = routine.Current is WaitForSeconds w ? Time.timeAsDouble + w.seconds : 0;
            return true;
        }
    }

    public class WaitForSeconds
    {
        internal float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class SerializeField : Attribute { }

    public class TextAsset : Object
    {
        public string text { get; }
        public TextAsset(string text) { this.text = text; }
    }

    public static class Resources
    {
        /// <summary>Reads Resources/PATH.txt beside the program.</summary>
        public static T Load<T>(string path) where T : Object
        {
            var file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".txt");
            return File.Exists(file) ? new TextAsset(File.ReadAllText(file)) as T : null;
        }
    }

    public enum KeyCode { Return = 13 }

    public static class Input
    {
        public static bool GetKeyUp(KeyCode key) => World.Current.KeysUp.Contains(key);
    }

    /// <summary>The game clock that the host advances, the same for every copy.</summary>
    public static class Time
    {
        public static double timeAsDouble;
        public static float deltaTime;
    }

    public static class Random
    {
        static readonly System.Random _random = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) => _random.Next(minInclusive, maxExclusive);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void Log(object message, Object context) => Log(message);
    }

    public record struct Color(float r, float g, float b, float a)
    {
        public static Color red => new Color(1, 0, 0, 1);
        public static Color white => new Color(1, 1, 1, 1);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Math.Clamp(t, 0, 1);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent<T>
    {
        readonly List<Action<T>> _listeners = new List<Action<T>>();
        public void AddListener(Action<T> call) => _listeners.Add(call);
        public void Invoke(T value) => _listeners.ForEach(l => l(value));
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>The host registers a builder for each build index (0 lobby, 1 match).</summary>
        public static Dictionary<int, Action> Scenes = new Dictionary<int, Action>();

        /// <summary>The load happens at the end of the copy's frame, as in Unity.</summary>
        public static void LoadScene(int sceneBuildIndex) => World.Current.PendingScene = sceneBuildIndex;

        internal static void Load(World world)
        {
            foreach (var root in world.Roots.ToList()) Object.Destroy(root);
            var index = world.PendingScene;
            world.PendingScene = -1;
            Scenes[index]();
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text = "";
        public Color color = Color.white;
    }

    public class InputField : MonoBehaviour
    {
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);
        public OnValidateInput onValidateInput;
        public Text textComponent;

        public string text { get => textComponent.text; set => textComponent.text = value; }

        public void ActivateInputField() => gameObject.world.Focused = this;
        public void Select() => ActivateInputField();

        /// <summary>Types each character through onValidateInput, as a key press would.</summary>
        public void Type(string typed)
        {
            foreach (var c in typed)
            {
                var added = onValidateInput == null ? c : onValidateInput(text, text.Length, c);
                if (added != '\0') text += added;
            }
        }
    }

    public class Slider : MonoBehaviour
    {
        /// <summary>
        /// Setting value neither clamps it to a range nor raises onValueChanged, unlike Unity's
        /// Slider, which does both.
        /// </summary>
        public float value;
    }

    public class Toggle : MonoBehaviour
    {
        public UnityEvent<bool> onValueChanged = new UnityEvent<bool>();
        bool _isOn = true;

        public bool isOn
        {
            get => _isOn;
            set { if (_isOn != value) { _isOn = value; onValueChanged.Invoke(value); } }
        }
    }

    public class Button : MonoBehaviour { }
}
