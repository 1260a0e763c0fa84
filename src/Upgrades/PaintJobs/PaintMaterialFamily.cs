/*
 * Names three paint material families, with None at -1, so default(PaintMaterialFamily) is Vinyl.
 */
namespace TelviVia.ShipSystems.Upgrades.PaintJobs;

internal enum PaintMaterialFamily
{
    None = -1,
    Vinyl,
    Metal,
    Grate
}
