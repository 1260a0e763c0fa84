// Own missing type, written from its caller (ShipSystemsController.ShipPowerAndMonitors.PrewarmObjectiveChime): loads an audio file from the plug-in folders.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.Networking;

namespace TelviVia.Facility.Shared;

/// <summary>
/// Loads an audio file shipped beside the plug-in (e.g. "Mainframe/Hack_Success.wav" under an
/// Audio folder) through UnityWebRequest, on the caller's coroutine host. The callback runs when
/// the clip is ready, possibly frames later; a missing or unreadable file never calls back, so
/// callers keep whatever clip they had (usually none, and play nothing).
/// Each file is loaded once: later requests get the cached clip, and requests made while a
/// load runs wait for that load.
/// </summary>
internal static class FacilityAudioClipLoader
{
    private static readonly Dictionary<string, AudioClip> Loaded = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, List<Action<AudioClip>>> Pending = new Dictionary<string, List<Action<AudioClip>>>(StringComparer.OrdinalIgnoreCase);

    internal static void Request(MonoBehaviour host, string clipFile, Action<AudioClip> onLoaded)
    {
        if (host == null || string.IsNullOrWhiteSpace(clipFile) || onLoaded == null) return;

        if (Loaded.TryGetValue(clipFile, out AudioClip cached) && cached != null)
        {
            onLoaded(cached);
            return;
        }

        if (Pending.TryGetValue(clipFile, out List<Action<AudioClip>> waiting))
        {
            waiting.Add(onLoaded);
            return;
        }

        string path = ResolvePath(clipFile);
        if (path == null) return;

        Pending[clipFile] = new List<Action<AudioClip>> { onLoaded };
        host.StartCoroutine(Load(clipFile, path));
    }

    private static IEnumerator Load(string clipFile, string path)
    {
        AudioClip clip = null;
        try
        {
            // The type comes from the extension: .wav is WAV, anything else MPEG; only MP3 streams.
            bool wav = path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase);
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, wav ? AudioType.WAV : AudioType.MPEG))
            {
                ((DownloadHandlerAudioClip)request.downloadHandler).streamAudio = path.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase);
                yield return request.SendWebRequest();
                if (request.result == UnityWebRequest.Result.Success)
                {
                    clip = DownloadHandlerAudioClip.GetContent(request);
                    if (clip != null) clip.name = Path.GetFileNameWithoutExtension(clipFile);
                }
            }
        }
        finally
        {
            // Waiters are released even when the host stops the coroutine, so a later request
            // can try again.
            Pending.TryGetValue(clipFile, out List<Action<AudioClip>> waiting);
            Pending.Remove(clipFile);
            if (clip != null)
            {
                Loaded[clipFile] = clip;
                if (waiting != null)
                {
                    foreach (Action<AudioClip> callback in waiting) callback(clip);
                }
            }
        }
    }

    // The assembly's own Audio folder first, then the plug-in folder layouts the mod ships in.
    private static string ResolvePath(string clipFile)
    {
        string relative = clipFile.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        string assemblyDirectory = Path.GetDirectoryName(typeof(FacilityAudioClipLoader).Assembly.Location) ?? string.Empty;
        string[] candidates =
        {
            string.IsNullOrWhiteSpace(assemblyDirectory) ? null : Path.Combine(assemblyDirectory, "Audio", relative),
            Path.Combine(Paths.PluginPath, "PririVia", "Audio", relative),
            Path.Combine(Paths.PluginPath, "zenririx-PririVia", "Audio", relative),
            Path.Combine(Paths.PluginPath, "zenririx-TelviVia", "Audio", relative),
            Path.Combine(Paths.PluginPath, "Audio", relative)
        };
        foreach (string candidate in candidates)
        {
            if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate)) return candidate;
        }
        return null;
    }
}
