/*
 * Loads image files from disk into sprites and writes them through Harmony's Traverse into the
 * private _iconSprite field of game prototypes. The two file overloads throw FileNotFoundException
 * when the file is missing or cannot be decoded. The tech overload copies the sprite another item
 * already holds.
 */
namespace TrashStation
{
    using HarmonyLib;
    using System;
    using UnityEngine;

    internal static class Icons
    {
        internal static void Apply(ItemProto building, RecipeProto recipe, string file)
        {
            var sprite = Load(file) ?? throw new System.IO.FileNotFoundException("no icon", file);
            Traverse.Create(building).Field("_iconSprite").SetValue(sprite);
            Traverse.Create(recipe).Field("_iconSprite").SetValue(sprite);
        }

        internal static void Apply(ItemProto item, string file)
        {
            var sprite = Load(file) ?? throw new System.IO.FileNotFoundException("no icon", file);
            Traverse.Create(item).Field("_iconSprite").SetValue(sprite);
        }

        internal static void Apply(TechProto tech, ItemProto like)
        {
            Traverse.Create(tech).Field("_iconSprite").SetValue(like.iconSprite);
        }

        /// <summary>
        /// Returns null when the file is absent or LoadImage fails, destroying the texture in that
        /// case. LoadImage resizes the 2x2 texture to the image size; Clamp keeps edges from
        /// wrapping, and the pivot is centered.
        /// </summary>
        static Sprite Load(string path)
        {
            if (!System.IO.File.Exists(path))
            {
                return null;
            }

            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = System.IO.Path.GetFileNameWithoutExtension(path) };
            if (!ImageConversion.LoadImage(texture, System.IO.File.ReadAllBytes(path)))
            {
                UnityEngine.Object.Destroy(texture);
                return null;
            }

            texture.wrapMode = TextureWrapMode.Clamp;
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }
    }
}
