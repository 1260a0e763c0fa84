namespace TelviVia.ShipSystems.Power;

/// <summary>
/// Reports door open/close edges. The first observation in an armed
/// context only seeds the latch, and edges within the grace period
/// after arming are not reported.
/// </summary>
internal sealed class BatteryDoorNoiseWatch
{
	internal const float ArmGraceSeconds = 5f;

	private bool _armed;
	private bool _doorsClosed;
	private float _armedAt;

	internal bool Observe(bool doorsClosed, bool armedContext, float now)
	{
		// While unarmed the latch keeps tracking, so re-arming never sees a stale state.
		if (!armedContext)
		{
			_armed = false;
			_doorsClosed = doorsClosed;
			return false;
		}

		if (!_armed)
		{
			_armed = true;
			_armedAt = now;
			_doorsClosed = doorsClosed;
			return false;
		}

		bool edge = doorsClosed != _doorsClosed;
		// The latch updates even during the grace period, so a change made then is never reported
		// later.
		_doorsClosed = doorsClosed;
		return now - _armedAt >= ArmGraceSeconds && edge;
	}

	internal void Reset()
	{
		_armed = false;
		_doorsClosed = false;
		_armedAt = 0f;
	}
}
