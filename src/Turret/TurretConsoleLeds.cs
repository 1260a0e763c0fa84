/*
 * Three console status lights held in a small value type. Bits packs them as a mask with Ready =
 * 1, Cooldown = 2 and Fault = 4, so Ready plus Fault gives 5.
 */
namespace TelviVia.ShipSystems.Turret
{
    using BepInEx.Bootstrap;
    using Unity.Netcode;
    using UnityEngine;

    internal readonly struct TurretConsoleLeds
    {
        internal readonly bool Ready;
        internal readonly bool Cooldown;
        internal readonly bool Fault;

        internal TurretConsoleLeds(bool ready, bool cooldown, bool fault)
        {
            this.Ready = ready;
            this.Cooldown = cooldown;
            this.Fault = fault;
        }

        internal int Bits { get { return (this.Ready ? 1 : 0) | (this.Cooldown ? 2 : 0) | (this.Fault ? 4 : 0); } }
    }
}
