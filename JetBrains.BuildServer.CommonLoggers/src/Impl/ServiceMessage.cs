using System;
using System.Globalization;
using System.Text;

namespace JetBrains.BuildServer.CommonLoggers.Impl
{
  /// <summary>
  /// The one place that knows the service message line format (see README, "Service messages"):
  /// <c>##synelio[name key='value' key='value']</c> on a line of its own. Values are escaped with
  /// '|': |' for ', || for |, |n and |r for line feed and carriage return, |[ and |] for brackets,
  /// |x |l |p for U+0085, U+2028, U+2029, and |0xXXXX for any other control character.
  /// </summary>
  public static class ServiceMessage
  {
    public const string PREFIX = "##synelio[";

    /// <summary>
    /// The line for a message with the given key/value pairs, in order; pairs with a null value
    /// are left out.
    /// </summary>
    public static string Format(string name, params string[] keysAndValues)
    {
      if (keysAndValues.Length % 2 != 0)
        throw new ArgumentException("Keys and values must come in pairs", "keysAndValues");
      var sb = new StringBuilder(PREFIX);
      sb.Append(name);
      for (int i = 0; i < keysAndValues.Length; i += 2)
      {
        var value = keysAndValues[i + 1];
        if (value == null) continue;
        sb.Append(' ').Append(keysAndValues[i]).Append("='");
        Escape(sb, value);
        sb.Append('\'');
      }
      sb.Append(']');
      return sb.ToString();
    }

    public static string Escape(string value)
    {
      var sb = new StringBuilder(value.Length);
      Escape(sb, value);
      return sb.ToString();
    }

    private static void Escape(StringBuilder sb, string value)
    {
      foreach (char c in value)
      {
        switch (c)
        {
          case '|': sb.Append("||"); break;
          case '\'': sb.Append("|'"); break;
          case '\n': sb.Append("|n"); break;
          case '\r': sb.Append("|r"); break;
          case '[': sb.Append("|["); break;
          case ']': sb.Append("|]"); break;
          case '\u0085': sb.Append("|x"); break;
          case '\u2028': sb.Append("|l"); break;
          case '\u2029': sb.Append("|p"); break;
          default:
            if (c < ' ' && c != '\t')
              sb.Append("|0x").Append(((int) c).ToString("x4"));
            else
              sb.Append(c);
            break;
        }
      }
    }

    /// <summary>
    /// Timestamps are local time with milliseconds and the UTC offset: 2024-05-17T14:03:07.250+0200.
    /// </summary>
    public static string FormatTimestamp(DateTime time)
    {
      var local = time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time;
      var offset = TimeZoneInfo.Local.GetUtcOffset(local);
      return local.ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture)
             + (offset < TimeSpan.Zero ? "-" : "+") + offset.ToString("hhmm", CultureInfo.InvariantCulture);
    }
  }
}
