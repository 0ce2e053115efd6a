// Stand-in for the Unity engine (not Unity itself): only the members that the scripts call.
// The scene is a list of GameObjects; nothing is drawn, coroutines run through to their end,
// web requests go through HttpClient (which honours http_proxy), and PlayerPrefs and the cache
// live in one data folder (setting UNITY_DATA_DIR, by default <temp>/LorbevanAR).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        static readonly List<GameObject> pending = new List<GameObject>();

        // Unity destroys at the end of the frame
        public static void Destroy(Object obj)
        {
            // Only GameObjects are queued and a component passed in is ignored, whereas Unity's
            // Destroy also removes a single component.
            if (obj is GameObject go && !pending.Contains(go)) pending.Add(go);
        }

        // The host's call: ends the frame, so the objects given to Destroy go
        public static void EndFrame()
        {
            foreach (var go in pending.ToList()) go.Remove();
            pending.Clear();
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            // Position and rotation are ignored, and a component passed as the original fails the
            // cast, unlike Unity, which places the clone and also accepts components.
            var copy = (original as GameObject).Copy(original.name + "(Clone)");
            copy.transform.SetParent(parent);
            return copy as T;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return GameObject.scene.Where(go => go.activeInHierarchy).SelectMany(go => go.components).OfType<T>().FirstOrDefault();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public virtual Component Copy() => (Component)MemberwiseClone();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Changing this is only a field write, whereas in Unity it also calls OnEnable or
        /// OnDisable.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        // Runs the routine through to its end; an exception ends this routine only
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            try
            {
                while (routine.MoveNext()) { }
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
            return new Coroutine();
        }

        // Routines here end before StartCoroutine returns, so none is left to stop
        public void StopAllCoroutines() { }

        public static void print(object message) => Debug.Log(message);
    }

    public class Coroutine { }

    public class GameObject : Object
    {
        public static readonly List<GameObject> scene = new List<GameObject>();
        public readonly List<Component> components = new List<Component>();
        public string tag = "Untagged";
        public bool activeSelf = true;

        // Every transform here is a RectTransform: the scene is a UI
        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            components.Add(new RectTransform { gameObject = this });
            scene.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// This only sets the flag, whereas Unity also calls OnEnable or OnDisable and any pending
        /// Awake.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            // Awake runs at once even on an inactive object, and OnEnable and Start are never
            // called. Unity waits for the object to become active before calling Awake, then calls
            // OnEnable and Start.
            Message(c, "Awake");
            return c;
        }

        /// <summary>
        /// This matches the whole name only, unlike Unity, which also accepts a path containing
        /// '/'.
        /// </summary>
        public static GameObject Find(string name) => scene.FirstOrDefault(go => go.name == name && go.activeInHierarchy);
        /// <summary>
        /// An undefined tag gives null in this stub, unlike Unity, which throws.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag) => scene.FirstOrDefault(go => go.tag == tag && go.activeInHierarchy);

        static void Message(Component c, string method) => c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);

        // A copy with its components and children
        internal GameObject Copy(string copyName)
        {
            var copy = new GameObject(copyName) { tag = tag, activeSelf = activeSelf };
            copy.components.Clear();
            foreach (var c in components)
            {
                var cc = c.Copy();
                cc.gameObject = copy;
                copy.components.Add(cc);
            }
            foreach (var child in transform.children) child.gameObject.Copy(child.gameObject.name).transform.SetParent(copy.transform);
            return copy;
        }

        internal void Remove()
        {
            foreach (var child in transform.children.ToList()) child.gameObject.Remove();
            transform.SetParent(null);
            scene.Remove(this);
            foreach (var c in components) Message(c, "OnDestroy");
        }
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// This matches direct children by name only, whereas Unity's Transform.Find also follows
        /// paths such as "a/b".
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(t => t.gameObject.name == n);

        public override Component Copy()
        {
            var copy = (Transform)base.Copy();
            copy.children = new List<Transform>();
            copy.parent = null;
            return copy;
        }

        public void SetParent(Transform p)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
    }

    public class Canvas : Behaviour { }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }

    // Ints kept in <data folder>/prefs, one "key=value" a line
    public static class PlayerPrefs
    {
        static string File => Path.Combine(Application.dataFolder, "prefs");

        static Dictionary<string, int> Read() => System.IO.File.Exists(File)
            ? System.IO.File.ReadAllLines(File).Select(l => l.Split('=')).ToDictionary(p => p[0], p => int.Parse(p[1]))
            : new Dictionary<string, int>();

        public static int GetInt(string key, int defaultValue) => Read().TryGetValue(key, out var v) ? v : defaultValue;

        /// <summary>
        /// Each call rewrites the file at once, whereas Unity writes preferences to disk on
        /// PlayerPrefs.Save or when the application quits.
        /// </summary>
        public static void SetInt(string key, int value)
        {
            var prefs = Read();
            prefs[key] = value;
            System.IO.File.WriteAllLines(File, prefs.Select(p => p.Key + "=" + p.Value));
        }
    }

    public static class Application
    {
        internal static string dataFolder => Directory.CreateDirectory(Environment.GetEnvironmentVariable("UNITY_DATA_DIR") ?? Path.Combine(Path.GetTempPath(), "LorbevanAR")).FullName;
        public static string temporaryCachePath => Directory.CreateDirectory(Path.Combine(dataFolder, "cache")).FullName;
    }

    public class Texture2D : Object
    {
        public int width, height;
        byte[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new byte[width * height * 4];
        }

        public bool LoadImage(byte[] data)
        {
            try
            {
                var image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                (width, height, pixels) = (image.Width, image.Height, image.Data);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public byte[] EncodeToPNG()
        {
            var stream = new MemoryStream();
            new ImageWriter().WritePng(pixels, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        /// <summary>
        /// The rect, pivot and pixelsPerUnit arguments are ignored and the sprite is the whole
        /// texture, whereas in Unity the rect selects the part of the texture to show.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture };
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) => (this.x, this.y, this.width, this.height) = (x, y, width, height);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) => (this.x, this.y) = (x, y);
        public static Vector2 zero => new Vector2(0, 0);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);
        public static Vector3 zero => new Vector3(0, 0, 0);
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct Quaternion
    {
        public static Quaternion identity => new Quaternion();
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) => (this.r, this.g, this.b, this.a) = (r, g, b, a);
        public static Color red => new Color(1, 0, 0, 1);
    }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text = "";
        public Color color = new Color(0.196f, 0.196f, 0.196f, 1);
    }

    public class Image : MonoBehaviour
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class Toggle : MonoBehaviour
    {
        public bool isOn = true;
    }

    public class Button : MonoBehaviour
    {
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        // A copy gets its own listeners
        public override Component Copy()
        {
            var copy = (Button)base.Copy();
            copy.onClick = new ButtonClickedEvent();
            return copy;
        }

        public class ButtonClickedEvent
        {
            readonly List<Action> listeners = new List<Action>();
            public void AddListener(Action call) => listeners.Add(call);
            public void Invoke() => listeners.ToList().ForEach(call => call());
        }
    }
}

