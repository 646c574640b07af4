using System;

namespace LoveSaver {

/// <summary>The hearts' settings.</summary>
internal class Settings {
    public float DensityScale = 1f;                                  // spacing and size of the hearts; smaller gives more
    public float SceneSeconds = 20f;                                 // length of one scene
}

/// <summary>
/// One heart's pose: position, rotation, half-size, glow, how calm its spin is, and its kind's action
/// (burst or kiss).
/// </summary>
internal struct Pose {
    public V3 P; public Q R; public float S, Glow, Calm, A;
}

internal struct V3 {
    public float X, Y, Z;
    public V3(float x, float y, float z) { X = x; Y = y; Z = z; }
    public float Len { get { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); } }
    public V3 Norm { get { return this * (1f / Len); } }
    public static V3 Cross(V3 a, V3 b) { return new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }
    public static V3 Lerp(V3 a, V3 b, float t) { return a + (b - a) * t; }
    public static V3 operator +(V3 a, V3 b) { return new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
    public static V3 operator -(V3 a, V3 b) { return new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
    public static V3 operator *(V3 a, float s) { return new V3(a.X * s, a.Y * s, a.Z * s); }
}

/// <summary>A unit quaternion: vector part X, Y, Z and scalar W.</summary>
internal struct Q {
    public float X, Y, Z, W;
    public Q(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
    public static readonly Q Id = new Q(0, 0, 0, 1);

    public static Q Axis(V3 axis, float angle) {
        V3 v = axis.Norm * (float)Math.Sin(angle / 2);
        return new Q(v.X, v.Y, v.Z, (float)Math.Cos(angle / 2));
    }

    // The rotation of a * b applies b first.
    public static Q operator *(Q a, Q b) {
        return new Q(a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
                     a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
                     a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
                     a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
    }

    public static Q Slerp(Q a, Q b, float t) {
        float d = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
        // q and -q are the same rotation; flipping b takes the shorter arc.
        if (d < 0) { b = new Q(-b.X, -b.Y, -b.Z, -b.W); d = -d; }
        float wa = 1 - t, wb = t;
        // Nearly equal rotations blend linearly, as sin(th) would divide by almost 0.
        if (d < 0.9995f) {
            double th = Math.Acos(d), s = Math.Sin(th);
            wa = (float)(Math.Sin((1 - t) * th) / s); wb = (float)(Math.Sin(t * th) / s);
        }
        return Unit(a.X * wa + b.X * wb, a.Y * wa + b.Y * wb, a.Z * wa + b.Z * wb, a.W * wa + b.W * wb);
    }

    /// <summary>
    /// The shortest turn of +Z, a heart's face, onto dir: axis Z × dir, and 1 + cos as the scalar
    /// gives the half angle once normalised.
    /// </summary>
    public static Q Look(V3 dir) {
        V3 d = dir.Norm;
        return Unit(-d.Y, d.X, 0f, 1f + d.Z);
    }

    private static Q Unit(float x, float y, float z, float w) {
        float l = (float)Math.Sqrt(x * x + y * y + z * z + w * w);
        return new Q(x / l, y / l, z / l, w / l);
    }
}

}
