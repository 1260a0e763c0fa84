using System;
using System.Collections;
using System.IO;
using TelviVia.ShipSystems.Layout;
using UnityEngine;
using UnityEngine.Networking;

namespace TelviVia.Facility.Shared;

/// <summary>
/// Loads an audio file shipped beside the plug-in (e.g. "Mainframe/Hack_Success.wav" under an
/// Audio folder, found where the ship's battery audio is) through UnityWebRequest, on the caller's
/// coroutine host. The callback runs when the clip is ready, possibly frames later; a missing or
/// unreadable file never calls back, so callers keep whatever clip they had (usually none, and
/// play nothing).
/// </summary>
internal static class FacilityAudioClipLoader
{
    internal static void Request(MonoBehaviour host, string clipFile, Action<AudioClip> onLoaded)
    {
        if (host == null || string.IsNullOrWhiteSpace(clipFile) || onLoaded == null) return;

        string path = ShipSystemsController.ResolveBatteryAudioPath(clipFile);
        if (path == null) return;

        host.StartCoroutine(Load(clipFile, path, onLoaded));
    }

    private static IEnumerator Load(string clipFile, string path, Action<AudioClip> onLoaded)
    {
        // The type comes from the extension: .wav is WAV, anything else MPEG; only MP3 streams.
        bool wav = path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase);
        using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, wav ? AudioType.WAV : AudioType.MPEG))
        {
            ((DownloadHandlerAudioClip)request.downloadHandler).streamAudio = path.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase);
            yield return request.SendWebRequest();
            if (request.result != UnityWebRequest.Result.Success) yield break;

            AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
            if (clip == null) yield break;

            clip.name = Path.GetFileNameWithoutExtension(clipFile);
            onLoaded(clip);
        }
    }
}
