// Stand-in for the Unity engine: only the members that src/ and the example call. The host
// (example/Program.cs) registers the scenes it builds and calls Engine.Frame on one thread.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using UnityEngine.Events;

namespace UnityEngine
{
	public class Object
	{
		public string name;

		// Deep copy of a prefab's hierarchy and components.
		public static Object Instantiate(Object original)
		{
			return ((GameObject)original).Clone(null);
		}

		public static void Destroy(Object obj)
		{
			((GameObject)obj).transform.Detach();
		}
	}

	public class GameObject : Object
	{
		public bool activeSelf = true;
		public Transform transform;
		List<Component> m_Components = new List<Component>();

		public GameObject(string name)
		{
			this.name = name;
			transform = (Transform)AddComponent(typeof(Transform));
			Engine.roots.Add(this);
		}

		public bool activeInHierarchy {
			get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
		}

		public void SetActive(bool value) { activeSelf = value; }

		public Component AddComponent(Type type)
		{
			return Attach((Component)Activator.CreateInstance(type));
		}

		public T GetComponent<T>()
		{
			foreach (Component c in m_Components)
				if (c is T) return (T)(object)c;
			return default(T);
		}

		// Finds an active object by name, as Unity does.
		public static GameObject Find(string name)
		{
			foreach (GameObject root in Engine.roots.ToArray()) {
				GameObject found = root.FindActive(name);
				if (found != null) return found;
			}
			return null;
		}

		GameObject FindActive(string name)
		{
			if (!activeSelf) return null;
			if (this.name == name) return this;
			foreach (Transform child in transform) {
				GameObject found = child.gameObject.FindActive(name);
				if (found != null) return found;
			}
			return null;
		}

		Component Attach(Component c)
		{
			c.gameObject = this;
			m_Components.Add(c);
			if (c is MonoBehaviour) Engine.behaviours.Add((MonoBehaviour)c);
			return c;
		}

		internal GameObject Clone(Transform parent)
		{
			GameObject copy = new GameObject(parent == null ? name + "(Clone)" : name);
			copy.activeSelf = activeSelf;
			if (parent != null) copy.transform.SetParent(parent);
			foreach (Component c in m_Components)
				if (!(c is Transform)) copy.Attach(c.Copy());
			foreach (Transform child in transform) child.gameObject.Clone(copy.transform);
			return copy;
		}
	}

	public class Component : Object
	{
		public GameObject gameObject;
		public Transform transform { get { return gameObject.transform; } }
		public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
		internal virtual Component Copy() { return (Component)MemberwiseClone(); }
	}

	public struct Vector3 { public float x, y, z; }

	public class Transform : Component, IEnumerable
	{
		public Transform parent;
		public Vector3 eulerAngles;
		List<Transform> m_Children = new List<Transform>();

		public Transform Find(string name)
		{
			return m_Children.Find(t => t.gameObject.name == name);
		}

		public Transform GetChild(int index) { return m_Children[index]; }

		public IEnumerator GetEnumerator() { return m_Children.GetEnumerator(); }

		public void SetParent(Transform parent, bool worldPositionStays = true)
		{
			Detach();
			this.parent = parent;
			if (parent == null) Engine.roots.Add(gameObject);
			else parent.m_Children.Add(this);
		}

		internal void Detach()
		{
			if (parent != null) parent.m_Children.Remove(this);
			else Engine.roots.Remove(gameObject);
			parent = null;
		}

		public void Rotate(float x, float y, float z)
		{
			eulerAngles.x += x;
			eulerAngles.y += y;
			eulerAngles.z += z;
		}
	}

	public class Behaviour : Component { public bool enabled = true; }

	public class Canvas : Behaviour { }

	public class Animator : Behaviour
	{
		Dictionary<string, bool> m_Bools = new Dictionary<string, bool>();
		public void SetBool(string name, bool value) { m_Bools[name] = value; }
	}

	public struct Color
	{
		public float r, g, b, a;
		public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
	}

	public class Material : Object { public Color color = new Color(1, 1, 1, 1); }

	public class Renderer : Component { public Material material = new Material(); }

	public class Sprite : Object { }

	public class Texture2D : Object { }

	public class TextAsset : Object { public string text; }

	public class AssetBundle : Object { }

	public class MonoBehaviour : Behaviour
	{
		internal bool started;

		// Runs the routine to its first yield.
		public Coroutine StartCoroutine(IEnumerator routine)
		{
			Coroutine c = new Coroutine(routine, this);
			Engine.coroutines.Add(c);
			c.Step();
			return c;
		}

		public void StopCoroutine(IEnumerator routine)
		{
			foreach (Coroutine c in Engine.coroutines.ToArray())
				if (c.routine == routine) c.End();
		}

		public static void print(object message) { Debug.Log(message); }
	}

	public class YieldInstruction { }

	public class WaitForEndOfFrame : YieldInstruction { }

