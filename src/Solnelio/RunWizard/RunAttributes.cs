/*
 * Bundles the settings for one run into a value type with public fields only, and does no checking
 * or defaulting of its own.
 */
using System.Collections;
using System.Windows.Forms;
using System.Security.Cryptography;
using Solnelio;

namespace Solnelio.RunWizard {
    public struct RunAttributes 
    {
        public string msi_file;
        /// <summary>
        /// ArrayList is a reference type, so copies of this struct share one list, and a change
        /// made through one copy shows in every copy.
        /// </summary>
        public ArrayList transforms;
        public string machineName;
        public string username;
        public string password;
        public bool silent;
        public bool uninstall;
        public bool logfile;
        public string logfile_name;
        public bool runlog_file;
        public bool local;
        public string commandline;
        public string transformProperty;
    }
}
