using System.IO;
using Solnelio.RemoteExecute;
using Solnelio.RunWizard;
using Xunit;

namespace RunWizard.Tests
{
	public class MsiRunnerHandlerTests
	{
		[Fact]
		public void PackageWithUncompressedMediaIsRejectedBeforeAnythingIsCopied()
		{
			using (Target target = new Target())
			{
				// A Media row with no Cabinet means uncompressed files. A 2005 result with no
				// machine folder shows the rejection happens before any copy.
				string package = target.BuildPackage("Loose Files", "INSERT INTO `Media` (`DiskId`, `LastSequence`) VALUES (2, 1)");
				MsiRunnerHandler handler = new MsiRunnerHandler(target.Attributes(package));

				Assert.False(handler.InstallMSI(false));
				Assert.Equal(2005, handler.ReturnedResult);
				Assert.False(Directory.Exists(target.Folder));
			}
		}

		[Fact]
		public void InstallCopiesTransformAndExternalCabinetThenCleansTheShare()
		{
			using (Target target = new Target())
			{
				// The '#' prefix names a cabinet stored inside the package, so no cabinet file has
				// to sit beside it.
				string package = target.BuildPackage("Sample Product", "INSERT INTO `Media` (`DiskId`, `LastSequence`, `Cabinet`) VALUES (2, 1, '#embedded.cab')");
				File.WriteAllText(target.Source + "/setup.mst", "transform");
				MsiRunnerHandler handler = new MsiRunnerHandler(target.Attributes(package, "setup.mst"));

				Assert.True(handler.InstallMSI(false));
				Assert.Equal(0, handler.ReturnedResult);
				Assert.True(RemoteExecute.IsAppInstalled(target.MachineName, "Sample Product", "tester", "secret"));
				Assert.True(File.Exists(handler.RemoteLogFile));
				// Only the log may remain on the share. The copied package and transform must be
				// gone.
				Assert.Equal(new string[] { target.Share + "/package.log" }, Directory.GetFiles(target.Share));
			}
		}

		[Fact]
		public void RemovalThroughMsiexecNeedsTheProductInstalled()
		{
			using (Target target = new Target())
			{
				string package = target.BuildPackage("Sample Product");
				MsiRunnerHandler handler = new MsiRunnerHandler(target.Attributes(package));

				// Removing before any install must fail with 1605.
				Assert.False(handler.InstallMSI(true));
				Assert.Equal(1605, handler.ReturnedResult);

				Assert.True(handler.InstallMSI(false));
				Assert.True(handler.InstallMSI(true));
				Assert.Equal(0, handler.ReturnedResult);
				Assert.False(RemoteExecute.IsAppInstalled(target.MachineName, "Sample Product", "tester", "secret"));
			}
		}

		[Fact]
		public void UninstallByProductNameRemovesOnlyAnInstalledProduct()
		{
			using (Target target = new Target())
			{
				string package = target.BuildPackage("Sample Product");
				MsiRunnerHandler handler = new MsiRunnerHandler(target.Attributes(package));
				Assert.True(handler.InstallMSI(false));

				Assert.True(handler.UninstallMSI());
				Assert.False(RemoteExecute.IsAppInstalled(target.MachineName, "Sample Product", "tester", "secret"));

				// A second removal finds nothing to remove and reports 1605.
				Assert.False(handler.UninstallMSI());
				Assert.Equal(1605, handler.ReturnedResult);
			}
		}

		[Fact]
		public void ShareFolderThatCannotBeMadeIsALocalError()
		{
			using (Target target = new Target())
			{
				string package = target.BuildPackage("Sample Product");
				// A file at the machine folder's path makes directory creation fail. That failure
				// must surface as -1 with a message, not an installer code.
				File.WriteAllText(target.Folder, "a file where the machine's folder would be");
				MsiRunnerHandler handler = new MsiRunnerHandler(target.Attributes(package));

				Assert.False(handler.InstallMSI(false));
				Assert.Equal(-1, handler.ReturnedResult);
				Assert.StartsWith("Could not create the directory", handler.ErrorMessage);
			}
		}
	}
}
