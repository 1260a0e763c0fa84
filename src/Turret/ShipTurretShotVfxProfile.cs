using System;

namespace TelviVia.ShipSystems.Turret
{
    /// <summary>
    /// Engine-free values for the turret's muzzle smoke, flash, shell streak and shader fallback.
    /// </summary>
    internal static class ShipTurretShotVfxProfile
    {
        /// <summary>
        /// Particles in the launch's smoke burst.
        /// </summary>
        internal const short SmokeCount = 24;

        /// <summary>
        /// Seconds the smoke emitter stays active; one burst per shot.
        /// </summary>
        internal const float SmokeEmissionDuration = 0.08f;

        /// <summary>Longest a single particle can remain alive once emitted.</summary>
        internal const float SmokeLifetimeMax = 2.3f;

        /// <summary>Smallest per-particle lifetime (seconds) once emitted.</summary>
        internal const float SmokeLifetimeMin = 1.8f;

        /// <summary>Smallest per-particle size (metres) once emitted.</summary>
        internal const float SmokeSizeMin = 0.3f;

        /// <summary>Largest per-particle size (metres) once emitted.</summary>
        internal const float SmokeSizeMax = 0.58f;

        /// <summary>Slowest per-particle speed (m/s) once emitted.</summary>
        internal const float SmokeSpeedMin = 0.8f;

        /// <summary>Fastest per-particle speed (m/s) once emitted.</summary>
        internal const float SmokeSpeedMax = 1.6f;

        /// <summary>Linear velocity damping on the smoke particles.</summary>
        internal const float SmokeDrag = 1.8f;

        /// <summary>
        /// Weak upward drift (m/s) added to the smoke particles.
        /// </summary>
        internal const float SmokeUpwardDrift = 0.22f;

        /// <summary>
        /// Size growth across a particle's life: 1.0 at birth, 2.6 at end.
        /// </summary>
        internal const float SmokeGrowth = 1.6f;

        /// <summary>
        /// Fraction of life over which a particle ramps from invisible to full opacity.
        /// </summary>
        internal const float SmokeAlphaPeakTime = 0.06f;

        /// <summary>
        /// Red channel of the smoke colour.
        /// </summary>
        internal const float SmokeRed = 0.5f;

        /// <summary>Green channel of the smoke colour.</summary>
        internal const float SmokeGreen = 0.5f;

        /// <summary>
        /// Blue channel of the smoke colour.
        /// </summary>
        internal const float SmokeBlue = 0.47f;

        /// <summary>
        /// Base smoke opacity.
        /// </summary>
        internal const float SmokeOpacity = 0.64f;

        /// <summary>
        /// Seconds before the smoke system is destroyed.
        /// </summary>
        internal const float SmokeDestroyDelay = 2.48f;

        /// <summary>
        /// Particles in the muzzle flash burst.
        /// </summary>
        internal const short FlashCount = 24;

        /// <summary>Flash emission pulse duration (a point burst, not a stream).</summary>
        internal const float FlashEmissionDuration = 0.04f;

        /// <summary>
        /// Flash particle short life once emitted.
        /// </summary>
        internal const float FlashLifetimeMin = 0.055f;

        /// <summary>
        /// Flash particle long life once emitted.
        /// </summary>
        internal const float FlashLifetimeMax = 0.095f;

        /// <summary>Smallest per-particle flash size (metres) once emitted.</summary>
        internal const float FlashSizeMin = 0.34f;

        /// <summary>Largest per-particle flash size (metres) once emitted.</summary>
        internal const float FlashSizeMax = 0.82f;

        /// <summary>Slowest per-particle flash speed (m/s) once emitted.</summary>
        internal const float FlashSpeedMin = 1.8f;

        /// <summary>Fastest per-particle flash speed (m/s) once emitted.</summary>
        internal const float FlashSpeedMax = 4.6f;

        /// <summary>
        /// HDR multiplier on the flash colour.
        /// </summary>
        internal const float FlashEmissionMultiplier = 6f;

