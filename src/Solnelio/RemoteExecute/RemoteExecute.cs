using System.Management;

namespace Solnelio.RemoteExecute
{
	/// <summary>
	/// Runs commands and manages installed products on another machine through WMI. WMI's own
	/// errors are not caught here.
	/// </summary>
	public class RemoteExecute
	{
		private static ManagementScope GetScope(string machineName, string username, string password)
		{
			ConnectionOptions options = new ConnectionOptions();
			if (username != null && username.Length > 0)
			{
				options.Username = username;
				options.Password = password;
			}
			return new ManagementScope("\\\\" + machineName + "\\root\\cimv2", options);
		}

		/// <summary>
		/// WQL takes no parameters, so the product name is compared here rather than put in the
		/// query.
		/// </summary>
		private static ManagementObject FindProduct(string machineName, string productName, string username, string password)
		{
			ManagementClass products = new ManagementClass(GetScope(machineName, username, password), new ManagementPath("Win32_Product"), null);
			foreach (ManagementObject product in products.GetInstances())
			{
				if (productName.Equals(product["Name"]))
				{
					return product;
				}
			}
			return null;
		}

		public static bool IsAppInstalled(string machineName, string productName, string username, string password)
		{
			return FindProduct(machineName, productName, username, password) != null;
		}

		public static bool UninstallApp(string machineName, string productName, string username, string password)
		{
			ManagementObject product = FindProduct(machineName, productName, username, password);
			if (product == null)
			{
				return false;
			}
			return (uint)product.InvokeMethod("Uninstall", null) == 0;
		}

		/// <summary>
		/// Starts commandLine on the machine and returns the process's exit status once it has
		/// ended, or Win32_Process.Create's own return value when it could not be started.
		/// </summary>
		public static int CreateProcess(string machineName, string commandLine, string username, string password)
		{
			ManagementScope scope = GetScope(machineName, username, password);

			// The watcher starts before the process so that a quick exit is not missed.
			ManagementEventWatcher watcher = new ManagementEventWatcher(scope, new WqlEventQuery("SELECT * FROM Win32_ProcessStopTrace"));
			watcher.Start();
			try
			{
				ManagementClass processClass = new ManagementClass(scope, new ManagementPath("Win32_Process"), null);
				object[] arguments = new object[] { commandLine, null, null, null };
				int returnValue = (int)(uint)processClass.InvokeMethod("Create", arguments);
				if (returnValue != 0)
				{
					return returnValue;
				}
				uint processId = (uint)arguments[3];
				while (true)
				{
					ManagementBaseObject stopped = watcher.WaitForNextEvent();
					if ((uint)stopped["ProcessID"] == processId)
					{
						return (int)(uint)stopped["ExitStatus"];
					}
				}
			}
			finally
			{
				watcher.Stop();
			}
		}
	}
}
