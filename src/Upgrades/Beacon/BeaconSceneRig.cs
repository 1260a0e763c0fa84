/*
 * Finds the floodlight post under a ship root and wraps its lamps in a rig that is driven through
 * IBeaconRig. A lamp is each prefixed child that holds a Light, and the cross-bar fixture is
 * included when it exists. TryResolve calls ResolveFromPost, which gathers lamps and moving
 * transforms and picks a pivot. Build then adds the yaw axis, and the constructor snapshots local
 * poses. SetLamp writes per-lamp range and intensity, SetYaw turns every moving transform about
 * the pivot from those snapshots, and IsValid reports whether any held object has since been
 * destroyed.
 */
using UnityEngine;
using ZENRIRIXCore.Diagnostics;

namespace TelviVia.ShipSystems.Upgrades.Beacon
{
    // One resolved beacon light rig: the ship's `ShipModels2b/ShipLightsPost` floodlight post, its
    // `Floodlight` lamps and the `Cube.006` fixture. Transform baselines are captured at resolution time,
    // before the effect has changed anything, so a zero yaw puts every moved transform back.
    internal sealed class BeaconSceneRig : IBeaconRig
    {
        internal const string PostPath = "ShipModels2b/ShipLightsPost";

        /// <summary>
        /// Static, so the missing-rig warning prints at most once per process across all ship
        /// roots; nothing here resets it.
        /// </summary>
        private static bool _missingWarned;

        /// <summary>
        /// Here both this and _parent are the post itself. IsShown follows this object's
        /// activeInHierarchy.
        /// </summary>
        private readonly Transform _shown;
        private readonly Transform _parent;
        /// <summary>
        /// Lamp indices are shared: _lights[i] and _moving[i] belong to the same lamp for i &lt;
        /// LampCount.
        /// </summary>
        private readonly Light[] _lights;
        /// <summary>
        /// When the fixture is found it sits after the lamps, making this one longer than _lights.
        /// </summary>
        private readonly Transform[] _moving;
        private readonly Vector3[] _basePosition;
        private readonly Quaternion[] _baseRotation;
        /// <summary>
        /// Pivot and axis are both in the parent's local space, matching the
        /// localPosition/localRotation they act on.
        /// </summary>
        private readonly Vector3 _pivot;
        private readonly Vector3 _axis;

        private BeaconSceneRig(
            Transform shown,
            Transform parent,
            Light[] lights,
            Transform[] moving,
            Vector3 pivot,
            Vector3 axis)
        {
            _shown = shown;
            _parent = parent;
            _lights = lights;
            _moving = moving;
            _pivot = pivot;
            _axis = axis;
            // Baselines are taken once. Every later SetYaw starts from them, so yaws replace each
            // other rather than add up: 30 then 45 ends at 45, not 75.
            _basePosition = new Vector3[moving.Length];
            _baseRotation = new Quaternion[moving.Length];
            for (int i = 0; i < moving.Length; i++)
            {
                _basePosition[i] = moving[i].localPosition;
                _baseRotation[i] = moving[i].localRotation;
            }
        }

