namespace TelviVia.Core;

internal enum SpecialMoonReason
{
    None,
    // spawnEnemiesAndScrap is off.
    NoEnemiesOrScrap,
    // It lists interiors, but every one has rarity 0, so none can generate.
    NoInterior,
    // A scrap drop-off desk was seen there while the ship was landed.
    DropOffDesk,
    // Named in the Special Moons setting.
    Named,
    // Excluded with "-name"; this beats every other reason.
    Excluded
}
