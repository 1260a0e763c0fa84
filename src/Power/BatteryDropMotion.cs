/*
 * Animates a dropped battery from a start pose to a landing pose over 0.65 seconds. Initialize
 * stores both poses and places the transform at the point already reached after the given elapsed
 * time. Update then advances the same interpolation each frame until it finishes. The static
 * Evaluate is also called by BatteryDropSearch to sample this exact path.
 */
using UnityEngine;

namespace TelviVia.ShipSystems.Power;

internal sealed class BatteryDropMotion : MonoBehaviour
{
    internal const float DurationSeconds = 0.65f;

    private Vector3 _start;
    private Vector3 _end;
    private Quaternion _from;
    private Quaternion _to;
    private float _elapsed;

    internal void Initialize(Vector3 start, Quaternion rotation, Vector3 end, Quaternion target, float elapsedSeconds)
    {
        _start = start;
        _end = end;
        _from = rotation;
        _to = target;
        // Elapsed time is clamped to 0..0.65, so the battery can start part-way through the fall.
        // For example, 0.3 s starts it at t ≈ 0.46.
        _elapsed = Mathf.Min(Mathf.Max(elapsedSeconds, 0f), DurationSeconds);
        Evaluate(_start, _from, _end, _to, _elapsed / DurationSeconds,
            out Vector3 position, out Quaternion current);
        transform.SetPositionAndRotation(position, current);
    }

    private void Update()
    {
        _elapsed += Time.deltaTime;
        float t = Mathf.Clamp01(_elapsed / DurationSeconds);
        Evaluate(_start, _from, _end, _to, t, out Vector3 position, out Quaternion rotation);
        transform.SetPositionAndRotation(position, rotation);
        // Disabling the component stops Update once the landing pose is reached.
        if (t >= 1f) enabled = false;
    }

    internal static void Evaluate(Vector3 start, Quaternion from, Vector3 end, Quaternion to,
        float t, out Vector3 position, out Quaternion rotation)
    {
        position = Vector3.Lerp(start, end, t);
        // Horizontal motion is linear but height follows t squared, so the fall speeds up. At t =
        // 0.5 the battery is halfway across but only a quarter of the way down.
        position.y = Mathf.Lerp(start.y, end.y, t * t);
        rotation = Quaternion.Slerp(from, to, t);
    }
}
