/*
 * Returns the occurrence navigation provider that belongs to a given text control.
 */
namespace JetBrains.IDE
{
  public interface ITextControlOccurenceManager
  {
    INavigateOccurenceProvider GetProvider(JetBrains.TextControl.ITextControl textControl);
  }
}
