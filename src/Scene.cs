/*
 * Computes every heart's pose for each frame across three scenes that repeat in turn: a tilted
 * stream of drifting hearts, rings that follow a heart curve, and a grid whose hearts gather into
 * a figure eight that morphs into a heart and then scatter. Evaluate uses Timeline to find the
 * current scene and the crossfade amount, fills buffer a with the current scene and, while fading,
 * buffer b with the next one, then blends each index into a. Finish then adds per-index spin,
 * burst and kiss animation driven by the Kind array. The buffers are reused across frames, so the
 * array Evaluate hands out is overwritten by the next call. The heart-curve tables are static and
 * are built once by the first constructor.
 */
using System;

namespace LoveSaver {

internal class Choreo {
    public const float CAM_D = 3f;
    /// <summary>
    /// The scenes treat the view as x in ±Aspect and y in ±1 (the local `half` is 1), so a wider
    /// aspect means more hearts.
    /// </summary>
    public float Aspect;
    /// <summary>
    /// dens widens the spacing and shrinks each heart by the same factor, so coverage stays similar
    /// while the count drops; sceneLen is the length of each scene in seconds.
    /// </summary>
    private readonly float dens, sceneLen;
    public const int KINDS = 7;
    /// <summary>
    /// a holds the current scene and is also the output; b holds the incoming scene only while a
    /// crossfade is running.
    /// </summary>
    private Pose[] a = new Pose[0], b = new Pose[0];
    /// <summary>
    /// Kind is chosen per index rather than per scene, so a given slot keeps its behaviour when the
    /// scene changes.
    /// </summary>
    public int[] Kind = new int[0];
    private const float TRANS = 4.5f;                                    // crossfade from scene A into scene B
    /// <summary>
    /// Morph, SwoopAmount and SceneEntwine all take Mod(lt, CYC), so their breakpoints (2.5, 8, 10,
    /// 13.5, 16.5) have to stay below 19.
    /// </summary>
    private const float CYC = 19f;

    public Choreo(float aspect, Settings st) {
        Aspect = aspect; dens = st.DensityScale; sceneLen = st.SceneSeconds; BuildHeartCurve();
    }

    // ---------------------------------------------------------------- helpers
    private static float Hash(int i, int salt) {
        // Gives a repeatable pseudo-random value in [0,1) from the fractional part of a scaled
        // sine; each salt yields a separate stream, so a salt number picks one trait per index.
        double x = Math.Sin(i * 12.9898 + salt * 78.233) * 43758.5453;
        return (float)(x - Math.Floor(x));
    }
    /// <summary>
    /// Clamped smoothstep: 0.5 gives 0.5, and 0.25 gives 0.0625·2.5 = 0.15625.
    /// </summary>
    private static float Smooth(float x) { x = Math.Max(0f, Math.Min(1f, x)); return x * x * (3 - 2 * x); }
    private static float Sin(double x) { return (float)Math.Sin(x); }
    private static float Cos(double x) { return (float)Math.Cos(x); }
    /// <summary>
    /// Unlike %, the result stays non-negative for positive m: Mod(-0.3, 1) is 0.7, which lets
    /// callers pass times minus a delay.
    /// </summary>
    private static float Mod(float x, float m) { float r = x % m; return r < 0 ? r + m : r; }

    /// <summary>
    /// Walks the cumulative KWEIGHT. For h = 0.3, acc reaches 0.24 (no) and then 0.41 (yes), so the
    /// kind is 1; if float rounding lets h pass the total, the last kind is returned.
    /// </summary>
    private static int PickKind(float h) {
        float acc = 0;
        for (int k = 0; k < KINDS; k++) { acc += KWEIGHT[k]; if (h < acc) return k; }
        return KINDS - 1;
    }

    /// <summary>
    /// Grows a, b and Kind together to at least double their size, so a count that wobbles with
    /// Aspect or density does not reallocate every frame. Only the new Kind slots get a hashed
    /// kind; index 0 is pinned to kind 0 so the central heart of SceneHearts bursts.
    /// </summary>
    private void Ensure(int n) {
        if (a.Length >= n) return;
        int cap = Math.Max(n, a.Length * 2);
        Array.Resize(ref a, cap); Array.Resize(ref b, cap);
        int old = Kind.Length;
        Array.Resize(ref Kind, cap);
        for (int i = old; i < cap; i++) Kind[i] = PickKind(Hash(i, 1));
        Kind[0] = 0;
    }

