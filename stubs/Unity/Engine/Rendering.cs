// Stand-in for Unity (UnityEngine rendering: Renderer and its kinds, Material, MaterialPropertyBlock, Shader,
// Mesh, MeshFilter, Graphics, Sprite): nothing is drawn; every value set is kept and read back.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }
    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1 }

    public class Shader : Object
    {
        // Shader.Find hands out one placeholder per name, as the engine hands out one shader per name.
        private static readonly Dictionary<string, Shader> s_byName = new Dictionary<string, Shader>(StringComparer.Ordinal);
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly List<string> s_names = new List<string>();

        // The properties the game's shaders declare, for the shaders the plug-in looks up by name: those of them
        // the plug-in reads or writes. Any other shader (a placeholder) declares none.
        private static readonly string[] s_hdrpSurface =
        {
            "_SurfaceType", "_BlendMode", "_SrcBlend", "_DstBlend", "_AlphaSrcBlend", "_AlphaDstBlend", "_ZWrite",
            "_TransparentZWrite", "_CullMode", "_TransparentCullMode", "_ZTestDepthEqualForOpaque", "_ZTestTransparent",
            "_DoubleSidedEnable", "_AlphaCutoffEnable", "_TransparentSortPriority", "_EnableFogOnTransparent",
            "_EmissiveColor", "_EmissiveColorMap", "_EmissiveColorLDR", "_EmissiveIntensity", "_UseEmissiveIntensity",
            "_EmissiveExposureWeight",
        };

        private static readonly Dictionary<string, HashSet<string>> s_declared = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal)
        {
            ["HDRP/Unlit"] = Declared(s_hdrpSurface, "_UnlitColor", "_UnlitColorMap"),
            ["HDRP/Lit"] = Declared(s_hdrpSurface, "_BaseColor", "_BaseColorMap", "_MaskMap", "_NormalMap", "_Metallic",
                "_Smoothness", "_MetallicRemapMin", "_MetallicRemapMax", "_SmoothnessRemapMin", "_SmoothnessRemapMax",
                "_AORemapMin", "_AORemapMax"),
            ["Standard"] = Declared(null, "_Color", "_MainTex", "_Metallic", "_Glossiness", "_BumpMap", "_EmissionColor",
                "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite"),
            ["Particles/Standard Unlit"] = Declared(null, "_Color", "_MainTex", "_EmissionColor", "_Mode", "_SrcBlend",
                "_DstBlend", "_ZWrite"),
            ["TextMeshPro/Sprite"] = Declared(null, "_Color", "_MainTex"),
        };

        private static HashSet<string> Declared(string[] shared, params string[] own)
        {
            var properties = new HashSet<string>(own, StringComparer.Ordinal);
            if (shared != null) properties.UnionWith(shared);
            return properties;
        }

        private Shader() { }
        private Shader(string shaderName) { name = shaderName; }

        internal bool Declares(int nameID)
        {
            string property;
            lock (s_ids) property = nameID > 0 && nameID <= s_names.Count ? s_names[nameID - 1] : null;
            return property != null && name != null && s_declared.TryGetValue(name, out var declared) && declared.Contains(property);
        }

        /// <summary>
        /// Always true in this stub, while Unity reports whether the shader can run on the current
        /// graphics hardware.
        /// </summary>
        public bool isSupported => true;

        /// <summary>
        /// Any non-empty name that has not been seen yet gets a new placeholder shader in this
        /// stub, so the result is never null for such a name. Unity instead returns null when no
        /// shader of that name exists in the build. Only the names listed in s_declared declare any
        /// properties.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (s_byName)
            {
                if (!s_byName.TryGetValue(name, out var shader) || shader == null)
                {
                    shader = new Shader(name);
                    s_byName[name] = shader;
                }
                return shader;
            }
        }

        public static int PropertyToID(string name)
        {
            name ??= string.Empty;
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out int id))
                {
                    id = s_names.Count + 1;
                    s_ids[name] = id;
                    s_names.Add(name);
                }
                return id;
            }
        }
    }

    public class Material : Object
    {
        private const int DefaultQueue = 2000;
        private static readonly int s_color = Shader.PropertyToID("_Color");
        private static readonly int s_mainTex = Shader.PropertyToID("_MainTex");

        private sealed class State : IStandInState<State>
        {
            public Dictionary<int, Color> Colors = new Dictionary<int, Color>();
            public Dictionary<int, float> Floats = new Dictionary<int, float>();
            public Dictionary<int, Texture> Textures = new Dictionary<int, Texture>();
            public Dictionary<int, Vector2> Offsets = new Dictionary<int, Vector2>();
            public Dictionary<int, Vector2> Scales = new Dictionary<int, Vector2>();
            public List<string> Keywords = new List<string>();
            public Dictionary<string, string> Tags = new Dictionary<string, string>(StringComparer.Ordinal);
            public HashSet<string> DisabledPasses = new HashSet<string>(StringComparer.Ordinal);

            public State Copy() => new State
            {
                Colors = new Dictionary<int, Color>(Colors),
                Floats = new Dictionary<int, float>(Floats),
                Textures = new Dictionary<int, Texture>(Textures),
                Offsets = new Dictionary<int, Vector2>(Offsets),
                Scales = new Dictionary<int, Vector2>(Scales),
                Keywords = new List<string>(Keywords),
                Tags = new Dictionary<string, string>(Tags, StringComparer.Ordinal),
                DisabledPasses = new HashSet<string>(DisabledPasses, StringComparer.Ordinal),
            };
        }

        private Owned<State> _state;
        private int _renderQueue = -1;

        private State S => _state.Of(this);

        private Material() { }

        public Material(Shader shader)
        {
            this.shader = shader;
            name = string.Empty;
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            _state = source._state;
            _renderQueue = source._renderQueue;
            enableInstancing = source.enableInstancing;
        }

        public Shader shader { get; set; }

        public Color color { get => GetColor(s_color); set => SetColor(s_color, value); }
        public Texture mainTexture { get => GetTexture(s_mainTex); set => SetTexture(s_mainTex, value); }
        public bool enableInstancing { get; set; }

        // -1 means "the shader's queue"; the placeholder shader sits in the geometry queue.
        public int renderQueue { get => _renderQueue < 0 ? DefaultQueue : _renderQueue; set => _renderQueue = value; }

        // The placeholder shader has no passes.
        public int passCount => 0;
        public string GetPassName(int pass) => string.Empty;
        public bool GetShaderPassEnabled(string passName) => passName == null || !S.DisabledPasses.Contains(passName);
        public void SetShaderPassEnabled(string passName, bool enabled)
        {
            if (passName == null) return;
            if (enabled) S.DisabledPasses.Remove(passName); else S.DisabledPasses.Add(passName);
        }

        public string[] shaderKeywords => S.Keywords.ToArray();
        public void EnableKeyword(string keyword) { if (keyword != null && !S.Keywords.Contains(keyword)) S.Keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { if (keyword != null) S.Keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) => keyword != null && S.Keywords.Contains(keyword);

        /// <summary>
        /// This stub reads only tags set through SetOverrideTag and ignores searchFallbacks, like
        /// Unity it gives an empty string for a missing tag, but Unity also looks up the tags the
        /// shader's subshader declares.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks) => tag != null && S.Tags.TryGetValue(tag, out var v) ? v : string.Empty;
        public void SetOverrideTag(string tag, string val)
        {
            if (tag == null) return;
            if (string.IsNullOrEmpty(val)) S.Tags.Remove(tag); else S.Tags[tag] = val;
        }

        // A property exists when the material's shader declares it, or once something was stored in it.
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// Unity counts only the properties the material's shader declares. This stub also answers
        /// true for any id that a Set call stored, so a property written on a placeholder shader
        /// reads as present here, where Unity would say false.
        /// </summary>
        public bool HasProperty(int nameID)
        {
            State s = S;
            return (shader != null && shader.Declares(nameID)) || s.Colors.ContainsKey(nameID) || s.Floats.ContainsKey(nameID) || s.Textures.ContainsKey(nameID)
                || s.Offsets.ContainsKey(nameID) || s.Scales.ContainsKey(nameID);
        }

        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => S.Colors.TryGetValue(nameID, out var c) ? c : default;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => S.Colors[nameID] = value;

        public float GetFloat(string name) => S.Floats.TryGetValue(Shader.PropertyToID(name), out var f) ? f : 0f;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => S.Floats[nameID] = value;

        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => S.Textures.TryGetValue(nameID, out var t) ? t : null;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => S.Textures[nameID] = value;

        public Vector2 GetTextureOffset(string name) => S.Offsets.TryGetValue(Shader.PropertyToID(name), out var v) ? v : Vector2.zero;
        public void SetTextureOffset(string name, Vector2 value) => S.Offsets[Shader.PropertyToID(name)] = value;
        public Vector2 GetTextureScale(string name) => S.Scales.TryGetValue(Shader.PropertyToID(name), out var v) ? v : Vector2.one;
        public void SetTextureScale(string name, Vector2 value) => S.Scales[Shader.PropertyToID(name)] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        private readonly Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();
        private readonly Dictionary<int, Vector4> _vectors = new Dictionary<int, Vector4>();

        public bool isEmpty => _colors.Count == 0 && _textures.Count == 0 && _vectors.Count == 0;

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => _colors[nameID] = value;
        public void SetTexture(int nameID, Texture value) => _textures[nameID] = value;
        public Texture GetTexture(string name) => _textures.TryGetValue(Shader.PropertyToID(name), out var t) ? t : null;
        public void SetVector(int nameID, Vector4 value) => _vectors[nameID] = value;
        public Vector4 GetVector(string name) => _vectors.TryGetValue(Shader.PropertyToID(name), out var v) ? v : default;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            _colors.Clear();
            _textures.Clear();
            _vectors.Clear();
            if (other == null) return;
            foreach (var pair in other._colors) _colors[pair.Key] = pair.Value;
            foreach (var pair in other._textures) _textures[pair.Key] = pair.Value;
            foreach (var pair in other._vectors) _vectors[pair.Key] = pair.Value;
        }
    }

    public class Renderer : Component
    {
        private sealed class State : IStandInState<State>
        {
            public Material[] Materials = new Material[0];
            // Slots whose material this renderer already made its own (through .material/.materials).
            public bool[] Owned = new bool[0];
            public Dictionary<int, MaterialPropertyBlock> Blocks = new Dictionary<int, MaterialPropertyBlock>();

            // A copied renderer shares the materials but owns none of them, so its .material makes a fresh instance.
            public State Copy() => new State
            {
                Materials = (Material[])Materials.Clone(),
                Owned = new bool[Materials.Length],
                Blocks = new Dictionary<int, MaterialPropertyBlock>(Blocks),
            };
        }

        private Owned<State> _state;

        private State S => _state.Of(this);

        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;

        // The extent of the mesh it draws (a mesh renderer its filter's mesh, a skinned one its own), in world space
        // through its transform; with no mesh, a point at its transform.
        public Bounds bounds
        {
            get
            {
                Bounds local = localBounds;
                return transform != null ? transform.TransformBox(local.center, local.size) : local;
            }
        }

        public Bounds localBounds
        {
            get
            {
                MeshFilter filter = this is SkinnedMeshRenderer ? null : GetComponent<MeshFilter>();
                Mesh mesh = this is SkinnedMeshRenderer skinned ? skinned.sharedMesh : filter != null ? filter.sharedMesh : null;
                return mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
            }
        }

        public Material sharedMaterial
        {
            get => S.Materials.Length > 0 ? S.Materials[0] : null;
            set
            {
                State s = S;
                if (s.Materials.Length == 0) { s.Materials = new Material[1]; s.Owned = new bool[1]; }
                s.Materials[0] = value;
                s.Owned[0] = false;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])S.Materials.Clone();
            set
            {
                State s = S;
                s.Materials = value != null ? (Material[])value.Clone() : new Material[0];
                s.Owned = new bool[s.Materials.Length];
            }
        }

        public Material material
        {
            get
            {
                if (S.Materials.Length == 0) return null;
                MakeOwned(0);
                return S.Materials[0];
            }
            set
            {
                sharedMaterial = value;
                S.Owned[0] = true;
            }
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < S.Materials.Length; i++) MakeOwned(i);
                return (Material[])S.Materials.Clone();
            }
            set
            {
                sharedMaterials = value;
                State s = S;
                for (int i = 0; i < s.Owned.Length; i++) s.Owned[i] = true;
            }
        }

        private void MakeOwned(int index)
        {
            State s = S;
            Material shared = s.Materials[index];
            if (s.Owned[index] || shared == null) return;
            s.Materials[index] = new Material(shared) { name = shared.name + " (Instance)" };
            s.Owned[index] = true;
        }

        public void GetSharedMaterials(List<Material> m)
        {
            if (m == null) throw new ArgumentNullException(nameof(m));
            m.Clear();
            m.AddRange(S.Materials);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { S.Blocks.Remove(materialIndex); return; }
            var stored = new MaterialPropertyBlock();
            stored.CopyFrom(properties);
            S.Blocks[materialIndex] = stored;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) throw new ArgumentNullException(nameof(properties));
            S.Blocks.TryGetValue(materialIndex, out var stored);
            properties.CopyFrom(stored);
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public bool flipX { get; set; }
        public bool flipY { get; set; }
    }

    public class LineRenderer : Renderer
    {
        private sealed class Points : IStandInState<Points>
        {
            public Vector3[] Items = new Vector3[0];
            public Points Copy() => new Points { Items = (Vector3[])Items.Clone() };
        }

        private Owned<Points> _points;

        private Vector3[] Positions { get => _points.Of(this).Items; set => _points.Of(this).Items = value; }

        public Color startColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public Color endColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public LineAlignment alignment { get; set; } = LineAlignment.View;
        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }

        public int positionCount
        {
            get => Positions.Length;
            set
            {
                Vector3[] resized = Positions;
                Array.Resize(ref resized, Math.Max(0, value));
                Positions = resized;
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= Positions.Length) throw new ArgumentOutOfRangeException(nameof(index));
            Positions[index] = position;
        }

        // Like the engine: copies up to positionCount points, the count itself is set separately.
        public void SetPositions(Vector3[] positions)
        {
            if (positions == null) throw new ArgumentNullException(nameof(positions));
            Array.Copy(positions, Positions, Math.Min(positions.Length, Positions.Length));
        }
    }

    public sealed class Mesh : Object
    {
        private sealed class State : IStandInState<State>
        {
            public Vector3[] Vertices = new Vector3[0];
            public List<int[]> Submeshes = new List<int[]>();
            public State Copy() => new State { Vertices = Vertices, Submeshes = new List<int[]>(Submeshes) };
        }

        private Owned<State> _state;

        private State S => _state.Of(this);

        public Mesh() { name = string.Empty; }

        // Arrays go in and out as copies, so the stored ones are never changed in place.
        public Vector3[] vertices
        {
            get => (Vector3[])S.Vertices.Clone();
            set => S.Vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;

        public int subMeshCount => Math.Max(1, S.Submeshes.Count);

        /// <summary>
        /// A submesh index beyond the current count makes this stub grow the submesh list with
        /// empty index arrays. Unity instead rejects an index at or above subMeshCount with an
        /// error and leaves the mesh unchanged, so callers there must raise subMeshCount first.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh < 0) throw new ArgumentOutOfRangeException(nameof(submesh));
            List<int[]> submeshes = S.Submeshes;
            while (submeshes.Count <= submesh) submeshes.Add(new int[0]);
            submeshes[submesh] = triangles != null ? (int[])triangles.Clone() : new int[0];
        }

        public int[] GetIndices(int submesh) =>
            submesh >= 0 && submesh < S.Submeshes.Count ? (int[])S.Submeshes[submesh].Clone() : new int[0];

        /// <summary>
        /// This stub's body is empty. In Unity this is only a hint about how the mesh buffers are
        /// updated and has no effect that can be read back, so the two match for callers.
        /// </summary>
        public void MarkDynamic() { }

        public Bounds bounds
        {
            get
            {
                Vector3[] v = S.Vertices;
                if (v.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
                var b = new Bounds(v[0], Vector3.zero);
                for (int i = 1; i < v.Length; i++) b.Encapsulate(v[i]);
                return b;
            }
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Sprite : Object
    {
        private Bounds _bounds;

        private Sprite() { }

        public Bounds bounds => _bounds;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (pixelsPerUnit <= 0f) pixelsPerUnit = 1f;
            var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f);
            var center = new Vector3((0.5f - pivot.x) * size.x, (0.5f - pivot.y) * size.y, 0f);
            return new Sprite { name = texture != null ? texture.name : string.Empty, _bounds = new Bounds(center, size) };
        }
    }

    public static class Graphics
    {
        // Nothing is rendered, so a blit leaves the target as it was.
        public static void Blit(Texture source, RenderTexture dest) { }
    }
}
