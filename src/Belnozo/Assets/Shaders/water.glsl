// The high-detail water (HDWATER), spliced into voxel.frag after sky.glsl and the grade: a surface
// rippled by the swell voxel.vert moves it with and by wave trains across it, mirroring the sky and
// the clouds overhead, and showing the scene behind it through water that darkens with depth.
// With RAYTRACE the mirror is traced through the water volume, so the shore shows in it.

#define WATER_MAX_LIGHTS 32

uniform sampler2D uWaterScene;
uniform sampler2D uWaterDepth;
uniform samplerCube uWaterClouds;
uniform float uWaterSceneReady;
uniform float uWaterCloudsReady;
uniform vec2 uWaterTexel;
uniform float uWaterNear;
uniform float uWaterFar;
uniform float uWaterReversed;
uniform vec3 uWaterMurk;
uniform float uWaterF0;
uniform float uWaterEdge;
uniform float uWaterWaves;
uniform float uWaterRain;
uniform vec3 uWaterSunDir;
uniform float uWaterSunGlint;
uniform float uWaterLampGlint;
uniform int uWaterLightCount;
// A lamp's place and reach, and its colour and flicker phase (WaterLights).
uniform vec4 uWaterLightPos[WATER_MAX_LIGHTS];
uniform vec4 uWaterLightColour[WATER_MAX_LIGHTS];

// Added before masking so negative coordinates wrap into the volume like positive ones (WaterLaw.Bias).
const int WATER_BIAS = 1048576;

// The wave trains: a heading across the water and a wavenumber. None runs within ten degrees of a
// block axis, so the ripples never line up with the blocks.
const vec3 TRAIN[8] = vec3[8](vec3(0.80, 0.60, 1.70), vec3(-0.60, 0.80, 2.30), vec3(0.96, -0.28, 3.10), vec3(-0.28, -0.96, 1.30),
    vec3(0.707, -0.707, 4.20), vec3(-0.385, 0.923, 5.30), vec3(-0.5, -0.866, 2.70), vec3(0.934, 0.358, 6.10));

// The slope of voxel.vert's swell at p, worked per pixel rather than handed down from the corners.
vec2 waterSwellSlope(vec2 p, float river)
{
    float a = cos(p.x * 0.34 + uTime * 0.90) * 0.50 * 0.34;
    float b = cos(p.y * 0.27 - uTime * 0.70) * 0.50 * 0.27;
    float c = cos((p.x + p.y) * 0.18 + uTime * 1.30) * 0.35 * 0.18;
    vec2 calm = 0.20 * vec2(a + c, b + c);
    return calm * (1.0 - river);
}

// The slope of the wave trains at p.
vec2 waterWaves(vec2 p)
{
    vec2 slope = vec2(0.0);
    for (int i = 0; i < 8; i++)
    {
        float k = TRAIN[i].z;
        float phase = dot(p, TRAIN[i].xy) * k - uTime * sqrt(9.8 * k) * 0.5;
        slope += TRAIN[i].xy * (0.035 * cos(phase));
    }
    return slope;
}

// A depth-buffer value as a distance from the eye.
float waterLinear(float d)
{
    if (uWaterReversed > 0.5) return uWaterNear * uWaterFar / (d * (uWaterFar - uWaterNear) + uWaterNear);
    float z = d * 2.0 - 1.0;
    return 2.0 * uWaterNear * uWaterFar / (uWaterFar + uWaterNear - z * (uWaterFar - uWaterNear));
}

// The grade, as voxel.frag grades: a traced hit and the water's body are lit colours like any other.
vec3 waterGrade(vec3 color)
{
    color *= uExposure;
    color = mix(clamp(color, 0.0, 1.0), tonemap(color), clamp(uFilmic, 0.0, 1.0));
    color = pow(clamp(color, 0.0, 1.0), vec3(uContrast));
    float luma = dot(color, vec3(0.2126, 0.7152, 0.0722));
    color = clamp(mix(vec3(luma), color, uSaturation), 0.0, 1.0);
    return color;
}

// The sky in direction r with the cloud deck captured around the eye over it.
vec3 waterOverhead(vec3 r, vec3 sky)
{
    if (uWaterCloudsReady < 0.5) return sky;
    vec4 deck = texture(uWaterClouds, r);
    return sky * (1.0 - deck.a) + deck.rgb;
}

#ifdef RAYTRACE
uniform usampler3D uWaterVoxels;
uniform usampler3D uWaterSlabs;
uniform usampler3D uWaterBricks;
uniform sampler2D uWaterPalette;
uniform ivec3 uWaterVolumeMin;
uniform ivec3 uWaterVolumeSize;
uniform int uWaterTraceSteps;

