using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.UI.Options
{
  /// <summary>
  /// Interface to manage cross-dependent settings.
  /// <see cref="IDependentSettingsComposite"/> for explantation of composition method.
  /// <see cref="IDependentSettings.RevertAction"/> may be used to rollback to previous values on <see cref="JetBrains.UI.Options.Dirtiness.SomeDirty">dirty</see> state 
  /// <see cref="IDependentSettings.ResetAction"/> may be used to revert to defaults values on <see cref="JetBrains.UI.Options.Defaultness.SomeSetToNonDefault">non-default</see> state
  /// </summary>
  public interface IDependentSettings
  {
    /// <summary>
    /// Gets set of auxiliary states to cover aspects of defaultness and dirtiness of group of settings affecting editor.
    /// </summary>
    /// <see cref="DependentSettingsState"/>
    [NotNull]
    IProperty<DependentSettingsState> State
    { get; }

    /// <summary>
    /// Gets action firing if someone wants to revert settings; for example if someone wants to cancel editing.
    /// Implementer is expected to rollback values to state before editing or initial state if no previous state available.
    /// </summary>
    [CanBeNull]
    Action RevertAction();

    /// <summary>
    /// Gets action firing if one wants to reset setting (and only settings affect editing) to its initial state
    /// </summary>
    [CanBeNull]
    Action ResetAction();

    /// <summary>
    /// Gets action firing if one wants to force explicit default value to all settings in scope of storing and state computation
    /// </summary>
    [CanBeNull]
    Action ForceDefaultValueAction();
  }
}
