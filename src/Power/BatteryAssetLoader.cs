/*
 * Builds the ship battery visuals from a bundled prefab that is loaded at most once, and uses a
 * plain dark cube instead when the bundle, the prefab or any expected part of it fails validation.
 * Both creation methods call EnsureLoaded first, then clone either the whole prefab or only its
 * replaceable cell. The lookup helpers find the cell and the apparatus dock inside a created
 * visual, SetWorking switches working and broken groups, and the copy, seat and bounds helpers
 * re-express mesh or renderer geometry in another transform's local space. The static prefab, load
 * flag and fallback material are shared by every caller. BatteryAttackerEligibility and
 * BatteryAttackerNames decide from enemy names, type names and a comma-separated configured list
 * which enemies count as battery saboteurs.
 */
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Assets;

namespace TelviVia.ShipSystems.Power;

/// <summary>
/// Loads the authored ship bay/two sealed cell and exposes the
/// replaceable cell body so pickup, carrying, load and eject all move
/// one rigid mesh instead of an unparented fallback cube.
/// </summary>
internal static class BatteryAssetLoader
{
    /// <summary>
    /// Handed to SidecarBundle both to load and, when validation fails, to unload.
    /// </summary>
    private const string BundleFileName = "zenririx-ship-battery.bundle";
    private const string PrefabAddress = "assets/zenririx/shipsystems/battery/shipbattery.prefab";
    /// <summary>
    /// Each part holds one group with each of these two names, and SetPartWorking shows one group
    /// and hides the other.
    /// </summary>
    private const string WorkingChild = "BatteryWorking";
    private const string BrokenChild = "BatteryBroken";
    /// <summary>
    /// These parts are validated at load, get heartbeats on creation and are switched by
    /// SetWorking; their order matters only to the load log, which reads indexes 0, 1 and 2.
    /// </summary>
    private static readonly string[] Parts = { "Bay", "CellA", "CellB" };
    private const string BayPart = "Bay";
    /// <summary>
    /// The one part that CreateCellVisual clones on its own and that ReplaceableCellOf returns; it
    /// is also listed in Parts, so it is validated at load.
    /// </summary>
    private const string ReplaceableCellPart = "CellB";
    /// <summary>
    /// The load fails when this path is missing, so clones of a loaded prefab always contain it,
    /// while fallback cubes never do.
    /// </summary>
    private const string ApparatusDockPath = "Bay/ApparatusDock";
    /// <summary>
    /// CopyRendererVisuals skips meshes whose GameObject is on this layer.
    /// </summary>
    private const int ScanNodeLayer = 22;
    /// <summary>
    /// Fallback cube edge for a cell at scale 1. For example, scale 0.5 gives 0.29, while scale 0.3
    /// gives 0.174, which CreateFallback raises to its 0.2 minimum.
    /// </summary>
    private const float FallbackCellLength = 0.58f;
    /// <summary>
    /// Within this file it is only printed in the load log.
    /// </summary>
    internal const float AuthoredMaxDimension = 2.53f;

    /// <summary>
    /// Validated template; it stays null after a failed load, which sends every create call to the
    /// fallback cube.
    /// </summary>
    private static GameObject _prefab;
    /// <summary>
    /// Set before the attempt, so a failed load is never retried.
    /// </summary>
    private static bool _loadAttempted;
    /// <summary>
    /// Created by the first fallback and then shared by every fallback cube.
    /// </summary>
    private static Material _fallbackMaterial;

