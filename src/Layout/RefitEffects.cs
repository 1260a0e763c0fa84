using System;
using System.Collections.Generic;
using System.Reflection;

namespace TelviVia.ShipSystems.Layout
{
    /// <summary>
    /// What one refit-effect callback receives: whether this instance owns its
    /// layout, the ship root and inside object, and the resolved layout type.
    /// </summary>
    internal readonly struct RefitEffectContext
    {
        public readonly bool IsHost;
        public readonly UnityEngine.Transform ShipRoot;
        public readonly UnityEngine.GameObject ShipInside;
        public readonly ShipLayoutType LayoutType;

        /// <summary>
        /// Whether the host has this effect's upgrade enabled, filled in per
        /// effect by <see cref="RefitEffects"/>. Independent of
        /// <see cref="IsHost"/>.
        /// </summary>
        public readonly bool HostEnabled;

        public RefitEffectContext(
            bool isHost,
            UnityEngine.Transform shipRoot,
            UnityEngine.GameObject shipInside,
            ShipLayoutType layoutType)
            : this(isHost, shipRoot, shipInside, layoutType, hostEnabled: false)
        {
        }

        private RefitEffectContext(
            bool isHost,
            UnityEngine.Transform shipRoot,
            UnityEngine.GameObject shipInside,
            ShipLayoutType layoutType,
            bool hostEnabled)
        {
            IsHost = isHost;
            ShipRoot = shipRoot;
            ShipInside = shipInside;
            LayoutType = layoutType;
            HostEnabled = hostEnabled;
        }

        public RefitEffectContext WithHostEnabled(bool hostEnabled)
        {
            return new RefitEffectContext(IsHost, ShipRoot, ShipInside, LayoutType, hostEnabled);
        }
    }

    /// <summary>
    /// The refit-effect registry and its dispatch: effects register here and
    /// are replayed against the ledger after each rebuild.
    /// </summary>
    internal static class RefitEffects
    {
        private static readonly List<IRefitEffect> Registered = new List<IRefitEffect>();
        private static readonly IReadOnlyList<IRefitEffect> RegisteredView = Registered.AsReadOnly();

        /// <summary>
        /// Diagnostic sink for refused registrations and failing effects.
        /// Null by default.
        /// </summary>
        internal static Action<string> WarningSink { get; set; }

        internal static IReadOnlyList<IRefitEffect> All => RegisteredView;

        /// <summary>
        /// Register an effect. Refused when null or already registered (by
        /// reference or by <see cref="IRefitEffect.Id"/>), so neither a
        /// double-started effect nor two effects for one upgrade doubles a
        /// change.
        /// </summary>
        internal static bool Register(IRefitEffect effect)
        {
            if (effect == null)
            {
                return false;
            }

            // The reference check runs first so re-registering the same instance is refused
            // silently, while a second type for an occupied id is warned about.
            for (int i = 0; i < Registered.Count; i++)
            {
                if (ReferenceEquals(Registered[i], effect))
                {
                    return false;
                }
            }

            ShipUpgradeId id = effect.Id;
            for (int i = 0; i < Registered.Count; i++)
            {
                if (Registered[i].Id == id)
                {
                    Warn(
                        "[ShipSystems.Refit] Refused refit effect " + effect.GetType().FullName
                        + ": " + Registered[i].GetType().FullName + " is already registered for " + id + ".");
                    return false;
                }
            }

            Registered.Add(effect);
            return true;
        }

        /// <summary>
        /// Apply every registered effect for the current ledger. Each effect
        /// reacts only to its own upgrade, so repeated calls are safe.
        /// </summary>
        internal static void ApplyAll(
            RefitLedger ledger,
            Func<ShipUpgradeId, bool> hostEnabled,
            in RefitEffectContext context)
        {
            if (ledger == null)
            {
                return;
            }

            ApplyEach(ledger, hostEnabled, in context);
        }

