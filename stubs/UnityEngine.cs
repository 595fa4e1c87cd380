// Stand-in of the Unity engine: only what the ad scripts and the other stand-ins call, so that they
// build and run outside Unity. Player is the stand-in's own: the host runs frames through it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using AppodealAds.Unity.Api;

namespace UnityEngine
{
#pragma warning disable 660, 661
    public class Object
    {
        internal bool destroyed;

        private static bool Alive(Object obj)
        {
            return !ReferenceEquals(obj, null) && !obj.destroyed;
        }

        /// <summary>
        /// A destroyed object equals null, as in Unity.
        /// </summary>
        public static bool operator ==(Object a, Object b)
        {
            return !(Alive(a) || Alive(b)) || ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Destroys at once and runs OnDestroy inside this call, where Unity waits until the end of
        /// the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj != null)
            {
                obj.OnDestroyed();
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            Destroy(obj);
        }

        /// <summary>
        /// Takes only a GameObject: given a component, this stub throws InvalidCastException, where
        /// Unity keeps the component's GameObject.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            ((GameObject)target).keep = true;
        }

        internal virtual void OnDestroyed()
        {
            destroyed = true;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool keep;
        public string name;
        public string tag = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            all.Add(this);
        }

        /// <summary>
        /// Sends only Awake, where Unity also calls OnEnable on the new component.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            component.gameObject = this;
            components.Add(component);
            component.Send("Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return components.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// A tag that no object has gives null, and an undefined tag does not throw here, unlike
        /// Unity.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag)
        {
            return all.FirstOrDefault(g => g.tag == tag);
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            all.Remove(this);
            foreach (var component in components.ToList())
            {
                Destroy(component);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        /// <summary>
        /// Calls the message method of that name, private or public, when the component has one.
        /// </summary>
        internal void Send(string message, params object[] args)
        {
            var method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null)
            {
                method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, args, null);
            }
        }

        internal override void OnDestroyed()
        {
            Send("OnDestroy");
            base.OnDestroyed();
            gameObject.components.Remove(this);
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        /// <summary>
        /// Returns nothing in this stub, where Unity returns a Coroutine.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            Player.Step(this, routine);
        }
    }

    public class ScriptableObject : Object
    {
    }

    public class HideInInspector : Attribute
    {
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }

    public static class Time
    {
        /// <summary>
        /// A writable field here, set by Player.Frame, where Unity's is a read-only property.
        /// </summary>
        public static float deltaTime;
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public static class Application
    {
        public static string persistentDataPath = "";
        public static string bundleIdentifier = "";
        public static int loadedLevel;
        private static bool quitCancelled;

        /// <summary>
        /// Destroys the objects not kept with DontDestroyOnLoad, then tells the rest.
        /// </summary>
        public static void LoadLevel(int level)
        {
            // No scene is loaded: the number is only stored and passed to OnLevelWasLoaded.
            foreach (var gameObject in GameObject.all.Where(g => !g.keep).ToList())
            {
                Object.Destroy(gameObject);
            }
            loadedLevel = level;
            Player.SendAll("OnLevelWasLoaded", level);
        }

        public static void Quit()
        {
            quitCancelled = false;
            Player.SendAll("OnApplicationQuit");
            if (!quitCancelled)
            {
                Player.End();
            }
        }

        public static void CancelQuit()
        {
            quitCancelled = true;
        }
    }

    /// <summary>
    /// Kept in one file in persistentDataPath, so that a later run sees what an earlier one stored.
    /// </summary>
    public static class PlayerPrefs
    {
        private static string FilePath
        {
            get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt"); }
        }

        private static Dictionary<string, int> Read()
        {
            if (!File.Exists(FilePath))
            {
                return new Dictionary<string, int>();
            }
            return File.ReadAllLines(FilePath).Select(l => l.Split('=')).ToDictionary(p => p[0], p => int.Parse(p[1]));
        }

        public static int GetInt(string key, int defaultValue)
        {
            int value;
            return Read().TryGetValue(key, out value) ? value : defaultValue;
        }

        /// <summary>
        /// Writes the file on every call, where Unity keeps changes in memory until
        /// PlayerPrefs.Save or quitting.
        /// </summary>
        public static void SetInt(string key, int value)
        {
            var prefs = Read();
            prefs[key] = value;
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllLines(FilePath, prefs.Select(p => p.Key + "=" + p.Value));
        }
    }

    /// <summary>
    /// Loads the asset Resources/PATH.json beside the program: a JSON object whose "script" names
    /// the asset's class and whose other members set its fields.
    /// </summary>
    public static class Resources
    {
        internal static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        public static Object Load(string path)
        {
            Object asset;
            if (!loaded.TryGetValue(path, out asset))
            {
                string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".json");
                if (!File.Exists(file))
                {
                    return null;
                }
                string json = File.ReadAllText(file);
                string script = JsonDocument.Parse(json).RootElement.GetProperty("script").GetString();
                var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(script)).First(t => t != null);
                asset = (Object)JsonSerializer.Deserialize(json, type, new JsonSerializerOptions { IncludeFields = true });
                loaded[path] = asset;
            }
            return asset;
        }
    }

