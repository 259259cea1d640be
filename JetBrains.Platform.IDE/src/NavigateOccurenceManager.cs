/*
 * Tracks which occurrence provider the navigation actions should act on. When focus lands on a
 * Windows Forms control, the nearest control in its parent chain that implements
 * INavigateOccurenceProvider is moved to the top of a most-recently-focused stack. It is dropped
 * again when that control is disposed or loses its parent. GetActiveProvider first asks the
 * registered text-control occurrence managers, newest first, about the text control in the data
 * context, and only then falls back to the top of that stack.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.CommonControls;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.TextControl;
using JetBrains.TextControl.DataContext;

namespace JetBrains.IDE
{
  [ShellComponent((ProgramConfigurations)5)]
  public class NavigateOccurenceManager : IDisposable
  {
    /// <summary>
    /// Ordered from oldest to most recently focused, so the last element is the fallback active
    /// provider.
    /// </summary>
    readonly List<INavigateOccurenceProvider> myProviders = new List<INavigateOccurenceProvider>();
    readonly List<ITextControlOccurenceManager> myTextControlOccurenceManagers = new List<ITextControlOccurenceManager>();

    public NavigateOccurenceManager(FocusManager focusManager, Lifetime lifetime)
    {
      lifetime.AddBracket(() => { focusManager.FocusChanged += OnFocusChanged; },
                          () => { focusManager.FocusChanged -= OnFocusChanged; });
    }

    void PushProvider(INavigateOccurenceProvider provider)
    {
      // A known provider is moved to the end instead of added twice, so each provider appears at
      // most once.
      var index = myProviders.IndexOf(provider);
      if (index != -1)
      {
        myProviders.RemoveAt(index);
      }
      myProviders.Add(provider);
    }

    void RemoveProvider(INavigateOccurenceProvider provider)
    {
      var index = myProviders.IndexOf(provider);
      if (index != -1)
      {
        myProviders.RemoveAt(index);
      }
    }

    public void AddTextControlOccurenceManager(ITextControlOccurenceManager manager)
    {
      // Inserting at the front makes the most recently registered manager the first one
      // GetActiveProvider asks.
      myTextControlOccurenceManagers.Insert(0, manager);
    }

    public void RemoveTextControlOccurenceManager(ITextControlOccurenceManager manager)
    {
      myTextControlOccurenceManagers.Remove(manager);
    }

    public INavigateOccurenceProvider GetActiveProvider(IDataContext context)
    {
      var textControl = context.GetData(JetBrains.TextControl.DataContext.DataConstants.TEXT_CONTROL);
      if (textControl != null)
      {
        foreach (var manager in myTextControlOccurenceManagers)
        {
          var provider = manager.GetProvider(textControl);
          if (provider != null) return provider;
        }
      }
      if (myProviders.Count != 0)
      {
        return myProviders[myProviders.Count - 1];
      }
      return null;
    }

    void IDisposable.Dispose()
    {
      myProviders.Clear();
    }

    void OnFocusChanged(object sender, FocusManager.FocusChangedEventArgs e)
    {
      if(!e.HasFocus)
      {
        return;
      }
      // Walks from the focused control up through its parents, and the first provider found wins,
      // so an inner provider shadows an enclosing one.
      for (var control = Control.FromHandle(e.Handle); control != null; control = control.Parent)
      {
        var provider = control as INavigateOccurenceProvider;
        if (provider != null)
        {
          // Handlers are attached only when the provider is not already in the list, so focusing
          // it again does not subscribe twice.
          if (!myProviders.Contains(provider))
          {
            control.Disposed += OnOccurenceProviderDisposed;
            control.ParentChanged += OnOccurenceProviderParentChanged;
          }

          PushProvider(provider);
          return;
        }
      }
    }

    void OnOccurenceProviderParentChanged(object sender, System.EventArgs e)
    {
      var control = sender as Control;
      // Only full detachment removes the provider; reparenting it under another control keeps it.
      if(control.Parent == null)
      {
        RemoveProvider(control);
      }
    }

    void OnOccurenceProviderDisposed(object sender, System.EventArgs e)
    {
      var control = sender as Control;
      RemoveProvider(control);
    }

    void RemoveProvider(Control control)
    {
      var provider = control as INavigateOccurenceProvider;
      RemoveProvider(provider);
      control.Disposed -= OnOccurenceProviderDisposed;
      control.ParentChanged -= OnOccurenceProviderParentChanged;
    }
  }
}
