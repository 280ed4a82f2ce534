// The sky's colour in a direction, in one place: sky.frag draws the dome with it and the water
// mirrors it, so what a lake shows overhead is the sky that is there.

uniform vec3 uZenith;
uniform vec3 uHorizon;
uniform float uSunHeight;
uniform float uNight;
uniform float uCloudCover;
uniform float uStarDensity;
uniform float uStarCells;
uniform float uStarBias;
uniform float uStarFaint;

// StarField.Hash: the offset cell, mixed per axis, then finalised.
uint skyStarHash(ivec3 cell)
{
    uvec3 u = uvec3(cell + 1048576);
    uint h = u.x * 73856093u ^ u.y * 19349663u ^ u.z * 83492791u;
    h = (h ^ (h >> 13u)) * 0x5BD1E995u;
    return h ^ (h >> 15u);
}

// StarField.Light: a star or none in the direction's cell, its brightness from a second hash, dimmed
// by day and by cloud and faded in across the horizon.
float skyStar(vec3 d)
{
    float cells = max(1.0, uStarCells);
    uint h = skyStarHash(ivec3(floor(d * cells)));
    if (float(h & 0xFFFFFFu) / 16777216.0 >= clamp(uStarDensity, 0.0, 1.0)) return 0.0;
    uint again = (h ^ 0x9E3779B9u) * 0x85EBCA6Bu;
    again = again ^ (again >> 13u);
    float u = float(again & 0xFFFFFFu) / 16777216.0;
    float faintest = clamp(uStarFaint, 0.0, 1.0);
    float magnitude = faintest + (1.0 - faintest) * pow(u, max(0.01, uStarBias));
    return magnitude * clamp(uNight, 0.0, 1.0) * (1.0 - clamp(uCloudCover, 0.0, 1.0)) * smoothstep(-0.02, 0.02, d.y);
}

// The sky in direction dir, with the sun toward sunDir, seen from eyeY. lights is how much of the
// sun's disc, the moon and the stars to draw: 1 for the dome, less where only the glow is wanted.
vec3 skyColour(vec3 dir, vec3 sunDir, float eyeY, float lights)
{
    vec3 d = normalize(dir);
    vec3 sun = normalize(sunDir);
    // The horizon sinks a little as the eye climbs.
    float up = d.y + clamp((eyeY - 64.0) / 4000.0, 0.0, 0.08);
    vec3 colour = up >= 0.0
        ? mix(uHorizon, uZenith, smoothstep(0.0, 0.55, up))
        : uHorizon;

    // Sunrise and sunset: a warm glow around a sun near the horizon, gone once it is high or set.
    float toward = max(dot(d, sun), 0.0);
    float low = 1.0 - smoothstep(0.0, 0.45, abs(uSunHeight));
    colour += vec3(0.55, 0.28, 0.10) * pow(toward, 6.0) * low * (1.0 - 0.6 * uCloudCover);

    float clear = 1.0 - clamp(uCloudCover, 0.0, 1.0);
    // The sun's disc by day and the moon's, opposite it, by night.
    float disc = smoothstep(0.9994, 0.9997, toward) * (1.0 - uNight);
    float moon = smoothstep(0.9996, 0.9998, max(dot(d, -sun), 0.0)) * uNight;
    colour += (vec3(1.6, 1.45, 1.2) * disc + vec3(0.75, 0.78, 0.85) * moon) * clear * lights;
    colour += vec3(skyStar(d)) * lights;
    return colour;
}
