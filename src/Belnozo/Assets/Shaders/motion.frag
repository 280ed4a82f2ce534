#version 330 core
// The upscaler's motion vectors: where each pixel stood last frame, from the camera's two views and,
// where a moving model covers it, the model's own motion. Motion goes out in pixels, current to
// previous, and the depth beside it.

in vec2 vUv;

uniform sampler2D uDepth;
uniform sampler2D uObjectMotion;
uniform float uObjectMotionOn;
uniform mat4 uInvViewProjDrawn;
uniform mat4 uViewProjCurrent;
uniform mat4 uViewProjPrevious;
uniform vec2 uRenderSize;
uniform float uReversedDepth;

layout(location = 0) out vec2 Motion;
layout(location = 1) out float Depth;

void main()
{
    vec2 uv = gl_FragCoord.xy / uRenderSize;
    float d = texture(uDepth, uv).r;
    vec4 drawn = uInvViewProjDrawn * vec4(uv * 2.0 - 1.0, uReversedDepth > 0.5 ? d : d * 2.0 - 1.0, 1.0);
    vec3 world = drawn.xyz / drawn.w;
    vec3 then = world;
    if (uObjectMotionOn > 0.5)
    {
        vec4 moved = texture(uObjectMotion, uv);
        if (moved.w > 0.5) then -= moved.xyz;
    }
    vec4 now = uViewProjCurrent * vec4(world, 1.0);
    vec4 before = uViewProjPrevious * vec4(then, 1.0);
    Motion = (before.xy / before.w - now.xy / now.w) * 0.5 * uRenderSize;
    Depth = d;
}
