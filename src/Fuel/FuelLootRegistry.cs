/*
 * Builds three fuel loot items (5 L can, 10 L can, 20 L drum) at runtime and makes them known to
 * the game and the network. BuildFuelLoot makes each one from a hidden template object with a
 * capsule collider, network object, kinematic rigidbody, visuals, a grabbable prop and a
 * FuelLootItem. EnsureRegistered builds the items once, then on every call repeats sound,
 * network-prefab, metadata and items-list registration. InjectIntoCurrentLevelScrap runs
 * EnsureRegistered and writes weighted entries into the current level's scrap table. Existing
 * entries that match an item by name, prefab name or an older display name are replaced in place,
 * and extra matches are removed, so repeated calls do not add duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Layout;

namespace TelviVia.ShipSystems.Fuel
{
    internal static class FuelLootRegistry
    {
        /// <summary>
        /// Guards only the building step; it is set after all three items exist, so the item
        /// properties stay null until the first EnsureRegistered call.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Inactive parent for every template: each template's own active flag is true, but it
        /// stays inactive in the hierarchy while under this holder.
        /// </summary>
        private static GameObject _holder;
        internal static Item SmallItemProperties { get; private set; }
        internal static Item MediumItemProperties { get; private set; }
        internal static Item LargeItemProperties { get; private set; }

        internal static void EnsureRegistered()
        {
            // Building happens once per process; later calls skip straight to registration, which
            // reuses the same Item instances.
            if (!_registered)
            {
                SmallItemProperties = BuildFuelLoot("Fuel Can (5 L)", "Small", 4f, 18);
                MediumItemProperties = BuildFuelLoot("Fuel Can (10 L)", "Medium", 7f, 32);
                LargeItemProperties = BuildFuelLoot("Fuel Drum (20 L)", "Large", 12f, 55);
                _registered = true;
            }

            // These steps run on every call, so a step that had nothing to work with earlier, such
            // as an items list that did not exist yet, is applied on a later call.
            FuelItemSounds.TryAssign(SmallItemProperties);
            FuelItemSounds.TryAssign(MediumItemProperties);
            FuelItemSounds.TryAssign(LargeItemProperties);
            // A null item passes a null prefab through ?. rather than throwing.
            FuelRuntimeUtility.RegisterNetworkPrefab(SmallItemProperties?.spawnPrefab);
            FuelRuntimeUtility.RegisterNetworkPrefab(MediumItemProperties?.spawnPrefab);
            FuelRuntimeUtility.RegisterNetworkPrefab(LargeItemProperties?.spawnPrefab);
            FuelRuntimeUtility.RegisterItemMetadata("small_fuel_canister", SmallItemProperties);
            FuelRuntimeUtility.RegisterItemMetadata("medium_fuel_canister", MediumItemProperties);
            FuelRuntimeUtility.RegisterItemMetadata("large_fuel_canister", LargeItemProperties);
            FuelRuntimeUtility.LogItemPrefabDiagnostics("registered Fuel Can (5 L)", SmallItemProperties);
            FuelRuntimeUtility.LogItemPrefabDiagnostics("registered Fuel Can (10 L)", MediumItemProperties);
            FuelRuntimeUtility.LogItemPrefabDiagnostics("registered Fuel Drum (20 L)", LargeItemProperties);
            RegisterInAllItemsList();
        }

        internal static void InjectIntoCurrentLevelScrap()
        {
            // A missing injection setting yields null, which fails the "== true" test, so the
            // feature counts as off unless it is explicitly enabled.
            if (!ShipSystemsController.IsFuelSystemEnabled() || ShipSystemsBootstrap.EnableFuelLootSpawnInjection?.Value != true)
            {
                return;
            }

            EnsureRegistered();
            // Prefers the RoundManager level and falls back to StartOfRound's; with neither, or
            // with no scrap table, nothing is injected.
            var level = RoundManager.Instance?.currentLevel ?? StartOfRound.Instance?.currentLevel;
            if (level == null || level.spawnableScrap == null)
            {
                return;
            }

            // Missing weight settings fall back to 12, 7 and 3. A configured weight of 0 or less
            // removes that item from the level instead of adding it.
            AddSpawnable(level, SmallItemProperties, ShipSystemsBootstrap.LightFuelWeight?.Value ?? 12);
            AddSpawnable(level, MediumItemProperties, ShipSystemsBootstrap.DenseFuelWeight?.Value ?? 7);
            AddSpawnable(level, LargeItemProperties, ShipSystemsBootstrap.NaturalFuelWeight?.Value ?? 3);
        }

        private static GameObject CreateSpawnPrefabRoot(string prefabName)
        {
            // The holder is created lazily once, hidden from the hierarchy and kept across scene
            // loads, so templates built later share it.
            if (_holder == null)
            {
                _holder = new GameObject("MITEZOShipSystems_FuelLoot_RuntimeHolder");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
                _holder.hideFlags = HideFlags.HideAndDontSave;
            }

            var prefab = new GameObject(prefabName);
            // Passing false keeps the template's local position and rotation at identity relative
            // to the holder.
            prefab.transform.SetParent(_holder.transform, false);
            prefab.SetActive(true);
            prefab.layer = FuelRuntimeUtility.PropsLayer;
            FuelRuntimeUtility.SetTagSafe(prefab, "PhysicsProp");
            prefab.transform.localScale = Vector3.one;
            return prefab;
        }

        private static Item BuildFuelLoot(string itemName, string sizeKey, float fallbackFuel, int fallbackScrap)
        {
            // "Small" and "Medium" pick their own template names; any other key gets the large
            // name.
            var prefab = CreateSpawnPrefabRoot(sizeKey == "Small" ? "MITEZOShipSystems_SmallFuelCanister" : sizeKey == "Medium" ? "MITEZOShipSystems_MediumFuelCanister" : "MITEZOShipSystems_LargeFuelCanister");
            var radius = sizeKey == "Large" ? 0.2f : sizeKey == "Medium" ? 0.23f : 0.13f;
            var height = sizeKey == "Large" ? 0.44f : sizeKey == "Medium" ? 0.48f : 0.26f;
            var collider = prefab.AddComponent<CapsuleCollider>();
            // Direction 1 is the Y axis, so the capsule stands upright with the given height.
            collider.direction = 1;
            collider.radius = radius;
            collider.height = height;
            collider.center = Vector3.zero;

            var networkObject = prefab.AddComponent<Unity.Netcode.NetworkObject>();
            networkObject.SynchronizeTransform = true;
            networkObject.SceneMigrationSynchronization = true;
            networkObject.SpawnWithObservers = true;
            networkObject.DontDestroyWithOwner = true;
            networkObject.AutoObjectParentSync = true;
            // Keyed by the template name, which differs for each size.
            FuelRuntimeUtility.AssignStableNetworkHash(networkObject, prefab.name);

            var body = prefab.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            body.mass = sizeKey == "Large" ? 8f : sizeKey == "Medium" ? 4.5f : 2.6f;
            body.drag = 0.08f;
            body.angularDrag = 2.2f;

            // The returned renderer becomes the prop's main renderer, whether it comes from a
            // loaded asset or from the primitive fallback.
            var renderer = BuildFuelLootVisuals(prefab.transform, sizeKey, radius, height);
            FuelItemSounds.EnsureSource(prefab);
            var prop = prefab.AddComponent<PhysicsProp>();
            prop.grabbable = true;
            prop.grabbableToEnemies = true;
            prop.isInFactory = true;
            prop.propBody = body;
            prop.rotateObject = false;
            prop.originalScale = Vector3.one;
            prop.customGrabTooltip = "Grab " + itemName;
            prop.propColliders = new Collider[] { collider };
            prop.mainObjectRenderer = renderer;

            // The scan label uses the rounded fallback fuel, not the configured amount: the small
            // can always reads "4 fuel". The label sits height + 0.22 above the origin, e.g. 0.26
            // + 0.22 = 0.48 for the small can.
            FuelRuntimeUtility.AddScanNode(prefab.transform, "ScanNode", itemName, Mathf.RoundToInt(fallbackFuel) + " fuel", Vector3.up * (height + 0.22f), new Vector3(1f, 1f, 1f));

            var loot = prefab.AddComponent<FuelLootItem>();
            // Each size reads its own setting and falls back to the passed default when the
            // setting is absent.
            var fuel = sizeKey == "Small" ? ShipSystemsBootstrap.LightFuelUnits?.Value ?? fallbackFuel : sizeKey == "Medium" ? ShipSystemsBootstrap.DenseFuelUnits?.Value ?? fallbackFuel : ShipSystemsBootstrap.NaturalFuelUnits?.Value ?? fallbackFuel;
            // Sale value is clamped at zero, so a configured -5 becomes 0.
            var sale = Mathf.Max(0, sizeKey == "Small" ? ShipSystemsBootstrap.LightFuelSale?.Value ?? fallbackScrap : sizeKey == "Medium" ? ShipSystemsBootstrap.DenseFuelSale?.Value ?? fallbackScrap : ShipSystemsBootstrap.NaturalFuelSale?.Value ?? fallbackScrap);
            loot.Initialize(fuel, sale, itemName);

            var item = ScriptableObject.CreateInstance<Item>();
            item.name = "MITEZO " + itemName;
            item.itemName = itemName;
            item.itemIcon = FuelHotbarIcons.Load(sizeKey);
            item.spawnPrefab = prefab;
            item.spawnPositionTypes = new List<ItemGroup>();
            item.isScrap = true;
            // Min, max and credits all equal the sale value, so every spawned copy is worth
            // exactly that amount.
            item.minValue = sale;
            item.maxValue = sale;
            item.creditsWorth = sale;
            item.weight = sizeKey == "Large" ? 1.18f : sizeKey == "Medium" ? 1.09f : 1.04f;
            item.itemSpawnsOnGround = true;
            item.canBeGrabbedBeforeGameStart = false;
            item.requiresBattery = false;
            item.batteryUsage = 0f;
            item.automaticallySetUsingPower = false;
            item.isConductiveMetal = true;
            item.grabAnimationTime = 0.25f;
            item.syncGrabFunction = true;
            item.syncUseFunction = true;
            item.syncDiscardFunction = true;
            // Half the collider height: 0.13 for the small can, 0.24 for the medium.
            item.verticalOffset = height * 0.5f;
            item.floorYOffset = 0;
            item.allowDroppingAheadOfPlayer = true;
            item.restingRotation = Vector3.zero;
            item.rotationOffset = Vector3.zero;
            item.positionOffset = Vector3.zero;
            item.meshOffset = false;
            item.canBeInspected = true;
            item.meshVariants = FuelScrapSyncInvariant.EnsureArray(item.meshVariants);
            item.materialVariants = FuelScrapSyncInvariant.EnsureArray(item.materialVariants);

            // Links the prop back to its Item and sets its scrap value to the same clamped sale
            // figure.
            prop.itemProperties = item;
            prop.scrapValue = sale;
            return item;
        }

        private static MeshRenderer BuildFuelLootVisuals(Transform root, string sizeKey, float radius, float height)
        {
            // A loaded asset wins; only when it returns null are the primitives and materials
            // below built.
            var canister = FuelLootAssetLoader.TryCreate(root, sizeKey);
            if (canister != null)
            {
                return canister;
            }

            var orange = CreateMaterial("MITEZOShipSystems_FuelCanister_Orange", new Color(0.88f, 0.29f, 0.06f, 1f), 0.18f, 0.24f);
            var darkMetal = CreateMaterial("MITEZOShipSystems_FuelCanister_DarkCap", new Color(0.08f, 0.09f, 0.09f, 1f), 0.35f, 0.18f);
            var band = CreateMaterial("MITEZOShipSystems_FuelCanister_LabelBand", new Color(0.92f, 0.84f, 0.42f, 1f), 0.05f, 0.2f);

            // Unity's cylinder primitive is 1 wide and 2 tall, so scaling by radius*2 and
            // height*0.5 gives a body exactly radius wide at each side and height tall, centred on
            // the origin.
            var body = CreateVisualPrimitive(PrimitiveType.Cylinder, "FuelCanisterBody", root, Vector3.zero, new Vector3(radius * 2f, height * 0.5f, radius * 2f), orange);
            // The body spans ±0.5h, so caps centred at ±0.53h sit mostly past its ends, each 2 ×
            // 0.0729h ≈ 0.146h tall and slightly narrower than the body.
            CreateVisualPrimitive(PrimitiveType.Cylinder, "FuelCanisterTopCap", root, Vector3.up * (height * 0.53f), new Vector3(radius * 1.78f, height * 0.07291667f, radius * 1.78f), darkMetal);
            CreateVisualPrimitive(PrimitiveType.Cylinder, "FuelCanisterBottomCap", root, Vector3.down * (height * 0.53f), new Vector3(radius * 1.78f, height * 0.07291667f, radius * 1.78f), darkMetal);
            // The band sits on the -Z face. Its centre is at -radius × 1.026 and its depth is
            // radius × 0.052, so its inner face lands on the body surface at -radius.
            var label = CreateVisualPrimitive(PrimitiveType.Cube, "FuelCanisterFuelBand", root, new Vector3(0f, height * 0.08f, -radius - radius * 0.026086956f), new Vector3(radius * 1.45f, height * 0.16f, radius * 0.052173913f), band);
            label.transform.localRotation = Quaternion.identity;

            if (sizeKey == "Large")
            {
                // Only the drum gets a grip, placed above the top cap at 0.73h.
                CreateVisualPrimitive(PrimitiveType.Cube, "FuelCanisterGrip", root, new Vector3(0f, height * 0.73f, 0f), new Vector3(radius * 1.25f, height * 0.09677419f, radius * 0.34f), darkMetal);
            }
            // The body cylinder's renderer stands for the whole fallback model.
            return body.GetComponent<MeshRenderer>();
        }

        private static GameObject CreateVisualPrimitive(PrimitiveType type, string name, Transform parent, Vector3 localPosition, Vector3 localScale, Material material)
        {
            var primitive = GameObject.CreatePrimitive(type);
            primitive.name = name;
            primitive.transform.SetParent(parent, false);
            primitive.transform.localPosition = localPosition;
            primitive.transform.localRotation = Quaternion.identity;
            primitive.transform.localScale = localScale;
            var collider = primitive.GetComponent<Collider>();
            // Removing the primitive's own collider leaves the prefab's capsule as the only
            // collider set on the prop.
            if (collider != null) UnityEngine.Object.Destroy(collider);
            var renderer = primitive.GetComponent<Renderer>();
            if (renderer != null) renderer.sharedMaterial = material;
            return primitive;
        }

        private static Material CreateMaterial(string name, Color color, float metallic, float smoothness)
        {
            // The first shader found wins, trying HDRP, then URP, then the built-in shaders.
            var shader = Shader.Find("HDRP/Lit") ?? Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard") ?? Shader.Find("Diffuse");
            var material = new Material(shader) { name = name };
            // Colour and surface values are written under every property name the chosen shader
            // has, covering both the newer and built-in naming.
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallic);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", smoothness);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", smoothness);
            return material;
        }

        private static void RegisterInAllItemsList()
        {
            // Null until StartOfRound and its items list exist; returning here leaves a later
            // EnsureRegistered call to retry.
            var items = StartOfRound.Instance?.allItemsList?.itemsList;
            if (items == null)
            {
                return;
            }

            AddToAllItemsList(items, SmallItemProperties);
            AddToAllItemsList(items, MediumItemProperties);
            AddToAllItemsList(items, LargeItemProperties);
        }

        private static void AddToAllItemsList(List<Item> items, Item item)
        {
            if (items == null || item == null)
            {
                return;
            }

            var hasItem = false;
            // The list is walked backwards so RemoveAt never shifts an index not yet visited. The
            // highest-index match is replaced, and lower ones are removed. For example, "Fuel Can
            // (5 L)" at 7 and a prefab-less "Light Fuel" at 3: index 7 is overwritten and index 3
            // is dropped.
            for (var i = items.Count - 1; i >= 0; i--)
            {
                var existing = items[i];
                if (!IsSameFuelLootEntry(existing, item))
                {
                    continue;
                }

                var existingPrefab = existing.spawnPrefab;
                // A match whose prefab belongs to some other item and has a different name is left
                // in place untouched.
                if (existingPrefab == null || IsFuelLootPrefab(existingPrefab) || HasSameSpawnPrefabName(existing, item))
                {
                    if (!hasItem)
                    {
                        items[i] = item;
                        hasItem = true;
                    }
                    else
                    {
                        items.RemoveAt(i);
                    }
                }
            }

            // Appended only when no existing entry was overwritten.
            if (!hasItem)
            {
                items.Add(item);
            }
        }

        private static void AddSpawnable(SelectableLevel level, Item item, int rarity)
        {
            if (level == null || item == null)
            {
                return;
            }

            // Works on a copy and assigns it back at the end.
            var entries = level.spawnableScrap != null ? level.spawnableScrap.ToList() : new List<SpawnableItemWithRarity>();
            var hasItem = false;
            for (var i = entries.Count - 1; i >= 0; i--)
            {
                if (!IsSameFuelLootEntry(entries[i]?.spawnableItem, item))
                {
                    continue;
                }

                // With rarity 0 or less, every match goes to the else branch and is removed, and
                // nothing is added below.
                if (rarity > 0 && !hasItem)
                {
                    entries[i] = new SpawnableItemWithRarity(item, Mathf.Max(0, rarity));
                    hasItem = true;
                }
                else
                {
                    entries.RemoveAt(i);
                }
            }

            if (rarity > 0 && !hasItem)
            {
                entries.Add(new SpawnableItemWithRarity(item, Mathf.Max(0, rarity)));
            }

            level.spawnableScrap = entries;
        }

        /// <summary>
        /// Matching is tried in three ways: same display name, same template name, or an older
        /// display name. The last is checked only when the existing entry has no prefab or a fuel
        /// loot prefab.
        /// </summary>
        private static bool IsSameFuelLootEntry(Item existing, Item item)
        {
            if (existing == null || item == null)
            {
                return false;
            }

            // Names compare case-insensitively, so "fuel can (5 l)" matches.
            if (string.Equals(existing.itemName, item.itemName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (HasSameSpawnPrefabName(existing, item))
            {
                return true;
            }

            var existingPrefab = existing.spawnPrefab;
            if ((existingPrefab == null || IsFuelLootPrefab(existingPrefab)) && item.spawnPrefab != null)
            {
                return IsFuelLootDisplayName(existing.itemName, item.spawnPrefab.name);
            }

            return false;
        }

        private static bool HasSameSpawnPrefabName(Item existing, Item item)
        {
            var existingPrefabName = existing?.spawnPrefab != null ? existing.spawnPrefab.name : null;
            var itemPrefabName = item?.spawnPrefab != null ? item.spawnPrefab.name : null;
            // A missing or blank name on either side never counts as a match.
            return !string.IsNullOrWhiteSpace(existingPrefabName) &&
                   !string.IsNullOrWhiteSpace(itemPrefabName) &&
                   string.Equals(existingPrefabName, itemPrefabName, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsFuelLootPrefab(GameObject prefab)
        {
            // Passing true also searches inactive children, which matters because the templates
            // sit under the inactive holder.
            return prefab != null && prefab.GetComponentInChildren<FuelLootItem>(true) != null;
        }

        private static bool IsFuelLootDisplayName(string itemName, string prefabName)
        {
            // Maps each template name to the display names it accepts; an unknown template name
            // matches nothing.
            switch (prefabName)
            {
                case "MITEZOShipSystems_SmallFuelCanister":
                    return string.Equals(itemName, "Fuel Can (5 L)", StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(itemName, "Light Fuel", StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(itemName, "Small fuel canister", StringComparison.OrdinalIgnoreCase);
                case "MITEZOShipSystems_MediumFuelCanister":
                    return string.Equals(itemName, "Fuel Can (10 L)", StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(itemName, "Dense Fuel", StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(itemName, "Fuel canister", StringComparison.OrdinalIgnoreCase);
                case "MITEZOShipSystems_LargeFuelCanister":
                    return string.Equals(itemName, "Fuel Drum (20 L)", StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(itemName, "Natural Fuel", StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(itemName, "Large fuel source", StringComparison.OrdinalIgnoreCase);
                default:
                    return false;
            }
        }
    }
}
