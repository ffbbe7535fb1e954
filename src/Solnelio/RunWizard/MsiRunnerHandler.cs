using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Solnelio.IDSMsi;
using Solnelio.RemoteExecute;

namespace Solnelio.RunWizard
{
	internal class MsiRunnerHandler
	{
		private RunAttributes runInformation;
		private int returnedResult;
		private string errorMessage;
		private string remoteLogFile;

		/// <summary>
		/// Holds the value from RemoteExecute.CreateProcess, 1605 when the product is not
		/// installed, 2005 when the package has uncompressed media, or -1 for a local error.
		/// </summary>
		public int ReturnedResult
		{
			get { return returnedResult; }
			set { returnedResult = value; }
		}

		public string ErrorMessage
		{
			get { return errorMessage; }
			set { errorMessage = value; }
		}

		public string RemoteLogFile
		{
			get { return remoteLogFile; }
			set { remoteLogFile = value; }
		}

		public MsiRunnerHandler(RunAttributes attributes)
		{
			runInformation = attributes;
		}

		public bool InstallMSI(Boolean uninstall)
		{
			Trace.WriteLine("Entering InstallMSI");

			// Uncompressed source files sit beside the package and are never copied, so such
			// packages are rejected before anything reaches the remote share.
			if (HasUncompressedMediaFiles(runInformation.msi_file))
			{
				returnedResult = 2005;
				return false;
			}

			ArrayList cabsToCopy = GetCabsToCopy(runInformation.msi_file);

			// The admin$ share is the remote Windows folder, so the copies land in its temp
			// subfolder.
			String remoteDir = "\\\\" + runInformation.machineName + "\\admin$\\temp";
			string remoteFileName = remoteDir + "\\" + Path.GetFileName(runInformation.msi_file);

			try
			{
				if (!Directory.Exists(remoteDir))
				{
					try
					{
						Directory.CreateDirectory(remoteDir);
					}
					catch (Exception e)
					{
						errorMessage = String.Format("Could not create the directory {0}. \r\nConnect to it manually and try again.\r\n\r\n{1}", remoteDir, e.Message);
						returnedResult = -1;
						Trace.WriteLine(e);
						return false;
					}
				}

				//Copy the msi file to a common location
				if (File.Exists(remoteFileName))
				{
					// File.Copy without overwrite throws when the target exists, hence the delete
					// first.
					File.Delete(remoteFileName);
				}
				File.Copy(runInformation.msi_file, remoteFileName);

				//Copy the transform files to a common location
				foreach (String file in runInformation.transforms)
				{
					String tempFile = remoteDir + "\\" + Path.GetFileName(file);
					if (File.Exists(tempFile))
					{
						File.Delete(tempFile);
					}
					File.Copy(file, tempFile);
				}

				//Copy the cabs to a common location
				string sourceDir = Path.GetDirectoryName(runInformation.msi_file);
				foreach (String cab in cabsToCopy)
				{
					String tempCab = remoteDir + "\\" + cab;
					if (File.Exists(tempCab))
					{
						File.Delete(tempCab);
					}
					// Cabinet names from the Media table are taken relative to the package's own
					// folder.
					File.Copy(sourceDir + "\\" + cab, tempCab);
				}

				//Make sure that there is no old log file lying around
				RemoteLogFile = Path.GetDirectoryName(remoteFileName) + "\\" + Path.GetFileNameWithoutExtension(remoteFileName) + ".log";
				if (File.Exists(RemoteLogFile))
				{
					try
					{
						// A stale log that cannot be removed is only traced; the install still
						// runs.
						File.Delete(RemoteLogFile);
					}
					catch (Exception e)
					{
						Trace.WriteLine(e.ToString());
					}
				}

				//Do the install
				string commandLine = "msiexec.exe -i \"" + remoteFileName + "\" -q /l \"" + RemoteLogFile + "\" " + runInformation.transformProperty;
				if (uninstall)
				{
					string productName = GetProductName(runInformation.msi_file);

					// Returning here still runs the finally block, so the copied files are
					// removed.
					if (!RemoteExecute.RemoteExecute.IsAppInstalled(runInformation.machineName, productName.Trim().TrimEnd(new char[] {'\0'}), runInformation.username, runInformation.password))
					{
						returnedResult = 1605; 
						return false;
					}
					commandLine = "msiexec.exe -x \"" + remoteFileName + "\" -q /l \"" + RemoteLogFile + "\" " + runInformation.transformProperty;
				}

				Trace.WriteLine("Calling RemoteExecute");

				ReturnedResult = RemoteExecute.RemoteExecute.CreateProcess(
					runInformation.machineName,
					commandLine,
					runInformation.username,
					runInformation.password);

				Trace.WriteLine("RemoteExecute Returned");
			}
			catch (Exception e)
			{
				string messageLower = e.Message.ToLower().Trim();
				// The lower-cased message is matched exactly, so any other wording falls through
				// to the raw message.
				if (messageLower.Equals("not found"))
				{
					ErrorMessage = "The management class 'Win32_Product' was not found on the target machine.\r\nFrom Add/Remove Windows Components, select to install WMI Windows Installer Provider from within the Management and Monitoring Tools section.";
				}
				else
				{
					ErrorMessage = e.Message;
				}
				returnedResult = -1;
				Trace.WriteLine(e);
				return false;
			}
			finally
			{
				// Runs on every exit after the copy, including the 1605 return and exceptions;
				// cleanup errors are only traced so they never replace the result.
				try
				{
					Trace.WriteLine("Deleting files.");
					//Delete the remote .msi file
					File.Delete(remoteFileName);

					//Delete the transforms
					foreach (String file in runInformation.transforms)
					{
						String tempFile = remoteDir + "\\" + Path.GetFileName(file);
						File.Delete(tempFile);
					}

					//Delete the cabs
					foreach (String cab in cabsToCopy)
					{
						string tempCab = remoteDir + "\\" + cab;
						if (File.Exists(tempCab))
						{
							File.Delete(tempCab);
						}
					}
				}
				catch (Exception e)
				{
					Trace.WriteLine(e);
				}
			}

			Trace.WriteLine("Returning.");
			return true;
		}