    /// <summary>
    /// Clones the whole battery under parent without keeping its world pose and sets hideFlags to
    /// None, whereas the template carries HideAndDontSave. The clone is then scaled uniformly so
    /// that the largest bound of the bay's working mesh equals targetMaxDimension, and a heartbeat
    /// starts on each part's working group.
    /// </summary>
    internal static GameObject CreateBatteryVisual(Transform parent, string name, float targetMaxDimension)
    {
        EnsureLoaded();
        if (_prefab == null)
            return CreateFallback(parent, name, targetMaxDimension);

        var clone = UnityEngine.Object.Instantiate(_prefab, parent, false);
        clone.name = name;
        clone.hideFlags = HideFlags.None;
        // Only the bay's working mesh sets the factor, and the cells and broken meshes follow the
        // same uniform scale.
        var body = clone.transform.Find(BayPart + "/" + WorkingChild);
        ScaleToMaxDimension(clone, body, targetMaxDimension);
        foreach (var part in Parts)
            StartHeartbeat(clone.transform.Find(part));
        return clone;
    }

    /// <summary>
    /// Clones only the replaceable cell, with its working and broken groups, so it can be carried
    /// or loaded apart from the bay.
    /// </summary>
    internal static GameObject CreateCellVisual(Transform parent, string name, float scale)
    {
        EnsureLoaded();
        if (_prefab == null)
            return CreateFallback(parent, name, FallbackCellLength * scale);

        // This lookup is expected to succeed, because EnsureLoaded validated CellB/BatteryWorking
        // before it kept the prefab.
        var template = _prefab.transform.Find(ReplaceableCellPart).gameObject;
        var clone = UnityEngine.Object.Instantiate(template, parent, false);
        clone.name = name;
        clone.hideFlags = HideFlags.None;
        // Replaces the offset and rotation the cell had inside the prefab, so the clone sits at
        // the parent's origin with the requested uniform scale.
        clone.transform.localPosition = Vector3.zero;
        clone.transform.localRotation = Quaternion.identity;
        clone.transform.localScale = Vector3.one * scale;
        StartHeartbeat(clone.transform);
        return clone;
    }

    /// <summary>
    /// Returns the CellB child of a full battery visual. It returns the visual itself when no such
    /// child exists, as with a fallback cube or a cell from CreateCellVisual, whose children are
    /// the working and broken groups.
    /// </summary>
    internal static GameObject ReplaceableCellOf(GameObject visual)
    {
        if (visual == null)
            return null;
        var cell = visual.transform.Find(ReplaceableCellPart);
        return cell != null ? cell.gameObject : visual;
    }

    /// <summary>
    /// Returns null for a null visual and for fallback cubes, which have no Bay child.
    /// </summary>
    internal static Transform ApparatusDockOf(GameObject visual)
    {
        return visual != null ? visual.transform.Find(ApparatusDockPath) : null;
    }

    /// <summary>
    /// For each mesh under sourceRoot, inactive ones included, this adds a new child of
    /// destinationRoot that shares the mesh and materials and keeps the mesh's pose relative to
    /// sourceRoot. Meshes with no MeshRenderer, no shared mesh or the ScanNodeLayer layer are
    /// skipped, and only the mesh and materials are copied.
    /// </summary>
    internal static void CopyRendererVisuals(GameObject sourceRoot, GameObject destinationRoot)
    {
        var sourceTransform = sourceRoot.transform;
        foreach (var source in sourceRoot.GetComponentsInChildren<MeshFilter>(true))
        {
            var sourceRenderer = source.GetComponent<MeshRenderer>();
            if (sourceRenderer == null ||
                source.sharedMesh == null ||
                source.gameObject.layer == ScanNodeLayer) continue;

            // These bundled meshes may have non-uniform prefab scale, so
            // copying their shared MeshFilter directly under a second scaled
            // body would multiply scale twice. Bake the full
            // template-root -> mesh transform into an unscaled carrier instead.
            var visual = new GameObject(source.name + "_Visual");
            visual.transform.SetParent(destinationRoot.transform, false);
            // Maps the mesh's world matrix back into sourceRoot space. For example, a child with
            // local scale (2,1,1) under a root whose world scale is 0.5 gives a carrier scale of
            // (2,1,1), because the root's own 0.5 cancels out.
            var local = sourceTransform.worldToLocalMatrix * source.transform.localToWorldMatrix;
            // The translation is the image of the origin under the composite matrix.
            visual.transform.localPosition = local.MultiplyPoint3x4(Vector3.zero);
            visual.transform.localRotation = local.rotation;
            visual.transform.localScale = local.lossyScale;

            var filter = visual.AddComponent<MeshFilter>();
            filter.sharedMesh = source.sharedMesh;
            var renderer = visual.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = sourceRenderer.sharedMaterials;
            // Shadows are turned off on every copy, whatever the source renderer's setting.
            renderer.shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
        }
    }

