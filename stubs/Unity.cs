// Stand-in for the Unity engine (UnityEngine, UnityEngine.Events, UnityEngine.UI, TMPro, Unity.Mathematics):
// the members that the plug-in, the game stand-in and the example call, and the frame that a host runs
// (Engine.Frame), with keys and a mouse that a host presses and moves.
using System.Collections;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; } = "";

        public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object obj) => obj != null;

        public static void Destroy(Object obj) => Engine.destroys.Add(obj);

        /// <summary>
        /// The copy keeps the original's world position, unlike Unity, where Instantiate with a
        /// parent places it by the original's local position under that parent. Every UnityEvent
        /// field is reset to an empty event: listeners added by AddListener are lost, as in Unity,
        /// but so are those set up in the editor.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var copies = new Dictionary<Object, Object>();
            GameObject copy = Copy(original, parent, copies);
            copy.name += "(Clone)";
            foreach (Component component in copies.Values.OfType<Component>())
                for (Type type = component.GetType(); type != typeof(Component); type = type.BaseType)
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (typeof(UnityEventBase).IsAssignableFrom(field.FieldType))
                            field.SetValue(component, Activator.CreateInstance(field.FieldType));
                        else if (field.GetValue(component) is Object target && copies.TryGetValue(target, out Object mapped))
                            field.SetValue(component, mapped);
            Engine.Wake(copy);
            return copy;
        }

        private static GameObject Copy(GameObject original, Transform parent, Dictionary<Object, Object> copies)
        {
            var copy = new GameObject(original.name) { active = original.active };
            copy.components.Clear();
            copies[original] = copy;
            foreach (Component component in original.components)
            {
                // MemberwiseClone copies every field, unserialized and private ones too, and
                // leaves lists and other reference fields shared with the original, unlike Unity,
                // which copies only serialized fields and gives the copy its own lists.
                var clone = (Component)component.MemberwiseClone();
                if (clone is Transform transform) (transform.parentTransform, transform.children) = (null, new());
                if (clone is MonoBehaviour behaviour) behaviour.state = 0;
                copies[component] = copy.Add(clone);
            }
            copy.transform.SetParent(parent);
            foreach (Transform child in original.transform) Copy(child.gameObject, copy.transform, copies);
            return copy;
        }
    }

    /// <summary>The host's side of the engine: it runs each frame and clears the scene.</summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> behaviours = new();
        internal static readonly List<(MonoBehaviour owner, IEnumerator routine)> routines = new();
        internal static readonly List<Object> destroys = new();
        public static int frameCount;

        public static void Frame()
        {
            frameCount++;
            var due = routines.ToList();
            foreach (MonoBehaviour behaviour in Running()) if (behaviour.state == 1) { behaviour.state = 2; behaviour.Call("Start"); }
            foreach (MonoBehaviour behaviour in Running()) if (behaviour.state == 2) behaviour.Call("Update");
            foreach (var (owner, routine) in due)
            {
                // Coroutines stop only when their owner is destroyed; unlike Unity, they keep
                // running while the owner's object is inactive.
                if (owner && routine.Current is WaitWhile wait && wait.keepWaiting) continue;
                if (!owner || !routine.MoveNext()) routines.Remove((owner, routine));
            }
            destroys.ForEach(Kill);
            destroys.Clear();
            behaviours.RemoveAll(b => b.destroyed);
            Input.keys.Clear();
        }

        public static void Clear()
        {
            behaviours.ForEach(b => Kill(b.gameObject));
            behaviours.Clear();
            routines.Clear();
            destroys.Clear();
        }

        private static List<MonoBehaviour> Running() => behaviours.Where(b => b && b.enabled && b.gameObject.activeInHierarchy).ToList();

        private static void Kill(Object obj)
        {
            obj.destroyed = true;
            if (obj is not GameObject gameObject) return;
            gameObject.transform.SetParent(null);
            foreach (Transform child in gameObject.transform) Kill(child.gameObject);
            gameObject.components.ForEach(c => c.destroyed = true);
        }

        internal static void Wake(GameObject gameObject)
        {
            if (!gameObject.activeInHierarchy) return;
            foreach (MonoBehaviour behaviour in gameObject.components.OfType<MonoBehaviour>().ToList())
                if (behaviour.state == 0) { behaviour.state = 1; behaviour.Call("Awake"); }
            foreach (Transform child in gameObject.transform) Wake(child.gameObject);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool active = true;

        /// <summary>
        /// A GameObject made without a name gets an empty name here; Unity names it New Game
        /// Object.
        /// </summary>
        public GameObject(string name = "", params Type[] components)
        {
            this.name = name;
            Add(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            active = value;
            Engine.Wake(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = (T)Add(new T());
            Engine.Wake(this);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        /// <summary>
        /// Inactive children are searched too, unlike Unity's GetComponentInChildren, which by
        /// default skips inactive objects.
        /// </summary>
        public T GetComponentInChildren<T>() => InChildren<T>().FirstOrDefault();
        private IEnumerable<T> InChildren<T>() => components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.InChildren<T>()));

        internal Component Add(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour) Engine.behaviours.Add(behaviour);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
    }

    /// <summary>Positions and rotations are world values, kept as set.</summary>
    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal List<Transform> children = new();
        /// <summary>
        /// Moving a transform here leaves its children where they are, unlike Unity, where children
        /// follow their parent.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;

        public Transform parent => parentTransform;
        public Vector3 forward => rotation * new Vector3(0, 0, 1);

        public void SetParent(Transform parent)
        {
            parentTransform?.children.Remove(this);
            (parentTransform = parent)?.children.Add(this);
        }

        /// <summary>
        /// Only a direct child with exactly that name matches; Unity's Find also takes a path such
        /// as a/b.
        /// </summary>
        public Transform Find(string name) => children.FirstOrDefault(c => c.name == name);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) => (this.position, this.rotation) = (position, rotation);

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    public class RectTransform : Transform { }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>0 before Awake, 1 awake, 2 started.</summary>
        internal int state;

        /// <summary>
        /// Returns nothing, unlike Unity, which returns a Coroutine that StopCoroutine can use.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) Engine.routines.Add((this, routine));
        }

        internal void Call(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public class ScriptableObject : Object { }

    public class AudioListener : Behaviour { }

    public class Mesh : Object
    {
        public bool isReadable;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Camera : Behaviour
    {
        /// <summary>A pinhole projection onto a 1920x1080 screen with a 60 degree vertical field of view.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 view = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            return new Vector3(960 + 935.3f * view.x / view.z, 540 + 935.3f * view.y / view.z, view.z);
        }
    }

    public struct Vector3(float x, float y, float z)
    {
        public float x = x, y = y, z = z;
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => a + b * -1;
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
        public override string ToString() => $"({x:F1}, {y:F1}, {z:F1})";
    }

    public struct Vector2(float x, float y)
    {
        public float x = x, y = y;
        public static float Distance(Vector2 a, Vector2 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
    }

    public struct Quaternion(float x, float y, float z, float w)
    {
        public float x = x, y = y, z = z, w = w;
        public static Quaternion identity => new(0, 0, 0, 1);
        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var axis = new Vector3(q.x, q.y, q.z);
            Vector3 t = Cross(axis, v) * 2;
            return v + t * q.w + Cross(axis, t);
        }

        private static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    public struct Color(float r, float g, float b, float a = 1)
    {
        public float r = r, g = g, b = b, a = a;
        public static Color yellow => new(1, 0.92f, 0.016f);
        public static Color red => new(1, 0, 0);
        public static Color green => new(0, 1, 0);
    }

    public enum KeyCode { None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    /// <summary>A key that the host presses is down, and held, for the next frame.</summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> keys = new();
        public static Vector3 mousePosition;
        public static void Press(KeyCode key) => keys.Add(key);
        public static bool GetKeyDown(KeyCode key) => keys.Contains(key);
        public static bool GetKey(KeyCode key) => keys.Contains(key);
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
    }

    public class WaitWhile(Func<bool> predicate)
    {
        public bool keepWaiting => predicate();
    }

    public class HeaderAttribute(string header) : Attribute
    {
        public readonly string header = header;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() => listeners.ToList().ForEach(call => call());
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> listeners = new();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void Invoke(T0 arg0) => listeners.ToList().ForEach(call => call(arg0));
    }
}

namespace UnityEngine.UI
{
    public class Button : Behaviour
    {
        public UnityEvent onClick = new();
    }

    public class Toggle : Behaviour
    {
        public UnityEvent<bool> onValueChanged = new();
        private bool on;

        public bool isOn
        {
            get => on;
            set { if (on != value) onValueChanged.Invoke(on = value); }
        }
    }
}

namespace TMPro
{
    public class TMP_Text : Behaviour
    {
        public string text = "";
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_Dropdown : Behaviour
    {
        public List<OptionData> options = new();
        public UnityEvent<int> onValueChanged = new();
        private int chosen;

        public int value
        {
            get => chosen;
            set
            {
                value = Math.Clamp(value, 0, Math.Max(options.Count - 1, 0));
                if (chosen != value) onValueChanged.Invoke(chosen = value);
            }
        }

        public void ClearOptions()
        {
            options.Clear();
            chosen = 0;
        }

        public void AddOptions(List<string> options) => this.options.AddRange(options.Select(text => new OptionData { text = text }));

        public class OptionData
        {
            public string text;
        }
    }
}

namespace Unity.Mathematics
{
    public struct float3(float v)
    {
        public float x = v, y = v, z = v;
    }
}
