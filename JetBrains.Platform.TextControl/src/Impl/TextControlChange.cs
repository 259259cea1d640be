/*
 * Collects the caret, selection and visible-area changes of one text control and, when any is set,
 * reports them as a provider change through the ChangeManager once the current change has
 * finished.
 */
using System;
using JetBrains.Application;
using JetBrains.DataFlow;

namespace JetBrains.TextControl.Impl
{
  public sealed class TextControlChange : ITextControlChange
  {
    private readonly ITextControl myTextControl;

    public TextControlChange(ITextControl textControl)
    {
      myTextControl = textControl;
    }

    public void FireIfNotEmpty()
    {
      if (IsEmpty) return;
   
      // Deferred until after the ongoing change; the ChangeManager is looked up again when the
      // delegate runs.
      Application.PlatformObsoleteStatics.Instance.GetComponent<ChangeManager>().ExecuteAfterChange(delegate
     {
       Application.PlatformObsoleteStatics.Instance.GetComponent<ChangeManager>().OnProviderChanged(myTextControl, this, JetBrains.Application.Progress.SimpleTaskExecutor.Instance);
     });
    }

    internal bool IsEmpty
    {
      // True when none of the three parts has been set, so FireIfNotEmpty sends nothing.
      get { return CaretChange == null && SelectionChange == null && VisibleAreaChange == null; }
    }

    public override string ToString()
    {
      return string.Format("TextControlChange({0}: {1} {2} {3})", 
        myTextControl,
        SelectionChange != null ? "SelectionChange" : "",
        VisibleAreaChange != null ? "VisibleAreaChange" : "",
        CaretChange != null ? CaretChange.ToString() : "");
    }

    public CaretMovedEventArgs CaretChange { get; set; }
    public ISelectionChange SelectionChange { get; set; }
    public ITextControl TextControl { get {return myTextControl; }}
    public IVisibleAreaChange VisibleAreaChange { get; set; }
  }
}
