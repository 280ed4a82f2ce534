using System.Collections.Generic;

namespace Belnozo.Items;

/// <summary>One recipe input: a count of a material.</summary>
public readonly record struct SmeltInput(ForgeMaterial Material, int Count);

/// <summary>A smelt recipe: level-gated, spending its inputs to yield a stack of output over a
/// number of seconds.</summary>
public sealed record SmeltRecipe(string Id, string Name, int Level, IReadOnlyList<SmeltInput> Inputs,
    ForgeMaterial Output, int Yield, float Seconds);
