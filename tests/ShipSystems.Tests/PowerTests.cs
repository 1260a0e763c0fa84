// Ship power and the exterior battery, driven through the shared hosted session, and the
// pure rules they rest on.
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using ShipSystems.Example;
using TelviVia.Bootstrap;
using TelviVia.ShipSystems.Layout;
using TelviVia.ShipSystems.Power;
using TelviVia.ShipSystems.Rendering;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace ShipSystems.Tests;

/// <summary>
/// Runs ship power and exterior battery behaviour through the shared session: landing, breaking,
/// repair, build mode, monitor warnings and the surge guard. It also checks the pure pose, damage,
/// noise and eligibility rules with table data. Config values a test changes are saved first and
/// put back in finally, because the session carries over into the next test.
/// </summary>
public class PowerTests
{
    // Each test starts from a fresh run of the shared session (xunit makes a new instance per test).
    public PowerTests() => Session.Fresh();

    /// <summary>
    /// Public is included with NonPublic, so the reflection lookups below find a field however it
    /// is declared. Instance is the only scope flag, so static fields are never found with these
    /// flags.
    /// </summary>
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    /// <summary>
    /// This is read on every access, so a test always gets the controller of the current session
    /// run rather than one cached from an earlier run.
    /// </summary>
    private static ShipSystemsController Controller => ShipSystemsController.Instance;

    /// <summary>
    /// The station is likewise fetched through the current controller each time.
    /// </summary>
    private static ExternalBatteryStation Station => Controller.ExteriorBatteryStation;

    // ---- Jobs ------------------------------------------------------------------------------------------------

    [Fact]
    public void BrokenBatteryTakesPowerOfflineAndLocksTerminalAndLever()
    {
        // The test starts landed, with power on and no hits counted.
        StandInGame game = FreshLanding();
        try
        {
            // The battery is broken directly by the controller, with a reason label. The 60 steps
            // that follow let the outage reach the doors, the terminal and the lever before they
            // are checked.
            Controller.BreakBattery("test");
            game.Step(60);

            Assert.False(ShipSystemsApi.IsShipPowerOnline());
            // With power offline the hangar doors are expected to stay open, not closed.
            Assert.False(game.Round.hangarDoorsClosed);

            // Trying to use the terminal must fail: terminalInUse stays false.
            game.Terminal.BeginUsingTerminal();
            Assert.False(game.Terminal.terminalInUse);

            // Leave pulls the lever, but the ship stays landed (inShipPhase false) and the HUD tip
            // header reads "SHIP LOCKED".
            game.Leave();
            Assert.False(game.Round.inShipPhase);
            Assert.Equal("SHIP LOCKED", game.Hud.lastTipHeader);
        }
        finally
        {
            // Power is restored in finally so that a failed assertion cannot leave the shared
            // session offline for the tests that follow.
            RestorePower();
        }
    }

    /// <summary>
    /// Each row gives the number of hits a weapon needs to break the battery. The loop below counts
    /// hits until the break and stops at 10, so a battery that never breaks fails the count instead
    /// of hanging the test.
    /// </summary>
    [Theory]
    [InlineData("shotgun", 2)]
    [InlineData("landmine", 1)]
    [InlineData("shovel", 6)]
    public void HitsThroughTheGameBreakTheBattery(string weapon, int hitsToBreak)
    {
        StandInGame game = FreshLanding();
        PlayerControllerB player = game.Player;
        // The body and camera positions are saved so finally can put the player back inside.
        Vector3 oldPosition = player.transform.position;
        Vector3 oldCamera = player.gameplayCamera.transform.position;
        // The shotgun is built on its own object with a NetworkObject beside it, so finally can
        // destroy it.
        var gun = new GameObject("Shotgun");
        gun.AddComponent<NetworkObject>();
        ShotgunItem shotgun = gun.AddComponent<ShotgunItem>();
        try
        {
            // The stand point is 1.5 m out from the socket along the mount's outward direction,
            // which puts the player in front of the battery and outside the hull.
            Controller.TryGetBatterySocketPosition(out Vector3 socket);
            Vector3 stand = socket + BatteryHullMount.MountOutward(Station.RootTransform.rotation) * 1.5f;
            StandOutside(player, stand);
            Hold(player, shotgun);
            // The damage receiver is searched for with inactive children included. Only the shovel
            // branch uses it, calling Hit directly for one point per swing.
            BatteryDamageReceiver receiver = Station.RootTransform.GetComponentInChildren<BatteryDamageReceiver>(true);

            int hits = 0;
            // The cap of 10 is above the largest expected count (6).
            while (!ShipSystemsApi.IsBatteryBroken() && hits < 10)
            {
                // Shotgun: fires from the stand toward the socket. Landmine: a blast centred on
                // the socket itself. Any other row falls to the last branch, a one-point melee
                // hit.
                if (weapon == "shotgun")
                    shotgun.ShootGun(stand, (socket - stand).normalized);
                else if (weapon == "landmine")
                    Landmine.SpawnExplosion(socket, true, 5.7f, 6f, 50);
                else
                    receiver.Hit(1, socket - stand, player, true, 1);
                // Five steps after each hit let it resolve before the loop checks for a break
                // again.
                hits++;
                game.Step(5);
            }

            // The exact count is asserted. A shovel row therefore means exactly six one-point
            // hits, and a landmine row means the first blast breaks the battery.
            Assert.Equal(hitsToBreak, hits);
            Assert.True(ShipSystemsApi.IsBatteryBroken());
        }
        finally
        {
            // Clean-up order: empty the hand, destroy the gun, move the player back inside, then
            // restore power.
            Hold(player, null);
            Object.Destroy(gun);
            StandInside(player, oldPosition, oldCamera);
            RestorePower();
        }
    }