		/// <summary>
		/// Removes by product name through RemoteExecute, with nothing copied; an exception yields
		/// false with ErrorMessage left unchanged.
		/// </summary>
		public bool UninstallMSI()
		{
			//Get the Product name from the database
			string productName = GetProductName(runInformation.msi_file);

			try
			{
				if (!RemoteExecute.RemoteExecute.IsAppInstalled(runInformation.machineName, productName.Trim().TrimEnd(new char[] {'\0'}), runInformation.username, runInformation.password))
				{
					returnedResult = 1605; 
					return false;
				}
				else
				{
					return RemoteExecute.RemoteExecute.UninstallApp(runInformation.machineName,  productName.Trim().TrimEnd(new char[] {'\0'}), runInformation.username, runInformation.password);
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e);
			}
			return false;
		}

		private string GetProductName(string fileName)
		{
			//Get the Product name from the database
			IntPtr hDatabase = IntPtr.Zero;
			Msidb.MsiOpenPackage(fileName, ref hDatabase);
			// MsiGetProperty fills a fixed 255-character buffer; trailing spaces and NULs are
			// trimmed afterwards.
			string productName = new string(' ', 255); 
			int size = 255; 
			Msidb.MsiGetProperty(hDatabase, "ProductName", productName, ref size); 
			Msidb.MsiCloseHandle(hDatabase);
			productName = productName.Trim().TrimEnd(new char[] {'\0'});
			return productName;
		}

		private ArrayList GetCabsToCopy(string fileName)
		{
			ArrayList cabsToCopy = new ArrayList();

			IntPtr hDatabase = IntPtr.Zero;
			Msidb.MsiOpenDatabase(fileName, Msidb.MSIDBOPEN.MSIDBOPEN_READONLY, ref hDatabase);

			IntPtr hView = IntPtr.Zero;
			Msidb.MsiDatabaseOpenView(hDatabase, "SELECT * FROM `Media`", ref hView);
			Msidb.MsiViewExecute(hView, IntPtr.Zero);

			IntPtr hRecord = IntPtr.Zero;
			// A fetch result of 0 means a row was returned; the loop ends when the view is
			// exhausted.
			while (Msidb.MsiViewFetch(hView, ref hRecord) == 0)
			{
				string szBuffer = new string(' ', 255); 
				int bufferSize = 255; 
				// Field 4 of the Media table is Cabinet; a leading '#' marks a cabinet stored
				// inside the package, which needs no copy.
				Msidb.MsiRecordGetString(hRecord, 4, szBuffer, ref bufferSize);
				if (!szBuffer.StartsWith("#"))
				{
					cabsToCopy.Add(szBuffer.Trim().TrimEnd(new char[] {'\0'}).Trim());
				}
				Msidb.MsiRecordClearData(hRecord);
				Msidb.MsiCloseHandle(hRecord);
			}
			Msidb.MsiViewClose(hView);
			Msidb.MsiCloseHandle(hView);
			Msidb.MsiCloseHandle(hRecord);
			Msidb.MsiCloseHandle(hDatabase);

			return cabsToCopy;
		}

		private bool HasUncompressedMediaFiles(string fileName)
		{
			IntPtr hDatabase = IntPtr.Zero;
			Msidb.MsiOpenDatabase(fileName, Msidb.MSIDBOPEN.MSIDBOPEN_READONLY, ref hDatabase);

			IntPtr hView = IntPtr.Zero;
			Msidb.MsiDatabaseOpenView(hDatabase, "SELECT * FROM `Media` WHERE `Cabinet` is Null", ref hView);
			Msidb.MsiViewExecute(hView, IntPtr.Zero);

			IntPtr hRecord = IntPtr.Zero;
			// One fetch is enough, since any matching row means uncompressed media; hRecord stays
			// zero when there is none.
			Msidb.MsiViewFetch(hView, ref hRecord);
			Msidb.MsiViewClose(hView);
			Msidb.MsiCloseHandle(hView);
			try
			{
				if (hRecord != IntPtr.Zero)
				{
					return true;
				}
			}
			finally
			{
				Msidb.MsiCloseHandle(hRecord);
				Msidb.MsiCloseHandle(hDatabase);
			}
			return false;
		}
	}
}
