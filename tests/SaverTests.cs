/*
 * Runs the real full-screen window for one frame, reads its pixels back, and checks that over a
 * twentieth of them match the background colour and over a twentieth are bright red-dominant heart
 * pixels.
 */
using OpenTK.Graphics.OpenGL;
using Xunit;

namespace LoveSaver {

public class SaverTests {
    // The real window draws one frame; the pixels read back hold the palette's background and
    // lit hearts.
    [Fact]
    public void OneFrameShowsBackgroundAndHearts() {
        byte[] px = null;
        using (var w = new Saver()) {
            // Saver raises this event between Draw and SwapBuffers, so ReadPixels gets the frame
            // just drawn.
            w.RenderFrame += (s, e) => {
                px = new byte[w.Width * w.Height * 4];
                GL.ReadPixels(0, 0, w.Width, w.Height, PixelFormat.Rgba, PixelType.UnsignedByte, px);
                w.Exit();
            };
            w.Run();
        }
        float[] pal = new Choreo(1f, new Settings()).Palette(0);
        int bg = 0, heart = 0, all = px.Length / 4;
        for (int k = 0; k < px.Length; k += 4) {
            bool isBg = true;
            // The first frame falls near t = 0, so Palette(0) gives its background.
            for (int c = 0; c < 3; c++) isBg &= System.Math.Abs(px[k + c] - pal[6 + c] * 255) < 3;
            if (isBg) bg++;
            else if (px[k] > 150 && px[k] >= px[k + 1] && px[k] >= px[k + 2]) heart++;
        }
        Assert.True(bg > all / 20, "background pixels: " + bg);
        Assert.True(heart > all / 20, "heart pixels: " + heart);
    }
}

}
