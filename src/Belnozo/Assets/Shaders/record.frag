#version 330 core
// The film's frame as nv12, BT.709 in the limited range: the luma plane, or with CHROMA the chroma
// plane at half size, each 2x2 block's mean. Rows run from the top of the picture, as the encoder
// reads them.

uniform sampler2D uFrame;
uniform int uFrameHeight;

out vec4 FragColor;

vec3 frameAt(ivec2 p)
{
    return texelFetch(uFrame, ivec2(p.x, uFrameHeight - 1 - p.y), 0).rgb;
}

void main()
{
#ifdef CHROMA
    ivec2 at = ivec2(gl_FragCoord.xy) * 2;
    vec3 rgb = 0.25 * (frameAt(at) + frameAt(at + ivec2(1, 0)) + frameAt(at + ivec2(0, 1)) + frameAt(at + ivec2(1, 1)));
    float y = dot(rgb, vec3(0.2126, 0.7152, 0.0722));
    float cb = (rgb.b - y) / 1.8556;
    float cr = (rgb.r - y) / 1.5748;
    FragColor = vec4((128.0 + 224.0 * cb) / 255.0, (128.0 + 224.0 * cr) / 255.0, 0.0, 1.0);
#else
    vec3 rgb = frameAt(ivec2(gl_FragCoord.xy));
    FragColor = vec4((16.0 + 219.0 * dot(rgb, vec3(0.2126, 0.7152, 0.0722))) / 255.0, 0.0, 0.0, 1.0);
#endif
}
