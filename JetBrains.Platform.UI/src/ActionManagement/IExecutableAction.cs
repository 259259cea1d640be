using JetBrains.Annotations;
using JetBrains.Application.DataContext;

namespace JetBrains.ActionManagement
{
  /// <summary>
  /// Only executable actions take shortcuts, since IShortcutManager works with this type.
  /// </summary>
  public interface IExecutableAction : IUpdatableAction
  {
    /// <summary>
    /// Gets or sets the value indicating if the action has a conflict with
    /// another action.
    /// </summary>
    bool ShowConflict { get; set; }

    /// <summary>
    /// Executes the action.
    /// </summary>
    void Execute([NotNull] IDataContext context);
  }
}
