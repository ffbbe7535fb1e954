using System;
using System.Runtime.InteropServices;

namespace Solnelio.IDSMsi
{
	/// <summary>
	/// Windows Installer database calls from msi.dll. The string buffers of MsiGetProperty and
	/// MsiRecordGetString are written in place, so callers pass a preset string of the size
	/// they give.
	/// </summary>
	public class Msidb
	{
		/// <summary>
		/// The predefined persist modes of MsiOpenDatabase, as msi.h defines them.
		/// </summary>
		public enum MSIDBOPEN
		{
			MSIDBOPEN_READONLY = 0,
			MSIDBOPEN_TRANSACT = 1,
			MSIDBOPEN_DIRECT = 2,
			MSIDBOPEN_CREATE = 3,
			MSIDBOPEN_CREATEDIRECT = 4
		}

		[DllImport("msi.dll", EntryPoint = "MsiOpenPackageW", CharSet = CharSet.Unicode)]
		public static extern int MsiOpenPackage(string szPackagePath, ref IntPtr hProduct);

		[DllImport("msi.dll", EntryPoint = "MsiGetPropertyW", CharSet = CharSet.Unicode)]
		public static extern int MsiGetProperty(IntPtr hInstall, string szName, string szValueBuf, ref int pcchValueBuf);

		[DllImport("msi.dll", EntryPoint = "MsiOpenDatabaseW", CharSet = CharSet.Unicode)]
		private static extern int MsiOpenDatabaseW(string szDatabasePath, IntPtr szPersist, ref IntPtr phDatabase);

		/// <summary>
		/// msi.h passes the persist mode as a pointer-sized value, hence the widening here.
		/// </summary>
		public static int MsiOpenDatabase(string szDatabasePath, MSIDBOPEN szPersist, ref IntPtr phDatabase)
		{
			return MsiOpenDatabaseW(szDatabasePath, new IntPtr((int)szPersist), ref phDatabase);
		}

		[DllImport("msi.dll", EntryPoint = "MsiDatabaseOpenViewW", CharSet = CharSet.Unicode)]
		public static extern int MsiDatabaseOpenView(IntPtr hDatabase, string szQuery, ref IntPtr phView);

		[DllImport("msi.dll")]
		public static extern int MsiViewExecute(IntPtr hView, IntPtr hRecord);

		[DllImport("msi.dll")]
		public static extern int MsiViewFetch(IntPtr hView, ref IntPtr phRecord);

		[DllImport("msi.dll", EntryPoint = "MsiRecordGetStringW", CharSet = CharSet.Unicode)]
		public static extern int MsiRecordGetString(IntPtr hRecord, int iField, string szValueBuf, ref int pcchValueBuf);

		[DllImport("msi.dll")]
		public static extern int MsiRecordClearData(IntPtr hRecord);

		[DllImport("msi.dll")]
		public static extern int MsiViewClose(IntPtr hView);

		[DllImport("msi.dll")]
		public static extern int MsiCloseHandle(IntPtr hAny);
	}
}
