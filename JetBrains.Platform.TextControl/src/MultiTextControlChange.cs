/*
 * Obsolete bridge that exposes text control changes through the change manager. The provider
 * registers itself for its lifetime and adds a dependency on each text control the manager holds.
 * Execute wraps the change map in a MultiTextControlChange, whose enumerator reports the
 * ITextControlChange recorded for each text control.
 */
using System;
using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.TextControl
{
  [Obsolete("Phasing out. Sink events on the text control itself, or use things like Shell.Instance.Components.TextControlManager().Legacy (or similar) for monitoring all of the text controls.")]
  public class MultiTextControlChange
  {
    private readonly IChangeMap myChangeMap;

    public MultiTextControlChange(IChangeMap changeMap)
    {
      myChangeMap = changeMap;
    }

    public IEnumerator<ITextControlChange> GetEnumerator()
    {
      // The loop runs over a ToArray snapshot, so text controls added or removed during
      // enumeration do not disturb it; controls with no recorded change are skipped.
      foreach (ITextControl textControl in PlatformObsoleteStatics.Instance.Components.TextControlManager().TextControls.ToArray())
      {
        var change = myChangeMap.GetChange<ITextControlChange>(textControl);
        if (change != null)
          yield return change;
      }
    }
  }

  [ShellComponent]
  [Obsolete("Phasing out. Sink events on the text control itself, or use things like Shell.Instance.Components.TextControlManager().Legacy (or similar) for monitoring all of the text controls.")]
  public class MultiTextControlChangeProvider : IChangeProvider
  {
    public MultiTextControlChangeProvider(ChangeManager changeManager, TextControlManager textControlManager, Lifetime lifetime)
    {
      lifetime.AddBracket(() => changeManager.RegisterChangeProvider(this),
                          () => changeManager.UnregisterChangeProvider(this));

      // Each text control in the collection gets a dependency through a bracket, whose second
      // action removes that dependency when the bracket is disposed.
      textControlManager.TextControls.PushForEachItem(
        textcontrol => Disposable.CreateBracket(() => changeManager.AddDependency(this, textcontrol), () => changeManager.RemoveDependency(this, textcontrol)));
    }

    public object Execute(IChangeMap changeMap)
    {
      return new MultiTextControlChange(changeMap);
    }
  }
}
