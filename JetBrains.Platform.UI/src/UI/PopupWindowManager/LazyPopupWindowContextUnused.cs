/*
 * Popup context that forwards to another context, which a factory builds on demand. The inner
 * context is created the first time a layouter is requested, an event handler is added, or Equals
 * or GetHashCode is called. All later calls go to it. Removing a handler before the inner context
 * exists does nothing.
 */
using System;
using JetBrains.DataFlow;
using JetBrains.UI.PopupLayout;

namespace JetBrains.UI.PopupWindowManager
{
  public class LazyPopupWindowContextUnused : IPopupWindowContext
  {
    readonly System.Func<IPopupWindowContext> myFactory;
    /// <summary>
    /// This is null until the factory first runs, and null again after Dispose. A later use then
    /// calls the factory again.
    /// </summary>
    IPopupWindowContext myPopupWindowContext;

    public LazyPopupWindowContextUnused (System.Func<IPopupWindowContext> factory)
    {
      myFactory = factory;
    }

    public IPopupLayouter CreateLayouter (Lifetime lifetime)
    {
      EnsureWindowContext ();
      return myPopupWindowContext.CreateLayouter (lifetime);
    }

    public event EventHandler AnyOtherAction
    {
      add
      {
        EnsureWindowContext ();
        myPopupWindowContext.AnyOtherAction += value;
      }
      remove
      {
        // Skip the removal rather than create the inner context just to remove a handler.
        if (myPopupWindowContext == null)
          return;
        myPopupWindowContext.AnyOtherAction -= value;
      }
    }

    public event EventHandler Deactivated
    {
      add
      {
        EnsureWindowContext ();
        myPopupWindowContext.Deactivated += value;
      }
      remove
      {
        if (myPopupWindowContext == null)
          return;
        myPopupWindowContext.Deactivated -= value;
      }
    }

    public event EventHandler EscapePressed
    {
      add
      {
        EnsureWindowContext ();
        myPopupWindowContext.EscapePressed += value;
      }
      remove
      {
        if (myPopupWindowContext == null)
          return;
        myPopupWindowContext.EscapePressed -= value;
      }
    }

    public event EventHandler Scroll
    {
      add
      {
        EnsureWindowContext ();
        myPopupWindowContext.Scroll += value;
      }
      remove
      {
        if (myPopupWindowContext == null)
          return;
        myPopupWindowContext.Scroll -= value;
      }
    }

    public event EventHandler SelectionChanged
    {
      add
      {
        EnsureWindowContext ();
        myPopupWindowContext.SelectionChanged += value;
      }
      remove
      {
        if (myPopupWindowContext == null)
          return;
        myPopupWindowContext.SelectionChanged -= value;
      }
    }

    /// <summary>
    /// Handlers are attached to the inner context, which raises its own events, so each Fire method
    /// here throws. They are reachable only through the interface.
    /// </summary>
    void IPopupWindowContext.FireAnyOtherAction()
    {
      throw new InvalidOperationException ("Shouldn't be ever called, events are delegated");
    }

    void IPopupWindowContext.FireDeactivated()
    {
      throw new InvalidOperationException ("Shouldn't be ever called, events are delegated");
    }

    void IPopupWindowContext.FireScroll()
    {
      throw new InvalidOperationException ("Shouldn't be ever called, events are delegated");
    }

    void IPopupWindowContext.FireSelectionChanged()
    {
      throw new InvalidOperationException ("Shouldn't be ever called, events are delegated");
    }

    private void EnsureWindowContext ()
    {
      if (myPopupWindowContext != null)
        return;
      myPopupWindowContext = myFactory ();
      // A null from the factory throws, with the factory method named in the message. The field
      // stays null, so the next call tries the factory again.
      if (myPopupWindowContext == null)
        throw new InvalidOperationException (string.Format ("Factory was not able to create PopupWindowContext: {0}", myFactory.Method));
    }

    public override bool Equals (object obj)
    {
      // Equality and hashing are those of the inner context, so this object compares the way that
      // context does.
      EnsureWindowContext ();
      return myPopupWindowContext.Equals (obj);
    }

    public override int GetHashCode()
    {
      EnsureWindowContext ();
      return myPopupWindowContext.GetHashCode();
    }

    public void Dispose()
    {
      // Clears the reference, so the next use builds a fresh inner context from the factory.
      if (myPopupWindowContext == null)
        return;
      myPopupWindowContext = null;
    }
  }
}