// A voxel's stop (0 to pass) and light byte (sky low nibble, block high); the texture is x, z, y.
uvec2 waterVoxel(ivec3 c)
{
    ivec3 w = c + WATER_BIAS;
    return texelFetch(uWaterVoxels, ivec3(w.x & 255, w.z & 255, w.y & 255), 0).rg;
}

// Whether the 4x1x4 slab holding c holds any stop.
bool waterSlabHolds(ivec3 c)
{
    ivec3 w = c + WATER_BIAS;
    return texelFetch(uWaterSlabs, ivec3((w.x >> 2) & 63, (w.z >> 2) & 63, w.y & 255), 0).r != 0u;
}

// Whether the 8x8x8 brick holding c holds any stop.
bool waterBrickHolds(ivec3 c)
{
    ivec3 w = c + WATER_BIAS;
    return texelFetch(uWaterBricks, ivec3((w.x >> 3) & 31, (w.z >> 3) & 31, (w.y >> 3) & 31), 0).r != 0u;
}

// WaterLaw.Leave: where the ray leaves the box, and by which axis.
float waterLeave(vec3 origin, vec3 inv, vec3 lo, vec3 size, out int axis)
{
    vec3 t = (lo + vec3(inv.x >= 0.0 ? size.x : 0.0, inv.y >= 0.0 ? size.y : 0.0, inv.z >= 0.0 ? size.z : 0.0) - origin) * inv;
    if (t.x <= t.y && t.x <= t.z) { axis = 0; return t.x; }
    if (t.y <= t.z) { axis = 1; return t.y; }
    axis = 2;
    return t.z;
}

// WaterLaw.Across: the cell the ray enters as it leaves the box by axis.
ivec3 waterAcross(vec3 leaving, vec3 d, ivec3 lo, ivec3 size, int axis)
{
    ivec3 c = clamp(ivec3(floor(leaving)), lo, lo + size - 1);
    if (axis == 0) c.x = d.x > 0.0 ? lo.x + size.x : lo.x - 1;
    else if (axis == 1) c.y = d.y > 0.0 ? lo.y + size.y : lo.y - 1;
    else c.z = d.z > 0.0 ? lo.z + size.z : lo.z - 1;
    return c;
}

// WaterLaw.Trace: the ray's first stop in the volume, skipping empty bricks and slabs whole. A stop
// counts only once the ray has crossed a face. light is the byte of the open cell it came from.
bool waterTrace(vec3 origin, vec3 dir, out ivec3 cell, out int axis, out uint block, out uint light)
{
    cell = ivec3(0);
    axis = -1;
    block = 0u;
    light = 0u;
    vec3 d = vec3(abs(dir.x) < 1e-5 ? (dir.x < 0.0 ? -1e-5 : 1e-5) : dir.x,
                  abs(dir.y) < 1e-5 ? (dir.y < 0.0 ? -1e-5 : 1e-5) : dir.y,
                  abs(dir.z) < 1e-5 ? (dir.z < 0.0 ? -1e-5 : 1e-5) : dir.z);
    vec3 inv = 1.0 / d;
    vec3 lo = vec3(uWaterVolumeMin);
    vec3 t1 = (lo - origin) * inv;
    vec3 t2 = (lo + vec3(uWaterVolumeSize) - origin) * inv;
    vec3 near = min(t1, t2);
    vec3 far = max(t1, t2);
    float t = max(max(near.x, near.y), max(near.z, 0.0));
    float exit = min(min(far.x, far.y), far.z);
    if (t >= exit) return false;
    ivec3 top = uWaterVolumeMin + uWaterVolumeSize - 1;
    ivec3 c = clamp(ivec3(floor(origin + d * t)), uWaterVolumeMin, top);
    if (t > 0.0)
    {
        axis = near.x >= near.y && near.x >= near.z ? 0 : near.y >= near.z ? 1 : 2;
        if (axis == 0) c.x = d.x > 0.0 ? uWaterVolumeMin.x : top.x;
        else if (axis == 1) c.y = d.y > 0.0 ? uWaterVolumeMin.y : top.y;
        else c.z = d.z > 0.0 ? uWaterVolumeMin.z : top.z;
    }
    for (int s = 0; s < uWaterTraceSteps; s++)
    {
        if (t >= exit || any(lessThan(c, uWaterVolumeMin)) || any(greaterThan(c, top))) return false;
        ivec3 box;
        ivec3 size;
        if (!waterBrickHolds(c))
        {
            box = (c >> 3) << 3;
            size = ivec3(8);
        }
        else if (!waterSlabHolds(c))
        {
            box = ivec3((c.x >> 2) << 2, c.y, (c.z >> 2) << 2);
            size = ivec3(4, 1, 4);
        }
        else
        {
            uvec2 v = waterVoxel(c);
            if (v.r != 0u && axis >= 0)
            {
                ivec3 from = c;
                from[axis] -= d[axis] > 0.0 ? 1 : -1;
                cell = c;
                block = v.r;
                light = waterVoxel(from).g;
                return true;
            }
            box = c;
            size = ivec3(1);
        }
        t = waterLeave(origin, inv, vec3(box), vec3(size), axis);
        c = waterAcross(origin + d * t, d, box, size, axis);
    }
    return false;
}

