using HarmonyLib;
using UnityEngine;

namespace TelviVia.ShipSystems.Layout
{
    /// <summary>
    /// Target pose of one trigger collider for a two-story layout: position, box size and
    /// whether it is active.
    /// </summary>
    internal readonly struct TwoStoryTriggerPose
    {
        /// <summary>
        /// Path names the collider in the hierarchy; P is its local position, S its box size.
        /// </summary>
        public readonly string Path;
        public readonly float PX, PY, PZ;
        public readonly float SX, SY, SZ;
        public readonly bool Active;

        public TwoStoryTriggerPose(string path, float px, float py, float pz,
                                   float sx, float sy, float sz, bool active)
        {
            Path = path; PX = px; PY = py; PZ = pz; SX = sx; SY = sy; SZ = sz; Active = active;
        }
    }

    /// <summary>
    /// Target local position of a ladder for a two-story layout, with an optional yaw.
    /// </summary>
    internal readonly struct TwoStoryLadderPose
    {
        public readonly string Path;
        public readonly float PX, PY, PZ;
        /// <summary>
        /// When SetsYaw is false, Yaw is not meant to be applied and the ladder keeps its current
        /// rotation.
        /// </summary>
        public readonly bool SetsYaw;
        public readonly float Yaw;

        public TwoStoryLadderPose(string path, float px, float py, float pz, bool setsYaw, float yaw)
        {
            Path = path; PX = px; PY = py; PZ = pz; SetsYaw = setsYaw; Yaw = yaw;
        }
    }
}
