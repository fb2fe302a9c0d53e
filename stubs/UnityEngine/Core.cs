// Stand-in for UnityEngine's scene: objects, components, transforms, cloning and the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder(int order) : Attribute { public int order = order; }

    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }
        static bool Alive(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive = FindObjectsInactive.Exclude) where T : Object =>
            GameObject.All.Where(g => !g.destroyed && (inactive == FindObjectsInactive.Include || g.activeInHierarchy)).SelectMany(g => g.components.OfType<T>()).ToArray();
        public static void DontDestroyOnLoad(Object target) { }
        public static void DestroyImmediate(Object target) => Destroy(target);
        /// <summary>
        /// Destroy takes effect at once in this stub, whereas Unity destroys the object only after
        /// the current Update loop, so code here sees it gone (and equal to null) straight away.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (!Alive(target)) return;
            if (target is Component c && target is not Transform) { c.gameObject.components.Remove(c); Call(c, "OnDestroy"); c.destroyed = true; return; }
            GameObject go = target as GameObject ?? ((Component)target).gameObject;
            foreach (Transform child in go.transform.children.ToList()) Destroy(child.gameObject);
            foreach (Component component in go.components.ToList()) if (component is not Transform) Destroy(component);
            go.transform.SetParent(null); go.destroyed = go.transform.destroyed = true; GameObject.All.Remove(go);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            Instantiate(original, parent, t => t.SetPositionAndRotation(position, rotation));
        static T Instantiate<T>(T original, Transform parent, Action<Transform> place) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            GameObject copy = Clone(source, parent, map);
            place?.Invoke(copy.transform);
            foreach (Component c in map.Values.OfType<Component>()) Remap(c, map);
            // Only Awake is called here; Unity also calls OnEnable on each active, enabled
            // behaviour of a new clone.
            foreach (MonoBehaviour b in map.Values.OfType<MonoBehaviour>()) if (b.gameObject.activeInHierarchy) Call(b, "Awake");
            return (T)map[original];
        }
        static GameObject Clone(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { layer = source.layer, activeSelf = source.activeSelf };
            map[source] = go; map[source.transform] = go.transform;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = source.transform.localPosition; go.transform.localRotation = source.transform.localRotation; go.transform.localScale = source.transform.localScale;
            // MemberwiseClone copies every field, private and non-serialized ones included, while
            // Unity's Instantiate copies only serialized fields and leaves the rest at their
            // initial values.
            foreach (Component c in source.components) if (c is not Transform) { var n = (Component)c.MemberwiseClone(); n.gameObject = go; go.components.Add(n); map[c] = n; }
            foreach (Transform child in source.transform.children) Clone(child.gameObject, go.transform, map);
            return go;
        }
        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            if (c is Transform) return;
            for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(c);
                    if (value is Object o && map.TryGetValue(o, out Object n)) f.SetValue(c, n);
                    else if (value is Array a && typeof(Object).IsAssignableFrom(a.GetType().GetElementType()))
                    {
                        var copy = (Array)a.Clone();
                        for (int i = 0; i < copy.Length; i++) if (copy.GetValue(i) is Object e && map.TryGetValue(e, out Object m)) copy.SetValue(m, i);
                        f.SetValue(c, copy);
                    }
                    else if (value is IList list && value.GetType().IsGenericType && typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]))
                    {
                        var copy = (IList)Activator.CreateInstance(value.GetType());
                        foreach (object e in list) copy.Add(e is Object eo && map.TryGetValue(eo, out Object m) ? m : e);
                        f.SetValue(c, copy);
                    }
                }
        }
        internal static void Call(object target, string method) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(target, null);
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = [];
        internal readonly List<Component> components = [];
        public Transform transform { get; }
        public int layer;
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public GameObject(string name = "New Game Object") { this.name = name; transform = new Transform { gameObject = this }; components.Add(transform); All.Add(this); }
        /// <summary>
        /// Unlike Unity, setting the active state here calls no OnEnable, OnDisable or deferred
        /// Awake on the object's behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type); c.gameObject = this; components.Add(c);
            // Awake runs here even when the game object is inactive; Unity holds it back until the
            // object first becomes active.
            if (c is MonoBehaviour) Call(c, "Awake");
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInParent<T>() { for (Transform t = transform; t != null; t = t.parent) if (t.gameObject.GetComponent<T>() is T found) return found; return default; }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return [];
            return components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Cube;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<BoxCollider>();
            return go;
        }
    }
    public enum PrimitiveType { Cube }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }
    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour { }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = [];
        public Transform parent { get; private set; }
        public Vector3 localPosition, localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Vector3 position { get => parent == null ? localPosition : parent.TransformPoint(localPosition); set => localPosition = parent == null ? value : parent.InverseTransformPoint(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p) { Vector3 s = lossyScale, l = Quaternion.Inverse(rotation) * (p - position); return new(l.x / s.x, l.y / s.y, l.z / s.z); }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetParent(Transform value, bool worldPositionStays = true)
        {
            Vector3 p = position; Quaternion r = rotation;
            parent?.children.Remove(this); parent = value; value?.children.Add(this);
            if (worldPositionStays) SetPositionAndRotation(p, r);
        }
        /// <summary>
        /// Only a direct child with exactly this name is matched; Unity's Find also accepts a
        /// slash-separated path into deeper children.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);
    }

    public static class Time { public static float unscaledTime { get; internal set; } }
    public static class Debug { public static void Log(object message) => Console.WriteLine(message); }

    /// <summary>The engine's frame: input, Update, LateUpdate and OnGUI on every active behaviour, in execution order.</summary>
    public static class PlayerLoop
    {
        public const float FrameSeconds = 1f / 60;
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        static double next;
        public static void Frame(bool paced = true)
        {
            if (paced) { while (clock.Elapsed.TotalMilliseconds < next) System.Threading.Thread.Sleep(1); next = Math.Max(next, clock.Elapsed.TotalMilliseconds) + FrameSeconds * 1000; }
            // Time advances by the fixed step each frame, not by the real time elapsed as in
            // Unity.
            Time.unscaledTime += FrameSeconds;
            InputSystem.Keyboard.current.Advance();
            List<MonoBehaviour> live() => Object.FindObjectsByType<MonoBehaviour>().Where(b => b.enabled && !b.destroyed)
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0).ToList();
            // No Start is ever called in this stub, while Unity calls Start once before a
            // behaviour's first Update.
            foreach (var b in live()) if (!b.destroyed) Object.Call(b, "Update");
            foreach (var b in live()) if (!b.destroyed) Object.Call(b, "LateUpdate");
            GUI.Begin();
            foreach (var b in live()) if (!b.destroyed) Object.Call(b, "OnGUI");
            GUI.End();
        }
    }
}
