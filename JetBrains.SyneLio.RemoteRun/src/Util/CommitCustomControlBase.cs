using System;
using System.Windows.Forms;
using JetBrains.Application.Progress;
using JetBrains.SyneLio.Utils;

namespace JetBrains.SyneLio.RemoteRun.Util
{
  /// <summary>
  /// A provider's page of the commit dialog: its data is loaded (LoadRequiredData, on a worker), then the page is set up
  /// from it (Initialize), shown and hidden as a tab; it asks the dialog to update it when that may have changed
  /// (WantUpdate), also for its ControlWithUpdateSupport parts.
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
  }
}
