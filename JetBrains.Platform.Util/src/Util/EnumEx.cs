using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  /// <summary>
  /// Typed helpers over <see cref="Enum"/>.
  /// </summary>
  public static class EnumEx
  {
    /// <summary>
    /// Whether all bits of <paramref name="flag"/> are set in <paramref name="flags"/>.
    /// </summary>
    public static bool Has<T>(this T flags, T flag) where T : struct, Enum
    {
      var bits = ToBits(flag);
      return (ToBits(flags) & bits) == bits;
    }

    [NotNull]
    public static T[] GetValues<T>() where T : struct, Enum
    {
      return (T[]) Enum.GetValues(typeof(T));
    }

    /// <summary>
    /// The value of the enum member named <paramref name="name"/> (case matters), or null when there is none.
    /// </summary>
    public static T? ToEnum<T>([CanBeNull] string name) where T : struct
    {
      T value;
      if (name == null || !Enum.IsDefined(typeof(T), name) || !Enum.TryParse(name, false, out value))
        return null;
      return value;
    }

    /// <summary>
    /// The integer value of an enum value.
    /// </summary>
    public static int ToInt<T>(this T value)
    {
      return Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The value of enum <typeparamref name="T"/> with this integer value, whether or not a member has it.
    /// </summary>
    public static T ToEnum<T>(this int value)
    {
      return (T) Enum.ToObject(typeof(T), value);
    }

    /// <summary>
    /// The value itself when it is a member of its enum (or, for a flags enum, made of members' bits); otherwise the
    /// member with the lowest value. Slow: goes through reflection.
    /// </summary>
    public static T CoerceEnumValueSlow<T>(this T value)
    {
      var type = typeof(T);
      if (Enum.IsDefined(type, value))
        return value;
      var members = Enum.GetValues(type).Cast<object>().Select(ToBits).ToArray();
      ulong bits = ToBits(value);
      if (type.IsDefined(typeof(FlagsAttribute), false) && (bits & ~members.Aggregate(0UL, (all, member) => all | member)) == 0)
        return value;
      return members.Length == 0 ? value : (T) Enum.ToObject(type, members.Min());
    }

    /// <summary>
    /// The names of the members of <paramref name="enumType"/> whose value is <paramref name="value"/>.
    /// </summary>
    [NotNull]
    public static IEnumerable<string> GetNamesOfValue([NotNull] Type enumType, ulong value)
    {
      if (enumType == null) throw new ArgumentNullException("enumType");
      return Enum.GetNames(enumType).Where(name => ToBits(Enum.Parse(enumType, name)) == value);
    }

    /// <summary>
    /// The bits of an enum value at the width of its underlying type, so int -1 gives 0xFFFFFFFF.
    /// </summary>
    private static ulong ToBits([NotNull] object enumValue)
    {
      switch (Type.GetTypeCode(Enum.GetUnderlyingType(enumValue.GetType())))
      {
        case TypeCode.SByte: return (byte) Convert.ToSByte(enumValue);
        case TypeCode.Int16: return (ushort) Convert.ToInt16(enumValue);
        case TypeCode.Int32: return (uint) Convert.ToInt32(enumValue);
        case TypeCode.Int64: return (ulong) Convert.ToInt64(enumValue);
        default: return Convert.ToUInt64(enumValue);
      }
    }
  }
}
