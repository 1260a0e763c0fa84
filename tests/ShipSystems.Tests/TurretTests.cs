// Tests of the ship turret: the refit, the wall console and a shot; ShipTurretApi and ShotResult as other
// mods use them; ShipTurretDebugApi; and the pure rules they rest on (TurretWire, TurretWallMount,
// TurretPeerRules, TurretConsoleFocusPolicy, TurretConsoleRules).
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using ShipSystems.Example;
using TelviVia.ShipSystems.Layout;
using TelviVia.ShipSystems.Surveillance;
using TelviVia.ShipSystems.Turret;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace ShipSystems.Tests;

/// <summary>
/// Drives one hosted game session through the ship turret and checks both the public turret API and
/// the pure rules behind it. The scene tests follow a fixed order: OwnTurretAndLand grants the
/// upgrade in orbit and lands, SitAt, Look and Press feed player input while stepping frames, and
/// EndTurretSession releases the seat and returns to orbit with the crew fired. ShipTurretApi
/// events are static, so every handler added in a test is removed in its finally block. The wire
/// tests encode messages into the Bytes buffer and read them back with TurretWire.TryRead, checking
/// sizes, cursor position and range refusals. The remaining theories call the static rule methods
/// directly with one table row per case.
/// </summary>
public class TurretTests
{
    // Each test starts from a fresh run of the shared session (xunit makes a new instance per test).
    public TurretTests() => Session.Fresh();

    /// <summary>
    /// The value OperatorClientId reports when nobody holds the seat; the release at the end of
    /// each scene test must bring it back to this.
    /// </summary>
    private const ulong NoOperator = ulong.MaxValue;

    /// <summary>
    /// An expression-bodied property, so it is read on every access and always yields the session's
    /// current game rather than one captured earlier.
    /// </summary>
    private static StandInGame Game => Session.Game;

    [Fact]
    public void OwningTheTurretBuildsGunsAndConsoleAndTheSeatedOperatorAimsAndFires()
    {
        // OwnTurretAndLand returns with the port gun selected and both cooldowns run down, so the
        // first shot below is accepted and the port gun is the one that turns.
        TurretConsole console = OwnTurretAndLand();
        var shots = new List<ShotResult>();
        // The handler is kept in a local so that exactly this delegate can be removed in the
        // finally block and nothing keeps adding to this test's list afterwards.
        Action<ShotResult> onShot = shots.Add;
        ShipTurretApi.ShotResolved += onShot;
        try
        {
            // The console's prompt names the player's Interact key, and its screen (from its bundle) wears the
            // console's own material, which shows the gun's view once the player sits. The player uses the
            // console: the seat is claimed, then mouse look turns the port gun (at most 3 degrees a frame) up
            // to its mount limits, ActivateItem fires and OpenMenu leaves the seat.
            Assert.Equal("Operate turret : [E]", console.Trigger.hoverTip);
            // Only the suffix is checked, so any prefix the material's name carries does not
            // matter.
            Assert.EndsWith("(Console Unlit)", console.ScreenRenderer.sharedMaterial.name);
            SitAt(console);
            // With LocalIsOperator true on the next line, client id 0 is the local player's id in
            // this session.
            Assert.Equal(0UL, ShipTurretApi.OperatorClientId);
            Assert.True(ShipTurretApi.LocalIsOperator);
            Assert.NotNull(ShipTurret.ScreenView);
            // Assert.Same requires the screen's texture to be the very instance that ScreenView
            // returns, not an equal texture.
            Assert.Same(ShipTurret.ScreenView, console.ScreenRenderer.sharedMaterial.GetTexture("_UnlitColorMap"));

            // The look delta far exceeds the slew limit, so each axis moves by the cap every
            // frame: at 3 degrees a frame, yaw reaches 80 after 27 frames and pitch reaches 25
            // after 9, well inside the 60 frames.
            Look(new Vector2(1000f, 500f), frames: 60);
            Assert.Equal(TurretSide.Port, ShipTurretApi.SelectedSide);
            // 80 is the port yaw limit and 25 the pitch maximum; the ClampAim rows clamp 100 to 80
            // and 40 to 25 the same way.
            Assert.Equal(new Vector2(80f, 25f), ShipTurretApi.Aim);

            Press("ActivateItem");

            // Assert.Single fails if ShotResolved was raised zero times or more than once for the
            // one press.
            ShotResult shot = Assert.Single(shots);
            Assert.True(shot.Accepted);
            Assert.Equal(ShipTurretShotReason.Accepted, shot.Reason);
            Assert.Equal(TurretSide.Port, shot.Side);
            // The cooldown has only just started, and a few frames have passed since the shot, so
            // a range is used rather than an exact value.
            Assert.InRange(ShipTurretApi.CooldownRemaining, 6.5f, 7f);

            Press("OpenMenu");
            Assert.Equal(NoOperator, ShipTurretApi.OperatorClientId);
            // OpenMenu leaves the seat, and the quick menu stays shut for that press.
            Assert.False(Game.Player.quickMenuManager.isMenuOpen);
        }
        finally
        {
            ShipTurretApi.ShotResolved -= onShot;
            // Runs even when an assert fails, so the next test never starts with a seated operator
            // or a landed ship.
            EndTurretSession();
        }
    }

