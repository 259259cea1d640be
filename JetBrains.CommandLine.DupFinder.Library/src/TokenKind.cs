/*
 * Token categories; Token.Is never matches a Literal by its text.
 */
namespace JetBrains.CommandLine.DupFinder.Library
{
  public enum TokenKind
  {
    Identifier,
    Keyword,
    Literal,
    Punctuation
  }
}