    /// <summary>
    /// With sceneLen = 30 and t = 88: c ≈ 2.93, scene 2, local 28 &gt; 25.5, so blend =
    /// Smooth(2.5/4.5 ≈ 0.556) ≈ 0.58. Scenes run in the order 0, 1, 2, 0.
    /// </summary>
    public void Timeline(double t, out int scene, out float local, out float blend) {
        double c = t / sceneLen;
        scene = (int)Math.Floor(c) % 3;
        local = (float)(t - Math.Floor(c) * sceneLen);
        blend = local > sceneLen - TRANS ? Smooth((local - (sceneLen - TRANS)) / TRANS) : 0f;
    }

    // ------------------------------------ scene 1: many floats, one heart beat
    private int SceneFloat(bool toB, float t) {
        float asp = Aspect, half = 1f;
        V3 dir = new V3(0.28f, 1f, 0f).Norm;
        V3 cross = new V3(dir.Y, -dir.X, 0f);
        float pitch = 0.30f * dens, rowPitch = 0.27f * dens;
        // Projects the screen half-extents onto the tilted row direction and onto its
        // perpendicular, plus a margin, so the rotated grid still covers the corners.
        float halfRow = asp * Math.Abs(dir.X) + half * Math.Abs(dir.Y) + 0.45f;
        float halfCross = asp * Math.Abs(cross.X) + half * Math.Abs(cross.Y) + 0.35f;
        int rows = (int)Math.Ceiling(2 * halfCross / rowPitch);
        int per = (int)Math.Ceiling(2 * halfRow / pitch);
        int n = rows * per;
        Ensure(n);
        var p = toB ? b : a;
        float L = per * pitch;
        float driftAmp = 0.55f * asp;
        V3 drift0 = new V3(driftAmp * Sin(0.13 * t), 0.5f * Sin(0.09 * t + 2), 0f);
        for (int k = 0; k < n; k++) {
            int row = k / per, pos = k % per;
            float speed = 0.14f + 0.22f * Hash(row, 3);
            // Each row scrolls along dir at its own hashed speed and offset, wrapping every L
            // units so it never runs out.
            float s = Mod(pos * pitch + t * speed + Hash(row, 5) * L, L) - L / 2f;
            float wob = (float)(t * 0.9 + s * 2.2 + row * 1.7);
            float across = (row - (rows - 1) * 0.5f) * rowPitch + 0.10f * Sin(wob);

            V3 pos3 = dir * s + cross * across;
            // The beat is delayed by distance from the slowly drifting centre, so each pulse
            // spreads out across the stream.
            float bt = Beat(t - (pos3 - drift0).Len * 0.55f);
            pos3 += new V3(0, 0, 0.32f * bt - 0.05f + 0.05f * Sin(t * 0.7 + k));

            var tilt = Q.Axis(new V3(0, 0, 1), -0.16f - 0.35f * Cos(wob))
                     * Q.Axis(new V3(0, 1, 0), 0.5f * Sin(t * 0.6 + k * 0.9))
                     * Q.Axis(new V3(1, 0, 0), 0.25f * Cos(t * 0.8 + k) - 0.4f * bt);
            p[k].P = pos3; p[k].R = tilt;
            // Size divides by dens to balance the wider pitch, then swells with the beat and
            // varies by ±8% per index.
            p[k].S = 0.105f / dens * (1f + 0.45f * bt) * (0.92f + 0.16f * Hash(k, 9));
            p[k].Glow = 0.9f * bt; p[k].Calm = 0;
        }
        return n;
    }

