/*
 * Flags a container exposes to its items: prefer menu items, show disabled items.
 */
using JetBrains.Annotations;

namespace JetBrains.ActionManagement
{
  public interface IActionItemParent
  {
    bool PreferMenuItems { get; }
    bool ShowDisabledItems { get; }
  }
}
