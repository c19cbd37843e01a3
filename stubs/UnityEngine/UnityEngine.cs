// Stand-in for the Unity engine, not Unity: only what the game's scripts call, and a frame loop that the host
// (example/, tests/) runs. How it behaves is set out in shared/PROJECT.md.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class Component
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class Transform : Component, IEnumerable
    {
        readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public Transform Find(string path)
        {
            Transform found = this;
            foreach (string name in path.Split('/'))
            {
                found = found?.children.Find(child => child.gameObject.name == name);
            }
            return found;
        }

        public Transform FindChild(string path) => Find(path);

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    public class GameObject
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        readonly List<Component> components = new List<Component>();

        public string name;
        public string tag = "Untagged";
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            scene.Add(this);
        }

        /// <summary>
        /// Only stores the flag here: behaviours on an inactive object still get Start, Update,
        /// Invoke and coroutines from FrameLoop. Unity stops them and calls OnDisable and OnEnable.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T GetComponent<T>() where T : class
        {
            foreach (Component component in components)
            {
                if (component is T found) return found;
            }
            return null;
        }

        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                FrameLoop.Awake(behaviour);
            }
            return component;
        }

        /// <summary>
        /// Returns the first object with the tag, inactive ones included, or null, with no check
        /// that the tag is defined. Unity skips inactive objects and throws for an undefined tag.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag) => scene.Find(go => go.tag == tag);

        /// <summary>
        /// Does nothing when no component has the method, whereas Unity's default logs an error for
        /// a message with no receiver.
        /// </summary>
        public void SendMessage(string methodName, object value)
        {
            foreach (Component component in components.ToArray())
            {
                component.GetType().GetMethod(methodName, FrameLoop.Members)?.Invoke(component, new[] { value });
            }
        }
    }

    public sealed class Coroutine
    {
        internal bool done;
    }

    public sealed class WaitForEndOfFrame
    {
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    class Routine
    {
        readonly IEnumerator body;
        internal readonly Coroutine handle = new Coroutine();
        internal bool stopped;
        object waitFor;
        float until;
        int steppedAt;

        internal Routine(IEnumerator body) => this.body = body;

        /// <summary>
        /// Any yielded value other than a Coroutine, WWW or WaitForSeconds resumes on the next
        /// frame, so WaitForEndOfFrame does too. Unity resumes it at the end of the same frame.
        /// WaitForSeconds here counts real time, where Unity counts scaled time.
        /// </summary>
        internal bool Ready => steppedAt < Time.frameCount && waitFor switch
        {
            Coroutine other => other.done,
            WWW www => www.isDone,
            _ => Time.realtimeSinceStartup >= until,
        };

        internal void Step()
        {
            steppedAt = Time.frameCount;
            try
            {
                if (stopped || !body.MoveNext())
                {
                    handle.done = true;
                    return;
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                handle.done = true;
                return;
            }
            waitFor = body.Current;
            until = waitFor is WaitForSeconds wait ? Time.realtimeSinceStartup + wait.seconds : 0f;
        }
    }

    public class MonoBehaviour : Component
    {
        internal readonly List<Routine> routines = new List<Routine>();
        internal readonly List<KeyValuePair<float, string>> invokes = new List<KeyValuePair<float, string>>();
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Routine started = new Routine(routine);
            routines.Add(started);
            started.Step();
            return started.handle;
        }

        public void StopAllCoroutines()
        {
            routines.ForEach(routine => routine.stopped = true);
            routines.Clear();
        }

        public void Invoke(string methodName, float time)
        {
            // The delay is measured in real time, unlike Unity's Invoke, which uses scaled time.
            invokes.Add(new KeyValuePair<float, string>(Time.realtimeSinceStartup + time, methodName));
        }
    }

    /// <summary>The player's frame loop, which the host runs: Start, Update, Invoke and the coroutines.</summary>
    public static class FrameLoop
    {
        internal const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        internal static bool quit;

        internal static void Awake(MonoBehaviour behaviour)
        {
            behaviours.Add(behaviour);
            Call(behaviour, "Awake");
        }

        /// <summary>Runs the action on the frame loop's thread, at the next frame.</summary>
        internal static void Post(Action action) => posted.Enqueue(action);

        static void Call(object target, string method)
        {
            try
            {
                target.GetType().GetMethod(method, Members, Type.EmptyTypes)?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }

        static void Frame()
        {
            while (posted.TryDequeue(out Action action))
            {
                try { action(); }
                catch (Exception e) { Debug.LogError(e.InnerException ?? e); }
            }
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    Call(behaviour, "Start");
                }
                Call(behaviour, "Update");
            }
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                foreach (KeyValuePair<float, string> invoke in behaviour.invokes.ToArray())
                {
                    if (Time.realtimeSinceStartup >= invoke.Key)
                    {
                        behaviour.invokes.Remove(invoke);
                        Call(behaviour, invoke.Value);
                    }
                }
                foreach (Routine routine in behaviour.routines.ToArray())
                {
                    if (!routine.stopped && routine.Ready) routine.Step();
                }
                behaviour.routines.RemoveAll(routine => routine.handle.done);
            }
            Time.frameCount++;
        }

        /// <summary>Runs frames, paced by Application.targetFrameRate, until Application.Quit or stop says so.</summary>
        public static void Run(Func<bool> stop)
        {
            while (!quit && !stop())
            {
                float begin = Time.realtimeSinceStartup;
                Frame();
                int rest = (int)((1f / Math.Max(Application.targetFrameRate, 1) - (Time.realtimeSinceStartup - begin)) * 1000);
                if (rest > 0) Thread.Sleep(rest);
            }
        }

        /// <summary>Ends the scene: OnDestroy for every behaviour, then nothing is left, as at a new start.</summary>
        public static void UnloadScene()
        {
            foreach (MonoBehaviour behaviour in behaviours)
            {
                Call(behaviour, "OnDestroy");
                behaviour.StopAllCoroutines();
            }
            behaviours.Clear();
            GameObject.scene.Clear();
            posted.Clear();
            quit = false;
        }
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    }

    public enum RuntimePlatform
    {
        IPhonePlayer,
        Android,
    }

    public enum NetworkReachability
    {
        NotReachable,
        ReachableViaCarrierDataNetwork,
        ReachableViaLocalAreaNetwork,
    }

    public static class Application
    {
        /// <summary>
        /// A fixed path here, where Unity's depends on the device and the app.
        /// </summary>
        public static string persistentDataPath => "/storage/emulated/0/Android/data/com.talletec.mu/files";

        /// <summary>The APK (a zip), set by the host.</summary>
        public static string dataPath { get; set; }

        /// <summary>
        /// Always Android in this stub.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.Android;

        /// <summary>The device's network, set by the host.</summary>
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;

        public static int targetFrameRate { get; set; } = 30;

        /// <summary>
        /// Only sets a flag, and FrameLoop.Run stops before the next frame. Unity ends the player.
        /// </summary>
        public static void Quit() => FrameLoop.quit = true;

        /// <summary>
        /// Only prints the URL, where Unity opens it.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("OpenURL: " + url);
    }

    public static class Screen
    {
        public static int sleepTimeout { get; set; }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    public static class Mathf
    {
        public static float Floor(float f) => (float)Math.Floor(f);
    }

    public static class Random
    {
        static readonly System.Random generator = new System.Random();
        public static int Range(int min, int max) => generator.Next(min, max);
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Held in memory for the process only and never written out, unlike Unity, which keeps
        /// them on disk. UnloadScene does not clear them.
        /// </summary>
        static readonly Dictionary<string, int> values = new Dictionary<string, int>();
        public static bool HasKey(string key) => values.ContainsKey(key);
        public static void DeleteKey(string key) => values.Remove(key);
        public static void SetInt(string key, int value) => values[key] = value;
    }

    /// <summary>The player's log, on standard error.</summary>
    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }

    /// <summary>
    /// A download: http(s):// through the network, file:// from disk, jar:file://APK!/entry out of the APK.
    /// </summary>
    public class WWW : IDisposable
    {
        class Request
        {
            internal volatile bool done;
            internal string error;
            internal byte[] bytes = new byte[0];
            internal long received;
            internal long expected;
            internal readonly CancellationTokenSource cancel = new CancellationTokenSource();
        }

        static readonly HttpClient client = new HttpClient();
        Request request;

        public WWW(string url) => InitWWW(url);

        public void InitWWW(string url)
        {
            request?.cancel.Cancel();
            Request started = new Request();
            request = started;
            Task.Run(() => Fetch(url, started));
        }

        static async Task Fetch(string url, Request request)
        {
            try
            {
                if (url.StartsWith("jar:file://"))
                {
                    string[] apkAndEntry = url.Substring("jar:file://".Length).Split("!/", 2);
                    using ZipArchive apk = ZipFile.OpenRead(apkAndEntry[0]);
                    ZipArchiveEntry entry = apk.GetEntry(apkAndEntry[1]) ?? throw new FileNotFoundException("not in the APK: " + apkAndEntry[1]);
                    using Stream stream = entry.Open();
                    MemoryStream copy = new MemoryStream();
                    stream.CopyTo(copy);
                    request.bytes = copy.ToArray();
                }
                else if (url.StartsWith("file://"))
                {
                    request.bytes = File.ReadAllBytes(new Uri(url).LocalPath);
                }
                else
                {
                    using HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, request.cancel.Token);
                    if (!response.IsSuccessStatusCode)
                    {
                        request.error = (int)response.StatusCode + " " + response.ReasonPhrase;
                        return;
                    }
                    request.expected = response.Content.Headers.ContentLength ?? 0;
                    using Stream stream = await response.Content.ReadAsStreamAsync(request.cancel.Token);
                    MemoryStream body = new MemoryStream();
                    byte[] buffer = new byte[16384];
                    int read;
                    while ((read = await stream.ReadAsync(buffer, request.cancel.Token)) > 0)
                    {
                        body.Write(buffer, 0, read);
                        request.received += read;
                    }
                    request.bytes = body.ToArray();
                }
                request.received = request.bytes.Length;
            }
            catch (Exception e)
            {
                request.error = e.Message;
            }
            finally
            {
                request.done = true;
            }
        }

        public bool isDone => request.done;
        public string error => request.done ? request.error : null;
        public byte[] bytes => request.done && request.error == null ? request.bytes : new byte[0];
        public string text => System.Text.Encoding.UTF8.GetString(bytes);
        public int bytesDownloaded => (int)request.received;

        public float progress => request.done ? 1f : request.expected > 0 ? (float)request.received / request.expected : 0f;

        public void Dispose() => request.cancel.Cancel();
    }
}
