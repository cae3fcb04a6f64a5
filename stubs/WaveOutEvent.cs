// Stand-in for the sound device, NAudio's WaveOutEvent (NAudio.WinMM), which needs Windows.
// It has only the members that Audio calls. While playing, a thread of its own pulls the
// samples from its provider at the real rate of their format and drops them, so that the
// position moves as it would on a sound card; Stop stops the pulling.
using System;
using System.Diagnostics;
using System.Threading;

namespace NAudio.Wave
{
    public class WaveOutEvent
    {
        private IWaveProvider provider;
        private Thread thread;
        private volatile bool playing;

        public void Init(IWaveProvider waveProvider)
        {
            provider = waveProvider;
        }

        public void Play()
        {
            if (playing)
                return;

            playing = true;
            thread = new Thread(PullSamples) { IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            playing = false;
            thread?.Join();
        }

        private void PullSamples()
        {
            var format = provider.WaveFormat;
            var buffer = new byte[format.AverageBytesPerSecond];
            var clock = Stopwatch.StartNew();
            long pulled = 0;

            while (playing)
            {
                Thread.Sleep(10);
                long due = (long)(clock.Elapsed.TotalSeconds * format.AverageBytesPerSecond / format.BlockAlign) * format.BlockAlign;
                int count = (int)Math.Min(buffer.Length, due - pulled);
                provider.Read(buffer, 0, count);
                pulled += count;
            }
        }
    }
}