        /// <summary>
        /// Apply every registered effect at level zero.
        /// </summary>
        internal static void ApplyZero(
            Func<ShipUpgradeId, bool> hostEnabled,
            in RefitEffectContext context)
        {
            ApplyEach(null, hostEnabled, in context);
        }

        private static void ApplyEach(
            RefitLedger ledger,
            Func<ShipUpgradeId, bool> hostEnabled,
            in RefitEffectContext context)
        {
            for (int i = 0; i < Registered.Count; i++)
            {
                IRefitEffect effect = Registered[i];
                try
                {
                    bool enabled = hostEnabled != null && hostEnabled(effect.Id);
                    // Level zero when zeroing or when the host has the upgrade off, so a disabled
                    // upgrade never applies its owned level.
                    int level = ledger != null && enabled ? ledger.LevelOf(effect.Id) : 0;
                    // Each effect gets its own copy of the context carrying only its own gate; the
                    // shared context keeps HostEnabled false.
                    effect.Apply(level, context.WithHostEnabled(enabled));
                }
                catch (Exception exception)
                {
                    // One faulting effect must not block the rest of the replay.
                    Warn(
                        "[ShipSystems.Refit] Refit effect " + effect.GetType().FullName
                        + " failed: " + exception.GetType().Name + ": " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Instantiate every non-abstract effect implementation in an
        /// assembly with an accessible parameterless constructor, in
        /// deterministic order: by <see cref="IRefitEffect.Id"/>, ties by
        /// type name. Broken types are skipped with diagnostics and loading
        /// continues; returns the number registered.
        /// </summary>
        internal static int RegisterFromAssembly(Assembly assembly)
        {
            if (assembly == null)
            {
                return 0;
            }

            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException typeLoadException)
            {
                // Types that failed to load come back as null entries; they are filtered below so
                // the loadable ones still register.
                types = typeLoadException.Types ?? Type.EmptyTypes;
            }

            List<(ShipUpgradeId id, string typeName, IRefitEffect effect)> candidates =
                new List<(ShipUpgradeId, string, IRefitEffect)>();
            for (int i = 0; i < types.Length; i++)
            {
                Type type = types[i];
                if (type == null
                    || !type.IsClass
                    || type.IsAbstract
                    || type.ContainsGenericParameters
                    || !typeof(IRefitEffect).IsAssignableFrom(type))
                {
                    continue;
                }

                ConstructorInfo constructor = type.GetConstructor(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    Type.EmptyTypes,
                    null);
                if (constructor == null)
                {
                    continue;
                }

                try
                {
                    // A type whose Id getter throws lands in the catch as well and is skipped, not
                    // registered.
                    IRefitEffect effect = (IRefitEffect)constructor.Invoke(null);
                    candidates.Add((effect.Id, type.FullName, effect));
                }
                catch (Exception exception)
                {
                    // Reflection wraps constructor faults in TargetInvocationException; the inner
                    // exception names the real cause.
                    Exception inner = exception is TargetInvocationException
                                      && exception.InnerException != null
                        ? exception.InnerException
                        : exception;
                    Warn(
                        "[ShipSystems.Refit] Skipped refit effect " + type.FullName
                        + ": " + inner.GetType().Name + ": " + inner.Message);
                }
            }

            // Sorting before Register makes the winner of an id clash deterministic: the ordinally
            // smallest type name for that id is kept, later ones are refused.
            candidates.Sort(static (left, right) =>
            {
                int order = ((int)left.id).CompareTo((int)right.id);
                return order != 0
                    ? order
                    : string.CompareOrdinal(left.typeName, right.typeName);
            });

            int registered = 0;
            for (int i = 0; i < candidates.Count; i++)
            {
                if (Register(candidates[i].effect))
                {
                    registered++;
                }
            }

            return registered;
        }

        /// <summary>
        /// Remove every registered effect.
        /// </summary>
        internal static void Clear()
        {
            Registered.Clear();
        }

        private static void Warn(string message)
        {
            try
            {
                WarningSink?.Invoke(message);
            }
            catch
            {
            }
        }
    }
}
