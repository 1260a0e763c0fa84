// Stand-in for Unity (UnityEngine.Networking): web requests are never performed in this host; every request
// ends at once as a connection error, so callers take their failure path, and no content is decoded.
using System;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public bool isDone { get; internal set; }

        public void Dispose()
        {
        }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        public DownloadHandlerAudioClip(string url, AudioType audioType)
        {
        }

        public bool streamAudio { get; set; }

        // Nothing was downloaded, so there is no clip.
        public static AudioClip GetContent(UnityWebRequest www) => null;
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        public UnityWebRequest(string url, string method = "GET")
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            result = Result.ConnectionError;
            error = "Cannot connect to destination host (this host performs no web or file requests)";
            isDone = true;
            if (downloadHandler != null) downloadHandler.isDone = true;
            // Finished at once, so a coroutine yielding it resumes on the next frame.
            var operation = new UnityWebRequestAsyncOperation { webRequest = this };
            operation.m_IsDone = true;
            return operation;
        }

        public void Dispose()
        {
            downloadHandler?.Dispose();
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }
}
