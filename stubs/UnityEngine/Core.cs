// A stand-in for Unity's engine, which can't be had here. It holds only the members that
// KerbalFrost, the example and the tests call, and does the work those calls rely on:
// objects and Unity's null, the hierarchy with its transforms, and the frame loop.
// Drawing, physics and sound output are the engine's and are not rebuilt.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        private static readonly List<Object> PendingDestroy = new List<Object>();
        private readonly int id = ++nextId;
        private bool destroyed;

        public string name { get; set; } = "";

        public int GetInstanceID()
        {
            return id;
        }

        // Unity carries a destroy out at the end of the frame, not at the call.
        public static void Destroy(Object obj)
        {
            if (obj != null && !PendingDestroy.Contains(obj))
            {
                PendingDestroy.Add(obj);
            }
        }

        /// <summary>
        /// Unlike Unity, which leaves out objects on inactive GameObjects, this stub also returns
        /// components of inactive ones.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.All)
            {
                if (go is T)
                {
                    found.Add((T)(Object)go);
                }
                foreach (Component c in go.components)
                {
                    if (c is T)
                    {
                        found.Add((T)(Object)c);
                    }
                }
            }
            return found.ToArray();
        }

        internal static void FlushDestroyed()
        {
            while (PendingDestroy.Count > 0)
            {
                Object o = PendingDestroy[0];
                PendingDestroy.RemoveAt(0);
                o.DestroyNow();
            }
        }

        internal void DestroyNow()
        {
            if (destroyed)
            {
                return;
            }
            OnDestroyed();
            destroyed = true;
        }

        internal virtual void OnDestroyed()
        {
        }

        // Unity's null: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return this == other as Object;
        }

        public override int GetHashCode()
        {
            return id;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            All.Add(this);
        }

        private bool activeSelf = true;

        public Transform transform { get; }
        public int layer { get; set; }

        public bool activeInHierarchy
        {
            get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        /// <summary>
        /// Unity sends OnEnable or OnDisable when activation changes; this stub only stores the
        /// flag.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>
        /// Unity sends Awake as soon as a component is added to an active GameObject; this stub
        /// waits for the next RunFrame.
        /// </summary>
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            c.OnAdded();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T)
                {
                    return (T)(object)c;
                }
            }
            return default(T);
        }

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.DestroyNow();
            }
            for (int i = components.Count - 1; i >= 0; i--)
            {
                components[i].DestroyNow();
            }
            transform.SetParent(null, false);
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component c in gameObject.components)
            {
                if (c is T)
                {
                    found.Add((T)(object)c);
                }
            }
            return found.ToArray();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>(GetComponents<T>());
            foreach (Transform child in transform.children)
            {
                if (includeInactive || child.gameObject.activeInHierarchy)
                {
                    found.AddRange(child.GetComponentsInChildren<T>(includeInactive));
                }
            }
            return found.ToArray();
        }

        // A component that brings others with it adds them here.
        internal virtual void OnAdded()
        {
        }

        internal override void OnDestroyed()
        {
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Unity sends OnEnable and OnDisable when this changes; in this stub it is a plain
        /// property.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private const BindingFlags Declared =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private readonly List<IEnumerator> coroutines = new List<IEnumerator>();
        private bool awoken;
        private bool started;

        // Runs to the first yield now; "yield return null" then waits a frame.
        public void StartCoroutine(IEnumerator routine)
        {
            // Whatever the routine yields, this stub resumes it after one frame; Unity honours
            // wait objects such as WaitForSeconds.
            if (routine.MoveNext())
            {
                coroutines.Add(routine);
            }
        }

        // Unity's frame loop: one frame of dt seconds.
        public static void RunFrame(float dt)
        {
            Time.Advance(dt);
            List<MonoBehaviour> all = new List<MonoBehaviour>();
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (go.activeInHierarchy)
                {
                    all.AddRange(go.transform.GetComponents<MonoBehaviour>());
                }
            }
            foreach (MonoBehaviour b in all)
            {
                if (!b.awoken)
                {
                    b.awoken = true;
                    b.Send("Awake");
                }
            }
            foreach (MonoBehaviour b in all)
            {
                if (!b.started && b.enabled)
                {
                    b.started = true;
                    b.Send("Start");
                }
            }
            // Unity may run FixedUpdate zero or several times in a frame, depending on the fixed
            // timestep; this stub runs it exactly once per frame, and it never sends LateUpdate.
            Each(all, "FixedUpdate");
            Each(all, "Update");
            foreach (MonoBehaviour b in all)
            {
                if (b.started && b.enabled)
                {
                    b.coroutines.RemoveAll(c => !c.MoveNext());
                }
            }
            foreach (ParticleSystem ps in FindObjectsOfType<ParticleSystem>())
            {
                ps.Tick(dt);
            }
            GUI.BeginFrame();
            // Unity calls OnGUI once per GUI event, several times in a frame; this stub calls it
            // once.
            Each(all, "OnGUI");
            GUI.EndFrame();
            FlushDestroyed();
        }

        private static void Each(List<MonoBehaviour> all, string message)
        {
            foreach (MonoBehaviour b in all)
            {
                if (b.started && b.enabled)
                {
                    b.Send(message);
                }
            }
        }

        // Unity reaches its message methods whatever their access, in base classes too.
        private void Send(string message)
        {
            for (Type t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, Declared, null, Type.EmptyTypes, null);
                if (m == null)
                {
                    continue;
                }
                try
                {
                    m.Invoke(this, null);
                }
                catch (TargetInvocationException ex)
                {
                    // Unity logs a script's exception and goes on with the frame.
                    Debug.LogError(ex.InnerException);
                }
                return;
            }
        }

        internal override void OnDestroyed()
        {
            if (awoken)
            {
                Send("OnDestroy");
            }
            coroutines.Clear();
            base.OnDestroyed();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 localPos;
        private Quaternion localRot = Quaternion.identity;
        private Vector3 localScl = Vector3.one;

        internal Transform parent { get; private set; }

        public Vector3 localPosition
        {
            get { return localPos; }
            set { localPos = value; }
        }

        public Quaternion localRotation
        {
            get { return localRot; }
            set { localRot = value; }
        }

        public Vector3 localScale
        {
            get { return localScl; }
            set { localScl = value; }
        }

        public Vector3 position
        {
            get { return parent == null ? localPos : parent.TransformPoint(localPos); }
            set { localPos = parent == null ? value : parent.worldToLocalMatrix.MultiplyPoint3x4(value); }
        }

        public Quaternion rotation
        {
            get { return parent == null ? localRot : parent.rotation * localRot; }
            set { localRot = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
        }

        // Exact for uniform scales; Unity's own lossyScale is an approximation too.
        public Vector3 lossyScale
        {
            get { return parent == null ? localScl : Vector3.Scale(parent.lossyScale, localScl); }
        }

        public Vector3 up
        {
            get { return rotation * Vector3.up; }
        }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPos, localRot, localScl);
                return parent == null ? local : parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.InverseTRS(localPos, localRot, localScl);
                return parent == null ? local : local * parent.worldToLocalMatrix;
            }
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            return localToWorldMatrix.MultiplyPoint3x4(point);
        }

        public Vector3 InverseTransformDirection(Vector3 direction)
        {
            return Quaternion.Inverse(rotation) * direction;
        }

        public Transform Find(string childName)
        {
            // Unity's Find also accepts a slash-separated path; this stub compares direct
            // children's names only.
            return children.Find(c => c.gameObject.name == childName);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            if (parent != null)
            {
                parent.children.Remove(this);
            }
            parent = newParent;
            if (newParent != null)
            {
                newParent.children.Add(this);
            }
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = newParent == null ? Vector3.one : newParent.lossyScale;
                localScl = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
        }
    }
}
