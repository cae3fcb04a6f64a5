using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using OpenTK;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Input;
using Xunit;

namespace ShaderViewer.Tests
{
    /// <summary>
    /// The demo's window, with a GL context (Xvfb here), driven frame by frame and key by key.
    /// </summary>
    public class DemoTests : IDisposable
    {
        class TestWindow : MainWindow
        {
            public TestWindow()
            {
                OnLoad(EventArgs.Empty);
            }

            public T Field<T>(string name)
            {
                return (T)typeof(MainWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
            }

            public void Frame()
            {
                OnUpdateFrame(new FrameEventArgs());
                OnRenderFrame(new FrameEventArgs());
            }

            public void Press(Key key)
            {
                var args = new KeyboardKeyEventArgs();
                typeof(KeyboardKeyEventArgs).GetProperty("Key").SetValue(args, key);
                OnKeyDown(args);
            }
        }

        /// <summary>
        /// Console output that runs an action at the first line written to it.
        /// </summary>
        class OnFirstLine : StringWriter
        {
            private Action action;

            public OnFirstLine(Action action)
            {
                this.action = action;
            }

            public override void WriteLine(string value)
            {
                action?.Invoke();
                action = null;
            }
        }

        private const double patternDuration = 5.323173125;
        private TestWindow window;
        private Time time;
        private Timeline timeline;

