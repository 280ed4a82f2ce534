#version 330 core
// The one vertex stage of everything built from voxels: the near terrain and voxel models, the far
// country (LOD), the plants drawn as pieces or cards (FOLIAGE, IMPOSTOR) and the water (HDWATER).
//
// A corner is one word: x bits 0-5, y 6-11, z 12-17, face 18-20 (6 a plant card), ambient
// occlusion 21-22, block 23-29, tint 30-31. A water corner above its block carries its surface
// offset in eighths (8 flush) in the occlusion and tint bits instead. The light word beside it
// holds sky light in bits 0-7 and block light in 8-15; above them a plant card's label, a water
// corner's current or a model block's effect payload. The quad corner is gl_VertexID & 3.

#ifdef FOLIAGE
layout(location = 0) in uint aPacked;
layout(location = 2) in ivec4 aInst;
layout(location = 3) in uint aInstLight;
#else
layout(location = 0) in uint aPacked;
layout(location = 1) in uint aLight;
#endif

uniform mat4 uViewProj;
uniform mat4 uModel;
uniform vec3 uChunkOrigin;
uniform vec3 uCameraPos;
uniform float uTime;
uniform vec3 uSunDir;
uniform vec3 uLightColour;
uniform vec3 uAmbientSky;
uniform vec3 uAmbientGround;
uniform float uLightWrap;
uniform float uInteriorFloor;
uniform vec3 uBlockLightColour;
uniform float uFlicker;
// Fixed sky and block light for a draw, each in 0..1; below zero the corner's own is used.
uniform vec2 uLightOverride;
uniform int uWaterBlock;
uniform float uStormSwell;
uniform float uEmissive[128];
uniform vec3 uPalette[128];
uniform vec4 uShine[32];
uniform float uGearShine;
// The plant-card categories drawn as pieces instead, one bit each: their cards step aside.
uniform int uFloraCategories;

#ifdef LOD
uniform float uLodStride;
uniform float uLodSink;
#endif

#include "weaponfx.glsl"

#ifdef FOLIAGE
uniform vec3 uFloraSets[96];
uniform float uFloraUpBias;
#include "flora.glsl"
#endif

out vec3 vAlbedo;
out vec3 vWorld;
out vec3 vNormal;
out float vViewDistance;
out float vEmissive;
out float vSky;
out float vShine;
out float vWaterMask;
out vec3 vCurrent;
out vec3 vAmbient;
out vec3 vSunLight;
out vec3 vBlockLight;
#ifdef IMPOSTOR
out vec2 vAtlas;
#endif
#ifdef FOLIAGE
flat out uint vSet;
#endif

// The mesher's face order, +x, -x, +y, -y, +z, -z; a plant card faces up.
const vec3 FACE_NORMALS[7] = vec3[7](vec3(1, 0, 0), vec3(-1, 0, 0), vec3(0, 1, 0), vec3(0, -1, 0), vec3(0, 0, 1), vec3(0, 0, -1), vec3(0, 1, 0));

// How far a water surface sits under its block's top, and how high the swell lifts it, in blocks.
const float WaterDrop  = 0.20;
const float WaterSwell = 0.20;

