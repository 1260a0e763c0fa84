/*
 * Runtime helpers for fuel item prefabs. They resolve layers with fallbacks, set tags without
 * throwing, and give NetworkObjects a hash derived from a name. They register prefabs and items
 * with Netcode, with LethalLib through reflection, and with DawnLib. They also strip an authored
 * model down to a render-only copy, rebuild its materials on HDRP/Lit, and log one-time
 * diagnostics. Four static sets are shared across all calls for the life of the process: three
 * skip registrations that already succeeded, and one suppresses repeated diagnostic logs.
 */
using System;
using System.Collections.Generic;
using Dawn;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Netcode;
using BepInEx.Logging;
using TelviVia.Bootstrap;

namespace TelviVia.ShipSystems.Fuel
{
    internal static class FuelRuntimeUtility
    {
        /// <summary>
        /// Holds instance IDs of prefabs that LethalLib accepted. An ID is added only after the
        /// invoke returns, so an absent LethalLib or a failed call is tried again on the next
        /// registration.
        /// </summary>
        private static readonly HashSet<int> LethalLibRegisteredPrefabIds = new HashSet<int>();
        /// <summary>
        /// Holds instance IDs of Items that LethalLib accepted, using the same
        /// add-only-after-success rule as the prefab set.
        /// </summary>
        private static readonly HashSet<int> LethalLibRegisteredItemIds = new HashSet<int>();
        /// <summary>
        /// Holds normalized DawnLib keys, compared case-insensitively. A key is added only after
        /// RegisterDawnItemCore returns without throwing.
        /// </summary>
        private static readonly HashSet<string> DawnRegisteredItemKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the "context:instanceId" keys that have already been logged, compared ordinally,
        /// so each prefab is described once per context.
        /// </summary>
        private static readonly HashSet<string> LoggedPrefabDiagnostics = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// HDRP mask-map remap floats. They are copied only when a mask map texture was actually
        /// copied.
        /// </summary>
        private static readonly string[] MaskRemapProperties =
        {
            "_MetallicRemapMin",
            "_MetallicRemapMax",
            "_SmoothnessRemapMin",
            "_SmoothnessRemapMax",
            "_AORemapMin",
            "_AORemapMax"
        };

        /// <summary>
        /// Falls back to the resolved InteractableObject layer, which itself falls back to 6. If
        /// neither "Props" nor "InteractableObject" exists, the result is 6.
        /// </summary>
        internal static int PropsLayer => ResolveLayer("Props", ResolveLayer("InteractableObject", 6));
        internal static int InteractLayer => ResolveLayer("InteractableObject", 6);
        /// <summary>
        /// Resolved on every access; none of these layer properties caches its value.
        /// </summary>
        internal static int ScanNodeLayer => ResolveLayer("ScanNode", 22);

        /// <summary>
        /// LayerMask.NameToLayer returns -1 for an undefined name, which selects the fallback. For
        /// example, with no "ScanNode" layer, ScanNodeLayer yields 22.
        /// </summary>
        internal static int ResolveLayer(string name, int fallback)
        {
            int layer = LayerMask.NameToLayer(name);
            return layer >= 0 ? layer : fallback;
        }

        /// <summary>
        /// Unity throws when assigning a tag that is not defined in the project. The exception is
        /// caught and logged, so the caller continues and the object keeps its previous tag.
        /// </summary>
        internal static void SetTagSafe(GameObject obj, string tag)
        {
            if (obj == null)
            {
                return;
            }

            try
            {
                obj.tag = tag;
            }
            catch
            {
                ShipSystemsBootstrap.Log?.LogWarning($"[MITEZOShipSystems.Fuel] Tag '{tag}' was unavailable.");
            }
        }

