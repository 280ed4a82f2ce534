// The plants drawn as pieces (FOLIAGE) and, past the detail band, as cards (FOLIAGE IMPOSTOR):
// where an instance's corner stands, in voxel.vert and in shadow.vert alike. Spliced after the
// vertex inputs: aPacked is the piece's packed corner, aInst the instance (cell x, y, z and its
// FloraShape word), aInstLight its light word.

// The piece table (FloraRenderer.BuildTable): three texels a piece, 256 pieces a row.
uniform isampler2D uFloraPieces;
// The footprints, one texel a voxel column (FloraTread).
uniform sampler2D uFloraTread;
uniform float uFloraTime;
uniform vec2 uFloraWind;
uniform float uFloraSwayOn;
// The clearing round the wreck: x, z of its middle, its radius, and the width of its edge.
uniform vec4 uFloraClearing;
// The card band: the eye's cell, and the squared distances it runs between.
uniform ivec3 uFloraEye;
uniform int uFloraNearSq;
uniform int uFloraFarSq;
// The categories whose cards are drawn, one bit each.
uniform int uFloraDrawn;
uniform int uFloraCastersOnly;
uniform int uFloraSlotWidth;

// The mesher's face order, +x, -x, +y, -y, +z, -z.
const vec3 FLORA_NORMALS[6] = vec3[6](vec3(1, 0, 0), vec3(-1, 0, 0), vec3(0, 1, 0), vec3(0, -1, 0), vec3(0, 0, 1), vec3(0, 0, -1));

// Record texel t of a piece: 0 its card's bounds, 1 height, grain and planes, 2 its atlas origin,
// category and shadow flag, and sway in thousandths.
ivec4 floraRecord(uint piece, int t)
{
    return texelFetch(uFloraPieces, ivec2(int(piece % 256u) * 3 + t, int(piece / 256u)), 0);
}

// FloraTread's mirror: the grid's size, how long a footprint holds and how long it takes to rise.
const int size = 128;
const float hold = 25.0, rise = 8.0;

// How far the plants of a cell are trodden down, 0..1; residue of another tile, or of feet at
// another height, reads as none.
float floraTrodden(ivec3 cell)
{
    vec4 t = texelFetch(uFloraTread, ivec2(cell.x & (size - 1), cell.z & (size - 1)), 0);
    float key = floor(float(cell.x) / float(size)) * 4096.0 + floor(float(cell.z) / float(size));
    if (t.b != key || abs(t.a - float(cell.y)) > 2.0) return 0.0;
    float u = clamp((max(uFloraTime - t.r, 0.0) - hold) / rise, 0.0, 1.0);
    return t.g * (1.0 - u * u * (3.0 - 2.0 * u));
}

// 0 inside the clearing, 1 past its edge.
float floraCleared(vec2 foot)
{
    if (uFloraClearing.w <= 0.0) return 1.0;
    return smoothstep(-uFloraClearing.w, 0.0, length(foot - uFloraClearing.xy) - uFloraClearing.z);
}

// A point of the piece, in cells from its grain's corner, turned and offset as the instance says
// and placed in the world; the sway, the footprints and the clearing bend it.
vec3 floraPlace(vec3 cell, inout vec3 normal, out float grain)
{
    uint shape = uint(aInst.w);
    uint piece = shape >> 20u;
    ivec4 shaped = floraRecord(piece, 1);
    grain = float(max(shaped.y, 1));
    for (uint i = 0u; i < (shape & 3u); i++)
    {
        cell.xz = vec2(grain - cell.z, cell.x);
        normal.xz = vec2(-normal.z, normal.x);
    }
    cell.x += float(int((shape >> 2u) & 63u) - 32);
    cell.z += float(int((shape >> 8u) & 63u) - 32);
    vec3 foot = vec3(aInst.xyz) + vec3(0.5, 0.0, 0.5);
    vec3 world = vec3(aInst.xyz) + cell / grain;

    // Sway grows with height up the piece.
    float sway = float(floraRecord(piece, 2).w) / 1000.0 * uFloraSwayOn;
    float up = max(world.y - foot.y, 0.0);
    world.xz += uFloraWind * sway * up * up * (0.6 + 0.4 * sin(uFloraTime * 1.7 + foot.x * 0.37 + foot.z * 0.23));

    float trodden = floraTrodden(aInst.xyz);
    world.y = foot.y + (world.y - foot.y) * (1.0 - 0.75 * trodden);

    float kept = floraCleared(vec2(aInst.xz) + 0.5);
    world = foot + (world - foot) * kept;
    return world;
}

// A corner of a near piece's own mesh (FloraMesher.Build).
vec3 floraPiece(uint word, out vec3 normal)
{
    normal = FLORA_NORMALS[min((word >> 18u) & 7u, 5u)];
    // X and Z were packed 8 cells up so a corner just below zero fits.
    vec3 cell = vec3(float(word & 63u) - 8.0, float((word >> 6u) & 63u), float(((word >> 12u) & 63u)) - 8.0);
    float grain;
    return floraPlace(cell, normal, grain);
}

// Whether the instance's card is drawn: in the card band, of a drawn category, and a caster when
// only casters are wanted.
bool floraCardShown()
{
    ivec3 d = aInst.xyz - uFloraEye;
    int away = d.x * d.x + d.y * d.y + d.z * d.z;
    int kind = floraRecord(uint(aInst.w) >> 20u, 2).z;
    return away >= uFloraNearSq && away < uFloraFarSq
        && ((uFloraDrawn >> (kind & 15)) & 1) != 0
        && (uFloraCastersOnly == 0 || (kind & 16) != 0);
}

// A corner of a far card (FloraMesher.ImpostorMesh): the view's quad on the piece's middle plane,
// facing the way its side view looks, and where in the atlas that corner reads.
vec3 floraCard(uint word, out vec3 normal, out vec2 atlas)
{
    uint piece = uint(aInst.w) >> 20u;
    ivec4 bounds = floraRecord(piece, 0);
    ivec4 shaped = floraRecord(piece, 1);
    ivec4 origin = floraRecord(piece, 2);
    int view = int(word >> 2u);
    float u = float(word & 1u);
    float v = float((word >> 1u) & 1u);
    float height = float(shaped.x);
    // Views 0 and 1 look along x and run along z; views 2 and 3 look along z and run along x.
    float low = float(view < 2 ? bounds.z : bounds.x);
    float run = float(view < 2 ? bounds.w - bounds.z : bounds.y - bounds.x);
    // Views 0 and 3 run their quad from the high end, as the mesher's face frames do.
    float along = (view == 0 || view == 3) ? (1.0 - u) * run : u * run;
    vec3 cell = view < 2
        ? vec3(float(shaped.z), v * height, low + along)
        : vec3(low + along, v * height, float(shaped.w));
    const int faces[4] = int[4](0, 1, 4, 5);
    normal = FLORA_NORMALS[faces[view]];
    atlas = vec2(float(origin.x + view * uFloraSlotWidth) + clamp(along, 0.01, run - 0.01), float(origin.y) + clamp(v * height, 0.01, height - 0.01));
    float grain;
    return floraPlace(cell, normal, grain);
}
