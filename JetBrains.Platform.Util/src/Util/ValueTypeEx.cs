/*
 * Converts between integers and booleans: any nonzero value is true, and true maps to 1.
 */
namespace JetBrains.Util
{
  public static class ValueTypeEx
  {
    public static bool ToBool(this int value)
    {
      return value != 0;
    }

    public static bool ToBool(this uint value)
    {
      return value != 0;
    }

    public static int ToInt(this bool value)
    {
      return value ? 1 : 0;
    }
  }
}
