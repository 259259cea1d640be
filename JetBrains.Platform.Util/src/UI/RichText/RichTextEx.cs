/*
 * Treats a null RichText as empty; otherwise its own IsEmpty decides.
 */
using JetBrains.Annotations;

namespace JetBrains.UI.RichText
{
  public static class RichTextEx
  {
    public static bool IsEmpty([CanBeNull] this RichText thіs)
    {
      return thіs == null || thіs.IsEmpty;
    }
  }
}
