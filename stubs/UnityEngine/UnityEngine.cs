// Stand-in for the Unity engine (UnityEngine.dll), not the engine itself: only the members that the plugin, the other
// stand-ins and the host call. Objects live until destroyed; Engine.Frame runs the engine's life cycle (Start, Update,
// coroutines, delayed destroys) and Engine.UnloadScene ends a scene. Nothing is rendered or heard.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, destroyed objects drop out of the Live table at once, so FindObjectsOfType and
    /// FindObjectFromInstanceID stop returning them immediately.
    /// </summary>
    public class Object
    {
        private static int _lastId;
        private static readonly SortedDictionary<int, Object> Live = new();
        private int _id;
        private bool _destroyed;

        public virtual string name { get; set; }

        public Object() => Register();

        private protected void Register()
        {
            _id = ++_lastId;
            _destroyed = false;
            Live[_id] = this;
        }

        public int GetInstanceID() => _id;

        public static Object FindObjectFromInstanceID(int instanceID) => Live.GetValueOrDefault(instanceID);

        public static T[] FindObjectsOfType<T>() where T : Object => Live.Values.OfType<T>().ToArray();

        // As in the engine, a destroyed object equals null.
        public static bool operator ==(Object x, Object y) =>
            x is null || x._destroyed ? y is null || y._destroyed : ReferenceEquals(x, y);

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static void Destroy(Object obj, float t = 0f)
        {
            // Unlike Unity, where Destroy without a delay still takes effect only after the
            // current frame's updates, a zero or negative delay destroys at once here, so the
            // object already equals null on the next line.
            if (t > 0f) Engine.DestroyLater(obj, t);
            else obj.DestroyNow();
        }

        public static void DontDestroyOnLoad(Object target) =>
            ((target as Component)?.gameObject ?? (GameObject)target).KeepOnLoad = true;

        /// <summary>
        /// The parent argument is ignored in this stub: the copy keeps the original's position and
        /// rotation and is not placed under parent, whereas Unity makes it a child of that
        /// transform.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent) =>
            Instantiate(original, original.transform.position, original.transform.rotation);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = new GameObject(original.name + "(Clone)");
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            // Only the original's own components are copied, each as a shallow memberwise clone
            // that still shares any referenced objects with the original; Unity clones the whole
            // hierarchy and remaps references inside it.
            foreach (var component in original.Components)
            {
                var clone = (Component)component.MemberwiseClone();
                clone.Register();
                copy.Attach(clone);
            }
            return copy;
        }

        internal void DestroyNow()
        {
            if (_destroyed) return;
            _destroyed = true;
            Live.Remove(_id);
            OnDestroyed();
        }

        private protected virtual void OnDestroyed() { }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        internal bool KeepOnLoad;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            Attach(component);
            return component;
        }

        /// <summary>
        /// The Transform is kept outside Components, so GetComponent&lt;Transform&gt;() gives null
        /// and GetComponents&lt;Component&gt;() leaves it out here, while Unity returns it in both.
        /// </summary>
        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();

        internal void Attach(Component component)
        {
            component.gameObject = this;
            if (component is MonoBehaviour behaviour) behaviour.Started = false;
            Components.Add(component);
            Engine.Call(component, "Awake");
            Engine.Call(component, "OnEnable");
        }

        private protected override void OnDestroyed()
        {
            foreach (var component in Components.ToArray()) component.DestroyNow();
            transform.DestroyNow();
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

        private protected override void OnDestroyed()
        {
            gameObject?.Components.Remove(this);
            Engine.Call(this, "OnDestroy");
        }
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
    }

    public class MonoBehaviour : Component
    {
        internal bool Started;

        public void StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public class Collider : Component { }

    /// <summary>The host's hold on the engine: it runs the frames and ends the scene.</summary>
    public static class Engine
    {
        private static readonly List<(MonoBehaviour Owner, Stack<IEnumerator> Stack)> Routines = new();
        private static readonly List<(Object Target, float Time)> Doomed = new();

        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            MonoBehaviour[] fresh;
            while ((fresh = Object.FindObjectsOfType<MonoBehaviour>().Where(b => !b.Started).ToArray()).Length > 0)
                foreach (var behaviour in fresh.Where(b => b != null))
                {
                    behaviour.Started = true;
                    Call(behaviour, "Start");
                }

            foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>().Where(b => b != null))
                Call(behaviour, "Update");
            foreach (var routine in Routines.ToArray())
                if (!Step(routine)) Routines.Remove(routine);
            foreach (var doomed in Doomed.Where(d => d.Time <= Time.time).ToArray())
            {
                Doomed.Remove(doomed);
                doomed.Target.DestroyNow();
            }
        }

        /// <summary>Destroys every GameObject that is not marked DontDestroyOnLoad, as leaving a scene does.</summary>
        public static void UnloadScene()
        {
            foreach (var gameObject in Object.FindObjectsOfType<GameObject>())
                if (!gameObject.KeepOnLoad) gameObject.DestroyNow();
        }

        internal static void DestroyLater(Object target, float t) => Doomed.Add((target, Time.time + t));

        internal static void StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = (owner, new Stack<IEnumerator>(new[] { routine }));
            if (Step(coroutine)) Routines.Add(coroutine);
        }

        // Runs to the next yield of null or WaitForEndOfFrame; a yielded IEnumerator runs to its end first.
        private static bool Step((MonoBehaviour Owner, Stack<IEnumerator> Stack) routine)
        {
            while (routine.Owner != null && routine.Stack.TryPeek(out var top))
            {
                if (!top.MoveNext()) routine.Stack.Pop();
                else if (top.Current is IEnumerator inner) routine.Stack.Push(inner);
                else return true;
            }
            return false;
        }

        internal static void Call(Object target, string message)
        {
            if (target is not MonoBehaviour) return;
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message,
                    BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    Type.EmptyTypes);
                if (method == null) continue;
                method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public class WaitForEndOfFrame { }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => default;
        public static Vector3 down => new(0f, -1f, 0f);

        public override string ToString() => $"({x}, {y}, {z})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public static Quaternion identity => new() { w = 1f };
    }

    public static class Random
    {
        private static readonly System.Random Source = new();

        public static int Range(int minInclusive, int maxExclusive) => Source.Next(minInclusive, maxExclusive);
    }

    public class AudioClip : Object
    {
        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, length = (float)lengthSamples / frequency };
    }

    public enum AudioType { WAV = 20 }

    /// <summary>Plays nothing aloud: a clip counts as playing until its length has passed in frame time.</summary>
    public class AudioSource : Component
    {
        public AudioClip clip;
        public float volume = 1f;
        private float _startTime = float.NegativeInfinity;

        public bool isPlaying => clip != null && Time.time - _startTime < clip.length;

        public void Play() => _startTime = Time.time;
    }

    public class Animator : Component
    {
        private readonly Dictionary<int, bool> _bools = new();

        /// <summary>
        /// string.GetHashCode is randomized per process in modern .NET, so this id differs between
        /// runs, unlike Unity's hash, which stays the same; it is consistent only within one run.
        /// </summary>
        public static int StringToHash(string name) => name.GetHashCode();

        public void SetBool(int id, bool value) => _bools[id] = value;

        public bool GetBool(int id) => _bools.GetValueOrDefault(id);
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute { }

    public static class SystemClock
    {
        public static DateTime now => DateTime.UtcNow;

        public static long ToUnixTimeMilliseconds(DateTime date) => new DateTimeOffset(date).ToUnixTimeMilliseconds();
    }
}

