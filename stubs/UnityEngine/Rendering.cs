// Stand-in for UnityEngine's rendering assets: meshes, materials, shaders, textures and renderers.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering { public enum IndexFormat { UInt16, UInt32 } }

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        int[] indices = [];
        public Rendering.IndexFormat indexFormat;
        public Vector3[] vertices = [], normals = [];
        public Vector2[] uv = [];
        public int[] triangles
        {
            get => indices;
            set { foreach (int i in value) if (i < 0 || i >= vertices.Length) throw new ArgumentException("Mesh.triangles: index " + i + " is out of bounds of " + vertices.Length + " vertices."); indices = value; }
        }
        /// <summary>
        /// This stub does nothing, whereas Unity recomputes the bounds from the vertices.
        /// </summary>
        public void RecalculateBounds() { }
        internal static readonly Mesh Cube = new() { name = "Cube" };
    }

    public sealed class Shader : Object
    {
        internal string[] properties = [];
        /// <summary>
        /// Only "Standard" is found in this stub; Unity finds any shader available in the build.
        /// </summary>
        public static Shader Find(string name) => name == "Standard" ? new Shader { name = name, properties = ["_Color", "_MainTex", "_Metallic"] } : null;
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, object> values = [];
        public Shader shader { get; }
        public Color color;
        public Texture2D mainTexture;
        public Material(Shader shader) { this.shader = shader; }
        public bool HasProperty(string property) => shader != null && Array.IndexOf(shader.properties, property) >= 0;
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetTexture(string property, Texture2D value) => values[property] = value;
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public sealed class Texture2D : Object
    {
        public int width, height; public TextureWrapMode wrapMode;
        /// <summary>
        /// This stub ignores format and mipChain; Unity uses them to allocate pixel storage.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        /// <summary>Reads a PNG's size from its header; any other data is refused.</summary>
        public bool LoadImage(byte[] data)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(signature) || System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16)); height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    public sealed class MeshFilter : Component { public Mesh sharedMesh; }
    public class Renderer : Component { public bool enabled = true; public Material sharedMaterial; public int lightmapIndex, realtimeLightmapIndex; }
    public sealed class MeshRenderer : Renderer { }
}
