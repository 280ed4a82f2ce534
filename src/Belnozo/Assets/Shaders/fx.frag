#version 330 core
// An effect's colour, fogged like the world around it. uAlphaScale fades a batch drawn again, as the
// x-ray pass does behind what hides it.

#include "fog.glsl"

in vec4 vColor;
in vec3 vWorld;
in float vDistance;

uniform vec3 uFogColor;
uniform float uAlphaScale;

out vec4 FragColor;

void main()
{
    vec3 colour = mix(vColor.rgb, uFogColor, fogWeight(vDistance, vWorld.y, 0.0));
    FragColor = vec4(colour, vColor.a * uAlphaScale);
}
