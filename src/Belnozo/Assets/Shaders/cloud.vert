#version 330 core
// The cloud deck's boxes. The boxes are rebuilt a whole cell at a time; the drift's fraction slides
// them along x here. Far boxes are drawn in toward the eye past uSquashStart, never beyond
// uSquashLimit, so the deck reaches the horizon without leaving the far plane.

layout(location = 0) in vec3 aPos;
layout(location = 1) in float aShade;

uniform mat4 uViewProj;
uniform vec3 uCameraPos;
uniform float uDriftX;
uniform float uSquashStart;
uniform float uSquashLimit;

out float vShade;
out float vAcross;

void main()
{
    vec3 p = aPos + vec3(uDriftX, 0.0, 0.0);
    vec2 out_ = p.xz - uCameraPos.xz;
    float across = length(out_);
    float room = max(uSquashLimit - uSquashStart, 1.0);
    if (across > uSquashStart)
    {
        float squashed = uSquashStart + room * (1.0 - exp(-(across - uSquashStart) / room));
        p.xz = uCameraPos.xz + out_ * (squashed / across);
    }
    vShade = aShade;
    vAcross = across;
    gl_Position = uViewProj * vec4(p, 1.0);
}
