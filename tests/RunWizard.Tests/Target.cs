using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using Solnelio.RunWizard;

namespace RunWizard.Tests
{
	/// <summary>
	/// A target machine of the test's own, named tmp/NAME so that its folder is /tmp/NAME,
	/// and a source folder beside it for the packages that the test builds.
	/// </summary>
	internal class Target : IDisposable
	{
		public readonly string MachineName;
		public readonly string Folder;
		public readonly string Source;

		public Target()
		{
			string name = "runwizard-" + Guid.NewGuid().ToString("N");
			MachineName = "tmp/" + name;
			Folder = "/tmp/" + name;
			Source = Folder + "-source";
			Directory.CreateDirectory(Source);
		}

		public string Share
		{
			get { return Folder + "/admin$/temp"; }
		}

		/// <summary>
		/// Builds Source/package.msi and the external cabinet sample.cab that its Media table
		/// names, then runs each query on the package.
		/// </summary>
		public string BuildPackage(string productName, params string[] queries)
		{
			File.WriteAllText(Source + "/readme.txt", "readme");
			File.WriteAllText(Source + "/sample.cab", "cabinet");
			File.WriteAllText(Source + "/package.wxs", String.Format(
				"<Wix xmlns='http://schemas.microsoft.com/wix/2006/wi'><Product Id='*' Name='{0}' Language='1033' Version='1.0.0' Manufacturer='Tests' UpgradeCode='4a6a5e56-2c4f-4b9c-9d2e-1f0a6b7c8d90'>" +
				"<Package Compressed='yes'/><Media Id='1' Cabinet='sample.cab' EmbedCab='no'/>" +
				"<Directory Id='TARGETDIR' Name='SourceDir'><Directory Id='ProgramFilesFolder'><Directory Id='INSTALLDIR' Name='Sample'>" +
				"<Component Id='Main' Guid='4a6a5e56-2c4f-4b9c-9d2e-1f0a6b7c8d91'><File Id='Readme' Source='readme.txt'/></Component>" +
				"</Directory></Directory></Directory><Feature Id='All' Level='1'><ComponentRef Id='Main'/></Feature></Product></Wix>", productName));
			Run("wixl", "-o package.msi package.wxs");
			foreach (string query in queries)
			{
				Run("msibuild", "package.msi -q \"" + query + "\"");
			}
			return Source + "/package.msi";
		}

		private void Run(string program, string arguments)
		{
			ProcessStartInfo start = new ProcessStartInfo(program, arguments);
			start.WorkingDirectory = Source;
			start.UseShellExecute = false;
			using (Process process = Process.Start(start))
			{
				process.WaitForExit();
				if (process.ExitCode != 0)
				{
					throw new InvalidOperationException(program + " " + arguments + " failed");
				}
			}
		}

		/// <summary>
		/// RunAttributes as the window fills them, with the transforms in Source.
		/// </summary>
		public RunAttributes Attributes(string package, params string[] transforms)
		{
			RunAttributes attributes = new RunAttributes();
			attributes.msi_file = package;
			attributes.transforms = new ArrayList();
			foreach (string transform in transforms)
			{
				attributes.transforms.Add(Source + "/" + transform);
			}
			attributes.transformProperty = transforms.Length > 0 ? "TRANSFORMS=" + String.Join(";", transforms) : "";
			attributes.machineName = MachineName;
			attributes.username = "tester";
			attributes.password = "secret";
			return attributes;
		}

		public void Dispose()
		{
			foreach (string path in new string[] { Folder, Source })
			{
				if (Directory.Exists(path))
				{
					Directory.Delete(path, true);
				}
				File.Delete(path);
			}
		}
	}
}
