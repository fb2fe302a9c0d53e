/*
 * Loads one of three chair models embedded as glTF binary resources and places it as a mesh object
 * under a given parent. On a cache miss, Create reads the header and chunks, then Build reads the
 * vertex data through the accessor helpers, rescales it to Unity's axes and makes the material.
 * Build stores its results in the static Meshes and Materials arrays, and Instance reads them, so
 * Build must run first for each kind. Later calls for that kind share the cached mesh and
 * material.
 */
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace FishingChairsMod
{
    internal static class GlbModel
    {
        private const uint JsonChunk = 0x4E4F534A;
        private const uint BinaryChunk = 0x004E4942;

        /// <summary>
        /// kind indexes Files, both caches and the height table in Build, so it must be 0, 1 or 2.
        /// Each call makes a new child object, but every object of one kind shares the same mesh
        /// and material.
        /// </summary>
        public static Transform Create(Transform parent, int kind)
        {
            if (kind < 0 || kind >= Files.Length) throw new ArgumentOutOfRangeException("kind");
            if (Meshes[kind] != null) return Instance(parent, kind);
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("FishingChairsMod." + Files[kind]))
            {
                if (stream == null) throw new InvalidOperationException("Embedded chair model is missing.");
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    // The header holds three 32-bit values: a magic number, a version that must be
                    // 2, and the total file length that bounds the chunk loop.
                    if (reader.ReadUInt32() != 0x46546C67 || reader.ReadUInt32() != 2)
                        throw new InvalidDataException("Fishing Chair model is not a glTF 2.0 binary model.");
                    uint total = reader.ReadUInt32(); string json = null; byte[] binary = null;
                    // Each chunk is a length, a type and its bytes. Chunks of other types are
                    // skipped, and a repeated type keeps its last chunk.
                    while (stream.Position < total)
                    {
                        int length = reader.ReadInt32(); uint type = reader.ReadUInt32(); byte[] data = reader.ReadBytes(length);
                        if (type == JsonChunk) json = System.Text.Encoding.UTF8.GetString(data).TrimEnd('\0', ' ', '\t', '\r', '\n');
                        else if (type == BinaryChunk) binary = data;
                    }
                    if (json == null || binary == null) throw new InvalidDataException("Fishing Chair GLB is missing JSON or mesh data.");
                    Build(JObject.Parse(json), binary, kind); return Instance(parent, kind);
                }
            }
        }

        private static void Build(JObject gltf, byte[] binary, int kind)
        {
            // Only the first primitive of the first mesh is read. It must have POSITION, NORMAL,
            // TEXCOORD_0 and indices, or the casts fail.
            JObject primitive = (JObject)gltf["meshes"][0]["primitives"][0];
            JObject attrs = (JObject)primitive["attributes"];
            Vector3[] positions = ReadVec3(gltf, binary, (int)attrs["POSITION"]);
            Vector3[] normals = ReadVec3(gltf, binary, (int)attrs["NORMAL"]);
            Vector2[] uvs = ReadVec2(gltf, binary, (int)attrs["TEXCOORD_0"]);
            int[] triangles = ReadIndices(gltf, binary, (int)primitive["indices"]);
            float minY = float.MaxValue, maxY = float.MinValue, minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            for (int i = 0; i < positions.Length; i++)
            {
                Vector3 p = positions[i]; minY = Mathf.Min(minY, p.y); maxY = Mathf.Max(maxY, p.y);
                minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x); minZ = Mathf.Min(minZ, p.z); maxZ = Mathf.Max(maxZ, p.z);
            }
            // Only X and Z are centered; Y is offset by minY so the lowest vertex ends at height
            // zero.
            Vector3 center = new Vector3((minX + maxX) * 0.5f, 0f, (minZ + maxZ) * 0.5f);
            // Model heights: stool 0.8 m, lawn seat 1.1 m, perch 2.7 m. The
            // floor of each model lands on the parent's transform origin.
            float scale = new[] { 0.8f, 1.1f, 2.7f }[kind] / Mathf.Max(0.01f, maxY - minY);
            for (int i = 0; i < positions.Length; i++)
                positions[i] = new Vector3(-(positions[i].x - center.x) * scale, (positions[i].y - minY) * scale, (positions[i].z - center.z) * scale);
            // glTF is right-handed and Unity is left-handed: mirror X and swap
            // each triangle's last two indices so the faces stay front-facing.
            for (int i = 0; i < normals.Length; i++) normals[i] = new Vector3(-normals[i].x, normals[i].y, normals[i].z);
            // Flips V because glTF images start at the top row and Unity textures start at the
            // bottom, so 0.25 becomes 0.75.
            for (int i = 0; i < uvs.Length; i++) uvs[i].y = 1f - uvs[i].y;
            // Triangle (0, 1, 2) becomes (0, 2, 1). Trailing indices that don't form a full
            // triangle are left as they are.
            for (int i = 0; i + 2 < triangles.Length; i += 3) { int t = triangles[i + 1]; triangles[i + 1] = triangles[i + 2]; triangles[i + 2] = t; }
            Mesh mesh = new Mesh { name = "Imported " + Files[kind], indexFormat = IndexFormat.UInt32 };
            mesh.vertices = positions; mesh.normals = normals; mesh.uv = uvs; mesh.triangles = triangles; mesh.RecalculateBounds();
            Material material = Material(gltf, binary);
            Meshes[kind] = mesh; Materials[kind] = material;
        }

        private static Transform Instance(Transform parent, int kind)
        {
            GameObject root = new GameObject("ImportedFishingChairModel"); root.transform.SetParent(parent, false);
            MeshFilter filter = root.AddComponent<MeshFilter>(); filter.sharedMesh = Meshes[kind];
            MeshRenderer renderer = root.AddComponent<MeshRenderer>(); renderer.sharedMaterial = Materials[kind]; renderer.lightmapIndex = -1; renderer.realtimeLightmapIndex = -1;
            return root.transform;
        }

        private static Material Material(JObject gltf, byte[] binary)
        {
            // URP Lit is tried first, with Standard as the fallback. Without images, the material
            // stays plain white.
            Material material = new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard")) { name = "Imported Fishing Chair Material", color = Color.white };
            JArray images = (JArray)gltf["images"];
            if (images != null && images.Count > 0)
            {
                // Only the first material's base color texture is used. Its image bytes are copied
                // out of the binary chunk through the image's buffer view.
                int textureIndex = (int)gltf["materials"][0]["pbrMetallicRoughness"]["baseColorTexture"]["index"];
                int imageIndex = (int)gltf["textures"][textureIndex]["source"];
                int viewIndex = (int)images[imageIndex]["bufferView"];
                JObject view = (JObject)gltf["bufferViews"][viewIndex];
                int offset = Value(view, "byteOffset"), length = Value(view, "byteLength"); byte[] data = new byte[length]; Buffer.BlockCopy(binary, offset, data, 0, length);
                // LoadImage replaces the 2x2 size with the decoded image's size.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "Imported Fishing Chair Base Texture", wrapMode = TextureWrapMode.Repeat };
                if (!texture.LoadImage(data)) throw new InvalidDataException("Fishing Chair base texture could not be decoded.");
                material.mainTexture = texture; if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
            }
            return material;
        }

        /// <summary>
        /// Returns 0 for a missing property. This matches glTF's default byte offset and lets a
        /// missing byteStride mean tightly packed data.
        /// </summary>
        private static int Value(JObject value, string name) { JToken token = value[name]; return token == null ? 0 : (int)token; }
        private static int Offset(JObject gltf, int accessorIndex, out JObject accessor, out JObject view)
        {
            accessor = (JObject)gltf["accessors"][accessorIndex]; view = (JObject)gltf["bufferViews"][(int)accessor["bufferView"]];
            // The data starts at the view's offset plus the accessor's offset inside the binary
            // chunk, for example 64 + 8 = 72.
            return Value(view, "byteOffset") + Value(accessor, "byteOffset");
        }
        private static Vector3[] ReadVec3(JObject gltf, byte[] data, int index)
        {
            // The default stride of 12 is three packed 4-byte floats. With start 72, element 2
            // begins at byte 96.
            JObject accessor, view; int start = Offset(gltf, index, out accessor, out view); int count = (int)accessor["count"]; int stride = Value(view, "byteStride"); if (stride == 0) stride = 12;
            Vector3[] result = new Vector3[count]; for (int i = 0; i < count; i++) { int p = start + i * stride; result[i] = new Vector3(Float(data, p), Float(data, p + 4), Float(data, p + 8)); }
            return result;
        }
        private static Vector2[] ReadVec2(JObject gltf, byte[] data, int index)
        {
            JObject accessor, view; int start = Offset(gltf, index, out accessor, out view); int count = (int)accessor["count"]; int stride = Value(view, "byteStride"); if (stride == 0) stride = 8;
            Vector2[] result = new Vector2[count]; for (int i = 0; i < count; i++) { int p = start + i * stride; result[i] = new Vector2(Float(data, p), Float(data, p + 4)); }
            return result;
        }
        private static int[] ReadIndices(JObject gltf, byte[] data, int index)
        {
            JObject accessor, view; int start = Offset(gltf, index, out accessor, out view); int count = (int)accessor["count"]; int component = (int)accessor["componentType"];
            // Component type 5125 is read as 4-byte unsigned values, 5123 as 2-byte values, and
            // any other type as single bytes.
            int size = component == 5125 ? 4 : component == 5123 ? 2 : 1; int stride = Value(view, "byteStride"); if (stride == 0) stride = size;
            int[] result = new int[count];
            for (int i = 0; i < count; i++) { int p = start + i * stride; result[i] = component == 5125 ? (int)BitConverter.ToUInt32(data, p) : component == 5123 ? BitConverter.ToUInt16(data, p) : data[p]; }
            return result;
        }
        private static float Float(byte[] data, int offset) { return BitConverter.ToSingle(data, offset); }

        /// <summary>
        /// All three arrays are indexed by kind, so they must stay the same length as each other
        /// and as the height table in Build.
        /// </summary>
        private static readonly string[] Files = new[] { "stool.glb", "lawn.glb", "perch.glb" };
        private static readonly Mesh[] Meshes = new Mesh[3];
        private static readonly Material[] Materials = new Material[3];
    }
}
