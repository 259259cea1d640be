/*
 * Caches the Type objects of a few core System types in static read-only fields for reuse instead
 * of repeated typeof expressions.
 */
using System;

namespace JetBrains.Util
{
  /// <summary>
  /// Fast version of typeof() operator.
  /// </summary>
  public static class TypeOf
  {
    /// <summary>
    /// Inside typeof these names resolve to the System types, not to the fields.
    /// </summary>
    public static readonly Type Object = typeof (Object);
    public static readonly Type String = typeof (String);
    public static readonly Type Int32 = typeof (Int32);
    public static readonly Type Int64 = typeof (Int64);
    public static readonly Type UInt64 = typeof (UInt64);
    public static readonly Type Boolean = typeof (Boolean);
    public static readonly Type Double = typeof (Double);
    public static readonly Type Decimal = typeof (Decimal);
  }
}
