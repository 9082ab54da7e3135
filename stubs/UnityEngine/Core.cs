// Stand-in for the Unity engine's objects, behaviours, player loop and small services.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspector : Attribute
    {
    }

    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>A component of type T on an object that is active in the hierarchy.</summary>
        public static T FindAnyObjectByType<T>() where T : Object => Engine.Active<T>().FirstOrDefault();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            All.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// This only flips the flag. Unity also sends OnEnable or OnDisable, which this stub never
        /// calls.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            // Awake is never called here, whereas Unity runs it as soon as a component is added to
            // an active object.
            var component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>Calls the method of that name on each behaviour here.</summary>
        public void SendMessage(string methodName, object value = null)
        {
            // An object with no matching method passes silently here, whereas Unity's SendMessage
            // by default logs an error when no receiver is found.
            foreach (var behaviour in components.OfType<MonoBehaviour>().ToList())
            {
                behaviour.Call(methodName, value);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>Looks at this object first, then its children depth first.</summary>
        public T GetComponentInChildren<T>() =>
            transform.children.Select(c => c.GetComponentInChildren<T>()).Prepend(GetComponent<T>()).FirstOrDefault(c => c != null);
    }

    /// <summary>A child's position follows its parent's; rotations are each object's own.</summary>
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;
        private Vector3 localPosition;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                // The local offset is kept, so the child's world position moves with the new
                // parent. Unity's parent setter keeps the world position instead.
                value?.children.Add(this);
            }
        }

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.position + localPosition;
            set => localPosition = parentTransform == null ? value : value - parentTransform.position;
        }

        public Quaternion rotation { get; set; }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value.x, value.y, value.z);
        }

        public Vector3 forward => rotation * Vector3.forward;

        public void LookAt(Transform target)
        {
            var d = target.position - position;
            var yaw = MathF.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            var pitch = -MathF.Atan2(d.y, MathF.Sqrt(d.x * d.x + d.z * d.z)) * Mathf.Rad2Deg;
            rotation = Quaternion.Euler(pitch, yaw, 0);
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        /// <summary>Messages are found by name, private ones too, and reach only behaviours active in the hierarchy.</summary>
        internal void Call(string methodName, object value = null)
        {
            var method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (gameObject.activeInHierarchy && method != null)
            {
                method.Invoke(this, method.GetParameters().Length == 0 ? null : new[] { value });
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { routine = routine };
            Engine.Coroutines.Add(coroutine);
            Engine.Advance(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => Engine.Coroutines.Remove(routine);
    }

    public sealed class Coroutine
    {
        internal IEnumerator routine;
        internal object waitFor;
        internal int frame;
        internal float until;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class WaitForFixedUpdate
    {
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    public class Camera : Component
    {
    }

    public class AudioClip : Object
    {
    }

    public class AudioSource : Component
    {
        /// <summary>The clips played, kept so the host can show them.</summary>
        public readonly List<AudioClip> played = new List<AudioClip>();

        public float volume { get; set; } = 1;

        public void PlayOneShot(AudioClip clip) => played.Add(clip);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// This is fixed at 20 ms whatever the wall clock does, whereas Unity measures each frame.
        /// </summary>
        public static float deltaTime => Engine.FrameTime;
        public static float fixedTime => time;
    }

    public static class Random
    {
        internal static readonly System.Random Source = new System.Random();

        /// <summary>From min up to, but not including, max.</summary>
        public static int Range(int min, int max) => Source.Next(min, max);
    }

    /// <summary>Keeps its keys in a file beside the program, written on Save and on quit.</summary>
    public static class PlayerPrefs
    {
        private static readonly string Path = System.IO.Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.json");
        private static Dictionary<string, string> keys = new Dictionary<string, string>();

        internal static void Load() =>
            keys = File.Exists(Path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path)) : new Dictionary<string, string>();

        public static void Save() => File.WriteAllText(Path, JsonSerializer.Serialize(keys));
        public static void DeleteAll() => keys.Clear();
        public static bool HasKey(string key) => keys.ContainsKey(key);
        public static void SetInt(string key, int value) => keys[key] = value.ToString();
        public static void SetFloat(string key, float value) => keys[key] = value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        public static void SetString(string key, string value) => keys[key] = value;
        public static int GetInt(string key) => keys.TryGetValue(key, out var v) ? int.Parse(v) : 0;
        public static string GetString(string key) => keys.GetValueOrDefault(key, "");

        public static float GetFloat(string key, float defaultValue) =>
            keys.TryGetValue(key, out var v) ? float.Parse(v, System.Globalization.CultureInfo.InvariantCulture) : defaultValue;
    }

    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };

        /// <summary>
        /// This serializes public fields and public properties and skips private [SerializeField]
        /// fields. Unity's JsonUtility takes public and [SerializeField] fields and no properties.
        /// </summary>
        public static string ToJson(object obj) => JsonSerializer.Serialize(obj, obj.GetType(), Options);
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
    }

    public enum CursorLockMode
    {
        None,
        Locked,
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }

    public static class Application
    {
        /// <summary>Saves the preferences and ends the host's loop.</summary>
        public static void Quit()
        {
            PlayerPrefs.Save();
            Engine.Quitting = true;
        }
    }

    public enum KeyCode
    {
        Return,
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();

        /// <summary>True for the one frame after the host pressed the key.</summary>
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
    }

    /// <summary>
    /// The player loop that the host drives: it loads a scene and runs 20 ms frames in Unity's order.
    /// </summary>
    public static class Engine
    {
        public const float FrameTime = 0.02f;
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        // Frames run so far; a coroutine resumes no sooner than the frame after it yielded.
        private static int frames;

        public static bool Quitting { get; internal set; }

        /// <summary>Empties the scene and restarts the clock; the preferences are read from their file again.</summary>
        public static void Reset()
        {
            GameObject.All.Clear();
            Coroutines.Clear();
            Input.Pressed.Clear();
            Time.time = 0;
            frames = 0;
            Quitting = false;
            Cursor.lockState = CursorLockMode.None;
            PlayerPrefs.Load();
        }

        public static void Press(KeyCode key) => Input.Pressed.Add(key);

        public static void Frame()
        {
            // Each frame runs Start, one FixedUpdate, physics, WaitForFixedUpdate coroutines,
            // Update, then the other coroutines. Awake, OnEnable and LateUpdate are never sent,
            // and FixedUpdate runs exactly once, whereas Unity runs as many fixed steps as elapsed
            // time needs.
            Time.time = (frames + 1) * FrameTime;
            foreach (var behaviour in Behaviours().Where(b => !b.started))
            {
                behaviour.started = true;
                behaviour.Call("Start");
            }
            Send("FixedUpdate");
            Physics.Step();
            Resume(c => c.waitFor is WaitForFixedUpdate);
            Send("Update");
            Resume(c => c.waitFor switch
            {
                WaitForFixedUpdate => false,
                WaitForSeconds => Time.time >= c.until,
                AsyncOperation operation => operation.isDone,
                _ => true,
            });
            Input.Pressed.Clear();
            frames++;
        }

        internal static void Advance(Coroutine coroutine)
        {
            if (!coroutine.routine.MoveNext())
            {
                Coroutines.Remove(coroutine);
                return;
            }
            coroutine.waitFor = coroutine.routine.Current;
            coroutine.frame = frames;
            coroutine.until = coroutine.waitFor is WaitForSeconds wait ? Time.time + wait.seconds : 0;
        }

        internal static IEnumerable<T> Active<T>() =>
            GameObject.All.Where(o => o.activeInHierarchy).SelectMany(o => o.components).OfType<T>().ToList();

        private static IEnumerable<MonoBehaviour> Behaviours() => Active<MonoBehaviour>();

        private static void Send(string message)
        {
            foreach (var behaviour in Behaviours())
            {
                behaviour.Call(message);
            }
        }

        private static void Resume(Func<Coroutine, bool> ready)
        {
            foreach (var coroutine in Coroutines.Where(c => c.frame < frames && ready(c)).ToList())
            {
                if (Coroutines.Contains(coroutine))
                {
                    Advance(coroutine);
                }
            }
        }
    }
}
