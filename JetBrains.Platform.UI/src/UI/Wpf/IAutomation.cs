namespace JetBrains.UI.Wpf
{
  /// <summary>
  /// Marks a model of a presentation item (automation object): views (<see cref="IView{TAutomation}"/>) are
  /// registered for automation types and get the automation object as their data context.
  /// </summary>
  public interface IAutomation
  {
  }
}
