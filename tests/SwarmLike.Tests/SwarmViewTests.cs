/*
 * Tests SwarmView's decoding of enemy snapshots, its reports of enemies that vanish, and the
 * per-type instance buffers that Render fills. The constructor starts the host, creates a view and
 * configures type 0 with capacity 4 and height 0. Tests that need other types or settings call
 * Configure again first. Apply encodes records at offset 0 with posQ 100, so a short coordinate of
 * 150 means 1.5.
 */
using System;
using System.Linq;
using Godot;
using GodotHost;
using Xunit;

namespace SwarmLike.Tests;

public class SwarmViewTests : IDisposable
{
    static readonly float[] Identity = { 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0 };
    readonly SwarmView _view;

    public SwarmViewTests()
    {
        Assert.True(Host.Start());
        _view = new SwarmView();
        // Height 0: no walk hop in the buffers.
        _view.Configure(0, Identity, new Color(0.2f, 0.4f, 0.6f), 4, 0f);
    }

    public void Dispose() => _view.Dispose();

    // 7-byte records: id u16, x and z i16 (times posQ 100), type byte.
    static byte[] Records(params (int id, short x, short z, int type)[] records) =>
        records.SelectMany(r => BitConverter.GetBytes((ushort)r.id).Concat(BitConverter.GetBytes(r.x))
            .Concat(BitConverter.GetBytes(r.z)).Append((byte)r.type)).ToArray();

    float[] Apply(params (int id, short x, short z, int type)[] records) =>
        _view.ApplyEnemies(Records(records), 0, records.Length, 100f);

    [Fact]
    public void ApplyEnemies_DecodesRecordsFromTheOffset_WithNegativeCoordinatesAndFlash()
    {
        _view.Configure(1, Identity, new Color(0.2f, 0.4f, 0.6f), 4, 0f);
        // Two filler bytes come before the record, and the offset 2 passed to ApplyEnemies skips
        // them.
        var data = new byte[] { 9, 9 }.Concat(Records((300, -150, 225, 0x81))).ToArray();
        Assert.Empty(_view.ApplyEnemies(data, 2, 1, 100f));
        _view.Render(0f, 0f);
        Assert.Equal(1, _view.GetCount(1));
        var b = _view.GetBuffer(1);
        // b[3] and b[11] are the x and z origin, -1.5 and 2.25. The type byte 0x81 lands in type
        // 1's buffer. b[12] reads 1.8 where the configured color gives 0.2, and the test takes
        // that as the flash.
        Assert.Equal(new[] { -1.5f, 2.25f, 1.8f }, new[] { b[3], b[11], b[12] });
    }

    [Fact]
    public void ApplyEnemies_ReportsAMissingEnemyOnceAsPositionAndType()
    {
        Apply((1, 100, -200, 1), (2, 0, 0, 0));
        // Id 1 is missing from the second snapshot and comes back as x 1, 0, z -2 and type 1. A
        // third snapshot without it returns nothing.
        Assert.Equal(new[] { 1f, 0f, -2f, 1f }, Apply((2, 0, 0, 0)));
        Assert.Empty(Apply((2, 0, 0, 0)));
    }

    [Fact]
    public void ApplyEnemies_AReusedIdOfADyingEnemyStartsAliveAtItsNewPosition()
    {
        Apply((7, 0, 0, 0));
        Apply();
        Apply((7, 300, 0, 0));
        _view.Render(0.11f, 0f);
        var b = _view.GetBuffer(0);
        // The origin is already at x 3, not eased from 0. b[5] is 1, where a dying enemy at the
        // same time reads 0.75.
        Assert.Equal(new[] { 3f, 1f }, new[] { b[3], b[5] });
    }

    [Fact]
    public void Render_EasesPositionAndFacingTowardTheTarget_WithAWalkHop()
    {
        _view.Configure(0, Identity, new Color(0.2f, 0.4f, 0.6f), 4, 1f);
        Apply((1, 0, 0, 0));
        Apply((1, 100, 0, 0));
        _view.Render(1 / 60f, 0f);
        Assert.Equal(1, _view.GetCount(0));
        var b = _view.GetBuffer(0);
        // After 1/60 s the position covers 1 - e^(-12/60) of the one-unit move, about 0.181. The
        // facing turns by 1 - e^(-8/60) of a quarter turn.
        Assert.Equal(1f - MathF.Exp(-12f / 60f), b[3], 4);
        Assert.Equal(MathF.Cos(MathF.PI / 2 * (1f - MathF.Exp(-8f / 60f))), b[0], 4);
        // With height 1 the walk hop in the y origin is |sin 0.7| × 0.07.
        Assert.Equal(MathF.Abs(MathF.Sin(0.7f)) * 0.07f, b[7], 4);
    }

    [Fact]
    public void Render_SwellsAndFadesADyingEnemy_ThenRemovesItAfterTheDeathTime()
    {
        Apply((1, 0, 0, 0));
        Apply();
        _view.Render(0.11f, 0f);
        var b = _view.GetBuffer(0);
        Assert.Equal(1.35f, b[0], 3);
        Assert.Equal(0.75f, b[5], 2);
        // After 0.11 + 0.12 = 0.23 s in total, the dying enemy is gone from both the count and
        // type 0's buffer.
        _view.Render(0.12f, 0f);
        Assert.Equal(0, _view.Count);
        Assert.Equal(0, _view.GetCount(0));
    }

    [Fact]
    public void Render_DrawsNothingPastTheCapacity()
    {
        _view.Configure(0, Identity, new Color(0.2f, 0.4f, 0.6f), 1, 0f);
        Apply((1, 0, 0, 0), (2, 100, 0, 0));
        _view.Render(0f, 0f);
        // Count still tracks both enemies, but capacity 1 allows only one instance to be drawn.
        Assert.Equal(2, _view.Count);
        Assert.Equal(1, _view.GetCount(0));
    }

    [Fact]
    public void Render_SkipsUnconfiguredTypes()
    {
        _view.Configure(2, Identity, new Color(0.2f, 0.4f, 0.6f), 4, 0f);
        Apply((1, 0, 0, 1), (2, 0, 0, 2), (3, 0, 0, 5));
        _view.Render(0f, 0f);
        // Types 1 and 5 are never configured, so only the type 2 enemy is drawn, and configured
        // type 0 has none.
        Assert.Equal(new[] { 0, 1 }, new[] { _view.GetCount(0), _view.GetCount(2) });
    }
}