    /// <summary>
    /// The same blast is placed 2 m behind and 2 m in front of the mount. With kill range 1 and
    /// non-lethal damage 60, the front blast is outside the kill range and scores ceil(60 / 20) = 3
    /// hits, the same scaling the damage-rule rows check.
    /// </summary>
    [Fact]
    public void ABlastBehindTheHullDoesNoDamage()
    {
        FreshLanding();
        Controller.TryGetBatterySocketPosition(out Vector3 socket);
        Vector3 outward = BatteryHullMount.MountOutward(Station.RootTransform.rotation);
        try
        {
            // A point behind the mount counts as hull cover (see ShipHullIsCover), so the hit
            // count stays 0.
            Landmine.SpawnExplosion(socket - outward * 2f, true, 1f, 6f, 60);
            Assert.Equal(0, SabotageHits());

            Landmine.SpawnExplosion(socket + outward * 2f, true, 1f, 6f, 60);
            Assert.Equal(3, SabotageHits());
        }
        finally
        {
            // The counters are cleared so the 3 hits do not carry into the next test's break
            // count.
            ForgetHits();
        }
    }

    // A monster spawned on the moon walks to the battery's stand and strikes it until it breaks: a Masked that
    // rolls the battery (Sabotage Chance Percent = 100), or a dog that rolled normal targeting but hears a
    // player's voice near the ship.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AMonsterWalksToTheBatteryAndBreaksItByContact(bool drawnByVoice)
    {
        // The sabotage chance is saved and then set per row. 100 makes the Masked roll the battery
        // as its target. 0 stops the dog from being sent by targeting, so only the noise can draw
        // it.
        StandInGame game = FreshLanding();
        float chance = ShipSystemsBootstrap.BatterySabotageTargetChancePercent.Value;
        ShipSystemsBootstrap.BatterySabotageTargetChancePercent.Value = drawnByVoice ? 0f : 100f;
        try
        {
            // The monster spawns at the first outdoor AI node.
            Vector3 node = game.RoundManager.outsideAINodes[0].transform.position;
            EnemyAI enemy = drawnByVoice
                ? game.SpawnEnemy<MouthDogAI>("MouthDog", node)
                : game.SpawnEnemy<MaskedPlayerEnemy>("Masked", node);
            // Sixty steps let the monster settle before any noise is made.
            game.Step(60);
            // The noise is made 60% of the way from the node to the ship, with range 30 and
            // loudness 0.8. That is loud enough that halving it would still be far above the quiet
            // rows in the dog hearing test.
            if (drawnByVoice)
                game.RoundManager.PlayAudibleNoise(Vector3.Lerp(node, game.Ship.position, 0.6f), 30f, 0.8f, 0, false, 75);
            // The loop allows up to 1500 frames for the walk and the strikes, and ends early once
            // the battery is broken.
            for (int i = 0; i < 1500 && !ShipSystemsApi.IsBatteryBroken(); i++)
                game.Step();

            Assert.True(ShipSystemsApi.IsBatteryBroken());
            Controller.TryGetBatterySocketPosition(out Vector3 socket);
            // The monster must end within 3 m of the socket. This shows the break came from
            // contact at the battery's stand.
            Assert.InRange(Vector3.Distance(enemy.transform.position, socket), 0f, 3f);
        }
        finally
        {
            // The chance is restored, the landing is ended with the monster still out, and power
            // is brought back.
            ShipSystemsBootstrap.BatterySabotageTargetChancePercent.Value = chance;
            game.Leave();
            RestorePower();
        }
    }