    [Theory]
    [InlineData(TurretSide.Port)]
    [InlineData(TurretSide.Starboard)]
    public void AShellOnTheBoreHitsTheEnemyStandingWhereItLands(TurretSide side)
    {
        TurretConsole console = OwnTurretAndLand();
        var shots = new List<ShotResult>();
        Action<ShotResult> onShot = shots.Add;
        ShipTurretApi.ShotResolved += onShot;
        MouthDogAI dog;
        try
        {
            // Each gun looks out over the moon's ground, away from the ship: aimed straight out and down, its
            // shell lands on the ground 10-12 m in front of its mount. The seated player fires with the fire key.
            SitAt(console);
            Assert.True(ShipTurretApi.Select(side));
            // Yaw 0 lies outside the pitch-floor bands that the ClampAim rows exercise (35 to 60
            // on two-story layouts, beyond 60 on all layouts), so -42 is kept as it is; it is also
            // above the -46 minimum.
            ShipTurretApi.SetLocalAim(0f, -42f);
            // Steps a few frames so the set aim has been applied to the gun before the fire key is
            // pressed.
            Game.Step(3);
            Press("ActivateItem");
            ShotResult miss = Assert.Single(shots);
            Assert.Equal(ShipTurretHitKind.World, miss.HitKind);
            // Each mount is found by name, built from a shared prefix and the side's tag.
            Vector3 mount = Game.Ship.Find("MITEZOShipSystems_TurretMount_" + TurretSides.Tag(side)).position;
            Vector3 reach = miss.HitPoint - mount;
            // Only x and z are measured, so the mount's height above the ground does not affect
            // the 10 to 12 m range.
            Assert.InRange(new Vector2(reach.x, reach.z).magnitude, 10f, 12f);

            // Waits out the first shot's cooldown, capped at 300 frames so that a cooldown that
            // never ends fails at a later assert instead of looping forever.
            for (int i = 0; i < 300 && ShipTurretApi.CooldownRemaining > 0f; i++)
                Game.Step();
            // The dog is placed where the first shell burst; the aim has not changed, so the
            // second shell lands on it.
            dog = Game.SpawnEnemy<MouthDogAI>("MouthDog", miss.HitPoint);
            // With 12 HP going in and 2 expected after, a shell takes 10 HP off.
            dog.enemyHP = 12;
            Press("ActivateItem");
            // Leaves time for the shell's flight and the damage to resolve before the results are
            // read.
            Game.Step(60);

            // shots[1] is the second result, the one aimed at the dog; shots[0] was the miss.
            Assert.Equal(ShipTurretHitKind.Enemy, shots[1].HitKind);
            Assert.Equal(2, dog.enemyHP);
        }
        finally
        {
            ShipTurretApi.ShotResolved -= onShot;
            EndTurretSession();
        }
    }

    [Fact]
    public void AModClaimsSelectsFiresAndHearsTheOutcomeThroughShipTurretApi()
    {
        TurretConsole console = OwnTurretAndLand();
        var operators = new List<ulong>();
        var shots = new List<ShotResult>();
        Action<ulong> onOperator = operators.Add;
        Action<ShotResult> onShot = shots.Add;
        ShipTurretApi.OperatorChanged += onOperator;
        ShipTurretApi.ShotResolved += onShot;
        try
        {
            // The claim below is made from the console's operator stand, without going through its
            // interact trigger.
            Game.Player.transform.position = console.OperatorStand.position;
            Assert.True(ShipTurretApi.IsAvailable);
            Assert.Equal(80f, ShipTurretApi.YawLimitDeg(TurretSide.Starboard));
            // These pitch bounds are the ones ClampAim applies: -60 becomes -46 and 40 becomes 25
            // in its rows.
            Assert.Equal((-46f, 25f), (ShipTurretApi.PitchMinDeg, ShipTurretApi.PitchMaxDeg));

            // A successful claim raises OperatorChanged with 0, which is the first entry checked
            // at the end.
            Assert.True(ShipTurretApi.TryClaimOperator());
            Assert.True(ShipTurretApi.Select(TurretSide.Starboard));
            // On the starboard gun, -120 is clamped to the -80 limit. Pitch 5 stays, because it is
            // above the -20 floor that applies beyond 60 degrees of yaw.
            ShipTurretApi.SetLocalAim(-120f, 5f);
            Game.Step(3);
            Assert.Equal(TurretSide.Starboard, ShipTurretApi.SelectedSide);
            Assert.Equal(new Vector2(-80f, 5f), ShipTurretApi.Aim);

            Assert.True(ShipTurretApi.RequestShot());
            // The starboard cooldown is now running, so a second request is refused; the single
            // result checked below shows that the refusal raised no ShotResolved.
            Assert.False(ShipTurretApi.RequestShot());
            ShipTurretApi.ReleaseOperator();
            // One frame lets the release be processed before the event list is checked.
            Game.Step();

            // One event for the claim and one for the release, which reports NoOperator.
            Assert.Equal(new[] { 0UL, NoOperator }, operators);
            ShotResult shot = Assert.Single(shots);
            Assert.Equal((true, ShipTurretShotReason.Accepted, TurretSide.Starboard), (shot.Accepted, shot.Reason, shot.Side));
            Assert.InRange(ShipTurretApi.GetCooldownRemaining(TurretSide.Starboard), 6.5f, 7f);
            // Cooldowns are kept per gun, so firing starboard leaves the port gun at 0.
            Assert.Equal(0f, ShipTurretApi.GetCooldownRemaining(TurretSide.Port));
        }
        finally
        {
            ShipTurretApi.OperatorChanged -= onOperator;
            ShipTurretApi.ShotResolved -= onShot;
            EndTurretSession();
        }
    }

