/*
 * Forwards queued NUnit events to a listener on its own thread, which the constructor starts. The
 * thread drains the queue while holding its lock and waits on the queue's monitor between batches.
 * Dispose sets the stop flag, pulses the monitor and joins the thread. The loop keeps draining
 * until the queue is empty, so events queued before disposal are still delivered.
 */
using System;
using System.Threading;
using NUnit.Core;

namespace JetBrains.SyneLio.NUnitLauncher
{
  public class MyEventPump : IDisposable
  {
    private readonly EventListener eventListener;
    private readonly EventQueue events;
    private readonly Thread pumpThread;

    private volatile bool stopping;

    public MyEventPump(EventListener eventListener, EventQueue events)
    {
      this.eventListener = eventListener;
      this.events = events;

      pumpThread = new Thread(new ThreadStart(PumpThreadProc));
      pumpThread.Name = "EventPumpThread";
      pumpThread.Start();
    }

    public void Dispose()
    {
      lock (events)
      {
        stopping = true;
        Monitor.Pulse(events);
      }

      pumpThread.Join();
    }

    private void PumpThreadProc()
    {
      lock (events)
      {
        while (!stopping || events.Count > 0)
        {
          while (events.Count > 0)
          {
            Event e = events.Dequeue();
            e.Send(eventListener);
          }

          if (!stopping)
            Monitor.Wait(events);
        }
      }
    }
  }
}
