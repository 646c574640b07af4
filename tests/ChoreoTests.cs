using System;
using System.Linq;
using Xunit;

namespace LoveSaver {

public class ChoreoTests {
    private const float ASP = 16f / 9f;
    private readonly Choreo choreo = new Choreo(ASP, new Settings());

    private Pose[] At(double t, out float swoop) {
        Pose[] p;
        int n = choreo.Evaluate(t, out p, out swoop);
        return p.Take(n).ToArray();
    }
    private Pose[] At(double t) { float swoop; return At(t, out swoop); }
    private static bool Near(Pose[] p, float x, float y, float d) {
        return p.Any(h => Math.Abs(h.P.X - x) < d && Math.Abs(h.P.Y - y) < d);
    }

    // ---- scenes

    // Scene 1's rows reach every corner, and the beat reaches hearts at different times.
    [Fact]
    public void FloatsCoverTheScreenAndBeatAsAWave() {
        Pose[] p = At(5);
        foreach (var c in new[] { new[] { -1, -1 }, new[] { -1, 1 }, new[] { 1, -1 }, new[] { 1, 1 } })
            Assert.True(Near(p, c[0] * ASP, c[1], 0.3f), "corner " + c[0] + "," + c[1]);
        var glow = Enumerable.Range(0, p.Length).Where(i => choreo.Kind[i] != 0).Select(i => p[i].Glow).ToArray();
        Assert.True(glow.Max() > 0.5f && glow.Min() < 0.1f);
    }

    // Heart 0 is the big central heart of the rings, and it bursts now and then.
    [Fact]
    public void RingsCentreOnHeartZeroWhichBursts() {
        Pose[] p = At(25);
        Assert.Equal(0, choreo.Kind[0]);
        Assert.True(p.Skip(1).All(h => h.S < p[0].S));
        Assert.Equal(p[0].P.X, p.Skip(1).Average(h => h.P.X), 2);      // on the rings' axis
        float burst = Enumerable.Range(0, 150).Max(k => At(20 + 0.1 * k)[0].A);
        Assert.True(burst > 0.99f);
    }

    // The grid gathers into the strand while the view swoops, then splits back.
    [Fact]
    public void EntwineGathersOntoTheLoopAndSwoops() {
        float swoop;
        Pose[] p = At(45, out swoop);
        Assert.Equal(1f, swoop);
        Assert.True(p.All(h => Math.Abs(h.P.X) < 2.2f && Math.Abs(h.P.Y) < 1.5f));
        Assert.False(Near(p, ASP - 0.15f, 0.85f, 0.2f));
        p = At(54, out swoop);
        Assert.Equal(0f, swoop);
        Assert.True(Near(p, ASP - 0.15f, 0.85f, 0.2f));
    }

    // ---- cross-fades and palette

    // Over the last 4.5 s the next scene takes over: the count is the larger scene's, extra hearts
    // grow in from size 0, hearts arc over the others mid-move, and the palette blends the same way.
    [Fact]
    public void CrossfadeGrowsInArcsOverAndBlendsThePalette() {
        int na = At(5).Length, nb = At(25).Length;
        Assert.True(nb > na);
        Pose[] p = At(15.51);
        Assert.Equal(nb, p.Length);
        Assert.True(p.Skip(na).All(h => h.S < 1e-3f));
        Assert.True(At(17.75).Max(h => h.P.Z) > 0.6f);

        int sc; float local, blend;
        choreo.Timeline(17.75, out sc, out local, out blend);
        float[] a = choreo.Palette(5), b = choreo.Palette(25), mid = choreo.Palette(17.75);
        for (int k = 0; k < 9; k++) Assert.Equal(a[k] + (b[k] - a[k]) * blend, mid[k], 5);
    }

    [Fact]
    public void TimelineSplitsScenesAndCycles() {
        int sc; float local, blend;
        choreo.Timeline(47, out sc, out local, out blend);
        Assert.Equal(2, sc); Assert.Equal(7f, local, 3); Assert.Equal(0f, blend);
        choreo.Timeline(57, out sc, out local, out blend);
        Assert.Equal(17f, local, 3); Assert.Equal(1.5f / 4.5f * 1.5f / 4.5f * (3 - 2 * 1.5f / 4.5f), blend, 4);
        choreo.Timeline(65, out sc, out local, out blend);
        Assert.Equal(0, sc);
    }

    // ---- kinds

    // Seven kinds; kind 0 bursts and glows at least as much, kind 1 kisses, the others do neither.
    [Fact]
    public void KindsBurstKissOrRest() {
        float kiss = 0;
        for (double t = 20; t < 30; t += 0.25) {
            Pose[] p = At(t);
            for (int i = 0; i < p.Length; i++) {
                int k = choreo.Kind[i];
                if (k == 0) Assert.True(p[i].A >= 0 && p[i].A <= 1 && p[i].Glow >= p[i].A);
                else if (k == 1) kiss = Math.Max(kiss, p[i].A);
                else Assert.Equal(0f, p[i].A);
            }
        }
        Assert.True(kiss > 1.05f);                                   // they meet, then swell
        Assert.Equal(Choreo.KINDS, choreo.Kind.Take(At(25).Length).Distinct().Count());
    }

    // ---- settings

    // A smaller DensityScale gives more hearts; SceneSeconds sets the scene length.
    [Fact]
    public void SettingsSetDensityAndSceneLength() {
        var dense = new Choreo(ASP, new Settings { DensityScale = 0.5f, SceneSeconds = 10 });
        Pose[] p;
        float swoop;
        int n = dense.Evaluate(5, out p, out swoop);
        Assert.True(n > 3 * At(5).Length);
        int sc; float local, blend;
        dense.Timeline(12, out sc, out local, out blend);
        Assert.Equal(1, sc);
    }

    // ---- quaternions, as Choreo.Rot reads them

    [Fact]
    public void QuaternionsComposeRightFirstAndLookAlongADirection() {
        Q a = Q.Axis(new V3(0, 0, 2), (float)Math.PI / 2), b = Q.Axis(new V3(1, 0, 0), (float)Math.PI / 2);
        AssertNear(new V3(0, 1, 0), Choreo.Rot(a, new V3(1, 0, 0)));
        V3 v = new V3(0.3f, -0.5f, 0.8f);
        AssertNear(Choreo.Rot(a, Choreo.Rot(b, v)), Choreo.Rot(a * b, v));
        V3 d = new V3(1, 2, -0.5f);
        AssertNear(d.Norm, Choreo.Rot(Q.Look(d), new V3(0, 0, 1)));
        // Slerp halfway to a 90° turn is 45°, also when the target is given as its negative.
        Q neg = new Q(-a.X, -a.Y, -a.Z, -a.W);
        AssertNear(Choreo.Rot(Q.Axis(new V3(0, 0, 1), (float)Math.PI / 4), v), Choreo.Rot(Q.Slerp(Q.Id, neg, 0.5f), v));
    }

    private static void AssertNear(V3 e, V3 a) { Assert.True((e - a).Len < 1e-4f, a.X + "," + a.Y + "," + a.Z); }
}

}
