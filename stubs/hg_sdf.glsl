// Stand-in for hg_sdf, the public GLSL library of signed distance functions that
// ShaderProgram puts before every fragment shader. No registry serves it, and the scenes'
// placeholder shaders call nothing in it, so this file is empty but for this comment.
