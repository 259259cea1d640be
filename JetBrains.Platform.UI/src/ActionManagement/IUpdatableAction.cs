using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;

namespace JetBrains.ActionManagement
{
  public interface IUpdatableAction : IActionBase
  {
    /// <summary>
    /// Gets the full ID of the original action whose handlers should be used
    /// as the starting point for executing this action.
    /// </summary>
    /// <value>Action ID of the action.</value>
    string OverridenAction { get; }

    /// <summary>
    /// Gets the container-wide unique ID of the action.
    /// </summary>
    string Id { get; }

    /// <summary>
    /// Adds a new action handler (which is valid only for the specified lifetime).
    /// </summary>
    void AddHandler(Lifetime lifetime, IActionHandler handler);

    /// <summary>
    /// Removes the specified action handler. Note that you should generally not need this
    /// method, use the <see cref="AddHandler(JetBrains.DataFlow.Lifetime,JetBrains.ActionManagement.IActionHandler)"/> with some extra
    /// lifetime definitions if you ever face a situation when you need it.
    /// </summary>
    /// <param name="handler">Handler to remove.</param>
    void RemoveHandler(IActionHandler handler);

    /// <summary>
    /// Handlers added through AddHandler take part in the order set for the action.
    /// </summary>
    bool Update(IDataContext context);

    /// <summary>
    /// Gets the presentation for this action.
    /// </summary>
    /// <value>The presentation instance.</value>
    [NotNull]
    ActionPresentation Presentation { get; }
  }
}