    // ------------------------------------------ scene 2: nested heart rings
    private static float[] hx, hy, hs;
    private static float hLen;
    private const int HN = 720;
    /// <summary>
    /// Samples the well-known parametric heart curve (scaled by 1/17 and raised 0.15) at HN+1
    /// points, closing the loop. hs accumulates arc length so HeartAt can place hearts by distance
    /// and keep them evenly spaced.
    /// </summary>
    private static void BuildHeartCurve() {
        if (hx != null) return;
        hx = new float[HN + 1]; hy = new float[HN + 1]; hs = new float[HN + 1];
        for (int i = 0; i <= HN; i++) {
            double t = 2 * Math.PI * i / HN;
            hx[i] = (float)(16 * Math.Pow(Math.Sin(t), 3) / 17.0);
            hy[i] = (float)((13 * Math.Cos(t) - 5 * Math.Cos(2 * t) - 2 * Math.Cos(3 * t) - Math.Cos(4 * t)) / 17.0 + 0.15);
            if (i > 0) hs[i] = hs[i - 1] + (float)Math.Sqrt(
                (hx[i] - hx[i - 1]) * (hx[i] - hx[i - 1]) + (hy[i] - hy[i - 1]) * (hy[i] - hy[i - 1]));
        }
        hLen = hs[HN];
    }

    /// <summary>
    /// Two Gaussian pulses in each 0.88 s period, at phase 0.05 (height 1) and phase 0.27 (height
    /// 0.65), and near zero in between.
    /// </summary>
    public static float Beat(float t) {
        float ph = Mod(t, 0.88f);                                    // a lub-DUB every ~0.88 s
        return (float)(Math.Exp(-Math.Pow((ph - 0.05) / 0.045, 2)) + 0.65 * Math.Exp(-Math.Pow((ph - 0.27) / 0.05, 2)));
    }

    private int SceneHearts(bool toB, float t) {
        float asp = Aspect;
        V3 drift = new V3(0.30f * asp * Sin(0.11 * t), 0.22f * Sin(0.153 * t + 1), 0f);
        float step = 0.36f * dens, u0 = 0.50f;
        // rMax bounds the ring scale from the screen diagonal plus the drift margins, so the outer
        // bands reach past the corners.
        float rMax = ((float)Math.Sqrt(asp * asp + 1) + 0.30f * asp + 0.30f) / 0.44f;
        int bands = (int)Math.Ceiling((rMax - u0) / step) + 1;
        // n starts at 1 for the central heart at index 0. This sum has to use the same per formula
        // as the fill loop, or j would not end at n.
        int n = 1;
        for (int band = 0; band < bands; band++) {
            float u = u0 + band * step;
            n += Math.Max(6, (int)Math.Round(hLen * u / (0.24f * dens)));
        }
        Ensure(n);
        var p = toB ? b : a;
        float S = Beat(t);
        p[0].P = drift + new V3(0, 0.02f, 0.20f);
        p[0].R = Q.Axis(new V3(0, 1, 0), 0.5f * Sin(t * 0.5)) * Q.Axis(new V3(1, 0, 0), 0.2f * Sin(t * 0.37));
        p[0].S = 0.34f * (1f + 0.18f * S); p[0].Glow = S; p[0].Calm = 1f;
        int j = 1;
        for (int band = 0; band < bands; band++) {
            float u = u0 + band * step;
            int per = Math.Max(6, (int)Math.Round(hLen * u / (0.24f * dens)));
            // Dividing by the ring length hLen·u turns 0.10–0.30 units per second into a fraction
            // of the curve, so big and small rings move at the same linear speed; bands alternate
            // direction.
            float sp = (0.10f + 0.20f * Hash(band, 7)) / (hLen * u) * (band % 2 == 0 ? 1 : -1);
            float ph0 = Hash(band, 11);
            float bt = Beat(t - 0.07f * band);
            float scale = u * (1f + 0.030f * bt);
            for (int m = 0; m < per; m++) {
                float tang;
                V3 c = HeartAt(ph0 + sp * t + (float)m / per, out tang);
                p[j].P = drift + c * scale + new V3(0, 0, 0.07f * Sin(tang * 3f + t + m) + 0.25f * bt);
                // Aligns each heart with the curve tangent and adds π on reversed bands, so hearts
                // face the way they travel.
                p[j].R = Q.Axis(new V3(0, 0, 1), tang + (sp > 0 ? 0f : (float)Math.PI) + 0.25f)
                       * Q.Axis(new V3(0, 1, 0), 0.45f * Sin(t * 0.9 + m * 1.3 + band))
                       * Q.Axis(new V3(1, 0, 0), -0.4f * bt);
                p[j].S = 0.10f / dens * (1f + 0.35f * bt) * (0.92f + 0.16f * Hash(j, 9));
                p[j].Glow = bt; p[j].Calm = 0.65f;
                j++;
            }
        }
        return n;
    }