        static DemoTests()
        {
            // The program runs from its output folder, which is both its working directory and the
            // folder whose shaders the watcher watches (the AppDomain's base). The tests run in the
            // test host's AppDomain (OpenTK needs its entry assembly), based in the host's folder:
            // base it in the tests' output folder, which holds a copy of the program's.
            var folder = Path.GetDirectoryName(typeof(DemoTests).Assembly.Location);
            var setup = (AppDomainSetup)typeof(AppDomain).GetMethod("get_SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(AppDomain.CurrentDomain, null);
            setup.ApplicationBase = folder;
            Directory.SetCurrentDirectory(folder);
        }

        public DemoTests()
        {
            window = new TestWindow();
            time = window.Field<Time>("time");
            timeline = window.Field<Timeline>("timeline");
            // Paused, so that each frame is drawn at a known time.
            time.Toggle();
        }

        public void Dispose()
        {
            window.Dispose();
        }

        private ShaderProgram CurrentProgram { get { return window.Field<ShaderProgram>("currentProgram"); } }

        private byte[] ReadFrame()
        {
            // After a frame the offscreen framebuffer is still bound for reading.
            var pixels = new byte[480 * 180 * 3];
            GL.ReadPixels(0, 0, 480, 180, PixelFormat.Rgb, PixelType.UnsignedByte, pixels);
            return pixels;
        }

        private int WhitePixels()
        {
            var pixels = ReadFrame();
            return Enumerable.Range(0, pixels.Length / 3).Count(i => pixels[i * 3] > 240 && pixels[i * 3 + 1] > 240 && pixels[i * 3 + 2] > 240);
        }

        private void AssertCloses(Action action)
        {
            bool closing = false;
            window.Closing += (s, a) => closing = true;
            action();
            for (var clock = Stopwatch.StartNew(); !closing && clock.ElapsedMilliseconds < 2000; )
                window.ProcessEvents();
            Assert.True(closing);
        }

        [Fact]
        public void DemoPlaysTheScenesInOrderAndClosesAtTheEnd()
        {
            var scenes = timeline.Spans.Where(s => s.States.Any(x => x is FragmentShaderState)).ToList();
            var names = new[] { "buildcube.frag", "explocube.frag", "snek1.frag", "blobbeti.frag", "snek2.frag" };
            Assert.Equal(names.Length, scenes.Count);

            for (int i = 0; i < scenes.Count; i++)
            {
                time.SetTime(scenes[i].Start + TimeSpan.FromSeconds(1.5));
                window.Frame();

                Assert.Equal(names[i], CurrentProgram.Name);
                GL.GetUniform(CurrentProgram.Id, GL.GetUniformLocation(CurrentProgram.Id, "iGlobalTime"), out float globalTime);
                Assert.Equal(1.5, globalTime, 3);
            }

            AssertCloses(() =>
            {
                time.SetTime(TimeSpan.FromSeconds(110.5));
                window.Frame();
            });
        }

        [Fact]
        public void KeysPauseSeekChangeSpeedAndJumpToScenes()
        {
            var audio = window.Field<Audio>("audio");
            // Within 2 ms: TimeSpan.FromSeconds rounds to the millisecond.
            Action<double> assertAt = seconds =>
            {
                Assert.InRange(time.Elapsed.TotalSeconds, seconds - 0.002, seconds + 0.002);
                Assert.InRange(audio.CurrentTime.TotalSeconds, seconds - 0.002, seconds + 0.002);
            };

            time.SetTime(TimeSpan.FromSeconds(1));
            window.Press(Key.J);
            assertAt(0);
            window.Press(Key.L);
            window.Press(Key.L);
            window.Press(Key.Period);
            window.Press(Key.Comma);
            window.Press(Key.Comma);
            assertAt(patternDuration - 1d / 60);
            window.Press(Key.Number3);
            assertAt(patternDuration * 6);

            window.Press(Key.X);
            window.Press(Key.X);
            window.Press(Key.Z);
            Assert.Equal(1.1, time.Timescale, 6);
            Assert.Equal(1.1f, audio.PlaybackRate, 6);
            window.Press(Key.C);
            Assert.Equal(1f, audio.PlaybackRate);

            audio.CurrentTime = TimeSpan.Zero;
            window.Press(Key.S);
            assertAt(patternDuration * 6);

            window.Press(Key.Space);
            System.Threading.Thread.Sleep(100);
            Assert.True(time.Elapsed.TotalSeconds > patternDuration * 6 + 0.05);
            window.Press(Key.K);
            var paused = time.Elapsed;
            System.Threading.Thread.Sleep(50);
            Assert.Equal(paused, time.Elapsed);

            window.Press(Key.R);
            Assert.InRange(time.Elapsed.TotalSeconds, 0, 0.5);

            AssertCloses(() => window.Press(Key.Escape));
        }

        [Fact]
        public void CaptionsShowOnTheirBeatsOnly()
        {
            time.SetTime(TimeSpan.FromSeconds(1.5));
            window.Frame();
            Assert.True(WhitePixels() > 100);

            time.SetTime(TimeSpan.FromSeconds(3));
            window.Frame();
            Assert.Equal(0, WhitePixels());
        }

        [Fact]
        public void SavingAShaderReloadsItAndABrokenOneDoesNotStopTheDemo()
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shaders", "buildcube.frag");
            var source = File.ReadAllText(path);
            time.SetTime(TimeSpan.FromSeconds(3));
            window.Frame();
            var before = CurrentProgram.Id;
            var shaders = new int[2];
            GL.GetAttachedShaders(before, 2, out int count, shaders);

            // A save that comes while another program reloads (which logs) is reloaded too.
            var console = Console.Out;
            Console.SetOut(new OnFirstLine(() => window.Field<ConcurrentBag<string>>("editedShaders").Add("buildcube.frag")));
            window.Field<ConcurrentBag<string>>("editedShaders").Add("explocube.frag");
            window.Frame();
            window.Frame();
            Console.SetOut(console);
            Assert.NotEqual(before, CurrentProgram.Id);
            Assert.False(shaders.Any(s => GL.IsShader(s)), "the old program's shaders are deleted with it");
            try
            {
                File.WriteAllText(path, source.Replace("vec3(0.9,0.45,0.1)", "vec3(0.0,0.0,1.0)"));
                before = CurrentProgram.Id;
                for (var clock = Stopwatch.StartNew(); CurrentProgram.Id == before && clock.ElapsedMilliseconds < 5000; )
                    window.Frame();
                window.Frame();

                var pixels = ReadFrame();
                Assert.True(pixels[2] > 100 && pixels[0] == 0 && pixels[1] == 0, "the edited scene is blue");

                File.WriteAllText(path, "this does not compile");
                before = CurrentProgram.Id;
                for (var clock = Stopwatch.StartNew(); CurrentProgram.Id == before && clock.ElapsedMilliseconds < 5000; )
                    window.Frame();
                Assert.NotEqual(before, CurrentProgram.Id);
                window.Frame();
            }
            finally
            {
                File.WriteAllText(path, source);
            }
        }
    }
}
