#version 330 core
// The weather's drops, flakes, funnels and bolts. Each vertex says how much it fogs (aFog: drops
// fully, the funnel partly, bolts not at all), and the fog law's place window says how much there is.

#include "fog.glsl"

layout(location = 0) in vec3 aPos;
layout(location = 1) in vec4 aColor;
layout(location = 2) in float aFog;

uniform mat4 uViewProj;
uniform vec3 uCameraPos;

out vec4 vColor;
out float vFog;

void main()
{
    float dist = length(aPos - uCameraPos);
    vColor = aColor;
    vFog = aFog * fogPlaceWeight(dist);
    gl_Position = uViewProj * vec4(aPos, 1.0);
}