    /// <summary>
    /// Binary-searches hs for the segment that holds arc distance s and interpolates inside it. The
    /// Max guard avoids dividing by zero on an empty segment, and ang is that segment's direction.
    /// </summary>
    private static V3 HeartAt(float u, out float ang) {
        float s = Mod(u, 1f) * hLen;
        int lo = 0, hi = HN;
        while (hi - lo > 1) { int m = (lo + hi) >> 1; if (hs[m] <= s) lo = m; else hi = m; }
        float f = (s - hs[lo]) / Math.Max(1e-6f, hs[hi] - hs[lo]);
        ang = (float)Math.Atan2(hy[hi] - hy[lo], hx[hi] - hx[lo]);
        return new V3(hx[lo] + (hx[hi] - hx[lo]) * f, hy[lo] + (hy[hi] - hy[lo]) * f, 0f);
    }

    // --------------------------------------------- scene 3: two hearts entwining
    public static V3 Rot(Q q, V3 v) {
        // Rotates v by a unit quaternion using v + w·t + u×t, where t = 2·(u×v).
        V3 u = new V3(q.X, q.Y, q.Z), tt = V3.Cross(u, v) * 2f;
        return v + tt * q.W + V3.Cross(u, tt);
    }

    /// <summary>
    /// Lerps a figure eight of the form (cos/(1+sin²), sin·cos/(1+sin²)) toward a stretched heart,
    /// then applies a slow wobble rotation shared by every point.
    /// </summary>
    private static V3 Loop(float th, float morph, float t) {
        float s = Sin(th), c = Cos(th), r = 1 + s * s;
        V3 eight = new V3(1.55f * c / r, 1.15f * s * c / r, 0.35f * s);
        float ang; V3 h = HeartAt(th / (2 * (float)Math.PI) + 0.5f, out ang);
        V3 joined = new V3(h.X * 1.2f, h.Y * 1.1f - 0.05f, 0.25f * Sin(2 * th));
        V3 p = V3.Lerp(eight, joined, morph);
        var q = Q.Axis(new V3(0.3f, 1, 0.1f), 0.35f * Sin(t * 0.21)) * Q.Axis(new V3(1, 0, 0), 0.25f * Sin(t * 0.17 + 1));
        return Rot(q, p);
    }
    private static float Morph(float c) {                            // 0..1: the figure eight, then the heart
        // Holds the figure eight for the first 8 s of the cycle and eases it into the heart over
        // 8–10 s.
        if (c < 8) return 0;
        if (c < 10) return Smooth((c - 8) / 2f);
        return 1;
    }

    public float SwoopAmount(float lt) {                            // extra high arc while the loop is formed
        // Ramps in over 2.5–5.5 s, holds until 13.5 s and ramps out by 16.5 s, following the
        // gather and split phases of SceneEntwine.
        float c = Mod(lt, CYC);
        if (c < 2.5f) return 0;
        if (c < 5.5f) return Smooth((c - 2.5f) / 3f);
        if (c < 13.5f) return 1;
        if (c < 16.5f) return 1f - Smooth((c - 13.5f) / 3f);
        return 0;
    }

