/*
 * Gives fuel items 3D audio and copies the pickup and drop sounds from the game's BigBolt item.
 * Once the donor is found it is kept in a static field. Until then, each TryAssign call repeats
 * the search and only sets up the audio source.
 */
using UnityEngine;
using TelviVia.Bootstrap;

namespace TelviVia.ShipSystems.Fuel;

internal static class FuelItemSounds
{
    internal static AudioSource EnsureSource(GameObject root)
    {
        var source = root.GetComponent<AudioSource>();
        // Reuses an existing source, so repeated calls do not stack components, while the settings
        // below are applied again each time.
        if (source == null) source = root.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.dopplerLevel = 0f;
        source.minDistance = 1f;
        source.maxDistance = 12f;
        source.rolloffMode = AudioRolloffMode.Logarithmic;
        if (_donor != null && _donor.spawnPrefab != null)
        {
            var donor = _donor.spawnPrefab.GetComponent<AudioSource>();
            if (donor != null) source.outputAudioMixerGroup = donor.outputAudioMixerGroup;
        }
        return source;
    }

    private static Item? _donor;
    internal static void TryAssign(Item item)
    {
        if (item == null || item.spawnPrefab == null) return;
        if (_donor == null)
        {
            foreach (var candidate in Resources.FindObjectsOfTypeAll<Item>())
            {
                // A donor must have both clips, so both values copied below exist.
                if (candidate != null && candidate.name == "BigBolt" &&
                    candidate.grabSFX != null && candidate.dropSFX != null)
                {
                    _donor = candidate;
                    break;
                }
            }
        }
        var source = EnsureSource(item.spawnPrefab);
        if (_donor == null) return;
        var changed = item.grabSFX != _donor.grabSFX || item.dropSFX != _donor.dropSFX;
        item.grabSFX = _donor.grabSFX;
        item.dropSFX = _donor.dropSFX;
        var donor = _donor.spawnPrefab == null ? null : _donor.spawnPrefab.GetComponent<AudioSource>();
        if (donor != null) source.outputAudioMixerGroup = donor.outputAudioMixerGroup;
        // Logs only when the clips actually changed, which keeps repeated assignment quiet.
        if (changed) ShipSystemsBootstrap.Log?.LogInfo($"[MITEZOShipSystems.Fuel] {item.itemName} handling audio: pickup={item.grabSFX.name}, drop={item.dropSFX.name}.");
    }
}
