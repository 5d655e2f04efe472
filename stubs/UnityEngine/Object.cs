// Stand-in for Unity's object model: Object with Unity's null for destroyed objects, GameObject,
// Component, Transform and MonoBehaviour. The engine's own part (calling Awake, Update, OnGUI...)
// is in Engine.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;

        public virtual string name { get; set; }

        // Unity's overloaded null check: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed;
            bool bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override bool Equals(object other) => other is Object o && this == o;

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => name;

        public static void Destroy(Object obj)
        {
            if (obj == null)
                return;
            if (obj is GameObject go)
            {
                foreach (Component c in go.Components.ToList())
                    Destroy(c);
            }
            else if (obj is MonoBehaviour behaviour)
            {
                Engine.Remove(behaviour);
            }
            // The object is marked at once, so == null is true straight away; Unity destroys at
            // the end of the frame.
            obj.m_destroyed = true;
        }

        // There is only one scene here, so nothing is ever unloaded.
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>Copies the original's GameObject with every component, as a prefab is instantiated.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent = null) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(object)original).gameObject;
            // The copy keeps the source's name, where Unity appends "(Clone)", and child objects
            // are not copied as Unity copies them.
            var copy = new GameObject(source.name);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.transform.parent = parent;
            Component match = null;
            foreach (Component c in source.Components)
            {
                if (c is Transform)
                    continue;
                Component clone = c.CloneFor(copy);
                if (ReferenceEquals(c, original))
                    match = clone;
            }
            return original is GameObject ? (T)(object)copy : (T)(object)match;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component
        {
            var component = Activator.CreateInstance<T>();
            Attach(component);
            return component;
        }

        public T GetComponent<T>() => Components.Where(c => c != null).OfType<T>().FirstOrDefault();

        internal void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
            if (component is MonoBehaviour behaviour)
                Engine.Add(behaviour);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal virtual Component CloneFor(GameObject owner)
        {
            var clone = (Component)MemberwiseClone();
            owner.Attach(clone);
            return clone;
        }
    }

    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Transform parent { get; set; }
        public Vector3 forward => rotation * Vector3.forward;
    }

    public sealed class Coroutine
    {
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private List<IEnumerator> m_coroutines = new List<IEnumerator>();

        /// <summary>Runs the routine up to its first yield now, then one step a frame after Update.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext())
                m_coroutines.Add(routine);
            return new Coroutine();
        }

        internal void StepCoroutines()
        {
            foreach (IEnumerator routine in m_coroutines.ToList())
            {
                if (!routine.MoveNext())
                    m_coroutines.Remove(routine);
            }
        }

        internal override Component CloneFor(GameObject owner)
        {
            var clone = (MonoBehaviour)MemberwiseClone();
            clone.m_coroutines = new List<IEnumerator>();
            owner.Attach(clone);
            return clone;
        }
    }
}
