/*
 * Tests whether an editor exists and its scheme allows editing; a null editor counts as read-only.
 */
namespace JetBrains.TextControl
{
  public static class TextControlHelper
  {
    public static bool NotNullAndCanEdit(ITextControl editor)
    {
      if (editor == null)
        return false;
      return !editor.Scheme.ReadOnly;
    }

    public static bool NullOrReadonly(ITextControl editor)
    {
      return !NotNullAndCanEdit(editor);
    }
  }
}
