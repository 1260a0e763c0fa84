using System.Runtime.CompilerServices;
using UnityEngine;

namespace TelviVia.ShipSystems.Rendering;

/// <summary>
/// What a camera the mod created is for. Reported (lower-cased) in the turret's view check.
/// </summary>
internal enum CameraRenderRole
{
    // A camera no profile was applied to, e.g. a game camera.
    Unprofiled,
    // A render-on-demand rig that draws a canvas into a monitor texture.
    OffscreenMonitor,
    // The fuel monitor's rig, whose readout is revealed on a ship screen.
    ScreenReveal,
    // A live scene feed (the turret camera), which keeps exposure and post effects.
    Feed
}

/// <summary>
/// Records the role and feed settings of each camera the mod creates. Only the record is kept
/// here: the cameras leave HDRP's frame settings at their defaults, so every frame-setting
/// check reads "enabled", which is what the feed profile asks for.
/// </summary>
internal static class CameraRenderProfile
{
    private sealed class Profile
    {
        internal CameraRenderRole Role;
        internal bool Exposure;
        internal bool CustomPass;
        internal bool PostProcess;
    }

    // Weak keys, so a destroyed rig camera does not keep its record alive.
    private static readonly ConditionalWeakTable<Camera, Profile> Profiles = new ConditionalWeakTable<Camera, Profile>();

    internal static void ApplyProfile(Camera camera, CameraRenderRole role)
    {
        if (camera == null) return;
        Profile profile = Profiles.GetValue(camera, _ => new Profile());
        profile.Role = role;
        // Off-screen text rigs draw flat UI: no exposure, custom passes or post effects.
        bool feed = role == CameraRenderRole.Feed;
        profile.Exposure = feed;
        profile.CustomPass = feed;
        profile.PostProcess = feed;
    }

    /// <summary>
    /// Marks a scene feed, keeping exposure control, custom passes (the outline composite) and
    /// post-processing as asked, so the feed looks like the player's own view.
    /// </summary>
    internal static void ApplyFeedProfile(Camera camera, bool exposure, bool customPass, bool postProcess)
    {
        if (camera == null) return;
        Profile profile = Profiles.GetValue(camera, _ => new Profile());
        profile.Role = CameraRenderRole.Feed;
        profile.Exposure = exposure;
        profile.CustomPass = customPass;
        profile.PostProcess = postProcess;
    }

    internal static CameraRenderRole RoleOf(Camera camera)
    {
        return camera != null && Profiles.TryGetValue(camera, out Profile profile)
            ? profile.Role
            : CameraRenderRole.Unprofiled;
    }
}
