/*
 * Exposes a SimpleSignal both as a signal and as a WPF command. Each signal member forwards to the
 * wrapped instance, and executing the command fires the signal. The command is always executable
 * and never notifies about changes, because the CanExecuteChanged accessors discard handlers.
 */
using System;
using System.Windows.Input;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.UI.Extensions.Commands
{
  public class SignalCommand : ISimpleSignal, ICommand
  {
    [NotNull] private readonly SimpleSignal mySignal;

    public SignalCommand([NotNull] Lifetime lifetime, [NotNull] string sSignalName, Action FFirstHandler = null)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (sSignalName == null) throw new ArgumentNullException("sSignalName");

      mySignal = new SimpleSignal(lifetime, sSignalName);
      // The optional first handler is subscribed for the same lifetime that owns the signal.
      if (FFirstHandler != null)
        mySignal.Advise(lifetime, FFirstHandler);
    }

    void IDisposable.Dispose()
    {
      mySignal.Dispose();
    }

    public void Advise(Lifetime lifetime, Action<bool> handler)
    {
      mySignal.Advise(lifetime, handler);
    }

    public void Fire(bool value)
    {
      mySignal.Fire(value);
    }

    public void Fire(bool value, object cookie)
    {
      mySignal.Fire(value, cookie);
    }

    PropertyId<bool> ISignal<bool>.Id
    {
      get { return mySignal.Id; }
    }

    IProperty<bool> ISignal<bool>.Property
    {
      get { return mySignal.Property; }
    }

    /// <summary>
    /// Just a shortcut for Fire(true)
    /// </summary>
    public void Fire()
    {
      mySignal.Fire();
    }

    IUntypedSignal ISignal<bool>.AsUntyped
    {
      get { return ((ISignal<bool>)mySignal).AsUntyped; }
    }

    void ICommand.Execute(object parameter)
    {
      // The command parameter is ignored and the parameterless Fire is used.
      mySignal.Fire();
    }

    bool ICommand.CanExecute(object parameter)
    {
      return true;
    }

    event EventHandler ICommand.CanExecuteChanged
    {
      // Subscriptions are dropped because CanExecute never changes from true.
      add { }
      remove { }
    }
  }
}
