/*
 * Drives the battery mesh's emissive slots and two point lights from a single time value with a
 * 2.4-second period. Slots are found once by material-name prefix, and lights are placed at the
 * centres of the charge and lamp submeshes. Update calls ApplyAt every frame and, through a static
 * bit set shared by all instances, logs each new combination of recognised parts once. SetWorking
 * paints the slots black and disables the lights; it also disables the component, so Update stops
 * until working resumes.
 */
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace TelviVia.ShipSystems.Power
{
    /// <summary>
    /// Animates the battery asset's heartbeat cues: the lamp, the charge bars and the
    /// three flow rings pulse through the emissive color of their material slots, and
    /// two point lights follow the lamp and the charge bars.
    /// </summary>
    internal sealed class BatteryHeartbeat : MonoBehaviour
    {
        private static readonly int EmissiveColorId =
            Shader.PropertyToID("_EmissiveColor");
        private static readonly Color LampColor = new Color(0.8f, 0.3f, 0.04f);
        private static readonly Color ChargeColor = new Color(0.16f, 0.62f, 0.07f);
        private static readonly Color FlowColor = new Color(0.05f, 0.22f, 0.025f);
        /// <summary>
        /// The phase used everywhere is time modulo this period: at 5.0 seconds it is 0.2.
        /// </summary>
        private const float Period = 2.4f;

        private const string LampSlot = "ShipBattery_Lamp";
        private const string ChargeSlot = "ShipBattery_Charge";
        private const string FlowSlot = "ShipBattery_Flow";
        /// <summary>
        /// A static bit set shared by all instances: 1 for charge bars, 2 for a lamp or any flow
        /// ring. Once it reaches 3, no instance logs again.
        /// </summary>
        private static int _loggedParts;

        /// <summary>
        /// -1 means the slot was not found, and SetSlot skips it.
        /// </summary>
        private int _lamp = -1;
        private int _charge = -1;
        private readonly int[] _flow = new int[] { -1, -1, -1 };

        private Renderer _renderer;
        private MaterialPropertyBlock _block;
        private bool _working = true;
        private readonly Light[] _lights = new Light[2];
        private readonly HDAdditionalLightData[] _lightData =
            new HDAdditionalLightData[2];

        private void Awake()
        {
            EnsureInitialized();
        }

        private void EnsureInitialized()
        {
            // A non-null block marks initialization as done, even when the renderer or mesh was
            // missing. That case is not retried, and ApplyAt then returns early because _renderer
            // is null.
            if (_block != null)
            {
                return;
            }

            _block = new MaterialPropertyBlock();
            _renderer = GetComponent<Renderer>();
            MeshFilter filter = GetComponent<MeshFilter>();
            if (_renderer == null || filter == null || filter.sharedMesh == null)
            {
                return;
            }

            // Bind slots by material name.
            Material[] materials = _renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                string name = materials[i] != null ? materials[i].name : null;
                if (name == null)
                {
                    continue;
                }

                if (name.StartsWith(LampSlot, System.StringComparison.Ordinal))
                {
                    _lamp = i;
                }
                else if (name.StartsWith(ChargeSlot, System.StringComparison.Ordinal))
                {
                    _charge = i;
                }
                else if (name.StartsWith(FlowSlot, System.StringComparison.Ordinal)
                    && name.Length > FlowSlot.Length)
                {
                    // The character right after the prefix is read as a digit, so
                    // "ShipBattery_Flow1" binds ring 1. Characters that do not map to 0–2 are
                    // ignored.
                    int ring = name[FlowSlot.Length] - '0';
                    if (ring >= 0 && ring < _flow.Length)
                    {
                        _flow[ring] = i;
                    }
                }
            }

            Mesh mesh = filter.sharedMesh;
            Vector3[] vertices = mesh.vertices;
            if (_charge >= 0)
            {
                // Light 0 sits at the charge bars' submesh centre in this object's local space,
                // and light 1 at the lamp's.
                Bounds glyph = SlotBounds(mesh, vertices, _charge);
                EnsureLight(0, glyph.center, new Color(0.3f, 0.85f, 0.12f), 0.6f);
            }

            if (_lamp >= 0)
            {
                // The lamp light sits slightly toward -x of the bulb.
                Bounds bulb = SlotBounds(mesh, vertices, _lamp);
                EnsureLight(1, bulb.center + Vector3.left * 0.05f,
                    new Color(1f, 0.55f, 0.15f), 0.5f);
            }
        }

        /// <summary>
        /// Material index i is used as submesh index i. The bounds start at the first vertex with
        /// zero size, so the local origin is not pulled in. An empty submesh returns default
        /// bounds, centred at the origin.
        /// </summary>
        private static Bounds SlotBounds(Mesh mesh, Vector3[] vertices, int slot)
        {
            int[] indices = mesh.GetIndices(slot);
            if (indices.Length == 0)
            {
                return default(Bounds);
            }

            Bounds bounds = new Bounds(vertices[indices[0]], Vector3.zero);
            foreach (int index in indices)
            {
                bounds.Encapsulate(vertices[index]);
            }

            return bounds;
        }

        /// <summary>
        /// An existing child with the light's name is reused, and its Light and
        /// HDAdditionalLightData are added only if missing, so each index ends up with one light
        /// object.
        /// </summary>
        private void EnsureLight(int i, Vector3 localPosition, Color color, float range)
        {
            string name = "BatteryHeartbeatLight" + i;
            Transform existing = transform.Find(name);
            GameObject go = existing != null ? existing.gameObject : new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = localPosition;

            _lights[i] = go.GetComponent<Light>();
            if (_lights[i] == null)
            {
                _lights[i] = go.AddComponent<Light>();
            }

            _lights[i].type = LightType.Point;
            _lights[i].color = color;
            _lights[i].range = range;
            _lights[i].shadows = LightShadows.None;

            _lightData[i] = go.GetComponent<HDAdditionalLightData>();
            if (_lightData[i] == null)
            {
                _lightData[i] = go.AddComponent<HDAdditionalLightData>();
            }
        }

        private void Update()
        {
            ApplyAt(Time.time);
            // Animation runs every frame. Logging stops once all part bits are logged or while not
            // working.
            if (_loggedParts == 3
                || !_working)
            {
                return;
            }

            // Log once per recognized part set.
            int flow = 0;
            for (int ring = 0; ring < _flow.Length; ring++)
            {
                if (_flow[ring] >= 0)
                {
                    flow++;
                }
            }

            // Example: an instance with only charge bars gives part 1 and logs, leaving the bit
            // set at 1. A later instance with all parts gives 3; 1 & 3 is not 3, so it logs too
            // and the set becomes 3.
            int part = (_charge >= 0 ? 1 : 0) | (_lamp >= 0 || flow > 0 ? 2 : 0);
            if (part == 0 || (_loggedParts & part) == part)
            {
                return;
            }

            _loggedParts |= part;
            int lights = 0;
            for (int i = 0; i < _lights.Length; i++)
            {
                if (_lights[i] != null)
                {
                    lights++;
                }
            }

            string venue = transform.parent != null
                ? transform.parent.name
                : name;
            BepInEx.Logging.ManualLogSource _log =
                TelviVia.Bootstrap.ShipSystemsBootstrap.Log;
            _log?.LogInfo(
                $"[MITEZOShipSystems.BatteryAsset] Heartbeat animating on {venue}: "
                + $"lamp={_lamp >= 0}, charge bars={_charge >= 0}, "
                + $"{flow} flow rings, {Period:0.0}s beat, lights={lights}.");
        }

        /// <summary>Turns the heartbeat on or off; off paints the slots black and
        /// disables the lights.</summary>
        internal void SetWorking(bool working)
        {
            // ApplyAt is called directly because the disabled component receives no Update to
            // apply the new state.
            EnsureInitialized();
            _working = working;
            ApplyAt(Time.time);
            enabled = working;
        }

        /// <summary>
        /// Lights are switched off here, and are switched back on only by the next ApplyAt while
        /// working.
        /// </summary>
        private void OnDisable()
        {
            for (int i = 0; i < _lights.Length; i++)
            {
                if (_lights[i] != null)
                {
                    _lights[i].enabled = false;
                }
            }
        }

        /// <summary>
        /// Gaussian bump: 1 at the centre, e^-1 ≈ 0.37 at one width away, and near 0 beyond about
        /// two widths.
        /// </summary>
        private static float Pulse(float phase, float center, float width)
        {
            return Mathf.Exp(-Mathf.Pow((phase - center) / width, 2f));
        }

        /// <summary>The heartbeat as a pure function of time.</summary>
        internal void ApplyAt(float seconds)
        {
            EnsureInitialized();
            if (_renderer == null)
            {
                return;
            }

            // Everything below depends only on this phase, apart from the charge flicker, which
            // uses raw seconds.
            float phase = Mathf.Repeat(seconds, Period);

            // Charge bars: two strokes, in unison.
            float charge = Pulse(phase, 0.18f, 0.1f) + 0.45f * Pulse(phase, 0.43f, 0.12f);

            // Lamp: quick rise, longer decay.
            float breath = Mathf.Clamp01(phase / 0.06f) * Mathf.Clamp01((1f - phase) / 0.12f);
            SetSlot(_lamp, LampColor * (0.1f + 0.9f * breath));
            // At phase 0.18, charge is about 1, so the factor is about 1.2, plus or minus 0.05
            // from the flicker. Well away from the strokes it sits near 0.85.
            SetSlot(_charge, ChargeColor * (0.85f + 0.35f * charge
                + 0.05f * Mathf.Sin(seconds * 23f)));  // brief flicker over the steady glow

            // Flow rings: a wave down the run of three.
            for (int i = 0; i < _flow.Length; i++)
            {
                // Ring centres are at 0.30, 0.52 and 0.74, so the peak, with factor 0.6 + 2.6 =
                // 3.2, moves down the run one ring after another.
                SetSlot(_flow[i], FlowColor * (0.6f + 2.6f * Pulse(phase, 0.3f + 0.22f * i, 0.12f)));
            }

            // Light intensity is set through the HDRP light data.
            for (int i = 0; i < _lights.Length; i++)
            {
                if (_lights[i] == null)
                {
                    continue;
                }

                _lights[i].enabled = _working;
                // Light 0 follows the charge value (0.35 to about 0.5 lumens). Light 1 follows the
                // lamp breath (0 to 0.45 lumens).
                float lumens = i == 0
                    ? 0.35f + 0.15f * charge
                    : 0.45f * breath;
                _lightData[i].SetIntensity(_working ? lumens : 0f, LightUnit.Lumen);
            }
        }

        private void SetSlot(int slot, Color working)
        {
            if (slot < 0)
            {
                return;
            }

            // The slot's current block is read first, so other properties already set on that slot
            // are kept when the emissive colour is written.
            _renderer.GetPropertyBlock(_block, slot);
            _block.SetColor(EmissiveColorId, _working ? working : Color.black);
            _renderer.SetPropertyBlock(_block, slot);
        }
    }
}
