/*
 * Shows the state of reported exceptions as an icon in the status bar. The indicator is created
 * lazily on the UI dispatcher the first time an unsubmitted, unmuted exception is added. A state
 * field and a text field are shared by all methods: callers move the indicator through new, read,
 * submitting and submitted states, and each change swaps which of five bitmaps is displayed, or
 * clears it to hide the icon. Blinking runs as a recurring task that alternates two bitmaps and
 * then calls StopBlinking, which picks the resting bitmap from the current state. The tooltip
 * shows the same text field.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application.ExceptionReport;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.Icons;
using JetBrains.UI.Resources;
using JetBrains.UI.RichText;
using JetBrains.UI.StatusBar;
using JetBrains.UI.Tooltips;
using JetBrains.Util;
using JetBrains.CommonControls;

namespace JetBrains.UI.Application.ExceptionReport
{
  public class ExceptionStatusBarIndicator : ITooltipProvider
  {
    /// <summary>
    /// Null until CreateStatusBarIndicator succeeds. The public methods check it before touching
    /// the indicator, so calls made before the first qualifying exception only update state and
    /// text.
    /// </summary>
    [CanBeNull] private JetStatusBarIndicator myStatusBarIndicator;
    /// <summary>
    /// Current display state. It is set to NoExceptions at the end of the constructor and then
    /// changed by the dispatcher callback and the public setters.
    /// </summary>
    private StatusBarIndicatorState myStatusBarIndicatorState;
    private string myStatusBarIndicatorText;
    private readonly ExceptionManager myExceptionManager;
    private readonly Lifetime myLifetime;
    private readonly IThreading myInvocator;
    /// <summary>
    /// Handle of the recurring blink task. It is non-null only while blinking, which is how
    /// BlinkIndicator avoids starting a second task.
    /// </summary>
    private IDisposable myBlinker;
    private readonly Action myStatusBarIndicatorClickAction;
    /// <summary>
    /// These bitmaps are built once, when the indicator is created, and tied to its lifetime. The
    /// indicator displays one of them at a time, or null when hidden.
    /// </summary>
    private BitmapWindowlessControl myOnBitmap;
    private BitmapWindowlessControl myOffBitmap;
    private BitmapWindowlessControl myReadBitmap;
    private BitmapWindowlessControl myProgressBitmap;
    private BitmapWindowlessControl mySubmittedBitmap;
    private readonly IThemedIconManager myIcons;

    public ExceptionStatusBarIndicator(Lifetime lifetime,
      [NotNull] ExceptionManager exceptionManager, [NotNull] IStatusBar statusBar, [NotNull] IThreading invocator,
      [NotNull] SubmitToTrackerExceptionReportService repservice, [NotNull] Action statusBarIndicatorClickAction,
      [NotNull] IThemedIconManager uiIconsComponent)
    {
      myLifetime = lifetime;
      myExceptionManager = exceptionManager;
      myInvocator = invocator;
      myStatusBarIndicatorClickAction = statusBarIndicatorClickAction;
      myIcons = uiIconsComponent;

      // Cancels a running blink when the lifetime ends, so the recurring task stops touching the
      // indicator.
      myLifetime.AddAction(delegate
      {
        if (myBlinker == null) return;

        myBlinker.Dispose();
        myBlinker = null;
      });

      exceptionManager.Exceptions.AddRemove.Advise_NoAcknowledgement(lifetime, args =>
      {
        // Removals are ignored here; only added exceptions can create or refresh the indicator.
        if (!args.IsAdding) return;

        var exceptionStatus = args.Value.StatusProperty.Value;

        // Submitted, submitted-muted and muted exceptions leave the indicator untouched.
        if (exceptionStatus != ExceptionDataStatus.Submited && exceptionStatus != ExceptionDataStatus.SubmittedMuted &&
            exceptionStatus != ExceptionDataStatus.Muted)
        {
          // The status is read before the work is posted to the dispatcher, so the posted work
          // sees the status the exception had when it was added.
          invocator.Dispatcher.BeginInvoke(lifetime, "UpdateStatusBarIndicator", () =>
          {
            // The indicator is created on the first qualifying exception. If creation fails, the
            // exception goes to the report service's RequireAction instead of being shown.
            if (myStatusBarIndicator == null && !CreateStatusBarIndicator(myLifetime, statusBar))
            {
              repservice.RequireAction(args.Value);
              return;
            }

            // While a submission runs, the indicator keeps its submission state and text.
            if (myStatusBarIndicatorState == StatusBarIndicatorState.AutomaticSubmissionInProgress ||
                myStatusBarIndicatorState == StatusBarIndicatorState.UserSubmissionInProgress) return;

            // Only a freshly created exception switches the state to NewException. Other statuses
            // keep the current state but still refresh the text.
            if (exceptionStatus == ExceptionDataStatus.Created)
              myStatusBarIndicatorState = StatusBarIndicatorState.NewException;

            myStatusBarIndicatorText = myExceptionManager.PendingCountProperty.Times("pending exception") + ". Click here to submit.";
          });
        }
      });

      myStatusBarIndicatorState = StatusBarIndicatorState.NoExceptions;
      myStatusBarIndicatorText = string.Empty;
    }

    #region ITooltipProvider Members

    public ITooltipInfo GetTooltip(Lifetime lifetime, Point point)
    {
      if (myStatusBarIndicator == null)
      {
        return null;
      }

      // The hit area runs from the origin to the control's right and bottom edges, so a point over
      // the icon or its left and top margin gets the tooltip. A point outside gets null.
      var actualbounds = ((BitmapWindowlessControl)myStatusBarIndicator.WindowlessControl.Value).Bounds;
      var tooltipbounds = new Rectangle(0, 0, actualbounds.Right, actualbounds.Bottom);

      return tooltipbounds.Contains(point)
        ? new TooltipInfo(myStatusBarIndicatorText, tooltipbounds)
        : null;
    }

    #endregion

    /// <summary>
    /// Automatic submissions show the hourglass bitmap, while user submissions hide the icon. With
    /// no indicator, the state is left as it is and only the text changes.
    /// </summary>
    public void SetSubmissionInProgressState(int exceptionsBeingSubmittedCount, bool automatic)
    {
      if (null != myStatusBarIndicator && automatic != false)
      {
        myStatusBarIndicator.WindowlessControl.Value = myProgressBitmap;
        myStatusBarIndicatorState = StatusBarIndicatorState.AutomaticSubmissionInProgress;
      }
      else if (null != myStatusBarIndicator)
      {
        myStatusBarIndicatorState = StatusBarIndicatorState.UserSubmissionInProgress;
        HideIndicator();
      }

      myStatusBarIndicatorText = string.Format("Submitting {0} exceptions", exceptionsBeingSubmittedCount);
    }

    /// <summary>
    /// State and text are set even when there is no indicator; the success bitmap is applied only
    /// if an indicator exists.
    /// </summary>
    public void SetSubmissionSuccessfulState(int submittedExceptionsCount)
    {
      myStatusBarIndicatorState = StatusBarIndicatorState.ExceptionsSubmitted;
      myStatusBarIndicatorText = string.Format("Submitted {0} exceptions", submittedExceptionsCount);

      if (myStatusBarIndicator != null)
        myStatusBarIndicator.WindowlessControl.Value = mySubmittedBitmap;
    }

    /// <summary>
    /// After cancelling any blink, the resting bitmap follows the state. NewException shows the on
    /// bitmap only while exceptions are pending. States with no matching case, such as NoExceptions
    /// or UserSubmissionInProgress, get null, which hides the icon.
    /// </summary>
    public void StopBlinking()
    {
      if (myStatusBarIndicator == null) return;
      if (myBlinker != null)
      {
        myBlinker.Dispose();
        myBlinker = null;
      }

      BitmapWindowlessControl bitmap = null;
      if (myExceptionManager.PendingCountProperty > 0 && myStatusBarIndicatorState == StatusBarIndicatorState.NewException)
        bitmap = myOnBitmap;
      else if (myStatusBarIndicatorState == StatusBarIndicatorState.ReadException)
        bitmap = myReadBitmap;
      else if (myStatusBarIndicatorState == StatusBarIndicatorState.AutomaticSubmissionInProgress)
        bitmap = myProgressBitmap;
      else if (myStatusBarIndicatorState == StatusBarIndicatorState.ExceptionsSubmitted)
        bitmap = mySubmittedBitmap;

      myStatusBarIndicator.WindowlessControl.Value = bitmap;
    }

    /// <summary>
    /// Once the browser is shown, only the success icon is hidden; other states stay visible.
    /// </summary>
    public void OnExceptionBrowserShown()
    {
      if (myStatusBarIndicatorState == StatusBarIndicatorState.ExceptionsSubmitted)
        HideIndicator();
    }

    /// <summary>
    /// Checks run in priority order. A user submission hides the icon, and so does a pending count
    /// of zero unless the state is ExceptionsSubmitted. With zero pending after a submission,
    /// hideIndicator decides whether the success icon is hidden. Otherwise a running submission
    /// wins over unread exceptions, and unread exceptions win over read ones. Each branch sets
    /// state, bitmap and text together.
    /// </summary>
    public void UpdateIndicatorState(bool hideIndicator = false)
    {
      if (myStatusBarIndicatorState == StatusBarIndicatorState.UserSubmissionInProgress)
      {
        HideIndicator();
        return;
      }

      if (myExceptionManager.PendingCountProperty == 0 && myStatusBarIndicatorState != StatusBarIndicatorState.ExceptionsSubmitted)
      {
        HideIndicator();
        return;
      }
      if (myExceptionManager.PendingCountProperty == 0)
      {
        if (hideIndicator && myStatusBarIndicatorState != StatusBarIndicatorState.AutomaticSubmissionInProgress && myStatusBarIndicatorState != StatusBarIndicatorState.UserSubmissionInProgress)
        {
          HideIndicator();
          return;
        }
      }

      if (myExceptionManager.SubmitInProgressCountProperty > 0 && myStatusBarIndicatorState != StatusBarIndicatorState.UserSubmissionInProgress && myStatusBarIndicator != null)
      {
        StopBlinking();
        myStatusBarIndicatorState = StatusBarIndicatorState.AutomaticSubmissionInProgress;
        myStatusBarIndicator.WindowlessControl.Value = myProgressBitmap;
        myStatusBarIndicatorText = string.Format("Submitting {0} exceptions", myExceptionManager.SubmitInProgressCountProperty);
      }
      else if (myExceptionManager.UnreadCountProperty > 0 && myStatusBarIndicator != null && myStatusBarIndicatorState != StatusBarIndicatorState.AutomaticSubmissionInProgress && myStatusBarIndicatorState != StatusBarIndicatorState.UserSubmissionInProgress)
      {
        // Unread exceptions switch to the on bitmap without cancelling a running blink.
        myStatusBarIndicatorState = StatusBarIndicatorState.NewException;
        myStatusBarIndicator.WindowlessControl.Value = myOnBitmap;
        myStatusBarIndicatorText = myExceptionManager.PendingCountProperty.Times("pending exception") + ". Click here to submit.";
      }
      else if (myExceptionManager.ReadCountProperty > 0 && myStatusBarIndicator != null && myStatusBarIndicatorState != StatusBarIndicatorState.AutomaticSubmissionInProgress && myStatusBarIndicatorState != StatusBarIndicatorState.UserSubmissionInProgress)
      {
        StopBlinking();
        myStatusBarIndicatorState = StatusBarIndicatorState.ReadException;
        myStatusBarIndicator.WindowlessControl.Value = myReadBitmap;
        myStatusBarIndicatorText = myExceptionManager.PendingCountProperty.Times("pending exception") + ". Click here to submit.";
      }
    }

    /// <summary>
    /// Clears the displayed bitmap but keeps state and text, so a later UpdateIndicatorState or
    /// StopBlinking can show the icon again.
    /// </summary>
    public void HideIndicator()
    {
      if (myStatusBarIndicator == null) return;

      if (myBlinker != null)
      {
        myBlinker.Dispose();
        myBlinker = null;
      }
      myStatusBarIndicator.WindowlessControl.Value = null;
    }

    /// <summary>
    /// Blinking is skipped during an automatic submission so that it does not replace the
    /// hourglass.
    /// </summary>
    public void BlinkIndicatorIfNecessary()
    {
      if (myStatusBarIndicatorState != StatusBarIndicatorState.AutomaticSubmissionInProgress)
        BlinkIndicator();
    }

    private void BlinkIndicator()
    {
      if (myBlinker != null || myStatusBarIndicator == null) return;

      // Ten ticks run at 500 ms each. Even counts show the off bitmap and odd counts the on
      // bitmap, so counts 10, 9, …, 1 give off, on, …, on over about five seconds. The tick at
      // zero calls StopBlinking to settle on the state's bitmap.
      var count = 10;
      myBlinker = myInvocator.QueueRecurring("Exception status bar icon blinking", TimeSpan.FromMilliseconds(500), () =>
      {
        // Ignores ticks that arrive after HideIndicator or StopBlinking has cleared the blinker.
        if (myStatusBarIndicator == null || myBlinker == null) return;

        if (count == 0)
        {
          StopBlinking();
          return;
        }

        if (count > 0)
          myStatusBarIndicator.WindowlessControl.Value = count % 2 == 0 ? myOffBitmap : myOnBitmap;

        count--;
      });
    }

    /// <summary>
    /// Builds the indicator, subscribes the click action and creates the five bitmaps for the given
    /// lifetime. It starts with the read bitmap and registers the indicator with the status bar.
    /// Any exception is logged and returned as false, so the caller can fall back to the report
    /// service.
    /// </summary>
    private bool CreateStatusBarIndicator(Lifetime lifetime, IStatusBar statusBar)
    {
      try
      {
        myStatusBarIndicator = new JetStatusBarIndicator { TooltipProvider = this };

        myStatusBarIndicator.Click.Advise(lifetime, myStatusBarIndicatorClickAction);

        myOnBitmap = new BitmapWindowlessControl(lifetime, myIcons.GetIcon<CommonThemedIcons.ErrorOn>());
        myOffBitmap = new BitmapWindowlessControl(lifetime, myIcons.GetIcon<CommonThemedIcons.ErrorOff>());
        myReadBitmap = new BitmapWindowlessControl(lifetime, myIcons.GetIcon<CommonThemedIcons.ErrorRead>());
        myProgressBitmap = new BitmapWindowlessControl(lifetime, myIcons.GetIcon<CommonThemedIcons.Hourglass>());
        mySubmittedBitmap = new BitmapWindowlessControl(lifetime, myIcons.GetIcon<CommonThemedIcons.Success>());

        myStatusBarIndicator.WindowlessControl.Value = myReadBitmap;

        statusBar.Indicators.Add(lifetime, myStatusBarIndicator);
        return true;
      }
      catch (Exception ex)
      {
        Logger.LogExceptionSilently(ex);
        return false;
      }
    }
  }
}
