using System;
using OpenTK;
using OpenTK.Graphics.OpenGL4;

namespace ShaderViewer
{
    /// <summary>
    /// A scene: while its span is active the frame is drawn with its program and its uniforms.
    /// </summary>
    public class FragmentShaderState : IState
    {
        private Action<ShaderProgram> setProgram;
        private ShaderProgram program;
        private IUniform[] uniforms;
        /// <summary>
        /// The program Id that the uniforms' locations belong to. A reload gives the program a new
        /// Id, and the locations are looked up again.
        /// </summary>
        private int locationsProgramId;

        public FragmentShaderState(Action<ShaderProgram> setProgram, ShaderProgram program, IUniform[] uniforms)
        {
            this.setProgram = setProgram;
            this.program = program;
            this.uniforms = uniforms;
        }

        public void Execute()
        {
            setProgram(program);
        }

        /// <summary>
        /// Sets the uniforms on the program in use, which must be this state's program.
        /// </summary>
        public void SetUniforms()
        {
            if (locationsProgramId != program.Id)
            {
                locationsProgramId = program.Id;
                foreach (var uniform in uniforms)
                    uniform.Id = program.CheckUniformLocation(uniform.Name);
            }

            foreach (var uniform in uniforms)
            {
                var value = uniform.GetValue();
                if (value is float)
                    GL.Uniform1(uniform.Id.Value, (float)value);
                else if (value is Vector2)
                    GL.Uniform2(uniform.Id.Value, (Vector2)value);
            }
        }

        public void Draw()
        {
        }
    }
}
