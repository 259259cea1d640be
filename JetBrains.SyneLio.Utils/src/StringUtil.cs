namespace JetBrains.SyneLio.Utils
{
  public static class StringUtil
  {
    public static bool IsNullOrEmpty(string s)
    {
      return s == null || s.Length == 0;
    }

    /// <summary>
    /// Ordinal, case-sensitive; false when text is null.
    /// </summary>
    public static bool Contains(string text, string part)
    {
      return text != null && text.IndexOf(part, System.StringComparison.Ordinal) >= 0;
    }
  }
}
