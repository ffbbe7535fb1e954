using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using Solnelio.RunWizard;

namespace RunWizard
{
	/// <summary>
	/// Gathers what MsiRunnerHandler reads, runs it and shows its outcome.
	/// </summary>
	internal class RunWizardForm : Form
	{
		private TextBox packageTextBox;
		private Button browseButton;
		private TextBox transformsTextBox;
		private TextBox machineTextBox;
		private TextBox userTextBox;
		private TextBox passwordTextBox;
		private CheckBox uninstallCheckBox;
		private Button runButton;
		private Button uninstallButton;
		private TextBox resultTextBox;
		private OpenFileDialog openFileDialog;

		public RunWizardForm()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			packageTextBox = AddField("packageTextBox", "Package:", 0);
			browseButton = AddButton("browseButton", "Browse...", 410, 10, 80);
			browseButton.Click += new EventHandler(browseButton_Click);
			transformsTextBox = AddField("transformsTextBox", "Transforms (;):", 1);
			machineTextBox = AddField("machineTextBox", "Target machine:", 2);
			userTextBox = AddField("userTextBox", "User name:", 3);
			passwordTextBox = AddField("passwordTextBox", "Password:", 4);
			passwordTextBox.UseSystemPasswordChar = true;

			uninstallCheckBox = new CheckBox();
			uninstallCheckBox.Name = "uninstallCheckBox";
			uninstallCheckBox.Text = "Uninstall";
			uninstallCheckBox.SetBounds(120, 150, 280, 20);
			Controls.Add(uninstallCheckBox);

			runButton = AddButton("runButton", "Run", 120, 178, 80);
			runButton.Click += new EventHandler(runButton_Click);
			uninstallButton = AddButton("uninstallButton", "Uninstall by product name", 210, 178, 190);
			uninstallButton.Click += new EventHandler(uninstallButton_Click);

			resultTextBox = new TextBox();
			resultTextBox.Name = "resultTextBox";
			resultTextBox.Multiline = true;
			resultTextBox.ReadOnly = true;
			resultTextBox.ScrollBars = ScrollBars.Vertical;
			resultTextBox.SetBounds(12, 212, 478, 120);
			Controls.Add(resultTextBox);

			openFileDialog = new OpenFileDialog();
			openFileDialog.Filter = "Windows Installer packages (*.msi)|*.msi";

			AcceptButton = runButton;
			ClientSize = new System.Drawing.Size(502, 344);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			Text = "Run Wizard";
		}

		private TextBox AddField(string name, string caption, int row)
		{
			Label label = new Label();
			label.Text = caption;
			// Rows are 28 pixels apart, and each label sits 3 pixels below its box. Row 4 puts the
			// label at 127 and the box at 124.
			label.SetBounds(12, 15 + row * 28, 105, 20);
			Controls.Add(label);

			TextBox textBox = new TextBox();
			textBox.Name = name;
			textBox.SetBounds(120, 12 + row * 28, 280, 20);
			Controls.Add(textBox);
			return textBox;
		}

		private Button AddButton(string name, string text, int left, int top, int width)
		{
			Button button = new Button();
			button.Name = name;
			button.Text = text;
			button.SetBounds(left, top, width, 24);
			Controls.Add(button);
			return button;
		}

		private void browseButton_Click(object sender, EventArgs e)
		{
			if (openFileDialog.ShowDialog(this) == DialogResult.OK)
			{
				packageTextBox.Text = openFileDialog.FileName;
			}
		}

		/// <summary>
		/// The transforms are copied beside the package, so TRANSFORMS names them by file name.
		/// </summary>
		private RunAttributes GetAttributes()
		{
			RunAttributes attributes = new RunAttributes();
			attributes.msi_file = packageTextBox.Text.Trim();
			attributes.transforms = new ArrayList();
			ArrayList names = new ArrayList();
			// Empty entries are skipped, so "a.mst;;" gives one transform. A blank field leaves
			// transformProperty empty.
			foreach (string entry in transformsTextBox.Text.Split(';'))
			{
				string transform = entry.Trim();
				if (transform.Length > 0)
				{
					attributes.transforms.Add(transform);
					names.Add(Path.GetFileName(transform));
				}
			}
			// For example, "C:\t\a.mst; b.mst" gives TRANSFORMS=a.mst;b.mst.
			attributes.transformProperty = names.Count > 0 ? "TRANSFORMS=" + String.Join(";", (string[])names.ToArray(typeof(string))) : "";
			attributes.machineName = machineTextBox.Text.Trim();
			// The user name and password are not trimmed, unlike the other fields, so their spaces
			// are kept.
			attributes.username = userTextBox.Text;
			attributes.password = passwordTextBox.Text;
			attributes.uninstall = uninstallCheckBox.Checked;
			return attributes;
		}

		private void runButton_Click(object sender, EventArgs e)
		{
			RunAttributes attributes = GetAttributes();
			MsiRunnerHandler handler = new MsiRunnerHandler(attributes);
			handler.InstallMSI(attributes.uninstall);
			ShowOutcome(handler);
		}

		private void uninstallButton_Click(object sender, EventArgs e)
		{
			MsiRunnerHandler handler = new MsiRunnerHandler(GetAttributes());
			// A failure that leaves ReturnedResult at 0 would look up ERROR_0 and read as success,
			// so a fixed text is shown instead.
			if (!handler.UninstallMSI() && handler.ReturnedResult == 0)
			{
				resultTextBox.Text = "The product could not be removed from the target machine.";
				return;
			}
			ShowOutcome(handler);
		}

		private void ShowOutcome(MsiRunnerHandler handler)
		{
			string text;
			// -1 marks a local failure, which has no installer code and carries its own message.
			if (handler.ReturnedResult == -1)
			{
				text = handler.ErrorMessage;
			}
			else
			{
				// The key is built from the code, for example ERROR_1605. A code with no string
				// falls back to the bare number.
				text = ErrorStrings.ResourceManager.GetString("ERROR_" + handler.ReturnedResult, ErrorStrings.Culture);
				if (text == null)
				{
					text = handler.ReturnedResult.ToString();
				}
			}
			// The log path is shown only if the file exists.
			if (handler.RemoteLogFile != null && File.Exists(handler.RemoteLogFile))
			{
				text += "\r\n\r\nLog: " + handler.RemoteLogFile;
			}
			resultTextBox.Text = text;
		}
	}
}
