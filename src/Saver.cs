using System;
using System.Collections.Generic;
using System.Diagnostics;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;

namespace LoveSaver {

/// <summary>The screen saver: a full-screen window that draws Choreo's hearts until a key is pressed.</summary>
internal class Saver : GameWindow {
    private readonly Choreo choreo;
    private readonly Stopwatch clock = new Stopwatch();
    private Mesh half;
    private int prog, uModel, uViewProj, uHeart, uGlowCol, uGlow;

    public Saver() : base(DisplayDevice.Default.Width, DisplayDevice.Default.Height, GraphicsMode.Default, "LoveSaver",
                          GameWindowFlags.Fullscreen) {
        choreo = new Choreo(Width / (float)Height, new Settings());
        CursorVisible = false;
        KeyDown += (s, e) => Exit();
    }

    [STAThread]
    private static void Main() { using (var w = new Saver()) w.Run(60); }

    // ------------------------------------------------------------- setup
    protected override void OnLoad(EventArgs e) {
        half = BuildHalfHeart();
        prog = GL.CreateProgram();
        GL.AttachShader(prog, Shader(ShaderType.VertexShader,
            "#version 330\nlayout(location = 0) in vec3 pos; layout(location = 1) in vec3 nrm;\n" +
            "uniform mat4 model, viewProj; out vec3 n;\n" +
            "void main() { n = mat3(model) * nrm; gl_Position = viewProj * model * vec4(pos, 1.0); }"));
        GL.AttachShader(prog, Shader(ShaderType.FragmentShader,
            "#version 330\nin vec3 n; uniform vec3 heart, glowCol; uniform float glow; out vec4 color;\n" +
            "void main() {\n" +
            "    float d = max(dot(normalize(n), normalize(vec3(0.4, 0.6, 1.0))), 0.0);\n" +
            "    color = vec4(mix(heart, glowCol, clamp(glow, 0.0, 1.0)) * (0.35 + 0.75 * d), 1.0);\n" +
            "}"));
        GL.LinkProgram(prog);
        uModel = GL.GetUniformLocation(prog, "model"); uViewProj = GL.GetUniformLocation(prog, "viewProj");
        uHeart = GL.GetUniformLocation(prog, "heart"); uGlowCol = GL.GetUniformLocation(prog, "glowCol");
        uGlow = GL.GetUniformLocation(prog, "glow");
        GL.Enable(EnableCap.DepthTest);
        clock.Start();
    }

    private static int Shader(ShaderType type, string src) {
        int s = GL.CreateShader(type);
        GL.ShaderSource(s, src); GL.CompileShader(s);
        return s;
    }

    /// <summary>
    /// The right half (x >= 0) of a heart puffed out front and back: the heart curve shrunk toward the
    /// centre by cos v at depth sin v, closed by a flat cap on x = 0. Mirrored it gives the left half,
    /// so kind 1's halves and every whole heart share it.
    /// </summary>
    private static Mesh BuildHalfHeart() {
        const int TS = 32, VS = 12;
        const float CY = -2.5f, DEPTH = 6f;                          // curve y runs -17..11.7; CY centres it
        var pos = new List<V3>();
        var idx = new List<int>();
        for (int j = 0; j <= TS; j++) {
            double t = Math.PI * j / TS;
            float x = (float)(16 * Math.Pow(Math.Sin(t), 3));
            float y = (float)(13 * Math.Cos(t) - 5 * Math.Cos(2 * t) - 2 * Math.Cos(3 * t) - Math.Cos(4 * t)) - CY;
            for (int i = 0; i <= VS; i++) {
                double v = Math.PI * i / VS - Math.PI / 2;
                pos.Add(new V3(x * (float)Math.Cos(v), y * (float)Math.Cos(v), DEPTH * (float)Math.Sin(v)));
                if (i < VS && j < TS) {
                    int a = j * (VS + 1) + i, b = a + VS + 1;
                    idx.AddRange(new[] { a, a + 1, b + 1, a, b + 1, b });
                }
            }
        }
        // The cap: a fan from the centre round the two meridians on x = 0, top one back to front, bottom
        // one front to back.
        int c = pos.Count;
        pos.Add(new V3(0, 0, 0));
        for (int i = 0; i <= VS; i++) pos.Add(pos[i]);
        for (int i = VS; i >= 0; i--) pos.Add(pos[TS * (VS + 1) + i]);
        for (int k = c + 1; k < pos.Count - 1; k++) idx.AddRange(new[] { c, k + 1, k });

        // Smooth normals: each vertex sums the area-weighted normals of its triangles.
        var nrm = new V3[pos.Count];
        for (int k = 0; k < idx.Count; k += 3) {
            V3 f = V3.Cross(pos[idx[k + 1]] - pos[idx[k]], pos[idx[k + 2]] - pos[idx[k]]);
            for (int m = 0; m < 3; m++) nrm[idx[k + m]] += f;
        }
        var data = new float[pos.Count * 6];
        for (int k = 0; k < pos.Count; k++) {
            data[k * 6] = pos[k].X; data[k * 6 + 1] = pos[k].Y; data[k * 6 + 2] = pos[k].Z;
            data[k * 6 + 3] = nrm[k].X; data[k * 6 + 4] = nrm[k].Y; data[k * 6 + 5] = nrm[k].Z;
        }

        var mesh = new Mesh { Verts = idx.Count, Norm = 1f / 16 };  // x = 16 sin³t peaks at 16
        GL.GenVertexArrays(1, out mesh.Vao); GL.BindVertexArray(mesh.Vao);
        GL.GenBuffers(1, out mesh.Vbo); GL.BindBuffer(BufferTarget.ArrayBuffer, mesh.Vbo);
        GL.BufferData(BufferTarget.ArrayBuffer, (IntPtr)(data.Length * 4), data, BufferUsageHint.StaticDraw);
        GL.GenBuffers(1, out mesh.Ibo); GL.BindBuffer(BufferTarget.ElementArrayBuffer, mesh.Ibo);
        GL.BufferData(BufferTarget.ElementArrayBuffer, (IntPtr)(idx.Count * 4), idx.ToArray(), BufferUsageHint.StaticDraw);
        GL.EnableVertexAttribArray(0); GL.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, 24, 0);
        GL.EnableVertexAttribArray(1); GL.VertexAttribPointer(1, 3, VertexAttribPointerType.Float, false, 24, 12);
        return mesh;
    }

