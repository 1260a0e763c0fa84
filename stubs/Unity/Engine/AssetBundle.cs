// Stand-in for Unity (UnityEngine.AssetBundle, AssetBundleRequest, ResourceRequest): the art bundles are not here;
// a placeholder bundle file lists its assets as plain text, and its assets load as blank objects. Any other file
// does not load (LoadFromFile returns null), as an unreadable file does in Unity, and the code's own fallbacks run.
//
// Placeholder bundle format (UTF-8 text; blank lines and lines starting with '#' are skipped):
//   StandInAssetBundle                      first other line, exactly: marks the file as a placeholder bundle
//   <kind> <asset path>                     one asset, unindented; kind is prefab, material, texture, sprite,
//                                           mesh or audio; the path is what LoadAsset is given (any case; the
//                                           file name without extension also finds it)
//   Indented lines describe the asset above:
//     prefab:   <child path> [at:<x>,<y>,<z>] [<Component type name> ...] [material:<name> ...]
//               a child by its path under the prefab root ('/' between levels, '.' the root itself), its local
//               position, the components added to it by type name (UnityEngine's or the game's, e.g. MeshRenderer,
//               BoxCollider, Light), and its renderer's materials in slot order: the bundle's material asset of
//               that path or name, else a blank material so named; a MeshFilter gets a blank mesh
//     material: shader <name>                the shader (default HDRP/Lit)
//               texture <property>           a blank texture set in that property
// A prefab is a GameObject tree kept out of the scene (under an inactive holder, so it gets no messages and Find does
// not see it); textures, sprites, meshes and audio clips are blank (1x1 texture, one second of silence).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class ResourceRequest : AsyncOperation
    {
        internal Object m_Asset;

        public Object asset => m_Asset;
    }

    public sealed class AssetBundle : Object
    {
        private const string Magic = "StandInAssetBundle";
        private static readonly List<AssetBundle> s_Loaded = new List<AssetBundle>();

        private sealed class Entry
        {
            public string Kind;
            public string Path;
            public readonly List<string[]> Lines = new List<string[]>();
            public Object Asset;
        }

        private readonly List<Entry> _entries = new List<Entry>();
        private string _file;
        private GameObject _holder;

        private AssetBundle() { }

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }

            string file = System.IO.Path.GetFullPath(path);
            var bundle = new AssetBundle { name = System.IO.Path.GetFileName(path), _file = file };
            Entry entry = null;
            bool marked = false;
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (!marked)
                {
                    if (line != Magic) break;
                    marked = true;
                    continue;
                }

                string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (raw[0] == ' ' || raw[0] == '\t')
                    entry?.Lines.Add(words);
                else if (words.Length == 2)
                    bundle._entries.Add(entry = new Entry { Kind = words[0].ToLowerInvariant(), Path = words[1].ToLowerInvariant() });
            }

            if (!marked)
            {
                Destroy(bundle);
                Debug.LogError("Failed to read data for the AssetBundle '" + path + "'.");
                return null;
            }

            if (s_Loaded.Exists(b => b._file == file))
            {
                Destroy(bundle);
                Debug.LogError("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }

            s_Loaded.Add(bundle);
            return bundle;
        }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => s_Loaded.ToArray();

        public bool Contains(string name) => Find(name) != null;

        public string[] GetAllAssetNames() => _entries.ConvertAll(e => e.Path).ToArray();

        public T LoadAsset<T>(string name) where T : Object => Load(Find(name)) as T;

        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object =>
            new AssetBundleRequest { m_IsDone = true, m_Asset = LoadAsset<T>(name) };

        public void Unload(bool unloadAllLoadedObjects)
        {
            s_Loaded.Remove(this);
            if (unloadAllLoadedObjects)
            {
                foreach (Entry entry in _entries)
                    if (entry.Asset != null && !(entry.Asset is GameObject)) Destroy(entry.Asset);
                if (_holder != null) Destroy(_holder);
            }

            _entries.Clear();
            Destroy(this);
        }

        // A full path or the file name without its extension, in any case.
        private Entry Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string wanted = name.ToLowerInvariant();
            return _entries.Find(e => e.Path == wanted)
                ?? _entries.Find(e => System.IO.Path.GetFileNameWithoutExtension(e.Path) == wanted);
        }

        private Object Load(Entry entry)
        {
            if (entry == null) return null;
            if (entry.Asset != null) return entry.Asset;
            string assetName = System.IO.Path.GetFileNameWithoutExtension(entry.Path);
            switch (entry.Kind)
            {
                case "prefab": entry.Asset = BuildPrefab(entry, assetName); break;
                case "material": entry.Asset = BuildMaterial(entry, assetName); break;
                case "texture": entry.Asset = Blank(assetName); break;
                case "sprite": entry.Asset = Sprite.Create(Blank(assetName), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 100f); break;
                case "mesh": entry.Asset = new Mesh(); break;
                case "audio": entry.Asset = AudioClip.Create(assetName, 44100, 1, 44100, false); break;
            }

            if (entry.Asset != null) entry.Asset.name = assetName;
            return entry.Asset;
        }

        private static Texture2D Blank(string name) => new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = name };

        private Material BuildMaterial(Entry entry, string assetName)
        {
            var material = new Material(Shader.Find("HDRP/Lit"));
            foreach (string[] words in entry.Lines)
            {
                if (words.Length < 2) continue;
                if (words[0] == "shader") material.shader = Shader.Find(string.Join(" ", words, 1, words.Length - 1));
                else if (words[0] == "texture") material.SetTexture(words[1], Blank(assetName + words[1]));
            }

            return material;
        }

        private GameObject BuildPrefab(Entry entry, string assetName)
        {
            if (_holder == null)
            {
                _holder = new GameObject(name);
                _holder.SetActive(false);
                DontDestroyOnLoad(_holder);
            }

            var root = new GameObject(assetName);
            root.transform.SetParent(_holder.transform, false);
            foreach (string[] words in entry.Lines)
            {
                Transform node = root.transform;
                if (words[0] != ".")
                {
                    foreach (string part in words[0].Split('/'))
                    {
                        Transform child = node.Find(part);
                        if (child == null)
                        {
                            child = new GameObject(part).transform;
                            child.SetParent(node, false);
                        }

                        node = child;
                    }
                }

                var materials = new List<Material>();
                for (int i = 1; i < words.Length; i++)
                {
                    if (words[i].StartsWith("at:", StringComparison.Ordinal))
                    {
                        string[] xyz = words[i].Substring("at:".Length).Split(',');
                        node.localPosition = new Vector3(Number(xyz[0]), Number(xyz[1]), Number(xyz[2]));
                    }
                    else if (words[i].StartsWith("material:", StringComparison.Ordinal))
                    {
                        string material = words[i].Substring("material:".Length);
                        materials.Add(Load(Find(material)) as Material
                            ?? new Material(Shader.Find("HDRP/Lit")) { name = material });
                    }
                    else
                    {
                        Type type = ComponentType(words[i]);
                        if (type == null) Debug.LogError("Placeholder bundle '" + name + "': no component type " + words[i]);
                        else node.gameObject.AddComponent(type);
                    }
                }

                MeshFilter filter = node.GetComponent<MeshFilter>();
                if (filter != null) filter.sharedMesh = new Mesh { name = node.name };
                Renderer renderer = node.GetComponent<Renderer>();
                if (renderer != null && materials.Count > 0) renderer.sharedMaterials = materials.ToArray();
            }

            return root;
        }

        private static float Number(string text) =>
            float.Parse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);

        // UnityEngine's own types first, then the other loaded assemblies (the game's classes).
        private static Type ComponentType(string typeName)
        {
            Type found = null;
            foreach (Type type in typeof(Object).Assembly.GetTypes())
                if ((type.Name == typeName || type.FullName == typeName) && typeof(Component).IsAssignableFrom(type))
                    return type;
            foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly == typeof(Object).Assembly || assembly.IsDynamic) continue;
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types; }
                foreach (Type type in types)
                    if (type != null && (type.Name == typeName || type.FullName == typeName) && typeof(Component).IsAssignableFrom(type))
                        found ??= type;
            }

            return found;
        }
    }

    public sealed class AssetBundleRequest : ResourceRequest
    {
    }
}
