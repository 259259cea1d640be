/*
 * Exposes a read-only FormattedText for consumers to display.
 */
namespace JetBrains.CommonControls.ActiveRichText
{
  public interface IFormattedTextProvider
  {
    FormattedText FormattedText { get; }
  }
}
