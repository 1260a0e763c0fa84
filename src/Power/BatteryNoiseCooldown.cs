/*
 * Consume moves the ready time to now plus seconds; IsReady compares now against it.
 */
namespace TelviVia.ShipSystems.Power;

internal sealed class BatteryNoiseCooldown
{
	private float _readyAt;

	internal bool IsReady(float now) => now >= _readyAt;

	internal void Consume(float now, float seconds)
		=> _readyAt = now + seconds;

	internal void Reset() => _readyAt = 0f;
}
