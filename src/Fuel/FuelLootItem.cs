/*
 * Holds a fuel pickup's amount, scrap value and label, and keeps its grab tooltip and scan node
 * text in step with them. Awake or Initialize finds the grabbable and scan node. RefreshScanText
 * then writes the header, subtext and scrap value and sets a gold label override, which OnDestroy
 * clears. Spawned copies, but not the item's prefab, also get borrowed sounds, and the first copy
 * logs diagnostics and its position every two seconds for 16 s.
 */
using System.Collections;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.Experience.UITheme;

namespace TelviVia.ShipSystems.Fuel;

internal sealed class FuelLootItem : MonoBehaviour
{
    [SerializeField] private float _fuelValue;
    [SerializeField] private int _scrapValue;
    [SerializeField] private string _label = string.Empty;
    /// <summary>
    /// These flags are static, so each one fires once across all instances, not once per item.
    /// </summary>
    private static bool _loggedFirstRuntimeClone;
    private static bool _startedTemporaryFallTrack;
    private GrabbableObject? _grabbable;
    private ScanNodeProperties? _scan;
    private float _scanFuelValue = -1f;
    private string? _scanSubtext;
    internal float FuelValue => _fuelValue;
    private void Awake() => RefreshRuntimeReferences();

    private void OnDestroy() => ScanNodeLabelOverrides.Clear(_scan);

    private void Start()
    {
        // The spawn prefab itself is skipped, so only spawned copies set up audio and logging.
        if (_grabbable == null || _grabbable.itemProperties?.spawnPrefab == gameObject) return;
        FuelItemSounds.TryAssign(_grabbable.itemProperties);
        FuelItemSounds.EnsureSource(gameObject);
        if (!_loggedFirstRuntimeClone)
        {
            _loggedFirstRuntimeClone = true;
            FuelRuntimeUtility.LogPrefabDiagnostics("spawned fuel loot clone", gameObject, _grabbable.itemProperties);
        }
        if (!_startedTemporaryFallTrack)
        {
            _startedTemporaryFallTrack = true;
            StartCoroutine(TemporaryFallTrackRoutine());
        }
    }

    private IEnumerator TemporaryFallTrackRoutine()
    {
        // Logs at 0, 2, … 16 s, nine entries in all, and the check before the wait ends the
        // routine right after the last one.
        for (var elapsed = 0f; elapsed <= 16f; elapsed += 2f)
        {
            LogTemporaryFallTrack(elapsed);
            if (elapsed >= 16f) yield break;
            yield return new WaitForSeconds(2f);
        }
    }

    private void LogTemporaryFallTrack(float elapsed)
    {
        // An exception from the diagnostics is logged as a warning instead of leaving the
        // coroutine.
        try
        {
            var propBody = _grabbable?.propBody != null ? _grabbable.propBody : GetComponent<Rigidbody>();
            var renderer = GetComponentInChildren<Renderer>(true);
            var parent = transform.parent != null ? transform.parent.name : "<none>";
            var rigidbody = propBody != null
                ? $"isKinematic={propBody.isKinematic}, useGravity={propBody.useGravity}, velocity={propBody.velocity:F2}"
                : "<null>";
            var motion = _grabbable != null
                ? $"hasHitGround={_grabbable.hasHitGround}, reachedFloorTarget={_grabbable.reachedFloorTarget}, fallTime={_grabbable.fallTime:0.00}, startFallingPosition={_grabbable.startFallingPosition:F2}, targetFloorPosition={_grabbable.targetFloorPosition:F2}"
                : "<null>";
            ShipSystemsBootstrap.Log?.LogDebug($"[MITEZOShipSystems.Fuel][FallTrack] FuelLoot t={elapsed:0}s root={transform.position:F2}, parent={parent}, scan={FormatWorldPosition(_scan != null ? _scan.transform : null)}, renderer={FormatWorldPosition(renderer != null ? renderer.transform : null)}, rigidbody={rigidbody}, grabbable={motion}");
        }
        catch (System.Exception exception)
        {
            ShipSystemsBootstrap.Log?.LogWarning($"[MITEZOShipSystems.Fuel][FallTrack] FuelLoot diagnostic failed: {exception.Message}");
        }
    }

    private static string FormatWorldPosition(Transform? target)
        => target != null ? $"{target.position:F2}" : "<null>";

    internal void Initialize(float fuelValue, int scrapValue, string label)
    {
        // Negative amounts are clamped to zero.
        _fuelValue = Mathf.Max(0f, fuelValue);
        _scrapValue = Mathf.Max(0, scrapValue);
        _label = label ?? string.Empty;
        RefreshRuntimeReferences();
    }

    private void RefreshRuntimeReferences()
    {
        _grabbable = GetComponent<GrabbableObject>();
        var scan = GetComponentInChildren<ScanNodeProperties>(true);
        // When the scan node is being replaced, the old node's label override is cleared so it
        // does not linger.
        if (!ReferenceEquals(_scan, scan)) ScanNodeLabelOverrides.Clear(_scan);
        _scan = scan;
        // A scan node on a child gets a kinematic, gravity-free rigidbody, while one on the root
        // itself is left unchanged.
        if (_scan != null && _scan.transform != transform)
        {
            var rb = _scan.GetComponent<Rigidbody>();
            if (rb == null) rb = _scan.gameObject.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
        }
        if (_grabbable != null)
            _grabbable.customGrabTooltip = "Grab " + (string.IsNullOrWhiteSpace(_label) ? "Fuel source" : _label);
        RefreshScanText();
    }

    internal void RefreshScanText()
    {
        if (_scan == null)
        {
            ScanNodeLabelOverrides.Clear(_scan);
            _scan = GetComponentInChildren<ScanNodeProperties>(true);
        }
        if (_scan == null) return;
        var name = string.IsNullOrWhiteSpace(_label) ? "Fuel source" : _label;
        // _scanFuelValue starts at -1, so the first call always builds the subtext, and later
        // calls rebuild it only when the fuel amount changes.
        if (_scanSubtext == null || !_scanFuelValue.Equals(_fuelValue))
        {
            _scanFuelValue = _fuelValue;
            _scanSubtext = FuelPresentation.Amount(_fuelValue) + " fuel";
        }
        _scan.headerText = name;
        _scan.subText = _scanSubtext;
        // When a grabbable exists, its scrap value is used instead of the stored one.
        _scan.scrapValue = _grabbable != null ? _grabbable.scrapValue : _scrapValue;
        var label = new ScanNodeLabel(name, _scanSubtext, FuelPalette.Gold);
        // The override is written only when it is missing or differs from the current one.
        if (!ScanNodeLabelOverrides.TryGet(_scan, out var current) || current != label) ScanNodeLabelOverrides.Set(_scan, label);
    }

}