	public class WaitForSeconds : YieldInstruction
	{
		internal float seconds;
		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}

	public class Coroutine : YieldInstruction
	{
		internal IEnumerator routine;
		internal bool done;
		MonoBehaviour m_Owner;
		object m_Wait;
		int m_Frame;
		float m_Until;

		internal Coroutine(IEnumerator routine, MonoBehaviour owner) { this.routine = routine; m_Owner = owner; }

		internal void Step()
		{
			bool more = false;
			try {
				more = routine.MoveNext();
			} catch (Exception e) {
				Debug.Log(e);
			}
			if (!more) {
				End();
				return;
			}
			// A yielded IEnumerator runs as a nested coroutine.
			m_Wait = routine.Current is IEnumerator ? m_Owner.StartCoroutine((IEnumerator)routine.Current) : routine.Current;
			m_Frame = Time.frameCount;
			m_Until = Time.time + (m_Wait is WaitForSeconds ? ((WaitForSeconds)m_Wait).seconds : 0);
		}

		internal bool Ready(bool endOfFrame)
		{
			if (done) return false;
			if (m_Wait is WaitForEndOfFrame) return endOfFrame;
			if (endOfFrame) return false;
			if (m_Wait is Coroutine) return ((Coroutine)m_Wait).done;
			return Time.frameCount > m_Frame && Time.time >= m_Until;
		}

		internal void End()
		{
			done = true;
			Engine.coroutines.Remove(this);
		}
	}

	// The engine's loop, driven by the host.
	public static class Engine
	{
		public static string scene;
		public static List<GameObject> roots = new List<GameObject>();
		public static List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		public static Dictionary<string, Action> scenes = new Dictionary<string, Action>();
		internal static List<Coroutine> coroutines = new List<Coroutine>();
		internal static string next;
		static DateTime s_Last = DateTime.Now;

		// True while a coroutine runs or a behaviour waits for its Start.
		public static bool Busy {
			get { return coroutines.Count > 0 || behaviours.Exists(b => !b.started && b.gameObject.activeInHierarchy); }
		}

		public static void Frame()
		{
			DateTime now = DateTime.Now;
			Time.deltaTime = (float)(now - s_Last).TotalSeconds;
			Time.time += Time.deltaTime;
			Time.frameCount++;
			s_Last = now;
			foreach (MonoBehaviour b in behaviours.ToArray())
				if (!b.started && b.gameObject.activeInHierarchy) {
					b.started = true;
					Call(b, "Start");
				}
			foreach (MonoBehaviour b in behaviours.ToArray())
				if (b.enabled && b.gameObject.activeInHierarchy) Call(b, "Update");
			foreach (Coroutine c in coroutines.ToArray())
				if (c.Ready(false)) c.Step();
			foreach (Coroutine c in coroutines.ToArray())
				if (c.Ready(true)) c.Step();
			Input.down.Clear();
			if (next != null) Load();
		}

		// Replaces the objects by the named scene's, then calls every Awake.
		static void Load()
		{
			scene = next;
			next = null;
			roots.Clear();
			behaviours.Clear();
			coroutines.Clear();
			if (scenes.ContainsKey(scene)) scenes[scene]();
			foreach (MonoBehaviour b in behaviours.ToArray()) Call(b, "Awake");
		}

		static void Call(MonoBehaviour b, string method)
		{
			MethodInfo m = b.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			if (m == null) return;
			try {
				IEnumerator routine = m.Invoke(b, null) as IEnumerator;
				if (routine != null) b.StartCoroutine(routine);
			} catch (TargetInvocationException e) {
				Debug.Log(e.InnerException);
			}
		}
	}

	public static class Time
	{
		public static float deltaTime;
		internal static float time;
		internal static int frameCount;
	}

	public static class Input
	{
		internal static HashSet<string> down = new HashSet<string>();

		public static bool GetButtonDown(string buttonName) { return down.Contains(buttonName); }

		// The host presses a button for the next frame.
		public static void Press(string buttonName) { down.Add(buttonName); }
	}

	public static class Debug
	{
#if DEBUG
		public static bool isDebugBuild = true;
#else
		public static bool isDebugBuild = false;
#endif

		public static void Log(object message) { Console.Error.WriteLine(message); }
	}

	public enum SystemLanguage { English, Portuguese, Spanish, Unknown }

	public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

	public static class Application
	{
		public static string persistentDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "vrplayer");

		// The machine's language, from LANG.
		public static SystemLanguage systemLanguage {
			get {
				string lang = Environment.GetEnvironmentVariable("LANG") ?? "";
				return lang.StartsWith("en") ? SystemLanguage.English : lang.StartsWith("pt") ? SystemLanguage.Portuguese
					: lang.StartsWith("es") ? SystemLanguage.Spanish : SystemLanguage.Unknown;
			}
		}

