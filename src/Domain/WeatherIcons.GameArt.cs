/*
 * Copies icon sprites that are already loaded in the running game into Pixels values and remembers
 * each result by key in Copies, including misses. FromGame finds a sprite by name in a
 * name-to-sprite table that is built lazily. ItemIconPixels reads item icons from PreviewArt when
 * that is set, and otherwise from the game's ObjectDB. Both paths use Copy to read the sprite back
 * through a temporary render target.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

internal static partial class WeatherIcons
{
    private static partial class GameArt
    {
        /// <summary>The game's own sprite of that name, copied once. A miss is
        /// remembered as well, so the stand-in is drawn instead next time too.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Pixels FromGame(string name)
        {
            Pixels copy;
            try
            {
                // The table is built on the first call only; if FindSprites throws, _sprites stays
                // null, so the next call scans again.
                _sprites ??= FindSprites();

                copy = _sprites.TryGetValue(name, out var sprite) ? Copy(sprite) : null;
            }
            catch (Exception error)
            {
                Plugin.ModLogger.LogWarning(
                    $"Couldn't copy the game's {name} icon, drawing a stand-in: {error.Message}");
                copy = null;
            }
            // A missing name and a failed copy both reach this line, so a failed copy logs a
            // warning and then this debug line.
            if (copy == null) Plugin.ModLogger.LogDebug($"Game icon {name} not found, drawing a stand-in.");

            // Null is stored too, which records the miss under its name.
            Copies[name] = copy;
            return copy;
        }

        internal static Pixels ItemIconPixels(string prefabName)
        {
            var key = "item:" + prefabName;
            // TryGetValue is true for a stored null, so a remembered miss returns null without
            // another lookup.
            if (Copies.TryGetValue(key, out var copy)) return copy;

            // The preview result is stored whether or not it is null.
            if (PreviewArt != null) return Copies[key] = FromPreview(key);

            return ItemFromGame(key, prefabName);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Pixels ItemFromGame(string key, string prefabName)
        {
            var sprite = ItemIcon(prefabName);
            Pixels copy;
            try { copy = sprite ? Copy(sprite) : null; }
            catch (Exception error)
            {
                Plugin.ModLogger.LogWarning($"Couldn't copy the {prefabName} icon: {error.Message}");
                copy = null;
            }
            // A null is only remembered once ObjectDB.instance exists; before that ItemIcon
            // returns null, nothing is stored, and a later call tries again.
            if (copy != null || ObjectDB.instance) Copies[key] = copy;
            return copy;
        }

        private static Pixels FromPreview(string name) =>
            PreviewArt(name) is { } art ? new Pixels(art.Item1, art.Item2, art.Item3) : null;

        internal static Sprite ItemIcon(string prefabName)
        {
            if (!ObjectDB.instance) return null;

            var prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            var item = prefab ? prefab.GetComponent<ItemDrop>() : null;
            return item ? item.m_itemData.GetIcon() : null;
        }

        /// <summary>Every loaded sprite that has a texture, collected by name; the
        /// first one found for a name is kept.</summary>
        private static Dictionary<string, Sprite> FindSprites()
        {
            var sprites = new Dictionary<string, Sprite>();
            foreach (var candidate in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                // Destroyed sprites, sprites without a texture and repeated names are skipped, so
                // the first sprite seen for a name wins.
                if (!candidate || !candidate.texture || sprites.ContainsKey(candidate.name)) continue;

                sprites[candidate.name] = candidate;
            }

            return sprites;
        }

        /// <summary>Whole texture through a render target, sprite's own region out, rows flipped top to bottom.</summary>
        private static Pixels Copy(Sprite sprite)
        {
            var texture = sprite.texture;
            var rect = sprite.textureRect;

            // The whole texture is drawn into an ARGB32 sRGB target, because ReadPixels reads from
            // the active render target.
            var buffer = RenderTexture.GetTemporary(
                texture.width, texture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var previous = RenderTexture.active;
            try
            {
                Graphics.Blit(texture, buffer);
                RenderTexture.active = buffer;

                // Rounding turns a 31.6 pixel wide rect into 32 columns.
                var width = Mathf.RoundToInt(rect.width);
                var height = Mathf.RoundToInt(rect.height);
                var cutout = new Texture2D(width, height, TextureFormat.RGBA32, false);
                cutout.ReadPixels(new Rect(rect.x, rect.y, width, height), 0, 0);
                cutout.Apply();
                var straight = cutout.GetPixels();
                // The cutout is only needed for GetPixels, so it is destroyed straight away.
                UnityEngine.Object.Destroy(cutout);

                var flipped = new Color[straight.Length];
                // Rows are reversed so that the texture's bottom row comes last; with a height of
                // 4, row 0 goes to row 3.
                for (var row = 0; row < height; row++)
                    Array.Copy(straight, row * width, flipped, (height - 1 - row) * width, width);
                return new Pixels(width, height, flipped);
            }
            finally
            {
                // The previous target is restored and the buffer is released even when reading
                // throws.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(buffer);
            }
        }

        // The copy of each game icon, or the miss, remembered by its key.
        private static readonly Dictionary<string, Pixels> Copies = new();
    }
}
