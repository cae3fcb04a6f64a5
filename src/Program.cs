/*
 * Creates the shaders folder, then runs the main window with vsync at 60 updates and 60 frames per
 * second.
 */
using System.IO;

namespace ShaderViewer
{
    class Program
    {
        static void Main(string[] args)
        {
            Directory.CreateDirectory("shaders");

            using (MainWindow window = new MainWindow())
            {
                window.VSync = OpenTK.VSyncMode.On;
                window.Run(60.0, 60.0);
            }
        }
    }
}
