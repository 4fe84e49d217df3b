/*
 * Stand-in for the Unity engine: objects, components with their Awake and OnDestroy messages,
 * transforms and the little maths the plug-in uses. Nothing is rendered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None
    }

    public class Object
    {
        // Every object not yet destroyed, for FindObjectsByType.
        private static readonly List<Object> Live = new List<Object>();

        public string name { get; set; }

        protected Object()
        {
            Live.Add(this);
        }

        /// <summary>
        /// Objects on inactive GameObjects are returned too, unlike Unity, where this overload
        /// leaves them out.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return Live.OfType<T>().ToArray();
        }

        /// <summary>
        /// Destruction happens at once here and child objects survive, unlike Unity, which destroys
        /// at the end of the frame and takes the children with it.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null || !Live.Remove(obj))
            {
                return;
            }
            if (obj is GameObject gameObject)
            {
                foreach (Component component in gameObject.Components.ToArray())
                {
                    Destroy(component);
                }
            }
            else if (obj is Component component)
            {
                component.gameObject.Components.Remove(component);
                component.Send("OnDestroy");
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        // As in Unity, a RectTransform among the types takes the place of the plain Transform.
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            // Component types other than RectTransform are ignored, unlike Unity, which adds each
            // listed component.
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value)
            {
                foreach (Component component in Components.ToArray())
                {
                    component.Wake();
                }
            }
        }

        public T GetComponent<T>() where T : class
        {
            return Components.OfType<T>().FirstOrDefault();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            Attach(component);
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
            if (activeSelf)
            {
                component.Wake();
            }
        }
    }

    public class Component : Object
    {
        private bool awake;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        // Awake runs once, when the component is on an active object.
        internal void Wake()
        {
            if (!awake)
            {
                awake = true;
                Send("Awake");
            }
        }

        // Calls a message method such as Awake or OnDestroy, public or private, if the type has one.
        internal void Send(string message)
        {
            if (awake)
            {
                GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                    ?.Invoke(this, null);
            }
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public Transform Find(string name)
        {
            // Only a direct child's exact name matches here, while Unity also accepts a
            // slash-separated path.
            return children.Find(child => child.gameObject.name == name);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##})", x, y);
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
    }
}

namespace UnityEngine.UI
{
    public class Text
    {
        public string text { get; set; }
    }
}
