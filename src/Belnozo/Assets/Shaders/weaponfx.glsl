// The weapon and armour effects, worked on a model's corners in the vertex stage before they are
// placed: the blade breaking apart along its diagonal slices, blocks popping off and back, and the
// exploded view. voxel.vert and shadow.vert both move the corner with fxMove, so a shadow follows
// its block. With every effect off (the uniforms' zero) fxMove hands the corner back untouched.
//
// A loose mesh carries each block to the shader in the high half of its light words: bits 0-2 the
// side a block pops out of (1-6, 0 for shut in), bits 3-11 its placement's centre in half blocks
// (three bits an axis, 3 for the cell's own middle), bit 12 whether it bursts.

// One gap of the break-apart, in blocks.
const float FX_GAP = 1.0;
// The break: x on, y the slice the walk stands at, z how far open the gaps are.
uniform vec4 uFxBreak;
// The blade's frame: x its lowest column, y the first row above the handle, z the last row below it.
uniform vec4 uFxShape;
// Which cells are blade: one bit a column, a row of 32 a word, 32 rows a layer, three layers from z 14.
uniform ivec4 uFxCells[24];
// The pops: x on, y the effect's clock, z the mean seconds between a block's pops, w their height.
uniform vec4 uFxPop;
// The burst: x on, y how far apart the blocks stand.
uniform vec4 uFxBurst;
// The middle of a bursting piece, in the half-block key's units.
uniform vec3 uFxCentre;
// Where the part is drawn within its model, so a block keeps its own key wherever the part sits.
uniform vec3 uFxPart;

// The mesher's face frames (ChunkMesher.FaceFrame) and corner order (ChunkMesher.CornerOf).
const vec3 FX_ORIGIN[6] = vec3[6](vec3(1, 0, 1), vec3(0, 0, 0), vec3(0, 1, 1), vec3(0, 0, 0), vec3(0, 0, 1), vec3(1, 0, 0));
const vec3 FX_U[6] = vec3[6](vec3(0, 0, -1), vec3(0, 0, 1), vec3(1, 0, 0), vec3(1, 0, 0), vec3(1, 0, 0), vec3(-1, 0, 0));
const vec3 FX_V[6] = vec3[6](vec3(0, 1, 0), vec3(0, 1, 0), vec3(0, 0, -1), vec3(0, 0, 1), vec3(0, 1, 0), vec3(0, 1, 0));
const vec2 FX_CORNER[4] = vec2[4](vec2(0, 0), vec2(1, 0), vec2(1, 1), vec2(0, 1));
// The sides a block pops out of, 1 to 6 in the payload.
const vec3 FX_NORMALS[6] = vec3[6](vec3(1, 0, 0), vec3(-1, 0, 0), vec3(0, 1, 0), vec3(0, -1, 0), vec3(0, 0, 1), vec3(0, 0, -1));

// The pop's timings, in seconds, and its distances, in blocks.
const float FX_POP_SHORTEST = 1.8;
const float FX_POP_LONGEST = 2.8;
const float FX_POP_MIN_EVERY = 4.0;
const float FX_POP_HEIGHT = 4.0;
const float FX_POP_FLY_OFF = 0.45;
const float FX_POP_FLY_BACK = 0.45;
const float FX_POP_WIGGLE = 0.25;
const float FX_POP_WIGGLES = 2.5;
// The burst's gap between neighbours, in blocks.
const float FX_BURST_GAP = 0.3;

// BlockPopLaw.Hash: 0..1 from a cell and a salt, the same bits the CPU gets.
float fxHash(ivec3 c, uint salt)
{
    uint h = uint(c.x) * 73856093u ^ uint(c.y) * 19349663u ^ uint(c.z) * 83492791u ^ salt * 2654435761u;
    h ^= h >> 13u;
    h *= 0x5BD1E995u;
    h ^= h >> 15u;
    return float(h & 0xFFFFFFu) / 16777216.0;
}

bool fxIsBlade(ivec3 cell)
{
    int layer = cell.z - 14;
    if (layer < 0 || layer > 2 || cell.y < 0 || cell.y > 31 || cell.x < 0 || cell.x > 31) return false;
    int row = layer * 32 + cell.y;
    return ((uFxCells[row >> 2][row & 3] >> cell.x) & 1) != 0;
}

// How far along the shaft a blade cell is lifted: the slice the walk stands at a gap out, the slices
// past it two, always away from the handle.
float fxLift(ivec3 cell)
{
    if (uFxBreak.x < 0.5 || !fxIsBlade(cell)) return 0.0;
    int up = int(uFxShape.y);
    int down = int(uFxShape.z);
    float side = 0.0;
    int along = 0;
    if (cell.y >= up) { side = 1.0; along = cell.y - up; }
    else if (cell.y <= down) { side = -1.0; along = down - cell.y; }
    float slice = float(along + cell.x - int(uFxShape.x));
    float lift = clamp(slice - uFxBreak.y + 1.0, 0.0, 1.0) + clamp(slice - uFxBreak.y, 0.0, 1.0);
    return side * FX_GAP * uFxBreak.z * lift;
}

