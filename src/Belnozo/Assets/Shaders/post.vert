#version 330 core
// One triangle that covers the screen, from the vertex index alone: the passes draw it with an
// empty vertex array.

out vec2 vUv;

void main()
{
    vec2 corner = vec2(float((gl_VertexID << 1) & 2), float(gl_VertexID & 2));
    vUv = corner;
    gl_Position = vec4(corner * 2.0 - 1.0, 0.0, 1.0);
}
