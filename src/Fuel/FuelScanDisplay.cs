/*
 * Recolours HUD scan markers that belong to fuel loot items or fuel chutes, and for items replaces
 * the detail text with the fuel amount and an icon. Harmony hooks around the HUD's scan-node
 * update attach the display, undo its styling before the game updates its nodes and reapply it
 * afterwards. LateUpdate and the pre-render canvas event reapply it again each frame. Each pass
 * restores every Binding first, so captured colours are unstyled ones, and a Binding reverts only
 * values that still hold what it wrote.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using TelviVia.Experience.UITheme;

namespace TelviVia.ShipSystems.Fuel
{
    // Highest-priority late HUD presentation: scan markers of fuel items and
    // chutes are retinted before the HUD's canvas renders.
    [DefaultExecutionOrder(10000)] internal sealed class FuelScanDisplay : MonoBehaviour
    {
        // While Experience owns the shared scan label override, this display
        // applies no tint of its own.
        private static readonly Color Gold = FuelPalette.Gold;

        /// <summary>
        /// One Binding per marker root, kept until OnDestroy; its child components are cached once,
        /// when the Binding is created.
        /// </summary>
        private readonly Dictionary<RectTransform, Binding> _bindings = new Dictionary<RectTransform, Binding>();
        private HUDManager _hud;
        private bool _subscribed;
        private bool _loggedBinding;

        /// <summary>
        /// Runs on every scan-node update. It re-points the HUD each time but subscribes to the
        /// canvas event only once, and subscribes again after OnDisable has cleared the flag.
        /// </summary>
        internal void Initialize(HUDManager hud)
        {
            _hud = hud;
            if (!_subscribed)
            {
                Canvas.preWillRenderCanvases += BeforeCanvas;
                _subscribed = true;
            }
        }

        /// <summary>
        /// Runs just before canvases render, so changes made after this component's LateUpdate in
        /// the same frame are styled over.
        /// </summary>
        private void BeforeCanvas() { ApplyVisible(); }

        internal void Restore()
        {
            foreach (Binding binding in _bindings.Values) binding.Restore();
        }

        /// <summary>
        /// Unsubscribing stops a disabled component from styling on the canvas event; Restore hands
        /// markers back their captured state.
        /// </summary>
        private void OnDisable()
        {
            if (_subscribed) Canvas.preWillRenderCanvases -= BeforeCanvas;
            _subscribed = false;
            Restore();
        }

        private void OnDestroy()
        {
            OnDisable();
            _bindings.Clear();
        }

        private void LateUpdate() { ApplyVisible(); }

        /// <summary>
        /// Restore must come first, because Apply records current colours as originals and would
        /// otherwise record gold. The early return comes after Restore, so markers stay unstyled
        /// while a label override reader exists or the HUD has no scan nodes.
        /// </summary>
        internal void ApplyVisible()
        {
            Restore();
            if (ScanNodeLabelOverrides.HasReader || _hud == null || _hud.scanNodes == null) return;
            foreach (KeyValuePair<RectTransform, ScanNodeProperties> pair in _hud.scanNodes)
            {
                RectTransform bounds = pair.Key;
                ScanNodeProperties properties = pair.Value;
                if (bounds == null || !bounds.gameObject.activeInHierarchy || properties == null) continue;
                FuelLootItem item = properties.GetComponentInParent<FuelLootItem>();
                // The lookups cover the scan node and its ancestors, and markers under neither a
                // fuel item nor a chute are skipped.
                bool chute = properties.GetComponentInParent<FuelChuteController>() != null;
                if (item == null && !chute) continue;
                Binding binding;
                if (!_bindings.TryGetValue(bounds, out binding))
                {
                    binding = new Binding(bounds);
                    _bindings.Add(bounds, binding);
                }
                // A chute passes null, so it is only recoloured and its detail text is left alone.
                binding.Apply(item != null ? (float?)item.FuelValue : null);
                if (!_loggedBinding)
                {
                    _loggedBinding = true;
                    Bootstrap.ShipSystemsBootstrap.Log?.LogInfo("[MITEZOShipSystems.FuelScan] Bound live fuel marker: " + properties.headerText + "; value=" + (item != null ? FuelPresentation.Amount(item.FuelValue) : "chute") + "; graphics=" + bounds.GetComponentsInChildren<Graphic>(true).Length + ".");
                }
            }
        }

        /// <summary>
        /// Apply and Restore must alternate, since each Apply overwrites the captured originals
        /// with the values current at that moment.
        /// </summary>
        private sealed class Binding
        {
            private readonly Graphic[] _graphics;
            private readonly Color[] _colours;
            private readonly Outline[] _outlines;
            private readonly Color[] _outlineColours;
            private readonly LineRenderer[] _lines;
            private readonly Color[] _lineStarts;
            private readonly Color[] _lineEnds;
            private readonly TMP_Text _detail;
            private TMP_SpriteAsset _originalSprite;
            private TMP_SpriteAsset _installedSprite;
            private bool _originalRichText;
            private bool _applied, _detailApplied;
            private string _originalText, _fuelText;

            internal Binding(RectTransform root)
            {
                // Passing true includes inactive children, so parts hidden at bind time are cached
                // and styled too.
                _graphics = root.GetComponentsInChildren<Graphic>(true);
                _colours = new Color[_graphics.Length];
                _outlines = root.GetComponentsInChildren<Outline>(true);
                _outlineColours = new Color[_outlines.Length];
                _lines = root.GetComponentsInChildren<LineRenderer>(true);
                _lineStarts = new Color[_lines.Length];
                _lineEnds = new Color[_lines.Length];
                TMP_Text[] texts = root.GetComponentsInChildren<TMP_Text>(true);
                // The second text element is the detail row that carries the
                // fuel amount.
                if (texts.Length > 1) _detail = texts[1];
            }

            private static Color GraphicTint(Graphic graphic, Color original)
            {
                // Tint canvas art gold, but give text meshes a dark plate so
                // they stay readable against it.
                if (graphic is TMP_Text || graphic is TMP_SubMeshUI)
                    return new Color(0.055f, 0.045f, 0.02f, original.a);
                return Tint(original);
            }

            private static Color Tint(Color original)
            {
                return new Color(Gold.r, Gold.g, Gold.b, original.a);
            }

            /// <summary>
            /// Destroyed children compare equal to null and are skipped here and in Restore.
            /// </summary>
            internal void Apply(float? value)
            {
                for (int i = 0; i < _graphics.Length; i++)
                {
                    if (_graphics[i] == null) continue;
                    _colours[i] = _graphics[i].color;
                    _graphics[i].color = GraphicTint(_graphics[i], _colours[i]);
                }
                for (int i = 0; i < _outlines.Length; i++)
                {
                    if (_outlines[i] == null) continue;
                    _outlineColours[i] = _outlines[i].effectColor;
                    _outlines[i].effectColor = Tint(_outlineColours[i]);
                }
                for (int i = 0; i < _lines.Length; i++)
                {
                    if (_lines[i] == null) continue;
                    _lineStarts[i] = _lines[i].startColor;
                    _lineEnds[i] = _lines[i].endColor;
                    _lines[i].startColor = Tint(_lineStarts[i]);
                    _lines[i].endColor = Tint(_lineEnds[i]);
                }
                // The flag tells Restore whether text, sprite and rich-text state were captured on
                // this pass.
                _detailApplied = _detail != null && value.HasValue;
                if (_detailApplied)
                {
                    _originalSprite = _detail.spriteAsset;
                    _originalRichText = _detail.richText;
                    _originalText = _detail.text;
                    // Install sets the fuel sprite asset or adds it as a fallback, then enables
                    // rich text. The resulting asset is recorded so Restore can tell whether
                    // something replaced it.
                    FuelTerminalSprite.Install(_detail);
                    _installedSprite = _detail.spriteAsset;
                    // When the icon asset could not be built, Icon is the word FUEL rather than
                    // the sprite tag.
                    _fuelText = FuelPresentation.Amount(value.Value) + FuelTerminalSprite.Icon;
                    _detail.text = _fuelText;
                }
                _applied = true;
            }

            /// <summary>
            /// A value is reverted only while it still equals what Apply wrote, so anything the
            /// game set since is kept. Clearing _applied makes a second call do nothing.
            /// </summary>
            internal void Restore()
            {
                if (!_applied) return;
                for (int i = 0; i < _graphics.Length; i++)
                    if (_graphics[i] != null && _graphics[i].color == GraphicTint(_graphics[i], _colours[i])) _graphics[i].color = _colours[i];
                for (int i = 0; i < _outlines.Length; i++)
                    if (_outlines[i] != null && _outlines[i].effectColor == Tint(_outlineColours[i])) _outlines[i].effectColor = _outlineColours[i];
                for (int i = 0; i < _lines.Length; i++)
                    if (_lines[i] != null)
                    {
                        if (_lines[i].startColor == Tint(_lineStarts[i])) _lines[i].startColor = _lineStarts[i];
                        if (_lines[i].endColor == Tint(_lineEnds[i])) _lines[i].endColor = _lineEnds[i];
                    }
                if (_detailApplied && _detail != null)
                {
                    if (_detail.text == _fuelText) _detail.text = _originalText;
                    if (_detail.spriteAsset == _installedSprite) _detail.spriteAsset = _originalSprite;
                    // Rich text is reset only while it is on; if it was originally on, the same
                    // value is assigned.
                    if (_detail.richText) _detail.richText = _originalRichText;
                }
                _applied = false;
            }
        }
    }

    /// <summary>
    /// These hooks bracket the HUD's scan-node update. The prefix restores styling, and the
    /// postfix, ordered last among postfixes, restyles the result.
    /// </summary>
    [HarmonyPatch] internal static class FuelScanDisplayPatch
    {
        private static bool _logged;

        // Attaches the display to the HUD and restores the previous pass
        // before the scan nodes are updated.
        [HarmonyPatch(typeof(HUDManager), "UpdateScanNodes")]
        [HarmonyPrefix]
        private static void Prefix(HUDManager __instance)
        {
            FuelScanDisplay display = __instance.GetComponent<FuelScanDisplay>();
            if (display == null) display = __instance.gameObject.AddComponent<FuelScanDisplay>();
            display.Initialize(__instance);
            // The game's update then reads and writes the marker's own colours and text, not the
            // fuel style.
            display.Restore();
            if (!_logged)
            {
                _logged = true;
                Bootstrap.ShipSystemsBootstrap.Log?.LogInfo("[MITEZOShipSystems.FuelScan] HUD scan binding and before-canvas styling installed.");
            }
        }

        [HarmonyPatch(typeof(HUDManager), "UpdateScanNodes")]
        [HarmonyPostfix][HarmonyPriority(Priority.Last)]
        private static void Postfix(HUDManager __instance)
        {
            FuelScanDisplay display = __instance.GetComponent<FuelScanDisplay>();
            if (display != null) display.ApplyVisible();
        }

        // Keeps the fuel scan text in step with the item's scrap value.
        [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.SetScrapValue))]
        [HarmonyPostfix][HarmonyPriority(Priority.Last)]
        private static void ScrapValuePostfix(GrabbableObject __instance)
        {
            FuelLootItem item = __instance.GetComponent<FuelLootItem>();
            if (item != null) item.RefreshScanText();
        }

        // AssignNodeToUIElement can run before SetScrapValue; refresh the
        // node's fuel text first.
        [HarmonyPatch(typeof(HUDManager), "AssignNodeToUIElement")]
        [HarmonyPrefix]
        private static void AssignPrefix(ScanNodeProperties node)
        {
            FuelLootItem item = node != null ? node.GetComponentInParent<FuelLootItem>() : null;
            if (item != null) item.RefreshScanText();
        }
    }
}
