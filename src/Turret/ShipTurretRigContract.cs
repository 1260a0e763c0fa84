/*
 * Describes the turret prefab's node hierarchy as slash-separated paths from the prefab root,
 * names its materials, and builds two geometry tables once when the class initialises: a visual
 * fallback tree and a set of box collider proxies. Both tables read TurretWallMount.BracketBoxes,
 * so the bracket's visible boxes and its colliders come from one source. FindMissingNodes checks a
 * caller-supplied node lookup against the required paths. The caller decides how each table is
 * applied.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.ShipSystems.Turret
{
    /// <summary>
    /// Addressable prefab rig contract for <c>ShipTurret.prefab</c>.
    /// </summary>
    internal static class ShipTurretRigContract
    {
        internal const string BundleFileName = "zenririx-ship-turret.bundle";
        internal const string PrefabAddress = "Assets/ZENRIRIX/ShipSystems/ShipTurret/ShipTurret.prefab";

        /// <summary>
        /// Each path nests under the one before its last slash, so PitchPivot and everything below
        /// it hang under YawPivot.
        /// </summary>
        internal const string YawPivotPath = "YawPivot";
        internal const string YawRingPath = "YawPivot/YawRing";
        internal const string PitchPivotPath = "YawPivot/PitchPivot";
        internal const string GunPath = "YawPivot/PitchPivot/Gun";
        internal const string MuzzlePath = "YawPivot/PitchPivot/Muzzle";
        internal const string CameraPath = "YawPivot/PitchPivot/Camera";
        internal const string StatusLampPath = "YawPivot/PitchPivot/StatusLamp";
        internal const string PaintPlatePath = "PaintPlate";
        internal const string RootPath = "";
        /// <summary>
        /// Only the fallback tree uses this node, as the parent of the bracket boxes; the bracket
        /// collider proxies go on RootPath instead.
        /// </summary>
        private const string StandInBracketPath = "Bracket";

        /// <summary>
        /// Materials whose name starts with this prefix are paint; any other material is fixed metal/lamp.
        /// </summary>
        internal const string PaintMaterialPrefix = "M_ShipTurret_Paint";

        /// <summary>
        /// Neither exact name starts with PaintMaterialPrefix, so IsPaintMaterialName returns false
        /// for both.
        /// </summary>
        internal const string MetalMaterialName = "M_ShipTurret_Metal";
        internal const string LampMaterialName = "M_ShipTurret_Lamp";

        /// <summary>Fallback room layer index.</summary>
        internal const int RoomLayerFallback = 8;

        internal const string ColliderProxyPrefix = "ColliderProxy_";

        /// <summary>
        /// Name prefix of the bracket collider proxies.
        /// </summary>
        internal const string BracketProxyPrefix = "Bracket";

        /// <summary>
        /// One node of the fallback tree; Path names the node and, through its slashes, its parent.
        /// Only an X rotation is carried, defaulting to 0; the two barrels set it to 90.
        /// </summary>
        internal readonly struct FallbackPart
        {
            internal readonly string Path;
            internal readonly FallbackShape Shape;
            internal readonly FallbackMaterial Material;
            internal readonly float PosX;
            internal readonly float PosY;
            internal readonly float PosZ;
            internal readonly float ScaleX;
            internal readonly float ScaleY;
            internal readonly float ScaleZ;
            internal readonly float EulerX;

            internal FallbackPart(
                string path,
                FallbackShape shape,
                FallbackMaterial material,
                float px,
                float py,
                float pz,
                float sx,
                float sy,
                float sz,
                float eulerX = 0f)
            {
                Path = path;
                Shape = shape;
                Material = material;
                PosX = px;
                PosY = py;
                PosZ = pz;
                ScaleX = sx;
                ScaleY = sy;
                ScaleZ = sz;
                EulerX = eulerX;
            }
        }

        /// <summary>
        /// Every Empty entry built below pairs with FallbackMaterial.None, and every solid shape
        /// pairs with Metal, Paint or Lamp.
        /// </summary>
        internal enum FallbackShape : byte
        {
            Empty = 0,
            Box = 1,
            Cylinder = 2,
            Sphere = 3,
        }

        internal enum FallbackMaterial : byte
        {
            None = 0,
            Metal = 1,
            Paint = 2,
            Lamp = 3,
        }

        /// <summary>
        /// A box collider given by centre and size, attached under the node at ParentPath.
        /// </summary>
        internal readonly struct ColliderProxy
        {
            internal readonly string Name;
            internal readonly string ParentPath;
            internal readonly float CenterX;
            internal readonly float CenterY;
            internal readonly float CenterZ;
            internal readonly float SizeX;
            internal readonly float SizeY;
            internal readonly float SizeZ;

            internal ColliderProxy(
                string name,
                string parentPath,
                float cx,
                float cy,
                float cz,
                float sx,
                float sy,
                float sz)
            {
                Name = name;
                ParentPath = parentPath;
                CenterX = cx;
                CenterY = cy;
                CenterZ = cz;
                SizeX = sx;
                SizeY = sy;
                SizeZ = sz;
            }
        }

        /// <summary>
        /// Seven nodes; PaintPlate and the root are not required.
        /// </summary>
        internal static readonly string[] RequiredNodePaths = new[]
        {
            YawPivotPath,
            YawRingPath,
            PitchPivotPath,
            GunPath,
            MuzzlePath,
            CameraPath,
            StatusLampPath,
        };

        /// <summary>
        /// Null gives false, and the ordinal compare is case-sensitive: "M_ShipTurret_Paint_Blue"
        /// is paint, "m_shipturret_paint" is not.
        /// </summary>
        internal static bool IsPaintMaterialName(string materialName)
        {
            return materialName != null
                   && materialName.StartsWith(PaintMaterialPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Missing paths come back in RequiredNodePaths order in a new list each call; an empty
        /// list means every node was found.
        /// </summary>
        internal static List<string> FindMissingNodes(Func<string, bool> nodeExists)
        {
            var missing = new List<string>();
            for (var i = 0; i < RequiredNodePaths.Length; i++)
            {
                var path = RequiredNodePaths[i];
                // A null lookup counts as finding nothing, so all seven paths are reported
                // missing.
                if (nodeExists == null || !nodeExists(path))
                {
                    missing.Add(path);
                }
            }

            return missing;
        }

        /// <summary>
        /// Visual fallback tree when the Unity stand-in bundle did not load.
        /// Bracket boxes are taken from <see cref="TurretWallMount.BracketBoxes"/>.
        /// </summary>
        internal static readonly FallbackPart[] FallbackParts = BuildFallbackParts();

        internal static readonly ColliderProxy[] ColliderProxies = BuildColliderProxies();

        private static FallbackPart[] BuildFallbackParts()
        {
            var bracketBoxes = TurretWallMount.BracketBoxes;
            // The bracket group node goes in first, ahead of its boxes; across the whole list each
            // parent path appears before its children. The capacity is only a sizing hint.
            var list = new List<FallbackPart>(bracketBoxes.Length + 13)
            {
                new FallbackPart(StandInBracketPath, FallbackShape.Empty, FallbackMaterial.None, 0f, 0f, 0f, 1f, 1f, 1f),
            };

            // Visible bracket arm boxes parented under the stand-in root.
            for (var i = 0; i < bracketBoxes.Length; i++)
            {
                var box = bracketBoxes[i];
                list.Add(new FallbackPart(
                    StandInBracketPath + "/" + box.Name,
                    FallbackShape.Box,
                    FallbackMaterial.Metal,
                    box.CenterX,
                    box.CenterY,
                    box.CenterZ,
                    box.SizeX,
                    box.SizeY,
                    box.SizeZ));
            }

            // The pivot sits 0.42 up and 0.6 along Z from the root; the yaw ring, pitch pivot and
            // all gun parts are placed relative to it.
            list.Add(new FallbackPart(YawPivotPath, FallbackShape.Empty, FallbackMaterial.None, 0f, 0.42f, 0.6f, 1f, 1f, 1f));
            list.Add(new FallbackPart(YawRingPath, FallbackShape.Cylinder, FallbackMaterial.Metal, 0f, 0.04f, 0f, 0.46f, 0.04f, 0.46f));
            list.Add(new FallbackPart(PitchPivotPath, FallbackShape.Empty, FallbackMaterial.None, 0f, 0.22f, 0f, 1f, 1f, 1f));
            list.Add(new FallbackPart(GunPath, FallbackShape.Empty, FallbackMaterial.None, 0f, 0f, 0f, 1f, 1f, 1f));
            list.Add(new FallbackPart(GunPath + "/Housing", FallbackShape.Box, FallbackMaterial.Paint, 0f, 0f, 0.10f, 0.55f, 0.45f, 0.60f));
            // Barrels sit at x ±0.12 with width 0.08, spanning -0.16 to 0.16, which the Barrels
            // proxy's 0.32 width covers; that proxy spans z 0.39 to 1.30, ending at the Muzzle
            // node's z of 1.3.
            list.Add(new FallbackPart(GunPath + "/BarrelLeft", FallbackShape.Cylinder, FallbackMaterial.Metal, -0.12f, 0.02f, 0.85f, 0.08f, 0.45f, 0.08f, 90f));
            list.Add(new FallbackPart(GunPath + "/BarrelRight", FallbackShape.Cylinder, FallbackMaterial.Metal, 0.12f, 0.02f, 0.85f, 0.08f, 0.45f, 0.08f, 90f));
            list.Add(new FallbackPart(MuzzlePath, FallbackShape.Empty, FallbackMaterial.None, 0f, 0.02f, 1.3f, 1f, 1f, 1f));
            list.Add(new FallbackPart(CameraPath, FallbackShape.Empty, FallbackMaterial.None, 0.2f, 0.08f, 0.47f, 1f, 1f, 1f));
            // The lamp shares the camera's x and y and sits 0.06 behind it on Z (0.41 against
            // 0.47).
            list.Add(new FallbackPart(StatusLampPath, FallbackShape.Sphere, FallbackMaterial.Lamp, 0.2f, 0.08f, 0.41f, 0.1f, 0.1f, 0.1f));
            list.Add(new FallbackPart(PaintPlatePath, FallbackShape.Empty, FallbackMaterial.None, 0f, 0f, 0f, 1f, 1f, 1f));
            return list.ToArray();
        }

        private static ColliderProxy[] BuildColliderProxies()
        {
            var bracketBoxes = TurretWallMount.BracketBoxes;
            // Bracket proxies are named BracketProxyPrefix plus the box name, so a box named "Arm"
            // gives "BracketArm".
            var list = new List<ColliderProxy>(bracketBoxes.Length + 3);
            for (var i = 0; i < bracketBoxes.Length; i++)
            {
                var box = bracketBoxes[i];
                list.Add(new ColliderProxy(
                    BracketProxyPrefix + box.Name,
                    RootPath,
                    box.CenterX,
                    box.CenterY,
                    box.CenterZ,
                    box.SizeX,
                    box.SizeY,
                    box.SizeZ));
            }

            // The ring proxy matches the visual ring's centre and width but is 0.08 tall against
            // the visual scale of 0.04; the housing proxy is 0.01 smaller than the visual housing
            // on each axis.
            list.Add(new ColliderProxy("YawRing", YawPivotPath, 0f, 0.04f, 0f, 0.46f, 0.08f, 0.46f));
            list.Add(new ColliderProxy("Housing", GunPath, 0f, 0f, 0.10f, 0.54f, 0.44f, 0.59f));
            list.Add(new ColliderProxy("Barrels", GunPath, 0f, 0.065f, 0.845f, 0.32f, 0.17f, 0.91f));
            return list.ToArray();
        }
    }
}