// Slow, fast, slow.
float fxEase(float u)
{
    return u * u * u * (u * (u * 6.0 - 15.0) + 10.0);
}

float fxFlight(float u)
{
    return fxEase(clamp(u, 0.0, 1.0));
}

// The shake of a block working loose, dying away as it goes.
float fxWiggle(float u)
{
    return FX_POP_WIGGLE * sin(6.2831853 * FX_POP_WIGGLES * u) * (1.0 - u) * (1.0 - u);
}

// A turn of angle radians about a unit axis.
mat3 fxTurn(vec3 axis, float angle)
{
    float c = cos(angle);
    float s = sin(angle);
    float k = 1.0 - c;
    vec3 a = axis;
    return mat3(
        c + a.x * a.x * k, a.y * a.x * k + a.z * s, a.z * a.x * k - a.y * s,
        a.x * a.y * k - a.z * s, c + a.y * a.y * k, a.z * a.y * k + a.x * s,
        a.x * a.z * k + a.y * s, a.y * a.z * k - a.x * s, c + a.z * a.z * k);
}

// A popped block: it wiggles loose, flies out of its open side, spins two or three whole turns where
// it hovers, and flies back to wiggle into its slot square. Each block keeps its own beat.
vec3 fxPop(vec3 local, vec3 centre, ivec3 key, uint face, inout vec3 normal)
{
    if (uFxPop.x < 0.5 || face == 0u) return local;
    float every = max(FX_POP_MIN_EVERY, uFxPop.z * (0.6 + 0.8 * fxHash(key, 1u)));
    float lasts = FX_POP_SHORTEST + (FX_POP_LONGEST - FX_POP_SHORTEST) * fxHash(key, 2u);
    float since = uFxPop.y - fxHash(key, 3u) * every;
    // Nothing pops before its own first beat, so none is out as a rest begins.
    if (since < 0.0) return local;
    float at = mod(since, every);
    if (at >= lasts) return local;
    float off;
    float spun;
    float twist;
    if (at < FX_POP_FLY_OFF)
    {
        float u = at / FX_POP_FLY_OFF;
        off = fxFlight(u); spun = 0.0; twist = fxWiggle(u);
    }
    else if (at > lasts - FX_POP_FLY_BACK)
    {
        float u = (at - (lasts - FX_POP_FLY_BACK)) / FX_POP_FLY_BACK;
        off = 1.0 - fxFlight(u); spun = 1.0; twist = fxWiggle(1.0 - u);
    }
    else
    {
        off = 1.0; twist = 0.0;
        spun = fxEase((at - FX_POP_FLY_OFF) / (lasts - FX_POP_FLY_OFF - FX_POP_FLY_BACK));
    }
    vec3 out_ = FX_NORMALS[face - 1u];
    float turns = 2.0 + floor(fxHash(key, 8u) * 2.0);
    vec3 axis = normalize(vec3(fxHash(key, 5u) - 0.5 + 0.01, fxHash(key, 6u) - 0.5 + 0.02, fxHash(key, 7u) - 0.5 + 0.03));
    mat3 turn = fxTurn(axis, 6.2831853 * turns * spun) * fxTurn(out_, twist);
    normal = turn * normal;
    return centre + out_ * (FX_POP_HEIGHT * uFxPop.w * off) + turn * (local - centre);
}

// Where a model corner stands under the effects: face and corner name the block cell it belongs to,
// payload is the high half of its light word, and normal is turned with a turning block.
vec3 fxMove(vec3 local, uint face, int corner, uint payload, inout vec3 normal)
{
    if (uFxBreak.x < 0.5 && uFxPop.x < 0.5 && uFxBurst.x < 0.5) return local;
    // Plant cards (face 6) are never part of a model.
    if (face > 5u) return local;
    ivec3 cell = ivec3(floor(local - FX_ORIGIN[face] - FX_U[face] * FX_CORNER[corner].x - FX_V[face] * FX_CORNER[corner].y + 0.5));
    vec3 toCentre = vec3(float((payload >> 3u) & 7u), float((payload >> 6u) & 7u), float((payload >> 9u) & 7u)) - 3.0;
    vec3 centre = vec3(cell) + 0.5 + toCentre * 0.5;
    ivec3 key = ivec3(floor((centre + uFxPart) * 2.0 + 0.5));
    vec3 moved = fxPop(local, centre, key, payload & 7u, normal);
    moved.y += fxLift(cell);
    if (uFxBurst.x > 0.5 && ((payload >> 12u) & 1u) != 0u)
        moved += (vec3(key) * 0.5 - uFxCentre) * FX_BURST_GAP * uFxBurst.y;
    return moved;
}
