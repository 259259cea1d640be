/*
 * Delivers queued NUnit events to one listener on a dedicated thread started by the constructor.
 * The thread holds the queue's monitor and drains every queued event. Then it waits until pulsed.
 * Dispose sets the stop flag under the same lock, pulses, and joins. The loop condition drains
 * events still queued before the thread exits.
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
		private volatile bool stopping = false;

		public MyEventPump(EventListener eventListener, EventQueue events)
		{
			this.eventListener = eventListener;
			this.events = events;
			this.pumpThread = new Thread(new ThreadStart(this.PumpThreadProc));
			this.pumpThread.Name = "EventPumpThread";

			this.pumpThread.Start();
		}

		public void Dispose()
		{
			lock (this.events)
			{
				this.stopping = true;
				Monitor.Pulse(this.events);
			}

			this.pumpThread.Join();
		}

		private void PumpThreadProc()
		{
			lock (this.events)
			{
				while (this.events.Count > 0 || !stopping)
				{
					while (this.events.Count > 0)
					{
						Event e = this.events.Dequeue();
						// The listener is called while the queue lock is held.
						e.Send(this.eventListener);
					}

					if (!stopping)
						Monitor.Wait(this.events);
				}
			}
		}
	}
}
