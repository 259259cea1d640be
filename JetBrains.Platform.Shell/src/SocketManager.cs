/*
 * Listens for and sends UDP multicast datagrams. Each endpoint being listened on has one entry in
 * a dictionary guarded by a single lock. An entry holds a joined UdpClient, a background receive
 * thread and a list of listeners. AddPortListener registers a listener on the first given port
 * that works and ties its removal to a lifetime. The receive thread passes each datagram to every
 * listener under the lock and removes the entry once no listener is left. Send multicasts a
 * payload to every fixed port.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Application.Env;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application {
	[EnvironmentComponent(Sharing.Common)]
	public class SocketManager {
		/// <summary>
		/// Send writes to each of these ports on MULTICAST_ADDRESS.
		/// </summary>
		public static readonly int[] MULTICAST_PORTS = { 8976, 8977, 8978, 8979 };
		public static readonly IPAddress MULTICAST_ADDRESS = new IPAddress(new byte[] { 230, 230, 230, 230 });
		/// <summary>
		/// Guards myThreads and each entry's listener list; receive threads take it as well.
		/// </summary>
		private readonly object LOCK = new object();
		private readonly Dictionary<IPEndPoint, Entry> myThreads = new Dictionary<IPEndPoint, Entry>();

		/// <summary>Initializes a new instance of the <see cref="SocketManager"/> class.</summary>
		/// <param name="lifetime">Lifetime</param>
		public SocketManager(Lifetime lifetime) {
			// When the lifetime ends, DisposeInternal closes every socket and stops every receive
			// thread.
			lifetime.AddAction(DisposeInternal);
		}

		/// <summary>
		/// Binds to the endpoint's port and joins its address as a multicast group. On a bad port
		/// or socket error it logs and returns null, so the caller moves on to the next port.
		/// </summary>
		private static UdpClient AttachToPort(IPEndPoint ipPoint) {
			try {
				var client = new UdpClient(ipPoint.Port);
				client.JoinMulticastGroup(ipPoint.Address);
				return client;
			} catch (ArgumentOutOfRangeException e) {
				Logger.LogExceptionSilently(e);
			} catch (SocketException e) {
				Logger.LogExceptionSilently(e);
			}
			return null;
		}

		[CanBeNull]
		private Entry GetEntry(IPEndPoint ipPoint) {
			Entry entry;
			return myThreads.TryGetValue(ipPoint, out entry) ? entry : null;
		}

		private void RemovePortListener(IPEndPoint ipPoint, IPortListener listener) {
			lock (LOCK) {
				var entry = GetEntry(ipPoint); // in rare circumstances, there is no entry for port (perhaps aborted during socket creation)
				if (entry == null) return;

				List<IPortListener> threadListeners = entry.Listeners;
        threadListeners.Remove(listener);

				// Removing the last listener tears down the socket and thread. RemovePortThread
				// takes LOCK again, which works because Monitor locks are re-entrant.
				if (threadListeners.Count == 0) RemovePortThread(ipPoint);
			}
		}

		/// <summary>
		/// Returns true when the listener ends up on this endpoint, either through an existing
		/// entry (a listener is never added twice) or a newly bound socket. It returns false only
		/// if binding failed.
		/// </summary>
		private bool AddPortListener(IPEndPoint ipPoint, IPortListener listener) {
			lock (LOCK) {
				var entry = GetEntry(ipPoint);

				if (entry != null) {
					var threadListeners = entry.Listeners;

					if (!threadListeners.Contains(listener))
						threadListeners.Add(listener);

					return true;
				}

				var client = AttachToPort(ipPoint);

				if (client != null) {
					var thread = new PortListenerThread(ipPoint, this);

					entry = new Entry(thread, client, listener);

					// Run waits on LOCK until this method returns, and by then the entry is
					// already in myThreads.
					myThreads.Add(ipPoint, entry);
					thread.Start();
				}

				return client != null;
			}
		}

		private void RemovePortThread(IPEndPoint ipPoint) {
			lock (LOCK) {
				var entry = GetEntry(ipPoint);

				if (entry != null) {
					entry.Client.Close();
					entry.Client.Dispose();
					// The entry is removed before the abort, so a later call for the same
					// endpoint, such as from the thread's finally block, finds nothing and
					// returns.
					myThreads.Remove(ipPoint);
          entry.Thread.Abort();
				}
			}
		}


		/// <summary>
		/// Compares the sender with each address resolved for the local host name. A DNS failure
		/// logs and gives false.
		/// </summary>
		public static bool IsFromUs(IPEndPoint from) {
			try {
				IPAddress[] addresses = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
				foreach (IPAddress address in addresses) {
					if (address.Equals(from.Address)) return true;
				}
			} catch (SocketException e) {
				Logger.LogExceptionSilently(e);
			}
			return false;
		}


		private void Send(IPEndPoint address, byte[] dataBytes) {
			var gatewayAddressFamilies = new JetHashSet<AddressFamily>();

			// Determines address families that local IP-enabled network interfaces use
			// to connect to the gateway
      // See http://msdn.microsoft.com/en-us/library/system.net.networkinformation.networkinterface.getallnetworkinterfaces.aspx
			Logger.CatchSilent(() => {
				NetworkInterface[] allNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
				for (int i = 0; i < allNetworkInterfaces.Length; i++) {
					NetworkInterface networkInterface = allNetworkInterfaces[i];
					Logger.CatchSilent(() => {
						IPInterfaceProperties ipInterfaceProperties = networkInterface.GetIPProperties();
						foreach (var gatewayIPAddressInformation in ipInterfaceProperties.GatewayAddresses) {
							gatewayAddressFamilies.Add(gatewayIPAddressInformation.Address.AddressFamily);
						}
					});
				}
			});

			// With no gateway found, one send is made on a default UdpClient.
			if (gatewayAddressFamilies.IsEmpty()) {
				// no adapters/gateways found
				Logger.CatchSilent(() => {
					using (var client = new UdpClient()) {
						client.Send(dataBytes, dataBytes.Length, address);
					}
				});
				return;
			}

			// sending multicast just for address families that we have gateways for
			foreach (var gatewayAddressFamily in gatewayAddressFamilies) {
				Logger.CatchSilent(() => {
					using (var client = new UdpClient(gatewayAddressFamily)) {
						client.Send(dataBytes, dataBytes.Length, address);
					}
				});
			}
		}

		/// <summary>
		/// Tries ports in order. For example, with 8976 bound by another process, 8976 fails and
		/// 8977 is used. If no port works, nothing is registered.
		/// </summary>
		public void AddPortListener(Lifetime lifetime, IPortListener listener, IPAddress multicastAddress, params int[] ports) {
			foreach (var port in ports) {
				var ipPoint = new IPEndPoint(multicastAddress, port);
				if (AddPortListener(ipPoint, listener)) {
					lifetime.AddAction(() => RemovePortListener(listener));
					break;
				}
			}
		}

		/// <summary>
		/// Removes the listener from every endpoint, since the port it landed on is not recorded.
		/// </summary>
		private void RemovePortListener(IPortListener listener) {
			var copy = new List<IPEndPoint>(myThreads.Keys);
			foreach (IPEndPoint ipEndPoint in copy) {
 				RemovePortListener(ipEndPoint, listener);
			}
		}

		public void Send(byte[] data) {
			foreach (int port in MULTICAST_PORTS) {
				var ipPoint = new IPEndPoint(MULTICAST_ADDRESS, port);
				Send(ipPoint, data);
			}
		}

		private void DisposeInternal() {
			lock (LOCK) {
				// RemovePortThread deletes keys from myThreads, so the loop runs over a copied key
				// list.
				var copy = new List<IPEndPoint>(myThreads.Keys);
				foreach (IPEndPoint ipEndPoint in copy) {
					RemovePortThread(ipEndPoint);
				}
			}
		}


		private class Entry {
			public readonly PortListenerThread Thread;
			public readonly UdpClient Client;
			public readonly List<IPortListener> Listeners = new List<IPortListener>();

			public Entry(PortListenerThread thread, UdpClient client, IPortListener listener) {
				Thread = thread;
				Client = client;
				Listeners.Add(listener);
			}
		}

		private class PortListenerThread {
			private readonly IPEndPoint myIPPoint;
			private readonly Thread myThread;
			private readonly SocketManager myManager;

			public PortListenerThread(IPEndPoint ipPoint, SocketManager manager) {
				myIPPoint = ipPoint;
			  // Runs as a background thread so it does not keep the process alive.
			  myThread = new Thread(() => Logger.Catch(Run)) {Name = "LicenseCheck", IsBackground = true};
				myManager = manager;
			}

			private void Run() {
				try {
					UdpClient client;
					lock (myManager.LOCK) {
						var entry = myManager.GetEntry(myIPPoint);
						client = entry.Client;
					}

					while (true) {
						IPEndPoint remoteEP = null;
						byte[] bytes = null;
						try {
							bytes = client.Receive(ref remoteEP);
						} catch (ThreadAbortException) {
							throw;
						} catch (Exception) {
							// After a failed receive it waits one second before retrying, so a
							// broken socket does not spin.
							Thread.Sleep(1000);
						}
						if (bytes == null) continue;

						// Listeners run under LOCK so registrations cannot change mid-dispatch.
						// Listeners whose ContinueListening is false are removed after the loop,
						// because removing them inside the foreach would break enumeration.
						lock (myManager.LOCK) {
							var cleanupList = new List<IPortListener>();
							var entry = myManager.GetEntry(myIPPoint);
							foreach (var listener in entry.Listeners) {
								listener.OnBytesReceived(remoteEP, bytes);
								if (!listener.ContinueListening) cleanupList.Add(listener);
							}

							foreach (var listener in cleanupList) {
								entry.Listeners.Remove(listener);
							}

							// With no listener left, the loop ends and the finally block tears the
							// entry down.
							if (entry.Listeners.Count == 0) break;
						}
					}
				} catch (ThreadAbortException) {
					// Cancels the re-raising of the abort, so the thread ends after the finally
					// block.
					Thread.ResetAbort();
				} finally {
					// However the loop ends, the endpoint's entry is removed. If it is already
					// gone, this does nothing.
					myManager.RemovePortThread(myIPPoint);
				}
			}

			public void Start() {
				myThread.Start();
			}

			public void Abort() {
				myThread.Abort();
			}
		}
	}
}
