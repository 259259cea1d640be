/*
 * Defines the contract of a change manager that tracks change providers, the dependencies between
 * them and change notifications, plus event arguments that carry an IChangeMap to listeners.
 * Notifications are exposed both as an obsolete event and as the Changed2 signal. The extension
 * methods tie provider registration and dependency edges to a Lifetime, so each register or add is
 * paired with its unregister or remove.
 */
using System;
using System.IO;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Application
{
  public class ChangeEventArgs : EventArgs
  {
    private readonly IChangeMap myChangeMap;

    public ChangeEventArgs(IChangeMap changeMap)
    {
      myChangeMap = changeMap;
    }

    public IChangeMap ChangeMap
    {
      get { return myChangeMap; }
    }
  }

  public abstract class ChangeManager
  {
#pragma warning disable 618
    [Obsolete("Does not support lifetimes, see for Changed2.")]
    public abstract event ChangedEventHandler Changed;
#pragma warning restore 618
    /// <summary>
    /// The signal-based counterpart of the obsolete Changed event. Each manager instance owns its
    /// own signal.
    /// </summary>
    public readonly ISignal<ChangeEventArgs> Changed2 = new Signal<ChangeEventArgs>("ChangeManager.Changed");

    public abstract void ExecuteAfterChange([NotNull] Action action);
    public abstract void RegisterChangeProvider([NotNull] IChangeProvider changeProvider);
    public abstract void UnregisterChangeProvider([NotNull] IChangeProvider changeProvider);
    public abstract void OnProviderChanged([NotNull] IChangeProvider changeProvider, [NotNull] object change, [NotNull] ITaskExecutor executor);
    public abstract void AddDependency([NotNull] IChangeProvider target, [NotNull] IChangeProvider source);
    public abstract void RemoveDependency([NotNull] IChangeProvider target, [NotNull] IChangeProvider source);
    public abstract void Dump([NotNull] TextWriter to);
    public abstract bool IsInChange { get; }
  }

  public static class ChangeManagerExtension
  {
    public static void RegisterChangeProvider(
      this ChangeManager changeManager, [NotNull] Lifetime lifetime, [NotNull] IChangeProvider changeProvider)
    {
      // AddBracket runs the first action now to register and the second when the lifetime ends to
      // unregister, so callers need no explicit cleanup.
      lifetime.AddBracket(
        () => 
          changeManager.RegisterChangeProvider(changeProvider), 
        () => 
          changeManager.UnregisterChangeProvider(changeProvider));
    }

    public static void AddDependency(
      this ChangeManager changeManager, [NotNull] Lifetime lifetime, [NotNull] IChangeProvider target, [NotNull] IChangeProvider source)
    {
      // Uses the same bracket for a dependency edge, which is removed with the same target and
      // source order it was added with.
      lifetime.AddBracket(
        () => 
          changeManager.AddDependency(target, source), 
        () =>
          changeManager.RemoveDependency(target, source));
    }
  }
}
