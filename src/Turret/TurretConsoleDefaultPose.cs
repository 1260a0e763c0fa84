namespace TelviVia.ShipSystems.Turret
{
    using UnityEngine;

    // The monitor's default wall placement: the root pose local to the ship, together with
    // the frame it came from and which surfaces it was snapped to.
    internal readonly struct TurretConsoleDefaultPose
    {
        /// <summary>
        /// This keeps the unsnapped frame the pose came from, so a later probe can be compared with
        /// it using SameDefaultFrame.
        /// </summary>
        internal readonly TurretConsoleDefaultFrame Frame;
        internal readonly Vector3 RootLocal;
        internal readonly float RootYaw;
        internal readonly bool OnMonitorWall;
        internal readonly bool WallSnapped;
        internal readonly bool FloorSnapped;

        internal TurretConsoleDefaultPose(TurretConsoleDefaultFrame frame, Vector3 rootLocal, float rootYaw, bool onMonitorWall, bool wallSnapped, bool floorSnapped)
        {
            this.Frame = frame;
            this.RootLocal = rootLocal;
            this.RootYaw = rootYaw;
            this.OnMonitorWall = onMonitorWall;
            this.WallSnapped = wallSnapped;
            this.FloorSnapped = floorSnapped;
        }

        /// <summary>
        /// A log line: layout, which wall, both snap flags, then the root pose with the yaw to one
        /// decimal place.
        /// </summary>
        public override string ToString() => this.Frame.Layout + (this.OnMonitorWall ? " MonitorWall" : " fixture wall")
            + (this.WallSnapped ? ", wall snapped" : ", wall unsnapped") + (this.FloorSnapped ? ", floor snapped" : ", floor unsnapped")
            + string.Format(", root {0} yaw {1:0.#}", this.RootLocal, this.RootYaw);
    }
}