        /// <summary>
        /// Overwrites GlobalObjectIdHash with a value that depends only on name, so every peer
        /// computes the same hash for the same name. The hash is the first four bytes of the MD5 of
        /// a fixed prefix plus name, read as a uint in platform byte order. It tries a writable
        /// property first, then a public or non-public field, then the auto-property backing field.
        /// </summary>
        internal static void AssignStableNetworkHash(NetworkObject networkObject, string name)
        {
            if (networkObject == null)
            {
                return;
            }

            try
            {
                uint hash;
                using (var md5 = System.Security.Cryptography.MD5.Create())
                {
                    hash = BitConverter.ToUInt32(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes("com.zenririx.company.shipsystems.fuel." + name)), 0);
                }

                var type = typeof(NetworkObject);
                var property = type.GetProperty("GlobalObjectIdHash", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (property != null && property.CanWrite)
                {
                    // Returns at once so the field path is not also attempted after the property
                    // was written.
                    property.SetValue(networkObject, hash);
                    return;
                }

                var field = type.GetField("GlobalObjectIdHash", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                    ?? type.GetField("<GlobalObjectIdHash>k__BackingField", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                // When no field matches either name, field is null and nothing is written or
                // logged.
                field?.SetValue(networkObject, hash);
            }
            catch (Exception ex)
            {
                ShipSystemsBootstrap.Log?.LogWarning($"[MITEZOShipSystems.Fuel] Failed to assign NetworkObject hash for {name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Tries LethalLib first, even when no NetworkManager exists yet. It then adds the prefab
        /// directly to the Netcode prefab list, but only when a manager with a config is present.
        /// </summary>
        internal static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (prefab == null)
            {
                return;
            }

            TryRegisterNetworkPrefabWithLethalLib(prefab);

            var manager = NetworkManager.Singleton;
            if (manager == null || manager.NetworkConfig == null)
            {
                return;
            }

            try
            {
                // The Contains check stops the same prefab from being added to the list twice.
                if (!manager.NetworkConfig.Prefabs.Contains(prefab))
                {
                    manager.AddNetworkPrefab(prefab);
                }
            }
            catch (Exception ex)
            {
                ShipSystemsBootstrap.Log?.LogWarning($"[MITEZOShipSystems.Fuel] NetworkPrefab registration failed for {prefab.name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Looks LethalLib up by assembly-qualified name at runtime, so no compile-time reference
        /// is needed. Type.GetType with false returns null when the assembly is not loaded; the
        /// method then returns without recording the ID.
        /// </summary>
        private static void TryRegisterNetworkPrefabWithLethalLib(GameObject prefab)
        {
            int instanceId = prefab.GetInstanceID();
            if (LethalLibRegisteredPrefabIds.Contains(instanceId))
            {
                return;
            }

            try
            {
                var networkPrefabsType = Type.GetType("LethalLib.Modules.NetworkPrefabs, LethalLib", false);
                var register = networkPrefabsType?.GetMethod(
                    "RegisterNetworkPrefab",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                    null,
                    new Type[] { typeof(GameObject) },
                    null);

                if (register == null)
                {
                    return;
                }

                register.Invoke(null, new object[] { prefab });
                // Recorded only after Invoke returns; an exception skips this line and goes to the
                // catch.
                LethalLibRegisteredPrefabIds.Add(instanceId);
            }
            catch (Exception ex)
            {
                ShipSystemsBootstrap.Log?.LogWarning($"[MITEZOShipSystems.Fuel] LethalLib NetworkPrefab registration failed for {prefab.name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Registers the item with LethalLib first and DawnLib second. A null or whitespace itemKey
        /// skips only the DawnLib step.
        /// </summary>
        internal static void RegisterItemMetadata(string itemKey, Item item)
        {
            if (item == null)
            {
                return;
            }

            TryRegisterItemWithLethalLib(item);
            RegisterDawnItemIfAvailable(itemKey, item);
        }

        private static void TryRegisterItemWithLethalLib(Item item)
        {
            if (item == null)
            {
                return;
            }

            int instanceId = item.GetInstanceID();
            if (LethalLibRegisteredItemIds.Contains(instanceId))
            {
                return;
            }

            try
            {
                var itemsType = Type.GetType("LethalLib.Modules.Items, LethalLib", false);
                var register = itemsType?.GetMethod(
                    "RegisterItem",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                    null,
                    new Type[] { typeof(Item) },
                    null);

                if (register == null)
                {
                    return;
                }

                register.Invoke(null, new object[] { item });
                LethalLibRegisteredItemIds.Add(instanceId);
            }
            catch (Exception ex)
            {
                ShipSystemsBootstrap.Log?.LogWarning($"[MITEZOShipSystems.Fuel] LethalLib item registration failed for {item.itemName}: {ex.Message}");
            }
        }

        /// <summary>
        /// Deduplicates on the normalized key, so "Fuel Can" and "fuel-can" both become "fuel_can"
        /// and the second call is skipped. The catch also covers a missing DawnLib, because the
        /// DawnLib references are isolated in RegisterDawnItemCore.
        /// </summary>
        private static void RegisterDawnItemIfAvailable(string itemKey, Item item)
        {
            if (item == null || string.IsNullOrWhiteSpace(itemKey))
            {
                return;
            }

            string normalizedKey = NormalizeDawnItemKey(itemKey);
            if (DawnRegisteredItemKeys.Contains(normalizedKey))
            {
                return;
            }

            try
            {
                RegisterDawnItemCore(normalizedKey, item);
                DawnRegisteredItemKeys.Add(normalizedKey);
                ShipSystemsBootstrap.Log?.LogInfo($"[MITEZOShipSystems.Fuel] Registered DawnLib item mitezo_ship_systems/{normalizedKey}.");
            }
            catch (Exception ex)
            {
                ShipSystemsBootstrap.Log?.LogWarning($"[MITEZOShipSystems.Fuel] DawnLib item registration skipped or failed for {item.itemName}; DawnLib may be absent: {ex.Message}");
            }
        }

        /// <summary>
        /// NoInlining keeps the DawnLib type references in their own method. The JIT resolves
        /// DawnLib only when this method is compiled at its first call, so a load failure is thrown
        /// at the call site inside the caller's try block.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void RegisterDawnItemCore(string normalizedKey, Item item)
        {
            // The mixer-group fix and network prefab registration apply only when the item has a
            // spawn prefab. The item definition below runs either way.
            if (item.spawnPrefab != null)
            {
                DawnLib.FixMixerGroups(item.spawnPrefab);
                DawnLib.RegisterNetworkPrefab(item.spawnPrefab);
            }

            var key = NamespacedKey<DawnItemInfo>.From("mitezo_ship_systems", normalizedKey);
            // The empty builder callback defines the item with no extra configuration.
            DawnLib.DefineItem(key, item, builder => { });
        }

        /// <summary>
        /// Lowercases each character and replaces every non-letter, non-digit with '_', then trims
        /// '_' from both ends. Worked example: "  Fuel Can#2 " becomes "__fuel_can_2_", then
        /// "fuel_can_2". char.IsLetterOrDigit also keeps non-ASCII letters.
        /// </summary>
        private static string NormalizeDawnItemKey(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var chars = new System.Text.StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char ch = char.ToLowerInvariant(value[i]);
                chars.Append(char.IsLetterOrDigit(ch) ? ch : '_');
            }

            return chars.ToString().Trim('_');
        }

        /// <summary>
        /// Turns an instance into a display-only copy. It activates every descendant and moves it
        /// to layer, removes physics, networking and audio components, forces renderers on with
        /// shadows, and finally rebuilds the materials.
        /// </summary>
        internal static void PrepareAuthoredVisual(GameObject instance, int layer)
        {
            if (instance == null)
            {
                return;
            }

            // Passing true includes inactive descendants, which are then activated in this same
            // loop.
            foreach (var transform in instance.GetComponentsInChildren<Transform>(true))
            {
                if (transform == null)
                {
                    continue;
                }

                transform.gameObject.SetActive(true);
                transform.gameObject.layer = layer;
            }

            // DestroyImmediate removes these components before the method returns, rather than at
            // frame end, so later code sees the stripped hierarchy.
            foreach (var collider in instance.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }

            foreach (var rigidbody in instance.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.DestroyImmediate(rigidbody);
            }

            foreach (var networkBehaviour in instance.GetComponentsInChildren<NetworkBehaviour>(true))
            {
                UnityEngine.Object.DestroyImmediate(networkBehaviour);
            }

            foreach (var networkObject in instance.GetComponentsInChildren<NetworkObject>(true))
            {
                UnityEngine.Object.DestroyImmediate(networkObject);
            }

            foreach (var audioSource in instance.GetComponentsInChildren<AudioSource>(true))
            {
                UnityEngine.Object.DestroyImmediate(audioSource);
            }

            foreach (var renderer in instance.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = true;
                renderer.shadowCastingMode = ShadowCastingMode.On;
                renderer.receiveShadows = true;
            }

            RetargetAuthoredMaterialsToGameLit(instance);
        }

        /// <summary>
        /// Rebuilds each distinct shared material once per call, using the cache. Renderers that
        /// shared a source material therefore share its replacement. Null material slots stay null
        /// in the new array. A second call on another root creates separate copies.
        /// </summary>
        internal static void RetargetAuthoredMaterialsToGameLit(GameObject root)
        {
            if (root == null)
            {
                return;
            }

            try
            {
                // When HDRP/Lit cannot be found at runtime, every material is left as authored and
                // one warning is logged.
                var gameLit = Shader.Find("HDRP/Lit");
                if (gameLit == null)
                {
                    ShipSystemsBootstrap.Log?.LogWarning("[MITEZOShipSystems.Fuel] Could not find runtime shader 'HDRP/Lit'; authored fuel item materials were left unchanged.");
                    return;
                }

                var cache = new Dictionary<Material, Material>();
                foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer == null)
                    {
                        continue;
                    }

                    // Reading sharedMaterials and assigning a new array avoids creating
                    // per-renderer material instances.
                    var materials = renderer.sharedMaterials;
                    if (materials == null || materials.Length == 0)
                    {
                        continue;
                    }

                    var replacements = new Material[materials.Length];
                    for (int i = 0; i < materials.Length; i++)
                    {
                        Material source = materials[i];
                        if (source == null)
                        {
                            continue;
                        }

                        if (!cache.TryGetValue(source, out Material replacement))
                        {
                            replacement = RebuildMaterialWithGameLit(source, gameLit);
                            cache[source] = replacement;
                        }

                        replacements[i] = replacement;
                    }

                    renderer.sharedMaterials = replacements;
                }
            }
            catch (Exception ex)
            {
                ShipSystemsBootstrap.Log?.LogWarning($"[MITEZOShipSystems.Fuel] Failed to retarget authored fuel item materials to runtime HDRP/Lit: {ex.Message}");
            }
        }

        /// <summary>
        /// The new material keeps the source's name with a "_GameLit" suffix, along with its render
        /// queue and instancing flag. Textures, colors and floats are then copied only where both
        /// shaders expose the property. Any property that is not copied keeps the HDRP/Lit default.
        /// </summary>
        private static Material RebuildMaterialWithGameLit(Material source, Shader gameLit)
        {
            var replacement = new Material(gameLit)
            {
                name = source.name + "_GameLit",
                renderQueue = source.renderQueue,
                enableInstancing = source.enableInstancing
            };

            TryCopyTexture(source, replacement, "_BaseColorMap", "_BaseColorMap");
            // Falls back to _MainTex when the source has no _BaseColorMap, or has one with no
            // texture assigned.
            if (replacement.GetTexture("_BaseColorMap") == null)
            {
                TryCopyTexture(source, replacement, "_MainTex", "_BaseColorMap");
            }

            TryCopyColor(source, replacement, "_BaseColor", "_BaseColor");
            // _Color is used only when the source lacks _BaseColor. A source that has both keeps
            // its _BaseColor value.
            if (replacement.HasProperty("_BaseColor") && !source.HasProperty("_BaseColor"))
            {
                TryCopyColor(source, replacement, "_Color", "_BaseColor");
            }

            // The || short-circuits, so _BumpMap is tried only when _NormalMap was not copied. The
            // keyword is enabled only when one of them copied a texture.
            if (TryCopyTexture(source, replacement, "_NormalMap", "_NormalMap") ||
                TryCopyTexture(source, replacement, "_BumpMap", "_NormalMap"))
            {
                replacement.EnableKeyword("_NORMALMAP");
            }

            // Without a copied mask map, the remap floats are not copied and the _MASKMAP keyword
            // stays off.
            if (TryCopyTexture(source, replacement, "_MaskMap", "_MaskMap"))
            {
                replacement.EnableKeyword("_MASKMAP");
                foreach (string property in MaskRemapProperties)
                {
                    TryCopyFloat(source, replacement, property, property);
                }
            }

            TryCopyFloat(source, replacement, "_Metallic", "_Metallic");
            TryCopyFloat(source, replacement, "_Smoothness", "_Smoothness");

            return replacement;
        }

        /// <summary>
        /// Copies the texture together with its tiling scale and offset. It returns false, leaving
        /// the target unchanged, when either material lacks its property or the source texture is
        /// null.
        /// </summary>
        private static bool TryCopyTexture(Material source, Material target, string sourceProperty, string targetProperty)
        {
            if (source == null || target == null || !source.HasProperty(sourceProperty) || !target.HasProperty(targetProperty))
            {
                return false;
            }

            Texture texture = source.GetTexture(sourceProperty);
            if (texture == null)
            {
                return false;
            }

            target.SetTexture(targetProperty, texture);
            target.SetTextureScale(targetProperty, source.GetTextureScale(sourceProperty));
            target.SetTextureOffset(targetProperty, source.GetTextureOffset(sourceProperty));
            return true;
        }

        private static bool TryCopyColor(Material source, Material target, string sourceProperty, string targetProperty)
        {
            if (source == null || target == null || !source.HasProperty(sourceProperty) || !target.HasProperty(targetProperty))
            {
                return false;
            }

            target.SetColor(targetProperty, source.GetColor(sourceProperty));
            return true;
        }

        /// <summary>
        /// Copies one float between two named properties and returns whether it did. It returns
        /// false, leaving the target unchanged, when either material is null or lacks its property.
        /// </summary>
        private static bool TryCopyFloat(Material source, Material target, string sourceProperty, string targetProperty)
        {
            if (source == null || target == null || !source.HasProperty(sourceProperty) || !target.HasProperty(targetProperty))
            {
                return false;
            }

            target.SetFloat(targetProperty, source.GetFloat(sourceProperty));
            return true;
        }

        /// <summary>
        /// Returns the first MeshRenderer in hierarchy order that is enabled, whose GameObject is
        /// activeSelf, and whose MeshFilter has a shared mesh. It checks activeSelf rather than
        /// activeInHierarchy, so a renderer under an inactive parent can still be returned. Returns
        /// null when none qualifies.
        /// </summary>
        internal static MeshRenderer GetUsableMeshRenderer(GameObject root)
        {
            if (root == null)
            {
                return null;
            }

            var renderers = root.GetComponentsInChildren<MeshRenderer>(true);
            foreach (var renderer in renderers)
            {
                var filter = renderer != null ? renderer.GetComponent<MeshFilter>() : null;
                if (renderer != null && renderer.enabled && renderer.gameObject.activeSelf && filter?.sharedMesh != null)
                {
                    return renderer;
                }
            }

            return null;
        }

        /// <summary>
        /// A null item gives a null root, so nothing is logged.
        /// </summary>
        internal static void LogItemPrefabDiagnostics(string context, Item item)
        {
            LogPrefabDiagnostics(context, item != null ? item.spawnPrefab : null, item);
        }

        /// <summary>
        /// HashSet.Add returns false for a key seen before, so each context and root pair logs only
        /// once. The same prefab under a different context logs again.
        /// </summary>
        internal static void LogPrefabDiagnostics(string context, GameObject root, Item item)
        {
            if (root == null)
            {
                return;
            }

            string key = context + ":" + root.GetInstanceID();
            if (!LoggedPrefabDiagnostics.Add(key))
            {
                return;
            }

            var renderers = root.GetComponentsInChildren<Renderer>(true);
            var colliders = root.GetComponentsInChildren<Collider>(true);
            // The NetworkObject and GrabbableObject are looked up on the root only. The scan node
            // is searched in children, including inactive ones.
            var networkObject = root.GetComponent<NetworkObject>();
            var grabbable = root.GetComponent<GrabbableObject>();
            var scanNode = root.GetComponentInChildren<ScanNodeProperties>(true);
            int enabledRendererCount = 0;
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null && renderers[i].enabled)
                {
                    enabledRendererCount++;
                }
            }

            ShipSystemsBootstrap.Log?.LogInfo(
                $"[MITEZOShipSystems.Fuel][Diag] {context}: root={root.name}, activeSelf={root.activeSelf}, activeInHierarchy={root.activeInHierarchy}, scene={root.scene.name}, worldPosition={FormatVector3(root.transform.position)}, localScale={FormatVector3(root.transform.localScale)}, visualChildLocalScales={DescribeVisualChildLocalScales(root)}, layer={root.layer}, tag={root.tag}, sameSpawnPrefab={item != null && item.spawnPrefab == root}, item='{item?.itemName ?? "null"}', isScrap={item != null && item.isScrap}, grabbable={grabbable != null}, itemPropertiesAssigned={grabbable != null && grabbable.itemProperties != null}, sameItemProperties={grabbable != null && grabbable.itemProperties == item}, meshVariants={item?.meshVariants?.Length.ToString() ?? "null"}, materialVariants={item?.materialVariants?.Length.ToString() ?? "null"}, scanNode={scanNode != null}, net={networkObject != null}, netHash={ReadNetworkHash(networkObject)}, colliders={colliders.Length}, colliderDetails={DescribeColliders(colliders)}, renderers={renderers.Length}, enabledRenderers={enabledRendererCount}, meshes={DescribeMeshes(renderers)}, rendererDetails={DescribeRenderers(renderers)}.");
        }

        /// <summary>
        /// Uses the same property, field and backing-field lookup order as AssignStableNetworkHash.
        /// Returns "null" when there is no NetworkObject and "unreadable" when nothing could be
        /// read or reflection threw.
        /// </summary>
        private static string ReadNetworkHash(NetworkObject networkObject)
        {
            if (networkObject == null)
            {
                return "null";
            }

            try
            {
                var property = typeof(NetworkObject).GetProperty("GlobalObjectIdHash", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                object value = property != null ? property.GetValue(networkObject) : null;
                if (value != null)
                {
                    return value.ToString();
                }

                var field = typeof(NetworkObject).GetField("GlobalObjectIdHash", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                    ?? typeof(NetworkObject).GetField("<GlobalObjectIdHash>k__BackingField", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                return field?.GetValue(networkObject)?.ToString() ?? "unreadable";
            }
            catch
            {
                return "unreadable";
            }
        }

        /// <summary>
        /// Lists at most 8 renderers as pipe-separated "renderer:mesh" pairs. The MeshFilter mesh
        /// is preferred, a SkinnedMeshRenderer's sharedMesh is the fallback, and "no-mesh" is
        /// written when neither exists. Example: "Body:BodyMesh|Cap:no-mesh".
        /// </summary>
        private static string DescribeMeshes(Renderer[] renderers)
        {
            if (renderers == null || renderers.Length == 0)
            {
                return "none";
            }

            var builder = new System.Text.StringBuilder();
            int written = 0;
            for (int i = 0; i < renderers.Length && written < 8; i++)
            {
                var renderer = renderers[i];
                Mesh mesh = null;
                var filter = renderer != null ? renderer.GetComponent<MeshFilter>() : null;
                if (filter != null)
                {
                    mesh = filter.sharedMesh;
                }

                if (mesh == null && renderer is SkinnedMeshRenderer skinnedRenderer)
                {
                    mesh = skinnedRenderer.sharedMesh;
                }

                if (written > 0)
                {
                    builder.Append("|");
                }
                builder.Append(renderer != null ? renderer.name : "null");
                builder.Append(":");
                builder.Append(mesh != null ? mesh.name : "no-mesh");
                written++;
            }

            return builder.ToString();
        }

        /// <summary>
        /// Lists at most 8 renderers, each with its enabled flag, world-space bounds size and
        /// materials. Entries are separated by pipes because the material list uses commas.
        /// </summary>
        private static string DescribeRenderers(Renderer[] renderers)
        {
            if (renderers == null || renderers.Length == 0)
            {
                return "none";
            }

            var builder = new System.Text.StringBuilder();
            int written = 0;
            for (int i = 0; i < renderers.Length && written < 8; i++)
            {
                Renderer renderer = renderers[i];
                if (written > 0)
                {
                    builder.Append("|");
                }

                builder.Append(renderer != null ? renderer.name : "null");
                if (renderer != null)
                {
                    builder.Append(":enabled=").Append(renderer.enabled);
                    builder.Append(",bounds=").Append(FormatVector3(renderer.bounds.size));
                    builder.Append(",materials=").Append(DescribeMaterials(renderer.sharedMaterials));
                }
                written++;
            }

            return builder.ToString();
        }

        /// <summary>
        /// Lists at most 8 materials, comma-separated, each as name/shader/queue; empty slots
        /// appear as "null".
        /// </summary>
        private static string DescribeMaterials(Material[] materials)
        {
            if (materials == null || materials.Length == 0)
            {
                return "none";
            }

            var builder = new System.Text.StringBuilder();
            int written = 0;
            for (int i = 0; i < materials.Length && written < 8; i++)
            {
                Material material = materials[i];
                if (written > 0)
                {
                    builder.Append(",");
                }

                if (material == null)
                {
                    builder.Append("null");
                }
                else
                {
                    builder.Append(material.name);
                    builder.Append("/shader=").Append(material.shader != null ? material.shader.name : "null");
                    builder.Append("/queue=").Append(material.renderQueue);
                }

                written++;
            }

            return builder.ToString();
        }

        /// <summary>
        /// Lists at most 12 colliders, each with its concrete component type name, enabled state
        /// and trigger flag.
        /// </summary>
        private static string DescribeColliders(Collider[] colliders)
        {
            if (colliders == null || colliders.Length == 0)
            {
                return "none";
            }

            var builder = new System.Text.StringBuilder();
            int written = 0;
            for (int i = 0; i < colliders.Length && written < 12; i++)
            {
                Collider collider = colliders[i];
                if (written > 0)
                {
                    builder.Append("|");
                }

                builder.Append(collider != null ? collider.name : "null");
                if (collider != null)
                {
                    builder.Append(":type=").Append(collider.GetType().Name);
                    builder.Append(",enabled=").Append(collider.enabled);
                    builder.Append(",isTrigger=").Append(collider.isTrigger);
                }
                written++;
            }

            return builder.ToString();
        }

        /// <summary>
        /// Considers only direct children that have a Renderer somewhere beneath them, including
        /// inactive ones, up to 8. Returns "none" when no child qualified, even if the root has
        /// children.
        /// </summary>
        private static string DescribeVisualChildLocalScales(GameObject root)
        {
            if (root == null || root.transform == null || root.transform.childCount == 0)
            {
                return "none";
            }

            var builder = new System.Text.StringBuilder();
            int written = 0;
            Transform transform = root.transform;
            for (int i = 0; i < transform.childCount && written < 8; i++)
            {
                Transform child = transform.GetChild(i);
                if (child == null || child.GetComponentInChildren<Renderer>(true) == null)
                {
                    continue;
                }

                if (written > 0)
                {
                    builder.Append("|");
                }

                builder.Append(child.name);
                builder.Append(":").Append(FormatVector3(child.localScale));
                written++;
            }

            return written > 0 ? builder.ToString() : "none";
        }

        /// <summary>
        /// Formats each component with three decimals; for example, (1, 0.5, 2) gives
        /// "(1.000,0.500,2.000)".
        /// </summary>
        private static string FormatVector3(Vector3 value)
        {
            return $"({value.x:F3},{value.y:F3},{value.z:F3})";
        }

        /// <summary>
        /// Creates a child GameObject on the scan node layer with a trigger BoxCollider of the
        /// given size. SetParent with false makes localPosition relative to parent. The scan node
        /// is set to a range of 1 to 20, no line of sight, nodeType 0 and creatureScanID -1, and is
        /// returned so the caller can adjust it further.
        /// </summary>
        internal static ScanNodeProperties AddScanNode(Transform parent, string name, string header, string subText, Vector3 localPosition, Vector3 size)
        {
            var nodeObject = new GameObject(name);
            nodeObject.transform.SetParent(parent, false);
            nodeObject.transform.localPosition = localPosition;
            nodeObject.layer = ScanNodeLayer;

            var collider = nodeObject.AddComponent<BoxCollider>();
            collider.isTrigger = true;
            collider.size = size;

            var node = nodeObject.AddComponent<ScanNodeProperties>();
            node.headerText = header;
            node.subText = subText;
            node.minRange = 1;
            node.maxRange = 20;
            node.requiresLineOfSight = false;
            node.nodeType = 0;
            node.creatureScanID = -1;
            return node;
        }
    }
}
