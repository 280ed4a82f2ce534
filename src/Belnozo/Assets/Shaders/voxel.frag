#version 330 core
// The one fragment stage of everything built from voxels (see voxel.vert): shadow, the lit colour,
// polish, the grade, then the ground haze and the fog. The alpha written is the material flag the
// post pass reads (1 for a plain surface, less for a glowing one), or the draw's own alpha when it
// is translucent. The second target takes a moving model's motion, where it is unmasked.

#include "fog.glsl"
#include "sky.glsl"

in vec3 vAlbedo;
in vec3 vWorld;
in vec3 vNormal;
in float vViewDistance;
in float vEmissive;
in float vSky;
in float vShine;
in float vWaterMask;
in vec3 vCurrent;
in vec3 vAmbient;
in vec3 vSunLight;
in vec3 vBlockLight;
#ifdef IMPOSTOR
in vec2 vAtlas;
#endif
#ifdef FOLIAGE
flat in uint vSet;
#endif

layout(location = 0) out vec4 FragColor;
layout(location = 1) out vec4 ObjectMotion;

uniform vec3 uCameraPos;
uniform vec3 uSunDir;
uniform vec3 uLightColour;
uniform vec3 uAmbientSky;
uniform vec3 uAmbientGround;
uniform vec3 uBlockLightColour;
uniform float uLightWrap;
uniform float uInteriorFloor;
uniform float uFlicker;
uniform float uTime;
uniform float uAlpha;
uniform vec3 uFogColor;
uniform vec3 uGroundHazeColour;
uniform float uExposure;
uniform float uFilmic;
uniform float uContrast;
uniform float uSaturation;
// A wash over the whole draw: a hit's flash, a ghost's green or red.
uniform float uFlash;
uniform vec3  uFlashColour = vec3(1.0, 0.16, 0.10);
// A moving model's motion this frame, in world voxels, while uObjectMotion is on.
uniform vec3 uMotion;
uniform float uObjectMotion;

uniform sampler2D uShadowMap;
uniform mat4 uLightViewProj;
uniform float uShadowStrength;
uniform float uShadowBias;
uniform float uShadowTexel;
uniform float uShadowFade;

#ifdef FADE
uniform float uFadeT;
uniform float uFadeSense;
#endif

#ifdef IMPOSTOR
uniform usampler2D uFloraAtlas;
uniform vec3 uPalette[128];
uniform vec3 uFloraSets[96];
#endif

// An ACES filmic fit: a toe and a shoulder (SkyRenderer.Grade's Tonemap).
vec3 tonemap(vec3 x)
{
    return clamp(x * (2.51 * x + 0.03) / (x * (2.43 * x + 0.59) + 0.14), 0.0, 1.0);
}

// The scene's grade: exposure, a blend toward the filmic curve, contrast and saturation.
vec3 grade(vec3 color)
{
    color *= uExposure;
    color = mix(clamp(color, 0.0, 1.0), tonemap(color), clamp(uFilmic, 0.0, 1.0));
    color = pow(clamp(color, 0.0, 1.0), vec3(uContrast));
    float luma = dot(color, vec3(0.2126, 0.7152, 0.0722));
    color = clamp(mix(vec3(luma), color, uSaturation), 0.0, 1.0);
    return color;
}

// How much of the sun reaches the point: 1 in the open, less in a caster's shadow, fading back to
// 1 toward the edge of the shadow volume.
float shadowLight()
{
    if (uShadowStrength <= 0.0) return 1.0;
    vec4 seen = uLightViewProj * vec4(vWorld, 1.0);
    vec3 p = seen.xyz / seen.w * 0.5 + 0.5;
    if (p.x <= 0.0 || p.x >= 1.0 || p.y <= 0.0 || p.y >= 1.0 || p.z >= 1.0) return 1.0;
    float lit = 0.0;
    for (int y = -1; y <= 1; y++)
        for (int x = -1; x <= 1; x++)
            lit += p.z - uShadowBias <= texture(uShadowMap, p.xy + vec2(x, y) * uShadowTexel).r ? 1.0 : 0.0;
    lit /= 9.0;
    float fade = smoothstep(0.8 * uShadowFade, uShadowFade, length(vWorld.xz - uCameraPos.xz));
    return 1.0 - uShadowStrength * (1.0 - lit) * (1.0 - fade);
}

#ifdef HDWATER
#include "water.glsl"
#endif

// The flat water's own surface: a slow shimmer over its colour.
vec3 waterSurface(vec3 albedo)
{
    float shimmer = sin(vWorld.x * 0.7 + uTime * 1.3) * sin(vWorld.z * 0.6 - uTime * 1.1);
    return albedo * (0.92 + 0.08 * shimmer);
}