    protected override void OnResize(EventArgs e) {
        GL.Viewport(0, 0, Width, Height);
        choreo.Aspect = Width / (float)Height;
    }

    // ------------------------------------------------------------- frame
    protected override void OnRenderFrame(FrameEventArgs e) {
        Draw(clock.Elapsed.TotalSeconds);
        base.OnRenderFrame(e);
        SwapBuffers();
    }

    private void Draw(double t) {
        Pose[] poses; float swoop;
        int n = choreo.Evaluate(t, out poses, out swoop);
        float[] pal = choreo.Palette(t);
        GL.ClearColor(pal[6], pal[7], pal[8], 1f);
        GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);

        // The camera swings up over the scene by swoop, still looking at the origin; its field of view
        // shows y from -1 to 1 at z = 0.
        float lift = 0.7f * swoop;
        var eye = new Vector3(0, Choreo.CAM_D * (float)Math.Sin(lift), Choreo.CAM_D * (float)Math.Cos(lift));
        Matrix4 viewProj = Matrix4.LookAt(eye, Vector3.Zero, Vector3.UnitY)
            * Matrix4.CreatePerspectiveFieldOfView(2 * (float)Math.Atan(1 / Choreo.CAM_D), choreo.Aspect, 0.1f, 20f);
        GL.UseProgram(prog);
        GL.UniformMatrix4(uViewProj, false, ref viewProj);
        GL.Uniform3(uHeart, pal[0], pal[1], pal[2]); GL.Uniform3(uGlowCol, pal[3], pal[4], pal[5]);
        GL.BindVertexArray(half.Vao);
        for (int i = 0; i < n; i++) {
            Pose p = poses[i];
            int k = choreo.Kind[i];
            // Kind 0 grows as it bursts; kind 1's halves stand apart at A 0, meet at 1 and swell past it.
            float size = p.S * choreo.KindSize(k) * (k == 0 ? 1f + p.A : k == 1 ? Math.Max(1f, p.A) : 1f);
            float gap = k == 1 ? 0.5f * size * Math.Max(0f, 1f - p.A) : 0f, sc = size * half.Norm;
            Matrix4 place = Matrix4.CreateFromQuaternion(new Quaternion(p.R.X, p.R.Y, p.R.Z, p.R.W))
                          * Matrix4.CreateTranslation(p.P.X, p.P.Y, p.P.Z);
            GL.Uniform1(uGlow, p.Glow);
            for (int side = -1; side <= 1; side += 2) {
                Matrix4 model = Matrix4.CreateScale(side * sc, sc, sc) * Matrix4.CreateTranslation(side * gap, 0, 0) * place;
                GL.UniformMatrix4(uModel, false, ref model);
                GL.DrawElements(PrimitiveType.Triangles, half.Verts, DrawElementsType.UnsignedInt, 0);
            }
        }
    }
}

}
