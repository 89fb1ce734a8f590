/*
 * Moves a swarm of agents held in parallel per-agent arrays. SpeedMul turns status timers into a
 * per-agent factor that Step can take as speedMul. Step rebuilds a sparse grid of living agents
 * and steers each one toward its nearest player, or uses its override velocity. On alternate ticks
 * it adds a separation push from neighbours, then clamps the result to the arena and pushes it out
 * of circular obstacles. The grid and bucket pool are instance state reused on every Step.
 */
using System.Collections.Generic;
using Godot;

namespace SwarmLike;

/// <summary>
/// Hot-path del juego: posiciones de enjambres, multiplicadores de
/// velocidad y decaimiento de temporizadores.
/// </summary>
public partial class SwarmCore : RefCounted
{
    const float Cell = 2f;
    readonly Dictionary<long, List<int>> _grid = new();
    readonly Stack<List<int>> _pool = new(); // blocs reutilizados entre pasos
    static readonly (int, int)[] NeighborCells =
    {
        (0, 0), (1, 0), (-1, 0), (0, 1), (0, -1), (1, 1), (-1, -1), (1, -1), (-1, 1)
    };
    /// <summary>
    /// Puts x in the high 32 bits and y as unsigned in the low bits, so a negative y cannot
    /// sign-extend over x: (1,-1) gives 0x00000001FFFFFFFF.
    /// </summary>
    static long Key(int x, int y) => ((long)x << 32) ^ unchecked((uint)y);
    static int CellOf(float v) => Mathf.FloorToInt(v / Cell);

    // Blocs por celda en diccionario disperso: un hash mapa sigue siendo barato
    // con swarms dispersos, pero evita asignar cientos/miles de bloques vacíos
    // por celda cada tick cuando el arena es grande y los swarms están desperdigados.
    void BuildGrid(Vector2[] pos, float[] hp)
    {
        // Buckets go back to the pool before the dictionary is cleared, so the next build can
        // reuse them.
        foreach (var b in _grid.Values) { b.Clear(); _pool.Push(b); } // reciclar, no realocar
        _grid.Clear();
        for (int i = 0; i < pos.Length; i++)
        {
            // Dead agents are left out, so they neither push others nor count toward maxNeighbors.
            if (hp[i] <= 0f) continue;
            var k = Key(CellOf(pos[i].X), CellOf(pos[i].Y));
            if (!_grid.TryGetValue(k, out var b))
            {
                b = _pool.Count > 0 ? _pool.Pop() : new List<int>(8);
                _grid[k] = b;
            }
            b.Add(i);
        }
    }

    /// <summary>
    /// Factors multiply, and stun forces 0 whatever else is active. For example, slowAmt 0.5 and
    /// poisonMul 0.8 give 0.4, and adding buffMul 1.2 gives 0.48.
    /// </summary>
    public float[] SpeedMul(float[] slowT, float[] slowAmt,
        float[] buffT, float[] stunT, float[] poisonT,
        float buffMul, float poisonMul)
    {
        int n = slowT.Length;
        var o = new float[n];
        for (int i = 0; i < n; i++)
        {
            float m = 1f;
            if (slowT[i] > 0f) m *= slowAmt[i];
            if (poisonT[i] > 0f) m *= poisonMul;  // activo
            if (buffT[i] > 0f) m *= buffMul;      // activo
            if (stunT[i] > 0f) m = 0f;     // stun
            o[i] = m;
        }
        return o;
    }

    const float SEP_STRENGTH = 0.5f;

