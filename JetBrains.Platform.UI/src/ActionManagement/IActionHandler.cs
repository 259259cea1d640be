using JetBrains.Annotations;
using JetBrains.Application.DataContext;

namespace JetBrains.ActionManagement
{
  /// <summary>
  /// An action handler is responsible for handling the update and execution of an
  /// action. An action can have multiple action handlers attached, which are executed
  /// in order according to the ordering attribute of the action.
  /// </summary>
  public interface IActionHandler
  {
    /// <summary>
    /// Calling nextUpdate defers to the next handler in order. Returning without calling it takes
    /// over the update.
    /// </summary>
    bool Update([NotNull] IDataContext context, [NotNull] ActionPresentation presentation, DelegateUpdate nextUpdate);
    /// <summary>
    /// Skipping nextExecute stops later handlers from running.
    /// </summary>
    void Execute([NotNull] IDataContext context, DelegateExecute nextExecute);
  }
}
