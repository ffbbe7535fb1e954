using System.IO;
using System.Windows.Forms;
using Solnelio.RemoteExecute;
using Xunit;

namespace RunWizard.Tests
{
	public class RunWizardFormTests
	{
		[Fact]
		public void RunInstallsWithTheTransformsAndShowsTheResultText()
		{
			using (Target target = new Target())
			using (RunWizardForm form = new RunWizardForm())
			{
				string package = target.BuildPackage("Sample Product");
				File.WriteAllText(target.Source + "/setup.mst", "transform");
				// PerformClick does nothing unless the button can be selected, which needs the
				// form shown.
				form.Show();
				form.Controls["packageTextBox"].Text = package;
				form.Controls["transformsTextBox"].Text = target.Source + "/setup.mst";
				form.Controls["machineTextBox"].Text = target.MachineName;

				((Button)form.Controls["runButton"]).PerformClick();

				// StartsWith allows for a log line appended after the result text.
				Assert.StartsWith(ErrorStrings.ERROR_0, form.Controls["resultTextBox"].Text);
				Assert.True(RemoteExecute.IsAppInstalled(target.MachineName, "Sample Product", null, null));
			}
		}
	}
}