    [Fact]
    public void ADevToolAimsAnIdleGunWithinItsLimitsAndReadsTheStatus()
    {
        OwnTurretAndLand();
        try
        {
            // Index 1 addresses starboard, as the "STBD" text and the GetAim check show. Yaw 120
            // becomes 80, and at that yaw the -20 floor lifts pitch -40 to -20.
            string aimed = ShipTurretDebugApi.AimGun(1, 120f, -40f);
            Game.Step(3);

            Assert.Contains("Debug: aim STBD", aimed);
            Assert.Equal(new Vector2(80f, -20f), ShipTurretApi.GetAim(TurretSide.Starboard));
            // Index 2 names no gun, so the aim is refused and the refusal is reported in the
            // returned text.
            Assert.Contains("refused", ShipTurretDebugApi.AimGun(2, 0f, 0f));
            string status = ShipTurretDebugApi.GetStatus();
            // The status text opens with the unlock, spawn and level fields in a fixed order,
            // followed by one bracketed block per gun.
            Assert.StartsWith("unlocked=True spawned=True level=1", status);
            Assert.Contains("[STBD] spawned=True", status);
        }
        finally
        {
            EndTurretSession();
        }
    }

    // ---- TurretWire ------------------------------------------------------------------------------

    [Fact]
    public void TurretWire_EveryMessageRoundTripsInItsDocumentedSize()
    {
        var port = new TurretGunWire(12f, -3f, 4.5f);
        var starboard = new TurretGunWire(-70f, 20f, 0f);
        // Each message is written into a fresh buffer; the same buffer, still at position 0, is
        // then read back, and its length must equal the size constant TurretWire declares for that
        // message.
        Bytes bytes = RoundTrip((ref Bytes w) => TurretWire.Write(ref w, new TurretOperatorRequestWire(TurretOperatorOp.Select, TurretSide.Starboard)));
        Assert.Equal(TurretWire.OperatorRequestBytes, bytes.Count);
        Assert.True(TurretWire.TryRead(ref bytes, out TurretOperatorRequestWire op));
        Assert.Equal((TurretOperatorOp.Select, TurretSide.Starboard), (op.Op, op.Side));

        bytes = RoundTrip((ref Bytes w) => TurretWire.Write(ref w, new TurretAimWire(TurretSide.Starboard, 33f, -7f)));
        Assert.Equal(TurretWire.AimBytes, bytes.Count);
        Assert.True(TurretWire.TryRead(ref bytes, out TurretAimWire aim));
        Assert.Equal((TurretSide.Starboard, 33f, -7f), (aim.Side, aim.Yaw, aim.Pitch));

        bytes = RoundTrip((ref Bytes w) => TurretWire.Write(ref w, new TurretShotRequestWire(TurretSide.Port, -5f, 2f)));
        Assert.Equal(TurretWire.ShotRequestBytes, bytes.Count);
        Assert.True(TurretWire.TryRead(ref bytes, out TurretShotRequestWire shot));
        Assert.Equal((TurretSide.Port, -5f, 2f), (shot.Side, shot.YawHint, shot.PitchHint));

        bytes = RoundTrip((ref Bytes w) => TurretWire.Write(ref w, new TurretAimStateWire(TurretSide.Starboard, 1f, 2f)));
        Assert.Equal(TurretWire.AimStateBytes, bytes.Count);
        Assert.True(TurretWire.TryRead(ref bytes, out TurretAimStateWire aimState));
        Assert.Equal((TurretSide.Starboard, 1f, 2f), (aimState.Side, aimState.Yaw, aimState.Pitch));

        // A state message carries the operator, the selected side, both gun blocks (yaw, pitch,
        // cooldown) and a ReplyTo id.
        bytes = RoundTrip((ref Bytes w) => TurretWire.Write(ref w, new TurretStateWire(7UL, TurretSide.Starboard, in port, in starboard, 3UL)));
        Assert.Equal(TurretWire.StateBytes, bytes.Count);
        Assert.True(TurretWire.TryRead(ref bytes, out TurretStateWire state));
        Assert.Equal((7UL, TurretSide.Starboard, 3UL), (state.OperatorClientId, state.SelectedSide, state.ReplyTo));
        Assert.Equal((12f, -3f, 4.5f), (state.Port.Yaw, state.Port.Pitch, state.Port.CooldownRemaining));
        Assert.Equal((-70f, 20f, 0f), (state.Starboard.Yaw, state.Starboard.Pitch, state.Starboard.CooldownRemaining));

        bytes = RoundTrip((ref Bytes w) => TurretWire.Write(ref w, SampleShot()));
        Assert.Equal(TurretWire.ShotResultBytes, bytes.Count);
        Assert.True(TurretWire.TryRead(ref bytes, out TurretShotResultWire result));
        Assert.Equal((9UL, TurretSide.Starboard, true, ShipTurretShotReason.Accepted, ShipTurretHitKind.Enemy),
            (result.Requester, result.Side, result.Accepted, result.Reason, result.HitKind));
        // The launch time comes back exactly, with 14 significant digits, which a float cannot
        // hold; the only 8-byte write Bytes implements is WriteULong.
        Assert.Equal((new Vector3(1f, 2f, 3f), new Vector3(0f, 0f, 1f), 1234.5678901234d, 1.25f),
            (result.Origin, result.Direction, result.LaunchServerTime, result.FlightSeconds));
        Assert.Equal((new Vector3(4f, 5f, 6f), Vector3.up, 6.5f), (result.BurstPoint, result.BurstNormal, result.CooldownRemaining));
    }