    [Fact]
    public void FirstBreakIsRepairedByHandLaterBreaksNeedTheApparatus()
    {
        // The player's position is saved, and an apparatus item is built on its own networked
        // object.
        StandInGame game = FreshLanding();
        PlayerControllerB player = game.Player;
        Vector3 oldPosition = player.transform.position;
        Vector3 oldCamera = player.gameplayCamera.transform.position;
        var apparatus = new GameObject("LungApparatus");
        apparatus.AddComponent<NetworkObject>();
        LungProp lung = apparatus.AddComponent<LungProp>();
        try
        {
            Controller.TryGetBatterySocketPosition(out Vector3 socket);
            StandOutside(player, socket + BatteryHullMount.MountOutward(Station.RootTransform.rotation) * 1.5f);
            // The trigger is the station's own socket trigger, found by SocketTrigger.
            InteractTrigger trigger = SocketTrigger();

            // After the first break, interacting with empty hands repairs the battery and power
            // comes back online.
            Controller.BreakBattery("first");
            game.Step(60);
            trigger.Interact(player.transform);
            Assert.True(ShipSystemsApi.IsShipPowerOnline());

            // After the second break, the same empty-handed interaction no longer helps.
            Controller.BreakBattery("second");
            game.Step(60);
            trigger.Interact(player.transform);
            Assert.False(ShipSystemsApi.IsShipPowerOnline());

            // Holding the apparatus, the interaction docks it. Power returns and the held slot is
            // left empty, so the item is used up.
            Hold(player, lung);
            game.Step(5);
            trigger.Interact(player.transform);
            game.Step(2);
            Assert.True(ShipSystemsApi.IsShipPowerOnline());
            Assert.Null(player.ItemSlots[player.currentItemSlot]);
        }
        finally
        {
            Hold(player, null);
            // The Unity null check skips the destroy if the apparatus object is already gone.
            if (apparatus != null) Object.Destroy(apparatus);
            StandInside(player, oldPosition, oldCamera);
            RestorePower();
        }
    }

    [Fact]
    public void BuildModeMovesTheBatteryAlongTheHullAndRefusesTheRoom()
    {
        // The home pose, the outward direction and the configured distance cap are saved before
        // build mode is touched, so finally can restore all three.
        StandInGame game = FreshLanding();
        PlayerControllerB player = game.Player;
        Vector3 oldPosition = player.transform.position;
        Vector3 oldCamera = player.gameplayCamera.transform.position;
        ShipBuildModeManager manager = ShipBuildModeManager.Instance;
        Assert.True(BatteryFurnitureRegistry.TryGetActiveAnchor(out BatteryFurnitureAnchor anchor));
        Vector3 home = Station.RootTransform.position;
        Vector3 euler = Station.RootTransform.eulerAngles;
        Vector3 outward = BatteryHullMount.MountOutward(Station.RootTransform.rotation);
        float cap = ShipSystemsBootstrap.BatteryMaxPlacementDistance.Value;
        try
        {
            // Build mode opens from outside only while the player looks at the battery.
            Vector3 stand = home + outward;
            // The player stands 1 m out from the battery. Looking further outward, EnterBuildMode
            // refuses. Looking back at the battery, it opens.
            StandOutside(player, stand);
            Aim(game, stand + outward);
            manager.EnterBuildMode();
            Assert.False(manager.InBuildMode);
            Aim(game, home);
            manager.EnterBuildMode();
            Assert.True(manager.InBuildMode);

            // The ghost follows the aim: green 3 m along the hull, red there once the cap is 2 m and red on the room's
            // floor. A confirm on red places nothing; a confirm on green moves the battery.
            Vector3 along = home + new Vector3(3f, 0f, 0f) - outward;
            // The aim point is 3 m along the hull in +x and 1 m in from the mount's face. With the
            // normal cap the ghost shows green.
            Aim(game, along);
            Assert.Same(manager.ghostObjectGreen, manager.ghostObjectRenderer.sharedMaterial);
            // Lowering the cap to 2 m turns the same ghost red, because 3 m is beyond 2 m. This
            // matches the OutOfRange rule row below.
            ShipSystemsBootstrap.BatteryMaxPlacementDistance.Value = 2f;
            game.Step(2);
            Assert.Same(manager.ghostObjectRed, manager.ghostObjectRenderer.sharedMaterial);
            // Confirming on red must place nothing. The cap is then restored so that the next red
            // comes from the pose alone.
            manager.ConfirmBuildMode();
            ShipSystemsBootstrap.BatteryMaxPlacementDistance.Value = cap;
            // Aiming 4 m up and outward from the stand gives a second pose that must show red.
            Aim(game, stand + new Vector3(0f, 4f, 0f) + outward);
            Assert.Same(manager.ghostObjectRed, manager.ghostObjectRenderer.sharedMaterial);
            manager.ConfirmBuildMode();
            // After both red confirms and 30 steps, the battery is still within 1 cm of home.
            game.Step(30);
            Assert.True(Vector3.Distance(home, Station.RootTransform.position) < 0.01f);

            // Back on the green pose, the ghost's position is read before confirming. The battery
            // must land there, build mode must close, and the new spot must be about 3 m from home
            // (2.5 to 3.5 m).
            Aim(game, along);
            Vector3 ghost = manager.ghostObject.position;
            manager.ConfirmBuildMode();
            game.Step(30);
            Assert.False(manager.InBuildMode);
            Assert.True(Vector3.Distance(ghost, Station.RootTransform.position) < 0.01f);
            Assert.InRange(Vector3.Distance(home, ghost), 2.5f, 3.5f);

            // A pose in the room that reaches the manager anyway (a client's placement) is refused there too.
            manager.PlaceShipObject(game.Round.shipInnerRoomBounds.bounds.center, euler, anchor.Placeable);
            // A placement inside the room, sent straight to the manager, leaves the battery at the
            // ghost spot.
            game.Step(30);
            Assert.True(Vector3.Distance(ghost, Station.RootTransform.position) < 0.01f);
        }
        finally
        {
            // Clean-up restores the cap, cancels build mode, puts the battery back at home (flag
            // false), resets the camera rotation and moves the player inside.
            ShipSystemsBootstrap.BatteryMaxPlacementDistance.Value = cap;
            manager.CancelBuildMode();
            manager.PlaceShipObject(home, euler, anchor.Placeable, false);
            game.Step(30);
            player.gameplayCamera.transform.rotation = Quaternion.identity;
            StandInside(player, oldPosition, oldCamera);
            game.Step(2);
        }
    }

