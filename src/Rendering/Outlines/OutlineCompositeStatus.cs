namespace TelviVia.ShipSystems.Rendering.Outlines;

internal enum OutlineCompositeStatus
{
    // Composite has not run since the effect was attached.
    NotRun,
    // No view texture was given, or not the one the camera renders, so nothing was drawn.
    NoView,
    // The view was passed through untouched because no renderer is targeted.
    NoTargets,
    // The targeted renderers were outlined into the view.
    Composited
}
