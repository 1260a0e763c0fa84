namespace TelviVia.ShipSystems.Upgrades.ShipCameras;

/// <summary>Scene operations the ship cameras need.
/// <c>prop</c> is whatever <see cref="CreateProp"/> returned; the implementation casts.</summary>
internal interface IShipCameraScene
{
    /// <summary>
    /// The returned prop is passed back as-is to the other calls.
    /// </summary>
    object CreateProp(object parent, int mountIndex);

    /// <summary>
    /// Returns false when the prop could not be registered under the label.
    /// </summary>
    bool Register(object prop, string label);
    void Unregister(object prop);
    void Destroy(object prop);
}
