#version 330 core
// Particles, glows and marks: a coloured triangle list in world space.

layout(location = 0) in vec3 aPos;
layout(location = 1) in vec4 aColor;

uniform mat4 uViewProj;
uniform vec3 uCameraPos;

out vec4 vColor;
out vec3 vWorld;
out float vDistance;

void main()
{
    vColor = aColor;
    vWorld = aPos;
    vDistance = length(aPos - uCameraPos);
    gl_Position = uViewProj * vec4(aPos, 1.0);
}
