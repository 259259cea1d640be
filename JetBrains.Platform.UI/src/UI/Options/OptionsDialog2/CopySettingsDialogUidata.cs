/*
 * Wraps a CopySettingsDialogModel for data binding. It exposes the model's tree and Error, turns
 * button actions into commands that fire HelpRequested or CloseRequested, and shows the model's
 * error after a write. OK is enabled only while no error is set and at least one tree item is
 * checked.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using JetBrains.Annotations;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.DataFlow;
using JetBrains.UI.Extensions.Commands;
using JetBrains.UI.Icons;
using JetBrains.UI.Utils;
using JetBrains.Util;

namespace JetBrains.UI.Options.OptionsDialog2
{
  public class CopySettingsDialogUidata : INotifyPropertyChanged
  {
    internal readonly Lifetime Lifetime;
    private readonly CopySettingsDialogModel myModel;

    public readonly ISignal<string> HelpRequested;
    public readonly ISignal<bool> CloseRequested;

    public ICommand CommandShowError { get; private set; }
    public ICommand CommandCancel { get; private set; }
    public ICommand CommandHelp { get; private set; }
    public ICommand CommandOk { get; private set; }

    public SettingsSnapshotTreeUidata Tree { get; private set; }

    public string ModeName { get; private set; }
    public string ModeDescription { get; private set; }
    public IconId BannerIcon { get; private set; }

    /// <summary>
    /// The same property instance as the model's Error, so the view sees load and write failures
    /// directly.
    /// </summary>
    public IProperty<System.Exception> Error { get; private set; }
    public IProperty<string> ErrorFullText { get; private set; }

    public CopySettingsDialogUidata([NotNull] Lifetime lifetime, [NotNull] CopySettingsDialogModel model, [NotNull] string modeName, [NotNull] string modeDescription, [NotNull] IconId bannerIcon)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (model == null)
        throw new ArgumentNullException("model");
      if (modeName == null)
        throw new ArgumentNullException("modeName");
      if (modeDescription == null)
        throw new ArgumentNullException("modeDescription");

      this.Lifetime = lifetime;
      myModel = model;
      this.ModeName = modeName;
      this.ModeDescription = modeDescription;
      this.BannerIcon = bannerIcon;

      HelpRequested = new Signal<string>(lifetime, "HelpRequested");  // Argument is HelpId
      CloseRequested = new SimpleSignal(lifetime, "CloseRequested");  // Argument is TrueForOk/FalseForCancel

      Tree = new SettingsSnapshotTreeUidata(lifetime, model.Tree);

      this.Error = model.Error;

      CommandShowError = new DelegateCommand(() => ExceptionViewer.Show(myModel.Error.Value, "Failed to process settings", true));
      CommandHelp = new DelegateCommand<string>(helpid => this.HelpRequested.Fire(helpid));
      CommandCancel = new DelegateCommand(() => this.CloseRequested.Fire(false));
      // The predicate reads two properties. The subscriptions below raise CanExecuteChanged
      // whenever either one changes, so the button re-evaluates; for example, it turns on once a
      // load ends without error and an item is checked.
      DelegateCommand commandOk = new DelegateCommand(() => this.CloseRequested.Fire(true), () => this.Error.Value == null && this.Tree.IsAnythingChecked.Value);
      this.Error.Change.Advise(lifetime, commandOk.RaiseCanExecuteChanged);
      this.Tree.IsAnythingChecked.Change.Advise(lifetime, commandOk.RaiseCanExecuteChanged);
      CommandOk = commandOk;
    }

    /// <summary>
    /// Hands the target layer to the model and, if the model's Error is non-null when that call
    /// returns, shows it.
    /// </summary>
    public void WriteToLayer(UserFriendlySettingsLayer layerTo)
    {
      myModel.WriteToLayer(layerTo);
      if (myModel.Error.Value != null)
        ExceptionViewer.Show(myModel.Error.Value, "Failed to write to the output layer", false);
    }

    /// <summary>
    /// Same as WriteToLayer, with the output going to the given file path.
    /// </summary>
    public void WriteToFile(FileSystemPath fileTo)
    {
      myModel.WriteToFile(fileTo);
      if (myModel.Error.Value != null)
        ExceptionViewer.Show(myModel.Error.Value, "Failed to write to the output file", false);
    }

    /// <summary>
    /// Adding or removing a handler does nothing, so subscribers are never stored or notified.
    /// </summary>
    event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged { add { } remove { } }
  }
}
