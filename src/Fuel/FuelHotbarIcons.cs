/*
 * Loads the hotbar sprite for a fuel size from a PNG in Assets/Fuel, next to the plugin assembly,
 * and caches it per size. A failed load logs a warning and returns null without caching anything,
 * so the next call tries again. An unknown size throws from AssetStem before the try block, so
 * that error reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using TelviVia.Bootstrap;

namespace TelviVia.ShipSystems.Fuel;

internal static class FuelHotbarIcons
{
    private static readonly Dictionary<string, Sprite> Icons = new();
    internal static Sprite? Load(string size)
    {
        if (Icons.TryGetValue(size, out var existing) && existing != null) return existing;
        var stem = FuelLootAssetLoader.AssetStem(size);
        var contentDirectory = Path.GetDirectoryName(typeof(ShipSystemsBootstrap).Assembly.Location);
        var path = Path.Combine(contentDirectory, "Assets", "Fuel", stem + "-icon.png");
        try
        {
            // The 2x2 size is only a starting value, because LoadImage resizes the texture to the
            // decoded image.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            { name = stem + "-hotbar", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path))) throw new InvalidDataException("Invalid fuel thumbnail");
            var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), 100f);
            sprite.name = stem + "-hotbar"; sprite.hideFlags = HideFlags.HideAndDontSave; Icons[size] = sprite;
            ShipSystemsBootstrap.Log?.LogInfo($"[MITEZOShipSystems.Fuel] Loaded rendered {stem} hotbar icon."); return sprite;
        }
        catch (Exception exception) { ShipSystemsBootstrap.Log?.LogWarning($"[MITEZOShipSystems.Fuel] Hotbar thumbnail unavailable: {exception.Message}"); return null; }
    }
}
