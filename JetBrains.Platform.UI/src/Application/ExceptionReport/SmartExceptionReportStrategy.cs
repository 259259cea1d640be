/*
 * Decides how each reported exception reaches an exception report service. Exceptions that are
 * already submitted or being submitted, or whose hash was muted earlier, are only logged. Other
 * exceptions are shown, either as a required action or as a notification, depending on an
 * application-wide setting. For each shown exception, a subscription on its status waits for
 * muting or submission; muting records the hash so that later exceptions with that hash are only
 * logged.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using JetBrains.Annotations;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Store.Implementation;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.UI;
using JetBrains.Util;

namespace JetBrains.Application.ExceptionReport
{
  public class SmartExceptionReportStrategy : IExceptionReportStrategy
  {
    private readonly ISettingsStore mySettingsStore;

    /// <summary>
    /// Hashes of muted exceptions, kept only in memory for the life of this strategy and never
    /// cleared.
    /// </summary>
    private readonly JetHashSet<string> myIgnoredExceptions = new JetHashSet<string>();

    public SmartExceptionReportStrategy(ISettingsStore settingsStore)
    {
      mySettingsStore = settingsStore;
    }
    #region IExceptionReportStrategy Members

    public void Process(ExceptionData exceptionData, IExceptionReportService service, ITaskExecutor taskExecutor)
    {
      // skip ignored exceptions
      if (myIgnoredExceptions.Contains(exceptionData.Hash)
        || exceptionData.StatusProperty.Value == ExceptionDataStatus.Submited
        || exceptionData.StatusProperty.Value == ExceptionDataStatus.SubmittedMuted
        || exceptionData.StatusProperty.Value == ExceptionDataStatus.SubmissionInProgress)
      {
        service.Log(exceptionData);
      } else
      {
        // Declared before the subscription so the handler can unsubscribe itself. The handler
        // reads the captured variable, which holds the subscription once Advise returns; the null
        // check covers any call that comes before that.
        IDisposable disposable = null;
        disposable = exceptionData.StatusProperty.Change.Advise_NoAcknowledgement(o =>
                                                                              {
                                                                                if (o.New == ExceptionDataStatus.Muted)
                                                                                {
                                                                                  myIgnoredExceptions.Add(exceptionData.Hash);
                                                                                  if (disposable != null)
                                                                                    disposable.Dispose();
                                                                                }
                                                                                else if (o.New == ExceptionDataStatus.Submited)
                                                                                {
                                                                                  if (disposable != null)
                                                                                    disposable.Dispose();
                                                                                }
                                                                              });

        // Read on every call, so a changed setting applies to the next exception.
        bool alwaysShowExceptionReporterDialog = mySettingsStore.BindToContextTransient(ContextRange.ApplicationWide).
          GetValue((UserInterfaceSettings s) => s.AlwaysShowExceptionReporterDialog);

        if (alwaysShowExceptionReporterDialog)
          service.RequireAction(exceptionData);
        else
          service.Notify(exceptionData);
      }
        
    }

    #endregion
  }
}
