/*
 * A value record for one river course; a negative ParentCourse marks it as a trunk.
 */
namespace Belnozo.World.Rivers;

public record struct Course(
    int Id,
    CourseRoot Root,
    int RootLevel,
    int RootBody,
    int ParentCourse,
    int JunctionNode,
    int First, int Count,
    int UpstreamLake,
    float LengthVoxels)
{
    public bool IsTrunk => ParentCourse < 0;
}
