/*
 * Adds V to Game, which converts a length in metres to voxels through WorldScale.ToVoxels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
namespace Belnozo.Core;
public sealed partial class Game : IDisposable {

private static float V(float metres) => WorldScale.ToVoxels(metres);
}
