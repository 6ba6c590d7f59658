// Stand-in for System.Management (WMI), which Mono does not implement.
// A started watcher whose query names a WMI class raises EventArrived each time the host reports that class changed.
using System.Collections.Generic;

namespace System.Management
{
	public class ConnectionOptions
	{
		public bool EnablePrivileges;
	}

	public class ManagementScope
	{
		public ManagementScope(string path)
		{
			this.Options = new ConnectionOptions();
		}

		public ConnectionOptions Options;
	}

	public class WqlEventQuery
	{
		public string EventClassName;
		public TimeSpan WithinInterval;
		public string Condition;
	}

	public class EventArrivedEventArgs : EventArgs
	{
	}

	public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

	public class ManagementEventWatcher
	{
		private static readonly List<ManagementEventWatcher> started = new List<ManagementEventWatcher>();
		private WqlEventQuery query;

		/// <summary>
		/// The scope is ignored in this stub; System.Management's watcher connects through it.
		/// </summary>
		public ManagementEventWatcher(ManagementScope scope, WqlEventQuery query)
		{
			this.query = query;
		}

		public event EventArrivedEventHandler EventArrived;

		public void Start()
		{
			lock (started)
				started.Add(this);
		}

		public void Stop()
		{
			lock (started)
				started.Remove(this);
		}

		// the host's part: an instance of the WMI class changed
		internal static void Raise(string className)
		{
			List<ManagementEventWatcher> watchers;
			lock (started)
				watchers = started.FindAll(w => w.query.Condition.Contains(className));
			foreach (ManagementEventWatcher watcher in watchers)
			{
				EventArrivedEventHandler handler = watcher.EventArrived;
				if (handler != null)
					handler(watcher, new EventArrivedEventArgs());
			}
		}
	}
}