    // The player turns the camera toward a point and a few frames pass.
    private static void Aim(StandInGame game, Vector3 target)
    {
        // The camera is turned to face the target from its current position. Two steps then let
        // build mode re-evaluate the ghost against the new aim.
        Transform eye = game.Player.gameplayCamera.transform;
        eye.rotation = Quaternion.LookRotation(target - eye.position);
        game.Step(2);
    }

    [Fact]
    public void CriticalHitFlashesTheWarningOnTheShipMonitors()
    {
        // The monitor wall's first mesh renderer is the screen whose property block is inspected.
        StandInGame game = FreshLanding();
        MeshRenderer screen = game.Ship.Find("ShipModels2b/MonitorWall").GetComponentInChildren<MeshRenderer>();
        try
        {
            Controller.TryGetBatterySocketPosition(out Vector3 socket);
            // This is the same 2 m front blast as in the cover test: 3 hits, short of a break.
            Vector3 blast = socket + BatteryHullMount.MountOutward(Station.RootTransform.rotation) * 2f;
            Landmine.SpawnExplosion(blast, true, 1f, 6f, 60);
            game.Step(2);

            // The battery must stay intact, yet the private warnings object on the controller must
            // hold a message containing "BATTERY CRITICAL".
            Assert.False(ShipSystemsApi.IsBatteryBroken());
            // The nested _message field is read from the warnings object's runtime type, because
            // the field type is only known through reflection.
            object warnings = typeof(ShipSystemsController).GetField("_batteryWarnings", Private).GetValue(Controller);
            Assert.Contains("BATTERY CRITICAL", (string)warnings.GetType().GetField("_message", Private).GetValue(warnings));
            var block = new MaterialPropertyBlock();
            // During the flash, slot 0 of the screen carries a _MainTex override in its property
            // block.
            screen.GetPropertyBlock(block, 0);
            Assert.NotNull(block.GetTexture("_MainTex"));

            // Sixty steps later the override is gone and the property block is empty again.
            game.Step(60);
            screen.GetPropertyBlock(block, 0);
            Assert.True(block.isEmpty);
        }
        finally
        {
            // Clean-up steps past the flash even if an assertion failed, then clears the hits.
            game.Step(60);
            ForgetHits();
        }
    }

    [Fact]
    public void MonitorSlotRelease_LeavesALaterOwnersTextureOnScreen()
    {
        // A bare renderer with one shaderless material gives both owners the same slot 0 to share.
        MeshRenderer screen = new GameObject("MonitorScreen").AddComponent<MeshRenderer>();
        screen.sharedMaterials = new[] { new Material((Shader)null) { name = "ScreenMat" } };
        // Each owner gets its own token from NextOwnerToken, so the block can tell which owner set
        // the current texture.
        var first = new GeneralImprovementsMonitorPropertyBlock(screen, 0, GeneralImprovementsMonitorPropertyBlock.NextOwnerToken());
        var second = new GeneralImprovementsMonitorPropertyBlock(screen, 0, GeneralImprovementsMonitorPropertyBlock.NextOwnerToken());
        var fuel = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        var block = new MaterialPropertyBlock();
        try
        {
            // The first owner applies a texture, then the second overwrites it with scale (1, 0.5)
            // and offset (0, 0.5).
            first.Apply(new Texture2D(2, 2, TextureFormat.RGBA32, false), Vector2.one, Vector2.zero);
            second.Apply(fuel, new Vector2(1f, 0.5f), new Vector2(0f, 0.5f));
            // Releasing the earlier owner must keep the later texture. _MainTex_ST packs tiling
            // then offset, so it reads (1, 0.5, 0, 0.5).
            first.Release();
            screen.GetPropertyBlock(block, 0);
            Assert.Same(fuel, block.GetTexture("_MainTex"));
            Assert.Equal(new Vector4(1f, 0.5f, 0f, 0.5f), block.GetVector("_MainTex_ST"));

            // Once the current owner also releases, the block is cleared.
            second.Release();
            screen.GetPropertyBlock(block, 0);
            Assert.True(block.isEmpty);
        }
        finally
        {
            Object.Destroy(screen.gameObject);
        }
    }

