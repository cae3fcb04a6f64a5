namespace ShaderViewer
{
    public interface IUniform
    {
        /// <summary>
        /// Location in the program, or null until it has been looked up.
        /// </summary>
        int? Id { get; set; }
        string Name { get; }
        object GetValue();
    }
}