    // Byte 0 = op, byte 1 = side. A release takes any side and reads as Port.
    [Theory]
    [InlineData(1, 0, true, (int)TurretOperatorOp.Claim, TurretSide.Port)]
    [InlineData(3, 1, true, (int)TurretOperatorOp.Select, TurretSide.Starboard)]
    [InlineData(2, 9, true, (int)TurretOperatorOp.Release, TurretSide.Port)]
    [InlineData(0, 0, false, 0, default(TurretSide))]
    [InlineData(4, 0, false, 0, default(TurretSide))]
    [InlineData(1, 2, false, 0, default(TurretSide))]
    public void TurretWire_OperatorRequestChecksOpAndSide(byte op, byte side, bool ok, int expectedOp, TurretSide expectedSide)
    {
        // The two bytes are read raw, with no prior write: the first is the op and the second the
        // side.
        var bytes = new Bytes(op, side);
        Assert.Equal(ok, TurretWire.TryRead(ref bytes, out TurretOperatorRequestWire message));
        // On refusal the out message is default, which is why the refused rows expect op 0 and
        // Port.
        Assert.Equal(((TurretOperatorOp)expectedOp, expectedSide), (message.Op, message.Side));
        // Position is 2 even for refused rows such as side 2, so both bytes are consumed before
        // the values are checked.
        Assert.Equal(2, bytes.Position);
    }

    // Aim requests take any angle (the host re-gates them); aim state from the host must be finite.
    [Theory]
    [InlineData(float.NaN, true, false)]
    [InlineData(float.PositiveInfinity, true, false)]
    [InlineData(10f, true, true)]
    public void TurretWire_AimRequestsTakeAnyAngleButAimStateOnlyFinite(float yaw, bool aimOk, bool aimStateOk)
    {
        Bytes bytes = RoundTrip((ref Bytes w) => TurretWire.Write(ref w, new TurretAimWire(TurretSide.Port, yaw, 0f)));
        // In the NaN and infinity rows the aim request still reads; only the aim-state read below
        // refuses them.
        Assert.Equal(aimOk, TurretWire.TryRead(ref bytes, out TurretAimWire _));
        // Rewinds so the same bytes can be read again as a different message; the 10f row passes
        // both reads, so the two message types share one byte layout.
        bytes.Position = 0;
        Assert.Equal(aimStateOk, TurretWire.TryRead(ref bytes, out TurretAimStateWire _));
        bytes.Position = 0;
        // Truncated copies only the first 8 bytes into a new buffer at position 0, and a message
        // cut to that length must be refused.
        Bytes cut = bytes.Truncated(8);
        Assert.False(TurretWire.TryRead(ref cut, out TurretAimWire _));
    }

    // A shot result out of range is refused after the whole message is read.
    [Theory]
    [InlineData(9, 2)]       // accepted flag 2
    [InlineData(10, 12)]     // reason past SideNotSelected
    [InlineData(11, 3)]      // hit kind past Enemy
    public void TurretWire_ShotResultRefusesOutOfRangeBytesAfterReadingAll(int offset, byte value)
    {
        // The requester is written as an 8-byte ulong at offsets 0 to 7 and the side at 8, which
        // puts the accepted flag at 9, the reason at 10 and the hit kind at 11.
        Bytes bytes = RoundTrip((ref Bytes w) => TurretWire.Write(ref w, SampleShot()));
        bytes.Set(offset, value);
        Assert.False(TurretWire.TryRead(ref bytes, out TurretShotResultWire _));
        // The cursor ends at the full message size even though the read was refused, so a caller
        // sharing the buffer is not left partway through a message.
        Assert.Equal(TurretWire.ShotResultBytes, bytes.Position);
    }

    /// <summary>
    /// Flight time must lie between 0 and 4 seconds, so 4.01 and -0.01 sit just outside. A NaN or
    /// infinite launch time is refused too.
    /// </summary>
    [Theory]
    [InlineData(4.01f, 1234d)]
    [InlineData(-0.01f, 1234d)]
    [InlineData(1f, double.NaN)]
    [InlineData(1f, double.PositiveInfinity)]
    public void TurretWire_ShotResultRefusesFlightOutside0To4sAndBadLaunchTime(float flight, double launch)
    {
        // Every other field is valid, so the refusal comes from the flight time or the launch time
        // alone.
        var shot = new TurretShotResultWire(1UL, TurretSide.Port, true, ShipTurretShotReason.Accepted, ShipTurretHitKind.World,
            Vector3.zero, Vector3.forward, launch, flight, Vector3.one, Vector3.up, 0f);
        Bytes bytes = RoundTrip((ref Bytes w) => TurretWire.Write(ref w, shot));
        Assert.False(TurretWire.TryRead(ref bytes, out TurretShotResultWire _));
    }

    // ---- TurretWallMount / TurretPitchFloor -------------------------------------------------------

