#version 330 core
// A quad's colour through the font atlas: one byte of ink a texel, in the red channel. Solid quads
// read the atlas's solid cell.

in vec2 vUv;
in vec4 vColor;

uniform sampler2D uAtlas;

out vec4 FragColor;

void main()
{
    FragColor = vec4(vColor.rgb, vColor.a * texture(uAtlas, vUv).a);
}