		// MOBILE_DATA=1 stands for a phone on mobile data.
		public static NetworkReachability internetReachability {
			get {
				return Environment.GetEnvironmentVariable("MOBILE_DATA") == "1"
					? NetworkReachability.ReachableViaCarrierDataNetwork : NetworkReachability.ReachableViaLocalAreaNetwork;
			}
		}

		public static void LoadLevel(string name) { SceneManagement.SceneManager.LoadScene(name); }
	}

	// Kept in a file under persistentDataPath.
	public static class PlayerPrefs
	{
		static Dictionary<string, string> s_Prefs;

		static string FilePath { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"); } }

		static Dictionary<string, string> Prefs {
			get {
				if (s_Prefs == null)
					s_Prefs = File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
						: new Dictionary<string, string>();
				return s_Prefs;
			}
		}

		public static void SetString(string key, string value) { Prefs[key] = value; }

		public static string GetString(string key) { return Prefs.ContainsKey(key) ? Prefs[key] : ""; }

		public static void Save()
		{
			Directory.CreateDirectory(Application.persistentDataPath);
			File.WriteAllText(FilePath, JsonSerializer.Serialize(Prefs));
		}
	}

	// Text assets from the Resources folder beside the binaries.
	public static class Resources
	{
		public static Object Load(string path)
		{
			string dir = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path));
			string[] files = Directory.Exists(dir) ? Directory.GetFiles(dir, Path.GetFileName(path) + ".*") : new string[0];
			return files.Length == 0 ? null : new TextAsset { name = path, text = File.ReadAllText(files[0]) };
		}
	}

	public enum ScreenOrientation { Portrait, LandscapeLeft }

	public static class SleepTimeout
	{
		public const int NeverSleep = -1;
		public const int SystemSetting = -2;
	}

	public static class Screen
	{
		public static ScreenOrientation orientation;
		public static int sleepTimeout;
	}

	// No cache is kept: bundles are read from their files.
	public static class Caching
	{
		public static bool CleanCache() { return true; }
	}

	public static class Mathf
	{
		public static float Clamp(float value, float min, float max) { return Math.Max(min, Math.Min(max, value)); }
	}

	public class UnityException : Exception { }

	public enum ConnectionTesterStatus { Error, PublicIPIsConnectable }

	public static class Network
	{
		public static string connectionTesterIP;

		// Error when the tester's address (a URL) can't be reached.
		public static ConnectionTesterStatus TestConnection()
		{
			try {
				Uri uri = new Uri(connectionTesterIP);
				new System.Net.Sockets.TcpClient(uri.Host, uri.Port).Dispose();
				return ConnectionTesterStatus.PublicIPIsConnectable;
			} catch (Exception) {
				return ConnectionTesterStatus.Error;
			}
		}
	}

	// Reads a file:// URL at once.
	public class WWW
	{
		public bool isDone = true;
		byte[] m_Bytes;
		string m_Name;

		public WWW(string url)
		{
			string path = "/" + url.Substring("file://".Length).TrimStart('/');
			m_Name = Path.GetFileName(path);
			if (File.Exists(path)) m_Bytes = File.ReadAllBytes(path);
		}

		public Texture2D texture { get { return m_Bytes == null ? null : new Texture2D { name = m_Name }; } }

		public AssetBundle assetBundle { get { return m_Bytes == null ? null : new AssetBundle { name = m_Name }; } }

		public static WWW LoadFromCacheOrDownload(string url, int version)
		{
			Debug.Log("Loading asset bundle " + url);
			return new WWW(url);
		}
	}
}

namespace UnityEngine.Events
{
	public delegate void UnityAction();

	public class UnityEvent
	{
		UnityAction m_Calls;
		public void AddListener(UnityAction call) { m_Calls += call; }
		public void Invoke() { if (m_Calls != null) m_Calls(); }
	}
}

namespace UnityEngine.UI
{
	public class Text : Behaviour { public string text = ""; }

	public class Image : Behaviour
	{
		public Sprite sprite;
		public float fillAmount = 1;
	}

	public class RawImage : Behaviour
	{
		public Texture2D texture;
		public Color color = new Color(1, 1, 1, 1);
	}

	public class Button : Behaviour
	{
		public class ButtonClickedEvent : UnityEvent { }

		public ButtonClickedEvent onClick = new ButtonClickedEvent();

		// Each copy gets its own click event.
		internal override Component Copy()
		{
			Button copy = (Button)base.Copy();
			copy.onClick = new ButtonClickedEvent();
			return copy;
		}
	}
}

namespace UnityEngine.SceneManagement
{
	public enum LoadSceneMode { Single, Additive }

	// The named scene replaces the current one at the end of the frame.
	public static class SceneManager
	{
		public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) { Engine.next = sceneName; }

		public static void LoadSceneAsync(string sceneName, LoadSceneMode mode) { Engine.next = sceneName; }
	}
}

namespace UnityEngine.VR
{
	public static class VRSettings
	{
		public static bool enabled;
	}
}
