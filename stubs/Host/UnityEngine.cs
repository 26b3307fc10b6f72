// Stand-in for the Unity engine and its input system, which can't be had here: only the members
// that src/, the stand-in game and the example call. One frame runs per Time.RunFrame(); physics
// is plain (a linecast hits nothing) and there are no inactive objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _lastId;
        private readonly int _id = ++_lastId;

        public virtual string name { get; set; }

        public int GetInstanceID() => _id;
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeInHierarchy => true;
        internal IEnumerable<Component> Components => _components;

        public Component GetComponent(Type type) => _components.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponent<T>() where T : Component => (T)GetComponent(typeof(T));

        // Like the engine, a new component's Awake runs inside AddComponent.
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            _components.Add(component);
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return gameObject.Components.OfType<T>()
                .Concat(transform.Children.SelectMany(child => child.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }
    }

    public sealed class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Vector3 eulerAngles { get; set; }
        public Vector3 localEulerAngles { get; set; }
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);
        public Vector3 lossyScale { get; set; } = new Vector3(1f, 1f, 1f);

        public Vector3 position
        {
            // Parent rotation and scale are ignored here: the world position is the parent's plus
            // the local offset, while Unity applies the parent's rotation and scale.
            get => _parent == null ? localPosition : _parent.position + localPosition;
            set => localPosition = _parent == null ? value : value - _parent.position;
        }

        // As in the engine, a new parent keeps the world position.
        public Transform parent
        {
            get => _parent;
            set
            {
                Vector3 world = position;
                _parent?.Children.Remove(this);
                _parent = value;
                _parent?.Children.Add(this);
                position = world;
            }
        }
    }

    public class MonoBehaviour : Component
    {
        private static readonly List<IEnumerator> Coroutines = new List<IEnumerator>();

        // Runs the routine to its first yield now; Time.RunFrame steps it once a frame after that.
        public void StartCoroutine(IEnumerator routine)
        {
            // This stub keeps routines in one static list not tied to the behaviour and resumes
            // them once a frame whatever they yield; Unity returns a Coroutine, ties it to the
            // object and honours yields such as WaitForSeconds.
            if (routine.MoveNext()) Coroutines.Add(routine);
        }

        internal static void StepCoroutines()
        {
            foreach (IEnumerator routine in Coroutines.ToArray())
                if (!routine.MoveNext()) Coroutines.Remove(routine);
        }
    }

    public sealed class Camera : Component
    {
    }

    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float unscaledTime { get; private set; }

        // Stand-in only: runs one frame of 1/60 s.
        public static void RunFrame()
        {
            frameCount++;
            unscaledTime += 1f / 60f;
            MonoBehaviour.StepCoroutines();
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public struct Bounds
    {
        public Vector3 center, size;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// Bounds have zero size here for every collider but BoxCollider, whose size ignores scale;
        /// Unity gives the collider's world-space box.
        /// </summary>
        public virtual Bounds bounds => new Bounds { center = transform.position };
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);
        public override Bounds bounds => new Bounds { center = transform.position + center, size = size };
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; }
        public float height { get; set; }
        public int direction { get; set; }
    }

    public struct RaycastHit
    {
        public Collider collider;
    }

    public enum QueryTriggerInteraction
    {
        Ignore = 1
    }

    public static class Physics
    {
        // Plain physics: nothing is ever in the way.
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return false;
        }
    }

    public static class LayerMask
    {
        /// <summary>
        /// Every layer but 0 gives an empty name here, while Unity also names its built-in layers,
        /// such as 5, UI.
        /// </summary>
        public static string LayerToName(int layer) => layer == 0 ? "Default" : "";
    }
}

namespace UnityEngine.InputSystem
{
    public sealed class InputAction
    {
        public struct CallbackContext
        {
            public bool performed { get; set; }
        }
    }
}
