/*
 * Schedules actions to run once after a delay, driven by a single Windows Forms timer shared by
 * all alarm instances; it ticks every 10 ms after Init and stops on Terminate. Each request is
 * tracked under one lock in two places: the owning instance's list, so that instance can cancel
 * everything it added, and a static table mapping the handle to its due time and owner, which the
 * timer scans. A Windows Forms timer raises Tick through the message loop of the thread that
 * created it, so due actions run on that thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

namespace JetBrains.Util
{
  internal abstract class UnguardedAlarm
  {
    /// <summary>
    /// Handles are compared by reference, so scheduling the same Action twice gives two independent
    /// requests that must be cancelled separately.
    /// </summary>
    public class AlarmActionHandle
    {
      readonly Action myAction;
      public AlarmActionHandle(Action request)
      {
        myAction = request;
      }
      public Action Action
      {
        get
        {
          return myAction;
        }
      }
    }
    private readonly List<AlarmActionHandle> myRequests = new List<AlarmActionHandle>();

    static UnguardedAlarm()
    {
      LOCK = new Object();
      ourRequests = new Hashtable();
      ourTimer = new Timer { Interval = 10 };
      ourTimer.Tick += OnTimer;
    }

    /// <summary>
    /// Keeps the owning alarm next to the due time so the timer can also remove a fired handle from
    /// that owner's list.
    /// </summary>
    private class RequestInfo
    {
      private readonly DateTime myExecuteTime;
      private readonly UnguardedAlarm myAlarm;
	    
      public DateTime ExecuteTime
      {
        get {
          return myExecuteTime;
        }
      }

      public UnguardedAlarm Alarm
      {
        get {
          return myAlarm;
        }
      }

      public RequestInfo(DateTime executeTime, UnguardedAlarm alarm)
      {
        myExecuteTime = executeTime;
        myAlarm = alarm;
      }
    }

    private static readonly Hashtable ourRequests;
    private static readonly Timer ourTimer;
    private static readonly Object LOCK;

    public static void Init()
    {
      ourTimer.Start();
    }

    public static void Terminate()
    {
      ourTimer.Stop();
    }

    public AlarmActionHandle AddRequest(Action request, int delay)
    {
      lock (LOCK)
      {
        var actionHandle = new AlarmActionHandle(request);
        myRequests.Add(actionHandle);
        // The due time is the wall clock plus the delay. A request added at time t with delay 500
        // becomes due at t+500 ms and runs on the first tick at or after that.
        ourRequests[actionHandle] = new RequestInfo(DateTime.Now.AddMilliseconds(delay), this);

        return actionHandle;
      }
    }

    public bool CancelRequest(AlarmActionHandle actionHandle)
    {
      lock (LOCK)
      {
        // Reports whether the request was still waiting. A handle that already ran or was
        // cancelled gives false, and both removals then do nothing.
        bool isPending = ourRequests.Contains(actionHandle);
        myRequests.Remove(actionHandle);
        ourRequests.Remove(actionHandle);
        return isPending;
      }
    }

    /// <summary>
    /// Clears all requests
    /// </summary>
    /// <returns>Number of cancelled requests</returns>
    public int CancelAllRequests()
    {
      lock (LOCK)
      {
        foreach (AlarmActionHandle actionHandle in myRequests)
        {
          ourRequests.Remove(actionHandle);
        }

        // Counts only requests still pending, because the timer removes each fired handle from
        // this list.
        int count = myRequests.Count;
        myRequests.Clear();
        return count;
      }
    }

    private static void OnTimer(object sender, EventArgs e)
    {
      if (ourRequests.Count == 0) return;

      try
      {
        ArrayList pending = null;
        lock (LOCK)
        {
          var now = DateTime.Now;
          // Due handles are only collected here and run after the lock is released. Hashtable
          // order is unspecified, so several due actions run in no set order.
          foreach (AlarmActionHandle key in ourRequests.Keys)
          {
            if (((RequestInfo)ourRequests[key]).ExecuteTime <= now)
            {
              if (pending == null) pending = new ArrayList();
              pending.Add(key);
            }
          }
        }
        if (pending == null) return;

        foreach (AlarmActionHandle actionHandle in pending)
        {
          bool found;
          lock (LOCK)
          {
            // Rechecked per handle because an earlier action in this batch, or another thread, may
            // have cancelled it since the scan.
            found = ourRequests.Contains(actionHandle);
            if (found)
            {
              var requestInfo = (RequestInfo)ourRequests[actionHandle];
              requestInfo.Alarm.myRequests.Remove(actionHandle);
              ourRequests.Remove(actionHandle);
            }
          }
          if (found)
          {
            try
            {
              // Runs outside the lock so other threads can add or cancel requests meanwhile. An
              // exception is logged and the remaining due actions still run.
              actionHandle.Action();
            }
            catch (Exception ex)
            {
              Logger.LogException("An exception has occurred during request execution", ex);
            }
          }
        }
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }
  }
}
