/*
 * Presents the preview step's state to the view: Recalculate is wired to
 * SourceDataFilterModel.BeginLoadSource, and busy, error and ready flags are derived from the
 * model's Error and LoadedFromSource for direct binding. It also keeps a filtering mode in sync
 * with an integer index for a selector, and passes the action bar manager through.
 */
using System;
using System.ComponentModel;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using static JetBrains.ReSharper.VSI.Misc.SettingsSchemaView;
using static JetBrains.ReSharper.VSI.Misc.StorageView;
using JetBrains.UI.src.Settings.ImportExport.Model;
using JetBrains.UI.Wpf;

namespace JetBrains.UI.src.Settings.ImportExport.Uidata
{
  public class SourceDataFilterUidata : IAutomation, INotifyPropertyChanged
  {
    /// <summary>
    /// Raised by the wizard when the Preview page is entered; each raise starts a new source load.
    /// </summary>
    public readonly ISimpleSignal Recalculate;

    [NotNull] readonly SourceDataFilterModel myModel;

    [NotNull] private readonly IProperty<FilteringModes> myFilteringMode;

    [NotNull] private readonly IProperty<int> myFilteringModeIndex;

    [NotNull] private readonly IProperty<bool> myIsStateBusy;

    [NotNull] private readonly IProperty<bool> myIsStateReady;

    [NotNull] private readonly IProperty<bool> myIsStateError;

    private readonly IActionBarManager myActionBarManager;

    // ReSharper disable UnusedMember.Local
    public enum FilteringModes
    {
      Storage,
      Store
    }

    // ReSharper restore UnusedMember.Local

    [NotNull]
    public IProperty<bool> IsStateBusy
    {
      get { return myIsStateBusy; }
    }

    [NotNull]
    public IProperty<bool> IsStateError
    {
      get { return myIsStateError; }
    }

    [NotNull]
    public IProperty<bool> IsStateReady
    {
      get { return myIsStateReady; }
    }

    public IProperty<Exception> Error
    {
      get { return myModel.Error; }
    }

    public IProperty<SourceDataFilterModel.LoadedFromSourceData> LoadedFromSource
    {
      get { return myModel.LoadedFromSource; }
    }

    public SourceDataFilterUidata(
      [NotNull] Lifetime lifetime,
      [NotNull] SourceDataFilterModel model,
      IActionBarManager actionBarManager)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (model == null) throw new ArgumentNullException("model");

      myModel = model;
      myActionBarManager = actionBarManager;

      Recalculate = new SimpleSignal(lifetime, "Recalculate");

      myIsStateBusy = new Property<bool>(lifetime, "IsStateBusy");
      myIsStateError = new Property<bool>(lifetime, "IsStateError");
      myIsStateReady = new Property<bool>(lifetime, "IsStateReady");
      // Busy while both are null, which is the state right after BeginLoadSource resets them.
      PropertyBinding.Create2(lifetime,
        myModel.Error,
        myModel.LoadedFromSource,
        myIsStateBusy,
        (exception, data) => exception == null && data == null);
      
      // Error takes precedence: a load that recorded an exception but still produced data shows as
      // error, not ready.
      PropertyBinding.Create2(lifetime,
        myModel.Error,
        myModel.LoadedFromSource,
        myIsStateError,
        (exception, data) => exception != null);

      // Ready only with data and no error; for example, data set and Error null gives busy false,
      // error false, ready true.
      PropertyBinding.Create2(lifetime,
        myModel.Error,
        myModel.LoadedFromSource,
        myIsStateReady,
        (exception, data) => exception == null && data != null);

      myFilteringMode = new Property<FilteringModes>(lifetime, "FilteringMode");
      myFilteringModeIndex = new Property<int>(lifetime, "FilteringModeIndex");
      // Converts through the enum's underlying values, so Storage maps to 0 and Store to 1 in
      // either direction.
      PropertyBinding.CreateBidirectional(lifetime,
        myFilteringMode, myFilteringModeIndex,
        m => (int) m,
        n => (FilteringModes) n);

      // A raise while a load is still queued supersedes it, because the model starts a new session
      // lifetime.
      Recalculate.Advise(lifetime, myModel.BeginLoadSource);
    }

    [NotNull]
    public IProperty<int> FilteringModeIndex
    {
      get { return myFilteringModeIndex; }
    }

    public IActionBarManager ActionBarManager
    {
      get { return myActionBarManager; }
    }

    /// <summary>
    /// Accessors are empty, so subscribers are never called.
    /// </summary>
    event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
    {
      add { }
      remove { }
    }
  }
}
