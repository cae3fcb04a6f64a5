/*
 * Plays a timed shader demo in a fixed window, with audio following the clock. Fragment shaders
 * from the shaders folder are loaded, and a timeline of spans maps time ranges either to a shader
 * state or to a centred text caption. Each render frame draws a full-screen quad into a small
 * offscreen framebuffer, using the program last chosen through SetCurrentProgram, then draws the
 * active text states over it and blits the result, scaled up, to the window. Update frames hand
 * the clock to the timeline so states can switch, and keyboard input steps, pauses, rescales or
 * jumps the clock. Shader files edited on disk are queued from the watcher thread and reloaded on
 * the render thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Input;
using QuickFont;

namespace ShaderViewer
{
    /// <summary>
    /// Owns the GL resources, the clock, the audio and the timeline. GameWindow calls OnLoad once,
    /// then calls OnUpdateFrame and OnRenderFrame repeatedly.
    /// </summary>
    class MainWindow : GameWindow
    {
        private const double songDuration = 107.36905;
        /// <summary>
        /// Length of one pattern in seconds. Every span boundary and the J/L step size are derived
        /// from it.
        /// </summary>
        private const double patternDuration = 5.323173125;
        /// <summary>
        /// A quarter pattern: 5.323173125 / 4 = 1.33079328125 s. Span bounds such as fourthDuration
        /// * 16 ≈ 21.29 s are counted in these units.
        /// </summary>
        private const double fourthDuration = patternDuration / 4;
        /// <summary>
        /// A sixteenth of a pattern, about 0.33270 s. Four beats make one fourth, so beat 320 and
        /// fourth 80 fall on the same instant.
        /// </summary>
        private const double beatDuration = patternDuration / 16;

        // Buffers
        private int framebufferName;
        /// <summary>
        /// Colour texture attached to framebufferName. Shaders and text are drawn into it at
        /// renderWidth x renderHeight, not at window size.
        /// </summary>
        private int renderedTexture;
        /// <summary>
        /// Location of the "vertex" attribute. It is read once in OnLoad from the program current
        /// at that moment and then reused for every program, so each program must place "vertex" at
        /// the same location.
        /// </summary>
        private int attribute_vertex;
        /// <summary>
        /// Buffer name generated in OnLoad and refilled from data_vertex on every update frame.
        /// </summary>
        private int vbo_vertex;
        /// <summary>
        /// Six corners forming two triangles that cover clip space from -1 to 1. The count matches
        /// the 6 passed to DrawArrays.
        /// </summary>
        Vector2[] data_vertex;

        /// <summary>
        /// Its position is pushed from the clock on steps, on S, at load and on repeat. Nothing in
        /// this class moves the clock from the audio.
        /// </summary>
        private Audio audio;
        private Timeline timeline;
        /// <summary>
        /// Holds one program per .frag file. InitShaders fills it before BuildTimeline searches it
        /// by Name, and hot reload scans it later.
        /// </summary>
        private List<ShaderProgram> programs = new List<ShaderProgram>();
        
        /// <summary>
        /// Currently managed shader program
        /// </summary>
        private ShaderProgram currentProgram;

        /// <summary>
        /// Offscreen resolution. It must be set before InitFramebuffers, because the texture is
        /// allocated at these sizes.
        /// </summary>
        private int renderWidth;
        private int renderHeight;
        
        /// <summary>
        /// Orthographic projection passed to each text state. Matrix4 is a struct, so each state
        /// receives the value held at the moment it is constructed.
        /// </summary>
        private Matrix4 textProjectionMatrix;

        /// <summary>
        /// Clock that every timed lookup reads. Its start, stop, step and timescale events drive
        /// the audio.
        /// </summary>
        private Time time = new Time();
        /// <summary>
        /// Written from the watcher's thread and drained on the render thread. ConcurrentBag allows
        /// both without a lock, and reload order does not matter.
        /// </summary>
        ConcurrentBag<string> editedShaders = new ConcurrentBag<string>();
        /// <summary>
        /// Kept in a field so the watcher object stays referenced for as long as it raises events.
        /// </summary>
        FileSystemWatcher fileWatcher;

        /// <summary>
        /// Exponentially smoothed frame time in milliseconds, updated once per rendered frame.
        /// </summary>
        private double frametimeSmooth = 0;
        /// <summary>
        /// Clock reading taken at the previous rendered frame. The next frame's delta is measured
        /// from it.
        /// </summary>
        private double previousElapsedMilliseconds = 0;
        /// <summary>
        /// Timeline time derived from the raw clock. Audio sync, shader time and desync all read
        /// this value instead of time.Elapsed directly.
        /// </summary>
        private TimeSpan TimeModDuration { get { return timeline.TimeModDuration(time.Elapsed); } }

        /// <summary>
        /// Last computed frame rate, refreshed only when UpdateFps has gathered more than 1000 ms.
        /// </summary>
        double fps = 0;
        /// <summary>
        /// Milliseconds gathered since fps was last recomputed.
        /// </summary>
        double titleUpdateDelta = 0;

        /// <summary>
        /// The GL calls below run after the base constructor has created the window and its
        /// context.
        /// </summary>
        public MainWindow() : base(1920, 1080, new GraphicsMode(32, 24, 0, 0), "Fork, Merge, Spoon, Repeat",
            GameWindowFlags.FixedWindow, DisplayDevice.GetDisplay(DisplayIndex.First))
        {
            // Set before InitFramebuffers and BuildTimeline, which both read these sizes.
            renderWidth = 480;
            renderHeight = 180;

            InitFramebuffers();
            InitFileWatcher();
            InitShaders();

            // With the requested 1920x1080 window this maps x from 0 to 1920 and y from 0 to 1620.
            // It must exist before BuildTimeline, because text states copy it.
            textProjectionMatrix = Matrix4.CreateOrthographicOffCenter(0.0f, Width, 0.0f, Height * 1.5f, -1.0f, 1.0f);

            // Needs programs already loaded, since each shader span looks its program up by name.
            BuildTimeline();

            // Under standard event invocation both handlers run on repeat in this order: audio is
            // moved to the wrapped time, then the window closes, so playback ends after one pass.
            timeline.OnRepeat += (s, a) => { SyncAudio(); };
            timeline.OnRepeat += (s, a) => Close();

            // The file name is relative, so it resolves against the process working directory.
            audio = Audio.Load("audio.wav");
            time.OnStart += (s, a) => audio.Play();
            time.OnStop += (s, a) => audio.Stop();
            time.OnStep += (s, a) => SyncAudio();
            // Keeps audio speed equal to the clock's timescale. For example, Timescale 0.5 plays
            // the track at half rate.
            time.OnTimescaleChanged += (s, a) => audio.PlaybackRate = (float)((Time)s).Timescale;
            // Starting the clock raises OnStart, which begins audio playback.
            time.Start();
            // OnLoad reads currentProgram.Id, and currentProgram is only set through the
            // SetCurrentProgram callback handed to FragmentShaderState. Running the timeline once
            // here gives the states at time zero that chance before load.
            timeline.Execute(time.Elapsed);
        }

        /// <summary>
        /// Fills the timeline with caption spans and five shader spans, all in seconds derived from
        /// fourths and beats. Spans may share an edge: for example "merge" begins at fourthDuration
        /// * 8, exactly where "fork" ends.
        /// </summary>
        private void BuildTimeline()
        {
            timeline = new Timeline();

            {
                var span1 = new Span();
                float ySpacing = 24;

                var txt1 = new DisplayTextState("consolas.ttf", 12, new Vector2(8, ySpacing), textProjectionMatrix, () => $"time {time.Timescale:N1}x {TimeModDuration.TotalSeconds:N2}s", QFontAlignment.Left);
                span1.States.Add(txt1);

                var txt2 = new DisplayTextState("consolas.ttf", 12, new Vector2(8, ySpacing * 2), textProjectionMatrix, () => $"audio desync {AudioDesync.TotalMilliseconds:N0}ms", QFontAlignment.Left);
                span1.States.Add(txt2);

                var txt3 = new DisplayTextState("consolas.ttf", 12, new Vector2(8, ySpacing * 3), textProjectionMatrix, () => $"{fps:N0}fps", QFontAlignment.Left);
                span1.States.Add(txt3);
            }

            // All captions share this size and are centred at (240, 153) in offscreen pixels.
            // renderWidth / 2 is integer division.
            var fontSize = 24f;
            // 180 * 0.85 = 153, measured in the offscreen coordinates that the text projection
            // uses.
            var textY = renderHeight * 0.85f;

            {
                // The first caption runs from fourth 1 to fourth 2, about 1.33 s to 2.66 s. The
                // opening captions leave one-fourth gaps between them.
                var span = new Span(fourthDuration, fourthDuration * 2);
                
                var x = new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                    textProjectionMatrix, () => "welcome", QFontAlignment.Centre);
                span.States.Add(x);

                timeline.Spans.Add(span);
            }

            {
                var span = new Span(fourthDuration * 3, fourthDuration * 4);
                
                var x = new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                    textProjectionMatrix, () => "to", QFontAlignment.Centre);
                span.States.Add(x);

                timeline.Spans.Add(span);
            }

            {  
                var span = new Span(fourthDuration * 5, fourthDuration * 6);
                
                var x = new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                    textProjectionMatrix, () => "rensatix prod", QFontAlignment.Centre);
                span.States.Add(x);

                timeline.Spans.Add(span);
            }

            {
                // From here the four words sit at fourths 7, 8, 9 and 11, each one fourth long,
                // with fourth 10 left empty.
                var span = new Span(fourthDuration * 7, fourthDuration * 8);
                
                var x = new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                    textProjectionMatrix, () => "fork", QFontAlignment.Centre);
                span.States.Add(x);

                timeline.Spans.Add(span);
            }

            {
                var span = new Span(fourthDuration * 8, fourthDuration * 9);
                
                var x = new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                    textProjectionMatrix, () => "merge", QFontAlignment.Centre);
                span.States.Add(x);

                timeline.Spans.Add(span);
            }

            {
                var span = new Span(fourthDuration * 9, fourthDuration * 10);
                
                var x = new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                    textProjectionMatrix, () => "spoon", QFontAlignment.Centre);
                span.States.Add(x);

                timeline.Spans.Add(span);
            }

            {
                var span = new Span(fourthDuration * 11, fourthDuration * 12);
                
                var x = new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                    textProjectionMatrix, () => "repeat", QFontAlignment.Centre);
                span.States.Add(x);

                timeline.Spans.Add(span);
            }

            {
                // Fourth 12 is beat 48, about 15.97 s. From here the four words repeat at one beat
                // each, covering beats 48 to 56.
                var span = new Span(fourthDuration * 12, fourthDuration * 12 + beatDuration);
                
                var x = new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                    textProjectionMatrix, () => "fork", QFontAlignment.Centre);
                span.States.Add(x);

                timeline.Spans.Add(span);
            }

            {
                var span = new Span(fourthDuration * 12 + beatDuration, fourthDuration * 12 + beatDuration * 2);
                
                var x = new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                    textProjectionMatrix, () => "merge", QFontAlignment.Centre);
                span.States.Add(x);

                timeline.Spans.Add(span);
            }

            {
                var span = new Span(fourthDuration * 12 + beatDuration * 2, fourthDuration * 12 + beatDuration * 3);
                
                var x = new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                    textProjectionMatrix, () => "spoon", QFontAlignment.Centre);
                span.States.Add(x);

                timeline.Spans.Add(span);
            }

            {
                var span = new Span(fourthDuration * 12 + beatDuration * 3, fourthDuration * 12 + beatDuration * 4);
                
                var x = new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                    textProjectionMatrix, () => "repeat", QFontAlignment.Centre);
                span.States.Add(x);

                timeline.Spans.Add(span);
            }

            {
                var span = new Span(fourthDuration * 12 + beatDuration * 4, fourthDuration * 12 + beatDuration * 5);
                
                var x = new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                    textProjectionMatrix, () => "fork", QFontAlignment.Centre);
                span.States.Add(x);

                timeline.Spans.Add(span);
            }

            {
                var span = new Span(fourthDuration * 12 + beatDuration * 5, fourthDuration * 12 + beatDuration * 6);
                
                var x = new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                    textProjectionMatrix, () => "merge", QFontAlignment.Centre);
                span.States.Add(x);

                timeline.Spans.Add(span);
            }

            {
                var span = new Span(fourthDuration * 12 + beatDuration * 6, fourthDuration * 12 + beatDuration * 7);
                
                var x = new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                    textProjectionMatrix, () => "spoon", QFontAlignment.Centre);
                span.States.Add(x);

                timeline.Spans.Add(span);
            }

            {
                var span = new Span(fourthDuration * 12 + beatDuration * 7, fourthDuration * 12 + beatDuration * 8);
                
                var x = new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                    textProjectionMatrix, () => "repeat", QFontAlignment.Centre);
                span.States.Add(x);

                timeline.Spans.Add(span);
            }

            {
                // Credit captions use single beats 57, 58, 60 and 61: a label, then a name, twice.
                var span = new Span(fourthDuration * 12 + beatDuration * 9, fourthDuration * 12 + beatDuration * 10);
                span.States.Add(new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                    textProjectionMatrix, () => "code:", QFontAlignment.Centre));

                timeline.Spans.Add(span);
            }

            {
                var span = new Span(fourthDuration * 12 + beatDuration * 10, fourthDuration * 12 + beatDuration * 11);

                var x = new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                    textProjectionMatrix, () => "cyvalia", QFontAlignment.Centre);
                span.States.Add(x);

                timeline.Spans.Add(span);
            }

            {
                var span = new Span(fourthDuration * 12 + beatDuration * 12, fourthDuration * 12 + beatDuration * 13);
                span.States.Add(new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                    textProjectionMatrix, () => "music:", QFontAlignment.Centre));

                timeline.Spans.Add(span);
            }

            {
                var span = new Span(fourthDuration * 12 + beatDuration * 13, fourthDuration * 12 + beatDuration * 14);

                var x = new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                    textProjectionMatrix, () => "dratelor", QFontAlignment.Centre);
                span.States.Add(x);

                timeline.Spans.Add(span);
            }

            {
                // The first shader covers fourths 0 to 16, which is the first four patterns (0 to
                // about 21.29 s).
                var span = new Span(0, fourthDuration * 16);
                // IUniform wrappers
                var uniforms = new IUniform[]
                {
                    new Uniform<float>("iGlobalTime", () => (float)(timeline.TimeModDuration(time.Elapsed) - span.Start).TotalSeconds),
                    new Uniform<Vector2>("iResolution", () => new Vector2(renderWidth, renderHeight))
                };

                // FirstOrDefault yields null when no loaded program's Name equals this string
                // exactly.
                var p = programs.FirstOrDefault(x => x.Name == "buildcube.frag");
                // Receives SetCurrentProgram, the only way currentProgram changes, together with
                // the uniforms it applies each frame.
                var state = new FragmentShaderState(SetCurrentProgram, p, uniforms);

                span.States.Add(state);

                timeline.Spans.Add(span);
            }

            {
                // iGlobalTime subtracts span.Start, so each shader counts its own time from zero.
                // At timeline time 23 s this span, starting at about 21.29 s, receives about 1.71
                // s. Each block declares its own span, so every closure reads its own start.
                var span = new Span(fourthDuration * 16, fourthDuration * (16 + 8));
                // IUniform wrappers
                var uniforms = new IUniform[]
                {
                    new Uniform<float>("iGlobalTime", () => (float)(timeline.TimeModDuration(time.Elapsed) - span.Start).TotalSeconds),
                    new Uniform<Vector2>("iResolution", () =>
                    {
                        return new Vector2(renderWidth, renderHeight);
                    })
                };

                var p = programs.FirstOrDefault(x => x.Name == "explocube.frag");
                var state = new FragmentShaderState(SetCurrentProgram, p, uniforms);

                span.States.Add(state);

                timeline.Spans.Add(span);
            }

            {
                // Fourths 24 to 32, about 31.94 s to 42.58 s.
                var span = new Span(fourthDuration * (16 + 8), fourthDuration * (16 + 8 + 8));
                // IUniform wrappers
                var uniforms = new IUniform[]
                {
                    new Uniform<float>("iGlobalTime", () => (float)(timeline.TimeModDuration(time.Elapsed) - span.Start).TotalSeconds),
                    new Uniform<Vector2>("iResolution", () =>
                    {
                        return new Vector2(renderWidth, renderHeight);
                    })
                };

                var p = programs.FirstOrDefault(x => x.Name == "snek1.frag");
                var state = new FragmentShaderState(SetCurrentProgram, p, uniforms);

                span.States.Add(state);

                timeline.Spans.Add(span);
            }

            {
                // Fourths 32 to 48, about 42.58 s to 63.88 s.
                var span = new Span(fourthDuration * (16 + 8 + 8), fourthDuration * (16 + 8 + 8 + 16));
                // IUniform wrappers
                var uniforms = new IUniform[]
                {
                    new Uniform<float>("iGlobalTime", () => (float)(timeline.TimeModDuration(time.Elapsed) - span.Start).TotalSeconds),
                    new Uniform<Vector2>("iResolution", () =>
                    {
                        return new Vector2(renderWidth, renderHeight);
                    })
                };

                var p = programs.FirstOrDefault(x => x.Name == "blobbeti.frag");
                var state = new FragmentShaderState(SetCurrentProgram, p, uniforms);

                span.States.Add(state);

                timeline.Spans.Add(span);
            }

            {
                // The last shader runs from fourth 48 (about 63.88 s) to a fixed 110 s rather than
                // to a pattern multiple.
                var span = new Span(fourthDuration * (16 + 8 + 8 + 16), 110);
                // IUniform wrappers
                var uniforms = new IUniform[]
                {
                    new Uniform<float>("iGlobalTime", () => (float)(timeline.TimeModDuration(time.Elapsed) - span.Start).TotalSeconds),
                    new Uniform<Vector2>("iResolution", () =>
                    {
                        return new Vector2(renderWidth, renderHeight);
                    })
                };

                var p = programs.FirstOrDefault(x => x.Name == "snek2.frag");
                var state = new FragmentShaderState(SetCurrentProgram, p, uniforms);

                span.States.Add(state);

                timeline.Spans.Add(span);

                {
                    // Fourths 80 to 83, which is beats 320 to 332, about 106.46 s to 110.46 s.
                    var last = new Span(fourthDuration * 80, fourthDuration * 83);

                    var x = new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                        textProjectionMatrix, () => "the end", QFontAlignment.Centre);
                    last.States.Add(x);

                    timeline.Spans.Add(last);
                }

                {
                    // Closing captions last two beats each. "greetz to" covers beats 288 to 290
                    // (from about 95.82 s), and a two-beat gap follows before the names.
                    var last = new Span(288 * beatDuration, 290 * beatDuration);

                    var x = new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                        textProjectionMatrix, () => "greetz to", QFontAlignment.Centre);
                    last.States.Add(x);

                    timeline.Spans.Add(last);
                }

                {
                    // Names then run back to back in two-beat spans from beat 292.
                    var last = new Span(292 * beatDuration, 294 * beatDuration);

                    var x = new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                        textProjectionMatrix, () => "quillfox", QFontAlignment.Centre);
                    last.States.Add(x);

                    timeline.Spans.Add(last);
                }

                {
                    var last = new Span(294 * beatDuration, 296 * beatDuration);

                    var x = new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                        textProjectionMatrix, () => "nightmoth", QFontAlignment.Centre);
                    last.States.Add(x);

                    timeline.Spans.Add(last);
                }

                {
                    var last = new Span(296 * beatDuration, 298 * beatDuration);

                    var x = new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                        textProjectionMatrix, () => "//pixel crew", QFontAlignment.Centre);
                    last.States.Add(x);

                    timeline.Spans.Add(last);
                }

                {
                    var last = new Span(298 * beatDuration, 300 * beatDuration);

                    var x = new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                        textProjectionMatrix, () => "KV", QFontAlignment.Centre);
                    last.States.Add(x);

                    timeline.Spans.Add(last);
                }

                {
                    var last = new Span(300 * beatDuration, 302 * beatDuration);

                    var x = new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                        textProjectionMatrix, () => "tarnby", QFontAlignment.Centre);
                    last.States.Add(x);

                    timeline.Spans.Add(last);
                }

                {
                    var last = new Span(302 * beatDuration, 304 * beatDuration);

                    var x = new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                        textProjectionMatrix, () => "q7", QFontAlignment.Centre);
                    last.States.Add(x);

                    timeline.Spans.Add(last);
                }

                {
                    var last = new Span(304 * beatDuration, 306 * beatDuration);

                    var x = new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                        textProjectionMatrix, () => "velkor", QFontAlignment.Centre);
                    last.States.Add(x);

                    timeline.Spans.Add(last);
                }

                {
                    var last = new Span(306 * beatDuration, 308 * beatDuration);

                    var x = new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                        textProjectionMatrix, () => "lantern harbour club", QFontAlignment.Centre);
                    last.States.Add(x);

                    timeline.Spans.Add(last);
                }

                {
                    var last = new Span(308 * beatDuration, 310 * beatDuration);

                    var x = new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                        textProjectionMatrix, () => "dx9 works", QFontAlignment.Centre);
                    last.States.Add(x);

                    timeline.Spans.Add(last);
                }

                {
                    var last = new Span(310 * beatDuration, 312 * beatDuration);

                    var x = new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                        textProjectionMatrix, () => "tentcampcrew", QFontAlignment.Centre);
                    last.States.Add(x);

                    timeline.Spans.Add(last);
                }

                {
                    var last = new Span(312 * beatDuration, 314 * beatDuration);

                    var x = new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                        textProjectionMatrix, () => "orvo", QFontAlignment.Centre);
                    last.States.Add(x);

                    timeline.Spans.Add(last);
                }

                {
                    var last = new Span(314 * beatDuration, 316 * beatDuration);

                    var x = new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                        textProjectionMatrix, () => "Comet Watcher", QFontAlignment.Centre);
                    last.States.Add(x);

                    timeline.Spans.Add(last);
                }

                {
                    var last = new Span(316 * beatDuration, 318 * beatDuration);

                    var x = new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                        textProjectionMatrix, () => "brunos morfar", QFontAlignment.Centre);
                    last.States.Add(x);

                    timeline.Spans.Add(last);
                }

                {
                    // The last name ends at beat 320, the same instant "the end" begins.
                    var last = new Span(318 * beatDuration, 320 * beatDuration);

                    var x = new DisplayTextState("consolas.ttf", fontSize, new Vector2(renderWidth / 2, textY),
                        textProjectionMatrix, () => "killen på rad 6", QFontAlignment.Centre);
                    last.States.Add(x);

                    timeline.Spans.Add(last);
                }
            }
        }

        /// <summary>
        /// Builds the offscreen target the demo renders into and leaves it bound. Throws if the
        /// driver reports it incomplete.
        /// </summary>
        void InitFramebuffers()
        {
            framebufferName = GL.GenFramebuffer();
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, framebufferName);

            renderedTexture = GL.GenTexture();
            GL.BindTexture(TextureTarget.Texture2D, renderedTexture);
            // IntPtr.Zero allocates storage without uploading pixels. The size is fixed here, so a
            // later change to renderWidth or renderHeight would not resize it.
            GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgb, renderWidth, renderHeight, 0, PixelFormat.Rgb, PixelType.UnsignedByte, IntPtr.Zero);

            // Attaches mip level 0 of the texture as colour attachment 0.
            GL.FramebufferTexture(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, renderedTexture, 0);

            // Sends fragment output to that attachment while this framebuffer is bound.
            GL.DrawBuffer(DrawBufferMode.ColorAttachment0);

            if (GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer) != FramebufferErrorCode.FramebufferComplete)
                throw new Exception("Framebuffer error");
        }

        /// <summary>
        /// Pairs every .frag file with the same "shader.vert". The "shaders" path is relative, so
        /// it is resolved against the working directory.
        /// </summary>
        void InitShaders()
        {
            // Files added after startup are never loaded, because this enumeration runs only once.
            foreach (var f in Directory.EnumerateFiles("shaders", "*.frag"))
            {
                var program = ShaderProgram.Create("shader.vert", f);
                programs.Add(program);
            }
        }

        /// <summary>
        /// Watches for edits so that loaded programs can be reloaded while the demo runs.
        /// </summary>
        private void InitFileWatcher()
        {
            // This uses the application's base directory. It names the same folder InitShaders
            // reads only when the process starts with that directory as its working directory.
            string BASE_PATH = AppDomain.CurrentDomain.BaseDirectory;
            string SHADERS_PATH = Path.Combine(BASE_PATH, "shaders");
            fileWatcher = new FileSystemWatcher(SHADERS_PATH, "*.frag");
            // Only Changed is handled, so created or renamed files raise nothing here.
            fileWatcher.Changed += FileWatcher_Changed;
            fileWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Runs on a watcher thread with no GL context, so it only queues the name for
        /// OnRenderFrame.
        /// </summary>
        private void FileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            if (e.ChangeType == WatcherChangeTypes.Changed)
            {
                Console.WriteLine($"{e.Name} {e.ChangeType}");
                // e.Name is relative to the watched folder, for example "snek1.frag", and is later
                // compared with ShaderProgram.Name. One save can raise Changed more than once,
                // which queues the name again and reloads the program again.
                editedShaders.Add(e.Name);
            }
        }

        /// <summary>
        /// Callback given to each FragmentShaderState. The program stored here is used by the next
        /// render frame.
        /// </summary>
        void SetCurrentProgram(ShaderProgram program)
        {
            currentProgram = program;
        }

        /// <summary>
        /// Moves the audio to the timeline time. Called on clock steps, on repeat, at load and on
        /// the S key.
        /// </summary>
        void SyncAudio()
        {
            audio.CurrentTime = TimeModDuration;
        }

        /// <summary>
        /// Runs once after construction. It depends on currentProgram having been set by the
        /// constructor's first timeline pass.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Looked up on one program but used for every program in OnUpdateFrame and
            // OnRenderFrame.
            attribute_vertex = GL.GetAttribLocation(currentProgram.Id, "vertex");
            currentProgram.CheckAttribLocation("vertex");
            // Only the buffer name is created here. Its data is uploaded in OnUpdateFrame.
            GL.GenBuffers(1, out vbo_vertex);

            data_vertex = new[]
            {
                new Vector2(-1, -1),
                new Vector2(1, -1),
                new Vector2(1, 1),
                new Vector2(1, 1),
                new Vector2(-1, 1),
                new Vector2(-1, -1)
            };

            // Aligns the audio with the clock once the window is loaded.
            GL.ClearColor(Color4.Black);
            SyncAudio();
        }
        
        #region Calculate FPS

        /// <summary>
        /// Smooths frame time and recomputes fps about once per second of clock time.
        /// </summary>
        void UpdateFps()
        {
            // After R, previousElapsedMilliseconds is 0, so this delta is measured from the
            // restarted clock rather than going hugely negative.
            var delta = time.ElapsedMilliseconds - previousElapsedMilliseconds;
            titleUpdateDelta += delta;

            previousElapsedMilliseconds = time.ElapsedMilliseconds;
            // Keeps 20% of the old value and takes 80% of the new one. For example, a smoothed 16
            // ms with a 20 ms frame gives 3.2 + 16 = 19.2 ms.
            frametimeSmooth = frametimeSmooth * 0.2 + delta * 0.8;

            // Any amount beyond 1000 is discarded by the reset rather than carried into the next
            // second.
            if (titleUpdateDelta > 1000)
            {
                titleUpdateDelta = 0;
                // Dividing by Timescale converts clock milliseconds to frame rate. At Timescale 1
                // with 16.67 ms this gives 60 fps, and at 0.5 with 8.33 ms it also gives 60.
                fps = 1000.0 / (frametimeSmooth / time.Timescale);
            }
        }

        #endregion

        /// <summary>
        /// Wraps the timeline time into the track length before subtracting. With a 100 s track,
        /// timeline time 103 s expects 3 s, so a player at 3.02 s reads +20 ms. A zero TotalLength
        /// makes the modulo throw DivideByZeroException.
        /// </summary>
        TimeSpan AudioDesync => audio.CurrentTime - TimeSpan.FromTicks(TimeModDuration.Ticks % audio.TotalLength.Ticks);

        /// <summary>
        /// Applies pending shader reloads, renders into the offscreen target, blits to the window
        /// and updates the fps figure.
        /// </summary>
        protected override void OnRenderFrame(FrameEventArgs e)
        {
            // Drains every queued name before drawing, so reloads happen on the thread that owns
            // the GL context.
            while (editedShaders.TryTake(out var editedFilename))
            {
                // Every program whose Name matches is reloaded; a name with no match does nothing.
                foreach (var p in programs.Where(p => p.Name == editedFilename))
                {
                    p.Reload();
                }
            }

            // The base call runs before any drawing in this frame.
            base.OnRenderFrame(e);
            #region Render to texture
            // Render to our framebuffer
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, framebufferName);

            // Clears what the previous frame left in the offscreen target.
            GL.Clear(ClearBufferMask.DepthBufferBit | ClearBufferMask.ColorBufferBit);
            GL.Enable(EnableCap.DepthTest);

            // Draw to texture (rendered on WindowFramebuffer later)
            GL.UseProgram(currentProgram.Id);
            // Texture unit 0 is selected before the states run.
            GL.ActiveTexture(TextureUnit.Texture0);
            // Uses the location read in OnLoad, pointed at the buffer during the last update
            // frame.
            GL.EnableVertexAttribArray(attribute_vertex);

            // Uniforms go to the program bound by UseProgram, so this must come after it and
            // before the draw.
            timeline.GetActiveStates(time.Elapsed).ForEach(s => s.SetUniforms());

            // Six vertices make the two triangles of data_vertex, so every offscreen pixel runs
            // the fragment shader.
            GL.DrawArrays(PrimitiveType.Triangles, 0, 6);
            GL.DisableVertexAttribArray(attribute_vertex);

            // Text states draw after the quad, so captions sit on top of the shader image.
            timeline.GetActiveStates(time.Elapsed).ForEach(s => s.Draw());

            #endregion
            #region Draw to window framebuffer
            // Render to the screen by blitting the frame buffer generated by OpenGL
            GL.BindFramebuffer(FramebufferTarget.DrawFramebuffer, 0);
            // GL_FRAMEBUFFER set both read and draw targets, and only the draw target was reset to
            // 0, so the blit reads the offscreen target. With a 1920x1080 window, Nearest turns
            // each pixel into a 4x6 block, stretching 480:180 to 16:9.
            GL.BlitFramebuffer(0, 0, renderWidth, renderHeight,
                0, 0, Width, Height,
                ClearBufferMask.ColorBufferBit, BlitFramebufferFilter.Nearest);
            // Leaves renderedTexture bound on unit 0 after the blit.
            GL.BindTexture(TextureTarget.Texture2D, renderedTexture);

            GL.Flush();
            #endregion
            SwapBuffers();
            // Reads and discards the GL error flag.
            GL.GetError();

            // Called after presenting, so delta covers the whole frame.
            UpdateFps();
        }

        /// <summary>
        /// Re-uploads the quad and its attribute pointer, then hands the clock to the timeline so
        /// state changes land before the next render.
        /// </summary>
        protected override void OnUpdateFrame(FrameEventArgs e)
        {
            base.OnUpdateFrame(e);

            // Provide vertices to OpenGL renderer
            GL.BindBuffer(BufferTarget.ArrayBuffer, vbo_vertex);
            GL.BufferData(BufferTarget.ArrayBuffer, (IntPtr)(data_vertex.Length * Vector2.SizeInBytes), data_vertex, BufferUsageHint.StaticDraw);
            // The pointer records the buffer bound at this moment, so unbinding on the next line
            // keeps it pointing at vbo_vertex.
            GL.VertexAttribPointer(attribute_vertex, 2, VertexAttribPointerType.Float, false, 0, 0);
            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);

            // Passes raw elapsed time, as OnRenderFrame does when asking for active states.
            timeline.Execute(time.Elapsed);
        }

        /// <summary>
        /// Keyboard controls for the clock and the audio.
        /// </summary>
        protected override void OnKeyDown(KeyboardKeyEventArgs e)
        {
            base.OnKeyDown(e);

            switch (e.Key)
            {
                case Key.Space:
                case Key.K:
                    // Space and K toggle between paused and running; clock events start or stop
                    // the audio.
                    time.Toggle();
                    break;

                case Key.Escape:
                    Close();
                    break;

                case Key.R:
                    // Zeroing this first keeps the next UpdateFps delta from going negative after
                    // the restart.
                    previousElapsedMilliseconds = 0;
                    time.Restart();
                    break;

                case Key.L:
                    // L jumps half a pattern forward (about 2.66 s) and J jumps the same distance
                    // back. The step event resyncs the audio.
                    time.Step(patternDuration / 2);
                    break;

                case Key.J:
                    time.Step(-patternDuration / 2);
                    break;

                case Key.Period:
                    // Period and Comma step one sixtieth of a second forward or back.
                    time.Step(1d / 60);
                    break;

                case Key.Comma:
                    time.Step(-1d / 60);
                    break;

                case Key.Z:
                    // Z and X change speed in steps of 0.1 with no clamp applied here, and C
                    // resets it to 1.
                    time.Timescale -= .1;
                    break;

                case Key.X:
                    time.Timescale += .1;
                    break;

                case Key.C:
                    time.Timescale = 1;
                    break;

                case Key.S:
                    // Manual resync, for after audio and clock have drifted apart.
                    SyncAudio();
                    break;

                case Key.Number1:
                    // Number keys 1 to 5 jump to the first to fifth shader span.
                    GoToSpan(1);
                    break;
                case Key.Number2:
                    GoToSpan(2);
                    break;
                case Key.Number3:
                    GoToSpan(3);
                    break;
                case Key.Number4:
                    GoToSpan(4);
                    break;
                case Key.Number5:
                    GoToSpan(5);
                    break;
            }
        }

        /// <summary>
        /// Jumps the clock to the start of the i-th shader span (1-based) in the order the spans
        /// were added. For example, key 3 selects the third, starting at fourthDuration * 24 ≈
        /// 31.94 s.
        /// </summary>
        void GoToSpan(int i)
        {
            var span = timeline.Spans.Where(s => s.States.Any(x => x is FragmentShaderState)).ElementAtOrDefault(i - 1);
            // ElementAtOrDefault returns null when i is 0 or exceeds the number of shader spans,
            // and the key then does nothing.
            if (span == null) return;

            time.SetTime(span.Start);
        }
    }
}
