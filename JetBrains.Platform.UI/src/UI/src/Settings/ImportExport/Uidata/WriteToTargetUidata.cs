/*
 * Presents a write-to-target model to the view as three state flags, pass-through session and
 * error properties, and a signal that starts saving. All three flags are recomputed from the
 * model's Error and WriteSession together, so they always reflect the same pair of values.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.src.Settings.ImportExport.Model;
using JetBrains.UI.Wpf;

namespace JetBrains.UI.src.Settings.ImportExport.Uidata
{
  public class WriteToTargetUidata : IAutomation, INotifyPropertyChanged
  {
    private readonly WriteToTargetModel myModel;
    private readonly IProperty<bool> myIsStateBusy;
    private readonly IProperty<bool> myIsStateReady;
    private readonly IProperty<bool> myIsStateError;

    public readonly ISimpleSignal WriteNow;


    public WriteToTargetUidata([NotNull] Lifetime lifetime, [NotNull] WriteToTargetModel model)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (model == null)
        throw new ArgumentNullException("model");

      myModel = model;
      WriteNow = new SimpleSignal(lifetime, "Recalculate");

      myIsStateBusy = new Property<bool>(lifetime, "IsStateBusy");
      myIsStateError = new Property<bool>(lifetime, "IsStateError");
      myIsStateReady = new Property<bool>(lifetime, "IsStateReady");
      // Busy when there is neither an error nor a session. Error whenever an exception is set,
      // even if a session also exists. Ready only when there is a session and no error. At most
      // one flag is true at a time.
      PropertyBinding.Create2(lifetime, model.Error, model.WriteSession, myIsStateBusy,
        (exception, data) => exception == null && data == null);
      PropertyBinding.Create2(lifetime, model.Error, model.WriteSession, myIsStateError,
        (exception, data) => exception != null);
      PropertyBinding.Create2(lifetime, model.Error, model.WriteSession, myIsStateReady,
        (exception, data) => exception == null && data != null);

      // Each time WriteNow fires, it calls the model's BeginSaveTarget.
      WriteNow.Advise(lifetime, model.BeginSaveTarget);
    }



    public IProperty<bool> IsStateBusy { get { return myIsStateBusy; } }
    public IProperty<bool> IsStateError { get { return myIsStateError; } }
    public IProperty<bool> IsStateReady { get { return myIsStateReady; } }



    public IProperty<WriteToTargetModel.WriteSessionData> WriteSession { [DebuggerStepThrough] get { return myModel.WriteSession; } }

    public Property<Exception> Error { [DebuggerStepThrough] get { return myModel.Error; } }



    /// <summary>
    /// Handlers are discarded, so this event never fires; the view observes the IProperty members
    /// instead.
    /// </summary>
    event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
    {
      add { }
      remove { }
    }
  }
}
