// Stand-in for System.Management (WMI), for machines with no Windows target: it holds only
// what Solnelio.RemoteExecute calls. The target named M is this machine, and its folder is
// /M, the folder that \\M\admin$ maps into under MONO_IOMAP=all. Credentials are taken as
// given; no sign-in is done.
using System.Collections;
using System.Threading;

namespace System.Management
{
	public class ConnectionOptions
	{
		public string Username;
		public string Password;
	}

	public class ManagementScope
	{
		internal string MachineFolder;

		public ManagementScope(string path, ConnectionOptions options)
		{
			// path is \\M\root\cimv2
			MachineFolder = "/" + path.Substring(2, path.IndexOf('\\', 2) - 2);
		}
	}

	public class ManagementPath
	{
		public ManagementPath(string path)
		{
		}
	}

	public class ObjectGetOptions
	{
	}

	public class WqlEventQuery
	{
		public WqlEventQuery(string query)
		{
		}
	}

	public class ManagementBaseObject
	{
		private Hashtable properties = new Hashtable();

		public object this[string propertyName]
		{
			get { return properties[propertyName]; }
			set { properties[propertyName] = value; }
		}
	}

	/// <summary>
	/// An instance of Win32_Product, whose one method is Uninstall.
	/// </summary>
	public class ManagementObject : ManagementBaseObject
	{
		internal ManagementScope Scope;

		public virtual object InvokeMethod(string methodName, object[] args)
		{
			WindowsInstaller.RemoveProduct(Scope.MachineFolder, (string)this["Name"]);
			return (uint)0;
		}
	}

	/// <summary>
	/// Win32_Product lists the products recorded on the machine; Win32_Process creates processes,
	/// of which only msiexec is known here.
	/// </summary>
	public class ManagementClass : ManagementObject
	{
		private static int lastProcessId = 1000;

		public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
		{
			Scope = scope;
		}

		public ArrayList GetInstances()
		{
			ArrayList instances = new ArrayList();
			foreach (string name in WindowsInstaller.ReadProducts(Scope.MachineFolder))
			{
				ManagementObject product = new ManagementObject();
				product.Scope = Scope;
				product["Name"] = name;
				instances.Add(product);
			}
			return instances;
		}

		/// <summary>
		/// Win32_Process.Create(CommandLine, CurrentDirectory, ProcessStartupInformation, out
		/// ProcessId). The process runs to its end here and raises its Win32_ProcessStopTrace.
		/// </summary>
		public override object InvokeMethod(string methodName, object[] args)
		{
			int exitStatus = WindowsInstaller.Run(Scope.MachineFolder, (string)args[0]);
			if (exitStatus < 0)
			{
				// Path not found
				return (uint)9;
			}
			uint processId = (uint)Interlocked.Increment(ref lastProcessId);
			args[3] = processId;
			ManagementBaseObject stopped = new ManagementBaseObject();
			stopped["ProcessID"] = processId;
			stopped["ExitStatus"] = (uint)exitStatus;
			ManagementEventWatcher.Raise(stopped);
			return (uint)0;
		}
	}

	/// <summary>
	/// Hands out the Win32_ProcessStopTrace events raised after Start.
	/// </summary>
	public class ManagementEventWatcher
	{
		private static ArrayList events = new ArrayList();
		private int next;

		public ManagementEventWatcher(ManagementScope scope, WqlEventQuery query)
		{
		}

		internal static void Raise(ManagementBaseObject stopped)
		{
			lock (events)
			{
				events.Add(stopped);
				Monitor.PulseAll(events);
			}
		}

		public void Start()
		{
			lock (events)
			{
				next = events.Count;
			}
		}

		public ManagementBaseObject WaitForNextEvent()
		{
			lock (events)
			{
				while (events.Count <= next)
				{
					Monitor.Wait(events);
				}
				return (ManagementBaseObject)events[next++];
			}
		}

		public void Stop()
		{
		}
	}
}