    /// <summary>
    /// Fetches the url over HTTP in the background. WWW_REDIRECT, "FROM TO", fetches a url that
    /// starts with FROM from TO instead.
    /// </summary>
    public class WWW
    {
        private static readonly HttpClient client = new HttpClient();
        private volatile bool done;
        public readonly string url;
        public float progress;
        public string error;
        public byte[] bytes = new byte[0];

        public WWW(string url)
        {
            this.url = url;
            var redirect = (Environment.GetEnvironmentVariable("WWW_REDIRECT") ?? "").Split(' ');
            Task.Run(() => Fetch(redirect.Length == 2 && url.StartsWith(redirect[0]) ? redirect[1] + url.Substring(redirect[0].Length) : url));
        }

        public bool isDone
        {
            get { return done; }
        }

        public string text
        {
            get { return Encoding.UTF8.GetString(bytes); }
        }

        private async Task Fetch(string address)
        {
            try
            {
                using (var response = await client.GetAsync(address, HttpCompletionOption.ResponseHeadersRead))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        error = (int)response.StatusCode + " " + response.ReasonPhrase;
                    }
                    var body = new MemoryStream();
                    var stream = await response.Content.ReadAsStreamAsync();
                    var buffer = new byte[8192];
                    int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        body.Write(buffer, 0, read);
                        progress = (float)body.Length / (response.Content.Headers.ContentLength ?? body.Length);
                    }
                    bytes = body.ToArray();
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            progress = 1;
            done = true;
        }

        public static string EscapeURL(string s)
        {
            return System.Net.WebUtility.UrlEncode(s);
        }
    }

    /// <summary>
    /// Stand-in only: the host plays the engine through it. Frame runs one frame, Ended tells that
    /// the player has ended, and Reset begins a new player as a new run of the program would.
    /// </summary>
    public static class Player
    {
        private static float time;
        private static List<Action> later = new List<Action>();
        private static readonly List<(MonoBehaviour owner, IEnumerator body, Func<bool> ready)> routines = new List<(MonoBehaviour, IEnumerator, Func<bool>)>();

        public static bool Ended { get; private set; }

        /// <summary>
        /// Answers what the stand-ins were asked before, starts and updates the components, then
        /// resumes the coroutines whose wait is over.
        /// </summary>
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            time += deltaTime;
            var answers = later;
            later = new List<Action>();
            answers.ForEach(answer => answer());
            foreach (var behaviour in Behaviours().Where(b => b != null && !b.started))
            {
                behaviour.started = true;
                behaviour.Send("Start");
            }
            SendAll("Update");
            foreach (var routine in routines.ToList())
            {
                if (routine.owner != null && routine.ready())
                {
                    routines.Remove(routine);
                    Step(routine.owner, routine.body);
                }
            }
            routines.RemoveAll(routine => routine.owner == null);
        }

        public static void Reset()
        {
            End();
            Ended = false;
            time = 0;
            later.Clear();
            routines.Clear();
            Resources.loaded.Clear();
            Application.loadedLevel = 0;
            Appodeal.Reset();
            UnityAdsHelper.Reset();
            AdScreen.Reset();
        }

        /// <summary>
        /// Runs the action on the next frame, as a network answers a request.
        /// </summary>
        internal static void Later(Action action)
        {
            later.Add(action);
        }

        internal static void End()
        {
            Ended = true;
            foreach (var gameObject in GameObject.all.ToList())
            {
                Object.Destroy(gameObject);
            }
        }

        internal static void SendAll(string message, params object[] args)
        {
            foreach (var behaviour in Behaviours())
            {
                if (behaviour != null)
                {
                    behaviour.Send(message, args);
                }
            }
        }

        private static List<MonoBehaviour> Behaviours()
        {
            return GameObject.all.SelectMany(g => g.components).OfType<MonoBehaviour>().ToList();
        }

        /// <summary>
        /// Runs the coroutine to its next yield: null waits a frame, WaitForSeconds that much game
        /// time, and a WWW until it is done.
        /// </summary>
        internal static void Step(MonoBehaviour owner, IEnumerator body)
        {
            if (!body.MoveNext())
            {
                return;
            }
            Func<bool> ready = () => true;
            var wait = body.Current as WaitForSeconds;
            var www = body.Current as WWW;
            if (wait != null)
            {
                float at = time + wait.seconds;
                ready = () => time >= at;
            }
            else if (www != null)
            {
                ready = () => www.isDone;
            }
            routines.Add((owner, body, ready));
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text = "";
    }
}
