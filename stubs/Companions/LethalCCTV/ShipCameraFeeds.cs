// Stand-in for the LethalCCTV mod: its plug-in (GUID com.zenririx.company.lethalcctv) and its camera feed API
// (LethalCCTV.Api.ShipCameraFeeds), which keeps the feeds registered with it.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace LethalCCTV
{
    [BepInPlugin("com.zenririx.company.lethalcctv", "LethalCCTV", "1.0.0")]
    public class LethalCCTVPlugin : BaseUnityPlugin
    {
    }
}

namespace LethalCCTV.Api
{
    public static class ShipCameraFeeds
    {
        // Each registered camera with its label.
        public static Dictionary<Component, string> Feeds { get; } = new Dictionary<Component, string>();

        public static bool Register(Component camera, string label)
        {
            if (camera == null) return false;
            Feeds[camera] = label;
            return true;
        }

        public static bool Unregister(Component camera) => camera != null && Feeds.Remove(camera);
    }
}
