/*
 * Finds the tooltip element under the cursor from a raw mouse hook pointer in unsafe code, or
 * returns null.
 */
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.UI.Tooltips
{
  using JetBrains.Interop.WinApi;

  public interface IFindTooltipElementsAtCursor
  {
    [CanBeNull]
    unsafe ITooltipElement TryFindElementUnderCursor([NotNull] Lifetime lifetime, [NotNull] MOUSEHOOKSTRUCT* pMouseHook);
  }
}
