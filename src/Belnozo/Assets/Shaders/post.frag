#version 330 core
// The resolve: the drawn scene with depth of field, ambient occlusion, the sun's rays and the
// volumetric fog laid over it, in one full-screen pass.

in vec2 vUv;

uniform sampler2D uColour;
uniform sampler2D uDepth;
uniform sampler2D uAo;
uniform sampler2D uRays;
uniform vec2 uTexel;
uniform float uNear;
uniform float uFar;
uniform float uReversedDepth;
uniform mat4 uInvViewProj;
uniform vec3 uCameraPos;
uniform vec3 uSunDir;

// Ambient occlusion (AoLaw.Factor).
uniform float uAoStrength;
uniform float uAoGain;
uniform float uAoFloor;
uniform float uAoFadeStart;
uniform float uAoFadeEnd;
uniform float uAoEmissiveStart;
uniform float uAoEmissiveEnd;

// Depth of field: the focus band in voxels, and the far blur's radius at 2160 lines.
uniform float uFocusDistance;
uniform float uFocusRange;
uniform float uFocusReferenceLines;
uniform float uLines;
uniform float uBlurStrength;
uniform float uNearBlurScale;
uniform float uBlurFarStart;
uniform float uBlurFarEnd;
uniform float uBlurFarPixels2160;

// The volumetric fog's banks.
uniform int uFogSteps;
uniform float uFogDensity;
uniform float uFogCoverage;
uniform float uFogBase;
uniform float uFogFade;
uniform float uFogCloudSize;
uniform float uFogDrift;
uniform float uFogMaxDistance;
uniform vec3 uFogLit;
uniform vec3 uFogShadow;

uniform vec3 uRaysColour;

out vec4 FragColor;

// A depth-buffer value as a distance from the eye.
float linearDepth(float d)
{
    if (uReversedDepth > 0.5) return uNear * uFar / (d * (uFar - uNear) + uNear);
    float z = d * 2.0 - 1.0;
    return 2.0 * uNear * uFar / (uFar + uNear - z * (uFar - uNear));
}

bool isSky(float d)
{
    return uReversedDepth > 0.5 ? d <= 0.0 : d >= 1.0;
}

// How much the occlusion darkens a pixel: none on the sky, far away, on what glows, or on a
// material that asked for none in its alpha; never below uAoFloor.
float aoAt(vec2 uv, float dist, vec3 colour)
{
    if (uAoStrength <= 0.0) return 1.0;
    float occlusion = texture(uAo, uv).r;
    float fade = 1.0 - smoothstep(uAoFadeStart, uAoFadeEnd, dist);
    float guard = 1.0 - smoothstep(uAoEmissiveStart, uAoEmissiveEnd, dot(colour, vec3(0.299, 0.587, 0.114)));
    float material = smoothstep(0.9, 0.99, texture(uColour, uv).a);
    return max(uAoFloor, 1.0 - clamp(occlusion * uAoGain, 0.0, 1.0) * uAoStrength * fade * guard * material);
}

// Value noise for the fog's banks.
float fogHash(vec2 p)
{
    return fract(sin(dot(p, vec2(127.1, 311.7))) * 43758.5453);
}

float fogNoise(vec2 p)
{
    vec2 i = floor(p);
    vec2 f = fract(p);
    vec2 u = f * f * (3.0 - 2.0 * f);
    return mix(mix(fogHash(i), fogHash(i + vec2(1.0, 0.0)), u.x),
               mix(fogHash(i + vec2(0.0, 1.0)), fogHash(i + vec2(1.0, 1.0)), u.x), u.y);
}

// The banks' density at a point: thick up to uFogBase, gone uFogFade above it, in patches.
float fogDensityAt(vec3 p)
{
    float height = 1.0 - smoothstep(uFogBase, uFogBase + max(uFogFade, 1.0), p.y);
    vec2 cell = (p.xz + vec2(uFogDrift, 0.0)) / max(uFogCloudSize, 1.0);
    // The banks and a finer octave over them; the drift cap is derived from the finer one.
    float bank = fogNoise(cell) * 0.7 + fogNoise(cell * 2.7) * 0.3;
    float cover = smoothstep(1.0 - uFogCoverage, 1.0 - uFogCoverage + 0.3, bank);
    return uFogDensity * height * cover;
}

// The banks between the eye and the point, marched in uFogSteps steps.
vec3 fogMarch(vec3 colour, vec3 world, bool sky)
{
    if (uFogSteps <= 0 || uFogDensity <= 0.0) return colour;
    vec3 ray = world - uCameraPos;
    float span = sky ? uFogMaxDistance : min(length(ray), uFogMaxDistance);
    vec3 dir = normalize(ray);
    float step = span / float(uFogSteps);
    float jitter = fract(52.9829189 * fract(dot(gl_FragCoord.xy, vec2(0.06711056, 0.00583715))));
    vec3 tone = mix(uFogShadow, uFogLit, clamp(dot(dir, uSunDir) * 0.5 + 0.5, 0.0, 1.0));
    float through = 1.0;
    vec3 gathered = vec3(0.0);
    for (int i = 0; i < 128; i++)
    {
        if (i >= uFogSteps) break;
        float kept = exp(-fogDensityAt(uCameraPos + dir * (step * (float(i) + jitter))) * step);
        gathered += through * (1.0 - kept) * tone;
        through *= kept;
    }
    return colour * through + gathered;
}

void main()
{
    vec2 uv = vUv;
    float depth = texture(uDepth, uv).r;
    bool sky = isSky(depth);
    float dist = sky ? uFar : linearDepth(depth);

    // The blur's radius in pixels: near of the focus band by uBlurStrength, far past uBlurFarStart.
    float radius = 0.0;
    float near = uFocusDistance - uFocusRange;
    if (uBlurStrength > 0.0 && dist < near)
        radius = (near - dist) / max(near, 1.0) * uBlurStrength * uNearBlurScale * uLines / uFocusReferenceLines;
    radius = max(radius, smoothstep(uBlurFarStart, uBlurFarEnd, dist) * uBlurFarPixels2160 * uLines / max(uFocusReferenceLines, 1.0));

    vec3 color;
    if (radius < 0.5)
    {
        color = texture(uColour, uv).rgb;
        color *= aoAt(uv, dist, color);
    }
    else
    {
        // The mips stand in for a wide kernel; four taps round the pixel smooth their steps.
        float lod = log2(radius);
        vec2 reach = uTexel * radius * 0.5;
        color = 0.25 * (textureLod(uColour, uv + vec2(reach.x, reach.y), lod).rgb
                      + textureLod(uColour, uv + vec2(-reach.x, reach.y), lod).rgb
                      + textureLod(uColour, uv + vec2(reach.x, -reach.y), lod).rgb
                      + textureLod(uColour, uv + vec2(-reach.x, -reach.y), lod).rgb);
        color *= aoAt(uv, dist, color);
    }

    color += uRaysColour * texture(uRays, uv).r;

    vec4 world = uInvViewProj * vec4(uv * 2.0 - 1.0, uReversedDepth > 0.5 ? depth : depth * 2.0 - 1.0, 1.0);
    color = fogMarch(color, world.xyz / world.w, sky);
    FragColor = vec4(color, 1.0);
}
