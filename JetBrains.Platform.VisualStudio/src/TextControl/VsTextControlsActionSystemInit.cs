using System;
using JetBrains.Application;
using JetBrains.ActionManagement;
using JetBrains.Application.CommandProcessing;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.TextControl;
using JetBrains.TextControl.Actions.Adapters;
using JetBrains.TextControl.DataContext;
using JetBrains.TextControl.Impl;
using JetBrains.Annotations;
using JetBrains.VsIntegration.ActionManagement;
using JetBrains.VsIntegration.Whidbey.TextControl;
using DataConstants = JetBrains.TextControl.DataContext.DataConstants;

namespace JetBrains.VsIntegration.TextControl
{
[ShellComponent]
public sealed class VsTextControlsActionSystemInit
{
  /// <summary>
  /// This class takes over the execution if there is more than one command to the same UI event, so it delegates to ReSharper action system.
  /// </summary>
  private class VsTextControlDelegatingActionHandler : IActionHandler
  {
    /// <summary>
    /// If the data context holds a VS text control whose command filter has a pending delegate, the
    /// VS command is re-run through DelegateToVs and the rest of the handler chain is skipped.
    /// </summary>
    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var tc = context.GetData(DataConstants.TEXT_CONTROL) as VsTextControlCommon;
      if (tc != null && tc.CommandFilter.CanDelegateToVs())
        tc.CommandFilter.DelegateToVs();
      else
        nextExecute();
    }

    /// <summary>
    /// While delegation is possible the action reports itself available without asking later
    /// handlers; otherwise their answer decides.
    /// </summary>
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var tc = context.GetData(DataConstants.TEXT_CONTROL) as VsTextControlCommon;
      if (tc != null && tc.CommandFilter.CanDelegateToVs())
        return true;
      return nextUpdate();
    }
  }

  public VsTextControlsActionSystemInit([NotNull] Lifetime lifetime, [NotNull] VsActionLoader vsActionLoader, [NotNull] IShortcutManager shortcutManager, [NotNull] TextControlTypingHandlers textControlTypingHandlers, ICommandProcessor commandProcessor)
  {
    if (lifetime == null)
      throw new ArgumentNullException("lifetime");
    if (vsActionLoader == null)
      throw new ArgumentNullException("vsActionLoader");
    if (shortcutManager == null)
      throw new ArgumentNullException("shortcutManager");
    if (textControlTypingHandlers == null)
      throw new ArgumentNullException("textControlTypingHandlers");

    var vsActionManager = vsActionLoader.ActionManager;
    // An id that VS knows as an executable action reuses that action; any other id falls back to a
    // new non-VS action with an empty presentation.
    ActionSystemAdapter.Init(false, (actionid, am) => vsActionManager.TryGetAction(actionid) as IExecutableAction ?? vsActionManager.CreateNonVsAction(actionid, new ActionPresentation()), vsActionManager, shortcutManager, commandProcessor);

    foreach (var actionid in VsEditorCommands.GetActionIDs())
    {
      // Each handler is attached for the component's lifetime.
      vsActionManager.GetUpdatableAction(actionid).AddHandler(lifetime, new VsTextControlDelegatingActionHandler());
    }
  }
}

/// <summary>
/// Makes <see cref="InitActionSystemAdapter"/> disabled, since it only needs to be activated in stand-alone version.
/// </summary>
[ShellComponent]
public class VsInitActionSystemAdapter : InitActionSystemAdapter
{
  /// <summary>
  /// Taking VsTextControlsActionSystemInit as a parameter makes the container build it first, so
  /// the adapter setup has run before this component exists.
  /// </summary>
  public VsInitActionSystemAdapter(IActionManager actionManager, IShortcutManager shortcutManager, ICommandProcessor commandProcessor, VsTextControlsActionSystemInit vsTextControlsActionSystemInit)
    : base(actionManager, shortcutManager, commandProcessor)
  {}

  /// <summary>
  /// Empty so the base class performs no setup of its own here; VsTextControlsActionSystemInit
  /// calls ActionSystemAdapter.Init instead.
  /// </summary>
  protected override void Init()
  {}
}
}
