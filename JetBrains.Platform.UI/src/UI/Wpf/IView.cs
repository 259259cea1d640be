namespace JetBrains.UI.Wpf
{
  /// <summary>
  /// A view that presents an automation object of the given type (see <see cref="ViewAttribute"/> for its kind).
  /// </summary>
  public interface IView<TAutomation> where TAutomation : IAutomation
  {
  }
}
