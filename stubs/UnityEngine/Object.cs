// Stand-in for the Unity engine, which does not run here: objects, game objects and their
// components.
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool m_destroyed;

        public string name { get; set; }

        /// <summary>
        /// As in Unity, a destroyed object compares equal to null.
        /// </summary>
        public static bool operator ==(Object left, Object right)
        {
            bool leftIsNull = ReferenceEquals(left, null) || left.m_destroyed;
            bool rightIsNull = ReferenceEquals(right, null) || right.m_destroyed;
            if (leftIsNull || rightIsNull)
            {
                return leftIsNull && rightIsNull;
            }
            return ReferenceEquals(left, right);
        }

        public static bool operator !=(Object left, Object right)
        {
            return !(left == right);
        }

        public override bool Equals(object other)
        {
            return base.Equals(other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Does nothing here, while Unity keeps the object through a Single scene load; this stub's
        /// scene loads destroy no objects either.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)original.Clone();
        }

        /// <summary>
        /// The parent, and in the overloads below the position and rotation, are ignored here;
        /// Unity places the clone by them.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return Instantiate(original);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Instantiate(original);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return Instantiate(original);
        }

        public static void Destroy(Object target)
        {
            // Destroys at once, whereas Unity delays destruction until after the current Update
            // loop.
            if (target == null)
            {
                return;
            }
            target.m_destroyed = true;
            target.OnDestroyed();
        }

        internal virtual Object Clone()
        {
            Object clone = (Object)MemberwiseClone();
            clone.name = name + "(Clone)";
            return clone;
        }

        internal virtual void OnDestroyed()
        {
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            m_components.Add(component);
            return component;
        }

        public bool TryGetComponent<T>(out T component)
        {
            foreach (Component candidate in m_components)
            {
                if (candidate is T match)
                {
                    component = match;
                    return true;
                }
            }
            component = default;
            return false;
        }

        internal override Object Clone()
        {
            // Gives a bare GameObject with no components, unlike Unity, which copies them.
            return new GameObject(name + "(Clone)");
        }

        /// <summary>
        /// Calls OnDestroy on each MonoBehaviour, as Unity does by name.
        /// </summary>
        internal override void OnDestroyed()
        {
            foreach (Component component in m_components)
            {
                MethodInfo onDestroy = component.GetType().GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (component is MonoBehaviour && onDestroy != null)
                {
                    onDestroy.Invoke(component, null);
                }
                Destroy(component);
            }
        }
    }

    public class Component : Object
    {
    }

    public class MonoBehaviour : Component
    {
        /// <summary>
        /// Runs the routine to its first yield; WaitForEndOfFrame resumes it at the end of the frame.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            Engine.Resume(routine);
        }
    }

    public sealed class WaitForEndOfFrame
    {
    }

    public class Transform
    {
    }

    public struct Vector3
    {
    }

    public struct Quaternion
    {
    }

    [System.AttributeUsage(System.AttributeTargets.Field)]
    public sealed class SerializeField : System.Attribute
    {
    }
}