    /// <summary>
    /// Seats an apparatus visual in the battery's dock from its mesh bounds,
    /// turning its longest axis upright and scaling it to unit length.
    /// </summary>
    internal static void SeatInDock(GameObject visual, Transform dock)
    {
        var visualTransform = visual.transform;
        // Starts from an identity pose under the dock. The final rotation, scale and position are
        // assigned only when usable bounds are found, so otherwise the visual stays at the dock
        // origin at unit scale.
        visualTransform.SetParent(dock, false);
        visualTransform.localPosition = Vector3.zero;
        visualTransform.localRotation = Quaternion.identity;
        visualTransform.localScale = Vector3.one;

        var hasBounds = false;
        Bounds local = new Bounds();
        foreach (var filter in visual.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter.sharedMesh == null) continue;
            // Brings each child mesh into the visual's own frame, so child offsets and scales
            // count but the visual's transform under the dock does not.
            var matrix = visualTransform.worldToLocalMatrix *
                         filter.transform.localToWorldMatrix;
            var bounds = filter.sharedMesh.bounds;
            // Bits 4, 2 and 1 of x choose the min or max side on x, y and z, which covers all
            // eight corners. For example, x=5 (binary 101) gives (+1,-1,+1).
            for (var x = 0; x < 8; x++)
            {
                var corner = bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3((x & 4) == 0 ? -1f : 1f,
                                (x & 2) == 0 ? -1f : 1f,
                                (x & 1) == 0 ? -1f : 1f));
                var point = matrix.MultiplyPoint3x4(corner);
                // The first corner seeds the box, so the result does not include the default
                // zero-size box at the origin.
                if (!hasBounds)
                {
                    local = new Bounds(point, Vector3.zero);
                    hasBounds = true;
                }
                else
                {
                    local.Encapsulate(point);
                }
            }
        }

        var size = local.size;
        // Ties favour x, then y. For example, size (0.2, 0.9, 0.9) picks up, because y >= z.
        var longAxis = size.x >= size.y && size.x >= size.z
            ? Vector3.right
            : size.y >= size.z ? Vector3.up : Vector3.forward;
        var longest = Vector3.Dot(size, longAxis);
        // With no meshes, or a box thinner than 0.0001 along its longest axis, the identity pose
        // set above is kept.
        if (!hasBounds || longest < 0.0001f) return;

        // Turns the long axis onto the dock's up and divides by its length so it spans one dock
        // unit. For example, a box 2 units long on X gets scale 0.5 and lies along local Y.
        visualTransform.localRotation = Quaternion.FromToRotation(
            longAxis, Vector3.up);
        visualTransform.localScale = Vector3.one / longest;
        // Puts the bounds centre on the dock origin: the centre is rotated, divided by longest to
        // match the scale, and negated.
        visualTransform.localPosition =
            -(visualTransform.localRotation * local.center) / longest;
    }

    /// <summary>
    /// Builds a primitive cube under parent with the shared fallback material, scaled uniformly to
    /// the target but never below 0.2; CreatePrimitive also gives it a BoxCollider.
    /// </summary>
    private static GameObject CreateFallback(
        Transform parent, string name, float targetMaxDimension)
    {
        var visual = GameObject.CreatePrimitive(PrimitiveType.Cube);
        visual.name = name;
        visual.transform.SetParent(parent, false);
        visual.transform.localScale =
            Vector3.one * Mathf.Max(0.2f, targetMaxDimension);
        visual.GetComponent<Renderer>().sharedMaterial = CreateFallbackMaterial();
        return visual;
    }

    /// <summary>
    /// Computes one uniform factor from the body mesh's own bounds and writes it to the root's
    /// localScale. For example, a largest extent of 2.53 with a target of 1.0 gives about 0.395.
    /// Mesh bounds are in mesh space, so scales on the body or on its parents are not measured.
    /// </summary>
    private static void ScaleToMaxDimension(
        GameObject visual, Transform body, float targetMaxDimension)
    {
        var mesh = body.GetComponent<MeshFilter>().sharedMesh;
        var bounds = mesh.bounds;
        var maxDimension = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
        visual.transform.localScale = Vector3.one * (targetMaxDimension / maxDimension);
    }

    /// <summary>
    /// Each call adds a new BatteryHeartbeat and marks it working.
    /// </summary>
    private static void StartHeartbeat(Transform part)
    {
        var working = part != null ? part.Find(WorkingChild) : null;
        if (working != null)
            working.gameObject.AddComponent<BatteryHeartbeat>().SetWorking(true);
    }

    /// <summary>
    /// Computes the renderer bounds of a visual in the local space of
    /// <paramref name="root"/> by transforming every world bounds corner.
    /// </summary>
    internal static bool TryGetLocalRendererBounds(
        Transform root, GameObject source, out Bounds bounds)
    {
        // Returns false with a default box when root or source is null, or when source has no
        // renderers.
        bounds = default(Bounds);
        if (root == null || source == null)
            return false;
        var renderers = source.GetComponentsInChildren<Renderer>(true);
        var initialized = false;
        for (var r = 0; r < renderers.Length; r++)
        {
            var renderer = renderers[r];
            if (renderer == null)
                continue;
            // Renderer.bounds is a world axis-aligned box, so the result encloses its corners in
            // root space and can be larger than the mesh when root is rotated against the world
            // axes.
            var worldBounds = renderer.bounds;
            var min = worldBounds.min;
            var max = worldBounds.max;
            for (var i = 0; i < 8; i++)
            {
                var world = new Vector3(
                    (i & 4) == 0 ? min.x : max.x,
                    (i & 2) == 0 ? min.y : max.y,
                    (i & 1) == 0 ? min.z : max.z);
                var local = root.InverseTransformPoint(world);
                if (!initialized)
                {
                    bounds = new Bounds(local, Vector3.zero);
                    initialized = true;
                }
                else
                {
                    bounds.Encapsulate(local);
                }
            }
        }
        return initialized;
    }

    /// <summary>
    /// Each failed check throws into the catch, which logs the error and unloads the bundle;
    /// _prefab is assigned only after every check passes, so a partly valid prefab is never used.
    /// </summary>
    private static void EnsureLoaded()
    {
        if (_loadAttempted) return;
        _loadAttempted = true;
        try
        {
            if (!SidecarBundle.TryLoad(BundleFileName, out var bundle))
                throw new InvalidOperationException($"Could not load '{BundleFileName}'.");

            var prefab = bundle.LoadAsset<GameObject>(PrefabAddress);
            if (prefab == null)
                throw new InvalidOperationException("ShipBattery prefab is missing.");

            // Material counts of each part's working variant, read only by the log.
            var workingCounts = new int[Parts.Length];
            for (var part = 0; part < Parts.Length; part++)
            {
                // Both variants of every part need a mesh and exactly one non-null material per
                // submesh. For example, a mesh with 3 submeshes needs 3 material slots.
                foreach (var variant in new[] { WorkingChild, BrokenChild })
                {
                    var body = prefab.transform.Find(Parts[part] + "/" + variant);
                    var filter = body != null ? body.GetComponent<MeshFilter>() : null;
                    var renderer = body != null ? body.GetComponent<MeshRenderer>() : null;
                    var materials = renderer != null ? renderer.sharedMaterials : null;
                    if (filter == null ||
                        filter.sharedMesh == null ||
                        materials == null ||
                        materials.Length != filter.sharedMesh.subMeshCount)
                        throw new InvalidOperationException(
                            $"Battery variant '{Parts[part] + "/" + variant}' is incomplete.");
                    // HideAndDontSave includes DontUnloadUnusedAsset, so the shared meshes and
                    // materials survive unused-asset cleanup.
                    filter.sharedMesh.hideFlags = HideFlags.HideAndDontSave;
                    foreach (var material in materials)
                    {
                        if (material == null)
                            throw new InvalidOperationException(
                                $"Battery variant '{Parts[part] + "/" + variant}' has an empty material slot.");
                        material.hideFlags = HideFlags.HideAndDontSave;
                    }
                    if (variant == WorkingChild)
                        workingCounts[part] = materials.Length;
                }
            }

            // Required so that ApparatusDockOf finds the dock on every prefab clone.
            var apparatusDock = prefab.transform.Find(ApparatusDockPath);
            if (apparatusDock == null)
                throw new InvalidOperationException(
                    "Battery prefab lacks 'Bay/ApparatusDock'.");

            // Keeps the template out of the hierarchy and alive for later clones.
            prefab.hideFlags = HideFlags.HideAndDontSave;
            _prefab = prefab;
            // The log reports the dock's local Y scale as the apparatus length, which fits
            // SeatInDock scaling an apparatus to unit length along the dock's local up.
            ShipSystemsBootstrap.Log?.LogInfo(
                $"[MITEZOShipSystems.BatteryAsset] Loaded bundled recessed hull bay battery: {Parts[0]} ({workingCounts[0]} working slots), {Parts[1]} and {Parts[2]} ({workingCounts[1]} and {workingCounts[2]} working slots) with working/broken variants, authored {AuthoredMaxDimension:0.00} m; {ReplaceableCellPart} is replaceable and its cradle docks a {apparatusDock.localScale.y:0.00} m apparatus.");
        }
        catch (Exception error)
        {
            ShipSystemsBootstrap.Log?.LogWarning(
                $"[MITEZOShipSystems.BatteryAsset] Failed loading battery asset; using fallback cube: {error.Message}");
            // _prefab is still null here and _loadAttempted stays true, so callers get fallback
            // cubes and the bundle is not loaded again.
            SidecarBundle.Unload(BundleFileName);
        }
    }

    /// <summary>
    /// Handles two shapes: a cell visual, whose working group is a direct child, and a full
    /// battery, whose groups sit under each part. Fallback cubes have neither shape, so for them
    /// only the particle step can apply.
    /// </summary>
    internal static void SetWorking(GameObject visual, bool working)
    {
        if (visual == null)
            return;
        if (visual.transform.Find(WorkingChild) != null)
        {
            SetPartWorking(visual.transform, working);
        }
        else
        {
            foreach (var part in Parts)
                SetPartWorking(visual.transform.Find(part), working);
        }
        // Particles are only stopped and cleared when the visual turns broken; switching back to
        // working does not restart them here.
        if (working)
            return;

        foreach (var particleSystem in visual.GetComponentsInChildren<ParticleSystem>(true))
            particleSystem.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }

    /// <summary>
    /// The heartbeat is updated before the working group is shown or hidden, and the broken group
    /// always takes the opposite state.
    /// </summary>
    private static void SetPartWorking(Transform part, bool working)
    {
        if (part == null)
            return;
        var wantedGroup = part.Find(WorkingChild);
        var brokenGroup = part.Find(BrokenChild);
        if (wantedGroup != null)
        {
            var heartbeat = wantedGroup.GetComponent<BatteryHeartbeat>();
            if (heartbeat != null)
                heartbeat.SetWorking(working);
            wantedGroup.gameObject.SetActive(working);
        }
        if (brokenGroup != null)
            brokenGroup.gameObject.SetActive(!working);
    }

    /// <summary>
    /// Caches one material and takes the first shader found, trying HDRP unlit, then Unlit/Color,
    /// then Standard.
    /// </summary>
    private static Material CreateFallbackMaterial()
    {
        if (_fallbackMaterial != null)
            return _fallbackMaterial;
        var shader = Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
        _fallbackMaterial = new Material(shader)
        {
            color = new Color(0.08f, 0.12f, 0.1f, 1f),
            hideFlags = HideFlags.HideAndDontSave
        };
        // The colour initializer may not reach the property an HDRP shader reads, so the same
        // colour is also written to _UnlitColor and _BaseColor wherever they exist.
        if (_fallbackMaterial.HasProperty("_UnlitColor"))
            _fallbackMaterial.SetColor("_UnlitColor", _fallbackMaterial.color);
        if (_fallbackMaterial.HasProperty("_BaseColor"))
            _fallbackMaterial.SetColor("_BaseColor", _fallbackMaterial.color);
        return _fallbackMaterial;
    }
}

