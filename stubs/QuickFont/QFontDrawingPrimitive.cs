// Stand-in for QuickFont's QFontDrawingPrimitive (QuickFont.Desktop, which no registry here
// serves): one printed text, as QFontDrawing.Print leaves it for RefreshBuffers.
using OpenTK;

namespace QuickFont
{
    public class QFontDrawingPrimitive
    {
        internal QFont Font { get; }
        internal string Text { get; }
        internal Vector3 Position { get; }
        internal QFontAlignment Alignment { get; }

        internal QFontDrawingPrimitive(QFont font, string text, Vector3 position, QFontAlignment alignment)
        {
            Font = font;
            Text = text;
            Position = position;
            Alignment = alignment;
        }
    }
}