    public Vector2[] Step(Vector2[] pos, byte[] types, float[] hp,
        float[] radiusByType, float[] speedByType, byte[] noSeparation,
        Vector2[] players, Vector2[] overrideVel, byte[] hasOverride,
        float dt, int parity, int maxNeighbors, float arenaHalf,
        Vector2[] obsPos, float[] obsRadius, float[] speedMul)
    {
        int n = pos.Length;
        BuildGrid(pos, hp);
        var o = new Vector2[n];
        // For dt 1/60 this is about 0.133. Any dt of 0.125 or more caps it at 1.
        float sep_cap = Mathf.Min(1f, 8f * dt);
        for (int i = 0; i < n; i++)
        {
            var p = pos[i];
            if (hp[i] <= 0f) { o[i] = p; continue; }
            int t = types[i];
            float r = radiusByType[t];

            Vector2 v;
            // Agents past the end of hasOverride count as having no override. An override velocity
            // ignores speedMul.
            if (i < hasOverride.Length && hasOverride[i] != 0) v = overrideVel[i];
            else
            {
                float best = float.MaxValue;
                var tp = p; // empate estricto: el primero gana
                for (int pi = 0; pi < players.Length; pi++)
                {
                    float d = p.DistanceSquaredTo(players[pi]);
                    if (d < best) { best = d; tp = players[pi]; }
                }
                float mul_i = i < speedMul.Length ? speedMul[i] : 1f;
                // With no players, or the nearest one within 0.1 units (squared 0.01), the agent
                // stands still instead of normalising a near-zero vector.
                v = best < float.MaxValue && best > 0.01f
                    ? (tp - p).Normalized() * speedByType[t] * mul_i
                    : Vector2.Zero;
            }

            var push = Vector2.Zero;
            // La separación alterna por paridad: cada índice se separa en pasos alternos.
            if (noSeparation[t] == 0 && (i + parity & 1) == 0)
            {
                int ci = CellOf(p.X), cj = CellOf(p.Y);
                int near = 0;
                // Only the 3x3 block of cells is searched, so pairs whose combined radius exceeds
                // Cell may be missed.
                foreach (var (dx, dy) in NeighborCells)
                {
                    if (!_grid.TryGetValue(Key(ci + dx, cj + dy), out var bucket)) continue;
                    foreach (int j in bucket)
                    {
                        if (j == i) continue;
                        near++;
                        var d = p - pos[j];
                        float min = r + radiusByType[types[j]];
                        float lsq = d.LengthSquared();
                        // Agents that nearly coincide are skipped to avoid dividing by a length
                        // near zero.
                        if (lsq < min * min && lsq > 0.0001f)
                        {
                            float len = Mathf.Sqrt(lsq);
                            push += d / len * (min - len);
                        }
                        // near counts every agent examined, not only overlapping ones. Both breaks
                        // are needed to leave the nested loops.
                        if (near >= maxNeighbors) break;
                    }
                    if (near >= maxNeighbors) break;
                }
                // Together with SEP_STRENGTH the net push is push times sep_cap. An overlap of 0.3
                // at dt 1/60 moves the agent about 0.04.
                push *= 2f;
            }

            var np = p + v * dt + push * SEP_STRENGTH * sep_cap;
            // Clamping happens before the obstacle pass, so pushing out of an obstacle can leave
            // the agent outside the arena.
            np.X = Mathf.Clamp(np.X, -arenaHalf, arenaHalf);
            np.Y = Mathf.Clamp(np.Y, -arenaHalf, arenaHalf);
            for (int k = 0; k < obsPos.Length; k++)
            {
                var away = np - obsPos[k];
                float min = r + obsRadius[k];
                float lsq = away.LengthSquared();
                if (lsq < min * min)
                {
                    float len = Mathf.Sqrt(lsq);
                    // An agent at an obstacle's exact centre is pushed out to the right. Obstacles
                    // are handled in order, so a later one can push the agent back into an earlier
                    // one.
                    np = obsPos[k] + (len > 0.001f ? away / len : Vector2.Right) * min;
                }
            }
            o[i] = np;
        }
        return o;
    }

    public float[] Decay(float[] values, float dt, float minValue)
    {
        // Changes the caller's array in place and returns that same array.
        for (int i = 0; i < values.Length; i++) values[i] = Mathf.Max(minValue, values[i] - dt);
        return values;
    }
}
