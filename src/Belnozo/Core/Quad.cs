/*
 * Two immutable value records with the same shape: four 3D corner points and a four-component fill
 * vector.
 */
using System.Numerics;

namespace Belnozo.Core;

internal readonly record struct SceneQuad(
    Vector3 A,
    Vector3 B,
    Vector3 C,
    Vector3 D,
    Vector4 Fill);

internal readonly record struct SceneDecal(
    Vector3 A,
    Vector3 B,
    Vector3 C,
    Vector3 D,
    Vector4 Fill);
