// Stand-in for the Unity engine (not Unity's code): objects, components, transforms and the frame
// loop that calls Awake, Start, Update and coroutines, with deferred Destroy and scene loads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        /// <summary>A destroyed object compares equal to null, as in Unity.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;

        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public static T Instantiate<T>(T original) where T : Object => Engine.Instantiate(original);

        public static void Destroy(Object obj)
        {
            if (obj != null) Engine.destroyQueue.Add(obj);
        }

        /// <summary>
        /// allowDestroyingAssets is ignored: any object, asset or not, is destroyed at once, where
        /// Unity refuses assets unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) => Engine.DestroyNow(obj);

        /// <summary>Keeps a root object across scene loads; a child is left as it is.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go.transform.parent == null) go.kept = true;
        }

        public static T FindObjectOfType<T>() where T : Object =>
            Engine.SceneObjects().SelectMany(g => g.components).OfType<T>().FirstOrDefault();

        internal Object Copy() => (Object)MemberwiseClone();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true, kept, asset;
        /// <summary>
        /// Any string is accepted as a tag here; Unity throws for a tag that is not defined.
        /// </summary>
        public string tag = "Untagged";

        public GameObject(string name = "New Game Object", params Type[] components)
        {
            this.name = name;
            Transform t = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            t.go = this;
            this.components.Add(t);
            Engine.roots.Add(this);
            foreach (Type type in components.Where(c => c != typeof(RectTransform))) AddComponent(type);
        }

        /// <summary>For the host: a prefab is an asset, never found in the scene and never awoken.</summary>
        public static GameObject CreatePrefab(string name)
        {
            var prefab = new GameObject(name) { asset = true };
            Engine.roots.Remove(prefab);
            return prefab;
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy =>
            active && !destroyed && (transform.parent == null ? !asset : transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            active = value;
            // Only Awake runs on activation; OnEnable and OnDisable are never called in this stub,
            // unlike Unity.
            if (value) Engine.Awaken(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.go = this;
            components.Add(c);
            if (activeInHierarchy) Engine.Awaken(this);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Hierarchy(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>This object and its descendants, depth first; inactive ones left out unless asked.</summary>
        internal IEnumerable<GameObject> Hierarchy(bool includeInactive)
        {
            if (!includeInactive && !active) yield break;
            yield return this;
            foreach (Transform child in transform.children.ToList())
                foreach (GameObject g in child.gameObject.Hierarchy(includeInactive)) yield return g;
        }

        /// <summary>
        /// Matches the plain name only; Unity also takes a path with slashes.
        /// </summary>
        public static GameObject Find(string name) => Engine.SceneObjects().FirstOrDefault(g => g.name == name);
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        public static GameObject FindGameObjectWithTag(string tag) => FindGameObjectsWithTag(tag).FirstOrDefault();
        /// <summary>
        /// An undefined tag gives an empty array here, where Unity throws.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) => Engine.SceneObjects().Where(g => g.tag == tag).ToArray();
    }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        /// <summary>
        /// Starts even on an inactive object, running to its first yield, where Unity refuses with
        /// an error; the frame loop then drops it.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartRoutine(this, routine);

        public static void print(object message) => Debug.Log(message);
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1, 1, 1);

        public Transform parent { get => parentTransform; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        /// <summary>World values: the parent's rotation applied to the local value, plus the parent's position.</summary>
        public Vector3 position
        {
            // Parents' scale is left out: a parent scaled by 2 does not double the child's offset
            // here, as it does in Unity.
            get => parent == null ? localPosition : parent.rotation * localPosition + parent.position;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 localEulerAngles
        {
            get => localRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            if (parentTransform == null) Engine.roots.Remove(gameObject);
            else parentTransform.children.Remove(this);
            parentTransform = newParent;
            if (newParent == null) Engine.roots.Add(gameObject);
            else newParent.children.Add(this);
            // worldPositionStays keeps world position and rotation but not scale, which Unity also
            // adjusts.
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self)
        {
            Quaternion turn = Quaternion.Euler(xAngle, yAngle, zAngle);
            if (relativeTo == Space.World) rotation = turn * rotation;
            else localRotation = localRotation * turn;
        }

        public void Translate(float x, float y, float z, Space relativeTo = Space.Self)
        {
            var move = new Vector3(x, y, z);
            position = position + (relativeTo == Space.World ? move : rotation * move);
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        /// <summary>
        /// A plain settable field here; in Unity rect is read-only, computed from anchors and size.
        /// </summary>
        public Rect rect;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction { }

    /// <summary>
    /// For the host: one call per frame runs Start, Update and the coroutines, then the deferred
    /// destroys and the pending scene load. Reset empties the world between runs.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        static readonly List<Routine> routines = new List<Routine>();
        static int frameCount;

        public static void Reset()
        {
            foreach (GameObject root in roots.ToList()) DestroyNow(root);
            XR.iOS.UnityARSessionNativeInterface.Reset();
            destroyQueue.Clear();
            routines.Clear();
            SceneManager.Reset();
            Input.SetTouches();
            Time.time = 0;
        }

        public static void Frame(float deltaTime = 1f / 15f)
        {
            frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            List<MonoBehaviour> behaviours = SceneObjects().SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();
            foreach (MonoBehaviour b in behaviours.Where(b => !b.started && Live(b)))
            {
                b.started = true;
                Call(b, "Start");
            }
            // Only Start and Update are called; LateUpdate, FixedUpdate, OnEnable and the other
            // Unity messages never run.
            foreach (MonoBehaviour b in behaviours.Where(b => b.started && Live(b))) Call(b, "Update");
            foreach (Routine r in routines.ToList())
                if (r.owner == null || !r.owner.gameObject.activeInHierarchy || (r.Ready && !r.Advance())) routines.Remove(r);
            foreach (Object o in destroyQueue.ToList()) DestroyNow(o);
            destroyQueue.Clear();
            SceneManager.Apply();
        }

        static bool Live(MonoBehaviour b) => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;

        /// <summary>Active objects of the scene and of kept roots, never prefabs.</summary>
        internal static IEnumerable<GameObject> SceneObjects() =>
            roots.ToList().Where(r => !r.asset).SelectMany(r => r.Hierarchy(false)).Where(g => !g.destroyed);

        internal static void Awaken(GameObject go)
        {
            foreach (MonoBehaviour b in go.Hierarchy(false).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList())
            {
                if (b.awoken || !b.gameObject.activeInHierarchy) continue;
                b.awoken = true;
                Call(b, "Awake");
            }
        }

        static void Call(MonoBehaviour b, string method)
        {
            MethodInfo m = b.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try
            {
                // An IEnumerator Start is invoked but its iterator is never advanced, so its body
                // does not run, unlike Unity, which runs it as a coroutine.
                m?.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator body)
        {
            var r = new Routine { owner = owner, body = body };
            if (r.Advance()) routines.Add(r);
            return new Coroutine();
        }

        internal static void DestroyNow(Object o)
        {
            if (o == null) return;
            if (o is GameObject g)
            {
                foreach (Transform child in g.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (Component c in g.components) c.destroyed = true;
                if (g.transform.parent == null) roots.Remove(g);
                else g.transform.parent.children.Remove(g.transform);
            }
            else if (o is Component c) c.gameObject.components.Remove(c);
            o.destroyed = true;
        }

        internal static T Instantiate<T>(T original) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = Clone(source, null, map);
            copy.name = source.name + "(Clone)";
            foreach (Component c in map.Values.OfType<Component>().Where(c => !(c is Transform))) Remap(c, map);
            Awaken(copy);
            return (T)map[original];
        }

        static GameObject Clone(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes)
            {
                tag = source.tag,
                active = source.active
            };
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            if (copy.transform is RectTransform rt) rt.rect = ((RectTransform)source.transform).rect;
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (Component c in source.components.Skip(1))
            {
                // MemberwiseClone copies every field, private ones too, and a list or array is
                // shared with the original rather than copied as Unity's serialization does.
                var k = (Component)c.Copy();
                k.go = copy;
                if (k is MonoBehaviour m) m.awoken = m.started = false;
                copy.components.Add(k);
                map[c] = k;
            }
            foreach (Transform child in source.transform.children) Clone(child.gameObject, copy.transform, map);
            return copy;
        }

        /// <summary>References inside the copied hierarchy point at the copies; UnityEvents are copied.</summary>
        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(c);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) f.SetValue(c, mapped);
                    else if (value is UnityEvent e) f.SetValue(c, e.Copy());
                }
        }

        sealed class Routine
        {
            public MonoBehaviour owner;
            public IEnumerator body;
            int resumeFrame;
            float resumeTime;

            /// <summary>
            /// Yielding a Coroutine waits one frame here; Unity waits until that coroutine has
            /// finished.
            /// </summary>
            public bool Ready => body.Current is WWW w ? w.isDone : frameCount >= resumeFrame && Time.time >= resumeTime;

            /// <summary>Runs to the next yield; false when the coroutine is over.</summary>
            public bool Advance()
            {
                try
                {
                    if (!body.MoveNext()) return false;
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    return false;
                }
                resumeFrame = frameCount + 1;
                resumeTime = body.Current is WaitForSeconds s ? Time.time + s.seconds : 0;
                return true;
            }
        }
    }
}
