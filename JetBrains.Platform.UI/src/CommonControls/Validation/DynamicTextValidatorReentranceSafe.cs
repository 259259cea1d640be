using System;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.UI.Application;
using JetBrains.Util;

namespace JetBrains.CommonControls.Validation
{
  /// <summary>
  /// Provides properly locked <see cref="ControlValidator.Update" />.
  /// </summary>
  public class DynamicTextValidatorReentranceSafe : DynamicTextValidator
  {
    /// <summary>
    /// Not null-checked here; Update dereferences it.
    /// </summary>
    private readonly IShellLocks myLocks;

    /// <summary>
    ///  Constructor for the class.
    /// </summary>
    /// <param name="control">The control to which the message icon will be attached to.</param>
    /// <param name="funcUpdate">
    ///   The function for computing the (<see cref="ValidatorSeverity" />, <see cref="JetBrains.UI.RichText.RichText" />) from the control's text.
    /// </param>
    /// <param name="locks">The <see cref="IShellLocks" />.</param>
    /// <param name="windowsMessageHookManager">The <see cref="WindowsMessageHookManager" />.</param>
    /// <exception cref="ArgumentNullException">(<paramref name="control" />,<paramref name="funcUpdate" />) is <c>null</c>.</exception>
    public DynamicTextValidatorReentranceSafe([NotNull] Control control,
                                              [NotNull] Func<string, JetTuple<ValidatorSeverity, JetBrains.UI.RichText.RichText>> funcUpdate,
                                              [NotNull] IShellLocks locks,
                                              WindowsMessageHookManager windowsMessageHookManager)
      : base(control, funcUpdate, windowsMessageHookManager)
    {
      myLocks = locks;
    }

    /// <summary>
    ///   Updates the <see cref="ControlValidator.Severity" /> based on the control's current state.
    /// </summary>
    public override void Update()
    {
      // Runs the check under the shell read lock, either immediately or queued for later, so the
      // severity can update after this call returns.
      myLocks.ExecuteOrQueueReadLock("PredicateValidator.Update", () => FUpdate());
    }

    // ReSharper disable once ArrangeTypeMemberModifiers
    // ReSharper disable once InconsistentNaming
    void FUpdate()
    {
      // Calls the DynamicTextValidator logic directly; calling Update here would queue again
      // instead of running.
      base.Update();
    }
  }
}