    private int SceneEntwine(bool toB, float t, float lt) {
        float asp = Aspect, half = 1f;
        float pitch = 0.255f * dens;
        int cols = (int)Math.Ceiling(2 * asp / pitch), rows = (int)Math.Ceiling(2 * half / pitch);
        int n = cols * rows;
        Ensure(n);
        var p = toB ? b : a;
        // Three consecutive indices share one point on the loop, so groups = ceil(n/3).
        int groups = (n + 3 - 1) / 3;

        float cyc = Mod(lt, CYC);
        float morph = Morph(cyc);
        float rDiag = (float)Math.Sqrt(asp * asp + half * half);
        for (int k = 0; k < n; k++) {
            int col = k % cols, row = k / cols;
            V3 g = new V3((col - (cols - 1) * 0.5f) * pitch, (row - (rows - 1) * 0.5f) * pitch, 0f);
            float rr = g.Len / rDiag;
            float gx = g.X / 0.82f, gy = (g.Y + 0.08f) / 0.82f;
            float f = gx * gx + gy * gy - 1f;
            // Tests the implicit heart (x²+y²−1)³ − x²y³ < 0 on scaled grid coordinates.
            bool inside = f * f * f - gx * gx * gy * gy * gy < 0f;           // inside the heart outline

            float bt = Beat(t - g.Len * 0.6f);
            Pose pr = default(Pose);
            pr.P = g + new V3(0, 0, (inside ? 0.12f : 0f) + 0.07f * bt);
            pr.R = Q.Axis(new V3(1, 0, 0), 0.25f * Sin(6.0 * rr - 2.0 * t)) * Q.Axis(new V3(0, 1, 0), 0.2f * Sin(t * 0.8 + k));
            pr.S = 0.105f / dens * (inside ? 1.1f + 0.2f * bt : 1f);
            pr.Glow = inside ? 0.45f + 0.55f * bt : 0.25f * bt;
            pr.A = 0;

            // Slots 0 and 1 circle the loop point on opposite sides (π apart) at radius 0.19,
            // across the tangent, while slot 2 stays on the centre line, which forms a braid.
            int slot = k % 3, group = k / 3;
            float P = (float)group / groups;
            float th = (float)(P * 2 * Math.PI + t * 0.22f);
            V3 o = Loop(th, morph, t);
            V3 tang = Loop(th + 0.01f, morph, t) - o;
            // Builds the cross frame from a finite-difference tangent taken 0.01 rad ahead.
            V3 T = tang.Norm, h0 = V3.Cross(T, new V3(0, 0, 1)).Norm, h1 = V3.Cross(T, h0);
            if (slot < 2) {
                float ang = th * 7 + t * 1.3f + slot * (float)Math.PI;
                o += (h0 * Cos(ang) + h1 * Sin(ang)) * 0.19f;
            }
            Pose h = default(Pose);
            h.P = new V3(o.X * 1.05f, o.Y, o.Z - 0.15f);
            h.R = Q.Look(tang) * Q.Axis(new V3(0, 0, 1), t * 1.5f + k);
            h.S = (slot < 2 ? 0.13f : 0.11f) / dens;
            h.Glow = 0.35f + 0.65f * (float)Math.Pow(0.5 + 0.5 * Math.Sin(th * 4 - t * 2.5 + slot), 4);
            h.A = 0;

            float at;
            // The gather starts later with distance from the centre, up to 1.4 s at the corners;
            // the split is staggered by a hashed delay of up to 1.3 s.
            if (cyc < 2.50f) at = 0;                                          // intro: single swirls only
            else if (cyc < 13.5f) at = Smooth((cyc - 2.50f - 1.4f * rr) / 1.6f);  // inward ripple
            else at = 1f - Smooth((cyc - 13.5f - 1.3f * Hash(k, 13)) / 1.7f);     // they split

            // The sin(π·at) lift peaks halfway, so hearts arc upward between the grid and the
            // loop.
            p[k].P = V3.Lerp(pr.P, h.P, at) + new V3(0, 0, 0.9f * Sin(Math.PI * at));
            p[k].R = Q.Slerp(pr.R, h.R, at);
            p[k].S = pr.S + (h.S - pr.S) * at;
            p[k].Glow = pr.Glow + (h.Glow - pr.Glow) * at;
            p[k].Calm = 0;
        }
        return n;
    }

    // ------------------------------------------------------ scene transitions
    private int Scene(int id, bool toB, float t, float lt) {
        if (id == 0) { return SceneFloat(toB, t); }
        if (id == 1) { return SceneHearts(toB, t); }
        return SceneEntwine(toB, t, lt);
    }

    /// <summary>
    /// Returns nine values, lerped from the current scene's row toward the next scene's row by the
    /// same blend Evaluate uses.
    /// </summary>
    public float[] Palette(double t) {
        int sc; float local, blend;
        Timeline(t, out sc, out local, out blend);   // blend is smoothed
        float[][] p = {
            new[]{ 1.00f, 0.22f, 0.55f,  1.00f, 0.680f, 0.28f,  0.40f, 0.05f, 0.25f },
            new[]{ 1.00f, 0.08f, 0.20f,  0.72f, 0.450f, 1.00f,  0.32f, 0.03f, 0.12f },
            new[]{ 0.92f, 0.25f, 1.00f,  1.00f, 0.550f, 0.42f,  0.25f, 0.04f, 0.32f } };
        float[] A = p[sc], B = p[(sc + 1) % 3], o = new float[9];
        for (int k = 0; k < 9; k++) o[k] = A[k] + (B[k] - A[k]) * blend;
        return o;
    }

