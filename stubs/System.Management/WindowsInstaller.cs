// Stand-in for the target machine's Windows Installer, behind the System.Management stand-in.
// It reads the package through the msi.dll stand-in and keeps the machine's installed
// products, one name a line, in the file Win32_Product in the machine's folder.
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace System.Management
{
	internal class WindowsInstaller
	{
		[DllImport("msi.dll", CharSet = CharSet.Unicode)]
		private static extern int MsiOpenDatabaseW(string szDatabasePath, IntPtr szPersist, ref IntPtr phDatabase);

		[DllImport("msi.dll", CharSet = CharSet.Unicode)]
		private static extern int MsiDatabaseOpenViewW(IntPtr hDatabase, string szQuery, ref IntPtr phView);

		[DllImport("msi.dll")]
		private static extern int MsiViewExecute(IntPtr hView, IntPtr hRecord);

		[DllImport("msi.dll")]
		private static extern int MsiViewFetch(IntPtr hView, ref IntPtr phRecord);

		[DllImport("msi.dll", CharSet = CharSet.Unicode)]
		private static extern int MsiRecordGetStringW(IntPtr hRecord, int iField, StringBuilder szValueBuf, ref int pcchValueBuf);

		[DllImport("msi.dll")]
		private static extern int MsiCloseHandle(IntPtr hAny);

		/// <summary>
		/// Runs an msiexec.exe command line of the form msiexec.exe -i|-x "package" -q /l "log"
		/// [TRANSFORMS=a.mst;b.mst] and returns its exit code, or -1 for any other command line.
		/// </summary>
		internal static int Run(string machineFolder, string commandLine)
		{
			ArrayList words = Split(commandLine);
			// Any other command line gives -1 here. msiexec itself exits with 1639 for a command
			// line it cannot parse.
			if (words.Count < 3 || String.Compare((string)words[0], "msiexec.exe", true) != 0 || (!words[1].Equals("-i") && !words[1].Equals("-x")))
			{
				return -1;
			}
			string package = LocalPath((string)words[2]);
			string log = null;
			string transforms = "";
			for (int i = 3; i < words.Count; i++)
			{
				string word = (string)words[i];
				if (word.Equals("/l") && i + 1 < words.Count)
				{
					log = LocalPath((string)words[++i]);
				}
				else if (word.StartsWith("TRANSFORMS="))
				{
					transforms = word.Substring("TRANSFORMS=".Length);
				}
			}

			StringWriter logText = new StringWriter();
			logText.WriteLine("msiexec {0} {1}", words[1], package);
			int exitCode = Install(machineFolder, package, transforms, words[1].Equals("-x"), logText);
			logText.WriteLine("Exit code: {0}", exitCode);
			if (log != null)
			{
				File.WriteAllText(log, logText.ToString());
			}
			return exitCode;
		}

		private static int Install(string machineFolder, string package, string transforms, bool remove, TextWriter log)
		{
			IntPtr database = IntPtr.Zero;
			if (MsiOpenDatabaseW(package, IntPtr.Zero, ref database) != 0)
			{
				log.WriteLine("The package could not be opened.");
				return 1619;
			}
			ArrayList productNames = Query(database, "SELECT `Value` FROM `Property` WHERE `Property` = 'ProductName'");
			ArrayList cabinets = Query(database, "SELECT `Cabinet` FROM `Media`");
			MsiCloseHandle(database);

			string folder = Path.GetDirectoryName(package);
			foreach (string transform in transforms.Split(';'))
			{
				if (transform.Length > 0 && !File.Exists(Path.Combine(folder, transform)))
				{
					log.WriteLine("Transform {0} is missing.", transform);
					return 1624;
				}
			}
			foreach (string cabinet in cabinets)
			{
				if (cabinet.Length > 0 && !cabinet.StartsWith("#") && !File.Exists(Path.Combine(folder, cabinet)))
				{
					log.WriteLine("Cabinet {0} is missing.", cabinet);
					return 1603;
				}
			}

			// Products are matched by ProductName alone, while Windows Installer tracks installed
			// products by ProductCode.
			string productName = productNames.Count > 0 ? (string)productNames[0] : "";
			ArrayList products = ReadProducts(machineFolder);
			if (remove)
			{
				if (!products.Contains(productName))
				{
					log.WriteLine("{0} is not installed.", productName);
					return 1605;
				}
				products.Remove(productName);
				log.WriteLine("Removed {0}.", productName);
			}
			else
			{
				if (!products.Contains(productName))
				{
					products.Add(productName);
				}
				log.WriteLine("Installed {0}.", productName);
			}
			WriteProducts(machineFolder, products);
			return 0;
		}

		/// <summary>
		/// The first column of each row that sql returns.
		/// </summary>
		private static ArrayList Query(IntPtr database, string sql)
		{
			ArrayList values = new ArrayList();
			IntPtr view = IntPtr.Zero;
			IntPtr record = IntPtr.Zero;
			MsiDatabaseOpenViewW(database, sql, ref view);
			MsiViewExecute(view, IntPtr.Zero);
			while (MsiViewFetch(view, ref record) == 0)
			{
				StringBuilder value = new StringBuilder(1024);
				int size = value.Capacity;
				MsiRecordGetStringW(record, 1, value, ref size);
				values.Add(value.ToString());
				MsiCloseHandle(record);
			}
			MsiCloseHandle(view);
			return values;
		}

		private static ArrayList Split(string commandLine)
		{
			ArrayList words = new ArrayList();
			StringBuilder word = new StringBuilder();
			bool quoted = false;
			foreach (char c in commandLine + " ")
			{
				if (c == '"')
				{
					quoted = !quoted;
				}
				else if (c == ' ' && !quoted)
				{
					if (word.Length > 0)
					{
						words.Add(word.ToString());
					}
					word.Length = 0;
				}
				else
				{
					word.Append(c);
				}
			}
			return words;
		}

		/// <summary>
		/// Native code sees no MONO_IOMAP, so \\M\admin$\temp\a.msi is given as //M/admin$/temp/a.msi.
		/// </summary>
		private static string LocalPath(string path)
		{
			return path.Replace('\\', '/');
		}

		internal static ArrayList ReadProducts(string machineFolder)
		{
			string record = machineFolder + "/Win32_Product";
			return new ArrayList(File.Exists(record) ? File.ReadAllLines(record) : new string[0]);
		}

		private static void WriteProducts(string machineFolder, ArrayList products)
		{
			Directory.CreateDirectory(machineFolder);
			File.WriteAllLines(machineFolder + "/Win32_Product", (string[])products.ToArray(typeof(string)));
		}

		internal static void RemoveProduct(string machineFolder, string productName)
		{
			ArrayList products = ReadProducts(machineFolder);
			products.Remove(productName);
			WriteProducts(machineFolder, products);
		}
	}
}
