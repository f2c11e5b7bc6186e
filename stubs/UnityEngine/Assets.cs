// Stand-in for the Unity engine (UnityEngine): a plain replacement, not the engine's code, for its assets and
// renderers. An asset bundle here is the plain text placeholder that src/cylalinfemlemuriancommando describes:
// one asset a line, typed by its ending, with a prefab's child objects indented under it. Nothing is rendered.
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    #region Assets
    public class Material : Object
    {
        public Shader shader { get; set; }
    }

    public class Shader : Object
    {
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Mesh : Object
    {
    }

    public class Sprite : Object
    {
    }

    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        // Names match ignoring case, with '\' read as '/'.
        private static string Key(string name) => name.Replace('\\', '/').ToLowerInvariant();

        /// <summary>
        /// Reads the bundle's text: '#' lines are comments; every other line names one asset, its
        /// type given by its ending, and a line indented by one space more than a prefab or child
        /// object names a child of it. Each asset is made once, so a name always gives one object.
        /// </summary>
        public static AssetBundle LoadFromStream(Stream stream)
        {
            AssetBundle bundle = new AssetBundle();
            List<Transform> parents = new List<Transform>();
            using (StreamReader reader = new StreamReader(stream))
            {
                for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                {
                    string path = line.Trim();
                    if (path.Length == 0 || line.StartsWith("#"))
                        continue;
                    int depth = line.Length - line.TrimStart(' ').Length;
                    if (depth > 0)
                    {
                        GameObject child = new GameObject(path);
                        child.transform.SetParent(parents[depth - 1], false);
                        parents.RemoveRange(depth, parents.Count - depth);
                        parents.Add(child.transform);
                        continue;
                    }
                    Object asset;
                    switch (Path.GetExtension(path))
                    {
                        case ".mat": asset = new Material(); break;
                        case ".mesh": asset = new Mesh(); break;
                        case ".png": asset = new Sprite(); break;
                        case ".prefab": asset = new GameObject(""); break;
                        default: throw new InvalidDataException("Unknown asset type: " + path);
                    }
                    asset.name = Path.GetFileNameWithoutExtension(path.Replace('\\', '/'));
                    bundle.assets[Key(path)] = asset;
                    parents.Clear();
                    if (asset is GameObject prefab)
                        parents.Add(prefab.transform);
                }
            }
            return bundle;
        }

        /// <summary>
        /// The asset of that name when it is a T, else null.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(Key(name), out Object asset) ? asset as T : null;
    }
    #endregion Assets

    #region Renderers
    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = new Transform[0];
        public Mesh sharedMesh { get; set; }
    }
    #endregion Renderers
}
