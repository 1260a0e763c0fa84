using TMPro;
using UnityEngine;
using UnityEngine.UI;
using TelviVia.Bootstrap;

namespace TelviVia.ShipSystems.Fuel;

/// <summary>
/// The fuel monitor. A LOCAL copy of StartOfRound.profitQuotaMonitor — the stock backing plate + text —
/// placed beside it, so the widget is a replica of the quota monitor.
/// </summary>
internal sealed class VanillaFuelMonitorPanel
{
    // Owner-local offset from the stock quota plate.
    private static Vector3 SlotOffset =>
        new(ShipSystemsBootstrap.VanillaFuelMonitorSlot?.Value == 2 ? 470f : 0f, 465f, -22f);

    /// <summary>
    /// Tilts the replica 18 degrees about X relative to the stock plate.
    /// </summary>
    private static readonly Vector3 SlotRotation = new(-18f, 0f, 0f);

    // The label rides a hair further forward than the backing plate so it
    // renders over the plate rather than inside it.
    private static readonly Vector3 TextOffset = new(0f, 0f, -1f);
    private static readonly Vector3 TextRotation = new(1f, 0f, 0f);

    private UnityEngine.UI.Image _plate;
    private TextMeshProUGUI _text;

    private string _lastText = string.Empty;
    private bool _loggedBuild;
    private bool _loggedMissingHost;

    // The stock plate/text the current replica was cloned from; a change triggers a rebuild.
    private UnityEngine.UI.Image _buildPlateSource;
    private TextMeshProUGUI _buildTextSource;

    private static UnityEngine.UI.Image SourcePlate =>
        StartOfRound.Instance != null ? StartOfRound.Instance.profitQuotaMonitorBGImage : null;

    private static TextMeshProUGUI SourceText =>
        StartOfRound.Instance != null ? StartOfRound.Instance.profitQuotaMonitorText : null;

    /// <summary>World position of the fuel monitor panel. `Vector3.zero` before construction.</summary>
    internal Vector3 SoundPosition => _plate != null ? _plate.transform.position : Vector3.zero;

    /// <summary>True once the vanilla monitor plate/text exist.</summary>
    internal bool IsBuilt => _plate != null && _text != null;

    /// <summary>Publish one body while retaining the backing monitor.</summary>
    internal void Show(string body)
    {
        if (!IsBuilt)
            return;

        // Called on every Show; the repeat calls rely on Install itself.
        FuelMonitorTankSprite.Install(_text);

        // Follow the stock quota text's visibility: if it is disabled, the fuel body also disappears.
        var sourceText = SourceText;
        // With no stock text to follow, the replica stays visible.
        var visible = sourceText == null || sourceText.enabled;
        if (_text.enabled != visible) _text.enabled = visible;
        if (_plate.enabled != visible) _plate.enabled = visible;
        // Ordinal compare skips reassigning text, and so avoids a TextMeshPro re-layout every
        // frame.
        if (string.Equals(_lastText, body, System.StringComparison.Ordinal))
            return;
        _lastText = body;
        _text.text = body;
    }

    /// <summary>Hide the replica.</summary>
    internal void Hide()
    {
        if (_text != null) _text.enabled = false;
        if (_plate != null) _plate.enabled = false;
    }

    /// <summary>Destroy only our replica. Never mutate StartOfRound.profitQuotaMonitorText/BGImage.</summary>
    internal void Teardown()
    {
        // Only the replica objects are destroyed. Clearing the source refs makes the next
        // AdvanceBuild start again from the plate.
        if (_text != null) Object.Destroy(_text.gameObject);
        if (_plate != null) Object.Destroy(_plate.gameObject);
        _text = null;
        _plate = null;
        _buildPlateSource = null;
        _buildTextSource = null;
        _lastText = string.Empty;
    }

    /// <returns>False while no suitable vanilla host exists or the replica is already built.</returns>
    internal bool AdvanceBuild(out string stage)
    {
        stage = null;
        var sourcePlate = SourcePlate;
        var sourceText = SourceText;
        // The replica is rebuilt when the stock objects are replaced, or when the plate was
        // destroyed externally while the text survived.
        if (sourcePlate != _buildPlateSource || sourceText != _buildTextSource || (_text != null && _plate == null))
            Teardown();

        if (IsBuilt)
            return false;

        // Both clones are parented to the stock parents, so a missing parent means there is
        // nowhere to attach them.
        if (sourcePlate == null || sourceText == null || sourcePlate.transform.parent == null || sourceText.transform.parent == null)
        {
            if (!_loggedMissingHost)
            {
                _loggedMissingHost = true;
                ShipSystemsBootstrap.Log?.LogInfo(
                    "[MITEZOShipSystems.FuelMonitor] The vanilla quota monitor is not built yet; the fuel panel will appear once it is.");
            }

            return false;
        }

        _buildPlateSource = sourcePlate;
        _buildTextSource = sourceText;

        var stockPosition = sourcePlate.transform.localPosition;
        var stockRotation = sourcePlate.transform.localEulerAngles;

        // Step 1: own a disabled vanilla-plate copy. Step 2 adds its disabled vanilla-text copy.
        // Each call performs exactly one creation.
        if (_plate == null)
        {
            stage = "VanillaPlate";
            // Cloned under the stock parent, so SlotOffset and SlotRotation are in that parent's
            // local space.
            _plate = Object.Instantiate(sourcePlate, sourcePlate.transform.parent);
            _plate.name = "ZENRIRIX_ShipFuelMonitorBG";
            _plate.enabled = false;
            _plate.transform.localPosition = stockPosition + SlotOffset;
            _plate.transform.localEulerAngles = stockRotation + SlotRotation;

            // Copied scan nodes are removed, so the scanner does not report the replica as a
            // second monitor.
            foreach (var node in _plate.GetComponentsInChildren<ScanNodeProperties>(true))
                Object.Destroy(node.gameObject);

            return true;
        }

        stage = "VanillaText";
        _text = Object.Instantiate(sourceText, sourceText.transform.parent);
        _text.name = "ZENRIRIX_ShipFuelMonitorText";
        _text.enabled = false;
        // The text is placed from the plate's transform, not the stock text's, so it stays aligned
        // with the replica plate.
        _text.transform.localPosition = stockPosition + SlotOffset + TextOffset;
        _text.transform.localEulerAngles = stockRotation + SlotRotation + TextRotation;
        _text.richText = true;
        _text.text = string.Empty;
        _lastText = string.Empty;

        foreach (var node in _text.GetComponentsInChildren<ScanNodeProperties>(true))
            Object.Destroy(node.gameObject);

        if (!_loggedBuild)
        {
            _loggedBuild = true;
            ShipSystemsBootstrap.Log?.LogInfo(
                "[MITEZOShipSystems.FuelMonitor] No monitor-wall mod is loaded; the fuel readout is on the stock ship monitor above the profit quota screen, cloned from it.");
        }

        return true;
    }
}
