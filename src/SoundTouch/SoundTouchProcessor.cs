using System;
using System.Runtime.InteropServices;

namespace ShaderViewer.SoundTouch
{
    /// <summary>
    /// One instance of the SoundTouch library, through its C API. Samples are interleaved floats;
    /// counts are in frames, one sample per channel.
    /// </summary>
    class SoundTouchProcessor
    {
        private const string SoundTouchDll = "SoundTouchDll";
        // Setting ids of SoundTouch's C API.
        private const int SettingUseAntiAliasFilter = 0;
        private const int SettingUseQuickSeek = 2;

        private IntPtr handle;

        public SoundTouchProcessor(int sampleRate, int channels, SoundTouchProfile profile)
        {
            handle = soundtouch_createInstance();
            soundtouch_setSampleRate(handle, (uint)sampleRate);
            soundtouch_setChannels(handle, (uint)channels);
            soundtouch_setSetting(handle, SettingUseAntiAliasFilter, profile.UseAntiAliasing ? 1 : 0);
            soundtouch_setSetting(handle, SettingUseQuickSeek, profile.UseQuickSeek ? 1 : 0);
        }

        /// <summary>
        /// Changes the speed and keeps the pitch.
        /// </summary>
        public void SetTempo(float tempo)
        {
            soundtouch_setTempo(handle, tempo);
        }

        /// <summary>
        /// Changes the speed and the pitch together.
        /// </summary>
        public void SetRate(float rate)
        {
            soundtouch_setRate(handle, rate);
        }

        public void PutSamples(float[] samples, int frames)
        {
            soundtouch_putSamples(handle, samples, (uint)frames);
        }

        public int ReceiveSamples(float[] buffer, int maxFrames)
        {
            return (int)soundtouch_receiveSamples(handle, buffer, (uint)maxFrames);
        }

        /// <summary>
        /// Drops every sample still held, input and output.
        /// </summary>
        public void Clear()
        {
            soundtouch_clear(handle);
        }

        [DllImport(SoundTouchDll)]
        private static extern IntPtr soundtouch_createInstance();

        [DllImport(SoundTouchDll)]
        private static extern void soundtouch_setSampleRate(IntPtr handle, uint sampleRate);

        [DllImport(SoundTouchDll)]
        private static extern void soundtouch_setChannels(IntPtr handle, uint channels);

        [DllImport(SoundTouchDll)]
        private static extern int soundtouch_setSetting(IntPtr handle, int settingId, int value);

        [DllImport(SoundTouchDll)]
        private static extern void soundtouch_setTempo(IntPtr handle, float tempo);

        [DllImport(SoundTouchDll)]
        private static extern void soundtouch_setRate(IntPtr handle, float rate);

        [DllImport(SoundTouchDll)]
        private static extern void soundtouch_putSamples(IntPtr handle, float[] samples, uint frames);

        [DllImport(SoundTouchDll)]
        private static extern uint soundtouch_receiveSamples(IntPtr handle, [Out] float[] buffer, uint maxFrames);

        [DllImport(SoundTouchDll)]
        private static extern void soundtouch_clear(IntPtr handle);
    }
}
