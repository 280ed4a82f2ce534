#version 330 core
// Ambient occlusion (AoLaw): each pixel's view position and normal from the depth, twelve samples
// in the normal's hemisphere, turned by a fixed per-pixel pattern, each tapped against the scene.
// Writes the mean occlusion, and the normal for the blur.

in vec2 vUv;

uniform sampler2D uDepth;
uniform mat4 uProj;
uniform mat4 uInvProj;
uniform float uNear;
uniform float uFar;
uniform float uReversedDepth;
uniform float uRadius;
uniform float uRadiusCap;
uniform float uBias;
uniform float uFadeStart;
uniform float uFadeEnd;

layout(location = 0) out float FragColor;
layout(location = 1) out vec2 FragNormal;

// AoLaw.Kernel: the samples in the tangent frame, the normal along z.
const vec3 kernel[12] = vec3[12](
    vec3(-0.04243, 0.07348, 0.08485),
    vec3(-0.08649, -0.14981, 0.29965),
    vec3(0.23473, 0.19694, 0.17689),
    vec3(-0.12531, 0.04562, 0.35284),
    vec3(0.05927, -0.33618, 0.26443),
    vec3(0.05262, 0.29841, 0.39117),
    vec3(-0.49400, -0.17981, 0.19869),
    vec3(0.10831, -0.09089, 0.54764),
    vec3(0.42109, 0.09979, 0.38165),
    vec3(-0.23171, 0.2456, 0.50081),
    vec3(-0.16778, -0.56043, 0.28102),
    vec3(0.18178, 0.24417, 0.63367));

// AoLaw.RotationPattern: steps of an eighth of a half turn over a 4x4 tile.
const int rotationPattern[16] = int[16](0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5);

float rotationAngle(ivec2 pixel)
{
    return float(rotationPattern[(pixel.y & 3) * 4 + (pixel.x & 3)]) * 3.14159265 / 8.0;
}

bool skyAt(float d)
{
    return uReversedDepth > 0.5 ? d <= 0.0 : d >= 1.0;
}

vec3 viewAt(vec2 uv, float d)
{
    vec4 v = uInvProj * vec4(uv * 2.0 - 1.0, uReversedDepth > 0.5 ? d : d * 2.0 - 1.0, 1.0);
    return v.xyz / v.w;
}

// AoLaw.OctEncode.
vec2 octEncode(vec3 n)
{
    vec3 unit = n / max(abs(n.x) + abs(n.y) + abs(n.z), 0.0001);
    vec2 oct = unit.z >= 0.0
        ? unit.xy
        : (1.0 - abs(unit.yx)) * vec2(unit.x >= 0.0 ? 1.0 : -1.0, unit.y >= 0.0 ? 1.0 : -1.0);
    return oct * 0.5 + 0.5;
}

void main()
{
    vec2 texel = 1.0 / vec2(textureSize(uDepth, 0));
    float d = texture(uDepth, vUv).r;
    if (skyAt(d))
    {
        FragColor = 0.0;
        FragNormal = vec2(0.5);
        return;
    }
    vec3 refViewPos = viewAt(vUv, d);

    // AoLaw.ReconstructNormal: on each axis the neighbour nearer in depth.
    float dl = texture(uDepth, vUv - vec2(texel.x, 0.0)).r;
    float dr = texture(uDepth, vUv + vec2(texel.x, 0.0)).r;
    float dd = texture(uDepth, vUv - vec2(0.0, texel.y)).r;
    float du = texture(uDepth, vUv + vec2(0.0, texel.y)).r;
    vec3 left = viewAt(vUv - vec2(texel.x, 0.0), dl);
    vec3 right = viewAt(vUv + vec2(texel.x, 0.0), dr);
    vec3 down = viewAt(vUv - vec2(0.0, texel.y), dd);
    vec3 up = viewAt(vUv + vec2(0.0, texel.y), du);
    bool leftOk = !skyAt(dl), rightOk = !skyAt(dr), downOk = !skyAt(dd), upOk = !skyAt(du);
    vec3 dx = leftOk && rightOk
        ? (abs(left.z - refViewPos.z) < abs(right.z - refViewPos.z) ? refViewPos - left : right - refViewPos)
        : rightOk ? right - refViewPos : leftOk ? refViewPos - left : vec3(1.0, 0.0, 0.0);
    vec3 dy = downOk && upOk
        ? (abs(down.z - refViewPos.z) < abs(up.z - refViewPos.z) ? refViewPos - down : up - refViewPos)
        : upOk ? up - refViewPos : downOk ? refViewPos - down : vec3(0.0, 1.0, 0.0);
    vec3 normal = normalize(cross(dy, dx));
    if (dot(normal, refViewPos) > 0.0) normal = -normal;
    FragNormal = octEncode(normal);

    // AoLaw.TangentFrame, turned for this pixel.
    vec3 world = abs(normal.y) < 0.99 ? vec3(0.0, 1.0, 0.0) : vec3(1.0, 0.0, 0.0);
    vec3 tangent = normalize(cross(world, normal));
    vec3 bitangent = cross(normal, tangent);
    float angle = rotationAngle(ivec2(gl_FragCoord.xy));
    float c = cos(angle);
    float s = sin(angle);
    vec3 t = tangent * c + bitangent * s;
    vec3 b = bitangent * c - tangent * s;

    float refDist = -refViewPos.z;
    float radius = min(uRadius, max(refDist, 0.0) * uRadiusCap);
    if (radius <= 0.0)
    {
        FragColor = 0.0;
        return;
    }
    float occlusion = 0.0;
    for (int i = 0; i < 12; i++)
    {
        vec3 samplePos = refViewPos + (t * kernel[i].x + b * kernel[i].y + normal * kernel[i].z) * radius;
        float sampleDist = -samplePos.z;
        vec4 clip = uProj * vec4(samplePos, 1.0);
        vec3 ndc = clip.xyz / clip.w;
        // A candidate that reprojects off the screen finds nothing.
        if (ndc.x < -1.0 || ndc.x > 1.0 || ndc.y < -1.0 || ndc.y > 1.0) continue;
        vec2 at = ndc.xy * 0.5 + 0.5;
        float sceneDepth = texture(uDepth, at).r;
        if (skyAt(sceneDepth)) continue;
        vec3 sceneViewPos = viewAt(at, sceneDepth);
        float sceneDist = -sceneViewPos.z;
        if (sceneDist > sampleDist - uBias) continue;
        // The range check, in real 3D: a point far from this pixel's own is another surface.
        float apart = length(refViewPos - sceneViewPos);
        float toRing = clamp(radius / max(apart, 0.0001), 0.0, 1.0);
        float toTail = 1.0 - smoothstep(radius, 2.0 * radius, apart);
        occlusion += toRing * toTail;
    }
    occlusion /= 12.0;
    FragColor = occlusion * (1.0 - smoothstep(uFadeStart, uFadeEnd, refDist));
}
