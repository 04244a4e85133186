// Stand-in for the Unity engine (UnityEngine): objects with Unity's null semantics, one scene,
// sphere colliders for physics, a camera looking down +z, and an immediate-mode GUI that records
// the labels drawn in a frame. Only the members the plug-in and the other stand-ins use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
	public class Object : Il2CppObjectBase
	{
		private static readonly List<Object> Live = new();
		private bool _destroyed;
		public Object() : this(IntPtr.Zero) { }
		public Object(IntPtr pointer) : base(pointer) => Live.Add(this);
		public virtual string name { get; set; }

		private static bool IsNull(Object o) => o is null || o._destroyed;
		public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
		public static bool operator !=(Object a, Object b) => !(a == b);

		/// <summary>
		/// Takes effect at once, so the object equals null right after the call, where Unity delays
		/// destruction until the end of the frame.
		/// </summary>
		public static void Destroy(Object o)
		{
			if (o is GameObject go)
			{
				foreach (Component c in go.Components.ToList()) Destroy(c);
				foreach (Transform child in go.transform.Children.ToList()) Destroy(child.gameObject);
				go.transform.SetParent(null);
			}
			o._destroyed = true;
			Live.Remove(o);
		}

		/// <summary>
		/// Does nothing here, where Unity moves the object to its own scene so that loading a scene
		/// keeps it.
		/// </summary>
		public static void DontDestroyOnLoad(Object o) { }

		public static T[] FindObjectsOfType<T>() where T : Object =>
			Live.OfType<T>().Where(o => o is Component c ? c.gameObject.activeInHierarchy : o is not GameObject g || g.activeInHierarchy).ToArray();

		public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

		internal static T[] All<T>() => Live.OfType<T>().ToArray();
	}

	public sealed class GameObject : Object
	{
		internal readonly List<Component> Components = new();
		private bool _active = true;
		public GameObject(string name) { this.name = name; transform = new Transform(); Attach(transform); }
		public Transform transform { get; }
		public int layer;
		/// <summary>
		/// Every object reports the default scene, and IsValid is always true here, while Unity's
		/// default Scene is not valid.
		/// </summary>
		public SceneManagement.Scene scene => default;
		public bool activeSelf => _active;
		public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
		/// <summary>
		/// Only flips the flag, with none of the OnEnable or OnDisable calls Unity makes.
		/// </summary>
		public void SetActive(bool value) => _active = value;

		private void Attach(Component c) { c.gameObject = this; Components.Add(c); }

		/// <summary>
		/// Builds the component without the Awake, OnEnable or Start calls Unity runs for a new
		/// MonoBehaviour.
		/// </summary>
		public T AddComponent<T>() where T : Component
		{
			var withPointer = typeof(T).GetConstructor([typeof(IntPtr)]);
			T c = withPointer != null ? (T)withPointer.Invoke([IntPtr.Zero]) : Activator.CreateInstance<T>();
			Attach(c);
			return c;
		}

		public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

		public T GetComponentInChildren<T>(bool includeInactive)
		{
			if (!includeInactive && !activeInHierarchy) return default;
			T own = GetComponent<T>();
			return own != null ? own : transform.Children.Select(c => c.gameObject.GetComponentInChildren<T>(includeInactive)).FirstOrDefault(c => c != null);
		}
	}

	public class Component : Object
	{
		public Component() { }
		public Component(IntPtr pointer) : base(pointer) { }
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;
		public override string name { get => gameObject.name; set => gameObject.name = value; }
		public T GetComponent<T>() => gameObject.GetComponent<T>();
		public T GetComponentInParent<T>()
		{
			for (Transform t = transform; t != null; t = t.parent)
			{
				T c = t.gameObject.GetComponent<T>();
				if (c != null) return c;
			}
			return default;
		}
	}

	public sealed class Transform : Component
	{
		internal readonly List<Transform> Children = new();
		public Vector3 position;
		public Transform parent { get; private set; }
		public Transform root => parent == null ? this : parent.root;
		public void SetParent(Transform p)
		{
			parent?.Children.Remove(this);
			parent = p;
			p?.Children.Add(this);
		}
	}

	public class Behaviour : Component
	{
		public Behaviour() { }
		public Behaviour(IntPtr pointer) : base(pointer) { }
		public bool enabled = true;
		public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
	}

	public class MonoBehaviour : Behaviour
	{
		public MonoBehaviour() { }
		public MonoBehaviour(IntPtr pointer) : base(pointer) { }
		public int RunningCoroutines;
		/// <summary>
		/// Only resets the counter, where Unity stops the running coroutines.
		/// </summary>
		public void StopAllCoroutines() => RunningCoroutines = 0;
	}

	/// <summary>A sphere around its transform's position.</summary>
	public class Collider : Component
	{
		public float radius = 0.5f;
		public bool isTrigger;
	}

	public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

	public struct LayerMask { public int value; }

	public struct Ray
	{
		public Vector3 origin, direction;
		public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
	}

	public struct RaycastHit
	{
		public float distance;
		public Vector3 point;
		public Collider collider;
	}

	public static class Physics
	{
		private static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction triggers) =>
			Object.All<Collider>().Where(c => c.gameObject.activeInHierarchy && (mask & (1 << c.gameObject.layer)) != 0
				&& !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

		public static Il2CppStructArray<RaycastHit> RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
		{
			var hits = new List<RaycastHit>();
			foreach (Collider c in Colliders(layerMask, triggers))
			{
				Vector3 oc = ray.origin - c.transform.position;
				float b = Vector3.Dot(oc, ray.direction), disc = b * b - oc.sqrMagnitude + c.radius * c.radius;
				if (disc < 0f) continue;
				float t = -b - MathF.Sqrt(disc);
				if (t < 0f) t = -b + MathF.Sqrt(disc);
				if (t >= 0f && t <= maxDistance)
					hits.Add(new RaycastHit { distance = t, point = ray.origin + ray.direction * t, collider = c });
			}
			return hits.ToArray();
		}

		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
		{
			RaycastHit[] hits = RaycastAll(new Ray(origin, direction), maxDistance, layerMask, triggers).OrderBy(h => h.distance).ToArray();
			hit = hits.FirstOrDefault();
			return hits.Length > 0;
		}

		public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction triggers) =>
			Colliders(layerMask, triggers).Where(c => Vector3.Distance(c.transform.position, position) <= radius + c.radius).ToArray();
	}

	/// <summary>A pinhole camera at its transform's position, looking down +z with a 60 degree vertical view.</summary>
	public sealed class Camera : Behaviour
	{
		/// <summary>
		/// Takes the first active camera whatever its tag, where Unity returns the first enabled
		/// camera tagged MainCamera.
		/// </summary>
		public static Camera main => FindObjectOfType<Camera>();
		private static float Focal => Screen.height / 2f / MathF.Tan(MathF.PI / 6f);

		public Vector3 WorldToScreenPoint(Vector3 world)
		{
			Vector3 d = world - transform.position;
			return new Vector3(Screen.width / 2f + d.x / d.z * Focal, Screen.height / 2f + d.y / d.z * Focal, d.z);
		}

		public Ray ScreenPointToRay(Vector3 screen) =>
			new(transform.position, new Vector3((screen.x - Screen.width / 2f) / Focal, (screen.y - Screen.height / 2f) / Focal, 1f));

		public Ray ViewportPointToRay(Vector3 viewport) => ScreenPointToRay(new Vector3(viewport.x * Screen.width, viewport.y * Screen.height, 0f));
	}

	public struct Vector3
	{
		public float x, y, z;
		public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
		public static Vector3 up => new(0f, 1f, 0f);
		public static Vector3 down => new(0f, -1f, 0f);
		public static Vector3 right => new(1f, 0f, 0f);
		public float sqrMagnitude => x * x + y * y + z * z;
		/// <summary>
		/// A zero vector gives NaN here, where Unity returns the zero vector.
		/// </summary>
		public Vector3 normalized => this * (1f / MathF.Sqrt(sqrMagnitude));
		public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
		public static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt((a - b).sqrMagnitude);
		public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
		public static Vector3 operator *(Vector3 a, float f) => new(a.x * f, a.y * f, a.z * f);
		public override string ToString() => $"({x}, {y}, {z})";
	}

	public struct Vector2
	{
		public float x, y;
		public Vector2(float x, float y) { this.x = x; this.y = y; }
		public static Vector2 up => new(0f, 1f);
		public float sqrMagnitude => x * x + y * y;
		public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
	}

	public struct Color
	{
		public float r, g, b, a;
		public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
		public static Color white => new(1f, 1f, 1f);
	}

	public struct Rect
	{
		public float x, y, width, height;
		public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
	}

	public static class Mathf
	{
		public static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);
		public static float Min(float a, float b) => Math.Min(a, b);
		public static float Max(float a, float b) => Math.Max(a, b);
		public static float Abs(float v) => Math.Abs(v);
		public static float Sin(float v) => MathF.Sin(v);
		public static int RoundToInt(float v) => (int)MathF.Round(v);
	}

	/// <summary>The frame loop (here the example or a test) moves the clocks.</summary>
	public static class Time
	{
		public static float time { get; set; }
		public static float unscaledTime { get; set; }
	}

	public enum KeyCode { None = 0, Mouse2 = 325 }

	public static class Input
	{
		/// <summary>Keys that went down this frame, filled by whoever plays the user.</summary>
		public static readonly HashSet<KeyCode> KeysDown = new();
		public static Vector3 mousePosition { get; set; }
		public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
	}

	public enum CursorLockMode { None, Locked }

	public static class Cursor { public static CursorLockMode lockState { get; set; } }

	public static class Screen
	{
		public static int width { get; set; } = 1920;
		public static int height { get; set; } = 1080;
	}

	public static class Resources
	{
		public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All<T>();
	}

	public enum TextAnchor { MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5 }
	public enum FontStyle { Normal, Bold }
	public enum EventType { Layout = 8, Repaint = 7 }

	public sealed class Event
	{
		public static Event current { get; set; } = new();
		public EventType type = EventType.Repaint;
	}

	public sealed class GUIStyle
	{
		public TextAnchor alignment;
		public FontStyle fontStyle;
		public int fontSize;
		public bool richText;
		public GUIStyle() { }
		public GUIStyle(GUIStyle other) { alignment = other.alignment; fontStyle = other.fontStyle; fontSize = other.fontSize; richText = other.richText; }
	}

	public sealed class GUISkin { public GUIStyle label = new() { fontSize = 13 }; }

	public class Texture : Object { }
	public sealed class Texture2D : Texture { public static Texture2D whiteTexture { get; } = new(); }

	/// <summary>Records what a frame's OnGUI draws instead of rendering it.</summary>
	public static class GUI
	{
		public static readonly List<(Rect Rect, string Text, Color Color)> Labels = new();
		public static GUISkin skin { get; } = new();
		public static Color color { get; set; } = Color.white;
		public static void Label(Rect rect, string text, GUIStyle style) => Labels.Add((rect, text, color));
		/// <summary>
		/// Draws and records nothing, where Unity draws the texture.
		/// </summary>
		public static void DrawTexture(Rect rect, Texture texture) { }
	}
}

namespace UnityEngine.SceneManagement
{
	/// <summary>Every stand-in object lives in the one loaded scene.</summary>
	public struct Scene { public bool IsValid() => true; }
}