    public int Evaluate(double time, out Pose[] outp, out float swoop) {
        int sc; float local, blend;
        Timeline(time, out sc, out local, out blend);
        float t = (float)time, off = sceneLen - TRANS;
        int nextId = (sc + 1) % 3;
        // Scene 2's clock keeps running across its fade-in: lt2 covers 0…TRANS while scene 1 fades
        // out, and then lt starts at TRANS.
        float lt = sc == 2 ? local + TRANS : 0f, lt2 = nextId == 2 ? Math.Max(0f, local - off) : 0f;
        int na = Scene(sc, false, t, lt);
        swoop = sc == 2 ? SwoopAmount(lt) * (1f - blend) : 0f;
        // With no crossfade, only buffer a is filled and Finish runs on its n entries.
        if (blend <= 0) { Finish(na, t); outp = a; return na; }

        int nb = Scene(nextId, true, t, lt2);
        int n = Math.Max(na, nb);
        Ensure(n);
        for (int i = 0; i < n; i++) {
            // When the counts differ, surplus indices pair with themselves and get a size of 0 on
            // the missing side, so they grow from nothing or shrink away.
            var A = i < na ? a[i] : b[i];
            var B = i < nb ? b[i] : a[i];
            float a0 = i < na ? A.S : 0f, b0 = i < nb ? B.S : 0f;
            // Each index starts its own fade at a hashed point: with hash 0 it runs from blend 0
            // to 0.65, and with hash 1 from 0.35 to 1.
            float at = Smooth((blend - 0.35f * Hash(i, 17)) / 0.65f);
            a[i].P = V3.Lerp(A.P, B.P, at) + new V3(0, 0, 0.8f * Sin(Math.PI * at));
            a[i].R = Q.Slerp(A.R, B.R, at);
            a[i].S = a0 + (b0 - a0) * at;
            a[i].Glow = A.Glow + (B.Glow - A.Glow) * at;
            a[i].Calm = A.Calm + (B.Calm - A.Calm) * at;
        }
        Finish(n, t);
        outp = a;
        return n;
    }

    // ------------------------------------------------------ per-heart spin
    private static readonly float[] KSIZE = { 0.95f, 1.05f, 1.20f, 1.08f, 1.00f, 1.25f, 1.20f };
    /// <summary>
    /// KWEIGHT gives the chance of each kind, in the same order as KSIZE, and sums to 1.
    /// </summary>
    private static readonly float[] KWEIGHT = { 0.24f, 0.17f, 0.12f, 0.11f, 0.12f, 0.12f, 0.12f };
    private static readonly V3[] FLIP_AXES = {
        new V3(1, 0, 0), new V3(0, 1, 0), new V3(0, 0, 1), new V3(1, 1, 0),
        new V3(1, 0, 1), new V3(0, 1, 1), new V3(1, -1, 0.5f) };

    public float KindSize(int k) { return KSIZE[k]; }

    // Wobble about three axes, a few tumble constantly, occasional sudden flips.
    private static Q Spin(int i, float t) {
        // Per-index hashed frequencies and phases keep neighbouring hearts from wobbling in step.
        var rot = Q.Axis(new V3(0, 1, 0), 1.0f * Sin(t * (1 + 0.8 * Hash(i, 21)) + i))
                * Q.Axis(new V3(1, 0, 0), 0.6f * Sin(t * (0.8 + 0.7 * Hash(i, 22)) + 2 * i))
                * Q.Axis(new V3(0, 0, 1), 0.5f * Sin(t * (0.6 + 0.5 * Hash(i, 31)) + 3 * i));

        // About 20% of indices also tumble constantly about one of the flip axes, at 2–4.5 rad/s
        // in a hashed direction.
        if (Hash(i, 23) < 0.2f) {
            var ax = FLIP_AXES[(int)(Hash(i, 32) * FLIP_AXES.Length) % FLIP_AXES.Length];
            rot *= Q.Axis(ax, t * (2f + 2.5f * Hash(i, 24)) * (Hash(i, 25) < 0.5 ? -1 : 1));
        }
        // Time is cut into segments of 2.8–6.2 s. h hashes segment and index, so each segment
        // decides on its own (60%) whether to flip, for 0.75–1.35 s.
        float per = 2.8f + 3.4f * Hash(i, 26), ph = t / per + Hash(i, 27) * 7f;
        int seg = (int)Math.Floor(ph); float ph2 = ph - seg;
        int h = seg * 7919 + i * 31;
        float len = (0.75f + 0.6f * Hash(h, 28)) / per;
        if (Hash(h, 29) < 0.6f && ph2 < len) {
            float e = ph2 / len;
            // Cubic ease-in-out; rev = 2 (30% of flips) makes it a double turn.
            float f = e < 0.5f ? 4 * e * e * e : 1f - (float)Math.Pow(-2 * e + 2, 3) / 2f;
            float rev = Hash(h, 30) < 0.3f ? 2 : 1;
            var ax = FLIP_AXES[(int)(Hash(h, 33) * FLIP_AXES.Length) % FLIP_AXES.Length];
            rot *= Q.Axis(ax, f * rev * 2 * (float)Math.PI * (Hash(h, 34) < 0.5 ? -1 : 1));
        }
        return rot;
    }

