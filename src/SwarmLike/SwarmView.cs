using System.Collections.Generic;
using Godot;

namespace SwarmLike;

// Client-side enemy representation: per-enemy target position + variety
// (color/scale). Between snapshots each enemy eases toward its latest target
// position and facing, so sparse updates still render smoothly every frame.
//
// Render() packs every enemy into one transform+color buffer per type
// (16 floats per instance); the caller reads it with GetBuffer/GetCount.
// Walk bob and the death swell/fade are computed here.
public partial class SwarmView : RefCounted
{
    private const float DeathTime = 0.22f;

    private readonly Dictionary<int, State> _states = new();
    private readonly List<int> _toRemove = new();

    private uint _snapshot;

    private float[][] _fix = System.Array.Empty<float[]>();
    private Color[] _color = System.Array.Empty<Color>();
    private float[][] _buf = System.Array.Empty<float[]>();
    private int[] _count = System.Array.Empty<int>();
    private float[] _height = System.Array.Empty<float>();

    private sealed class State
    {
        public Vector3 Cur, Tgt;
        public int Type;
        public bool Flash;
        public float Yaw;
        public float Dying;   // >0: counting up through death anim
        public uint Seen;     // snapshot-id last ACTIVE in
    }

    public void Configure(int type, float[] fix12, Color color, int capacity, float height)
    {
        if (type >= _fix.Length)
        {
            System.Array.Resize(ref _fix, type + 1);
            System.Array.Resize(ref _color, type + 1);
            System.Array.Resize(ref _buf, type + 1);
            System.Array.Resize(ref _count, type + 1);
            System.Array.Resize(ref _height, type + 1);
        }
        _fix[type] = fix12;
        _color[type] = color;
        _buf[type] = new float[capacity * 16];
        _count[type] = 0;
        _height[type] = height;
    }

    // `count` records of 7 bytes: `id=u16, pos=i16x2/posQ, type=u8`
    // (high bit of the type byte = hit flash).
    // Returns flat `[x y z typeF x y z typeF ...]` for enemies that left the
    // snapshot this tick so the caller can react at their position.
    public float[] ApplyEnemies(byte[] data, int offset, int count, float posQ)
    {
        _snapshot++;
        for (int i = 0; i < count; i++)
        {
            int o = offset + i * 7;
            int id = data[o] | (data[o + 1] << 8);
            var p = new Vector3(
                (short)(data[o + 2] | (data[o + 3] << 8)) / posQ,
                0f,
                (short)(data[o + 4] | (data[o + 5] << 8)) / posQ);
            int typeByte = data[o + 6];

            State s;
            // A dying or unknown id gets a fresh State, so a reused id starts alive and snaps to
            // its new position instead of easing from where the old one died.
            if (!_states.TryGetValue(id, out s) || s.Dying > 0f)
            {
                s = new State { Cur = p, Yaw = 0f };
                _states[id] = s;
            }
            s.Tgt = p;
            s.Type = typeByte & 0x7f;
            s.Flash = (typeByte & 0x80) != 0;
            s.Seen = _snapshot;
        }

        var removed = new List<float>();
        foreach (var (_, s) in _states)
        {
            if (s.Seen != _snapshot && s.Dying <= 0f)
            {
                // Any positive value marks dying; Render then counts it up, and a later snapshot
                // no longer reports this enemy as removed.
                s.Dying = 0.0001f;
                removed.Add(s.Cur.X);
                removed.Add(s.Cur.Y);
                removed.Add(s.Cur.Z);
                removed.Add(s.Type);
            }
        }
        return removed.ToArray();
    }

    public int Count => _states.Count;

    // Call once per rendered frame, after ApplyEnemies.
    public void Render(float delta, float time)
    {
        for (int i = 0; i < _count.Length; i++) _count[i] = 0;

        // Frame-rate-independent easing: at delta = 1/60, posLerp = 1 - e^-0.2 ≈ 0.18 of the
        // remaining gap per frame.
        float posLerp = 1f - Mathf.Exp(-12f * delta);
        float rotLerp = 1f - Mathf.Exp(-8f * delta);
        _toRemove.Clear();

        foreach (var (id, s) in _states)
        {
            int type = s.Type;
            if (type >= _fix.Length || _fix[type] == null) continue;

            float scale = 1f, alpha = 1f;
            Color col = s.Flash ? new Color(1.8f, 1.8f, 1.8f, 1f) : _color[type];

            if (s.Dying > 0f)
            {
                s.Dying += delta;
                float p = s.Dying / DeathTime;
                if (p >= 1f) { _toRemove.Add(id); continue; }
                // Swells to 1.35 by the halfway point, then holds there while fading.
                scale = 1f + 0.35f * Mathf.Sin(Mathf.Min(p * 2f, 1f) * Mathf.Pi * 0.5f);
                // At p = 0.5 alpha is 0.75; it never drops below 0.05.
                alpha = Mathf.Max(1f - p * p, 0.05f);
                col = new Color(1.8f, 1.8f, 1.8f, 1f).Lerp(_color[type], p);
            }
            else
            {
                Vector3 dir = s.Tgt - s.Cur;
                // Facing holds when the gap is under 0.02 units (0.0004 squared), so near-arrived
                // enemies don't spin on tiny moves.
                if (dir.LengthSquared() > 0.0004f)
                    s.Yaw = Mathf.LerpAngle(s.Yaw, Mathf.Atan2(dir.X, dir.Z), rotLerp);
                s.Cur = s.Cur.Lerp(s.Tgt, posLerp);
            }

            int n = _count[type];
            var buf = _buf[type];
            // Past the configured capacity, further enemies of this type are not drawn this frame.
            if ((n + 1) * 16 > buf.Length) continue;
            var fix = _fix[type];

            float cy = Mathf.Cos(s.Yaw), sy = Mathf.Sin(s.Yaw);
            // The id offsets the phase so enemies don't hop in unison; the peak is 7% of the
            // type's height.
            float hop = s.Dying > 0f ? 0f : Mathf.Abs(Mathf.Sin(time * 9f + id * 0.7f)) * 0.07f * _height[type];

            // 12 floats of row-major 3x4 transform, then 4 of color. Alpha scales the vertical row
            // and offset, so the body flattens as it fades.
            int o = n * 16;
            for (int r = 0; r < 3; r++)
            {
                float sx = fix[r], sz = fix[6 + r];
                buf[o + r]     = (cy * sx + sy * sz) * scale;
                buf[o + 4 + r] = fix[3 + r] * alpha;
                buf[o + 8 + r] = (-sy * sx + cy * sz) * scale;
            }
            buf[o + 3]  = s.Cur.X + (cy * fix[9] + sy * fix[11]) * scale;
            buf[o + 7]  = s.Cur.Y + fix[10] * alpha + hop;
            buf[o + 11] = s.Cur.Z + (-sy * fix[9] + cy * fix[11]) * scale;
            buf[o + 12] = col.R;
            buf[o + 13] = col.G;
            buf[o + 14] = col.B;
            buf[o + 15] = col.A;
            _count[type] = n + 1;
        }

        // Removed after the loop because the dictionary can't change while it is being enumerated.
        foreach (int id in _toRemove) _states.Remove(id);
    }

    public float[] GetBuffer(int type) => _buf[type];
    public int GetCount(int type) => _count[type];
}