    [Fact]
    public void SurgeGuardKillsTheMonsterWhoseBlowWouldBreakTheBattery()
    {
        // The chance is forced to 100 and the SurgeGuard upgrade is granted before landing, so the
        // Masked goes for the battery while the guard is active.
        float chance = ShipSystemsBootstrap.BatterySabotageTargetChancePercent.Value;
        ShipSystemsBootstrap.BatterySabotageTargetChancePercent.Value = 100f;
        Assert.Equal(ShipUpgradeGrantResult.Granted, ShipSystemsApi.ServerGrantUpgrade("SurgeGuard"));
        StandInGame game = FreshLanding();
        try
        {
            MaskedPlayerEnemy masked = game.SpawnEnemy<MaskedPlayerEnemy>("Masked", game.RoundManager.outsideAINodes[0].transform.position);
            // The loop waits up to 1500 frames for the Masked to die. It must die with the battery
            // still intact, which means the guard acted before the breaking blow.
            for (int i = 0; i < 1500 && !masked.isEnemyDead; i++)
                game.Step();

            Assert.True(masked.isEnemyDead);
            Assert.False(ShipSystemsApi.IsBatteryBroken());
        }
        finally
        {
            ShipSystemsBootstrap.BatterySabotageTargetChancePercent.Value = chance;
            game.Leave();
            ForgetHits();
        }
    }

    [Fact]
    public void DebugApiEditsTheBatteryPoseOnlyWithTheDevTool()
    {
        StandInGame game = FreshLanding();
        Vector3 scale = Station.RootTransform.localScale;
        try
        {
            // With the dev tool off, StartPlacement only sets the off status returned by
            // GetStatus.
            ShipSystemsBootstrap.BatteryPlacementDevTool.Value = false;
            ShipBatteryDebugApi.StartPlacement("Vanilla");
            Assert.Equal(ExternalBatteryStation.PlacementDevToolOffStatus, ShipBatteryDebugApi.GetStatus());

            // With the dev tool on, a scale of 1.1 is applied to the root's local scale, checked
            // on x to three decimals.
            ShipSystemsBootstrap.BatteryPlacementDevTool.Value = true;
            ShipBatteryDebugApi.StartPlacement("Vanilla");
            ShipBatteryDebugApi.SetPlacementScale(1.1f);
            Assert.Contains("editing", ShipBatteryDebugApi.GetStatus());
            Assert.Equal(1.1f, Station.RootTransform.localScale.x, 3);

            // ClearPreview brings back the scale saved before the edit.
            ShipBatteryDebugApi.ClearPreview();
            Assert.Equal(scale, Station.RootTransform.localScale);
        }
        finally
        {
            // The preview is cleared and the dev tool turned off even after a failure, so later
            // tests start from the default battery pose.
            ShipBatteryDebugApi.ClearPreview();
            ShipSystemsBootstrap.BatteryPlacementDevTool.Value = false;
            game.Step(2);
        }
    }

    // ---- Rules -----------------------------------------------------------------------------------------------

    // Room 10 x 4 x 10 around the origin; the mount faces along its forward, so yaw 90 faces +x.
    [Theory]
    [InlineData(5.2f, 1f, 0f, 90f, 30f, (int)BatteryPoseVerdict.Valid)]        // on the +x wall facing out
    [InlineData(4.8f, 1f, 0f, 90f, 30f, (int)BatteryPoseVerdict.Valid)]        // just inside the wall facing out
    [InlineData(5.2f, 1f, 0f, -90f, 30f, (int)BatteryPoseVerdict.Interior)]    // same spot facing the room
    [InlineData(0f, 0f, 0f, 90f, 30f, (int)BatteryPoseVerdict.Interior)]       // deep inside
    [InlineData(8f, 1f, 0f, 90f, 30f, (int)BatteryPoseVerdict.OffHull)]        // beyond the hull reach
    [InlineData(5.2f, -3f, 0f, 90f, 30f, (int)BatteryPoseVerdict.OffHull)]     // below the floor
    [InlineData(5.2f, 1f, 4f, 90f, 2f, (int)BatteryPoseVerdict.OutOfRange)]    // valid shape, past the cap
    public void BatteryPoseIsJudgedAgainstTheRoomAndTheRange(float x, float y, float z, float yaw, float cap, int verdict)
    {
        // The bounds centred at the origin put the walls at x = ±5 and the floor at y = -2, so y =
        // -3 is below it. The third vector is the reference pose: the last row is 4 m from it
        // against a 2 m cap.
        var room = new Bounds(Vector3.zero, new Vector3(10f, 4f, 10f));
        Assert.Equal((BatteryPoseVerdict)verdict, BatteryFurniturePose.EvaluatePlacement(
            new Vector3(x, y, z), Quaternion.Euler(0f, yaw, 0f), new Vector3(5.2f, 1f, 0f), room, true, cap));
    }

    [Fact]
    public void BatteryPoseWithoutRoomBoundsIsKeptWhenMovedButNotValidated()
    {
        // With moved set and no room bounds, Resolve keeps the saved position and reports
        // NoRoomBounds instead of judging it. EvaluatePlacement gives the same verdict whatever
        // the cap.
        Vector3 saved = new Vector3(3f, 0f, 1f);
        BatteryPoseSource source = BatteryFurniturePose.Resolve(true, saved, Quaternion.identity, Vector3.one,
            Quaternion.identity, default, false, out Vector3 position, out _, out BatteryPoseVerdict verdict);
        Assert.Equal(BatteryPoseSource.Saved, source);
        Assert.Equal(BatteryPoseVerdict.NoRoomBounds, verdict);
        Assert.Equal(saved, position);
        Assert.Equal(BatteryPoseVerdict.NoRoomBounds,
            BatteryFurniturePose.EvaluatePlacement(saved, Quaternion.identity, saved, default, false, 30f));
    }

