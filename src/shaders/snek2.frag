// Placeholder: the scene's art is missing. A colour of its own, shaded across the picture and
// pulsing with the scene's time.
uniform float iGlobalTime;
uniform vec2 iResolution;
out vec4 fragColor;

void main()
{
    float shade = 0.5 + 0.5 * gl_FragCoord.x / iResolution.x;
    fragColor = vec4(vec3(0.7,0.2,0.85) * shade * (0.8 + 0.2 * sin(iGlobalTime * 3.0)), 1.0);
}
