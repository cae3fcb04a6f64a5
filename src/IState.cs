namespace ShaderViewer
{
    /// <summary>
    /// Something a span does while it is active: Execute on every update, SetUniforms before the
    /// scene's draw call, Draw after it.
    /// </summary>
    public interface IState
    {
        void Execute();
        void SetUniforms();
        void Draw();
    }
}