/// <summary>
/// Decides which enemies may sabotage the ship battery, by enemy name,
/// by type name or by a configured list of additional attackers.
/// </summary>
internal static class BatteryAttackerEligibility
{
    internal static bool IsSaboteurName(string enemyName)
    {
        return ClassifyEnemyName(enemyName) != BatterySaboteurKind.None;
    }

    /// <summary>
    /// Case-insensitive substring checks run in a fixed order and the first match wins. For
    /// example, a name containing both masked and mimic is classed as Masked.
    /// </summary>
    internal static BatterySaboteurKind ClassifyEnemyName(string enemyName)
    {
        if (enemyName == null)
            return BatterySaboteurKind.None;
        if (enemyName.IndexOf("bundy", StringComparison.OrdinalIgnoreCase) >= 0)
            return BatterySaboteurKind.Bundy;
        if (enemyName.IndexOf("masked", StringComparison.OrdinalIgnoreCase) >= 0)
            return BatterySaboteurKind.Masked;
        if (enemyName.IndexOf(
                "mimic", StringComparison.OrdinalIgnoreCase) >= 0)
            return BatterySaboteurKind.Mimic;
        return BatterySaboteurKind.None;
    }

    /// <summary>
    /// True when any of three checks passes: a known type name, a saboteur substring in the enemy
    /// name, or an exact entry in the configured list; the Dog and Hawk kinds come only from type
    /// names.
    /// </summary>
    internal static bool CanEverAttack(string enemyName, string typeName, string configuredAdditionalAttackers)
    {
        return ClassifyTypeName(typeName) != BatterySaboteurKind.None ||
               IsSaboteurName(enemyName) ||
               BatteryAttackerNames.Matches(configuredAdditionalAttackers, enemyName, typeName);
    }

