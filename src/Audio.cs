using System;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using ShaderViewer.SoundTouch;

namespace ShaderViewer
{
    /// <summary>
    /// The music: a WAV file looped endlessly and played at PlaybackRate, its tempo changed
    /// through SoundTouch.
    /// </summary>
    public class Audio
    {
        private WaveFileReader reader;
        private RepeatingStream stream;
        private VarispeedSampleProvider varispeed;
        private WaveOutEvent device = new WaveOutEvent();

        /// <summary>
        /// Length of the file, one run through the loop.
        /// </summary>
        public TimeSpan TotalLength { get { return reader.TotalTime; } }

        /// <summary>
        /// Position in the looped stream. A seek also drops what the varispeed still holds, so
        /// that the new position is heard at once.
        /// </summary>
        public TimeSpan CurrentTime
        {
            get { return stream.CurrentTime; }
            set
            {
                lock (varispeed)
                {
                    stream.CurrentTime = value;
                    varispeed.Reposition();
                }
            }
        }

        public float PlaybackRate
        {
            get { return varispeed.PlaybackRate; }
            set { varispeed.PlaybackRate = value; }
        }

        public static Audio Load(string path)
        {
            var audio = new Audio();
            audio.reader = new WaveFileReader(path);
            audio.stream = new RepeatingStream(audio.reader);
            audio.varispeed = new VarispeedSampleProvider(audio.stream.ToSampleProvider(), 100, new SoundTouchProfile(true, false));
            audio.device.Init(new SampleToWaveProvider(audio.varispeed));

            return audio;
        }

        public void Play()
        {
            device.Play();
        }

        public void Stop()
        {
            device.Stop();
        }
    }
}
