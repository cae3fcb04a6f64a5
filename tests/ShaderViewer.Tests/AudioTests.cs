using System;
using System.IO;
using System.Threading;
using NAudio.Wave;
using Xunit;

namespace ShaderViewer.Tests
{
    public class AudioTests
    {
        /// <summary>
        /// Plays for the given time from the start at the given rate; gives how far the source moved.
        /// </summary>
        private static double Play(Audio audio, float rate, int milliseconds)
        {
            audio.PlaybackRate = rate;
            audio.CurrentTime = TimeSpan.Zero;
            audio.Play();
            Thread.Sleep(milliseconds);
            audio.Stop();
            return audio.CurrentTime.TotalSeconds;
        }

        [Fact]
        public void AudioSeeksPlaysAtItsRateAndLoops()
        {
            var path = Path.Combine(Path.GetTempPath(), "shaderviewer-audio-test.wav");
            using (var writer = new WaveFileWriter(path, new WaveFormat(8000, 16, 1)))
            {
                writer.Write(new byte[8000 * 2 * 4], 0, 8000 * 2 * 4);
            }
            var audio = Audio.Load(path);
            Assert.Equal(TimeSpan.FromSeconds(4), audio.TotalLength);

            audio.CurrentTime = TimeSpan.FromSeconds(1.5);
            Assert.Equal(TimeSpan.FromSeconds(1.5), audio.CurrentTime);

            double normal = Play(audio, 1, 1000);
            double fast = Play(audio, 2, 1000);
            Assert.InRange(normal, 0.9, 1.4);
            Assert.InRange(fast / normal, 1.6, 2.4);

            audio.PlaybackRate = 1;
            audio.CurrentTime = TimeSpan.FromSeconds(3.8);
            audio.Play();
            Thread.Sleep(600);
            audio.Stop();
            Assert.InRange(audio.CurrentTime.TotalSeconds, 0.1, 1.5);
        }
    }
}
