using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Threading;

namespace JetBrains.Application.Progress
{
  // The proxy: each of its properties may be set from any thread; the value reaches the free
  // model on the dispatcher's thread (at once when set there, queued otherwise), and the free
  // model's own changes come back to the proxy.
  public static partial class ProgressIndicatorMarshalled
  {
    [NotNull]
    private static IProgressIndicatorModel CreateWithoutSafeThreadCheck([NotNull] Lifetime lifetime, [NotNull] IProgressIndicatorModel modelFree, [NotNull] IThreading threading)
    {
      return new MarshalledModel(lifetime, modelFree, threading);
    }

    private sealed class MarshalledModel : IProgressIndicatorModel
    {
      public MarshalledModel(Lifetime lifetime, IProgressIndicatorModel modelFree, IThreading threading)
      {
        Fraction = Marshal(lifetime, "Fraction", modelFree.Fraction, threading);
        IsCanceled = Marshal(lifetime, "IsCanceled", modelFree.IsCanceled, threading);
        IsRunning = Marshal(lifetime, "IsRunning", modelFree.IsRunning, threading);
        Name = Marshal(lifetime, "Name", modelFree.Name, threading);
        StepName = Marshal(lifetime, "StepName", modelFree.StepName, threading);
      }

      public IProperty<double> Fraction { get; private set; }
      public IProperty<bool> IsCanceled { get; private set; }
      public IProperty<bool> IsRunning { get; private set; }
      public IProperty<string> Name { get; private set; }
      public IProperty<string> StepName { get; private set; }
    }

    private static IProperty<T> Marshal<T>(Lifetime lifetime, string name, IProperty<T> target, IThreading threading)
    {
      var proxy = new Property<T>(lifetime, "ProgressIndicatorMarshalled." + name, target.Value);
      proxy.Change.Advise(lifetime, args =>
      {
        if (!args.HasNew)
          return;
        T value = args.New;
        if (threading.Dispatcher.CheckAccess())
          target.Value = value;
        else
          threading.Queue(lifetime, "ProgressIndicatorMarshalled." + name, () => target.Value = value);
      });
      // Setting an equal value fires nothing, so the two properties do not echo each other.
      target.Change.Advise(lifetime, args =>
      {
        if (args.HasNew)
          proxy.Value = args.New;
      });
      return proxy;
    }
  }
}
