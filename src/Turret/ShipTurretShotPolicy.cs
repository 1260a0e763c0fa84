namespace TelviVia.ShipSystems.Turret
{
    /// <summary>
    /// Engine-free judgment for the shot ray.
    /// </summary>
    internal static class ShipTurretShotPolicy
    {
        /// <summary>Radius of the enemy shot sphere.</summary>
        internal const float EnemyShotRadius = 0.72f;

        /// <summary>
        /// How far behind the world contact a swept enemy may still be and win the shot.
        /// </summary>
        internal const float EnemyPriorityLeeway = 1.15f;

        /// <summary>
        /// How far behind the muzzle, along the ray, an overlapping body may be and still count
        /// as ahead.
        /// </summary>
        internal const float OverlapBehindToleranceMetres = 0.05f;

        /// <summary>
        /// Depth inside <see cref="EnemyShotRadius"/> at which the muzzle counts as inside a target.
        /// </summary>
        internal const float MuzzleInsideRadius = 0.02f;

        /// <summary>
        /// Resolves the shot between the swept world ray (distance
        /// <paramref name="worldDistance"/>) and the enemy overlap/sweep readings.
        /// </summary>
        internal static ShipTurretHitKind Resolve(
            bool overlapEnemy,
            bool castEnemy,
            float castEnemyDistance,
            bool worldHit,
            float worldDistance)
        {
            // A body already overlapping the muzzle wins over everything, even a closer wall.
            if (overlapEnemy)
            {
                return ShipTurretHitKind.Enemy;
            }

            if (castEnemy)
            {
                // No world hit, or the enemy lies within the leeway past the world contact.
                if (!worldHit || castEnemyDistance <= worldDistance + EnemyPriorityLeeway)
                {
                    return ShipTurretHitKind.Enemy;
                }
            }

            return worldHit ? ShipTurretHitKind.World : ShipTurretHitKind.None;
        }

        /// <summary>
        /// Whether a body found by the overlap query lies ahead of the muzzle: finite and no more
        /// than <see cref="OverlapBehindToleranceMetres"/> behind it.
        /// </summary>
        internal static bool IsOverlapAhead(float alongMetres)
        {
            // NaN and infinity are rejected. Up to 5 cm behind the muzzle still counts as ahead.
            return !float.IsNaN(alongMetres)
                   && !float.IsInfinity(alongMetres)
                   && alongMetres >= -OverlapBehindToleranceMetres;
        }
    }
}
