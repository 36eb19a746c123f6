// Stand-in for UnityEngine (the Unity engine, which is not rebuilt here): game objects, components and
// the frame loop that the engine runs (Engine), with only the members that the game's scripts call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public class SerializeField : Attribute { }
    public class AddComponentMenu : Attribute { public AddComponentMenu(string menuName) { } }
    public class RequireComponent : Attribute { public RequireComponent(Type requiredComponent) { } }

    public class Object
    {
        public string name { get; set; }

        /// <summary>
        /// Unlike Unity, which destroys objects at the end of the frame, this removes the object at
        /// once and calls no OnDestroy; only a GameObject can be passed here.
        /// </summary>
        public static void Destroy(Object obj) => ((GameObject)obj).Remove();

        // One scene only: nothing is unloaded
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Unlike Unity, this clone leaves out the original's child objects, and it copies field
        /// values as references, so the original and the clone share one list field.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            var source = original as GameObject;
            var clone = new GameObject(source.name + "(Clone)");
            var copies = source.components.Where(c => c is not Transform).Select(component =>
            {
                var copy = (Component)Activator.CreateInstance(component.GetType());
                for (Type type = component.GetType(); type != typeof(Component); type = type.BaseType)
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!field.IsInitOnly && (field.IsPublic || field.IsDefined(typeof(SerializeField))))
                            field.SetValue(copy, field.GetValue(component));
                return copy;
            }).ToList();
            copies.ForEach(clone.Attach);
            return clone as T;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool destroyed;
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            Engine.objects.Add(this);
            Attach(transform = new Transform());
        }

        public bool activeInHierarchy => activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            Attach(component);
            return component;
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (activeInHierarchy) Wake(component);
        }

        static void Wake(Component component)
        {
            if (component is not MonoBehaviour behaviour) return;
            if (!behaviour.awake)
            {
                behaviour.awake = true;
                Engine.Call(behaviour, "Awake");
            }
            if (behaviour.gameObject.activeInHierarchy) Engine.Call(behaviour, "OnEnable");
        }

        /// <summary>
        /// Unlike Unity, deactivating an object calls no OnDisable, and activating an object that
        /// is already active calls OnEnable again.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value && activeInHierarchy) WakeAll(this);
        }

        static void WakeAll(GameObject gameObject)
        {
            gameObject.components.ToList().ForEach(Wake);
            gameObject.transform.children.ForEach(child => WakeAll(child.gameObject));
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        internal void Remove()
        {
            destroyed = true;
            Engine.objects.Remove(this);
            transform.parent?.children.Remove(transform);
            transform.children.ToList().ForEach(child => child.gameObject.Remove());
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>
        /// Unlike Unity, this Find matches only a direct child's name and takes no path such as
        /// a/b.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(child => child.gameObject.name == n);
    }

    public class Behaviour : Component { }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awake, started;

        public void Invoke(string methodName, float time) => Engine.invokes.Add((Engine.time + time, this, methodName));

        public void StartCoroutine(IEnumerator routine)
        {
            var running = new Engine.Routine { owner = this };
            running.stack.Push(routine);
            if (Engine.Advance(running)) Engine.routines.Add(running);
        }
    }

    // Not Unity's own: the player loop that the engine runs, on game time advanced by a fixed step
    public static class Engine
    {
        public const float step = 1f / 60;
        public static bool quit { get; internal set; }
        internal static float time;
        internal static int frame;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<(float at, MonoBehaviour behaviour, string method)> invokes = new List<(float, MonoBehaviour, string)>();
        internal static readonly List<Routine> routines = new List<Routine>();

        internal class Routine
        {
            public MonoBehaviour owner;
            public readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
            public float wakeAt;
            public int yieldFrame;
        }

        // A new scene: no objects, game time at zero
        public static void Reset()
        {
            objects.Clear();
            invokes.Clear();
            routines.Clear();
            time = frame = 0;
            quit = false;
        }

        public static void Run(float seconds)
        {
            for (int frames = (int)Math.Round(seconds / step); frames > 0 && !quit; frames--) Frame();
        }

        internal static IEnumerable<MonoBehaviour> Behaviours() =>
            objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<MonoBehaviour>()).ToList();

        static void Frame()
        {
            frame++;
            time = frame * step;
            foreach (MonoBehaviour behaviour in Behaviours())
            {
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    Call(behaviour, "Start");
                }
                if (behaviour.gameObject.activeInHierarchy) Call(behaviour, "Update");
            }
            foreach (var due in invokes.Where(i => i.at <= time + 1e-4f).ToList())
            {
                invokes.Remove(due);
                if (!due.behaviour.gameObject.destroyed) Call(due.behaviour, due.method);
            }
            // Unlike Unity, a coroutine keeps running when its object is deactivated; only
            // destroying the object ends it.
            foreach (Routine routine in routines.ToList())
                if (routine.owner.gameObject.destroyed) routines.Remove(routine);
                else if (frame > routine.yieldFrame && routine.wakeAt <= time + 1e-4f && !Advance(routine)) routines.Remove(routine);
        }

        // Runs a coroutine to its next yield; false once it has ended
        internal static bool Advance(Routine routine)
        {
            while (routine.stack.Count > 0)
            {
                bool moved;
                try { moved = routine.stack.Peek().MoveNext(); }
                catch (Exception e) { Debug.Log(e); return false; }
                if (!moved)
                {
                    routine.stack.Pop();
                    continue;
                }
                object current = routine.stack.Peek().Current;
                if (current is IEnumerator nested)
                {
                    routine.stack.Push(nested);
                    continue;
                }
                routine.yieldFrame = frame;
                routine.wakeAt = time + (current is WaitForSeconds wait ? wait.seconds : 0);
                return true;
            }
            return false;
        }

        // Sends a message to a behaviour, private methods included, as the engine does
        internal static void Call(MonoBehaviour behaviour, string method)
        {
            MethodInfo info = null;
            for (Type type = behaviour.GetType(); info == null && type != null; type = type.BaseType)
                info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
            try { info?.Invoke(behaviour, null); }
            catch (TargetInvocationException e) { Debug.Log(e.InnerException); }
        }
    }

    public static class Application
    {
        public static int targetFrameRate;

        public static void Quit()
        {
            foreach (MonoBehaviour behaviour in Engine.Behaviours()) Engine.Call(behaviour, "OnApplicationQuit");
            Engine.quit = true;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
    }

    public class TextAsset : Object
    {
        public string text { get; internal set; }
    }

    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            // Unlike Unity, which returns null for a missing asset, First throws here; any type
            // other than TextAsset is loaded as a VisualTreeAsset.
            string file = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Assets", "Resources"), path + ".*").First();
            string text = File.ReadAllText(file);
            Object asset = typeof(T) == typeof(TextAsset) ? new TextAsset { text = text } : new UIElements.VisualTreeAsset { uxml = text };
            asset.name = path;
            return (T)asset;
        }
    }

    public static class JsonUtility
    {
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { IncludeFields = true });
    }

    public static class Random
    {
        static readonly System.Random random = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) => random.Next(minInclusive, maxExclusive);
    }

    public record struct Color(float r, float g, float b, float a = 1)
    {
        public static Color white => new Color(1, 1, 1);
        public static Color green => new Color(0, 1, 0);
        public static Color red => new Color(1, 0, 0);
    }

    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        // No sound device here
        public void PlayOneShot(AudioClip clip) { }
    }
}
