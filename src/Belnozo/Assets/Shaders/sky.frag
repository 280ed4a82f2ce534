#version 330 core
// The sky dome's colour, from sky.glsl: the gradient, the low sun's glow, the sun, moon and stars.

#include "sky.glsl"

in vec3 vDir;

uniform vec3 uSunDir;
uniform vec3 uCameraPos;

out vec4 FragColor;

void main()
{
    vec3 dir = normalize(vDir);
    FragColor = vec4(skyColour(dir, uSunDir, uCameraPos.y, 1.0), 1.0);
}
