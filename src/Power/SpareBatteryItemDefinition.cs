/*
 * Fills a game Item asset with the spare battery's fixed settings: a two-handed pickup with zero
 * value that is not scrap and needs no charge of its own. It takes the given icon and ground
 * offset, and its held offset cancels the visual's local position.
 */
using System;
using UnityEngine;

namespace TelviVia.ShipSystems.Power
{
    internal static class SpareBatteryItemDefinition
    {
        internal const string ItemName = "Spare Battery";

        internal static void Apply(Item item, Sprite icon, float groundVerticalOffset, Vector3 visualLocalPosition)
        {
            item.itemName = ItemName;
            item.twoHanded = true;
            item.twoHandedAnimation = true;
            item.canBeGrabbedBeforeGameStart = true;
            item.disallowUtilitySlot = true;
            item.weight = 1.16f;
            item.itemSpawnsOnGround = true;
            item.isConductiveMetal = true;
            item.isScrap = false;
            item.creditsWorth = 0;
            item.minValue = 0;
            item.maxValue = 0;
            item.requiresBattery = false;
            item.batteryUsage = 0f;
            item.automaticallySetUsingPower = false;
            item.grabAnimationTime = 0.45f;
            item.syncGrabFunction = true;
            item.syncUseFunction = true;
            item.syncDiscardFunction = true;
            item.syncInteractLRFunction = true;
            item.itemIcon = icon;
            item.toolTips = Array.Empty<string>();
            item.verticalOffset = groundVerticalOffset;
            item.floorYOffset = 0;
            item.allowDroppingAheadOfPlayer = true;
            item.restingRotation = Vector3.zero;
            item.rotationOffset = Vector3.zero;
            // This must come after rotationOffset is set, because the helper rotates the visual
            // position by it. With the zero rotation used here, a visual at (0, -0.5, 0) gives an
            // offset of (0, 0.5, 0).
            item.positionOffset = HeldPositionOffset(item.rotationOffset, visualLocalPosition);
            item.meshOffset = false;
            item.canBeInspected = true;
        }

        /// <summary>
        /// Rotates the visual's local position by the held rotation and negates it, so that while
        /// held the visual's offset from the pickup root is cancelled.
        /// </summary>
        internal static Vector3 HeldPositionOffset(Vector3 rotationOffset, Vector3 visualLocalPosition)
        {
            return -(Quaternion.Euler(rotationOffset) * visualLocalPosition);
        }
    }
}
