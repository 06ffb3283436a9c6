// Stand-in for the Unity engine (not rebuilt): plain objects, components and a transform
// hierarchy, only the members that the plug-in, its dynamic skins and the example call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public virtual string name { get; set; }

        public static implicit operator bool(Object obj) => obj != null && !obj.destroyed;

        /// <summary>
        /// instantiateInWorldSpace is ignored and copied components get no Awake. Fields are copied
        /// as they are, so a reference to a transform inside the original still points there,
        /// whereas Unity's Instantiate redirects it to the matching object in the copy.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
        {
            GameObject copy = Copy(original.transform).gameObject;
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent);
            return copy;
        }

        private static Transform Copy(Transform original)
        {
            var copy = new GameObject(original.name);
            foreach (Component component in original.gameObject.components.Skip(1))
            {
                copy.Add((Component)component.MemberwiseClone());
            }
            for (int i = 0; i < original.childCount; i++)
            {
                Copy(original.GetChild(i)).SetParent(copy.transform);
            }
            return copy.transform;
        }

        public static void Destroy(Object obj)
        {
            // Destruction takes effect at once here: the object is detached from its parent, and a
            // destroyed component stays on its object. Unity destroys at the end of the frame and
            // then removes the component.
            obj.destroyed = true;
            (obj as GameObject)?.transform.SetParent(null);
        }

        internal static void Run(object target, string message)
        {
            target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            Add(new Transform());
        }

        public Transform transform => (Transform)components[0];

        internal T Add<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        /// <summary>Runs the new component's Awake and Start where it has them, as Unity does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = Add(new T());
            Run(component, "Awake");
            // Unity calls Start later, before the component's first Update, but this stub runs it
            // here inside AddComponent.
            Run(component, "Start");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>Depth first, this object's components before its children's.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            // includeInactive is ignored because this stub has no inactive objects, and destroyed
            // components are still returned.
            var found = new List<T>(components.OfType<T>());
            for (int i = 0; i < transform.childCount; i++)
            {
                found.AddRange(transform.GetChild(i).gameObject.GetComponentsInChildren<T>(includeInactive));
            }
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class MonoBehaviour : Component { }

    public class ScriptableObject : Object
    {
        /// <summary>Runs the new object's Awake, as Unity does.</summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            var instance = new T();
            Run(instance, "Awake");
            return instance;
        }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones = new Transform[0];
        public Mesh sharedMesh;
    }

    public class Shader : Object { }

    public class Material : Object
    {
        public Shader shader;
    }

    public class Texture : Object { }

    public class Texture2D : Texture { }

    public class Sprite : Object
    {
        public Texture2D texture = new Texture2D();
    }

    public class Mesh : Object { }

    public class AnimationCurve { }

    public struct Vector3
    {
        public static readonly Vector3 zero = new Vector3(0f, 0f, 0f);

        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    /// <summary>
    /// Reads the placeholder bundle: one asset a line, a prefab's line naming after it the bone that
    /// becomes the prefab's one child. Each asset is blank and made once, on its first load.
    /// </summary>
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, string> listed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            using (var reader = new StreamReader(stream))
            {
                for (string line; (line = reader.ReadLine()) != null;)
                {
                    string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length > 0)
                    {
                        bundle.listed[words[0]] = words.ElementAtOrDefault(1);
                    }
                }
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!listed.TryGetValue(name, out string bone))
            {
                return null;
            }
            if (!loaded.TryGetValue(name, out Object asset))
            {
                string assetName = Path.GetFileNameWithoutExtension(name.Split('/', '\\').Last());
                if (typeof(T) == typeof(GameObject))
                {
                    var prefab = new GameObject(assetName);
                    new GameObject(bone).transform.SetParent(prefab.transform);
                    asset = prefab;
                }
                else
                {
                    asset = (Object)Activator.CreateInstance(typeof(T));
                    asset.name = assetName;
                    if (asset is Sprite sprite)
                    {
                        sprite.texture.name = assetName;
                    }
                }
                loaded[name] = asset;
            }
            return asset as T;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.AddressableAssets
{
    /// <summary>The addresses that the game's side fills; a key not in the catalog loads null.</summary>
    public static class Addressables
    {
        public static readonly Dictionary<object, Object> catalog = new Dictionary<object, Object>();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            catalog.TryGetValue(key, out Object asset);
            return new AsyncOperationHandle<T>(asset as T);
        }
    }

    public struct AsyncOperationHandle<T>
    {
        private readonly T result;

        public AsyncOperationHandle(T result) => this.result = result;

        public T WaitForCompletion() => result;
    }
}
