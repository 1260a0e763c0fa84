namespace TelviVia.ShipSystems.Turret
{
    using System;
    using UnityEngine;
    using TelviVia.ShipSystems.Layout;

    // the monitor's mount relative to the vanilla monitor wall, plus a shift in ship space
    internal readonly struct TurretConsoleWallMount
    {
        internal readonly Vector3 WallLocalPosition;
        internal readonly float WallLocalYawDeg;
        internal readonly Vector3 ShipShift;

        internal TurretConsoleWallMount(Vector3 wallLocalPosition, float wallLocalYawDeg, Vector3 shipShift)
        {
            this.WallLocalPosition = wallLocalPosition;
            this.WallLocalYawDeg = wallLocalYawDeg;
            this.ShipShift = shipShift;
        }
    }

    internal readonly struct TurretConsoleDefaultFrame
    {
        internal readonly ShipLayoutType Layout;
        internal readonly Vector3 UnsnappedLocal;
        internal readonly float UnsnappedYaw;

        internal TurretConsoleDefaultFrame(ShipLayoutType layout, Vector3 unsnappedLocal, float unsnappedYaw)
        {
            this.Layout = layout;
            this.UnsnappedLocal = unsnappedLocal;
            this.UnsnappedYaw = unsnappedYaw;
        }
    }

    internal readonly struct TurretConsoleFloorCandidate
    {
        internal readonly float Distance;
        internal readonly bool ShipOwned;
        internal readonly bool Furniture;
        internal readonly bool Self;
        internal readonly float NormalUp;

        internal TurretConsoleFloorCandidate(float distance, bool shipOwned, bool furniture, bool self, float normalUp)
        {
            this.Distance = distance;
            this.ShipOwned = shipOwned;
            this.Furniture = furniture;
            this.Self = self;
            this.NormalUp = normalUp;
        }
    }

    // the elevator's frame: origin, axes and scale that positions are expressed against
    internal readonly struct TurretConsoleElevatorFrame
    {
        internal readonly Vector3 Position;
        internal readonly Vector3 Right;
        internal readonly Vector3 Up;
        internal readonly Vector3 Forward;
        internal readonly Vector3 LossyScale;

        internal TurretConsoleElevatorFrame(Vector3 position, Vector3 right, Vector3 up, Vector3 forward, Vector3 lossyScale)
        {
            this.Position = position;
            this.Right = right;
            this.Up = up;
            this.Forward = forward;
            this.LossyScale = lossyScale;
        }
    }

    internal static class TurretConsolePlacement
    {
        /// <summary>
        /// The normal is normalised and its absolute y is tested, so floors and ceilings both fail.
        /// </summary>
        internal const float WallNormalMaxUp = 0.5f;  // wall = low normal.y; ~30° off vertical passes
        internal const float UprightToleranceDeg = 1f; // a drifted pose still snaps while its tilt stays in this

        // floor = normal.y >= sqrt(2)/2 (45°)
        internal const float FloorNormalMinUp = 0.70710677f;

        internal const float LevelProbeRise = 0.5f; // origin lifted by root.y + this

        internal const float PanelWallLocalYawDeg = 11.768f;
        internal const float WiderPanelWallLocalYawDeg = -71.052f;
        internal const float WallProbeStandOff = 1f;
        internal const float WallProbeLength = 2.5f;

        // One mount per layout, relative to the vanilla monitor wall; the wider and
        // two-story layout uses the standard mount shifted along the ship
        internal static readonly Vector3 PanelWallLocal = new Vector3(-4.8367f, -1.8173f, -3.6867f);
        internal static readonly Vector3 WiderPanelWallLocal = new Vector3(-3.8851f, -1.7267f, -4.0153f);

        /// <summary>
        /// The standard mount is moved 5 units toward ship -Z.
        /// </summary>
        internal static readonly Vector3 WiderAndTwoStoryShipShift = new Vector3(0f, 0f, -5f);
        /// <summary>
        /// The legacy mounts are used only by IsLegacyDefaultPose, to recognise saves that sit at
        /// the old defaults. The two differ only in their ship shift.
        /// </summary>
        private static readonly TurretConsoleWallMount LegacyPanelMount = new TurretConsoleWallMount(new Vector3(-0.845f, -2.665f, -3.408f), -9.19f, new Vector3(0f, 0f, 0f));
        private static readonly TurretConsoleWallMount LegacyTwoStoryPanelMount = new TurretConsoleWallMount(new Vector3(-0.845f, -2.665f, -3.408f), -9.19f, new Vector3(0f, 0f, -5f));
        private static readonly TurretConsoleWallMount PanelMount = new TurretConsoleWallMount(PanelWallLocal, PanelWallLocalYawDeg, new Vector3(0f, 0f, 0f));
        private static readonly TurretConsoleWallMount WiderPanelMount = new TurretConsoleWallMount(WiderPanelWallLocal, WiderPanelWallLocalYawDeg, new Vector3(0f, 0f, 0f));
        private static readonly TurretConsoleWallMount WiderAndTwoStoryPanelMount = new TurretConsoleWallMount(PanelWallLocal, PanelWallLocalYawDeg, WiderAndTwoStoryShipShift);

        internal static float WallOffset { get { return TurretConsoleSpec.InteractCentre.z; } }
        /// <summary>
        /// 2.42 (TurretConsoleSpec.ScreenCentreHeight) is the screen height above the floor. ProjectStand,
        /// ScreenHeight, MountOnWall and TryEnforceScreenHeight use the same constant.
        /// </summary>
        internal static float HandleYOffset { get { return (TurretConsoleSpec.ScreenCentreHeight + (TurretConsoleSpec.InteractCentre.y)); } }

        // host only, once the world is ready: spawn when unlocked, despawn when locked
        internal static TurretConsoleSpawnAction ResolveSpawnAction(bool isHost, bool worldReady, bool unlocked, bool spawned)
        {
            // Clients always get None, so only the host spawns or despawns.
            if (!isHost || !worldReady) { return TurretConsoleSpawnAction.None; }
            if (unlocked && !spawned) { return TurretConsoleSpawnAction.Spawn; }
            if (!unlocked && spawned) { return TurretConsoleSpawnAction.Despawn; }
            return TurretConsoleSpawnAction.None;
        }

        // floor hit → stand on it; no floor below → stand 2.42 below the anchor
        internal static void ProjectStand(Vector3 anchor, float anchorYawDeg, bool floorHit, float floorY, out Vector3 stand, out float standYawDeg)
        {
            // With an anchor at y 3 and no floor hit, the stand sits at y 0.58.
            float y = floorHit ? floorY : (anchor.y - TurretConsoleSpec.ScreenCentreHeight);
            stand = new Vector3(anchor.x, y, anchor.z);
            standYawDeg = anchorYawDeg;
        }

        internal static TurretConsoleWallMount DefaultWallMount(ShipLayoutType layout)
        {
            switch (layout)
            {
                case ShipLayoutType.Wider: return WiderPanelMount;
                case ShipLayoutType.WiderAndTwoStory: return WiderAndTwoStoryPanelMount;
                default: return PanelMount;
            }
        }

        /// <summary>
        /// The mount offset is scaled first, then rotated by the wall yaw. The ship shift is added
        /// last, unscaled and unrotated. For example, an offset of (1,0,0) with scale 2 and yaw 90
        /// gives a local offset of (0,0,-2).
        /// </summary>
        internal static void ComputeDefaultPose(Vector3 wallPosition, float wallYawDeg, float wallScale, TurretConsoleWallMount mount, out Vector3 rootPosition, out float rootYawDeg)
        {
            Vector3 scaled = mount.WallLocalPosition;
            Vector3 local = RotateYaw(new Vector3((scaled.x) * wallScale, (scaled.y) * wallScale, (scaled.z) * wallScale), wallYawDeg);
            Vector3 shift = mount.ShipShift;
            rootPosition = new Vector3(wallPosition.x + (local.x) + (shift.x), wallPosition.y + (local.y) + (shift.y), wallPosition.z + (local.z) + (shift.z));
            // The yaw is wrapped into (-180, 180].
            rootYawDeg = WrapDegrees(wallYawDeg + (mount.WallLocalYawDeg));
        }

        // the layout's mount applied to the monitor wall, before any snapping
        internal static TurretConsoleDefaultFrame ComputeDefaultFrame(ShipLayoutType layout, Vector3 wallPosition, float wallYawDeg, float wallScale)
        {
            TurretConsoleWallMount mount = DefaultWallMount(layout);
            Vector3 unsnapped; float yaw;
            ComputeDefaultPose(wallPosition, wallYawDeg, wallScale, mount, out unsnapped, out yaw);
            return new TurretConsoleDefaultFrame(layout, unsnapped, yaw);
        }

        // wall hit with a valid normal → X and Z snap to the hit point on it, yaw takes the
        // normal and Y is kept; miss or a floor-like normal → the unsnapped pose is kept
        internal static bool SnapToWall(Vector3 unsnapped, float unsnappedYawDeg, bool wallHit, Vector3 wallPoint, Vector3 wallNormal, out Vector3 plate, out float plateYawDeg)
        {
            if (wallHit && IsWallNormal(wallNormal))
            {
                // Y comes from the unsnapped pose, not the hit, so the height is kept.
                plate = new Vector3(wallPoint.x, unsnapped.y, wallPoint.z);
                plateYawDeg = YawOf(wallNormal);
                return true;
            }

            plate = unsnapped;
            plateYawDeg = unsnappedYawDeg;
            return false;
        }

        // body centre + operator anchor rotated by yaw - where the player stands
        internal static Vector3 StandPoint(Vector3 plate, float plateYawDeg)
        {
            // Only the z of the operator anchor is used, so the stand point stays at the plate's
            // height.
            Vector3 offset = RotateYaw(new Vector3(0f, 0f, (TurretConsoleSpec.OperatorAnchorLocal.z)), plateYawDeg);
            return new Vector3(plate.x + (offset.x), plate.y, plate.z + (offset.z));
        }

        // the stand point, lifted LevelProbeRise above the root
        internal static Vector3 LevelProbeOrigin(Vector3 root, float rootYawDeg)
        {
            Vector3 stand = StandPoint(root, rootYawDeg);
            return new Vector3(stand.x, root.y + (LevelProbeRise), stand.z);
        }

        internal static float ScreenHeight(float fallbackRootY, bool floorHit, float floorY)
        {
            // With a floor this is floor + 2.42; without one the given root y is used unchanged.
            return floorHit ? (floorY + TurretConsoleSpec.ScreenCentreHeight) : fallbackRootY;
        }

        // the faced wall point at the screen height above the floor
        internal static Vector3 MountOnWall(Vector3 facedLocal, float floorLocalY)
        {
            return new Vector3(facedLocal.x, floorLocalY + TurretConsoleSpec.ScreenCentreHeight, facedLocal.z);
        }

        // ship-owned, level geometry that is neither furniture nor the console itself
        internal static bool IsShipFloor(TurretConsoleFloorCandidate candidate)
        {
            // NormalUp >= 0.7071 means the surface lies within 45° of level.
            return candidate.ShipOwned && !candidate.Furniture && !candidate.Self && candidate.NormalUp >= FloorNormalMinUp;
        }

        // the nearest ship floor among the candidates, or -1
        internal static int SelectShipFloor(TurretConsoleFloorCandidate[] candidates, int count)
        {
            int selected = -1;
            for (int index = 0; index < count; index++)
            {
                if (!IsShipFloor(candidates[index]))
                {
                    continue;
                }
                // On equal distances the earlier candidate stays selected.
                if (selected < 0 || !(candidates[index].Distance >= candidates[selected].Distance))
                {
                    selected = index;
                }
            }
            return selected;
        }

        // wall vs floor: floor-like normal → not a wall
        internal static bool IsWallNormal(Vector3 normal)
        {
            // A near-zero normal, with length at most 0.0001, is never a wall.
            float magnitude = (float)Math.Sqrt(normal.x * normal.x + normal.y * normal.y + normal.z * normal.z);
            return magnitude > 0.0001f && Math.Abs((normal.y) / magnitude) < WallNormalMaxUp;
        }

        // applied only when there is a pose, it lies in the room, and it is not a drifted orientation
        internal static TurretConsolePoseSource ResolvePoseSource(Vector3 placedPosition, Vector3 placedEuler, bool insideRoom)
        {
            // An exact zero position means no saved pose, so a pose saved exactly at the origin is
            // ignored.
            bool hasPose = placedPosition != new Vector3(0f, 0f, 0f);
            // Pitch and roll are wrapped first, so 359° reads as -1° and passes.
            bool upright = Math.Abs(WrapDegrees(placedEuler.x)) <= UprightToleranceDeg && Math.Abs(WrapDegrees(placedEuler.z)) <= UprightToleranceDeg;
            return (hasPose && insideRoom && upright) ? TurretConsolePoseSource.Saved : TurretConsolePoseSource.Default;
        }

        // operator handle in world space: root position + interaction centre rotated by yaw
        internal static Vector3 HandlePosition(Vector3 rootPosition, float rootYawDeg)
        {
            Vector3 offset = RotateYaw(TurretConsoleSpec.InteractCentre, rootYawDeg);
            return new Vector3(rootPosition.x + (offset.x), rootPosition.y + (offset.y), rootPosition.z + (offset.z));
        }

        // exact inverse of HandlePosition
        internal static Vector3 RootFromHandle(Vector3 handle, float yawDeg)
        {
            Vector3 offset = RotateYaw(TurretConsoleSpec.InteractCentre, yawDeg);
            return new Vector3(handle.x - (offset.x), handle.y - (offset.y), handle.z - (offset.z));
        }

        internal static TurretConsoleDefaultFollow ResolveDefaultFollow(Vector3 heldRoot, float heldYawDeg, Vector3 previousDefault, float previousDefaultYawDeg, Vector3 newDefault, float newDefaultYawDeg)
        {
            // The change test uses the tighter tolerance (1 mm, 0.1°); the follow test below uses
            // 1 cm and 0.5°.
            if (!PoseDiffers(newDefault, newDefaultYawDeg, previousDefault, previousDefaultYawDeg, DefaultChangeMetres, DefaultChangeDegrees))
            {
                return TurretConsoleDefaultFollow.Unchanged;
            }

            // a console still at the previous default follows it; one moved elsewhere stays
            return IsHeldAt(heldRoot, heldYawDeg, previousDefault, previousDefaultYawDeg)
                ? TurretConsoleDefaultFollow.Follow
                : TurretConsoleDefaultFollow.Adopt;
        }

        internal static bool IsHeldAt(Vector3 heldRoot, float heldYawDeg, Vector3 pose, float poseYawDeg)
        {
            return !PoseDiffers(heldRoot, heldYawDeg, pose, poseYawDeg, FollowDefaultMetres, FollowDefaultDegrees);
        }

        internal static bool SameDefaultFrame(TurretConsoleDefaultFrame a, TurretConsoleDefaultFrame b)
        {
            return a.Layout == b.Layout && !PoseDiffers(a.UnsnappedLocal, a.UnsnappedYaw, b.UnsnappedLocal, b.UnsnappedYaw, DefaultChangeMetres, DefaultChangeDegrees);
        }

        internal const float DefaultChangeMetres = 0.001f;
        internal const float DefaultChangeDegrees = 0.1f;
        internal const float FollowDefaultMetres = 0.01f;
        internal const float FollowDefaultDegrees = 0.5f;
        internal const float LegacyDefaultMetres = 0.05f;
        internal const float LegacyDefaultDegrees = 1f;

        // a probed frame is resolved only once it has been seen twice in a row and differs
        // from the one already enforced
        internal static bool ShouldResolveDefault(TurretConsoleDefaultFrame probed, ref TurretConsoleDefaultFrame lastSeen, TurretConsoleDefaultFrame enforced)
        {
            // lastSeen is updated on every call, so a frame must repeat on consecutive calls to
            // count as stable.
            bool stable = SameDefaultFrame(probed, lastSeen);
            lastSeen = probed;
            return stable && !SameDefaultFrame(probed, enforced);
        }

        // the screen is set to its height above the found floor when it is off by more
        // than the follow tolerance
        internal static bool TryEnforceScreenHeight(Vector3 vanillaRootLocal, bool floorFound, float floorLocalY, out Vector3 levelledLocal)
        {
            levelledLocal = vanillaRootLocal;
            if (!floorFound)
            {
                return false;
            }
            float level = floorLocalY + TurretConsoleSpec.ScreenCentreHeight;
            // A root within 1 cm of the level is left as it is. With the floor at 0, a y of 2.425
            // is kept, while 2.45 is set to 2.42.
            if (Math.Abs(level - (vanillaRootLocal.y)) <= FollowDefaultMetres)
            {
                return false;
            }
            levelledLocal = new Vector3(vanillaRootLocal.x, level, vanillaRootLocal.z);
            return true;
        }

        internal static Vector3 ToAutoParentOffset(TurretConsoleElevatorFrame elevator, Vector3 world)
        {
            Vector3 delta = new Vector3((world.x) - (elevator.Position.x), (world.y) - (elevator.Position.y), (world.z) - (elevator.Position.z));
            // This projects the offset onto the elevator axes. LossyScale is not applied, so
            // offsets stay in world units.
            return new Vector3(Dot(delta, elevator.Right), Dot(delta, elevator.Up), Dot(delta, elevator.Forward));
        }

        internal static Vector3 FromAutoParentOffset(TurretConsoleElevatorFrame elevator, Vector3 offset)
        {
            Vector3 position = elevator.Position;
            Vector3 right = elevator.Right;
            Vector3 up = elevator.Up;
            Vector3 forward = elevator.Forward;
            // This is the inverse of ToAutoParentOffset when Right, Up and Forward are
            // orthonormal.
            return new Vector3(position.x + (right.x) * (offset.x) + (up.x) * (offset.y) + (forward.x) * (offset.z), position.y + (right.y) * (offset.x) + (up.y) * (offset.y) + (forward.y) * (offset.z), position.z + (right.z) * (offset.x) + (up.z) * (offset.y) + (forward.z) * (offset.z));
        }

        // a layout change after the first one arms a single relevel
        internal static void NoteAppliedLayout(ref TurretConsoleLayoutWatch watch, ShipLayoutType layout, float fixedTime)
        {
            if (watch.Seen && watch.Layout == layout)
            {
                return;
            }
            // The first layout seen is only recorded; a relevel is armed only when an earlier
            // layout exists.
            watch.Armed = watch.Seen;
            watch.Seen = true;
            watch.Layout = layout;
            watch.EdgeFixedTime = fixedTime;
        }

        // taken on a later fixed step, once the ship is ready and the console is free
        internal static bool TakeLayoutRelevel(ref TurretConsoleLayoutWatch watch, float fixedTime, bool shipReady, bool consoleFree)
        {
            // The fixed time must be strictly later, so the relevel is never taken in the step
            // that armed it. It stays armed until the ship is ready and the console is free.
            if (!watch.Armed || fixedTime <= watch.EdgeFixedTime || !shipReady || !consoleFree)
            {
                return false;
            }
            watch.Armed = false;
            return true;
        }

        internal static bool LayoutRelevelLeftToFollow(bool isHost, bool followHasDefault, Vector3 heldRoot, float heldYawDeg, Vector3 followDefaultRoot, float followDefaultYawDeg)
        {
            return isHost && followHasDefault && IsHeldAt(heldRoot, heldYawDeg, followDefaultRoot, followDefaultYawDeg);
        }

        private static float Dot(Vector3 a, Vector3 b) => (a.x) * (b.x) + (a.y) * (b.y) + (a.z) * (b.z);

        // rotation about Y; the facing reads +Z = 0deg
        internal static Vector3 RotateYaw(Vector3 v, float yawDeg)
        {
            double radians = yawDeg * Math.PI / 180.0;
            float cos = (float)(Math.Cos(radians));
            float sin = (float)(Math.Sin(radians));
            // At yaw 90, (0,0,1) becomes (1,0,0), so +Z turns to +X. This matches YawOf.
            return new Vector3((v.x) * cos + (v.z) * sin, v.y, (v.z) * cos - (v.x) * sin);
        }

        internal static float YawOf(Vector3 direction)
        {
            // YawOf((1,0,0)) is 90 and YawOf((0,0,1)) is 0.
            return (float)(Math.Atan2((double)(direction.x), (double)(direction.z)) * 180.0 / Math.PI);
        }

        internal static float WrapDegrees(float degrees)
        {
            // % keeps the sign, so the result is mapped into (-180, 180]. For example, 540 gives
            // 180 and -190 gives 170.
            float wrapped = degrees % 360f;
            if (wrapped > 180f) wrapped -= 360f;
            else if (wrapped <= -180f) wrapped += 360f;
            return wrapped;
        }

        // true when the positions are further apart than metres or the yaws differ by more than degrees
        private static bool PoseDiffers(Vector3 a, float aYawDeg, Vector3 b, float bYawDeg, float metres, float degrees)
        {
            float dx = (a.x) - (b.x), dy = (a.y) - (b.y), dz = (a.z) - (b.z);
            // Squared distances avoid a square root; the yaw difference is wrapped, so 359 versus
            // 1 counts as 2°.
            return dx * dx + dy * dy + dz * dz > metres * metres || Math.Abs(WrapDegrees(aYawDeg - bYawDeg)) > degrees;
        }

        // a saved pose that sits at one of the old default mounts
        internal static bool IsLegacyDefaultPose(Vector3 savedRoot, float savedYawDeg)
        {
            return IsNearDefault(LegacyPanelMount, savedRoot, savedYawDeg) || IsNearDefault(LegacyTwoStoryPanelMount, savedRoot, savedYawDeg);
        }

        private static bool IsNearDefault(TurretConsoleWallMount mount, Vector3 root, float yawDeg)
        {
            Vector3 legacyRoot; float legacyYaw;
            // This is the fixed wall pose the old defaults were measured against. Only X, Z and
            // yaw are compared, and height is ignored.
            ComputeDefaultPose(TurretConsoleSpec.VanillaMonitorWallPosition, TurretConsoleSpec.VanillaMonitorWallYawDeg, TurretConsoleSpec.VanillaMonitorWallScale, mount, out legacyRoot, out legacyYaw);
            float dx = (root.x) - (legacyRoot.x), dz = (root.z) - (legacyRoot.z);
            return dx * dx + dz * dz <= LegacyDefaultMetres * LegacyDefaultMetres && Math.Abs(WrapDegrees(yawDeg - legacyYaw)) <= LegacyDefaultDegrees;
        }
    }
}
