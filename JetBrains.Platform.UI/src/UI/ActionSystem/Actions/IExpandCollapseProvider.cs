/*
 * Target for expand and collapse commands, with one call for each.
 */
namespace JetBrains.UI.ActionSystem.Actions
{
  public interface IExpandCollapseProvider
  {
    void Expand();
    void Collapse();
  }
}
