#version 330 core

in vec4 vColor;
in float vFog;

uniform vec3 uFogColor;

out vec4 FragColor;

void main()
{
    FragColor = vec4(mix(vColor.rgb, uFogColor, vFog), vColor.a);
}
