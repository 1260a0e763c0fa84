/*
 * Places the flashlight rack under its parent with a fixed local position and yaw for the given
 * ship layout. Any layout without its own case falls to the default pose.
 */
using UnityEngine;
using TelviVia.ShipSystems.Layout;

namespace TelviVia.ShipSystems.Upgrades.FlashlightShelf;

// Rack pose per layout. Standard and Two-Story share one pose; the wider
// layouts each get their own.
internal static class FlashlightShelfPose
{
    internal static void Apply(Transform rack, ShipLayoutType layout)
    {
        switch (layout)
        {
            case ShipLayoutType.Wider:
                rack.localPosition = new Vector3(4.297355f, 2.35f, -10.485147f);
                rack.localRotation = Quaternion.Euler(0f, -61.8617f, 0f);
                break;
            case ShipLayoutType.WiderAndTwoStory:
                rack.localPosition = new Vector3(3.401073f, 2.35f, -14.530896f);
                rack.localRotation = Quaternion.Euler(0f, 20.9567f, 0f);
                break;
            default:
                rack.localPosition = new Vector3(3.401073f, 2.35f, -9.530928f);
                rack.localRotation = Quaternion.Euler(0f, 20.957f, 0f);
                break;
        }

        // Scale is reset on every call, so a scale from the prefab or an earlier pose never
        // carries over.
        rack.localScale = Vector3.one;
    }
}