    [Theory]
    [InlineData(float.NaN, 30f)]
    [InlineData(float.PositiveInfinity, 30f)]
    [InlineData(0.5f, 2f)]
    [InlineData(100f, 60f)]
    [InlineData(12f, 12f)]
    public void BatteryPlacementDistanceIsClamped(float configured, float used)
    {
        // A non-finite setting falls back to 30 m. Finite values are clamped to 2 to 60 m: 0.5
        // becomes 2, 100 becomes 60, and 12 is kept.
        Assert.Equal(used, BatteryFurniturePose.ClampMaxDistance(configured));
    }

    [Theory]
    [InlineData(0.5f, 1f, 50, 100)] // inside the kill range
    [InlineData(3f, 1f, 0, 0)]      // no non-lethal damage
    [InlineData(3f, 1f, 35, 2)]     // ceil(35 / 20)
    [InlineData(3f, 1f, 500, 10)]   // capped
    [InlineData(3f, 1f, 1, 1)]
    public void ExplosionDamageFallsFromKillRangeToScaledDamage(float distance, float killRange, int nonLethal, int damage)
    {
        // Inside the kill range the damage is a flat 100. Outside it, the damage is ceil(nonLethal
        // / 20), capped at 10: 35 gives 2, 1 gives 1, 0 gives 0, and 500 would give 25 but is cut
        // to 10.
        Assert.Equal(damage, ExternalBatteryStation.ExplosionDamage(distance, killRange, nonLethal));
    }

    [Theory]
    [InlineData(true, -5f, 0f, 0f, true)]    // from inside the ship room
    [InlineData(false, 5f, 0f, 0f, false)]   // in front of the mount
    [InlineData(false, -5f, 0f, 0f, true)]   // behind the hull
    [InlineData(false, -1f, 2f, 0f, false)]  // steeply above, behind the face
    public void ShipHullCoversTheBatteryFromBlastsBehindIt(bool insideRoom, float x, float y, float z, bool covered)
    {
        // The mount sits at the origin facing +x. A blast from inside the ship room is always
        // covered. A blast 5 m in front is not, 5 m behind is. A point 1 m behind but 2 m up is
        // not covered, because it is steep enough to reach the face.
        Assert.Equal(covered, ExternalBatteryStation.ShipHullIsCover(insideRoom, new Vector3(x, y, z), Vector3.zero, Vector3.right));
    }

    // held: 0 none, 1 spare, 2 apparatus (the enum's order is not assumed; mapped below).
    [Theory]
    [InlineData(false, true, true, true, 2, true, (int)BatterySocketAction.None)]            // socket inactive
    [InlineData(true, true, true, false, 0, false, (int)BatterySocketAction.None)]           // dead player
    [InlineData(true, true, true, true, 2, false, (int)BatterySocketAction.TechnicianRepair)] // free repair beats the item
    [InlineData(true, true, false, true, 1, false, (int)BatterySocketAction.Dock)]
    [InlineData(true, true, false, true, 2, true, (int)BatterySocketAction.Dock)]             // item beats technician
    [InlineData(true, true, false, true, 0, true, (int)BatterySocketAction.TechnicianRepair)]
    [InlineData(true, true, false, true, 0, false, (int)BatterySocketAction.None)]
    [InlineData(true, false, false, true, 0, true, (int)BatterySocketAction.None)]            // offline, not broken
    public void BatterySocketOffersTheRightAction(bool active, bool broken, bool free, bool living, int held, bool technician, int action)
    {
        // The held code maps onto the enum here, so the rows do not depend on the enum's
        // numbering.
        BatterySocketHeldItem item = held == 1 ? BatterySocketHeldItem.Spare
            : held == 2 ? BatterySocketHeldItem.Apparatus : BatterySocketHeldItem.None;
        BatterySocketPrompt prompt = BatterySocketPrompt.Decide(active, broken, free, living, item, technician);
        Assert.Equal((BatterySocketAction)action, prompt.Action);
        // The prompt is interactable exactly when it offers an action.
        Assert.Equal(prompt.Action != BatterySocketAction.None, prompt.Interactable);
        // The entitlement check is true only with empty hands on an active, broken, non-free
        // socket and a living player. The technician flag itself is not an input.
        Assert.Equal(held == 0 && active && broken && !free && living,
            BatterySocketPrompt.NeedsTechnicianEntitlement(active, broken, free, living, item));
    }

