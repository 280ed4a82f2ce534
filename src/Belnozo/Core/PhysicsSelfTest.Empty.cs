namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
}
