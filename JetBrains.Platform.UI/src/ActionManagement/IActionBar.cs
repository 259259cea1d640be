using System;
using System.Drawing;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.UI.CrossFramework;

namespace JetBrains.ActionManagement
{
  public interface IActionBar : IActionItemParent, IDisposable
  {
    [NotNull]
    IActionGroup ActionGroup { get; }

    [NotNull]
    IDataContext CreateDataContext(DataFlow.Lifetime lifetime);

    /// <summary>
    /// Visible is read-only here.
    /// </summary>
    EitherControl Control { get; }
    /// <summary>
    /// The setter exists and the value is not marked NotNull, so it may be null.
    /// </summary>
    IActionGroup OverflowActionGroup { get; set; }
    bool Visible { get; }

    /// <summary>
    /// Updates the action bar with the specified context.
    /// </summary>
    /// <remarks>
    /// This method is called automatically when the action bar is registered with the
    /// update manager with automatic updates or when a document receives.
    /// its context. If the action bar is subscribed for such updates or you don't want
    /// peripheral areas of the UI to be updated, you don't normally have to call this method.
    /// </remarks>
    /// <param name="context">The data context used to update the action bar.</param>
    void Update([NotNull] IDataContext context);

    int GetActionIndex(string actionID);

    /// <summary>
    /// index is the insertion position in the bar. Items returned here are removed through
    /// RemoveCustomControl.
    /// </summary>
    ICustomStripComboBox InsertComboBox(int index);
    ICustomStripLabel InsertLabel(int index, string title, Image image);
    ICustomStripSeparator InsertSplitter(int index);
    ICustomStripProgressBar InsertProgressBar(int index);
    void RemoveCustomControl(ICustomStripItem customStripItem);
  }
}
