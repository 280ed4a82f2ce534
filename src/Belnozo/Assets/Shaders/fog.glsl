// THE FOG LAW.
//
// One copy of the distance fog and of the ground haze, spliced into every shader that fogs
// (voxel.frag, weather.vert), so the ground and the drops over it thin out by the same rule.
// FogLaw on the CPU is the mirror of these functions; FogFrame pushes every uniform below.
//
// The fog has two surfaces: the PLACE window (uFogStart..uFogEnd), a plain ramp that thins
// with height, and the AERIAL band (uAerialStart..uAerialEnd), an exponential rise shaped by
// uAerialTau and uAerialCurve. A pixel takes the heavier of the two; a glowing one pierces
// uFogPierce of it. The resting frame puts every start beyond reach, so it weighs nothing.

uniform float uFogStart;
uniform float uFogEnd;
uniform float uAerialStart;
uniform float uAerialEnd;
uniform float uAerialTau;
uniform float uAerialCurve;
uniform float uFogHeightScale;
uniform float uFogHeightBase;
uniform float uFogEye;
uniform float uFogPierce;

// The ground haze: a layer uGroundHazeDepth deep lying on the ground, read from a height grid
// uGroundHazeSpan voxels across that wraps around the eye.
uniform float uGroundHaze;
uniform float uGroundHazeDepth;
uniform float uGroundHazeReach;
uniform float uGroundHazeSpan;
uniform float uGroundHazeRadius;
uniform float uGroundHazeEye;
uniform sampler2D uGroundHazeHeights;

// The narrowest window the fog divides by, in voxels: a window of no width would divide by zero.
const float FogNarrowest = 1.0;
// The thinnest haze layer and the shortest haze reach, in voxels, for the same reason.
const float GroundHazeThinnest = 0.01;

// GLSL's smoothstep, with equal edges read as a step rather than a division by zero.
float fogSmoothstep(float edge0, float edge1, float x)
{
    float t = clamp((x - edge0) / max(edge1 - edge0, 1e-6), 0.0, 1.0);
    return t * t * (3.0 - 2.0 * t);
}

// The place window alone: none before uFogStart, all of it by uFogEnd.
float fogPlaceWeight(float dist)
{
    return fogSmoothstep(0.0, 1.0, (dist - uFogStart) / max(uFogEnd - uFogStart, FogNarrowest));
}

// The aerial band: 1 - exp(-tau * t^curve), scaled so it reaches 1 at uAerialEnd.
float fogAerialWeight(float dist)
{
    float t = clamp((dist - uAerialStart) / max(uAerialEnd - uAerialStart, FogNarrowest), 0.0, 1.0);
    float whole = 1.0 - exp(-uAerialTau);
    return whole > 1e-4 ? (1.0 - exp(-uAerialTau * pow(t, uAerialCurve))) / whole : 0.0;
}

// How much of the fog colour a point takes: dist from the eye, y its height, emissive its glow.
float fogWeight(float dist, float y, float emissive)
{
    // The place fog thins above uFogHeightBase, taken halfway between the eye and the point.
    float above = max(0.5 * (y + uFogEye) - uFogHeightBase, 0.0);
    float place = fogPlaceWeight(dist) * exp(-above / max(uFogHeightScale, FogNarrowest));
    float weight = clamp(max(place, fogAerialWeight(dist)), 0.0, 1.0);
    return weight * (1.0 - uFogPierce * emissive);
}

// How much of the ground haze a point takes, seen from the eye. The layer's floor runs from the
// ground under the eye (uGroundHazeEye) to the ground under the point, and the haze is the part of
// the ray inside the layer, over uGroundHazeReach. Sky light under 0.2 (a sealed room) takes none,
// and the haze fades out before the edge of the grid.
float groundHazeWeight(vec3 p, vec3 eye, float sky, float emissive)
{
    if (uGroundHaze <= 0.0) return 0.0;
    float under = texture(uGroundHazeHeights, p.xz / max(uGroundHazeSpan, FogNarrowest)).r;
    float depth = max(uGroundHazeDepth, GroundHazeThinnest);
    // Heights above the floor at the eye's end and the point's end; the floor between is taken as
    // a straight line, so the height along the ray is too.
    float fromEye = eye.y - uGroundHazeEye;
    float atPoint = p.y - under;
    float rise = atPoint - fromEye;
    float enter = 0.0;
    float leave = fromEye >= 0.0 && fromEye <= depth ? 1.0 : 0.0;
    if (abs(rise) > 1e-4)
    {
        float a = -fromEye / rise;
        float b = (depth - fromEye) / rise;
        enter = clamp(min(a, b), 0.0, 1.0);
        leave = clamp(max(a, b), 0.0, 1.0);
    }
    float inside = (leave - enter) * length(p - eye);
    float across = length(p.xz - eye.xz);
    float weight = 1.0 - exp(-inside / max(uGroundHazeReach, GroundHazeThinnest));
    weight *= 1.0 - fogSmoothstep(0.65 * uGroundHazeRadius, 0.95 * uGroundHazeRadius, across);
    weight *= fogSmoothstep(0.2, 0.6, sky);
    weight *= 1.0 - uFogPierce * emissive;
    return uGroundHaze * weight;
}
