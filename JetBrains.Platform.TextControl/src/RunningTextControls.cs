using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.TextControl
{
  [SettingsKey(typeof(EnvironmentSettings), "Text editor settings")]
  public class TextControlSettings
  {
    [SettingsEntry(false, "Whether to highlight current line in text editor")]
    public readonly bool HighlightCurrentLine;
  }

  /// <summary>
  /// Collection of text controls running in the current shell.
  /// </summary>
  [ShellComponent]
  public class RunningTextControls
  {
    [Guard(Rgc.Guarded), NotNull]
    public readonly ICollectionEvents<ITextControl> TextControls;

    /// <summary>
    /// Initialize the <see cref="TextControls"/> collection.
    /// </summary>
    public RunningTextControls([NotNull] Lifetime lifetime, [NotNull] IThreading invocator)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (invocator == null) throw new ArgumentNullException("invocator");

      // Backed by a hash set, so a control appears at most once; changes are guarded against
      // reentrancy through the threading guard.
      TextControls = new CollectionEvents<ITextControl>(lifetime, "TextControls", new JetHashSet<ITextControl>(), true).EnsureGuarded(invocator.ReentrancyGuard);
      if (TextControlManager.OptionTrace)
      {
        TextControls.LogChanges(lifetime, this);
      }

      // Each setup step is wrapped separately, so a failure in one still lets the other run.
      Logger.Catch(() => Init_DontAllowAddingDisposed(lifetime));
      Logger.Catch(() => Init_RemoveMeansDispose(lifetime));
    }

    private void Init_DontAllowAddingDisposed([NotNull] Lifetime lifetime)
    {
      TextControls.BeforeAddRemove.Advise_NoAcknowledgement(lifetime, args =>
                                                                        {
                                                                          // Rejects the add of a disposed control before it
                                                                          // enters the collection.
                                                                          args.Value.IsDisposed
                                                                            .If(
                                                                              () =>
                                                                              {
                                                                                throw new InvalidOperationException(
                                                                                  "Registering a disposed text control FAIL.");
                                                                              });
                                                                        });
    }

    /// <summary>
    /// Standard behavior is when removing something from the <see cref="TextControls"/>
    /// collection, <see cref="IDisposable.Dispose()"/> is called on the object. Note some
    /// subtle details here:
    /// 1. you should be careful of disposing control on shell lifetime termination, so collection is cleared then all clients have some time to
    /// deregister normally
    /// 2. disposing isn't forced on explicit clear because all control removing clients already does normal disposing somehow
    /// </summary>
    private void Init_RemoveMeansDispose([NotNull] Lifetime lifetime)
    {
      // A control that starts disposing removes itself, which in turn calls Dispose again through
      // the remove handler below.
      var FRemoveOnDispose = new EventHandler<EventArgs<ITextControl>>((sender, args) => TextControls.Remove(args.Value));

      TextControls.ForEachItem(
        lifetime,
        (ltc, tc) => ltc.AddBracket(() => tc.BeforeDispose += FRemoveOnDispose, () => tc.BeforeDispose -= FRemoveOnDispose)
        );

      TextControls.AddRemove.Advise_Remove(lifetime, args => args.Value.Dispose());
    }
  }
}
