using System.Collections.Generic;

namespace TelviVia.ShipSystems.Power;

internal enum BatterySaboteurKind : byte
{
	Ignored,
	Spider,
	Masked,
	Hoarder,
	Crawler,
	Nutcracker,
	Dog,
	Hawk,
	Bunker,
	Bundy,
	Maneater,
	Baboon,
	Machine,
	Pit,
	Earth,
	Circuit
}

/// <summary>
/// Picks which nearby enemy responds to a battery noise.
/// </summary>
internal static class BatteryNoiseTrigger
{
	/// <summary>
	/// Hearing gate: quiet closed-ship noises are not heard outdoors, the
	/// range is halved inside a closed ship, and dogs need enough loudness.
	/// </summary>
	internal static bool CanHear(
		in BatteryNoiseListener l,
		in BatteryNoiseEvent n,
		float hearingRange)
	{
		// Below 0.9 loudness, a closed-ship noise never reaches an outdoor listener.
		if (n.InsideClosedShip && n.Loudness < 0.9f && l.Outdoor)
		{
			return false;
		}

		// Dogs use the noise's own range and others use hearingRange. A closed ship halves either,
		// so 20 becomes 10.
		float range = l.Kind == BatterySaboteurKind.Dog
			? n.Range
			: hearingRange;
		if (n.InsideClosedShip)
		{
			range *= 0.5f;
		}

		// Written negated so that a NaN distance or range also rejects.
		if (!(l.Distance <= range))
		{
			return false;
		}

		if (l.Kind == BatterySaboteurKind.Dog)
		{
			// Occlusion halves dog loudness: 0.4 becomes 0.2, which fails the 0.25 gate.
			float loudness
				= l.Occluded ? n.Loudness * 0.5f : n.Loudness;
			return loudness >= 0.25f;
		}

		return true;
	}

	/// <summary>
	/// Nearest living outdoor masked, Bundy, dog or hawk listener that is
	/// not already targeted, has no reachable player target and can hear
	/// the noise; -1 when there is none.
	/// </summary>
	internal static int SelectTarget(
		List<BatteryNoiseListener> listeners,
		in BatteryNoiseEvent n,
		float hearingRange)
	{
		int best = -1;
		float bestDistance = float.PositiveInfinity;
		for (int i = 0; i < listeners.Count; i++)
		{
			BatteryNoiseListener l = listeners[i];
			if (l.Kind is not BatterySaboteurKind.Masked
				and not BatterySaboteurKind.Bundy
				and not BatterySaboteurKind.Dog
				and not BatterySaboteurKind.Hawk)
			{
				continue;
			}

			// The distance test runs before CanHear. Equal distances are skipped, so on a tie the
			// earlier listener wins.
			if (!l.Alive || !l.Outdoor || l.AlreadyTargeted
				|| l.HasReachablePlayerTarget || l.Distance >= bestDistance
				|| !CanHear(in l, in n, hearingRange))
			{
				continue;
			}

			best = i;
			bestDistance = l.Distance;
		}

		return best;
	}

	/// <summary>
	/// Dogs count from behaviour state 2, hawks in state 2, masked only in
	/// state 1 with a reachable player; others by the reachable flag alone.
	/// </summary>
	internal static bool HasReachablePlayerTarget(
		BatterySaboteurKind kind,
		int behaviourState,
		bool hasReachableTargetPlayer)
		=> kind switch
		{
			BatterySaboteurKind.Dog =>
				behaviourState >= 2 || hasReachableTargetPlayer,
			BatterySaboteurKind.Hawk =>
				behaviourState == 2 || hasReachableTargetPlayer,
			BatterySaboteurKind.Masked =>
				behaviourState == 1 && hasReachableTargetPlayer,
			_ => hasReachableTargetPlayer
		};
}
