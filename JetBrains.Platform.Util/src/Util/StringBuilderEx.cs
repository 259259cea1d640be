using System;
using System.Text;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  public static class StringBuilderEx
  {
    /// <summary>
    /// The text that <paramref name="FBuild"/> writes into a new string builder.
    /// </summary>
    [NotNull]
    public static string BuildString([NotNull] Action<StringBuilder> FBuild)
    {
      if (FBuild == null) throw new ArgumentNullException("FBuild");
      var sb = new StringBuilder();
      FBuild(sb);
      return sb.ToString();
    }
  }
}
