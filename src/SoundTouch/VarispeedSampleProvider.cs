using System;
using NAudio.Wave;

namespace ShaderViewer.SoundTouch
{
    /// <summary>
    /// Plays its source at PlaybackRate through SoundTouch: as a change of tempo that keeps the
    /// pitch, or of rate, as the profile says. Read and Reposition lock the provider, so that a
    /// seek of the source made under the same lock does not meet a read on the device's thread.
    /// </summary>
    class VarispeedSampleProvider : ISampleProvider
    {
        private ISampleProvider source;
        private SoundTouchProfile profile;
        private SoundTouchProcessor soundTouch;
        private float[] sourceBuffer;
        private float[] soundTouchBuffer;
        private float playbackRate = 1;

        public WaveFormat WaveFormat { get { return source.WaveFormat; } }

        public float PlaybackRate
        {
            get { return playbackRate; }
            set
            {
                playbackRate = value;
                if (profile.UseTempo)
                    soundTouch.SetTempo(value);
                else
                    soundTouch.SetRate(value);
            }
        }

        /// <summary>
        /// The source is read readDurationMilliseconds at a time.
        /// </summary>
        public VarispeedSampleProvider(ISampleProvider source, int readDurationMilliseconds, SoundTouchProfile profile)
        {
            this.source = source;
            this.profile = profile;
            soundTouch = new SoundTouchProcessor(WaveFormat.SampleRate, WaveFormat.Channels, profile);
            sourceBuffer = new float[WaveFormat.SampleRate * WaveFormat.Channels * readDurationMilliseconds / 1000];
            soundTouchBuffer = new float[sourceBuffer.Length];
        }

        public int Read(float[] buffer, int offset, int count)
        {
            lock (this)
            {
                int channels = WaveFormat.Channels;
                int samplesRead = 0;

                while (count - samplesRead >= channels)
                {
                    int wanted = Math.Min(count - samplesRead, soundTouchBuffer.Length) / channels;
                    int received = soundTouch.ReceiveSamples(soundTouchBuffer, wanted) * channels;
                    if (received == 0)
                    {
                        // SoundTouch holds too little to give more: feed it from the source.
                        int sourceRead = source.Read(sourceBuffer, 0, sourceBuffer.Length);
                        if (sourceRead == 0)
                            break;
                        soundTouch.PutSamples(sourceBuffer, sourceRead / channels);
                        continue;
                    }

                    // Copied one by one: the buffer may be a byte array seen as floats
                    // (NAudio's WaveBuffer), which Array.Copy refuses.
                    for (int i = 0; i < received; i++)
                        buffer[offset + samplesRead++] = soundTouchBuffer[i];
                }

                return samplesRead;
            }
        }

        /// <summary>
        /// Drops what SoundTouch still holds from before a seek of the source.
        /// </summary>
        public void Reposition()
        {
            lock (this)
            {
                soundTouch.Clear();
            }
        }
    }
}
