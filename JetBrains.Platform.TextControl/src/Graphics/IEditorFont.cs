/*
 * Font metrics: per-character size and width, plus ascent and descent.
 */
namespace JetBrains.TextControl.Graphics
{
  public interface IEditorFont
  {
    Size GetCharacterSize(char c);

    Width GetCharacterWidth(char c);

    Height GetAscent();

    Height GetDescent();
  }
}
