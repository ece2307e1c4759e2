// Stand-in for the Unity engine's core (UnityEngine), which cannot run here. It holds only what the
// plug-in and the stand-in game call, plus Engine, the frame loop that a host drives.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed;
            bool bNull = (object)b == null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Object o && this == o;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>Deep-copies a GameObject with its children and components.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            // Only a GameObject original works in this stub: a Component throws
            // InvalidCastException, whereas Unity copies the component's GameObject and returns
            // the matching component of the copy.
            GameObject copy = GameObject.Clone((GameObject)(Object)original, map);
            foreach (Object clone in map.Values)
            {
                RemapReferences(clone, map);
            }

            copy.transform.SetParent(parent, worldPositionStays);
            foreach (Object clone in map.Values)
            {
                if (clone is MonoBehaviour behaviour)
                {
                    Engine.Send(behaviour, "Awake");
                }
            }

            return (T)(Object)copy;
        }

        /// <summary>
        /// Destroys at once and sends OnDestroy immediately; Unity defers destruction to the end of
        /// the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null)
            {
                return;
            }

            if (obj is GameObject gameObject)
            {
                gameObject.DestroyHierarchy();
            }
            else if (obj is Component component)
            {
                component.gameObject.RemoveComponent(component);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        private static void RemapReferences(Object clone, Dictionary<Object, Object> map)
        {
            for (Type type = clone.GetType(); type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(clone);
                    if (value is Object reference && map.TryGetValue(reference, out Object mapped))
                    {
                        field.SetValue(clone, mapped);
                    }
                    else if (value is UnityEvent unityEvent)
                    {
                        field.SetValue(clone, unityEvent.Copy());
                    }
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;

        public int layer;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            AddComponent(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? typeof(RectTransform) : typeof(Transform));
            Engine.Objects.Add(this);
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                {
                    AddComponent(type);
                }
            }
        }

        private GameObject()
        {
            Engine.Objects.Add(this);
        }

        public Transform transform => (Transform)_components[0];
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only sets the flag; Unity also sends OnEnable or OnDisable.
        /// </summary>
        public void SetActive(bool value)
        {
            _activeSelf = value;
        }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            _components.Add(component);
            // Only Awake is sent; Start and OnEnable, which Unity also calls, are never sent by
            // this stub.
            if (component is MonoBehaviour behaviour)
            {
                Engine.Send(behaviour, "Awake");
            }

            return component;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component component in _components)
            {
                if (component is T match)
                {
                    return match;
                }
            }

            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive) where T : class
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        internal IEnumerable<Component> Components => _components.ToArray();

        private void Collect<T>(List<T> found, bool includeInactive) where T : class
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }

            foreach (Component component in _components)
            {
                if (component is T match)
                {
                    found.Add(match);
                }
            }

            foreach (Transform child in transform.children)
            {
                child.gameObject.Collect(found, includeInactive);
            }
        }

        internal static GameObject Clone(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject { name = source.name, layer = source.layer, _activeSelf = source._activeSelf };
            map[source] = copy;
            foreach (Component component in source._components)
            {
                Component clone = component.CloneShallow();
                clone.gameObject = copy;
                copy._components.Add(clone);
                map[component] = clone;
            }

            foreach (Transform child in source.transform.children.ToArray())
            {
                Clone(child.gameObject, map).transform.SetParent(copy.transform, false);
            }

            return copy;
        }

        internal void RemoveComponent(Component component)
        {
            if (component is MonoBehaviour behaviour)
            {
                Engine.Send(behaviour, "OnDestroy");
            }

            component.destroyed = true;
            _components.Remove(component);
        }

        internal void DestroyHierarchy()
        {
            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.DestroyHierarchy();
            }

            foreach (Component component in _components.ToArray())
            {
                if (component is MonoBehaviour behaviour)
                {
                    Engine.Send(behaviour, "OnDestroy");
                }

                component.destroyed = true;
            }

            transform.SetParent(null, false);
            destroyed = true;
            Engine.Objects.Remove(this);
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

        public T GetComponent<T>() where T : class
        {
            return gameObject.GetComponent<T>();
        }

        internal virtual Component CloneShallow()
        {
            return (Component)MemberwiseClone();
        }
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 position { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>
        /// worldPositionStays is ignored and position is not tied to the parent; Unity recomputes
        /// the local position, rotation and scale when it is true.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (parent != null)
            {
                parent.children.Remove(this);
            }

            parent = newParent;
            if (newParent != null)
            {
                newParent.children.Add(this);
            }
        }

        /// <summary>Finds a child by name, or by a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.Find(child => child.name == part);
                if (current == null)
                {
                    return null;
                }
            }

            return current;
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform current = this; current != null; current = current.parent)
            {
                if (current == ancestor)
                {
                    return true;
                }
            }

            return false;
        }

        public void SetAsLastSibling()
        {
            if (parent != null)
            {
                parent.children.Remove(this);
                parent.children.Add(this);
            }
        }

        internal override Component CloneShallow()
        {
            Transform clone = (Transform)base.CloneShallow();
            clone.children = new List<Transform>();
            clone.parent = null;
            return clone;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 pivot;
        public Vector2 offsetMin;
        public Vector2 offsetMax;
        public Vector2 sizeDelta;
        public Vector2 anchoredPosition;

        /// <summary>
        /// Width and height come from sizeDelta alone; Unity derives the rect from the anchors and
        /// the parent's size as well.
        /// </summary>
        public Rect rect => new Rect { width = sizeDelta.x, height = sizeDelta.y };
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main { get; set; }

        public float fieldOfView = 60f;

        /// <summary>A pinhole camera at its position looking along +z: x and y in pixels, z the depth.</summary>
        public Vector3 WorldToScreenPoint(Vector3 point)
        {
            // Camera rotation is ignored here, unlike Unity, which applies it. With the default
            // 60° field of view, focal = 540 / tan 30° ≈ 935, so a point 1 to the right and 10
            // ahead of the camera maps to x ≈ 960 + 93.5 = 1053.5.
            Vector3 local = point + transform.position * -1f;
            float focal = Screen.height * 0.5f / (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            return local.z <= 0f
                ? new Vector3(0f, 0f, local.z)
                : new Vector3(Screen.width * 0.5f + local.x / local.z * focal, Screen.height * 0.5f + local.y / local.z * focal, local.z);
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080; Unity reports the actual screen or window size.
        /// </summary>
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    /// <summary>
    /// Not part of Unity: the player loop that a host drives, since no Unity player runs here.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();

        /// <summary>Lets time pass in frames of at most 0.1 s, calling Update on every enabled behaviour of an active object.</summary>
        public static void Step(float seconds)
        {
            do
            {
                float frame = Math.Min(seconds, 0.1f);
                seconds -= frame;
                Time.unscaledTime += frame;
                foreach (MonoBehaviour behaviour in Behaviours())
                {
                    if (!behaviour.destroyed && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                    {
                        Send(behaviour, "Update");
                    }
                }
            }
            while (seconds > 0f);
        }

        /// <summary>Quits as Unity does: OnApplicationQuit on every behaviour, then every object is destroyed.</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour behaviour in Behaviours())
            {
                Send(behaviour, "OnApplicationQuit");
            }

            foreach (GameObject gameObject in Objects.ToArray())
            {
                Object.Destroy(gameObject);
            }
        }

        internal static void Send(MonoBehaviour behaviour, string message)
        {
            for (Type type = behaviour.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(behaviour, null);
                    return;
                }
            }
        }

        private static List<MonoBehaviour> Behaviours()
        {
            List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
            foreach (GameObject gameObject in Objects.ToArray())
            {
                foreach (Component component in gameObject.Components)
                {
                    if (component is MonoBehaviour behaviour)
                    {
                        behaviours.Add(behaviour);
                    }
                }
            }

            return behaviours;
        }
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

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);

        public static Vector2 operator +(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x + b.x, a.y + b.y);
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator *(Vector3 a, float d)
        {
            return new Vector3(a.x * d, a.y * d, a.z * d);
        }
    }

    public struct Rect
    {
        public float width;
        public float height;
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public static class ColorUtility
    {
        /// <summary>Parses #RGB, #RRGGBB or #RRGGBBAA.</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 1f);
            // Only the # forms are read: color names such as "red" and the #RGBA form, which Unity
            // accepts, return false here.
            if (htmlString == null || !htmlString.StartsWith("#", StringComparison.Ordinal))
            {
                return false;
            }

            string hex = htmlString.Substring(1);
            if (hex.Length == 3)
            {
                hex = new string(new[] { hex[0], hex[0], hex[1], hex[1], hex[2], hex[2] });
            }

            if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint value))
            {
                return false;
            }

            if (hex.Length == 6)
            {
                value = (value << 8) | 0xFF;
            }

            color = new Color((value >> 24) / 255f, ((value >> 16) & 0xFF) / 255f, ((value >> 8) & 0xFF) / 255f, (value & 0xFF) / 255f);
            return true;
        }
    }

    public static class Mathf
    {
        public static float Max(params float[] values)
        {
            // With no arguments values[0] throws IndexOutOfRangeException; Unity's Mathf.Max
            // returns 0 in that case.
            float max = values[0];
            foreach (float value in values)
            {
                max = Math.Max(max, value);
            }

            return max;
        }

        public static float Abs(float value)
        {
            return Math.Abs(value);
        }
    }
}
