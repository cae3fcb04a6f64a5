/*
 * Builds and rebuilds an OpenGL program from a vertex shader file and a fragment shader file.
 * Create and Reload each make a fresh program id. They compile the vertex source as read, and the
 * fragment source behind a version line and the hg_sdf.glsl library, then attach both and link.
 * Compile and link logs only go to the console, and the program is returned either way.
 */
using System;
using System.IO;
using OpenTK.Graphics.OpenGL4;

namespace ShaderViewer
{
    public class ShaderProgram
    {
        /// <summary>
        /// Changes on each Reload, so locations looked up before a reload belong to the deleted
        /// program.
        /// </summary>
        public int Id { get { return id; } }
        public string VertexShaderPath { get { return vertexShaderPath;  } }
        public string FragmentShaderPath { get { return fragmentShaderPath; } }
        /// <summary>
        /// File name of the fragment shader, e.g. shaders/plasma.frag gives plasma.frag.
        /// </summary>
        public string Name { get { return Path.GetFileName(FragmentShaderPath); } }

        private int id;
        private string vertexShaderPath;
        private string fragmentShaderPath;

        /// <summary>
        /// GL.CreateProgram needs a current GL context when this runs.
        /// </summary>
        private ShaderProgram()
        {
            id = GL.CreateProgram();
        }

        public static ShaderProgram Create(string vertexShaderPath, string fragmentShaderPath)
        {
            var program = new ShaderProgram()
            {
                vertexShaderPath = vertexShaderPath,
                fragmentShaderPath = fragmentShaderPath
            };

            LoadShader(vertexShaderPath, ShaderType.VertexShader, program.id);
            LoadShaderWithHg(fragmentShaderPath, ShaderType.FragmentShader, program.id);
            GL.LinkProgram(program.id);
            Console.WriteLine(GL.GetProgramInfoLog(program.id));

            return program;
        }

        public void Reload()
        {
            // Deleting the old program also frees its attached shaders, which were flagged for
            // deletion when loaded.
            GL.DeleteProgram(id);
            id = GL.CreateProgram();
            LoadShader(vertexShaderPath, ShaderType.VertexShader, id);
            LoadShaderWithHg(fragmentShaderPath, ShaderType.FragmentShader, id);
            GL.LinkProgram(id);

            Console.WriteLine(GL.GetProgramInfoLog(id));
        }

        public int CheckAttribLocation(string name)
        {
            var attribLocation = GL.GetAttribLocation(Id, name);
            // GL gives -1 for names that are absent or optimized out, and that -1 is still
            // returned to the caller.
            if (attribLocation == -1)
                Console.WriteLine($"Attribute '{name}' not bound");

            return attribLocation;
        }

        public int CheckUniformLocation(string name)
        {
            var uniformLocation = GL.GetUniformLocation(Id, name);
            if (uniformLocation == -1)
                Console.WriteLine($"Uniform '{name}' not bound");

            return uniformLocation;
        }

        static int LoadShaderWithHg(string path, ShaderType type, int programId)
        {
            using (var shaderFile = Helpers.RetryReadFile(path))
            using (var streamReader = new StreamReader(shaderFile))
            using (var sdfReader = new StreamReader("hg_sdf.glsl"))
            {
                // GLSL needs the version directive first, so fragment files must not declare their
                // own; hg_sdf.glsl is read from the working directory.
                return LoadShaderSource("#version 330 core" + Environment.NewLine + sdfReader.ReadToEnd() + Environment.NewLine + streamReader.ReadToEnd(), type, programId);
            }
        }

        static int LoadShader(string path, ShaderType type, int programId)
        {
            // Vertex source is used as read, so it must carry its own version line.
            using (StreamReader sr = new StreamReader(path))
                return LoadShaderSource(sr.ReadToEnd(), type, programId);
        }

        static int LoadShaderSource(string source, ShaderType type, int programId)
        {
            var shader = GL.CreateShader(type);

            GL.ShaderSource(shader, source);
            GL.CompileShader(shader);
            GL.AttachShader(programId, shader);

            Console.WriteLine(GL.GetShaderInfoLog(shader));
            // Attached, it lives on until its program is deleted.
            GL.DeleteShader(shader);

            return shader;
        }
    }
}
