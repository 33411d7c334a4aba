// Stand-in for the Unity engine: the object model (Object, GameObject, Component, Behaviour, MonoBehaviour, Transform, ScriptableObject), Instantiate and the script attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    /// <summary>
    /// Only one or two required types fit here; Unity's attribute also has a third field, m_Type2,
    /// and a constructor taking three types.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
    }
    [AttributeUsage(AttributeTargets.Class)] public class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }
    [AttributeUsage(AttributeTargets.Class, Inherited = false)] public sealed class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Class, Inherited = false)] public sealed class CreateAssetMenuAttribute : Attribute { public string menuName { get; set; } public string fileName { get; set; } public int order { get; set; } }
    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)] public abstract class PropertyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)] public sealed class RangeAttribute : PropertyAttribute { public readonly float min, max; public RangeAttribute(float min, float max) { this.min = min; this.max = max; } }
    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1 }
    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; set; }
        public RuntimeInitializeOnLoadMethodAttribute() { loadType = RuntimeInitializeLoadType.AfterSceneLoad; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum Space { World = 0, Self = 1 }

    public class Object
    {
        static int nextId;
        int id = --nextId;
        internal bool destroyed;
        string objectName = "";
        public string name { get => GetName(); set => SetName(value ?? ""); }
        internal virtual string GetName() => objectName;
        internal virtual void SetName(string value) => objectName = value;
        public int GetInstanceID() => id;
        internal virtual void DestroyNow() { destroyed = true; }
        static bool Alive(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object x, Object y) => Alive(x) || Alive(y) ? ReferenceEquals(x, y) : true;
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => Alive(exists);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (Alive(obj)) Engine.ScheduleDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) { if (Alive(obj)) obj.DestroyNow(); }
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // A child object is handled by moving its whole root to the don't-destroy scene,
            // whereas Unity applies DontDestroyOnLoad only to root objects and warns for others.
            if (go) go.transform.root.gameObject.scene = Engine.DontDestroyScene;
        }
        /// <summary>
        /// The sortMode argument is ignored, so InstanceID order is not applied as Unity does;
        /// results come in the engine's component order, followed by assets.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => Engine.AllComponents().OfType<T>().Cast<Object>().Concat(Engine.Assets.OfType<T>()).Cast<T>().Where(o => o && (o is not Component c || c.gameObject.activeInHierarchy)).ToArray();
        public static T Instantiate<T>(T original) where T : Object => Cloner.Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Cloner.Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Cloner.Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Cloner.Clone(original, null, false, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Cloner.Clone(original, parent, false, (position, rotation));
        /// <summary>A copy of an asset (ScriptableObject, Material, Mesh...) for Instantiate: same type, serialized fields copied.</summary>
        internal virtual Object CloneAsset() { var copy = (Object)MemberwiseClone(); copy.id = --nextId; return copy; }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Creating an instance here sends no Awake or OnEnable, which Unity calls on a new
        /// ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
        internal override Object CloneAsset() { var copy = (Object)Activator.CreateInstance(GetType(), true); Cloner.CopyFields(this, copy, new Dictionary<object, object>(), 0); return copy; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal int scene = Engine.ActiveSceneId;
        bool activeSelfValue = true;
        Transform transformValue;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; transformValue = new Transform(); Attach(transformValue); Engine.Track(this); }
        public GameObject(string name, params Type[] components) : this(name) { foreach (var type in components) AddComponent(type); }
        public static GameObject CreatePrimitive(PrimitiveType type) => Primitives.Create(type);
        public Transform transform => transformValue;
        public GameObject gameObject => this;
        /// <summary>
        /// Any layer number is accepted, while Unity allows only 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag, and CompareTag just compares strings; Unity throws when
        /// a tag that is not defined is set and logs an error when one is compared.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && !destroyed && (transformValue.parent is null || transformValue.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string value) => tag == value;
        void Attach(Component c) { c.gameObject = this; components.Add(c); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        internal Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transformValue;
            if (type == typeof(RectTransform))
            {
                if (transformValue is RectTransform existing) return existing;
                var rect = new RectTransform(); rect.AdoptFrom(transformValue); components[components.IndexOf(transformValue)] = rect;
                rect.gameObject = this; transformValue.destroyed = true; transformValue = rect; return rect;
            }
            foreach (RequireComponent need in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var required in new[] { need.m_Type0, need.m_Type1 })
                    if (required != null && GetComponent(required) == null) AddComponent(required);
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            Engine.Added(component);
            return component;
        }
        internal Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public T GetComponent<T>() { foreach (var c in components) if (c && c is T t) return t; return default; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => c).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { foreach (var c in GetComponentsInChildren<T>(includeInactive)) return c; return default; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            // As the engine does: the object it is called on is always searched; inactive children are skipped unless asked.
            void Walk(Transform t, bool self) { if (!includeInactive && !self && !t.gameObject.activeSelf) return; found.AddRange(t.gameObject.GetComponents<T>()); foreach (var child in t.children) Walk(child, false); }
            Walk(transformValue, true); return found.ToArray();
        }
        /// <summary>
        /// Inactive parents are searched too, while Unity's GetComponentInParent without
        /// includeInactive returns only components on active objects.
        /// </summary>
        public T GetComponentInParent<T>() { for (var t = transformValue; t is not null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null && (c is not Object o || o)) return c; } return default; }
        public void SetActive(bool value)
        {
            if (activeSelfValue == value || destroyed) return;
            bool before = activeInHierarchy; activeSelfValue = value;
            if (before != activeInHierarchy) Engine.HierarchyActivationChanged(this, activeInHierarchy);
        }
        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (activeInHierarchy) Engine.HierarchyActivationChanged(this, false);
            foreach (var child in transformValue.children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in components.ToArray()) if (c != transformValue) Engine.DestroyComponent(c);
            transformValue.parent?.children.Remove(transformValue);
            destroyed = true; transformValue.destroyed = true;
        }
    }

    public class Component : Object
    {
        GameObject owner;
        public GameObject gameObject { get => owner; internal set => owner = value; }
        internal override string GetName() => owner is null ? base.GetName() : owner.name;
        internal override void SetName(string value) { if (owner is null) base.SetName(value); else owner.name = value; }
        public Transform transform => owner?.transform;
        public string tag { get => owner.tag; set => owner.tag = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public bool CompareTag(string value) => owner.tag == value;
        /// <summary>
        /// Destroying a Transform destroys its whole GameObject here; Unity refuses to destroy a
        /// Transform and logs an error instead.
        /// </summary>
        internal override void DestroyNow() { if (this is Transform) { owner.DestroyNow(); return; } Engine.DestroyComponent(this); }
        /// <summary>Instantiate's hook for engine components whose state is not all in read-write properties.</summary>
        internal virtual void CloneFrom(Component source, Func<Object, Object> remap) { }
    }

    public class Behaviour : Component
    {
        bool enabledValue = true;
        public bool enabled
        {
            get => enabledValue;
            set { if (enabledValue == value) return; enabledValue = value; if (gameObject && gameObject.activeInHierarchy) Engine.EnabledChanged(this, value); }
        }
        public bool isActiveAndEnabled => enabledValue && gameObject && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new();
        internal bool awoken, started;
        public MonoBehaviour() { }
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy) { Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!"); return null; }
            return Coroutine.Start(this, routine);
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stop(); }
        public void StopAllCoroutines() { foreach (var c in coroutines.ToArray()) c.Stop(); }
        public static void print(object message) => Debug.Log(message);
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new();
        Transform parentValue;
        Vector3 localPositionValue;
        Quaternion localRotationValue = Quaternion.identity;
        Vector3 localScaleValue = Vector3.one;
        internal Transform() { }
        internal void AdoptFrom(Transform old)
        {
            parentValue = old.parentValue; localPositionValue = old.localPositionValue; localRotationValue = old.localRotationValue; localScaleValue = old.localScaleValue;
            if (parentValue is not null) parentValue.children[parentValue.children.IndexOf(old)] = this;
            foreach (var child in old.children) { children.Add(child); child.parentValue = this; }
        }
        public Transform parent { get => parentValue; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentValue is not null) t = t.parentValue; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        /// <summary>
        /// A root object always reports index 0 and ignores SetSiblingIndex here, while Unity
        /// orders root objects within their scene.
        /// </summary>
        public int GetSiblingIndex() => parentValue is null ? 0 : parentValue.children.IndexOf(this);
        public void SetSiblingIndex(int index) { if (parentValue is null) return; var list = parentValue.children; list.Remove(this); list.Insert(Math.Clamp(index, 0, list.Count), this); }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform parent) { for (var t = this; t is not null; t = t.parentValue) if (t == parent) return true; return false; }
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/')) { t = t.children.FirstOrDefault(c => c.gameObject.name == part); if (t is null) return null; }
            return t;
        }
        public void SetParent(Transform p) => SetParent(p, true);
        public virtual void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == parentValue) return;
            Vector3 world = position; Quaternion worldRotation = rotation; Vector3 scale = lossyScale;
            bool before = gameObject.activeInHierarchy;
            parentValue?.children.Remove(this);
            parentValue = parent;
            parent?.children.Add(this);
            if (parent is null) gameObject.scene = Engine.ActiveSceneId;
            if (worldPositionStays)
            {
                position = world; rotation = worldRotation;
                var ps = parent is null ? Vector3.one : parent.lossyScale;
                localScale = new Vector3(ps.x != 0 ? scale.x / ps.x : scale.x, ps.y != 0 ? scale.y / ps.y : scale.y, ps.z != 0 ? scale.z / ps.z : scale.z);
            }
            if (before != gameObject.activeInHierarchy) Engine.HierarchyActivationChanged(gameObject, gameObject.activeInHierarchy);
        }
        internal virtual Vector3 GetLocalPosition() => localPositionValue;
        internal virtual void SetLocalPosition(Vector3 value) => localPositionValue = value;
        public Vector3 localPosition { get => GetLocalPosition(); set => SetLocalPosition(value); }
        public Quaternion localRotation { get => localRotationValue; set => localRotationValue = value; }
        public Vector3 localScale { get => localScaleValue; set => localScaleValue = value; }
        public Vector3 localEulerAngles { get => Engine.EulerAngles(localRotationValue); set => localRotationValue = Quaternion.Euler(value); }
        public Vector3 eulerAngles { get => Engine.EulerAngles(rotation); set => rotation = Quaternion.Euler(value); }
        public Quaternion rotation
        {
            get => parentValue is null ? localRotationValue : parentValue.rotation * localRotationValue;
            set => localRotationValue = parentValue is null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }
        public Matrix4x4 localToWorldMatrix { get { var local = Matrix4x4.TRS(GetLocalPosition(), localRotationValue, localScaleValue); return parentValue is null || IsOverlayRoot ? local : parentValue.localToWorldMatrix * local; } }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 lossyScale => parentValue is null || IsOverlayRoot ? localScaleValue : Vector3.Scale(parentValue.lossyScale, localScaleValue);
        /// <summary>An overlay canvas places itself on the screen whatever its parents' transforms are.</summary>
        internal virtual bool IsOverlayRoot => false;
        public Vector3 TransformPoint(Vector3 p) { var t = this; while (t is not null) { p = t.localRotationValue * Vector3.Scale(p, t.localScaleValue) + t.GetLocalPosition(); if (t.IsOverlayRoot) break; t = t.parentValue; } return p; }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentValue is not null && !IsOverlayRoot) p = parentValue.InverseTransformPoint(p);
            p = Quaternion.Inverse(localRotationValue) * (p - GetLocalPosition());
            return new Vector3(localScaleValue.x != 0 ? p.x / localScaleValue.x : 0, localScaleValue.y != 0 ? p.y / localScaleValue.y : 0, localScaleValue.z != 0 ? p.z / localScaleValue.z : 0);
        }
        public Vector3 position
        {
            get => parentValue is null || IsOverlayRoot ? GetLocalPosition() : parentValue.TransformPoint(GetLocalPosition());
            set => SetLocalPosition(parentValue is null || IsOverlayRoot ? value : parentValue.InverseTransformPoint(value));
        }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Engine.LookRotation(value, Vector3.up); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Engine.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Engine.FromToRotation(Vector3.up, value); }
        public void LookAt(Vector3 worldPosition) { var d = worldPosition - position; if (d.sqrMagnitude > 0) rotation = Engine.LookRotation(d, Vector3.up); }
        public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(xAngle, yAngle, zAngle, Space.Self);
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo)
        {
            var q = Quaternion.Euler(xAngle, yAngle, zAngle);
            if (relativeTo == Space.Self) localRotationValue = localRotationValue * q; else rotation = q * rotation;
        }
        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            if (relativeTo == Space.Self) localRotationValue = localRotationValue * q; else rotation = q * rotation;
        }
    }

    /// <summary>
    /// Instantiate. A GameObject is rebuilt inactive: children, the same components, the read-write properties of engine components,
    /// the serialized fields (public or [SerializeField]) of the game's scripts, with references into the copied hierarchy pointing at the copies.
    /// Then it is placed and activated as the original was, so Awake and OnEnable see the copied fields. Assets are copied by CloneAsset.
    /// </summary>
    static class Cloner
    {
        static readonly object Skip = new();
        static readonly HashSet<string> derived = new() { "name", "tag", "material", "materials", "sharedMaterial", "mesh", "bounds", "offsetMin", "offsetMax", "normalizedPosition", "horizontalNormalizedPosition", "verticalNormalizedPosition" };
        internal static T Clone<T>(T original, Transform parent, bool worldPositionStays, (Vector3 position, Quaternion rotation)? at) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is not GameObject && original is not Component) { var asset = original.CloneAsset(); asset.name = original.name + "(Clone)"; return (T)asset; }
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<object, object>();
            var root = Build(source, map, null);
            foreach (var pair in map.ToList()) if (pair.Key is Component from && from is not Transform) { CopyState(from, (Component)pair.Value, map); ((Component)pair.Value).CloneFrom(from, o => o is not null && map.TryGetValue(o, out var copy) ? (Object)copy : o); }
            root.name = source.name + "(Clone)";
            var t = root.transform;
            if (parent is not null) t.SetParent(parent, false);
            if (at is { } place) { t.position = place.position; t.rotation = place.rotation; }
            else if (parent is null || worldPositionStays) { t.position = source.transform.position; t.rotation = source.transform.rotation; }
            if (source.activeSelf) root.SetActive(true);
            return (T)map[original];
        }
        static GameObject Build(GameObject source, Dictionary<object, object> map, GameObject parentCopy)
        {
            var go = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            if (parentCopy is null) go.SetActive(false);
            if (source.transform is RectTransform) go.AddComponent(typeof(RectTransform));
            if (parentCopy is not null) { go.transform.SetParent(parentCopy.transform, false); if (!source.activeSelf) go.SetActive(false); }
            map[source] = go; map[source.transform] = go.transform;
            var from = source.transform; var to = go.transform;
            CopyState(from, to, map);
            to.localPosition = from is RectTransform ? new Vector3(to.localPosition.x, to.localPosition.y, from.localPosition.z) : from.localPosition;
            to.localRotation = from.localRotation; to.localScale = from.localScale;
            foreach (var c in source.components.ToArray())
            {
                if (!c || c is Transform) continue;
                var made = go.components.FirstOrDefault(x => x.GetType() == c.GetType() && !map.ContainsValue(x));
                map[c] = made ?? go.AddComponent(c.GetType());
            }
            foreach (var child in source.transform.children.ToArray()) Build(child.gameObject, map, go);
            return go;
        }
        static bool Engine(Type type) => type.Assembly == typeof(Object).Assembly;
        static void CopyState(Component from, Component to, Dictionary<object, object> map)
        {
            for (var type = from.GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                if (!Engine(type)) { CopyDeclared(type, from, to, map, 0); continue; }
                foreach (var property in type.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    if (!property.CanRead || property.SetMethod is not { IsPublic: true } || property.GetIndexParameters().Length > 0 || derived.Contains(property.Name) || type == typeof(Transform)) continue;
                    try { var value = Remap(property.GetValue(from), map, 0); if (value != Skip) property.SetValue(to, value); } catch (Exception) { }
                }
            }
        }
        /// <summary>Copies the serialized fields of a script or serializable object, stopping at the engine's own classes.</summary>
        internal static void CopyFields(object from, object to, Dictionary<object, object> map, int depth)
        {
            for (var type = from.GetType(); type != null && type != typeof(object) && !Engine(type); type = type.BaseType) CopyDeclared(type, from, to, map, depth);
        }
        static void CopyDeclared(Type type, object from, object to, Dictionary<object, object> map, int depth)
        {
            foreach (var field in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
            {
                if (field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute), false) || !(field.IsPublic || field.IsDefined(typeof(SerializeField), false))) continue;
                var value = Remap(field.GetValue(from), map, depth);
                if (value != Skip) field.SetValue(to, value);
            }
        }
        static object Remap(object value, Dictionary<object, object> map, int depth)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var copy) ? copy : o;
                case string or ValueType: return value;
                // Delegates and UnityEvents are not copied, so the copy keeps whatever value its
                // own construction gave; Unity's Instantiate copies a UnityEvent's persistent
                // listeners.
                case Delegate or Events.UnityEventBase: return Skip;
                case Array array:
                    {
                        var result = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                        for (int i = 0; i < array.Length; i++) { var v = Remap(array.GetValue(i), map, depth + 1); result.SetValue(v == Skip ? null : v, i); }
                        return result;
                    }
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    {
                        var result = (IList)Activator.CreateInstance(value.GetType());
                        foreach (var item in list) { var v = Remap(item, map, depth + 1); result.Add(v == Skip ? null : v); }
                        return result;
                    }
            }
            var type = value.GetType();
            if (!type.IsDefined(typeof(SerializableAttribute), false) || depth >= 10 || (type.Namespace ?? "").StartsWith("System")) return Skip;
            var made = type.GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null) is { } ctor ? ctor.Invoke(null) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            CopyFields(value, made, map, depth + 1);
            return made;
        }
    }
}