void main()
{
    uint face = (aPacked >> 18u) & 7u;
    uint ao = (aPacked >> 21u) & 3u;
    uint block = (aPacked >> 23u) & 127u;
    uint tint = (aPacked >> 30u) & 3u;
#ifdef FOLIAGE
    uint light = aInstLight;
#else
    uint light = aLight;
#endif
    float sky = float(light & 255u) / 255.0;
    float blockL = float((light >> 8u) & 255u) / 255.0;
    if (uLightOverride.x >= 0.0) sky = uLightOverride.x;
    if (uLightOverride.y >= 0.0) blockL = uLightOverride.y;

    vec3 faceNormal = FACE_NORMALS[min(face, 6u)];
    float variation = 0.94 + 0.04 * float(tint);
    bool water = int(block) == uWaterBlock;
    vec3 current = vec3(0.0);
    bool hidden = false;

#ifdef FOLIAGE
#ifdef IMPOSTOR
    vec2 atlas;
    vec3 worldPos = floraCard(aPacked, faceNormal, atlas);
    vAtlas = atlas;
    hidden = !floraCardShown();
    ao = 3u;
#else
    vec3 worldPos = floraPiece(aPacked, faceNormal);
#endif
    vSet = (uint(aInst.w) >> 14u) & 63u;
    water = false;
#else
    vec3 local = vec3(float(aPacked & 63u), float((aPacked >> 6u) & 63u), float((aPacked >> 12u) & 63u));
    if (face == 6u)
    {
        // The card label's category, bits 5-8 of the high half.
        uint category = (aLight >> 21u) & 15u;
        hidden = category > 0u && ((uFloraCategories >> int(category)) & 1) != 0;
    }
    local = fxMove(local, face, gl_VertexID & 3, aLight >> 16u, faceNormal);
    vec3 still = (uModel * vec4(local, 1.0)).xyz + uChunkOrigin;
    if (water)
    {
        uint level = (tint << 2u) | ao;
        if (level != 0u)
        {
            float offset = (float(level) - 8.0) / 8.0;
            // RiverCurrent.Pack: heading in 256 steps, the river's share in thirds, the pace.
            uint flow = aLight >> 16u;
            if (flow != 0u)
            {
                float turn = float(flow & 255u) * (6.2831853 / 256.0);
                float pace = 0.5 + float((flow >> 10u) & 63u) * 0.09;
                current = vec3(cos(turn) * pace, sin(turn) * pace, float((flow >> 8u) & 3u) / 3.0);
            }
            float swell = sin(still.x * 0.34 + uTime * 0.90) * 0.50
                        + sin(still.z * 0.27 - uTime * 0.70) * 0.50
                        + sin((still.x + still.z) * 0.18 + uTime * 1.30) * 0.35;
            swell *= 1.0 - current.z;
            // The storm's long rollers, raised by uStormSwell (WaterSwell.StormTrains).
            float storm = (sin(0.1100 * dot(still.xz, vec2(0.60, 0.80)) - uTime * 0.700) * 0.30
                         + sin(0.1700 * dot(still.xz, vec2(-0.80, 0.60)) - uTime * 0.900) * 0.20
                         + sin(0.2300 * dot(still.xz, vec2(0.28, -0.96)) - uTime * 1.200) * 0.12) * uStormSwell;
            storm *= 1.0 - current.z;
#ifdef LOD
            local.y += (offset - WaterDrop + swell * WaterSwell + storm) / uLodStride;
#else
            local.y += offset - WaterDrop + swell * WaterSwell + storm;
#endif
        }
        // Water keeps no occlusion or tint of its own: those bits were its surface.
        ao = 3u;
        variation = 1.0;
    }
#ifdef LOD
    local.y -= uLodSink / uLodStride;
#endif
    vec3 worldPos = (uModel * vec4(local, 1.0)).xyz + uChunkOrigin;
#endif

    vec3 normal = normalize(mat3(uModel) * faceNormal);
#ifdef FOLIAGE
    vec3 litNormal = normalize(mix(normal, vec3(0.0, 1.0, 0.0), uFloraUpBias));
#else
    vec3 litNormal = normal;
#endif

    // The light curves: the sky's and the lamps' own, and how much of the open air a face keeps
    // under a roof (uInteriorFloor at no sky, all of it at full sky).
    float skyF = sky * (0.30 + 0.70 * sky);
    float blockF = blockL * (0.40 + 0.60 * blockL);
    float open = uInteriorFloor + (1.0 - uInteriorFloor) * skyF;
    float aoF = 0.55 + 0.15 * float(ao);
    vec3 hemisphere = mix(uAmbientGround, uAmbientSky, litNormal.y * 0.5 + 0.5);
    // However a face is turned, a room gives it at least its own light.
    vAmbient = max(hemisphere * open, uAmbientSky * uInteriorFloor) * aoF;
    float diffuse = max(dot(litNormal, uSunDir) + uLightWrap, 0.0) / (1.0 + uLightWrap);
    vSunLight = uLightColour * diffuse * skyF;
    vBlockLight = uBlockLightColour * blockF * uFlicker * aoF;
    vSky = sky;

    float polish = uGearShine > 0.0 ? uGearShine * uShine[block >> 2u][block & 3u] : 0.0;
    if (polish > 0.0) variation = 1.0;
    vShine = polish;
    vAlbedo = uPalette[block] * variation;
#ifdef FLORA_MAT_PRIMARY
    if (block >= FLORA_MAT_PRIMARY && block <= FLORA_MAT_ACCENT)
        vAlbedo = uFloraSets[vSet * 3u + (block - FLORA_MAT_PRIMARY)] * variation;
#endif
    vEmissive = uEmissive[block];
    vWaterMask = water ? 1.0 : 0.0;
    vCurrent = current;

    vWorld = worldPos;
    vNormal = normal;
    vViewDistance = length(worldPos - uCameraPos);
    // A hidden corner goes past the far plane, and its triangles with it.
    gl_Position = hidden ? vec4(0.0, 0.0, 2.0, 1.0) : uViewProj * vec4(worldPos, 1.0);
}
