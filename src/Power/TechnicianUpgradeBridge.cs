/*
 * Asks an optional external upgrades assembly whether a player may repair batteries, reaching it
 * only through reflection so that nothing breaks when the assembly is absent. The accessor type is
 * looked up by assembly-qualified name at most once every two seconds until it is found. A static
 * bool method taking a player is then bound into a cached delegate. Once a type is found it is
 * never looked up again, even if binding failed, and every failure path answers false.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;
using ZENRIRIXCore.Modules;

namespace TelviVia.ShipSystems.Power
{
    /// <summary>
    /// Reflection bridge to ZENRIRIXUpgrades' Field Mechanic accessor. PririVia must remain
    /// usable without ZENRIRIXUpgrades, so both the assembly type and hard dependency stay optional.
    /// </summary>
    internal static class TechnicianUpgradeBridge
    {
        private const string AccessorTypeName =
            "ZENRIRIXUpgrades.Upgrades.TurretHackerUpgrade, ZENRIRIXUpgrades";
        private const string AccessorMethodName = "CanRepairBatteries";

        private static Type _accessorType;
        /// <summary>
        /// Stays null after a failed bind, which makes CanRepairBatteries answer false until Bind
        /// runs again.
        /// </summary>
        private static Func<PlayerControllerB, bool> _canRepairBatteries;
        /// <summary>
        /// Time before which Resolve will not look up the type again; it starts at 0, so the first
        /// call tries immediately.
        /// </summary>
        private static float _nextResolveAttemptAt;

        public static bool CanRepairBatteries(PlayerControllerB player)
        {
            if (player == null || !Resolve())
                return false;
            try
            {
                // Exceptions thrown by the external method are treated as no permission.
                return _canRepairBatteries(player);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds a static method, public or not, named CanRepairBatteries that is non-generic,
        /// returns bool and takes exactly one PlayerControllerB; overloads with other signatures
        /// are skipped.
        /// </summary>
        internal static MethodInfo FindRepairAccessor(Type accessorType)
        {
            if (accessorType == null)
                return null;
            foreach (MethodInfo method in accessorType.GetMethods(
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!string.Equals(method.Name, AccessorMethodName, StringComparison.Ordinal)
                    || method.IsGenericMethodDefinition
                    || method.ReturnType != typeof(bool))
                {
                    continue;
                }
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length == 1
                    && parameters[0].ParameterType == typeof(PlayerControllerB))
                    return method;
            }
            return null;
        }

        /// <summary>
        /// Resets the retry timer and binds the given type directly, skipping the name lookup;
        /// passing null clears the binding, so Resolve searches again.
        /// </summary>
        internal static void BindAccessorForTests(Type accessorType)
        {
            _nextResolveAttemptAt = 0f;
            Bind(accessorType);
        }

        private static bool Resolve()
        {
            if (_accessorType != null)
                return _canRepairBatteries != null;

            // Retry periodically so ZENRIRIXUpgrades can load after this plugin finishes startup.
            if (Time.realtimeSinceStartup < _nextResolveAttemptAt)
                return false;
            // Set before the lookup, so a failed lookup waits two seconds before the next attempt.
            _nextResolveAttemptAt = Time.realtimeSinceStartup + 2f;

            Type resolved;
            try
            {
                // With throwOnError false an unknown type gives null, but assembly load errors can
                // still throw, hence the catch.
                resolved = Type.GetType(AccessorTypeName, throwOnError: false);
            }
            catch
            {
                return false;
            }
            if (resolved == null)
                return false;

            Bind(resolved);
            return _canRepairBatteries != null;
        }

        private static void Bind(Type accessorType)
        {
            _accessorType = accessorType;
            _canRepairBatteries = null;
            if (accessorType == null)
                return;

            MethodInfo repair = FindRepairAccessor(accessorType);
            if (repair != null)
            {
                // With throwOnBindFailure false, a method that cannot bind to this delegate type
                // yields null instead of an exception.
                _canRepairBatteries = (Func<PlayerControllerB, bool>)Delegate.CreateDelegate(
                    typeof(Func<PlayerControllerB, bool>), repair, throwOnBindFailure: false);
            }
            if (_canRepairBatteries == null)
            {
                ModuleDiagnostics.WarnOnce(
                    "shipsystems.battery.technicianAccessor",
                    "[MITEZOShipSystems.Battery] " + accessorType.FullName
                    + " has no static bool CanRepairBatteries(PlayerControllerB); the Field Mechanic battery repair stays off.");
            }
        }
    }
}
