/*
 * Wraps a wave stream so that reading it loops. Format, length and position pass straight through
 * to the source, and Read rewinds to the start whenever the source runs dry.
 */
using NAudio.Wave;

namespace ShaderViewer
{
    public class RepeatingStream : WaveStream
    {
        WaveStream sourceStream;

        public RepeatingStream(WaveStream sourceStream)
        {
            this.sourceStream = sourceStream;
        }

        public override WaveFormat WaveFormat
        {
            get { return sourceStream.WaveFormat; }
        }

        public override long Length
        {
            // Reports the source length, even though reads never run out.
            get { return sourceStream.Length; }
        }

        public override long Position
        {
            get { return sourceStream.Position; }
            set { sourceStream.Position = value; }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int totalBytesRead = 0;

            while (totalBytesRead < count)
            {
                int bytesRead = sourceStream.Read(buffer, offset + totalBytesRead, count - totalBytesRead);
                if (bytesRead == 0)
                {
                    // A zero read at position zero means the source holds nothing, so stop instead
                    // of rewinding forever; the call then returns fewer bytes than asked.
                    if (sourceStream.Position == 0)
                    {
                        break;
                    }

                    sourceStream.Position = 0;
                }
                totalBytesRead += bytesRead;
            }

            return totalBytesRead;
        }
    }
}
