// Stand-in for the engine's object model (UnityEngine.Object, GameObject, Component, Transform,
// Behaviour, MonoBehaviour): objects in one scene, a destroyed object reads as null, components
// found by type, and a transform hierarchy that carries children along.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        private static int lastId;
        private readonly int id = ++lastId;
        private string objectName = "";
        internal bool destroyed;

        public HideFlags hideFlags;

        public virtual string name { get => objectName; set => objectName = value; }

        public int GetInstanceID() => id;

        // Removed at the end of this frame, or once the delay has passed.
        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj is not null) EngineLoop.ScheduleDestroy(obj, Time.time + t);
        }

        // There is one scene, so everything lasts anyway.
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.Where(go => go.activeInHierarchy).SelectMany(go => go.Components).OfType<T>().ToArray();

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        internal virtual void DestroyNow() => destroyed = true;

        private static bool Alive(Object o) => o is not null && !o.destroyed;

        public static bool operator ==(Object a, Object b) =>
            Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => Alive(o);

        /// <summary>
        /// Compares references alone in this stub, so a destroyed object does not equal null,
        /// unlike the engine's Equals, which treats a destroyed object as null just as == does.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => id;

        /// <summary>
        /// Gives the bare name in this stub, where the engine's Object.ToString adds the type in
        /// brackets after the name.
        /// </summary>
        public override string ToString() => name;
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool active = true;

        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            All.Add(this);
            transform = AddComponent<Transform>();
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => active = value;

        public bool CompareTag(string other) => tag == other;

        // The component's Awake runs at once, as the engine does for an object in the scene.
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            Components.Add(component);
            EngineLoop.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>() =>
            SelfAndChildren().Where(go => go.activeInHierarchy).SelectMany(go => go.Components.OfType<T>()).ToArray();

        /// <summary>
        /// This stub climbs through inactive parents as well, while the engine's overload without
        /// includeInactive returns components only from active GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform at = transform; at != null; at = at.parent)
            {
                T found = at.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        private IEnumerable<GameObject> SelfAndChildren() =>
            new[] { this }.Concat(transform.children.SelectMany(child => child.gameObject.SelfAndChildren()));

        // A shape with a renderer and a box collider of its size.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject primitive = new GameObject(type.ToString());
            primitive.AddComponent<Renderer>();
            primitive.AddComponent<Collider>();
            return primitive;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component component in Components.ToArray()) component.DestroyNow();
            transform.SetParent(null);
            All.Remove(this);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public bool CompareTag(string other) => gameObject.CompareTag(other);

        internal override void DestroyNow()
        {
            gameObject.Components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> Routines = new List<Coroutine>();

        // Runs to the first yield now; the rest is resumed by the frame.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine started = new Coroutine(routine);
            Routines.Add(started);
            started.Step();
            return started;
        }

        internal override void DestroyNow()
        {
            foreach (Coroutine routine in Routines.ToArray()) routine.Stop();
            Routines.Clear();
            base.DestroyNow();
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class Coroutine
    {
        private readonly IEnumerator routine;
        private float resumeAt;
        private int steppedFrame = -1;
        internal bool Done { get; private set; }

        internal Coroutine(IEnumerator routine) { this.routine = routine; }

        internal void Step()
        {
            // Once a frame at most: a routine started in this frame's Update resumes in the next.
            if (Done || Time.time < resumeAt || steppedFrame == Time.frameCount) return;
            steppedFrame = Time.frameCount;
            try
            {
                if (!routine.MoveNext()) { Done = true; return; }
                // Any yielded value other than WaitForSeconds waits one frame in this stub, a
                // started Coroutine included, while the engine waits until a yielded Coroutine
                // finishes.
                resumeAt = routine.Current is WaitForSeconds wait ? Time.time + wait.Seconds : 0f;
            }
            catch (Exception e)
            {
                Done = true;
                EngineLoop.Report(e);
            }
        }

        // Its finally blocks run, as when the engine drops the routine of a destroyed object.
        internal void Stop()
        {
            if (Done) return;
            Done = true;
            (routine as IDisposable)?.Dispose();
        }
    }

    public class Transform : Component
    {
        private Vector3 localPosition;
        private Quaternion localRotation = Quaternion.identity;
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localScale = Vector3.one;

        public Transform parent => parentTransform;

        // Keeps the world position and rotation, as the engine does by default.
        public void SetParent(Transform value)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = value;
            parentTransform?.children.Add(this);
            position = worldPosition;
            rotation = worldRotation;
        }

        public Vector3 position
        {
            // The parent's scale plays no part in this stub, so a scaled parent does not stretch
            // its children's offsets as it does in the engine.
            get => parentTransform == null ? localPosition : parentTransform.position + parentTransform.rotation * localPosition;
            set => localPosition = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * (value - parentTransform.position);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;

        public Vector3 forward => rotation * Vector3.forward;
    }
}
