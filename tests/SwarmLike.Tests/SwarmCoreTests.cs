/*
 * Tests SwarmCore's movement step, speed multipliers and timer decay by comparing exact outputs
 * for small hand-built cases. Each test calls Host.Start first, which reuses one start for the
 * whole process, then builds a fresh SwarmCore that Dispose releases. The Step helper fills every
 * argument the test doesn't set with neutral values, so each test changes only the input it is
 * about.
 */
using System;
using System.Linq;
using Godot;
using GodotHost;
using Xunit;

namespace SwarmLike.Tests;

public class SwarmCoreTests : IDisposable
{
    readonly SwarmCore _core;

    public SwarmCoreTests()
    {
        Assert.True(Host.Start());
        _core = new SwarmCore();
    }

    public void Dispose() => _core.Dispose();

    // One type: radius 0.5, speed 4; at dt 0.25 a unit at full speed moves 1 unit a step.
    Vector2[] Step(Vector2[] pos, Vector2[] players, float[] hp = null, byte noSeparation = 0, int parity = 0,
        Vector2[] overrideVel = null, float arenaHalf = 100f, Vector2[] obstacles = null, float[] speedMul = null)
    {
        int n = pos.Length;
        // All units get type 0 and hp 1 unless given. The override flag array {1} is passed only
        // together with overrideVel, and the obstacle radius 1 only together with obstacles.
        return _core.Step(pos, new byte[n], hp ?? Enumerable.Repeat(1f, n).ToArray(), new[] { 0.5f }, new[] { 4f },
            new[] { noSeparation }, players, overrideVel ?? Array.Empty<Vector2>(),
            overrideVel == null ? Array.Empty<byte>() : new byte[] { 1 }, 0.25f, parity, 8, arenaHalf,
            obstacles ?? Array.Empty<Vector2>(), obstacles == null ? Array.Empty<float>() : new[] { 1f },
            speedMul ?? Array.Empty<float>());
    }

    [Fact]
    public void Step_MovesTowardTheNearestPlayerAtSpeedTimesMultiplier()
    {
        // The nearest player is at 10 (distance 8, not 12), so the unit moves by speed 4 times
        // multiplier 0.5 times dt 0.25, which is 0.5, from 2 to 2.5.
        var o = Step(new[] { new Vector2(2, 0) }, new[] { new Vector2(-10, 0), new Vector2(10, 0) },
            speedMul: new[] { 0.5f });
        Assert.Equal(new Vector2(2.5f, 0), o[0]);
    }

    [Fact]
    public void Step_OverrideVelocityReplacesTheChase()
    {
        // The override velocity (0, 2) times dt 0.25 gives 0.5 along y, even though the player is
        // along x.
        var o = Step(new[] { new Vector2(0, 0) }, new[] { new Vector2(10, 0) }, overrideVel: new[] { new Vector2(0, 2) });
        Assert.Equal(new Vector2(0, 0.5f), o[0]);
    }

    [Fact]
    public void Step_NoPlayersOrOnTheTarget_GivesNoMove()
    {
        var p = new Vector2(1, 1);
        Assert.Equal(p, Step(new[] { p }, Array.Empty<Vector2>())[0]);
        // A target only 0.05 away must still give no move, not a full one-unit step past it.
        Assert.Equal(p, Step(new[] { p }, new[] { p + new Vector2(0.05f, 0) })[0]);
    }

    [Fact]
    public void Step_DeadUnitsNeitherMoveNorPush()
    {
        // Unit 1 separates on parity 1; a push from the dead unit would carry it past 1.4.
        var o = Step(new[] { new Vector2(0, 0), new Vector2(0.4f, 0) }, new[] { new Vector2(5, 0) },
            hp: new[] { 0f, 1f }, parity: 1);
        Assert.Equal(new Vector2(0, 0), o[0]);
        Assert.Equal(new Vector2(1.4f, 0), o[1]);
    }

    [Fact]
    public void Step_SeparatesOnlyTheParitysIndices_AndNotANoSeparationType()
    {
        var pos = new[] { new Vector2(0, 0), new Vector2(0.4f, 0) };
        var none = Array.Empty<Vector2>();
        // The two radii of 0.5 overlap by 0.6 at distance 0.4. Parity 0 pushes only index 0, by
        // the full 0.6 to -0.6. Parity 1 pushes only index 1, from 0.4 to 1.0.
        Assert.Equal(new[] { new Vector2(-0.6f, 0), pos[1] }, Step(pos, none, parity: 0));
        Assert.Equal(new[] { pos[0], new Vector2(1f, 0) }, Step(pos, none, parity: 1));
        Assert.Equal(pos, Step(pos, none, noSeparation: 1));
    }

    [Fact]
    public void Step_ClampsToTheArena()
    {
        // A full step would reach 10.8, so the result is held at arenaHalf 10.
        var o = Step(new[] { new Vector2(9.8f, 0) }, new[] { new Vector2(20, 0) }, arenaHalf: 10f);
        Assert.Equal(new Vector2(10, 0), o[0]);
    }

    [Fact]
    public void Step_PushesUnitsOutOfObstacles()
    {
        var obstacle = new Vector2(1.5f, 0.5f);
        var o = Step(new[] { new Vector2(0, 0) }, new[] { new Vector2(10, 0) }, obstacles: new[] { obstacle });
        // Unit radius 0.5 plus obstacle radius 1 is 1.5, so the unit must end exactly touching the
        // obstacle's edge.
        Assert.Equal(1.5f, o[0].DistanceTo(obstacle), 4);
    }

    [Fact]
    public void SpeedMul_MultipliesTheActiveEffects()
    {
        // Unit 0 has no effect, unit 1 slow 0.5 with poison, unit 2 a buff, unit 3 only expired timers.
        var m = _core.SpeedMul(new[] { 0f, 1f, 0f, 0f }, new[] { 0.5f, 0.5f, 0.5f, 0.5f }, new[] { 0f, 0f, 1f, 0f },
            new float[4], new[] { 0f, 1f, 0f, 0f }, 1.5f, 0.8f);
        // Unit 1 gets slow 0.5 times poison 0.8, which is 0.4. Unit 2 gets the buff factor 1.5.
        // Unit 3 keeps 1 despite slowAmt 0.5, because its timers are zero.
        Assert.Equal(new[] { 1f, 0.4f, 1.5f, 1f }, m);
    }

    [Fact]
    public void SpeedMul_StunWinsWithZero()
    {
        // Slow, buff and poison are all active here, and the stun still makes the result 0.
        var m = _core.SpeedMul(new[] { 1f }, new[] { 0.5f }, new[] { 1f }, new[] { 1f }, new[] { 1f }, 1.5f, 0.8f);
        Assert.Equal(new[] { 0f }, m);
    }

    [Fact]
    public void Decay_CountsDownTheCallersArrayAndStopsAtMinValue()
    {
        var timers = new[] { 1f, 0.1f };
        // 0.1 minus 0.25 would go below zero, so the timer is held at minValue 0. The array is
        // changed in place and returned.
        var o = _core.Decay(timers, 0.25f, 0f);
        Assert.Same(timers, o);
        Assert.Equal(new[] { 0.75f, 0f }, timers);
    }
}
