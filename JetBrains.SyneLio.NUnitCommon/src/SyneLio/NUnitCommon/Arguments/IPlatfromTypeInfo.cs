/*
 * Read-only view of a platform type and version pair.
 */
using JetBrains.SyneLio.Utils.Runtime;

namespace JetBrains.SyneLio.NUnitCommon.Arguments
{
    public interface IPlatfromTypeInfo
    {
        PlatformType PlatformType { get; }
        PlatformVersion PlatformVersion { get; }
    }
}