    [Theory]
    [InlineData(TurretSide.Port, (int)ShipLayoutType.Vanilla, 100f, 0f, 80f, 0f)]          // yaw limit
    [InlineData(TurretSide.Starboard, (int)ShipLayoutType.Vanilla, -100f, 0f, -80f, 0f)]
    [InlineData(TurretSide.Port, (int)ShipLayoutType.Vanilla, 0f, -60f, 0f, -46f)]         // authority pitch range
    [InlineData(TurretSide.Port, (int)ShipLayoutType.Vanilla, 0f, 40f, 0f, 25f)]
    [InlineData(TurretSide.Port, (int)ShipLayoutType.Vanilla, 70f, -40f, 70f, -20f)]       // floor past 60 deg
    [InlineData(TurretSide.Port, (int)ShipLayoutType.Vanilla, 60f, -40f, 60f, -40f)]       // band excludes 60
    [InlineData(TurretSide.Port, (int)ShipLayoutType.Vanilla, 45f, -40f, 45f, -40f)]       // no two-story floor
    [InlineData(TurretSide.Port, (int)ShipLayoutType.TwoStory, -45f, -40f, -45f, -32f)]    // two-story floor 35..60
    [InlineData(TurretSide.Starboard, (int)ShipLayoutType.WiderAndTwoStory, 90f, -40f, 80f, -20f)] // floor at the clamped yaw
    [InlineData(TurretSide.Port, (int)ShipLayoutType.Vanilla, float.NaN, float.NaN, 0f, 0f)]
    [InlineData((TurretSide)2, (int)ShipLayoutType.Vanilla, 30f, 10f, 0f, 10f)]            // no gun: no yaw
    public void TurretWallMount_ClampAimKeepsYawLimitThenThePitchFloor(TurretSide side, int layout, float yaw, float pitch, float expectedYaw, float expectedPitch)
    {
        // The rows show the order: yaw is clamped first, then the pitch floor for the clamped yaw
        // is applied. Starboard on WiderAndTwoStory turns 90 into 80, and at 80 the floor lifts
        // -40 to -20. NaN inputs become 0, and a side with no gun gets yaw 0 while its pitch is
        // still clamped.
        TurretWallMount.ClampAim(side, (ShipLayoutType)layout, yaw, pitch, out float clampedYaw, out float clampedPitch);
        Assert.Equal(expectedYaw, clampedYaw);
        Assert.Equal(expectedPitch, clampedPitch);
    }

    /// <summary>
    /// Across these rows the starboard pose faces 180 degrees. Its Z is -10.4 on Vanilla and
    /// TwoStory and -15.4 on both wider layouts, a 5-unit shift; port on Wider sits at -2 facing 0.
    /// </summary>
    [Theory]
    [InlineData(TurretSide.Port, (int)ShipLayoutType.Wider, -2f, 0f)]
    [InlineData(TurretSide.Starboard, (int)ShipLayoutType.Vanilla, -10.4f, 180f)]
    [InlineData(TurretSide.Starboard, (int)ShipLayoutType.Wider, -15.4f, 180f)]
    [InlineData(TurretSide.Starboard, (int)ShipLayoutType.WiderAndTwoStory, -15.4f, 180f)]
    [InlineData(TurretSide.Starboard, (int)ShipLayoutType.TwoStory, -10.4f, 180f)]
    public void TurretWallMount_OnlyTheWiderLayoutsMoveTheStarboardMountOut(TurretSide side, int layout, float z, float yaw)
    {
        TurretWallPose pose = TurretWallMount.Get(side, (ShipLayoutType)layout);
        // A precision of 3 decimal places absorbs float rounding in the pose offsets.
        Assert.Equal(z, pose.Z, 3);
        Assert.Equal(yaw, pose.YawDeg);
    }

    // ---- TurretPeerRules ---------------------------------------------------------------------------

    [Theory]
    [InlineData(float.NaN, 0f)]
    [InlineData(-2f, 0f)]
    [InlineData(6.5f, 6.5f)]
    [InlineData(300f, 30f)]
    public void TurretPeerRules_CooldownIsKeptWithin0To30Seconds(float received, float expected)
    {
        // NaN and negative values become 0, and anything above 30 is cut to 30; 6.5 passes
        // unchanged.
        Assert.Equal(expected, TurretPeerRules.Cooldown(received));
    }

    [Fact]
    public void TurretPeerRules_APeerShowsTheHostStateWithinItsOwnLayoutLimits()
    {
        var port = new TurretGunWire(70f, -40f, 3f);
        var starboard = new TurretGunWire(-45f, -40f, 0f);
        var received = new TurretStateWire(5UL, TurretSide.Starboard, in port, in starboard, 5UL);

        // Mirror re-clamps the host's numbers with the receiving peer's own layout. On TwoStory,
        // port 70/-40 hits the floor beyond 60 and becomes -20, while starboard -45/-40 falls in
        // the 35 to 60 band and becomes -32. Cooldown and ids pass through unchanged.
        TurretStateWire shown = TurretPeerRules.Mirror(ShipLayoutType.TwoStory, in received);

        Assert.Equal((5UL, TurretSide.Starboard, 5UL), (shown.OperatorClientId, shown.SelectedSide, shown.ReplyTo));
        Assert.Equal((70f, -20f, 3f), (shown.Port.Yaw, shown.Port.Pitch, shown.Port.CooldownRemaining));
        Assert.Equal((-45f, -32f), (shown.Starboard.Yaw, shown.Starboard.Pitch));
        // The yaw limit applies to aim state as well: 95 on the port gun becomes 80.
        TurretAimStateWire aim = TurretPeerRules.Mirror(ShipLayoutType.Vanilla, new TurretAimStateWire(TurretSide.Port, 95f, 0f));
        Assert.Equal((TurretSide.Port, 80f, 0f), (aim.Side, aim.Yaw, aim.Pitch));
        // With true the second side argument is shown; with false, the third.
        Assert.Equal(TurretSide.Starboard, TurretPeerRules.DisplayedSide(true, TurretSide.Starboard, TurretSide.Port));
        Assert.Equal(TurretSide.Port, TurretPeerRules.DisplayedSide(false, TurretSide.Starboard, TurretSide.Port));
    }

