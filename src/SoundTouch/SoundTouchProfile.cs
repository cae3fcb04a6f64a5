/*
 * Holds three SoundTouch processing switches; the constructor sets tempo and anti-aliasing and
 * leaves quick seek false.
 */
namespace ShaderViewer.SoundTouch
{
    class SoundTouchProfile
    {
        public bool UseTempo { get; set; }
        public bool UseAntiAliasing { get; set; }
        public bool UseQuickSeek { get; set; }

        public SoundTouchProfile(bool useTempo, bool useAntiAliasing)
        {
            this.UseTempo = useTempo;
            this.UseAntiAliasing = useAntiAliasing;
        }
    }
}
