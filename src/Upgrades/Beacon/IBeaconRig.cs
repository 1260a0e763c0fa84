/*
 * Describes a beacon with indexed lamps whose range and intensity are read per lamp and set
 * together, plus a yaw in degrees.
 */
namespace TelviVia.ShipSystems.Upgrades.Beacon;

internal interface IBeaconRig
{
    bool IsValid { get; }
    bool IsShown { get; }
    int LampCount { get; }
    float GetRange(int lamp);
    float GetIntensity(int lamp);
    void SetLamp(int lamp, float range, float intensity);
    void SetYaw(float degrees);
}
