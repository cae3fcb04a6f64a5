using System;
using OpenTK;
using QuickFont;

namespace ShaderViewer
{
    /// <summary>
    /// A caption. The text delegate is read at each draw, so that a live readout stays current.
    /// </summary>
    public class DisplayTextState : IState
    {
        private QFont font;
        private QFontDrawing drawing;
        private Vector2 position;
        private Func<string> text;
        private QFontAlignment alignment;

        public DisplayTextState(string fontPath, float size, Vector2 position, Matrix4 projection, Func<string> text, QFontAlignment alignment)
        {
            font = new QFont(fontPath, size, new QFontBuilderConfiguration());
            drawing = new QFontDrawing { ProjectionMatrix = projection };
            this.position = position;
            this.text = text;
            this.alignment = alignment;
        }

        /// <summary>
        /// Text has nothing to do on update.
        /// </summary>
        public void Execute()
        {
        }

        /// <summary>
        /// Text sets no uniforms of the scene's program.
        /// </summary>
        public void SetUniforms()
        {
        }

        public void Draw()
        {
            drawing.DrawingPrimitives.Clear();
            drawing.Print(font, text(), new Vector3(position), alignment);
            drawing.RefreshBuffers();
            drawing.Draw();
        }
    }
}
