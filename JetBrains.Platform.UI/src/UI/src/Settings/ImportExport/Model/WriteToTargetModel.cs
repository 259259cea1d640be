/*
 * Writes the data loaded by a SourceDataFilterModel into the target selected in a
 * SettingsSourceModel. BeginSaveTarget clears WriteSession and Error, starts a new session
 * lifetime and queues the write one second later on it, so a repeated call replaces a pending one.
 * The queued work reads the source's LoadedFromSource when it runs, not when it was queued, and
 * reports a missing load or mount as an exception instead of writing. Success sets WriteSession,
 * and every recorded or thrown exception is folded into Error.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Settings.Storage;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.UI.src.Settings.ImportExport.Model
{
  public class WriteToTargetModel
  {
    /// <summary>
    /// Each Next ends the previous write session and cancels a write still waiting in the queue.
    /// </summary>
    [NotNull] private readonly SequentialLifetimes mySequenceWriteSessions;

    public readonly Property<Exception> Error;

    [NotNull] public readonly IProperty<WriteSessionData> WriteSession;

    [NotNull] private readonly SourceDataFilterModel mySource;

    [NotNull] private readonly SettingsSourceModel myTarget;

    [NotNull] private readonly IThreading myThreading;

    public WriteToTargetModel(
      [NotNull] Lifetime lifetime,
      [NotNull] SourceDataFilterModel source,
      [NotNull] SettingsSourceModel target,
      [NotNull] IThreading threading)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (source == null) throw new ArgumentNullException("source");
      if (target == null) throw new ArgumentNullException("target");
      if (threading == null) throw new ArgumentNullException("threading");

      mySource = source;
      myTarget = target;
      myThreading = threading;
      mySequenceWriteSessions = new SequentialLifetimes(lifetime);
      Error = new Property<Exception>(lifetime, "Error");
      WriteSession = new Property<WriteSessionData>(lifetime, "WriteSession");
    }

    public void BeginSaveTarget()
    {
      WriteSession.Value = null;
      Error.Value = null;

      mySequenceWriteSessions.Next(
        lifetime =>
          myThreading.QueueAt(lifetime, "RecalculateSourceData", TimeSpan.FromSeconds(1),
            () =>
            {
              var logger =
                new RecordingLogger(RecordingLogger.LogOrThrowExceptions.Log,
                  RecordingLogger.RecordOrPassMessages.Pass,
                  Logger.Interface,
                  null,
                  new[] { typeof(OuterWorldExorigin) });
              try
              {
                // If the preview load has not finished, nothing is written and the failure
                // surfaces through Error.
                var loadedSource = mySource.LoadedFromSource.Value;
                if (loadedSource == null)
                {
                  logger.LogOuterDataException(
                    new InvalidOperationException("The data was not loaded from the source."));
                }
                else
                {
                  var mountPointFromSource = loadedSource.Mount;
                  if (mountPointFromSource == null)
                  {
                    logger.LogOuterDataException(
                      new InvalidOperationException("The data loaded from source is not yet complete."));
                  }
                  else
                  {
                    // WriteSession is set only after this returns without throwing; a failure
                    // leaves it null.
                    myTarget.WriteToSelectedSource(mountPointFromSource, logger);
                    WriteSession.Value = new WriteSessionData(lifetime);
                  }
                }
              }
              catch (Exception ex)
              {
                // The thrown exception is recorded alongside any reported ones and reaches Error
                // below.
                logger.LogAlgorithmError(ex);
                WriteSession.Value = null;
              }

              // Null when nothing was recorded, so Error stays null on success.
              var exceptions = logger.CopyExceptionsAndClearCompound();
              if (exceptions != null)
              {
                Error.Value = new Exception(exceptions.Exceptions.First().Message, exceptions);
              }
            }));
    }

    public class WriteSessionData
    {
      public WriteSessionData(Lifetime lifetime)
      {
      }
    }
  }
}
