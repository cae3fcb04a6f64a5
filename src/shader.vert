#version 330 core

// Shared by every program: the full-screen quad, in clip space.
in vec2 vertex;

void main()
{
    gl_Position = vec4(vertex, 0.0, 1.0);
}