    // ---- TurretConsoleFocusPolicy / TurretConsoleRules -----------------------------------------------

    [Theory]
    [InlineData(true, true, true, true, true, (int)TurretConsoleExit.Died)]
    [InlineData(false, true, false, true, true, (int)TurretConsoleExit.RoundReset)]
    [InlineData(false, true, false, false, true, (int)TurretConsoleExit.ShipLeaving)]
    [InlineData(false, false, true, false, false, (int)TurretConsoleExit.ShipLeaving)]
    [InlineData(false, false, false, false, true, (int)TurretConsoleExit.Cancelled)]
    [InlineData(false, false, false, false, false, (int)TurretConsoleExit.None)]
    public void TurretConsoleFocusPolicy_AbortsInOneFixedOrder(bool dead, bool leaving, bool inShipPhase, bool cutscene, bool cancelled, int expected)
    {
        // Traced through the rows: death wins over everything. Leaving during a cutscene outside
        // the ship phase gives RoundReset, leaving or the ship phase alone gives ShipLeaving, and
        // a cancel with nothing else set gives Cancelled.
        Assert.Equal((TurretConsoleExit)expected, TurretConsoleFocusPolicy.ResolveAbort(dead, leaving, inShipPhase, cutscene, cancelled));
    }

    [Theory]
    [InlineData(false, 0f, 0.25f, true)]   // arrived at the stand
    [InlineData(false, 0.59f, 0.3f, false)]
    [InlineData(false, 0.6f, 5f, true)]    // waited long enough
    [InlineData(true, 2f, 0f, false)]      // sent once only
    public void TurretConsoleFocusPolicy_SendsTheClaimOnArrivalOrAfterTheWait(bool sent, float seconds, float distance, bool expected)
    {
        // The claim goes out once, either on arrival or after the wait. Distance 0.25 counts as
        // arrived but 0.3 does not, and 0.59 s is short of the wait while 0.6 s is enough; once
        // sent, it is never sent again.
        Assert.Equal(expected, TurretConsoleFocusPolicy.ShouldSendClaim(sent, seconds, distance));
    }

    [Fact]
    public void TurretConsoleFocusPolicy_AStaleTriggerClearsOnlyAfterAFullSecond()
    {
        // NaN means no wait has started; the first true reading at 10 records the start.
        float since = float.NaN;
        Assert.False(TurretConsoleFocusPolicy.ShouldClearStaleTrigger(true, 10f, ref since));
        Assert.False(TurretConsoleFocusPolicy.ShouldClearStaleTrigger(true, 10.9f, ref since));
        // Exactly one second after the start (10 to 11), the trigger is cleared.
        Assert.True(TurretConsoleFocusPolicy.ShouldClearStaleTrigger(true, 11f, ref since));
        Assert.False(TurretConsoleFocusPolicy.ShouldClearStaleTrigger(true, 11.5f, ref since));
        // After the clear at 11, the call at 11.5 does not clear again. A false reading then
        // resets the wait, so 12.7 starts a new one instead of counting from 11.
        Assert.False(TurretConsoleFocusPolicy.ShouldClearStaleTrigger(false, 12.6f, ref since));
        Assert.False(TurretConsoleFocusPolicy.ShouldClearStaleTrigger(true, 12.7f, ref since));
    }

    // unlocked, spawned, power, emergency, orbit, other operator
    [Theory]
    [InlineData(false, false, false, true, true, true, (int)TurretConsoleBlock.NotInstalled, "TURRET not installed")]
    [InlineData(true, false, false, true, true, true, (int)TurretConsoleBlock.InUse, "Turret in use")]
    [InlineData(true, false, false, true, true, false, (int)TurretConsoleBlock.InOrbit, "Ship in orbit")]
    [InlineData(true, false, false, true, false, false, (int)TurretConsoleBlock.NoPower, "No power")]
    [InlineData(true, false, true, true, false, false, (int)TurretConsoleBlock.Emergency, "Emergency protocol")]
    [InlineData(true, false, true, false, false, false, (int)TurretConsoleBlock.Offline, "Turret offline")]
    [InlineData(true, true, true, false, false, false, (int)TurretConsoleBlock.None, "Operate turret : [LMB]")]
    public void TurretConsoleRules_TheFirstFailingCheckNamesTheBlock(bool unlocked, bool spawned, bool power, bool emergency, bool orbit, bool other, int expected, string hover)
    {
        // The checks run in a fixed order: unlocked, another operator, orbit, power, emergency,
        // and finally spawned. The in-use row fails on power as well, yet reports InUse.
        TurretConsoleBlock block = TurretConsoleRules.ResolveBlock(unlocked, spawned, power, emergency, orbit, other);
        Assert.Equal((TurretConsoleBlock)expected, block);
        Assert.Equal(hover, TurretConsoleRules.HoverText(block));
        // Operating is allowed exactly when no block is named.
        Assert.Equal(block == TurretConsoleBlock.None, TurretConsoleRules.CanOperate(block));
    }

