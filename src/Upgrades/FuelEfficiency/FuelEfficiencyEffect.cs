/*
 * Applies the fuel efficiency refit. It registers itself as the controller's fuel cost modifier
 * and shows an auxiliary tank whose gauge tracks the level. Apply clamps the level, or forces 0
 * when the host disabled it, and then reconciles the modifier and the visual separately. A visual
 * that fails to load never removes the cost cut. The static instance lets PrepareForQuote
 * re-register the modifier right before a quote reads costs.
 */
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Assets;
using TelviVia.ShipSystems.Layout;

namespace TelviVia.ShipSystems.Upgrades.FuelEfficiency;

// Owns the optional fuel registration and its visual extra together.
internal sealed class FuelEfficiencyEffect : IRefitEffect, IFuelCostModifier
{
    internal const string BundleFileName = "zenririx-ship-fuel-efficiency.bundle";
    internal const string PrefabAddress = "assets/zenririx/shipsystems/fuel-efficiency/auxtank.prefab";

    // Local mount pose of the tank under the ship root, shared by every layout.
    internal static readonly Vector3 MountPosition = new(2.99510f, 1.00000f, -3.29513f);
    internal static readonly Vector3 MountEuler = new(0f, -19.06749f, 0f);

    /// <summary>
    /// Most recently constructed instance, read by the static PrepareForQuote.
    /// </summary>
    private static FuelEfficiencyEffect? _instance;

    private Layout.ShipSystemsController? _controller;
    private GameObject? _visual;
    private Transform? _visualParent;
    private Transform? _gauge;
    private int _visualLevel;
    private int _effectiveLevel;
    /// <summary>
    /// Percentage cut from CutForLevel, 10 per level, for example 20 at level 2. It is 0 while
    /// inactive.
    /// </summary>
    private int _cut;
    /// <summary>
    /// Set after a failed load, so this instance never retries the bundle.
    /// </summary>
    private bool _visualUnavailable;
    private bool _disposed;

    public ShipUpgradeId Id => ShipUpgradeId.FuelEfficiency;

    internal FuelEfficiencyEffect()
    {
        _instance = this;
        ShipLayoutBootstrap.Registrations.Add(
            "fuel efficiency effect",
            Dispose);
    }

    public void Apply(int level, RefitEffectContext context)
    {
        if (_disposed)
        {
            return;
        }

        _effectiveLevel = context.HostEnabled ? Mathf.Clamp(level, 0, FuelEfficiencyRules.MaxLevel) : 0;
        ReconcileModifier(ShipSystemsController.Instance, _effectiveLevel);
        ReconcileVisual(context.ShipRoot, _effectiveLevel);
    }

    /// <summary>
    /// Example: a cut of 20 turns a cost of 30 into 24, while a cost of 1 stays 1 because ApplyCut
    /// keeps a due cost at least 1.
    /// </summary>
    public void ModifyFuelCosts(ref float entryCost, ref float moonCost)
    {
        entryCost = FuelEfficiencyRules.ApplyCut(entryCost, _cut);
        moonCost = FuelEfficiencyRules.ApplyCut(moonCost, _cut);
    }

    internal static void PrepareForQuote(ShipSystemsController? controller)
    {
        FuelEfficiencyEffect? instance = _instance;
        if (instance is null || instance._disposed)
        {
            return;
        }

        // Apply order is not a contract. The client quote can run after a
        // short level-change message but before this module's callback, so
        // establish the registration at its exact read point as well.
        instance.ReconcileModifier(controller, instance._effectiveLevel);
    }

    /// <summary>
    /// Drops the old registration when the controller changed or the level fell to 0, then
    /// registers on the new controller and recomputes the cut.
    /// </summary>
    private void ReconcileModifier(ShipSystemsController? controller, int level)
    {
        if (_controller != null && (_controller != controller || level <= 0))
        {
            RemoveModifier();
        }

        if (controller == null || level <= 0)
        {
            _cut = 0;
            return;
        }

        _controller = controller;
        _cut = FuelEfficiencyRules.CutForLevel(level);
        controller.FuelCostModifier = this;
    }

    /// <summary>
    /// Clears the controller's modifier only if it still points here, so a modifier registered
    /// since then is left alone.
    /// </summary>
    private void RemoveModifier()
    {
        if (_controller != null && ReferenceEquals(_controller.FuelCostModifier, this))
        {
            _controller.FuelCostModifier = null;
        }

        _controller = null;
        _cut = 0;
    }

    /// <summary>
    /// Rebuilds the tank when the ship root changes, and removes it when the level is 0 or there is
    /// no root.
    /// </summary>
    private void ReconcileVisual(Transform? parent, int level)
    {
        if (level <= 0 || parent == null || (_visual != null && _visualParent != parent))
        {
            RemoveVisual();
        }

        if (level <= 0 || parent == null || _visualUnavailable)
        {
            return;
        }

        if (_visual == null)
        {
            if (!SidecarBundle.TryLoad(BundleFileName, out AssetBundle bundle)
                || !SidecarBundle.TryInstantiate(
                    bundle,
                    PrefabAddress,
                    parent,
                    out _visual))
            {
                _visualUnavailable = true;
                ShipSystemsBootstrap.Log?.LogWarning(
                    "[ShipSystems.FuelEfficiency] Auxiliary tank prefab unavailable; fuel reduction remains active.");
                return;
            }

            _visualParent = parent;
            Transform visual = _visual.transform;
            visual.localPosition = MountPosition;
            visual.localRotation = Quaternion.Euler(MountEuler);
            visual.localScale = Vector3.one;
            _gauge = visual.Find("GaugeFill");
            _visualLevel = 0;

            if (_gauge == null)
            {
                ShipSystemsBootstrap.Log?.LogWarning(
                    "[ShipSystems.FuelEfficiency] Auxiliary tank prefab has no GaugeFill child.");
            }
        }

        // Example with MaxLevel 3: level 2 sets the gauge's Y scale to 2/3. Other scale axes are
        // kept.
        if (_gauge != null && _visualLevel != level)
        {
            // One third of the gauge per cosmetic level.
            Vector3 scale = _gauge.localScale;
            scale.y = level / (float)FuelEfficiencyRules.MaxLevel;
            _gauge.localScale = scale;
        }

        _visualLevel = level;
    }

    private void RemoveVisual()
    {
        if (_visual != null)
        {
            // Deactivated first because Destroy takes effect only after the current frame, so the
            // tank disappears at once.
            _visual.SetActive(false);
            Object.Destroy(_visual);
        }

        _visual = null;
        _visualParent = null;
        _gauge = null;
        _visualLevel = 0;
    }

    /// <summary>
    /// The flag is set first so later Apply and PrepareForQuote calls do nothing. Then the
    /// registration and the tank are undone.
    /// </summary>
    private void Dispose()
    {
        _disposed = true;
        _effectiveLevel = 0;
        RemoveModifier();
        RemoveVisual();
        if (ReferenceEquals(_instance, this))
        {
            _instance = null;
        }
    }
}
