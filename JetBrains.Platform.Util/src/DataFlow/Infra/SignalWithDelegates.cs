using System;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.DataFlow.Infra
{
  /// <SUMMARY>
  /// Signal implementation which allows customization of event handling.
  /// </SUMMARY>

  public sealed class SignalWithDelegates<TValue> : Signal<TValue>
  {
    /// <summary>
    /// The logger is required here, unlike in the base constructor, where it is optional.
    /// </summary>
    public SignalWithDelegates([NotNull] Lifetime lifetime, [NotNull] string id, [NotNull] ILogger logger) : base(lifetime, new PropertyId<TValue>(id), logger) {}

    /// <SUMMARY>
    /// Allows customization of <see cref="Signal{TValue}.OnAfterAdvise"/>.
    /// </SUMMARY>

    [CanBeNull]
    public Action<Action<TValue>> AfterAdviseHandler { get; set; }

    /// <SUMMARY>
    /// Allows customization of <see cref="Signal{TValue}.OnAfterUnadvise"/>.
    /// </SUMMARY>

    [CanBeNull]
    public Action<Action<TValue>> AfterUnadviseHandler { get; set; }

    /// <SUMMARY>
    /// Allows customization of <see cref="Signal{TValue}.OnBeforeAdvise"/>.
    /// </SUMMARY>

    [CanBeNull]
    public Func<Action<TValue>, Boolean> BeforeAdviseHandler { get; set; }

    /// <SUMMARY>
    /// Calls the <see cref="Signal{TValue}.OnAfterAdvise"/> implementation of the base class and then delegates the
    /// event to the sender.
    /// </SUMMARY>

    protected override void OnAfterAdvise([NotNull] Action<TValue> handler)
    {
      // The base call runs first, so the custom handler is always called after the base hook.
      base.OnAfterAdvise(handler);

      // The delegate is copied to a local so that a concurrent reset to null cannot cause a null
      // call.
      var afteradvise = AfterAdviseHandler;
      if (afteradvise != null)
        afteradvise(handler);
    }

    /// <SUMMARY>
    /// Calls the <see cref="Signal{TValue}.OnAfterUnadvise"/> implementation of the base class and then delegates the
    /// event to the sender.
    /// </SUMMARY>

    protected override void OnAfterUnadvise([NotNull] Action<TValue> handler)
    {
      base.OnAfterUnadvise(handler);

      var afterUnadvise = AfterUnadviseHandler;
      if (afterUnadvise != null)
        afterUnadvise(handler);
    }

    /// <SUMMARY>
    /// Calls the <see cref="Signal{TValue}.OnBeforeAdvise"/> implementation of the base class and then delegates the
    /// event to the sender.
    /// </SUMMARY>

    protected override Boolean OnBeforeAdvise([NotNull] Action<TValue> handler)
    {
      // The base can veto first; the custom handler runs only when the base allows the handler.
      if (!base.OnBeforeAdvise(handler))
        return false;

      // A null handler means no extra check, so the handler is allowed.
      if (BeforeAdviseHandler != null && !BeforeAdviseHandler(handler))
        return false;

      return true;
    }
  }
}
