/*
 * Base for options pages that hold back writes to settings until the user confirms. Each Bind
 * overload adds a callback to a list, and OnOk runs the callbacks in the order they were added to
 * push edited values back to their sources. The constructor makes the page its own automation
 * object, so Control starts as a wrapper around the page itself until a subclass assigns another.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.Wpf;

namespace JetBrains.UI.Options.Helpers
{
  public class AOptionsPage : IOptionsPage, IAutomation, INotifyPropertyChanged
  {
    private readonly string myPid;
    public Lifetime Lifetime { get; private set; }
    private readonly List<Action> myFlowBackOnOK = new List<Action>();

    public AOptionsPage([NotNull] Lifetime lifetime, [NotNull] string pid)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (pid == null) throw new ArgumentNullException("pid");
      Lifetime = lifetime;
      myPid = pid;
      // The getter returns null here because Control is still unset, so the setter wraps this page
      // in a new EitherControl.
      Automation = this;
    }

    protected EitherControl Control { get; set; }

    [CanBeNull]
    protected IAutomation Automation
    {
      get
      {
        if ( Control == null )
          return null;
        return (IAutomation)Control.Automation;
      }
      set
      {
        if (value != Automation)
          Control = new EitherControl(value);
      }
    }
    

    EitherControl IOptionsPage.Control
    {
      get
      {
        return Control;
      }
    }

    string IOptionsPage.Id
    {
      get
      {
        return myPid;
      }
    }

    public virtual bool OnOk()
    {
      myFlowBackOnOK.ForEach(x=>x());
      return true;
    }

    bool IOptionsPage.ValidatePage()
    {
      return true;
    }

    protected void Bind(IPropertyBinding binding)
    {
      if(binding.Direction != DataFlowDirection.TargetToSource)
        throw new InvalidOperationException("Only one-way bindings are supported.");
      myFlowBackOnOK.Add(()=>          binding.CopyTargetToSource());
    }

    protected void Bind<TValue>(IProperty<TValue> source, IProperty<TValue> target)
    {
      // The target is filled from the source at bind time, but the reverse copy waits until OnOk,
      // so cancelling leaves the source unchanged.
      target.Value = source.Value;
      myFlowBackOnOK.Add(() => source.Value = target.Value);
    }
    protected void Bind<TValue>(IProperty<TValue> source, DependencyObject taregtobj, DependencyProperty targetprop)
    {
      Bind(source, DependencyPropertyWrapper.Create<TValue>(Lifetime, taregtobj, targetprop, true));
    }

    event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
    {
      // Subscriptions are ignored, so no handler is ever raised.
      add { }
      remove { }
    }
  }
}
