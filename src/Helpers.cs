using System.IO;
using System.Threading;

namespace ShaderViewer
{
    public static class Helpers
    {
        /// <summary>
        /// Opens a file for reading. While another program (an editor that is saving it) still
        /// holds the file, the open is tried again for about a second.
        /// </summary>
        public static FileStream RetryReadFile(string path)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                }
                catch (IOException) when (attempt < 20)
                {
                    Thread.Sleep(50);
                }
            }
        }
    }
}
