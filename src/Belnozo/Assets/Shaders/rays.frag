#version 330 core
// The sun's or moon's rays: from each pixel toward the body on the screen, gathering the open sky
// within uHaloRadius of it, each step further on counting uDecay less.

in vec2 vUv;

uniform sampler2D uDepth;
uniform vec2 uLightUv;
uniform float uAspect;
uniform float uDecay;
uniform float uReach;
uniform float uHaloRadius;
uniform int uSamples;
uniform float uReversedDepth;

out float FragColor;

void main()
{
    int samples = max(uSamples, 1);
    vec2 step = (vUv - uLightUv) * uReach / float(samples);
    vec2 at = vUv;
    float weight = 1.0;
    float sum = 0.0;
    for (int i = 0; i < 256; i++)
    {
        if (i >= samples) break;
        at -= step;
        if (at.x < 0.0 || at.x > 1.0 || at.y < 0.0 || at.y > 1.0) break;
        float d = texture(uDepth, at).r;
        bool open = uReversedDepth > 0.5 ? d <= 0.0 : d >= 1.0;
        vec2 fromBody = (at - uLightUv) * vec2(uAspect, 1.0);
        float halo = 1.0 - smoothstep(0.0, uHaloRadius, length(fromBody));
        sum += (open ? halo : 0.0) * weight;
        weight *= uDecay;
    }
    FragColor = sum / float(samples);
}
