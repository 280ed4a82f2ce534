#version 330 core
// Depth only; a far card casts only where its atlas holds a block.

#ifdef IMPOSTOR
uniform usampler2D uFloraAtlas;
in vec2 vAtlas;
#endif

void main()
{
#ifdef IMPOSTOR
    if (texelFetch(uFloraAtlas, ivec2(floor(vAtlas)), 0).r == 0u) discard;
#endif
}
