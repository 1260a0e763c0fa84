/*
 * Covers the screen with a black overlay while a coroutine-based refit runs, using a single
 * persistent host object created on first use. Begin starts the Run coroutine on that host, and
 * the coroutine drives the whole sequence: fade in, short hold, refit steps, short hold, fade out.
 * The refit steps run one at a time, so that an exception only ends the operation and the overlay
 * still fades away. Cancel stops everything and hides the overlay at once. All timing uses real
 * time, so the sequence still advances when the game's time scale is zero.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using TelviVia.Bootstrap;

namespace TelviVia.ShipSystems.Layout;

/// <summary>
/// Shows a full-screen overlay while a ship refit operation runs: fades in, runs the
/// operation, then fades out again.
/// </summary>
internal sealed class ShipRefitTransition : MonoBehaviour
{
    private static ShipRefitTransition _instance;

    private CanvasGroup _group;
    private TextMeshProUGUI _title;
    private TextMeshProUGUI _subtitle;
    private bool _running;

    internal static bool IsRunning => _instance != null && _instance._running;

    internal static void Begin(ShipLayoutType layout, Func<IEnumerator> refitOperation)
    {
        EnsureInstance();
        // A request made while a transition is running is dropped, and its refit operation never
        // runs.
        if (_instance._running)
        {
            return;
        }

        _instance.StartCoroutine(_instance.Run(layout, refitOperation));
    }


    internal static void Cancel()
    {
        if (_instance == null || !_instance._running)
        {
            return;
        }

        // The overlay must not stay up (and block all raycasts) if the session ends
        // while the fade is still active.
        _instance.StopAllCoroutines();
        if (_instance._group != null)
        {
            _instance._group.alpha = 0f;
            _instance._group.blocksRaycasts = false;
            _instance._group.interactable = false;
        }

        _instance._running = false;
    }

    private static void EnsureInstance()
    {
        if (_instance != null)
        {
            return;
        }

        var host = new GameObject("MITEZOShipRefitTransition");
        // The host survives scene loads, so the cached _instance stays valid across scenes.
        DontDestroyOnLoad(host);
        _instance = host.AddComponent<ShipRefitTransition>();
        _instance.BuildUi();
    }

    private void BuildUi()
    {
        var canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sorting order puts the overlay above other overlay canvases with lower orders.
        canvas.sortingOrder = 32000;

        var scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);

        // The raycaster lets the full-screen panel block input while blocksRaycasts is on; at
        // alpha 0 the group stops blocking, so the hidden overlay never swallows clicks.
        gameObject.AddComponent<GraphicRaycaster>();
        _group = gameObject.AddComponent<CanvasGroup>();
        _group.alpha = 0f;
        _group.blocksRaycasts = false;
        _group.interactable = false;

        // The panel Image sits on the root and stretches across the whole canvas through zero
        // offsets and 0–1 anchors.
        var panel = gameObject.AddComponent<Image>();
        panel.color = Color.black;
        var rect = panel.rectTransform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;

        _title = CreateText(transform, "Title", 42f, FontStyles.UpperCase, new Vector2(0.5f, 0.5f), new Vector2(0f, 36f));
        _subtitle = CreateText(transform, "Subtitle", 23f, FontStyles.Normal, new Vector2(0.5f, 0.5f), new Vector2(0f, -12f));
    }

    private static TextMeshProUGUI CreateText(Transform parent, string name, float size,
        FontStyles style, Vector2 anchor, Vector2 anchoredPosition)
    {
        var textObject = new GameObject(name, typeof(RectTransform));
        textObject.transform.SetParent(parent, false);
        var rect = textObject.GetComponent<RectTransform>();
        rect.anchorMin = anchor;
        rect.anchorMax = anchor;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = anchoredPosition;
        // The size is in canvas units at the 1920×1080 reference resolution and is scaled with the
        // screen.
        rect.sizeDelta = new Vector2(900f, 80f);

        var text = textObject.AddComponent<TextMeshProUGUI>();
        text.alignment = TextAlignmentOptions.Center;
        text.color = new Color(0.96f, 0.98f, 1f, 1f);
        text.fontSize = size;
        text.fontStyle = style;
        text.raycastTarget = false;
        // Borrows the HUD clock's font when the HUD exists; otherwise the text keeps the
        // TextMeshPro default font.
        if (HUDManager.Instance != null && HUDManager.Instance.clockNumber != null &&
            HUDManager.Instance.clockNumber.font != null)
        {
            text.font = HUDManager.Instance.clockNumber.font;
        }

        return text;
    }

    /// <summary>
    /// With the fixed waits, the overlay takes at least 0.55 + 0.25 + 0.35 + 0.8 = 1.95 seconds,
    /// plus the operation time. A null operation adds 1.25 seconds, for about 3.2 seconds in all.
    /// </summary>
    private IEnumerator Run(ShipLayoutType layout, Func<IEnumerator> refitOperation)
    {
        _running = true;
        _group.blocksRaycasts = true;
        _group.interactable = true;
        _title.text = "SHIP REFIT";
        _subtitle.text = GetSubtitle(layout);

        yield return FadeTo(1f, 0.55f);
        yield return new WaitForSecondsRealtime(0.25f);
        yield return RunRefitOperation(refitOperation);
        yield return new WaitForSecondsRealtime(0.35f);
        yield return FadeTo(0f, 0.8f);
        _group.blocksRaycasts = false;
        _group.interactable = false;
        _running = false;
    }

    /// <summary>
    /// The enumerator is stepped by hand because a yield cannot sit inside a try block that has a
    /// catch. Each MoveNext is guarded on its own, and every value the operation yields is passed
    /// on to Unity unchanged.
    /// </summary>
    private static IEnumerator RunRefitOperation(Func<IEnumerator> refitOperation)
    {
        if (refitOperation == null)
        {
            // Keep the overlay up for a moment even when there is no operation to run.
            yield return new WaitForSecondsRealtime(1.25f);
            yield break;
        }

        IEnumerator operation = null;
        try
        {
            operation = refitOperation();
        }
        catch (Exception ex)
        {
            ShipLayoutBootstrap.Log?.LogError($"[ShipRefit] Failed to start refit operation: {ex.Message}");
            ShipLayoutBootstrap.Log?.LogError(ex.StackTrace);
        }

        // A factory that throws or returns null ends the step at once, and Run goes straight on to
        // the closing hold and fade-out.
        if (operation == null)
        {
            yield break;
        }

        while (true)
        {
            var hasNext = false;
            object current = null;
            try
            {
                hasNext = operation.MoveNext();
                if (hasNext)
                {
                    current = operation.Current;
                }
            }
            catch (Exception ex)
            {
                ShipLayoutBootstrap.Log?.LogError($"[ShipRefit] Refit operation failed: {ex.Message}");
                ShipLayoutBootstrap.Log?.LogError(ex.StackTrace);
                yield break;
            }

            if (hasNext)
            {
                yield return current;
                continue;
            }

            yield break;
        }
    }
    /// <summary>
    /// Starts from the current alpha, so a fade continues smoothly from wherever the last one
    /// stopped. For example, going from 0 to 1 over 0.55 s gives an alpha of about 0.5 after 0.275
    /// s.
    /// </summary>
    private IEnumerator FadeTo(float target, float seconds)
    {
        var start = _group.alpha;
        var elapsed = 0f;
        // The 0.01 s floor keeps the division below from using a zero duration.
        seconds = Mathf.Max(0.01f, seconds);
        while (elapsed < seconds)
        {
            elapsed += Time.unscaledDeltaTime;
            var t = Mathf.Clamp01(elapsed / seconds);
            _group.alpha = Mathf.Lerp(start, target, t);
            yield return null;
        }

        // Snaps to the exact target, because the last frame's interpolation can stop just short of
        // it.
        _group.alpha = target;
    }

    /// <summary>
    /// Any layout value not listed here gets the generic subtitle.
    /// </summary>
    private static string GetSubtitle(ShipLayoutType layout) => layout switch
    {
        ShipLayoutType.Wider => "Installing wider hull module",
        ShipLayoutType.TwoStory => "Installing second deck module",
        ShipLayoutType.WiderAndTwoStory => "Installing wider hull and second deck modules",
        _ => "Preparing structural module",
    };
}