    private static float HeartBurst(int i, float t) {
        // Index 0 bursts in every period; the others burst in roughly 40% of segments. Shape:
        // creep to 0.05 over 0.9 s, then ease to 1 by 1.25 s, hold until 1.9 s, and fall to 0 by 3
        // s.
        float per = 5.5f + 4f * Hash(i, 41);                          // bursts, one heartbeat each
        float ph = t + Hash(i, 42) * per;
        int seg = (int)Math.Floor(ph / per);
        float ph2 = ph - seg * per;
        if (i != 0 && Hash(seg * 131 + i, 43) > 0.4f) return 0;                            // most hearts stay steady
        if (ph2 < 0.9f) return 0.05f * Smooth(ph2 / 0.9f);
        if (ph2 < 1.25f) { float x = (ph2 - 0.9f) / 0.35f; return 0.05f + 0.95f * (1 - (1 - x) * (1 - x) * (1 - x)); } // eases out
        if (ph2 < 1.9f) return 1f;                                    // held big
        if (ph2 < 3f) return 1f - Smooth((ph2 - 1.9f) / 1.1f);
        return 0;
    }

    // ------------------------------------------------------- growing / shrinking
    private static float Kiss(int i, float t) {
        // Each cycle is 3–5.5 s: rise to 1 over 0.35 s, swell to 1.12, then fall to exactly 0 by
        // 1.05 s, since at x = 1 the value is 1 − 1 − 0.25·sin π.
        float per = 3f + 2.5f * Hash(i, 44);
        float ph = Mod(t + Hash(i, 45) * per, per);
        if (ph < 0.35f) return Smooth(ph / 0.35f);                                    // join in
        if (ph < 0.75f) return 1f + 0.12f * Sin((ph - 0.35f) / 0.4f * Math.PI);       // swell
        if (ph < 1.05f) { float x = (ph - 0.75f) / 0.3f; return 1f - x - 0.25f * Sin(x * Math.PI); }   // side by side, apart
        return 0;                                                     // still between kisses
    }

    // ---------------------------------------------------------- finishing pass
    private void Finish(int n, float t) {
        // Covers only the first n entries of a. A scene's Calm (1 for the central heart, 0.65 for
        // the rings) slerps the spin toward identity, and the spin is multiplied on the right, so
        // it acts in the heart's own frame.
        for (int i = 0; i < n; i++) {
            int k = Kind[i];
            Q sp = Spin(i, t);
            float calm = Math.Max(a[i].Calm, k == 1 ? 0.55f : 0f);   // keep them still so the joint is obvious
            if (calm > 0) sp = Q.Slerp(sp, Q.Id, calm);

            a[i].R = a[i].R * sp;
            if (k == 0) {
                a[i].A = HeartBurst(i, t);
                // A burst also lifts the glow to at least the burst amount.
                a[i].Glow = Math.Max(a[i].Glow, a[i].A);
            }
            else if (k == 1) { a[i].A = Kiss(i, t); }
            else a[i].A = 0;
        }
    }
}

/// <summary>An indexed triangle mesh.</summary>
internal class Mesh {
    public uint Vao, Vbo, Ibo; public int Verts; public float Norm;
}

}