    /// <summary>
    /// Exact, case-sensitive match; a null type name falls to default and gives None.
    /// </summary>
    internal static BatterySaboteurKind ClassifyTypeName(string typeName)
    {
        switch (typeName)
        {
            case "MaskedPlayerEnemy": return BatterySaboteurKind.Masked;
            case "MouthDogAI": return BatterySaboteurKind.Dog;
            case "BaboonBirdAI": return BatterySaboteurKind.Hawk;
            default: return BatterySaboteurKind.None;
        }
    }
}

/// <summary>
/// Keeps the parsed list and parses again only when the configured string changes in value.
/// </summary>
internal static class BatteryAttackerNames
{
    /// <summary>
    /// Starts null, so a null configured string on the first call skips parsing and matches
    /// nothing.
    /// </summary>
    private static string _raw;
    private static string[] _names = Array.Empty<string>();
    internal static bool Matches(string configured, string enemyName, string className)
    {
        if (configured != _raw)
        {
            _raw = configured;
            // For example, " Foo, ,Bar " gives "Foo", "" and "Bar" after trimming, and the Length
            // check below skips the empty entry.
            _names = (configured ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < _names.Length; i++) _names[i] = _names[i].Trim();
        }
        // Each entry must equal the enemy name or the class name in full, ignoring case.
        foreach (var name in _names)
            if (name.Length > 0 && (string.Equals(name, enemyName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, className, StringComparison.OrdinalIgnoreCase))) return true;
        return false;
    }
}
