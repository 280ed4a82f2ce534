#version 330 core
// A picture drawn into the interface. An opaque picture covers what is under it; a transparent one
// keeps its own alpha.

in vec2 vUv;
in vec4 vColor;

uniform sampler2D uPicture;
uniform int uTransparent;

out vec4 FragColor;

void main()
{
    vec4 texel = texture(uPicture, vUv);
    FragColor = vec4(texel.rgb * vColor.rgb, (uTransparent != 0 ? texel.a : 1.0) * vColor.a);
}
