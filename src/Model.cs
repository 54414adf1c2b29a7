/*
 * Reads a binary model file: a magic number, seven counts, then the palette, UVs, triangle
 * indices, static vertex data and per-frame dynamic vertex data. All frames go into one animated
 * vertex buffer, and a Unity mesh with two submeshes is built from frame 0. The first material
 * comes from PNG maps beside the file when they exist, or else from a texture painted with the
 * palette swatches. The second material uses the game's foundation textures. Mesh, materials and
 * buffer are then set on every LOD of the prototype, and the animation length comes from the frame
 * count.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrashStation
{
    // Loads a model file into a vanilla building prototype.
    internal static class Model
    {
        /// <summary>
        /// Grid is the side of the swatch grid and of the solid fill textures. Swatch is both the
        /// texels per swatch side and the floats per palette entry. Fps turns the frame count into
        /// seconds.
        /// </summary>
        private const int Grid = 4, Swatch = 8, Fps = 30;
        private const int Magic = 0x324D5354; // "TSM2"
        /// <summary>
        /// Stride is the floats per vertex: position, normal and tangent xyz, three each.
        /// </summary>
        private const int Stride = 9, Submeshes = 2;

        /// <summary>
        /// Grey tint for the floor when the foundation texture is found.
        /// </summary>
        private const float FloorShade = 0.55f;

        /// <summary>
        /// These values are the submesh indices, and they match the material order in Apply: the
        /// model material draws Plate and the floor material draws Roof.
        /// </summary>
        private enum Submesh { Plate, Roof }

        // Installs the model on one building proto, across its LODs.
        internal static void Apply(PrefabDesc desc, string file, Material template)
        {
            using (var reader = new BinaryReader(File.OpenRead(file)))
            {
                // Header order: magic, vertex count, static vertex count, frames, total indices,
                // roof indices, swatches.
                if (reader.ReadInt32() != Magic) throw new InvalidDataException(file + " is not a model file");
                int vertCount = reader.ReadInt32(), staticCount = reader.ReadInt32(), frames = reader.ReadInt32();
                int indices = reader.ReadInt32(), highIndices = reader.ReadInt32(), swatches = reader.ReadInt32();
                // staticCount ≤ vertCount keeps the dynamic vertex count non-negative, and
                // highIndices ≤ indices keeps the plate index count non-negative.
                if (vertCount <= 0 || staticCount < 0 || staticCount > vertCount || frames < 1 ||
                    indices < 0 || highIndices < 0 || highIndices > indices || swatches < 0)
                    throw new InvalidDataException(file + " has invalid TSM2 header counts");

                // The body blocks are read in file order, and each must be complete.
                var palette = Floats(reader, swatches * Swatch);
                var uvs = Floats(reader, vertCount * 2);
                var tris = Ints(reader, indices);

                // Static vertices are stored once and dynamic vertices once per frame. For
                // example, with 100 vertices, 60 static and 3 frames, that is 540 floats, then
                // 3*40*9 = 1080.
                var data = Floats(reader, staticCount * Stride);
                var dynamicData = Floats(reader, frames * (vertCount - staticCount) * Stride);
                var vertaBuffer = new VertaBuffer();
                vertaBuffer.Expand(VertType.Reform9, vertCount, frames);
                // Each frame in the buffer is the shared static block followed by that frame's
                // dynamic block. With the numbers above, frame 1 starts at 900: static floats fill
                // 900–1439 and dynamic floats from source offset 360 fill 1440–1799.
                for (int frame = 0; frame < frames; frame++)
                {
                    Array.Copy(data, 0, vertaBuffer.data, frame * vertCount * Stride, staticCount * Stride);
                    Array.Copy(dynamicData, frame * (vertCount - staticCount) * Stride,
                        vertaBuffer.data, frame * vertCount * Stride + staticCount * Stride,
                        (vertCount - staticCount) * Stride);
                }

                var position = new Vector3[vertCount];
                var normal = new Vector3[vertCount];
                var tangent = new Vector4[vertCount];
                var texcoord = new Vector2[vertCount];
                // The mesh takes frame 0, the first vertCount*Stride floats. Tangent w is fixed at
                // 1.
                for (int i = 0; i < vertCount; i++)
                {
                    int o = i * Stride;
                    var d = vertaBuffer.data;
                    position[i] = new Vector3(d[o], d[o + 1], d[o + 2]);
                    normal[i] = new Vector3(d[o + 3], d[o + 4], d[o + 5]);
                    tangent[i] = new Vector4(d[o + 6], d[o + 7], d[o + 8], 1);
                    texcoord[i] = new Vector2(uvs[i * 2], uvs[i * 2 + 1]);
                }

                var mesh = new Mesh { name = Path.GetFileNameWithoutExtension(file) };
                // 16-bit indices reach only 65535, so larger meshes switch to 32-bit.
                if (vertCount > 65000) mesh.indexFormat = IndexFormat.UInt32;
                mesh.vertices = position;
                mesh.normals = normal;
                mesh.tangents = tangent;
                mesh.uv = texcoord;
                mesh.subMeshCount = Submeshes;

                // The leading indices form the plate and the last highIndices form the roof. For
                // example, 300 indices with 60 high gives 240 plate and 60 roof.
                int side = indices - highIndices;
                int[] plate = new int[side], roof = new int[highIndices];
                Array.Copy(tris, plate, side);
                Array.Copy(tris, side, roof, 0, highIndices);
                mesh.SetTriangles(plate, (int)Submesh.Plate);
                mesh.SetTriangles(roof, (int)Submesh.Roof);
                // Bounds cover the frame 0 positions only.
                mesh.RecalculateBounds();

                // Removing the extension gives the base path for the baked maps, such as
                // "dir/model" then "dir/model_a.png".
                var model = Material(template, palette, swatches, mesh.name, Path.ChangeExtension(file, null));
                var floor = Floor(template, mesh.name);
                // Every LOD shares the same mesh, materials and vertex buffer objects.
                for (int i = 0; i < desc.lodCount; i++)
                {
                    desc.lodMeshes[i] = mesh;
                    desc.lodMaterials[i] = new[] { model, floor };
                    desc.lodVertas[i] = vertaBuffer;

                    // The first existing blueprint material, or null if the array is empty, is
                    // used for both submeshes.
                    var blueprintMaterials = desc.lodBlueprintMaterials?[i];
                    if (blueprintMaterials != null)
                    {
                        var blueprintMaterial = blueprintMaterials.Length > 0 ? blueprintMaterials[0] : null;
                        desc.lodBlueprintMaterials[i] = new[] { blueprintMaterial, blueprintMaterial };
                    }

                    // A fresh all-false array, so neither submesh is ignored.
                    if (desc.lodSubmeshIgnores != null) desc.lodSubmeshIgnores[i] = new bool[Submeshes];
                }

                // The working animation spans frames-1 intervals at 30 fps. 31 frames gives 1
                // second, and a single frame gives 0.
                desc.anim_prepare_length = 0;
                desc.anim_working_length = (frames - 1) / (float)Fps;
            }
        }

        private static float[] Floats(BinaryReader reader, int count)
        {
            // A short read throws instead of returning partial data. BlockCopy reinterprets the
            // bytes in the platform's byte order.
            var bytes = reader.ReadBytes(count * 4);
            if (bytes.Length != count * 4) throw new EndOfStreamException();
            var values = new float[count];
            Buffer.BlockCopy(bytes, 0, values, 0, bytes.Length);
            return values;
        }

        private static int[] Ints(BinaryReader reader, int count)
        {
            var bytes = reader.ReadBytes(count * 4);
            if (bytes.Length != count * 4) throw new EndOfStreamException();
            var values = new int[count];
            Buffer.BlockCopy(bytes, 0, values, 0, bytes.Length);
            return values;
        }

        // Baked picture maps when they exist beside the model; else the swatches.
        private static Material Material(Material template, float[] palette, int swatches, string name, string baked)
        {
            // The detail and normal maps load as linear data and the albedo and emission maps as
            // sRGB.
            var albedo = Png(baked + "_a.png", false);
            var detail = Png(baked + "_s.png", true);
            var emission = Png(baked + "_e.png", false);
            var normal = Png(baked + "_n.png", true);

            // Albedo, detail and emission are all required; the normal map is optional and falls
            // back to a flat one.
            if (albedo != null && detail != null && emission != null)
            {
                var material = new Material(template) { name = name };
                material.SetTexture("_MainTex", albedo);
                material.SetTexture("_MS_Tex", detail);
                material.SetTexture("_EmissionTex", emission);
                material.SetTexture("_NormalTex", normal ?? Solid(new Color(1, .5f, .5f, .5f), true, name + "-n"));
                material.SetColor("_Color", Color.white);
                material.SetColor("_EmissionMask", Color.white);
                material.SetFloat("_AlbedoMultiplier", 1);
                material.SetFloat("_EmissionMultiplier", 3);
                material.SetFloat("_EmissionJitter", 0);
                material.SetFloat("_AlphaClip", 0);
                return material;
            }

            // Partial map sets are destroyed so the loaded textures do not linger, and the swatch
            // material is used instead.
            if (albedo != null) UnityEngine.Object.Destroy(albedo);
            if (detail != null) UnityEngine.Object.Destroy(detail);
            if (emission != null) UnityEngine.Object.Destroy(emission);
            if (normal != null) UnityEngine.Object.Destroy(normal);
            return Swatches(template, palette, swatches, name);
        }

        // Vanilla factory foundation, patterned concrete.
        private static Material Floor(Material template, string name)
        {
            Texture albedo = null, normal = null;
            var builtin = Configs.builtin;
            // The Unity object check skips the search when the config object is missing, leaving
            // both textures null.
            foreach (var source in builtin ? new[] { builtin.planetReformMatProto0, builtin.planetReformMatProto1 } : new Material[0])
            {
                if (source == null) continue;
                foreach (var property in source.GetTexturePropertyNames())
                {
                    var texture = source.GetTexture(property);
                    if (texture == null) continue;
                    // Textures are matched by name across both protos; a later match replaces an
                    // earlier one.
                    if (texture.name == "reform-7-a") albedo = texture;
                    else if (texture.name == "reform-7-n") normal = texture;
                }
            }

            var material = new Material(template) { name = name + "-floor" };
            // Without the pattern, a darker flat grey on a white texture stands in.
            var tint = albedo != null ? new Color(FloorShade, FloorShade, FloorShade, 1) : new Color(.17f, .17f, .17f, 1);
            material.SetTexture("_MainTex", albedo ?? Solid(Color.white, false, name + "-floor-a"));
            material.SetTexture("_NormalTex", normal ?? Solid(new Color(1, .5f, .5f, .5f), true, name + "-floor-n"));
            material.SetTexture("_MS_Tex", Solid(new Color(.4f, 1, 0, .4f), true, name + "-floor-s"));
            material.SetTexture("_EmissionTex", Solid(Color.clear, true, name + "-floor-e"));
            // The tint is converted from linear to gamma space before it is set.
            material.SetColor("_Color", tint.gamma);
            material.SetColor("_EmissionMask", Color.white);
            material.SetFloat("_AlbedoMultiplier", 1);
            material.SetFloat("_EmissionMultiplier", 0);
            material.SetFloat("_AlphaClip", 0);
            // The floor is still built with the solid fallback; only a warning is logged.
            if (albedo == null) Plugin.Log.LogWarning("Foundation pattern reform-7 not found; the floor is plain");
            return material;
        }

        private static Texture2D Solid(Color color, bool linear, string name)
        {
            // A Grid×Grid (4×4) texture filled with one color.
            var pixels = new Color[Grid * Grid];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = color;
            return Texture(pixels, Grid, linear, name);
        }

        private static Texture2D Png(string path, bool linear)
        {
            // Returns null if the file is missing or cannot be decoded, which makes Material fall
            // back to swatches.
            if (!File.Exists(path)) return null;

            // The 2×2 size is a placeholder; LoadImage replaces it with the image's size.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear)
            {
                name = Path.GetFileNameWithoutExtension(path),
                wrapMode = TextureWrapMode.Repeat,
                anisoLevel = 4,
            };
            if (!texture.LoadImage(File.ReadAllBytes(path))) { UnityEngine.Object.Destroy(texture); return null; }

            // Block compression needs both sides to be a multiple of 4.
            if ((texture.width & 3) == 0 && (texture.height & 3) == 0)
            {
                // Mipmaps are generated while the texture is still readable, then it is
                // compressed, then uploaded and its CPU copy released. Sizes that cannot be
                // compressed are uploaded uncompressed with mipmaps.
                texture.Apply(true, false);
                texture.Compress(true);
                texture.Apply(false, true);
            }
            else texture.Apply(true, true);
            return texture;
        }

        // Up to sixteen palette swatches, 8x8 texels each, on a 4x4 grid.
        private static Material Swatches(Material template, float[] palette, int swatches, string name)
        {
            // The texture is 32×32 texels.
            const int Size = Grid * Swatch;
            var albedo = new Color[Size * Size];
            var detail = new Color[Size * Size];
            var emission = new Color[Size * Size];
            // Swatches past 16 are ignored, and texels of unused swatches stay transparent black.
            // For example, swatch 5 gets x0 = 5%4*8 = 8 and z0 = 5/4*8 = 8, so it fills texels
            // 8–15 on both axes.
            for (int swatch = 0; swatch < swatches && swatch < Grid * Grid; swatch++)
            {
                // Each palette entry holds 8 floats: albedo rgb, detail red, detail alpha,
                // emission rgb.
                int p = swatch * Swatch;
                var albedoColor = new Color(palette[p], palette[p + 1], palette[p + 2], 0);
                var detailColor = new Color(palette[p + 3], 1, 0, palette[p + 4]);
                var emissionColor = new Color(palette[p + 5], palette[p + 6], palette[p + 7], 0);
                int x0 = swatch % Grid * Swatch, z0 = swatch / Grid * Swatch;
                for (int z = z0; z < z0 + Swatch; z++)
                    for (int x = x0; x < x0 + Swatch; x++)
                    {
                        int i = z * Size + x;
                        albedo[i] = albedoColor;
                        detail[i] = detailColor;
                        emission[i] = emissionColor;
                    }
            }

            var normal = new Color[Size * Size];
            for (int i = 0; i < normal.Length; i++)
                normal[i] = new Color(1, .5f, .5f, .5f); // Unpacks to a flat normal

            var material = new Material(template) { name = name };
            material.SetTexture("_MainTex", Texture(albedo, Size, false, name + "-a"));
            material.SetTexture("_MS_Tex", Texture(detail, Size, true, name + "-s"));
            material.SetTexture("_EmissionTex", Texture(emission, Size, true, name + "-e"));
            material.SetTexture("_NormalTex", Texture(normal, Size, true, name + "-n"));
            material.SetColor("_Color", Color.white);
            material.SetColor("_EmissionMask", Color.white);
            material.SetFloat("_AlbedoMultiplier", 1);
            material.SetFloat("_EmissionMultiplier", 3);
            material.SetFloat("_EmissionJitter", 0);
            material.SetFloat("_AlphaClip", 0);
            return material;
        }

        private static Texture2D Texture(Color[] pixels, int size, bool linear, string name)
        {
            // Point filtering and no mipmaps keep neighbouring swatches from blending. Apply with
            // true makes the texture non-readable afterwards.
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false, linear) { name = name };
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.SetPixels(pixels);
            texture.Apply(false, true);
            return texture;
        }
    }
}
