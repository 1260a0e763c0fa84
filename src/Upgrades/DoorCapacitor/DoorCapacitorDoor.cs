using System;
using UnityEngine;
using TelviVia.ShipSystems.Layout;

namespace TelviVia.ShipSystems.Upgrades.DoorCapacitor
{
    // The hangar ship door's powered hold time, scaled by the installed level.
    internal static class DoorCapacitorDoor
    {
        private static int _level;
        // The door the timer currently drives, and its authored duration.
        private static HangarShipDoor _door;
        private static float _baseDuration;

        internal static void Apply(int effectiveLevel)
        {
            _level = DoorCapacitorRules.ClampLevel(effectiveLevel);
            // The tracked door is reused; a scene search runs only when none is tracked or the
            // tracked one has been destroyed.
            var door = _door != null ? _door : UnityEngine.Object.FindObjectOfType<HangarShipDoor>();
            // With no door yet the level is still stored, and Adopt applies it when a door starts.
            if (door == null) return;
            if (!ReferenceEquals(door, _door)) Track(door);
            // The duration is always derived from the authored value, never from the current one,
            // so repeated applies do not compound.
            door.doorPowerDuration = DoorCapacitorRules.DurationFor(_baseDuration, _level);
        }

        // A newly started door is re-adopted with its own authored duration before deriving
        // the slower one; the previous door gets its authored value back.
        internal static void Adopt(HangarShipDoor door)
        {
            if (door == null) return;
            if (!ReferenceEquals(door, _door))
            {
                // The old door gets its authored value back before the new door's authored value
                // is captured.
                if (_door != null) _door.doorPowerDuration = _baseDuration;
                Track(door);
            }
            door.doorPowerDuration = DoorCapacitorRules.DurationFor(_baseDuration, _level);
        }

        internal static void Release()
        {
            if (_door != null) _door.doorPowerDuration = _baseDuration;
            _door = null;
            // With level 0 and no door, a later Adopt leaves the new door at its authored
            // duration.
            _level = 0;
            _baseDuration = 0f;
        }

        private static void Track(HangarShipDoor door)
        {
            _door = door;
            // Called only when the door does not carry a derived value, so the authored duration
            // is what gets captured.
            _baseDuration = door.doorPowerDuration;
        }
    }

    // Every refit re-derives the level and applies it; a level of 0 restores the authored value.
    internal sealed class DoorCapacitorEffect : IRefitEffect
    {
        public ShipUpgradeId Id => ShipUpgradeId.DoorCapacitor;

        internal DoorCapacitorEffect()
        {
            Bootstrap.ShipLayoutBootstrap.Registrations.Add("door capacitor", Teardown);
        }

        public void Apply(int level, RefitEffectContext context)
        {
            // A disabled host forces level 0, which restores the authored duration.
            DoorCapacitorDoor.Apply(context.HostEnabled ? DoorCapacitorRules.ClampLevel(level) : 0);
        }

        private static void Teardown()
        {
            DoorCapacitorDoor.Release();
        }
    }

    // A door that starts after a refit must still receive the level's duration.
    internal static class DoorCapacitorPatches
    {
        [HarmonyLib.HarmonyPatch(typeof(HangarShipDoor), "Start")]
        [HarmonyLib.HarmonyPostfix]
        private static void OnHangarShipDoorStart(HangarShipDoor __instance)
        {
            DoorCapacitorDoor.Adopt(__instance);
        }
    }
}
