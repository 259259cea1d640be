/*
 * Holds shared, read-only Version values 7.1, 8.0 and 9.0, each with zero build and revision
 * parts.
 */
using System;

namespace JetBrains.VsIntegration.Application
{
  public static class VsVersion
  {
    public static readonly Version VS71 = new Version(7, 1, 0, 0);
    public static readonly Version VS80 = new Version(8, 0, 0, 0);
    public static readonly Version VS90 = new Version(9, 0, 0, 0);
  }
}
