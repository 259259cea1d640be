/*
 * Selection change notice carrying the non-null text control it concerns.
 */
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.TextControl
{
  public interface ISelectionChange
  {
    [NotNull]
    ITextControl TextControl { get; }
  }
}