    [Fact]
    public void BatteryNoiseGoesToTheNearestIdleOutdoorSaboteurThatHearsIt()
    {
        var noise = new BatteryNoiseEvent { Range = 20f, Loudness = 0.8f, InsideClosedShip = false };
        var listeners = new List<BatteryNoiseListener>
        {
            Listener(BatterySaboteurKind.Masked, 5f, outdoor: false),         // indoors
            Listener(BatterySaboteurKind.Masked, 6f, targeted: true),         // already sent
            Listener(BatterySaboteurKind.Hawk, 7f, chasing: true),            // busy with a player
            Listener(BatterySaboteurKind.None, 8f),                           // not a saboteur
            Listener(BatterySaboteurKind.Dog, 25f),                           // beyond the noise's own range
            Listener(BatterySaboteurKind.Masked, 12f),
            Listener(BatterySaboteurKind.Masked, 10f),
            Listener(BatterySaboteurKind.Masked, 10f),                        // tie: the earlier one stays
        };
        // The first five listeners are filtered out: indoors, already targeted, busy with a
        // player, not a saboteur, and 25 m against a 20 m noise. Of the three Masked left at 12,
        // 10 and 10, index 6 wins, because a tie keeps the earlier entry.
        Assert.Equal(6, BatteryNoiseTrigger.SelectTarget(listeners, noise, 30f));

        var muffled = new BatteryNoiseEvent { Range = 20f, Loudness = 0.6f, InsideClosedShip = true };
        // A quieter noise from inside the closed ship reaches nobody, and an empty list gives -1
        // as well.
        Assert.Equal(-1, BatteryNoiseTrigger.SelectTarget(listeners, muffled, 30f));
        Assert.Equal(-1, BatteryNoiseTrigger.SelectTarget(new List<BatteryNoiseListener>(), noise, 30f));
    }

    [Theory]
    [InlineData(10f, 0.3f, false, true)]
    [InlineData(10f, 0.3f, true, false)]     // occlusion halves the loudness below 0.25
    [InlineData(25f, 1f, false, false)]      // dogs use the noise's own range
    public void DogsHearByTheNoiseRangeAndLoudness(float distance, float loudness, bool occluded, bool hears)
    {
        // A dog at 10 m hears loudness 0.3. Occluded, that drops to 0.15 and it does not hear. At
        // 25 m it misses even a loudness of 1, because the noise's 20 m range applies rather than
        // the 30 m argument.
        var dog = Listener(BatterySaboteurKind.Dog, distance);
        dog.Occluded = occluded;
        var noise = new BatteryNoiseEvent { Range = 20f, Loudness = loudness };
        Assert.Equal(hears, BatteryNoiseTrigger.CanHear(in dog, in noise, 30f));
    }

    [Theory]
    [InlineData((int)BatterySaboteurKind.Dog, 2, false, true)]
    [InlineData((int)BatterySaboteurKind.Dog, 1, false, false)]
    [InlineData((int)BatterySaboteurKind.Hawk, 3, false, false)]
    [InlineData((int)BatterySaboteurKind.Hawk, 2, false, true)]
    [InlineData((int)BatterySaboteurKind.Masked, 1, false, false)]
    [InlineData((int)BatterySaboteurKind.Masked, 0, true, false)]
    [InlineData((int)BatterySaboteurKind.Masked, 1, true, true)]
    public void SaboteurBusyWithAPlayerDependsOnItsKindAndState(int kind, int state, bool reachable, bool busy)
    {
        // Dogs count as busy in state 2 but not 1, and hawks in state 2 but not 3. Masked need
        // both state 1 and a reachable player: state 1 unreachable is not busy, and neither is
        // state 0 reachable.
        Assert.Equal(busy, BatteryNoiseTrigger.HasReachablePlayerTarget((BatterySaboteurKind)kind, state, reachable));
    }

    [Fact]
    public void DoorNoiseFiresOncePerToggleAfterTheArmingGrace()
    {
        // The first argument is the door state, the second whether the landed window is open, the
        // third the time. The toggle at 2 s falls in the grace and is dropped. The toggle back at
        // 7 s fires once. The repeat at 8 s and anything outside the window do not. Re-entering
        // the window at 20 s only arms again.
        var watch = new BatteryDoorNoiseWatch();
        Assert.False(watch.Observe(false, true, 0f));   // arming only records
        Assert.False(watch.Observe(true, true, 2f));    // toggle inside the grace is swallowed
        Assert.False(watch.Observe(true, true, 6f));    // and does not fire later
        Assert.True(watch.Observe(false, true, 7f));
        Assert.False(watch.Observe(false, true, 8f));
        Assert.False(watch.Observe(true, false, 9f));   // outside the landed window nothing fires
        Assert.False(watch.Observe(false, true, 20f));  // re-arming records again
    }

    [Fact]
    public void NoiseCooldownAndSenderThrottleHoldEachSenderForItsWindow()
    {
        // Consume at 1 s for 20 s makes the cooldown ready at 21 s, not 20.9. Reset makes it ready
        // at once.
        var cooldown = new BatteryNoiseCooldown();
        Assert.True(cooldown.IsReady(0f));
        cooldown.Consume(1f, 20f);
        Assert.False(cooldown.IsReady(20.9f));
        Assert.True(cooldown.IsReady(21f));
        cooldown.Reset();
        Assert.True(cooldown.IsReady(0f));

        // Each sender has its own window: sender 2 is accepted at 1 s while sender 1 waits. Sender
        // 1's refusal at 10 s still lets it through at 20 s.
        var throttle = new BatteryNoiseSenderThrottle();
        Assert.True(throttle.TryAccept(1, 0f, 20f));
        Assert.True(throttle.TryAccept(2, 1f, 20f));
        Assert.False(throttle.TryAccept(1, 10f, 20f));
        Assert.True(throttle.TryAccept(1, 20f, 20f));   // a refusal did not extend the wait
    }

