using UnityEngine;

namespace TelviVia.ShipSystems.Fuel
{
    /// <summary>
    /// Builds the fuel chute as a plain GameObject tree: the authored visual from the chute
    /// bundle (or a blank stand-in with the same part names when the bundle is absent), the
    /// interact trigger, the scan node, the two audio sources and the FuelChuteController.
    /// The controller finds every part by name, so the names here are the contract with it.
    /// </summary>
    internal static class FuelChuteControllerFactory
    {
        /// <summary>
        /// Name of the local fallback chute; FuelChuteAnimation recognises chute parts by a parent
        /// named like this.
        /// </summary>
        internal const string LocalChuteName = "MITEZOShipSystems_FuelChute";

        private const string VisualPlaceholderName = "FuelChute_Sliding_Placeholder";
        private const string InteractName = "FuelChute_InteractTrigger";
        private const string HissAudioName = "FuelChuteHissAudio";
        private const string ScanNodeName = "ScanNode";
        // Above the pit rim, so the scan marker does not sink into the floor.
        private static readonly Vector3 ScanNodeLocal = new Vector3(0f, 0.6f, 0f);
        private static readonly Vector3 ScanNodeSize = new Vector3(1f, 1f, 1f);
        // The closed iris halves sit this far either side of the centre; the controller slides
        // them apart from there.
        private const float IrisClosedOffset = 0.4f;
        private const float DoorClosedOffset = 0.35f;

        /// <summary>
        /// The local, unnetworked chute used when the furniture spawn failed.
        /// </summary>
        internal static GameObject Create()
        {
            return CreateRuntimeObject(LocalChuteName);
        }

        /// <summary>
        /// The chute tree under a root of the given name. The root comes back inactive: the
        /// controller's Awake must only run once the caller has parented and placed it (a
        /// template kept as network prefab is never activated at all).
        /// </summary>
        internal static GameObject CreateRuntimeObject(string prefabName)
        {
            GameObject root = new GameObject(string.IsNullOrEmpty(prefabName) ? LocalChuteName : prefabName);
            root.SetActive(false);
            root.layer = FuelRuntimeUtility.PropsLayer;

            // The primary source plays the door one-shots and the consume bursts.
            AudioSource primary = root.AddComponent<AudioSource>();
            ConfigureLocalSource(primary, loop: false);

            BuildVisual(root.transform);

            GameObject hiss = new GameObject(HissAudioName);
            hiss.transform.SetParent(root.transform, false);
            ConfigureLocalSource(hiss.AddComponent<AudioSource>(), loop: true);

            // The trigger's colliders and pose are set by FuelChuteInteractionGeometry when the
            // controller configures it, so only the component and its events are made here.
            GameObject interact = new GameObject(InteractName);
            interact.transform.SetParent(root.transform, false);
            InteractTrigger trigger = interact.AddComponent<InteractTrigger>();
            trigger.interactable = false;
            trigger.hoverTip = "Open fuel chute : [LMB]";
            trigger.disabledHoverTip = string.Empty;
            trigger.holdTip = string.Empty;
            trigger.onInteract = new InteractEvent();
            trigger.onInteractEarly = new InteractEvent();
            trigger.onInteractEarlyOtherClients = new InteractEvent();
            trigger.onStopInteract = new InteractEvent();
            trigger.onCancelAnimation = new InteractEvent();
            trigger.holdingInteractEvent = new InteractEventFloat();

            FuelRuntimeUtility.AddScanNode(root.transform, ScanNodeName, "FUEL CHUTE", "interact to open", ScanNodeLocal, ScanNodeSize);

            // Added last, so every part above exists when its Awake resolves them.
            root.AddComponent<FuelChuteController>();
            return root;
        }

        private static void BuildVisual(Transform root)
        {
            GameObject authored = FuelChuteAssetLoader.TryInstantiateChuteVisual(root);
            if (authored != null)
            {
                return;
            }

            // No bundle: a blank visual that still carries the animated parts, so doors, iris,
            // pit and flame anchor behave exactly as with the authored model.
            GameObject visual = new GameObject(VisualPlaceholderName);
            visual.transform.SetParent(root, false);
            Part(visual.transform, "LeftDoor", new Vector3(-DoorClosedOffset, 0.02f, 0f));
            Part(visual.transform, "RightDoor", new Vector3(DoorClosedOffset, 0.02f, 0f));
            Part(visual.transform, "LeftDoorSeamEdge_MovesWithDoor", new Vector3(-0.01f, 0.025f, 0f));
            Part(visual.transform, "RightDoorSeamEdge_MovesWithDoor", new Vector3(0.01f, 0.025f, 0f));

            Transform pit = Part(visual.transform, "FuelChute_PitVoidSurface", Vector3.zero);
            Part(pit, "FuelChute_IrisLeft", new Vector3(-IrisClosedOffset, 0f, 0f));
            Part(pit, "FuelChute_IrisRight", new Vector3(IrisClosedOffset, 0f, 0f));
            Part(pit, "FuelChute_FlameAnchor", new Vector3(0f, FuelChuteController.FlameAnchorLocalY, 0f));
            // Hidden until the chute opens; the controller toggles it from then on.
            pit.gameObject.SetActive(false);
        }

        private static Transform Part(Transform parent, string name, Vector3 localPosition)
        {
            GameObject part = new GameObject(name);
            part.transform.SetParent(parent, false);
            part.transform.localPosition = localPosition;
            return part.transform;
        }

        private static void ConfigureLocalSource(AudioSource source, bool loop)
        {
            // Chute sounds are heard at the chute only, not across the ship.
            source.playOnAwake = false;
            source.loop = loop;
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.minDistance = 1.5f;
            source.maxDistance = 18f;
            source.volume = 1f;
        }
    }
}
