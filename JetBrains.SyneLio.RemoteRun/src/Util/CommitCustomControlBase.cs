using System;
using System.Collections.Generic;
using System.Windows.Forms;
using JetBrains.Application.Progress;
using JetBrains.SyneLio.Utils;

namespace JetBrains.SyneLio.RemoteRun.Util
{
  /// <summary>
  /// A provider's commit dialog page made of ControlWithUpdateSupport parts: updating and saving go to each part, then
  /// saving to the page itself (SaveParametersInternal).
  /// </summary>
  public abstract class CommitCustomControlBase : UserControl, ICommitCustomUiWithUpdate
  {
    public event EventHandler WantUpdate;

    public virtual void LoadRequiredData(IParametersWriteBag dataContext, IProgressIndicator pi)
    {
    }

    public virtual void Initialize(IParametersReadBag dataContext)
    {
    }

    public abstract void OnShown();

    public abstract void OnHidden();

    public abstract string TabCaption { get; }

    public void SaveParameters(IParametersBag context)
    {
      foreach (var part in GetParts(this))
        part.SaveParameters(context);
      SaveParametersInternal(context);
    }

    public void UpdateUI(IParametersBag context)
    {
      foreach (var part in GetParts(this))
        part.UpdateUI(context);
    }

    protected abstract void SaveParametersInternal(IParametersBag context);

    /// <summary>
    /// Asks the dialog to update the page.
    /// </summary>
    protected internal void FireWantUpdate()
    {
      var handler = WantUpdate;
      if (handler != null)
        handler(this, EventArgs.Empty);
    }

    private static IEnumerable<ControlWithUpdateSupport> GetParts(Control control)
    {
      foreach (Control child in control.Controls)
      {
        var part = child as ControlWithUpdateSupport;
        if (part != null)
          yield return part;
        else
          foreach (var inner in GetParts(child))
            yield return inner;
      }
    }
  }
}
