// Stand-in for the Unity engine (UnityEngine and its Addressables): plain objects in a hierarchy,
// no rendering, only the members that the plug-in, the example and the tests call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        // As in Unity, an object tests true when it exists.
        public static implicit operator bool(Object obj) => !(obj is null);
    }

    public class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();

        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// includeInactive is ignored, and every component in the tree is returned, because this
        /// stub has no active state; in Unity, false leaves out components on inactive objects.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Tree().OfType<T>().ToArray();

        IEnumerable<Component> Tree() => components.Concat(transform.children.SelectMany(child => child.gameObject.Tree()));

        public T AddComponent<T>() where T : Component
        {
            T component = Activator.CreateInstance<T>();
            component.gameObject = this;
            components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name { get => gameObject.name; set => gameObject.name = value; }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class MonoBehaviour : Component { }

    public class Renderer : Component { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Material : Object
    {
        public Shader shader;
    }

    public class Shader : Object { }

    public class Mesh : Object { }

    public class Sprite : Object { }

    /// <summary>
    /// The placeholder bundle lists its assets' paths, one a line. Each asset is blank, of the type
    /// first asked for and named after its file.
    /// </summary>
    public class AssetBundle : Object
    {
        readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            AssetBundle bundle = new AssetBundle();
            using (StreamReader reader = new StreamReader(stream))
                foreach (string path in reader.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    bundle.assets[path.Trim()] = null;
            return bundle;
        }

        public T LoadAsset<T>(string path) where T : Object, new()
        {
            if (!assets.TryGetValue(path, out Object asset))
                return null;
            if (asset == null)
            {
                string file = path.Split('/', '\\').Last();
                assets[path] = asset = new T { name = file.Contains('.') ? file.Substring(0, file.LastIndexOf('.')) : file };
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
    public static class Addressables
    {
        /// <summary>
        /// The game's addressable assets by key, which the game's part fills.
        /// </summary>
        public static readonly Dictionary<object, Object> assets = new Dictionary<object, Object>();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
            => new AsyncOperationHandle<T>(assets.TryGetValue(key, out Object asset) ? asset as T : null);
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        readonly T result;

        public AsyncOperationHandle(T result) => this.result = result;

        /// <summary>
        /// The result is fixed when the handle is made, so this returns at once; in Unity it blocks
        /// until the load has finished.
        /// </summary>
        public T WaitForCompletion() => result;
    }
}
