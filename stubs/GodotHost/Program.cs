// Stands in for the Godot engine's side of a game: it starts the game assembly as the engine does,
// then plays the host's part of a few frames in place of the game's scene scripts (not in this repo).
using System;
using System.Linq;
using Godot;
using GodotHost;

Console.WriteLine($"start: {Host.Start()}");
var core = new SwarmLike.SwarmCore();
var view = new SwarmLike.SwarmView();

// Five units chase two players; unit 2 is dead, unit 3 is stunned, unit 4 is slowed and poisoned.
var pos = new[] { new Vector2(-3, 0), new Vector2(3, 1), new Vector2(0, 4), new Vector2(-1, -4), new Vector2(5, -3) };
var types = new byte[] { 0, 0, 0, 0, 1 };
var hp = new float[] { 10, 10, 0, 10, 10 };
float[] slowT = { 0, 0, 0, 0, 1 }, slowAmt = { 1, 1, 1, 1, 0.5f }, stunT = { 0, 0, 0, 2, 0 }, poisonT = { 0, 0, 0, 0, 1 };
var buffT = new float[5];
var players = new[] { new Vector2(-6, 0), new Vector2(6, 0) };
// An obstacle stands between unit 1 and its player.
var obsPos = new[] { new Vector2(4.5f, 1) };
const float Dt = 0.25f;
for (int tick = 0; tick < 3; tick++)
{
    var mul = core.SpeedMul(slowT, slowAmt, buffT, stunT, poisonT, 1.5f, 0.8f);
    pos = core.Step(pos, types, hp, new[] { 0.5f, 0.7f }, new[] { 4f, 2f }, new byte[] { 0, 1 }, players,
        Array.Empty<Vector2>(), Array.Empty<byte>(), Dt, tick & 1, 8, 8f, obsPos, new[] { 1f }, mul);
    foreach (var timers in new[] { slowT, stunT, poisonT }) core.Decay(timers, Dt, 0f);
    Console.WriteLine($"tick {tick}: mul [{string.Join(" ", mul)}] pos [{string.Join(" ", pos.Select(p => $"({p.X:F2},{p.Y:F2})"))}]");
    Console.WriteLine($"  timers slow [{string.Join(" ", slowT)}] stun [{string.Join(" ", stunT)}] poison [{string.Join(" ", poisonT)}]");
}

// Snapshot records as the server sends them: id u16, x and z i16 times PosQ, type u8.
const float PosQ = 100f;
byte[] Snapshot(int leaveOut)
{
    var ids = Enumerable.Range(0, pos.Length).Where(i => hp[i] > 0 && i != leaveOut).ToArray();
    var data = new byte[ids.Length * 7];
    for (int k = 0; k < ids.Length; k++)
    {
        short x = (short)(pos[ids[k]].X * PosQ), z = (short)(pos[ids[k]].Y * PosQ);
        BitConverter.TryWriteBytes(data.AsSpan(k * 7), (ushort)ids[k]);
        BitConverter.TryWriteBytes(data.AsSpan(k * 7 + 2), x);
        BitConverter.TryWriteBytes(data.AsSpan(k * 7 + 4), z);
        data[k * 7 + 6] = types[ids[k]];
    }
    return data;
}

float[] identity = { 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0 };
view.Configure(0, identity, new Color(0.8f, 0.2f, 0.2f), 8, 1f);
view.Configure(1, identity, new Color(0.2f, 0.6f, 0.9f), 8, 1.5f);
var snapshot = Snapshot(-1);
Console.WriteLine($"removed: [{string.Join(" ", view.ApplyEnemies(snapshot, 0, snapshot.Length / 7, PosQ))}]");
view.Render(1 / 60f, 0f);
Console.WriteLine($"count: {view.Count}, type 0: {view.GetCount(0)}, type 1: {view.GetCount(1)}");
Console.WriteLine($"type 1 first instance: [{string.Join(" ", view.GetBuffer(1).Take(16).Select(v => v.ToString("F2")))}]");

// Enemy 4 leaves the snapshot: it is reported once, then swells, fades and goes.
snapshot = Snapshot(4);
Console.WriteLine($"removed: [{string.Join(" ", view.ApplyEnemies(snapshot, 0, snapshot.Length / 7, PosQ).Select(v => v.ToString("F2")))}]");
int frames = 0;
for (; view.Count == 4 && frames < 60; frames++) view.Render(1 / 60f, frames / 60f);
Console.WriteLine($"after {frames} frames: count {view.Count}, type 1: {view.GetCount(1)}");
Console.WriteLine($"scripts loaded: {string.Join(", ", Host.LoadedScripts)}");