namespace UnityEngine.Video
{
    public class VideoPlayer : Behaviour
    {
        public string url;
        public bool playOnAwake = true, isLooping;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// This only sets isPlaying and opens nothing from url, unlike Unity, which prepares and
        /// plays the source.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Pause() => isPlaying = false;
    }
}

namespace UnityEngine.Networking
{
    public class AsyncOperation { }

    public class DownloadHandler
    {
        public byte[] data;
        public string text => data == null ? null : Encoding.UTF8.GetString(data);
    }

    public class DownloadHandlerTexture : DownloadHandler
    {
        // The texture, or null when the answer is no image
        public static Texture2D GetContent(UnityWebRequest www)
        {
            var texture = new Texture2D(2, 2);
            return www.downloadHandler.data != null && texture.LoadImage(www.downloadHandler.data) ? texture : null;
        }
    }

    public class UnityWebRequest
    {
        public string url, error;
        public bool isNetworkError, isHttpError;
        public DownloadHandler downloadHandler = new DownloadHandler();
        HttpContent form;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest { url = uri };
        public static UnityWebRequest Post(string uri, Dictionary<string, string> formFields) => new UnityWebRequest { url = uri, form = new FormUrlEncodedContent(formFields) };

        // Completes before it returns
        public AsyncOperation SendWebRequest()
        {
            try
            {
                using var client = new HttpClient();
                var response = (form == null ? client.GetAsync(url) : client.PostAsync(url, form)).Result;
                downloadHandler.data = response.Content.ReadAsByteArrayAsync().Result;
                isHttpError = (int)response.StatusCode >= 400;
                if (isHttpError) error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
            }
            catch (Exception e)
            {
                isNetworkError = true;
                error = e.GetBaseException().Message;
            }
            return new AsyncOperation();
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new UnityWebRequest { url = uri, downloadHandler = new DownloadHandlerTexture() };
    }
}