    [Theory]
    [InlineData("MaskedPlayerEnemy", "", "", (int)BatterySaboteurKind.Masked, true)]
    [InlineData("MouthDogAI", "", "", (int)BatterySaboteurKind.Dog, true)]
    [InlineData("BaboonBirdAI", "", "", (int)BatterySaboteurKind.Hawk, true)]
    [InlineData("maskedplayerenemy", "Blob", "", (int)BatterySaboteurKind.None, false)]  // type names are exact
    [InlineData("X", "Bundy the masked", "", (int)BatterySaboteurKind.Bundy, true)]       // names by substring, Bundy first
    [InlineData("Crawler", "Thumper", " spider , thumper ", (int)BatterySaboteurKind.None, true)] // configured extra
    [InlineData("Crawler", "Thumper", "spider,,", (int)BatterySaboteurKind.None, false)]
    public void BatteryAttackersAreKnownByTypeNameOrConfig(string type, string name, string extra, int kind, bool canAttack)
    {
        // The exact type name is tried first, and the enemy name by substring only if that gives
        // None. CanEverAttack also takes a comma list of extras, matched here after trimming and
        // regardless of case, with empty entries ignored.
        BatterySaboteurKind byType = BatteryAttackerEligibility.ClassifyTypeName(type);
        BatterySaboteurKind byName = BatteryAttackerEligibility.ClassifyEnemyName(name);
        Assert.Equal((BatterySaboteurKind)kind, byType != BatterySaboteurKind.None ? byType : byName);
        Assert.Equal(canAttack, BatteryAttackerEligibility.CanEverAttack(name, type, extra));
    }

    // ---- Host driving ----------------------------------------------------------------------------------------

    // A new landing with power on: the break budget, noise cooldowns and accumulated hits start over.
    private static StandInGame FreshLanding()
    {
        // Power is restored first. If the ship is already landed it leaves so that Land starts a
        // new landing. Thirty steps later the hit counters are cleared.
        StandInGame game = Session.Game;
        RestorePower();
        if (!game.Round.inShipPhase)
            game.Leave();
        game.Land();
        game.Step(30);
        ForgetHits();
        return game;
    }

    private static void RestorePower()
    {
        // Two steps let the restored power reach the session before the test goes on.
        Session.RestorePower();
        Session.Game.Step(2);
    }

    /// <summary>
    /// This reads the station's private hit counter, which breaks and warnings are based on.
    /// </summary>
    private static int SabotageHits() => (int)typeof(ExternalBatteryStation).GetField("_sabotageHits", Private).GetValue(Station);

    // Hits are forgotten by the station after 25 s; tests do not wait for it.
    private static void ForgetHits()
    {
        // The critical-announced flag is reset together with the count.
        typeof(ExternalBatteryStation).GetField("_sabotageHits", Private).SetValue(Station, 0);
        typeof(ExternalBatteryStation).GetField("_criticalAnnounced", Private).SetValue(Station, false);
    }

    private static InteractTrigger SocketTrigger()
    {
        // The search includes inactive children and returns the first trigger the station claims,
        // or null if it claims none.
        foreach (InteractTrigger trigger in Station.RootTransform.GetComponentsInChildren<InteractTrigger>(true))
            if (Station.OwnsInteractTrigger(trigger.transform))
                return trigger;
        return null;
    }

    private static void StandOutside(PlayerControllerB player, Vector3 position)
    {
        // The camera moves with the body, so aim and raycasts start from the new spot. The room
        // flag is cleared so the player counts as outside.
        player.isInHangarShipRoom = false;
        player.transform.position = position;
        player.gameplayCamera.transform.position = position;
    }

    private static void StandInside(PlayerControllerB player, Vector3 position, Vector3 camera)
    {
        // The reverse of StandOutside: the body and camera go back to the saved spots, and the
        // room flag is set again.
        player.transform.position = position;
        player.gameplayCamera.transform.position = camera;
        player.isInHangarShipRoom = true;
    }

    private static void Hold(PlayerControllerB player, GrabbableObject item)
    {
        // The slot, the server-held object and the holding flag are all set together. Passing null
        // empties the hand, and a non-null item is linked back to the player.
        player.ItemSlots[player.currentItemSlot] = item;
        player.currentlyHeldObjectServer = item;
        player.isHoldingObject = item != null;
        if (item != null)
            item.playerHeldBy = player;
    }

    private static BatteryNoiseListener Listener(BatterySaboteurKind kind, float distance, bool outdoor = true,
        bool targeted = false, bool chasing = false)
    {
        // Listeners default to alive, outdoors, not yet targeted and not chasing a player, so each
        // row only states how it differs.
        return new BatteryNoiseListener
        {
            Kind = kind, Alive = true, Outdoor = outdoor, AlreadyTargeted = targeted,
            HasReachablePlayerTarget = chasing, Distance = distance
        };
    }
}