        /// <summary>Flash destroy delay (emission window plus max flash life plus margin).</summary>
        internal const float FlashDestroyDelay = 0.185f;

        /// <summary>Flash point light duration.</summary>
        internal const float FlashLightDuration = 0.08f;

        /// <summary>Peak flash light intensity.</summary>
        internal const float FlashLightLumens = 1800f;

        /// <summary>Point-light range in metres.</summary>
        internal const float FlashLightRange = 6f;

        /// <summary>Seconds a shell streak segment stays visible.</summary>
        internal const float ShellStreakSeconds = 0.06f;

        /// <summary>Shell streak width in metres.</summary>
        internal const float ShellStreakWidth = 0.08f;

        /// <summary>Straight streak vertex count.</summary>
        internal const int ShellStreakPoints = 4;

        /// <summary>
        /// Scale multiplier for the impact burst.
        /// </summary>
        internal const float BurstDustScale = 2.2f;

        /// <summary>
        /// Preferred soft-alpha shader.
        /// </summary>
        internal const string HdrpUnlitShader = "HDRP/Unlit";

        /// <summary>Fallback tried after <see cref="HdrpUnlitShader"/>.</summary>
        internal const string SpritesDefaultShader = "Sprites/Default";

        /// <summary>Further fallback, tried next after <see cref="SpritesDefaultShader"/>.</summary>
        internal const string LegacyAlphaBlendedShader = "Legacy Shaders/Particles/Alpha Blended";

        /// <summary>Further fallback, tried next after <see cref="LegacyAlphaBlendedShader"/>.</summary>
        internal const string UnlitTransparentShader = "Unlit/Transparent";

        /// <summary>Further fallback, tried next after <see cref="UnlitTransparentShader"/>.</summary>
        internal const string UnlitColorShader = "Unlit/Color";

        /// <summary>Last fallback, tried after <see cref="UnlitColorShader"/>.</summary>
        internal const string StandardShader = "Standard";

        /// <summary>
        /// Order sets preference; Resolve returns the first entry the delegate accepts.
        /// </summary>
        private static readonly string[] ShaderCandidates =
        {
            HdrpUnlitShader,
            SpritesDefaultShader,
            LegacyAlphaBlendedShader,
            UnlitTransparentShader,
            UnlitColorShader,
            StandardShader,
        };

        /// <summary>
        /// Returns the first available shader in fallback order, or null when none is available.
        /// </summary>
        internal static string Resolve(Func<string, bool> available)
        {
            for (var i = 0; i < ShaderCandidates.Length; i++)
            {
                if (available(ShaderCandidates[i]))
                {
                    return ShaderCandidates[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Lifetime alpha factor for a smoke particle: 0 at birth, rising linearly to 1 at
        /// <see cref="SmokeAlphaPeakTime"/>, then falling linearly to 0 at end of life.
        /// </summary>
        internal static float SmokeAlpha(float lifetime01)
        {
            // The value is exactly 0 at birth and at end of life, and also outside 0..1.
            if (lifetime01 <= 0f || lifetime01 >= 1f)
            {
                return 0f;
            }

            if (lifetime01 < SmokeAlphaPeakTime)
            {
                // At 0.03 this gives 0.5 (half-way up the ramp).
                return lifetime01 / SmokeAlphaPeakTime;
            }

            // At 0.53 this gives 0.47 / 0.94 = 0.5. The two branches meet at 1 when lifetime01 is
            // 0.06.
            return (1f - lifetime01) / (1f - SmokeAlphaPeakTime);
        }

        /// <summary>
        /// Lifetime size multiplier for a smoke particle: 1 at birth, <c>1 + SmokeGrowth</c>
        /// at end of life, linearly between.
        /// </summary>
        internal static float SmokeSizeMultiplier(float lifetime01)
        {
            // Input is clamped to 0..1; at 0.5 the result is 1 + 1.6 × 0.5 = 1.8.
            var clamped = lifetime01 <= 0f ? 0f : (lifetime01 >= 1f ? 1f : lifetime01);
            return 1f + SmokeGrowth * clamped;
        }
    }
}