        public bool IsValid
        {
            get
            {
                // Unity's overloaded == treats destroyed objects as null, so IsValid turns false
                // once the post or any lamp is destroyed.
                if (_shown == null)
                {
                    return false;
                }

                // A parent is only needed when there is something to move.
                if (_moving.Length > 0 && _parent == null)
                {
                    return false;
                }

                for (int i = 0; i < _lights.Length; i++)
                {
                    if (_lights[i] == null)
                    {
                        return false;
                    }
                }

                for (int i = 0; i < _moving.Length; i++)
                {
                    if (_moving[i] == null)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        public bool IsShown => _shown != null && _shown.gameObject.activeInHierarchy;

        public int LampCount => _lights.Length;

        /// <summary>
        /// No bounds check: lamp must be in [0, LampCount).
        /// </summary>
        public float GetRange(int lamp) => _lights[lamp].range;

        public float GetIntensity(int lamp) => _lights[lamp].intensity;

        public void SetLamp(int lamp, float range, float intensity)
        {
            Light light = _lights[lamp];
            // A destroyed lamp is skipped silently, so one lost light does not stop the caller's
            // loop.
            if (light == null)
            {
                return;
            }

            light.range = range;
            light.intensity = intensity;
        }

        public void SetYaw(float degrees)
        {
            // An exact zero restores the stored poses directly instead of going through AngleAxis
            // and the pivot math.
            if (degrees == 0f)
            {
                for (int i = 0; i < _moving.Length; i++)
                {
                    if (_moving[i] == null)
                    {
                        continue;
                    }

                    _moving[i].localPosition = _basePosition[i];
                    _moving[i].localRotation = _baseRotation[i];
                }

                return;
            }

            Quaternion q = Quaternion.AngleAxis(degrees, _axis);
            for (int i = 0; i < _moving.Length; i++)
            {
                if (_moving[i] == null)
                {
                    continue;
                }

                // Orbits each transform about the pivot. For example, with pivot (0,0,0), axis up
                // and 90 degrees, a lamp at (1,0,0) moves to (0,0,-1) in Unity's left-handed
                // frame.
                _moving[i].localPosition = _pivot + (q * (_basePosition[i] - _pivot));
                // q on the left applies the yaw in parent space on top of the stored rotation, so
                // each lamp keeps its own tilt.
                _moving[i].localRotation = q * _baseRotation[i];
            }
        }

        // A ship with no roof floodlights gets a single warning and a no-op level.
        internal static BeaconSceneRig TryResolve(Transform shipRoot)
        {
            // A null root returns without warning, so it does not use up the one-time message.
            if (shipRoot == null)
            {
                return null;
            }

            BeaconSceneRig rig = ResolveFromPost(shipRoot);
            if (rig == null && !_missingWarned)
            {
                _missingWarned = true;
                ModuleLog.ShipSystems.LogWarning(
                    "[ShipSystems.Beacon] No roof floodlights under " + shipRoot.name +
                    "; Brighter Floodlights has no visible effect.");
            }

            return rig;
        }

        // The post rig: its `Floodlight` children that carry a light, plus the `Cube.006` fixture.
        private static BeaconSceneRig ResolveFromPost(Transform shipRoot)
        {
            Transform post = shipRoot.Find(PostPath);
            if (post == null)
            {
                return null;
            }

            var lights = new System.Collections.Generic.List<Light>();
            var moving = new System.Collections.Generic.List<Transform>();
            for (int i = 0; i < post.childCount; i++)
            {
                Transform child = post.GetChild(i);
                // Ordinal prefix match. Children without a Light in their subtree are also dropped
                // below, so a rig only holds real lamps.
                if (!child.name.StartsWith(BeaconRules.LampPrefix, System.StringComparison.Ordinal))
                {
                    continue;
                }

                // The lamp's `Light` child may start inactive, so `includeInactive` is required.
                Light light = child.GetComponentInChildren<Light>(true);
                if (light == null)
                {
                    continue;
                }

                lights.Add(light);
                moving.Add(child);
            }

            // With no lamps there is no rig, even if the fixture exists.
            if (lights.Count == 0)
            {
                return null;
            }

            // `Cube.006` is the fixture, so yaw turns it with the lamps.
            Transform fixture = post.Find(BeaconRules.CrossBarName);
            if (fixture != null)
            {
                moving.Add(fixture);
            }

            // Without a fixture, moving holds only lamps, so the pivot is their centre: lamps at
            // local x = -1 and x = 3 give pivot x = 1.
            Vector3 pivot = fixture != null ? fixture.localPosition : AveragePosition(moving);
            return Build(shipRoot, post, post, lights, moving, pivot);
        }

        // The yaw axis is the ship's up in the rig parent's space, so the spin follows the hull's tilt.
        private static BeaconSceneRig Build(
            Transform shipRoot,
            Transform shown,
            Transform parent,
            System.Collections.Generic.List<Light> lights,
            System.Collections.Generic.List<Transform> moving,
            Vector3 pivot)
        {
            // From ResolveFromPost the parent is always the post, so the Vector3.up fallback
            // applies only to a null parent.
            Vector3 axis = parent != null ? parent.InverseTransformDirection(shipRoot.up).normalized : Vector3.up;

            return new BeaconSceneRig(shown, parent, lights.ToArray(), moving.ToArray(), pivot, axis);
        }

        private static Vector3 AveragePosition(System.Collections.Generic.List<Transform> transforms)
        {
            // Returns zero on an empty list instead of dividing by a count of zero.
            if (transforms.Count == 0)
            {
                return Vector3.zero;
            }

            Vector3 sum = Vector3.zero;
            for (int i = 0; i < transforms.Count; i++)
            {
                sum += transforms[i].localPosition;
            }

            return sum / transforms.Count;
        }
    }
}