    [Theory]
    [InlineData((int)TurretConsoleBlock.None, 0f, 0)]
    [InlineData((int)TurretConsoleBlock.None, 0.3f, 3)]
    [InlineData((int)TurretConsoleBlock.None, 0.34f, 4)]
    [InlineData((int)TurretConsoleBlock.None, 0.001f, 1)]
    [InlineData((int)TurretConsoleBlock.None, 500f, 999)]
    [InlineData((int)TurretConsoleBlock.NoPower, 5f, 1004)]
    public void TurretConsoleRules_StatusKeyChangesOnlyWithTheShownText(int block, float cooldown, int expected)
    {
        // For None, the rows read as tenths of a second rounded up (0.34 gives 4, 0.001 gives 1),
        // capped at 999. A blocked status lands above that cap, at 1004 for NoPower.
        Assert.Equal(expected, TurretConsoleRules.StatusKey((TurretConsoleBlock)block, cooldown));
    }

    // dt = 0.016 allows 1.44 degrees per axis; a negative dt stops the gun.
    [Theory]
    [InlineData(1000f, 100f, false, false, 0.016f, 1.44f, 0.364f)]
    [InlineData(1000f, 100f, true, true, 0.016f, -1.44f, -0.364f)]
    [InlineData(1000f, 100f, false, false, -1f, 0f, 0f)]
    public void TurretConsoleRules_LookIsScaledFlippedAndSlewLimited(float rawX, float rawY, bool flip, bool invert, float dt, float dx, float dy)
    {
        // The cap scales with dt: 1.44 degrees at 0.016 s is 90 degrees a second. With both flags
        // set, both outputs change sign.
        TurretConsoleRules.ScaleLook(rawX, rawY, 1f, flip, invert, dt, out float outX, out float outY);
        Assert.Equal(dx, outX, 4);
        Assert.Equal(dy, outY, 4);
    }

    [Theory]
    [InlineData(TurretSide.Port, true, false, true, TurretSide.Starboard)]
    [InlineData(TurretSide.Port, false, true, true, TurretSide.Starboard)]
    [InlineData(TurretSide.Starboard, true, false, true, TurretSide.Port)]
    [InlineData(TurretSide.Starboard, true, true, false, TurretSide.Port)]
    [InlineData(TurretSide.Port, false, false, false, TurretSide.Starboard)]
    public void TurretConsoleRules_EitherArrowSwitchesToTheOtherGun(TurretSide selected, bool left, bool right, bool switches, TurretSide side)
    {
        // In every row the out side is the other gun, even when false is returned. False comes
        // back with no arrow pressed, and with both arrows pressed while starboard is selected.
        Assert.Equal(switches, TurretConsoleRules.SideForArrow(selected, left, right, out TurretSide result));
        Assert.Equal(side, result);
    }

    // ---- helpers ------------------------------------------------------------------------------------

    private static TurretShotResultWire SampleShot() =>
        new TurretShotResultWire(9UL, TurretSide.Starboard, true, ShipTurretShotReason.Accepted, ShipTurretHitKind.Enemy,
            new Vector3(1f, 2f, 3f), new Vector3(0f, 0f, 1f), 1234.5678901234d, 1.25f, new Vector3(4f, 5f, 6f), Vector3.up, 6.5f);

    /// <summary>
    /// The buffer is passed by ref because Bytes is a struct whose list is created on the first
    /// write; a copy would create its list without the caller ever seeing it.
    /// </summary>
    private delegate void Encode(ref Bytes writer);

    /// <summary>
    /// The returned buffer is still at position 0, ready to be read from the start.
    /// </summary>
    private static Bytes RoundTrip(Encode encode)
    {
        var bytes = new Bytes();
        encode(ref bytes);
        return bytes;
    }

    // A little-endian byte buffer standing for the network buffer the turret writes to and reads from.
    private struct Bytes : ITurretWireWriter, ITurretWireReader
    {
        /// <summary>
        /// Null in a default-constructed buffer until the first write; Count treats null as empty.
        /// </summary>
        private List<byte> _data;
        /// <summary>
        /// The read cursor. It is public so tests can rewind it or check how far a read got.
        /// </summary>
        public int Position;

        public Bytes(params byte[] data) { _data = new List<byte>(data); Position = 0; }

        public int Count => _data?.Count ?? 0;
        public void Set(int offset, byte value) => _data[offset] = value;
        /// <summary>
        /// Throws if count exceeds the data, because GetRange does.
        /// </summary>
        public Bytes Truncated(int count) => new Bytes(_data.GetRange(0, count).ToArray());

        private List<byte> Data => _data ??= new List<byte>();
        public void WriteByte(byte value) => Data.Add(value);
        public void WriteULong(ulong value) => Data.AddRange(BitConverter.GetBytes(value));
        public void WriteFloat(float value) => Data.AddRange(BitConverter.GetBytes(value));