namespace UnityEngine.Networking
{
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(Uri uri, AudioType audioType) => new(uri);
    }

    /// <summary>Reads local files only, at once; a WAV file becomes a clip whose length comes from its header.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private readonly Uri _uri;
        internal AudioClip Clip;

        internal UnityWebRequest(Uri uri) => _uri = uri;

        public Result result { get; private set; }
        public string error { get; private set; }

        /// <summary>
        /// The file is read synchronously and only through its local path, so the request is
        /// already finished when this returns; Unity sends the request asynchronously and also
        /// fetches remote URLs.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                Clip = ReadWav(File.ReadAllBytes(_uri.LocalPath));
                result = Result.Success;
            }
            catch (Exception e)
            {
                result = e is InvalidDataException ? Result.DataProcessingError : Result.ConnectionError;
                error = e.Message;
            }
            return new UnityWebRequestAsyncOperation();
        }

        private static AudioClip ReadWav(byte[] bytes)
        {
            if (bytes.Length < 12 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" ||
                Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE")
                throw new InvalidDataException("Not a WAV file");
            int channels = 0, frequency = 0, blockAlign = 0;
            for (var at = 12; at + 8 <= bytes.Length; at += 8 + BitConverter.ToInt32(bytes, at + 4))
            {
                var chunk = Encoding.ASCII.GetString(bytes, at, 4);
                if (chunk == "fmt ")
                {
                    channels = BitConverter.ToInt16(bytes, at + 10);
                    frequency = BitConverter.ToInt32(bytes, at + 12);
                    blockAlign = BitConverter.ToInt16(bytes, at + 20);
                }
                else if (chunk == "data" && blockAlign > 0)
                    return AudioClip.Create("", BitConverter.ToInt32(bytes, at + 4) / blockAlign, channels, frequency, false);
            }
            throw new InvalidDataException("WAV file without fmt or data chunk");
        }

        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation
    {
        public bool isDone => true;
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.Clip;
    }
}
