/*
 * Internal view of a bar item: a separator check and settable visibility.
 */
namespace JetBrains.ActionManagement
{
  internal interface IActionTrigger
  {
    bool IsSeparator { get; }
    bool Visible { get; set; }
  }
}
