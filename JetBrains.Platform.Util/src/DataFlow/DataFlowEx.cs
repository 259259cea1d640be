/*
 * Connects data-flow objects to signals and lifetimes. It covers copying property bindings on a
 * signal, merging a collection's add/remove and per-item change signals into one signal, and
 * ending lifetimes when a WinForms container or control is disposed.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.DataFlow {
  public static class DataFlowEx {
    /// <summary>
    /// Direction is tested as flags: with both bits set, source is copied to target first, then
    /// target to source.
    /// </summary>
    public static void OnSignal<TSignal>([NotNull] this IPropertyBinding binding, Lifetime lifetime, [NotNull] ISignal<TSignal> signal, DataFlowDirection direction) {
      if (binding == null) throw new ArgumentNullException("binding");
      if (signal == null) throw new ArgumentNullException("signal");

      signal.Advise(lifetime, () => {
        if ((direction & DataFlowDirection.FromSource) != 0) binding.CopySourceToTarget();
        if ((direction & DataFlowDirection.FromTarget) != 0) binding.CopyTargetToSource();
      });
    }

    /// <summary>
    /// The returned signal fires on any add or remove, and on each item's change signal for as long
    /// as that item's lifetime lasts.
    /// </summary>
    public static ISimpleSignal AccumulateChange<E,T>(this ICollectionEvents<E> col, Lifetime lifetime, Func<E,ISignal<T>> changeSignal) {
      var signalAcc = new SimpleSignal(lifetime, col + ".AccumulatedChange");
      col.AddRemove.FlowInto(lifetime, signalAcc);
      col.ForEachItem(lifetime, (lifetimeItem, item) => {
        changeSignal(item).WithNotNull(sig => sig.FlowInto(lifetimeItem, signalAcc));
      });
      return signalAcc;
    }

    /// <summary>
    /// The lifetime ends when the container disposes the added Component, whose Disposed handler
    /// terminates it.
    /// </summary>
    public static void AddLifetime([NotNull] this IContainer thіs, [NotNull] LifetimeDefinition lifetime) {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      var component = new Component();
      component.Disposed += (_, __) => lifetime.Terminate();
      thіs.Add(component);
    }
    [NotNull]
    public static Lifetime DefineWinFormsLifetime([NotNull] this Control thіs) {
      if (thіs == null) throw new ArgumentNullException("thіs");
      var lifetimeDefinition = Lifetimes.Define(EternalLifetime.Instance, "WinForms");
      // A control that is already disposed gets a lifetime that is terminated before it is
      // returned.
      if(thіs.IsDisposed)
        lifetimeDefinition.Terminate();
      else
        thіs.Disposed += (_, __) => lifetimeDefinition.Terminate();

      return lifetimeDefinition.Lifetime;
    }
  }
}
