// Stand-in for QuickFont's QFont (QuickFont.Desktop, which no registry here serves): the font
// of a TTF file at a size in points, which QFontDrawing rasterizes through System.Drawing.
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Runtime.InteropServices;

namespace QuickFont
{
    public class QFont
    {
        internal Font Font { get; }

        public QFont(string fontPath, float size, QFontBuilderConfiguration config)
        {
            // libgdiplus draws empty boxes for a family taken from a PrivateFontCollection. Once
            // fontconfig knows the file, a Font made by the family's name draws the real glyphs.
            FcConfigAppFontAddFile(IntPtr.Zero, fontPath);
            using (var collection = new PrivateFontCollection())
            {
                collection.AddFontFile(fontPath);
                Font = new Font(collection.Families[0].Name, size);
            }
        }

        [DllImport("libfontconfig.so.1")]
        private static extern bool FcConfigAppFontAddFile(IntPtr config, string file);
    }
}