// GearShineLaw.Shade: a polished face gives part of its matte shade over to the world it mirrors -
// the sky above the horizon, the ground below it, the room where it cannot see the sky - and the
// sun glints on it where it turns toward its mirror.
vec3 gearShine(vec3 lit, vec3 albedo, float shine, float sun)
{
    vec3 n = normalize(vNormal);
    vec3 eyeDir = normalize(uCameraPos - vWorld);
    float facing = clamp(dot(n, eyeDir), 0.0, 1.0);
    float skyws = vSky * (0.3 + 0.7 * vSky);
    vec3 reflected = reflect(-eyeDir, n);
    vec3 shown = reflected.y >= 0.0
        ? mix(uHorizon, uZenith, smoothstep(0.0, 0.55, reflected.y))
        : mix(uHorizon, uAmbientGround, smoothstep(0.0, 0.3, -reflected.y));
    shown = mix(uAmbientSky * uInteriorFloor, shown, skyws);
    shown = mix(vec3(dot(shown, vec3(0.2126, 0.7152, 0.0722))), shown, 0.5);
    float brightness = max(albedo.r, max(albedo.g, albedo.b));
    vec3 tint = albedo / max(brightness, 0.05) * (0.6 + 0.40 * brightness);
    float fresnel = pow(1.0 - facing, 3.0);
    float mirror = shine * (0.40 + 0.45 * fresnel);
    vec3 colour = lit * (1.0 - 0.35 * mirror) + shown * tint * mirror;
    vec3 halfway = normalize(uSunDir + eyeDir);
    float toward = max(dot(n, halfway), 0.0);
    float glint = pow(toward, 48.0) * 1.5 + pow(toward, 8.0) * 0.45;
    glint *= smoothstep(0.0, 0.15, dot(n, uSunDir)) * sun * skyws;
    return colour + uLightColour * mix(vec3(1.0), tint, 0.5) * glint * shine;
}

#ifdef FADE
// A 4x4 ordered threshold, so a tile fades in or out as a fine screen of pixels.
float fadeThreshold(vec2 at)
{
    const float order[16] = float[16](0.0, 8.0, 2.0, 10.0, 12.0, 4.0, 14.0, 6.0, 3.0, 11.0, 1.0, 9.0, 15.0, 7.0, 13.0, 5.0);
    ivec2 q = ivec2(mod(floor(at), 4.0));
    return (order[q.y * 4 + q.x] + 0.5) / 16.0;
}
#endif

void main()
{
#ifdef FADE
    // uFadeSense 1 fades in as uFadeT runs to 1; 0 fades out.
    float shown = uFadeSense > 0.5 ? uFadeT : 1.0 - uFadeT;
    if (fadeThreshold(gl_FragCoord.xy) >= shown) discard;
#endif

#ifdef HDWATER
    vec4 water = hdWaterColour();
    vec3 color = water.rgb;
    float alpha = water.a;
#else
    vec3 albedo = vWaterMask > 0.5 ? waterSurface(vAlbedo) : vAlbedo;
#ifdef IMPOSTOR
    // The card's texel: block bits 0-6, tint 7-8, occlusion 9-10; none is empty.
    uint texel = texelFetch(uFloraAtlas, ivec2(floor(vAtlas)), 0).r;
    if (texel == 0u) discard;
    uint block = texel & 127u;
    float shade = (0.94 + 0.04 * float((texel >> 7u) & 3u)) * (0.55 + 0.15 * float((texel >> 9u) & 3u));
    albedo = uPalette[block] * shade;
#ifdef FLORA_MAT_PRIMARY
    if (block >= FLORA_MAT_PRIMARY && block <= FLORA_MAT_ACCENT)
        albedo = uFloraSets[vSet * 3u + (block - FLORA_MAT_PRIMARY)] * shade;
#endif
#endif
    float sun = shadowLight();
    vec3 color = albedo * (vAmbient + vSunLight * sun + vBlockLight);
    color = mix(color, albedo, vEmissive);
    if (vShine > 0.0) color = gearShine(color, albedo, vShine, sun);
    color = grade(color);
    float alpha = uAlpha >= 0.999 ? (1.0 - vEmissive) : uAlpha;
#endif

    color = mix(color, uFlashColour, uFlash);
    color = mix(color, uGroundHazeColour, groundHazeWeight(vWorld, uCameraPos, vSky, vEmissive));
    color = mix(color, uFogColor, fogWeight(vViewDistance, vWorld.y, vEmissive));
    FragColor = vec4(color, alpha);
    ObjectMotion = vec4(uMotion, uObjectMotion);
}
