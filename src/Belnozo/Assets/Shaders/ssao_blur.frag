#version 330 core
// One direction of the occlusion's edge-aware blur: a neighbour counts by how near its depth is,
// as a share of its distance (AoLaw.BlurWeight), and by how far its normal agrees (AoLaw.NormalWeight).

in vec2 vUv;

uniform sampler2D uAoRaw;
uniform sampler2D uDepth;
uniform sampler2D uNormal;
uniform vec2 uAoTexel;
uniform vec2 uDirection;
uniform float uBlurTolerance;
uniform float uNormalFloor;
uniform float uNormalCeiling;
uniform float uNear;
uniform float uFar;
uniform float uReversedDepth;

out float FragColor;

float linearDepth(float d)
{
    if (uReversedDepth > 0.5) return uNear * uFar / (d * (uFar - uNear) + uNear);
    float z = d * 2.0 - 1.0;
    return 2.0 * uNear * uFar / (uFar + uNear - z * (uFar - uNear));
}

// AoLaw.OctDecode.
vec3 octDecode(vec2 f)
{
    vec2 e = f * 2.0 - 1.0;
    vec3 v = vec3(e, 1.0 - abs(e.x) - abs(e.y));
    float t = max(-v.z, 0.0);
    v.x += v.x >= 0.0 ? -t : t;
    v.y += v.y >= 0.0 ? -t : t;
    return normalize(v);
}

float normalWeight(vec3 a, vec3 b)
{
    return smoothstep(uNormalFloor, uNormalCeiling, dot(a, b));
}

void main()
{
    float centre = linearDepth(texture(uDepth, vUv).r);
    vec3 normal = octDecode(texture(uNormal, vUv).rg);
    float sum = 0.0;
    float weights = 0.0;
    for (int i = -4; i <= 4; i++)
    {
        vec2 at = vUv + uDirection * uAoTexel * float(i);
        float ratio = (linearDepth(texture(uDepth, at).r) - centre) / (max(centre, 1.0) * uBlurTolerance);
        float depthW = exp(-(ratio * ratio));
        float normalW = normalWeight(normal, octDecode(texture(uNormal, at).rg));
        float w = depthW * normalW;
        sum += texture(uAoRaw, at).r * w;
        weights += w;
    }
    FragColor = weights > 0.0 ? sum / weights : texture(uAoRaw, vUv).r;
}
