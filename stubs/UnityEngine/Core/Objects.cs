// Stand-in for Unity's object model (UnityEngine): Object, GameObject, Component, Transform, Behaviour, MonoBehaviour, ScriptableObject, held in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int nextId;
        // Every live object, in creation order (Find*, Resources.FindObjectsOfTypeAll).
        internal static readonly List<Object> Live = new();
        int id = --nextId;
        internal bool destroyed;
        string objectName = "";

        public Object() { Live.Add(this); }
        public string name { get => this is Component c && c.gameObject is not null ? c.gameObject.name : objectName; set { if (this is Component c && c.gameObject is not null) c.gameObject.name = value; else objectName = value ?? ""; } }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static bool operator ==(Object a, Object b)
        {
            if (a is null) return b is null || b.destroyed;
            if (b is null) return a.destroyed;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        internal void MarkDestroyed() { destroyed = true; Live.Remove(this); }

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (obj) Runtime.PendingDestroys.Add((obj, Time.time + t)); }
        public static void DestroyImmediate(Object obj) { if (obj) Runtime.DestroyNow(obj); }
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.sceneHandle = SceneManager.DontDestroyOnLoadHandle;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Find<T>(typeof(T), includeInactive).ToArray();
        /// <summary>
        /// The sortMode argument is ignored here, so results always come back in creation order,
        /// unlike Unity, which sorts by instance ID when FindObjectsSortMode.InstanceID is given.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object { var a = Find<T>(typeof(T), includeInactive); return a.Count > 0 ? a[0] : null; }

        // Live objects of a type; components and game objects only while active unless includeInactive, and in a scene unless assets.
        internal static List<T> Find<T>(Type type, bool includeInactive, bool assets = false) where T : Object
        {
            var list = new List<T>();
            foreach (var o in Live.ToArray())
            {
                if (o.destroyed || !type.IsInstanceOfType(o)) continue;
                var go = o as GameObject ?? (o as Component)?.gameObject;
                if (go is not null && (!includeInactive && !go.activeInHierarchy || !assets && !go.scene.IsValid())) continue;
                list.Add((T)o);
            }
            return list;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, null, null);
        // As in Unity, this one goes through the non-generic overload below.
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, position, rotation);
        // The game's prefab spawns go through these non-generic overloads (the plug-in patches them).
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Object Instantiate(Object original) => Clone(original, null, null, null);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, position, rotation);

        // Copy for Instantiate; GameObjects are cloned with their whole hierarchy, other objects member-wise.
        internal virtual Object CloneCopy()
        {
            var copy = (Object)MemberwiseClone();
            copy.SetFreshIdentity();
            return copy;
        }
        internal void SetFreshIdentity() { id = --nextId; destroyed = false; Live.Add(this); }

        static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo is null) { var c = original.CloneCopy(); c.objectName = original.name + "(Clone)"; return c; }
            var map = new Dictionary<Object, Object>();
            var clone = GameObject.CloneHierarchy(sourceGo, map);
            clone.name = sourceGo.name + "(Clone)";
            clone.transform.SetParent(parent, false);
            if (position.HasValue) clone.transform.SetPositionAndRotation(position.Value, rotation.Value);
            foreach (var copy in map.Values) if (copy is Component comp) GameObject.RemapReferences(comp, map);
            clone.ActivateTree(true);
            return original is GameObject ? clone : map[original];
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool selfActive = true;
        internal int sceneHandle;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, which throws when the tag is
        /// not defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; private set; }

        public GameObject(string name) : this(name, true) { }
        GameObject(string name, bool withTransform)
        {
            this.name = name; sceneHandle = SceneManager.ActiveHandle;
            if (withTransform) { transform = new Transform(); transform.Attach(this); components.Add(transform); }
        }

        public GameObject gameObject => this;
        public Scene scene => new(transform.root.gameObject.sceneHandle);
        public bool activeSelf => selfActive;
        public bool activeInHierarchy { get { for (var t = transform; t is not null; t = t.parent) if (!t.gameObject.selfActive) return false; return !destroyed; } }
        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            bool wasActive = activeInHierarchy; selfActive = value;
            if (activeInHierarchy != wasActive) ActivateTree(value);
        }
        // Sends Awake/OnEnable (or OnDisable) through the hierarchy once it becomes active (inactive).
        internal void ActivateTree(bool active)
        {
            if (active && !activeInHierarchy) return;
            foreach (var c in components.ToArray()) if (c is MonoBehaviour mb) { if (active) Runtime.Activate(mb); else Runtime.Deactivate(mb); }
            foreach (var child in transform.children.ToArray()) if (child.gameObject.selfActive) child.gameObject.ActivateTree(active);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transform;
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this); components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy) Runtime.Activate(mb);
            return c;
        }
        public T GetComponent<T>() { foreach (var c in components) if (c is T t && !c.destroyed) return t; return default; }
        public Component GetComponent(string type) { foreach (var c in components) if (c.GetType().Name == type && !c.destroyed) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component is not null; }
        public T[] GetComponents<T>() { var l = new List<T>(); foreach (var c in components) if (c is T t && !c.destroyed) l.Add(t); return l.ToArray(); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { var a = GetComponentsInChildren<T>(includeInactive); return a.Length > 0 ? a[0] : default; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); Collect(l, includeInactive); return l.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); Collect(results, includeInactive); }
        void Collect<T>(List<T> into, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in components) if (c is T t && !c.destroyed) into.Add(t);
            foreach (var child in transform.children) child.gameObject.Collect(into, includeInactive);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t is not null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c is not null) return c; }
            return default;
        }
        public static GameObject Find(string name)
        {
            if (name.Contains('/'))
            {
                var parts = name.TrimStart('/').Split('/', 2);
                foreach (var o in Live) if (o is GameObject g && g.transform.parent is null && g.name == parts[0] && g.activeInHierarchy)
                    { var t = parts.Length > 1 ? g.transform.Find(parts[1]) : g.transform; if (t && t.gameObject.activeInHierarchy) return t.gameObject; }
                return null;
            }
            foreach (var o in Live) if (o is GameObject g && g.name == name && g.activeInHierarchy) return g;
            return null;
        }

        internal static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, false) { layer = source.layer, tag = source.tag, selfActive = source.selfActive, hideFlags = source.hideFlags };
            map[source] = go;
            foreach (var c in source.components)
            {
                if (c.destroyed) continue;
                var copy = (Component)c.CloneCopy();
                copy.Attach(go); go.components.Add(copy); map[c] = copy;
                if (copy is Transform t) { go.transform = t; t.children.Clear(); t.parentTransform = null; }
                if (copy is MonoBehaviour mb) Runtime.ResetState(mb);
            }
            foreach (var child in source.transform.children)
            {
                var cc = CloneHierarchy(child.gameObject, map);
                cc.transform.parentTransform = go.transform; go.transform.children.Add(cc.transform);
            }
            return go;
        }
        // Unity points references that a cloned component holds into the source hierarchy at the clone.
        internal static void RemapReferences(Component c, Dictionary<Object, Object> map)
        {
            for (var type = c.GetType(); type != typeof(Component) && type is not null; type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object v && map.TryGetValue(v, out var to) && f.FieldType.IsInstanceOfType(to)) f.SetValue(c, to);
        }
    }

    public class Component : Object
    {
        GameObject owner;
        internal void Attach(GameObject go) => owner = go;
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public string tag { get => owner.tag; set => owner.tag = value; }
        public bool CompareTag(string tag) => owner.tag == tag;
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(string type) => owner.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => owner.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal List<Transform> children = new();
        Vector3 localPos, localScl = Vector3.one;
        Quaternion localRot = Quaternion.identity;

        internal override Object CloneCopy()
        {
            var copy = (Transform)base.CloneCopy();
            copy.children = new List<Transform>();
            return copy;
        }
        void Changed() { MarkChanged(this); }
        static void MarkChanged(Transform t) { t.hasChanged = true; foreach (var c in t.children) MarkChanged(c); }

        public bool hasChanged { get; set; } = true;
        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentTransform is not null) t = t.parentTransform; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        public bool IsChildOf(Transform parent) { for (var t = this; t is not null; t = t.parentTransform) if (t == parent) return true; return false; }
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/')) { Transform next = null; foreach (var c in t.children) if (c.name == part) { next = c; break; } if (next is null) return null; t = next; }
            return t;
        }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentTransform) return;
            if (p is not null && p.IsChildOf(this)) return;
            var wasActive = gameObject.activeInHierarchy;
            Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
            // A root keeps the scene of the hierarchy it leaves.
            gameObject.sceneHandle = root.gameObject.sceneHandle;
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                localPos = p is null ? pos : p.InverseTransformPoint(pos);
                localRot = p is null ? rot : Quaternion.Inverse(p.rotation) * rot;
                var ps = p is null ? Vector3.one : p.lossyScale;
                localScl = new(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            Changed();
            if (gameObject.activeInHierarchy != wasActive) gameObject.ActivateTree(!wasActive);
        }
        static float Div(float a, float b) => b == 0 ? a : a / b;

        public Vector3 localPosition { get => localPos; set { localPos = value; Changed(); } }
        public Quaternion localRotation { get => localRot; set { localRot = value.normalized; Changed(); } }
        public Vector3 localScale { get => localScl; set { localScl = value; Changed(); } }
        public Vector3 localEulerAngles { get => localRot.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 position
        {
            get => parentTransform is null ? localPos : parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPos);
            set => localPosition = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTransform is null ? localRot : parentTransform.rotation * localRot;
            set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentTransform is null ? localScl : Vector3.Scale(parentTransform.lossyScale, localScl);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public Matrix4x4 localToWorldMatrix { get { var m = Matrix4x4.TRS(localPos, localRot, localScl); return parentTransform is null ? m : parentTransform.localToWorldMatrix * m; } }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void GetPositionAndRotation(out Vector3 position, out Quaternion rotation) { position = this.position; rotation = this.rotation; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) { var d = worldPosition - position; if (d.sqrMagnitude > 0) rotation = Quaternion.LookRotation(d, worldUp); }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (this is MonoBehaviour mb && gameObject is not null && gameObject.activeInHierarchy) { if (value) Runtime.Activate(mb); else Runtime.Deactivate(mb); }
            }
        }
        public bool isActiveAndEnabled => isEnabled && !destroyed && gameObject is not null && gameObject.activeInHierarchy;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Runtime.Send(so, "Awake"); Runtime.Send(so, "OnEnable");
            return so;
        }
    }
}
