/*
 * Builds the spare battery's hotbar sprite from a PNG in an Assets/Battery folder beside the
 * plugin assembly. The parameterless overload finds that folder from the assembly location and
 * passes it to the overload that does the work. On any failure that overload logs a warning and
 * returns null instead of throwing.
 */
using System;
using System.IO;
using UnityEngine;
using TelviVia.Bootstrap;

namespace TelviVia.ShipSystems.Power
{
    internal static class SpareBatteryHotbarIcon
    {
        internal const string FileName = "spare-battery-icon.png";

        internal static Sprite Load()
        {
            string assemblyDirectory;
            try
            {
                // Assembly.Location can be empty or throw for assemblies loaded from memory;
                // either way the loader receives null or empty and takes its null-sprite path.
                assemblyDirectory = Path.GetDirectoryName(typeof(ShipSystemsBootstrap).Assembly.Location);
            }
            catch (Exception)
            {
                assemblyDirectory = null;
            }

            return Load(assemblyDirectory);
        }

        internal static Sprite Load(string assemblyDirectory)
        {
            Texture2D texture = null;
            try
            {
                // This is thrown, not returned, so a missing directory is reported through the
                // same warning as a missing or unreadable file.
                if (string.IsNullOrEmpty(assemblyDirectory))
                    throw new ArgumentException("Assembly directory is unavailable.", nameof(assemblyDirectory));

                string assets = Path.Combine(assemblyDirectory, "Assets", "Battery");
                byte[] bytes = File.ReadAllBytes(Path.Combine(assets, FileName));

                // LoadImage replaces the initial 2x2 size with the PNG's own dimensions.
                // HideAndDontSave keeps the texture out of the hierarchy and out of scene saves.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    name = "spare-battery-hotbar",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.HideAndDontSave
                };
                if (!texture.LoadImage(bytes))
                    throw new InvalidDataException("Invalid spare battery thumbnail");

                // The sprite covers the whole texture, with its pivot at the centre and 100 pixels
                // per world unit, so a 256-pixel-wide image spans 2.56 units.
                Sprite sprite = Sprite.Create(
                    texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f),
                    100f);
                sprite.name = "spare-battery-hotbar";
                sprite.hideFlags = HideFlags.HideAndDontSave;

                ShipSystemsBootstrap.Log?.LogInfo("[MITEZOShipSystems.SpareBattery] Loaded spare battery hotbar icon.");
                return sprite;
            }
            catch (Exception ex)
            {
                // The partly built texture is destroyed so that a failed load leaves no hidden
                // texture behind.
                if (texture != null)
                    UnityEngine.Object.Destroy(texture);
                ShipSystemsBootstrap.Log?.LogWarning($"[MITEZOShipSystems.SpareBattery] Hotbar icon unavailable: {ex.Message}");
                return null;
            }
        }
    }
}
