#version 330 core
// The shadow map's casters: every voxel mesh the light sees, and the plants as pieces and as cards,
// placed exactly as voxel.vert places them so a shadow stands under what casts it.

#ifdef FOLIAGE
layout(location = 0) in uint aPacked;
layout(location = 2) in ivec4 aInst;
layout(location = 3) in uint aInstLight;
#else
layout(location = 0) in uint aPacked;
layout(location = 1) in uint aLight;
#endif

uniform mat4 uLightViewProj;
uniform mat4 uModel;
uniform vec3 uChunkOrigin;
// The plant-card categories drawn as pieces instead: their cards cast no shadow of their own.
uniform int uFloraCategories;

#include "weaponfx.glsl"

#ifdef FOLIAGE
#include "flora.glsl"
#endif

#ifdef IMPOSTOR
out vec2 vAtlas;
#endif

void main()
{
    bool hidden = false;
#ifdef FOLIAGE
    vec3 unusedNormal;
#ifdef IMPOSTOR
    vec2 atlas;
    vec3 worldPos = floraCard(aPacked, unusedNormal, atlas);
    vAtlas = atlas;
    hidden = !floraCardShown();
#else
    vec3 worldPos = floraPiece(aPacked, unusedNormal);
#endif
#else
    vec3 local = vec3(float(aPacked & 63u), float((aPacked >> 6u) & 63u), float((aPacked >> 12u) & 63u));
    vec3 unusedNormal = vec3(0.0, 1.0, 0.0);
    if (((aPacked >> 18) & 7u) == 6u)
    {
        uint category = (aLight >> 21u) & 15u;
        hidden = category > 0u && ((uFloraCategories >> int(category)) & 1) != 0;
    }
    local = fxMove(local, (aPacked >> 18) & 7u, gl_VertexID & 3, aLight >> 16u, unusedNormal);
    vec3 worldPos = (uModel * vec4(local, 1.0)).xyz + uChunkOrigin;
#endif
    gl_Position = hidden ? vec4(0.0, 0.0, 2.0, 1.0) : uLightViewProj * vec4(worldPos, 1.0);
}
