namespace JetBrains.ActionManagement
{
  /// <summary>
  /// A separator in an action group; each one is its own instance, so a group may hold several.
  /// </summary>
  public class Separator : ActionBase, ISeparator
  {
  }
}
