#version 330 core
// A cloud face: its baked shade between the graded shade and lit colours, fading into the fog
// colour toward uFar. The alpha is how much cloud there is, for the water's capture of the deck.

in float vShade;
in float vAcross;

uniform vec3 uCloudLit;
uniform vec3 uCloudShade;
uniform vec3 uFogColor;
uniform float uFar;
uniform float uFadeStart;

out vec4 FragColor;

void main()
{
    vec3 colour = mix(uCloudShade, uCloudLit, clamp(vShade, 0.0, 1.0));
    float fade = smoothstep(uFadeStart * uFar, uFar, vAcross);
    FragColor = vec4(mix(colour, uFogColor, fade), 1.0 - fade);
}
