/*
 * Wraps a captured exception, or a record restored from persisted data, in observable properties.
 * These hold its occurrence count, the time it was last seen, its status and the latest server
 * response, and Changed is raised when any of them changes. Both constructors wire the same flows:
 * a new count stamps the current time, and a failed server response during a submission resets the
 * status to Created. Each instance links to the one created before it, forming a process-wide
 * chain. UpdateWith refreshes an existing record from persisted data, and
 * ToPersistableExceptionData snapshots it back.
 */
using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application.ExceptionReport
{
  public class ExceptionData : PersistableExceptionData
  {
    /// <summary>
    /// Most recently constructed instance. Each constructor stores it in PreviousException and then
    /// replaces it with itself, so the chain runs from newest to oldest.
    /// </summary>
    [CanBeNull] private static ExceptionData ourLastException;

    [NotNull] public readonly IProperty<DateTime> WhenLastHappenedProperty;
    [NotNull] public readonly IProperty<int> NumberOfTimesHappenedProperty;
    [NotNull] public readonly IProperty<ExceptionDataStatus> StatusProperty;
    [NotNull] public readonly IProperty<ExceptionSubmissionResult> ServerActionProperty;
    [NotNull] public readonly ISimpleSignal Changed;

    private Exception myException;

    public ExceptionData(Lifetime lifetime, [NotNull] Exception exception, [CanBeNull] Version productVersion = null, DateTime? whenHappened = null)
      : base(exception, productVersion, whenHappened)
    {
      ServerActionProperty = new Property<ExceptionSubmissionResult>(lifetime, "ServerAction");

      StatusProperty = new Property<ExceptionDataStatus>(lifetime, "Status", ExceptionDataStatus.Created);

      NumberOfTimesHappenedProperty = new Property<int>(lifetime, "JetBrains.Application.ExceptionReport.ExceptionData.NumberOfTimesHappened", 1);
      WhenLastHappenedProperty = new Property<DateTime>(lifetime, "JetBrains.Application.ExceptionReport.ExceptionData.WhenLastHappenedProperty", DateTime.Now);

      Changed = new SimpleSignal(lifetime, "Changed");

      Exception = exception;

      // Every change of the count writes DateTime.Now into WhenLastHappenedProperty. The given
      // whenHappened is assigned afterwards, so it is the value in place when construction ends.
      NumberOfTimesHappenedProperty.FlowInto(lifetime, WhenLastHappenedProperty, i => DateTime.Now);
      WhenLastHappenedProperty.Value = whenHappened ?? DateTime.Now;

      // Changes to any of the four state properties are forwarded to Changed, so a listener needs
      // only that one signal.
      WhenLastHappenedProperty.Change.FlowInto(lifetime, Changed);
      NumberOfTimesHappenedProperty.Change.FlowInto(lifetime, Changed);
      StatusProperty.Change.FlowInto(lifetime, Changed);
      ServerActionProperty.Change.FlowInto(lifetime, Changed);

      // Example: the status is SubmissionInProgress and the server returns a ConnectionProblem
      // result, so the status goes back to Created. A Success result or a null value leaves the
      // status alone.
      ServerActionProperty.Change.Advise(lifetime, args =>
      {
        if (args.HasNew && args.New != null && args.New.Status != ExceptionSubmissionStatus.Success &&
            StatusProperty.Value == ExceptionDataStatus.SubmissionInProgress)
        {
          StatusProperty.Value = ExceptionDataStatus.Created;
        }
      });

      PreviousException = ourLastException;
      ourLastException = this;
    }

    public ExceptionData(Lifetime lifetime, [NotNull] PersistableExceptionData persistableExceptionData)
      : base(persistableExceptionData.ProductVersion, persistableExceptionData.WhenLastHappened)
    {
      ServerActionProperty = new Property<ExceptionSubmissionResult>("ServerAction");

      StatusProperty = new Property<ExceptionDataStatus>("Status", ExceptionDataStatus.Created);

      NumberOfTimesHappenedProperty = new Property<int>("JetBrains.Application.ExceptionReport.ExceptionData.NumberOfTimesHappened", 1);
      WhenLastHappenedProperty = new Property<DateTime>("JetBrains.Application.ExceptionReport.ExceptionData.WhenLastHappenedProperty", DateTime.Now);

      Changed = new SimpleSignal("Changed");

      PersistedFileName = persistableExceptionData.PersistedFileName;

      // The persisted count is assigned before the count-to-time flow exists, and the persisted
      // time after it. Restoring therefore leaves the stored time in place rather than the current
      // one.
      NumberOfTimesHappenedProperty.Value = persistableExceptionData.NumberOfTimesHappened;
      NumberOfTimesHappenedProperty.FlowInto(lifetime, WhenLastHappenedProperty, i => DateTime.Now);

      WhenLastHappenedProperty.Value = persistableExceptionData.WhenLastHappened;

      StatusProperty.Value = ExceptionDataStatus.FromString(persistableExceptionData.Status);
      ServerActionProperty.Value = persistableExceptionData.ServerAction;

      WhenLastHappenedProperty.Change.FlowInto(lifetime, Changed);
      NumberOfTimesHappenedProperty.Change.FlowInto(lifetime, Changed);
      StatusProperty.Change.FlowInto(lifetime, Changed);
      ServerActionProperty.Change.FlowInto(lifetime, Changed);

      ServerActionProperty.Change.Advise(lifetime, args =>
      {
        if (args.HasNew && args.New != null && args.New.Status != ExceptionSubmissionStatus.Success &&
            StatusProperty.Value == ExceptionDataStatus.SubmissionInProgress)
        {
          StatusProperty.Value = ExceptionDataStatus.Created;
        }
      });

      // Copies the rendered exception, message, summary, type, data and hash, since this
      // constructor has no Exception to rebuild them from.
      UpdateFields(persistableExceptionData);

      PreviousException = ourLastException;
      ourLastException = this;
    }

    /// <summary>
    /// RenderedException must be non-null here because Message is read from it.
    /// </summary>
    private void UpdateFields(PersistableExceptionData persistableExceptionData)
    {
      RenderedException = persistableExceptionData.RenderedException;
      Message = RenderedException.Message;
      Summary = persistableExceptionData.Summary;
      ExceptionType = persistableExceptionData.ExceptionType;
      Data = persistableExceptionData.Data;
      myHash = persistableExceptionData.Hash;
    }

    /// <summary>
    /// The count is set before the time, so the current time that the count flow writes is then
    /// replaced by the persisted time.
    /// </summary>
    public void UpdateWith(PersistableExceptionData persistableExceptionData)
    {
      NumberOfTimesHappenedProperty.Value = persistableExceptionData.NumberOfTimesHappened;
      WhenLastHappenedProperty.Value = persistableExceptionData.WhenLastHappened;
      StatusProperty.Value = ExceptionDataStatus.FromString(persistableExceptionData.Status);
      ServerActionProperty.Value = persistableExceptionData.ServerAction;

      UpdateFields(persistableExceptionData);
    }

    [CanBeNull]
    public ExceptionData PreviousException { get; set; }

    [CanBeNull]
    public Exception Exception
    {
      get { return myException; }
      set
      {
        myException = value;

        // A null exception is stored, but the rendered fields from earlier stay as they were.
        if (myException == null)
        {
          return;
        }

        RenderedException = ExceptionRenderer.RenderException(myException);
        Data = myException.Data;

        UpdateFields(this);
      }
    }

    public PersistableExceptionData ToPersistableExceptionData()
    {
      return new PersistableExceptionData(this);
    }
  }
}