// A traced hit lit as voxel.vert lights a face: the same curves, from the light of the cell the ray
// arrived through, on the face it crossed.
vec3 waterLitHit(uint block, uint light, int axis, vec3 d)
{
    vec4 entry = texelFetch(uWaterPalette, ivec2(int(block), 0), 0);
    float sky = float(light & 15u) / 15.0;
    float blockL = float(light >> 4u) / 15.0;
    vec3 n = vec3(0.0);
    n[axis] = d[axis] > 0.0 ? -1.0 : 1.0;
    float skyF = sky * (0.30 + 0.70 * sky);
    float blockF = blockL * (0.40 + 0.60 * blockL);
    vec3 hemisphere = mix(uAmbientGround, uAmbientSky, n.y * 0.5 + 0.5);
    vec3 ambient = max(hemisphere * (uInteriorFloor + (1.0 - uInteriorFloor) * skyF), uAmbientSky * uInteriorFloor);
    float diffuse = max(dot(n, uSunDir) + uLightWrap, 0.0) / (1.0 + uLightWrap);
    vec3 lit = entry.rgb * (ambient + uLightColour * diffuse * skyF + uBlockLightColour * blockF * uFlicker);
    return mix(lit, entry.rgb, entry.a);
}
#endif

// The water's colour at this fragment, and its alpha.
vec4 hdWaterColour()
{
    vec3 eyeDir = normalize(uCameraPos - vWorld);
    vec2 slope = waterSwellSlope(vWorld.xz, vCurrent.z)
        + waterWaves(vWorld.xz - vCurrent.xy * uTime) * uWaterWaves * (1.0 + uWaterRain);
    vec3 n = normalize(vec3(-slope.x, 1.0, -slope.y));
    // Seen from under the surface, the surface faces down.
    if (eyeDir.y < 0.0) n = -n;
    float cosine = clamp(dot(n, eyeDir), 0.0, 1.0);
    float fresnel = uWaterF0 + (1.0 - uWaterF0) * pow(1.0 - cosine, 5.0);
    vec3 r = reflect(-eyeDir, n);
    r.y = max(r.y, 0.01);
    vec3 overhead = waterOverhead(r, skyColour(r, uWaterSunDir, uCameraPos.y, 1.0));
#ifdef RAYTRACE
    ivec3 cell;
    int axis;
    uint block;
    uint light;
    if (waterTrace(vWorld + n * 0.05, r, cell, axis, block, light))
        overhead = waterGrade(waterLitHit(block, light, axis, r));
#endif

    float sun = shadowLight();
    vec3 body = waterGrade(vAlbedo * (vAmbient + vSunLight * sun + vBlockLight));
    vec3 colour = mix(body, overhead, fresnel);
    float alpha = uAlpha;
    if (uWaterSceneReady > 0.5)
    {
        // What lies behind, bent by the ripples - unless what the bend finds stands in front.
        vec2 uv = gl_FragCoord.xy * uWaterTexel;
        float surface = waterLinear(gl_FragCoord.z);
        vec2 bent = uv + n.xz * 0.02;
        if (waterLinear(texture(uWaterDepth, bent).r) < surface) bent = uv;
        float thickness = max(waterLinear(texture(uWaterDepth, bent).r) - surface, 0.0);
        vec3 behind = texture(uWaterScene, bent).rgb;
        vec3 below = mix(body, behind, exp(-uWaterMurk * thickness));
        colour = mix(below, overhead, fresnel);
        // The shore's edge thins to what is behind it.
        colour = mix(behind, colour, clamp(thickness / uWaterEdge, 0.0, 1.0));
        alpha = 1.0;
    }

    float skyF = vSky * (0.30 + 0.70 * vSky);
    colour += uLightColour * pow(max(dot(r, uWaterSunDir), 0.0), 400.0) * uWaterSunGlint * sun * skyF;
    for (int i = 0; i < WATER_MAX_LIGHTS; i++)
    {
        if (i >= uWaterLightCount) break;
        vec3 to = uWaterLightPos[i].xyz - vWorld;
        float away = length(to);
        float reach = uWaterLightPos[i].w;
        if (away >= reach || away <= 0.0) continue;
        float near = 1.0 - away / reach;
        float flicker = 0.85 + 0.15 * sin(uTime * 9.0 + uWaterLightColour[i].w * 6.2831853);
        colour += uWaterLightColour[i].rgb * pow(max(dot(r, to / away), 0.0), 60.0) * near * near * flicker * uWaterLampGlint;
    }
    return vec4(colour, alpha);
}
