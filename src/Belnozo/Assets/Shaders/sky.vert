#version 330 core
// The sky dome: a unit cube around the eye, scaled well inside the far plane.

layout(location = 0) in vec3 aPos;

uniform mat4 uViewProj;
uniform vec3 uCameraPos;
uniform float uScale;

out vec3 vDir;

void main()
{
    vDir = aPos;
    gl_Position = uViewProj * vec4(uCameraPos + aPos * uScale, 1.0);
}
