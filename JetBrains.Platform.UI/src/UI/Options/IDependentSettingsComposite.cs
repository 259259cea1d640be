namespace JetBrains.UI.Options
{
  /// <summary>
  /// Marks a node of dependent settings that is composed of other dependent settings (its child
  /// pages and its own settings). The composite state takes, field by field, the maximum over all
  /// parts: one active, dirty or non-default part makes the whole so; the composite's revert,
  /// reset and default actions run the parts' actions together.
  /// </summary>
  public interface IDependentSettingsComposite
  {
  }
}
