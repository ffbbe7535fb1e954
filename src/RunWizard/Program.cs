using System;
using System.Windows.Forms;

namespace RunWizard
{
	internal class Program
	{
		/// <summary>
		/// Windows Forms and its file dialogs need a single-threaded apartment.
		/// </summary>
		[STAThread]
		private static void Main()
		{
			Application.Run(new RunWizardForm());
		}
	}
}
