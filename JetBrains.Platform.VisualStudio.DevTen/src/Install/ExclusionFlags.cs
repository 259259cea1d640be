/*
 * Bit flags, one distinct bit each, so callers can combine exclusions of their own version, the
 * per-machine location and per-user per-hive locations.
 */
using System;

namespace JetBrains.VsIntegration.DevTen.Install
{
    [Flags]
    public enum ExclusionFlags
    {
        ExcludeOwnVersion = 1,
        ExcludePerMachineLocation = 2,
        ExcludePerUserPerHiveLocations = 4,
    }
}
