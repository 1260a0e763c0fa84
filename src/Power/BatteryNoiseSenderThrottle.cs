/*
 * Keeps a ready time per sender; TryAccept refuses a sender until its window ends.
 */
using System.Collections.Generic;

namespace TelviVia.ShipSystems.Power;

/// <summary>
/// Per-sender rate limit for battery noise requests.
/// </summary>
internal sealed class BatteryNoiseSenderThrottle
{
	private readonly Dictionary<ulong, float> _readyAt = new(64);

	internal bool TryAccept(ulong sender, float now, float seconds)
	{
		// An unseen sender is always accepted. Accepted at 10 with 2 seconds, it is refused until
		// 12, and refusals do not extend the window.
		if (_readyAt.TryGetValue(sender, out float readyAt) && now < readyAt)
		{
			return false;
		}

		_readyAt[sender] = now + seconds;
		return true;
	}

	internal void Reset() => _readyAt.Clear();
}
