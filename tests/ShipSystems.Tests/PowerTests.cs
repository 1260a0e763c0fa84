// Explore (temporary).
using System;
using System.Reflection;
using TelviVia.ShipSystems.Layout;
using TelviVia.ShipSystems.Power;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace ShipSystems.Tests;

public class PowerTests
{
    private readonly ITestOutputHelper _out;
    public PowerTests(ITestOutputHelper o) { _out = o; }

    private static object F(object o, string name) =>
        o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).GetValue(o);

    [Fact]
    public void Explore()
    {
        var game = Session.Game;
        game.Step(120);
        var c = ShipSystemsController.Instance;
        _out.WriteLine("ctrl " + (c != null));
        var st = (ExternalBatteryStation)F(c, "_batteryStation");
        _out.WriteLine("station " + (st != null) + " building " + st?.IsBuilding + " furniture " + st?.IsFurnitureReady + " dmg " + st?.DamageAvailable);
        _out.WriteLine("online " + ShipSystemsApi.IsShipPowerOnline() + " broken " + ShipSystemsApi.IsBatteryBroken() + " exc " + StandInLoop.ExceptionCount);
        _out.WriteLine("systemsEnabled " + F(c, "_systemsEnabled"));
    }
}
