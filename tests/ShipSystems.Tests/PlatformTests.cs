using BepInEx.Bootstrap;
using TelviVia.ShipSystems;
using UnityEngine;
using Xunit;
using ZENRIRIXCore.Lifecycle;

namespace ShipSystems.Tests;

public class PlatformTests
{
    [Fact]
    public void J1_AwakeAnnouncesTheModuleAndKeepsAPersistentHost()
    {
        var game = Session.Game;
        Assert.True(Chainloader.PluginInfos.ContainsKey(ShipSystemsPlugin.Guid));
        Assert.NotNull(GameObject.Find(ShipSystemsPlugin.HostObjectName));
        Assert.Equal(0, StandInLoop.ExceptionCount);
    }
}
