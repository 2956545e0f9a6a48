// Stand-in for UnityEngine (the Unity engine): the objects, components and values that the mod and the other stand-ins use.
// A GameObject has no children here, so GetComponentsInChildren gives the components of the object itself.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public string name { get; set; }

        // As Unity's Instantiate: every component is copied with the plain data inside it; references to other objects are kept.
        public static GameObject Instantiate(GameObject original)
        {
            GameObject copy = new GameObject(original.name);

            foreach (Component component in original.GetComponentsInChildren<Component>(true))
            {
                copy.Attach((Component)CopyObject(component));
            }

            return copy;
        }

        private static void CopyFields(object source, object target)
        {
            for (Type type = source.GetType(); type != null; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(InstanceFields))
                {
                    field.SetValue(target, CopyData(field.GetValue(source)));
                }
            }
        }

        private static object CopyData(object value)
        {
            if (value == null || value is Object || value is string || value.GetType().IsPrimitive)
            {
                return value;
            }

            if (value is Array array)
            {
                Array arrayCopy = (Array)array.Clone();

                for (int index = 0; index < array.Length; index++)
                {
                    arrayCopy.SetValue(CopyData(array.GetValue(index)), index);
                }

                return arrayCopy;
            }

            return CopyObject(value);
        }

        private static object CopyObject(object source)
        {
            object copy = Activator.CreateInstance(source.GetType(), true);
            CopyFields(source, copy);
            return copy;
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        // As Unity does, the new component's Awake runs at once.
        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            MethodInfo awake = componentType.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            if (awake != null)
            {
                awake.Invoke(component, null);
            }

            return component;
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            _components.Add(component);
        }

        public T GetComponent<T>()
        {
            return _components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return _components.OfType<T>().ToArray();
        }
    }

    /// <summary>
    /// Unity's Component.name reads and writes its GameObject's name. Here a component has a name
    /// of its own, which AddComponent leaves unset.
    /// </summary>
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];

        // As Unity does, the getter hands back copies: a change is kept once they are set back.
        public Material[] materials
        {
            get { return _materials.Select(material => new Material(material)).ToArray(); }
            set { _materials = value; }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class Material : Object
    {
        private readonly HashSet<string> _properties;
        private readonly HashSet<string> _keywords;
        private readonly Dictionary<string, Color> _colors;

        public Material(params string[] propertyNames)
        {
            _properties = new HashSet<string>(propertyNames);
            _keywords = new HashSet<string>();
            _colors = new Dictionary<string, Color>();
        }

        public Material(Material source)
        {
            _properties = new HashSet<string>(source._properties);
            _keywords = new HashSet<string>(source._keywords);
            _colors = new Dictionary<string, Color>(source._colors);
        }

        public bool HasProperty(string propertyName)
        {
            return _properties.Contains(propertyName);
        }

        public void EnableKeyword(string keyword)
        {
            _keywords.Add(keyword);
        }

        public bool IsKeywordEnabled(string keyword)
        {
            return _keywords.Contains(keyword);
        }

        public void SetColor(string propertyName, Color color)
        {
            _colors[propertyName] = color;
        }

        public Color GetColor(string propertyName)
        {
            Color color;
            _colors.TryGetValue(propertyName, out color);
            return color;
        }
    }

    public class Light : Behaviour
    {
        public Color color { get; set; }
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; }

        public int height { get; }
    }

    public class Sprite : Object
    {
        public Rect rect { get; private set; }

        /// <summary>
        /// Only the rect is kept; the texture, pivot and pixelsPerUnit are dropped, while a Unity
        /// sprite keeps its texture and pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { rect = rect };
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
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

        /// <summary>
        /// Prints at full precision, e.g. (1, 0.5, 0.2, 1), where Unity prints RGBA(1.000, 0.500,
        /// 0.200, 1.000).
        /// </summary>
        public override string ToString()
        {
            return FormattableString.Invariant($"({r}, {g}, {b}, {a})");
        }
    }
}
