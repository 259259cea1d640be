/*
 * Boolean helpers: a factory for parsers that fall back to a fixed default when bool.TryParse
 * fails, and a negation extension.
 */
using System;
using JetBrains.Util;
using JetBrains.Annotations;

namespace JetBrains
{
  public static class BooleanUtil
  {
    public static Func<string, bool> SafeParseBool(bool defaultValue)
    {
      return s =>
        {
          bool result;
          return bool.TryParse(s, out result) ? result : defaultValue;
        };
    }

    public static bool Not(this bool value)
    {
      return !value;
    }
  }
}
