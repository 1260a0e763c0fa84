using System;
using HarmonyLib;
using UnityEngine;
using TelviVia.ShipSystems.Layout;

namespace TelviVia.ShipSystems.Turret;

/// <summary>
/// The cannon's blast: the enemy damage falloff inside <see cref="RadiusMetres"/>, the player
/// damage bands, and the switch that skips vanilla enemy hits around the turret's own.
/// </summary>
internal static class ShipTurretBlast
{
    /// <summary>Outer radius of the enemy damage falloff, metres.</summary>
    internal const float RadiusMetres = 5f;

    /// <summary>
    /// Falloff endpoints: 10 at the centre down to 5 at the radius.
    /// </summary>
    internal const int CentreDamage = 10;
    internal const int EdgeDamage = 5;

    /// <summary>Player kill range from the blast centre, metres.</summary>
    internal const float PlayerKillRangeMetres = 2f;

    /// <summary>Outer extent of the player damage band.</summary>
    internal const float PlayerDamageRangeMetres = 5f;

    /// <summary>
    /// Flat damage inside the player damage band, outside the kill range.
    /// </summary>
    internal const int PlayerDamage = 40;

    /// <summary>While set, vanilla enemy hits with no attacking player and the default hit id
    /// are skipped (see <see cref="ShipTurretBlastPatches"/>).</summary>
    internal static bool SuppressVanillaEnemyHit;

    /// <summary>
    /// Enemy damage by distance from the blast centre: linear from <see cref="CentreDamage"/>
    /// at 0 m to <see cref="EdgeDamage"/> at <see cref="RadiusMetres"/>, rounded half away from
    /// zero. A blocked line of sight, NaN, or anything past the radius deals nothing.
    /// </summary>
    internal static int EnemyDamage(float distanceMetres, bool lineOfSightBlocked)
    {
        // NaN is checked explicitly because every comparison with it is false and it would
        // otherwise reach the formula.
        if (lineOfSightBlocked || float.IsNaN(distanceMetres) || distanceMetres > RadiusMetres)
            return 0;

        // Covers zero and negative distances, so the falloff never exceeds the centre value.
        if (distanceMetres <= 0f)
            return CentreDamage;

        // Example: at 2.5 m, 10 - 5 * 0.5 = 7.5, which rounds away from zero to 8; at exactly 5 m
        // the result is 5.
        return (int)Math.Round(
            CentreDamage - (CentreDamage - EdgeDamage) * (double)distanceMetres / RadiusMetres,
            MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// True when a vanilla enemy hit is to be skipped: suppression is on, the hit carries the
    /// default hit id (-1), and no player made it.
    /// </summary>
    internal static bool SuppressesEnemyHit(bool hasPlayerWhoHit, int hitId)
        => SuppressVanillaEnemyHit && hitId == -1 && !hasPlayerWhoHit;
}

/// <summary>
/// Skips vanilla <c>EnemyAI.HitEnemyOnLocalClient</c> for the hits
/// <see cref="ShipTurretBlast.SuppressesEnemyHit"/> marks.
/// </summary>
[HarmonyPatch]
internal static class ShipTurretBlastPatches
{
    /// <summary>
    /// Returning false skips the vanilla method; the flag is read first so the common case costs
    /// one field check.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.HitEnemyOnLocalClient))]
    private static bool SkipVanillaBlastHit(
        GameNetcodeStuff.PlayerControllerB playerWhoHit, int hitID)
        => !(ShipTurretBlast.SuppressVanillaEnemyHit
             && ShipTurretBlast.SuppressesEnemyHit(playerWhoHit != null, hitID));
}
