// Job test of the Flashlight Shelf (J28): bought through the controller's purchase path, its rack (from the
// placeholder of its sidecar bundle) is filled, lit and refilled by the host.
using System;
using System.Linq;
using ShipSystems.Example;
using TelviVia.ShipSystems.Layout;
using UnityEngine;
using Xunit;

namespace ShipSystems.Tests;

public class FlashlightShelfTests : IDisposable
{
    // Each test starts from a fresh run of the shared session (xunit makes a new instance per test).
    public FlashlightShelfTests() => Session.Fresh();

    private static StandInGame Game => Session.Game;

    // Leaves the shared session as it found it: no refits owned, the starting credits.
    public void Dispose()
    {
        Game.GameNetwork.ResetSavedGameValues();
        Game.Terminal.groupCredits = 1000;
        Game.Step(3);
    }

    [Fact]
    public void J28_TheBoughtShelfRacksFourFlashlightsLampsTheFilledSlotsAndATripReplacesADroppedOne()
    {
        Assert.Equal(ShipUpgradePurchaseResult.Success, ShipCommandController.Instance.TryPurchaseUpgradeFromTerminal(
            ShipUpgradeId.FlashlightShelf, 1, Game.Terminal, out int cost));
        Game.Step(3);
        Assert.Equal(200, cost);
        Transform rack = Game.Ship.Find("flashlightshelf(Clone)");
        Renderer[] lamps = Enumerable.Range(0, 4).Select(i => rack.Find("Light" + i).GetComponent<Renderer>()).ToArray();
        FlashlightItem[] racked = Enumerable.Range(0, 4).Select(i => At(rack.Find("Slot" + i))).ToArray();
        Assert.All(racked, Assert.NotNull);
        Assert.All(lamps, lamp => Assert.True(lamp.enabled));

        // A player takes the second one: its lamp goes off. He drops it on the moon and the ship comes back
        // to orbit without it: the host racks a new one in its slot.
        FlashlightItem taken = racked[1];
        taken.isHeld = true;
        taken.playerHeldBy = Game.Player;
        Game.Step(2);
        Assert.Equal(new[] { true, false, true, true }, lamps.Select(lamp => lamp.enabled));

        Game.Land();
        taken.isHeld = false;
        taken.playerHeldBy = null;
        taken.transform.SetParent(null, true);
        taken.transform.position = new Vector3(0f, 0f, 60f);
        Game.Leave();
        Game.Step(2);

        Assert.True(taken == null);
        FlashlightItem refill = At(rack.Find("Slot1"));
        Assert.NotNull(refill);
        Assert.Equal(new[] { racked[0], racked[2], racked[3] }, new[] { 0, 2, 3 }.Select(i => At(rack.Find("Slot" + i))));
        Assert.All(lamps, lamp => Assert.True(lamp.enabled));
    }

    // The spawned flashlight lying in a socket, if any.
    private static FlashlightItem At(Transform socket) =>
        UnityEngine.Object.FindObjectsOfType<FlashlightItem>().SingleOrDefault(item =>
            item.NetworkObject.IsSpawned && (item.transform.position - socket.position).sqrMagnitude < 0.001f);
}