        public bool TryReadByte(out byte value)
        {
            // The out value is 0 past the end, and Take refuses the read, so a failed read still
            // yields a defined value.
            value = Position < Count ? _data[Position] : (byte)0;
            return Take(1);
        }

        public bool TryReadULong(out ulong value)
        {
            // Reads eight bytes only when all eight are present; otherwise the value is 0 and Take
            // refuses.
            value = Position + 8 <= Count ? BitConverter.ToUInt64(_data.GetRange(Position, 8).ToArray(), 0) : 0UL;
            return Take(8);
        }

        public bool TryReadFloat(out float value)
        {
            value = Position + 4 <= Count ? BitConverter.ToSingle(_data.GetRange(Position, 4).ToArray(), 0) : 0f;
            return Take(4);
        }

        private bool Take(int count)
        {
            // Position does not move on failure, so a refused read leaves the cursor where it was.
            if (Position + count > Count) return false;
            Position += count;
            return true;
        }
    }

    // ---- host driving -------------------------------------------------------------------------------

    // In orbit the crew is fired (no refits), the TURRET is granted, the console is staged on its wall,
    // then the lever lands the ship with power on.
    private static TurretConsole OwnTurretAndLand()
    {
        StandInGame game = Game;
        // Starts in orbit and unlanded, which the reset and the grant below run under.
        game.Round.inShipPhase = true;
        game.Round.shipHasLanded = false;
        game.GameNetwork.ResetSavedGameValues();
        // A few frames let the reset apply before the grant.
        game.Step(3);
        // Fails the test unless the grant returns Granted, not just any result.
        Assert.Equal(ShipUpgradeGrantResult.Granted, ShipSystemsApi.ServerGrantUpgrade("Turret"));
        // Gives the refit time to spawn both guns and the console before they are checked.
        game.Step(30);

        Assert.True(ShipTurretApi.IsUnlocked);
        Assert.True(ShipTurretApi.IsGunSpawned(TurretSide.Port));
        Assert.True(ShipTurretApi.IsGunSpawned(TurretSide.Starboard));
        Assert.True(TurretConsoleFurnitureRegistry.TryFindSpawnedConsole(out TurretConsole console));

        // Landing must leave the ship phase, and the turret becomes available only once that has
        // happened.
        game.Land();
        Assert.False(game.Round.inShipPhase);
        Assert.True(ShipTurretApi.IsAvailable);
        // The guns keep their side, aim and cooldown for the hosted session: start from the port gun,
        // both guns ready.
        Assert.True(ShipTurretApi.Select(TurretSide.Port));
        // Stops when the two cooldowns sum to zero, or after 300 frames so that a stuck cooldown
        // cannot hang the test.
        for (int i = 0; i < 300 && ShipTurretApi.GetCooldownRemaining(TurretSide.Port) + ShipTurretApi.GetCooldownRemaining(TurretSide.Starboard) > 0f; i++)
            game.Step();
        return console;
    }

    // What the game does when a player uses a trigger with a special animation: the player is put on its
    // position node and held in the animation, then the trigger's events run.
    private static void SitAt(TurretConsole console)
    {
        PlayerControllerB player = Game.Player;
        InteractTrigger trigger = console.Trigger;
        // The player is put exactly on the trigger's position node before the trigger runs.
        player.transform.position = trigger.playerPositionNode.position;
        player.inSpecialInteractAnimation = true;
        player.currentTriggerInAnimationWith = trigger;
        // Interact runs the trigger's events, which start the console session and its claim.
        trigger.Interact(player.transform);
        // A few frames let the claim be sent and answered before the tests check the operator.
        Game.Step(3);
    }

    private static void Look(Vector2 delta, int frames)
    {
        InputAction look = Game.Player.playerActions.Movement.Look;
        // The delta is held as the look value on every stepped frame until the cancel.
        look.StandInPerform(delta);
        Game.Step(frames);
        look.StandInCancel();
        // One more frame lets the cancel be seen, so the gun stops turning.
        Game.Step();
    }

    // The host's project-wide actions hold ActivateItem, OpenMenu and Interact; the player presses one.
    private static void Press(string actionName)
    {
        // The true argument makes FindAction throw if the action is missing, rather than return
        // null.
        InputAction action = InputSystem.actions.FindAction(actionName, true);
        action.StandInPerform(1f);
        // The action counts as pressed for one frame; the second step lets its release be seen.
        Game.Step();
        action.StandInCancel();
        Game.Step();
    }

    // The operator leaves, the ship goes back to orbit and the crew is fired, so no turret stays owned.
    private static void EndTurretSession()
    {
        StandInGame game = Game;
        // Released first so the operator is cleared while the ship is still landed.
        ShipTurretApi.ReleaseOperator();
        // Undoes the animation state that SitAt set, so the next test starts with a free player.
        game.Player.inSpecialInteractAnimation = false;
        game.Player.currentTriggerInAnimationWith = null;
        game.Player.transform.localPosition = Vector3.zero;
        game.Step(2);
        // Leave runs only when landed; a test that ended in orbit skips it.
        if (!game.Round.inShipPhase) game.Leave();
        // Forced to true so that the reset below runs in orbit, as OwnTurretAndLand expects.
        game.Round.inShipPhase = true;
        // Firing the crew here is what leaves no turret owned for the next test.
        game.GameNetwork.ResetSavedGameValues();
        game.Step(3);
    }
}
