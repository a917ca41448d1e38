/*
 * Copies a fixed set of configuration files between the product's installation folder, read from
 * the local machine registry, and an archive folder named on the command line, in either
 * direction. Main hands the arguments to startWithCommandLineArgs, which parses the -p: path and
 * the -c: command and then calls the three copy methods, swapping source and destination between
 * backup and restore. Each copy method passes single files to copyFile, which reports a missing
 * source or a failed copy through handleError instead of throwing. handleError can show a message
 * box and writes to a log file unless IsLogDisabled is true. Static fields carry the shared state:
 * whether the log was started in this process and the cached log setting.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO;

namespace MultiBISBackupRestore
{
    public class MainApplication
    {

        /// <summary>
        /// Key under HKEY_LOCAL_MACHINE where IsLogDisabled looks for the LogDisabled value.
        /// </summary>
        private const string REGISTRY_SUB_KEY_ITSEC = "SOFTWARE\\Security Systems\\Platform\\ITSec";


        /// <summary>
        /// When true, handleError also shows each error in a message box; it starts false and
        /// nothing shown here changes it.
        /// </summary>
        private static bool _messageBox = false;
        /// <summary>
        /// Last value read or set for IsLogDisabled; it only takes effect as a cache once
        /// _isLogDisabledSet is true.
        /// </summary>
        private static bool _isLogDisabled;
        private static bool _isLogDisabledSet;
        /// <summary>
        /// Stays false until the first log write of the process; handleError uses it to choose
        /// between starting a new file and appending.
        /// </summary>
        private static bool _isLogStarted;




        /// <summary>
        /// Windows Forms, used here for MessageBox, expects the main thread to run in a
        /// single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main(string[] argv)
        {
            startWithCommandLineArgs(argv);
        }

        private static void startWithCommandLineArgs(string[] argv)
        {

            try
            {
                string strArchiveDestinationPath = "";
                string strCommand = "";

                // Each argument is checked for both markers anywhere in its text, and Replace
                // strips every occurrence, so "-p:D:\Backup" gives "D:\Backup"; if a marker is
                // repeated, the last argument wins.
                for (int i = 0; i < argv.Length; i++)
                {
                    if (argv[i].IndexOf("-p:") != -1)
                    {
                        strArchiveDestinationPath = argv[i].Replace("-p:", "");
                    }

                    if (argv[i].IndexOf("-c:") != -1)
                    {
                        strCommand = argv[i].Replace("-c:", "");
                    }
                }

                // Checked before the registry is read, so a missing -p: argument ends the run with
                // a single log entry.
                if (string.IsNullOrEmpty(strArchiveDestinationPath))
                {
                    handleError(null, "Error Backup Multi BIS: Backup or Restore path is empty.");
                    return;
                }

                // getRegistryValue returns an empty string on any failure, which the next check
                // turns into a logged error.
                string strInstallationPath = getRegistryValue("SOFTWARE\\Security Systems\\Platform\\", "InstallationPath");
                if (string.IsNullOrEmpty(strInstallationPath))
                {
                    handleError(null, "Error Backup Multi BIS: Installation path is empty.");
                    return;
                }

                // The relative parts start and end with a backslash and are appended directly, so
                // "C:\BIS" becomes "C:\BIS\Connections\RemoteSitesConnector\"; copyFile relies on
                // that trailing backslash when it appends file names.
                string strRemoteSitesConnectorRelativeDirectory = "\\Connections\\RemoteSitesConnector\\";
                string strDistributedBISReportsRelativeDirectory = "\\Tools\\DistributedBISReports\\";
                string strBISClientProxyWcfServerRelativeDirectory = "\\Platform\\BisClientProxyWcfServer\\";

                // Any value other than "backup" or "restore", in any case, including a missing -c:
                // argument, is logged and ends the run without copying.
                switch (strCommand.ToLower())
                {
                    case "backup":
                        // Backup copies from the installation folder into the archive; the restore
                        // case passes the same paths with the arguments reversed.
                        CopyRemoteSitesConnectorFiles(strInstallationPath + strRemoteSitesConnectorRelativeDirectory, strArchiveDestinationPath + strRemoteSitesConnectorRelativeDirectory);
                        CopyDistributedBISReportsFiles(strInstallationPath + strDistributedBISReportsRelativeDirectory, strArchiveDestinationPath + strDistributedBISReportsRelativeDirectory);
                        CopyBISClientProxyWcfServerFiles(strInstallationPath + strBISClientProxyWcfServerRelativeDirectory, strArchiveDestinationPath + strBISClientProxyWcfServerRelativeDirectory);
                        break;

                    case "restore":
                        CopyRemoteSitesConnectorFiles(strArchiveDestinationPath + strRemoteSitesConnectorRelativeDirectory, strInstallationPath + strRemoteSitesConnectorRelativeDirectory);
                        CopyDistributedBISReportsFiles(strArchiveDestinationPath + strDistributedBISReportsRelativeDirectory, strInstallationPath + strDistributedBISReportsRelativeDirectory);
                        CopyBISClientProxyWcfServerFiles(strArchiveDestinationPath + strBISClientProxyWcfServerRelativeDirectory, strInstallationPath + strBISClientProxyWcfServerRelativeDirectory);
                        break;

                    default:
                        handleError(null, "Error Backup Multi BIS: Backup or Restore command is missing or unknown.");
                        break;
                }

            }
            catch (Exception ex)
            {
                // Catches whatever the parsing or the copy methods let through, and logs it with
                // an empty message.
                handleError(ex);
            }
        }

        // Copy File Remote Site Connector
        private static void CopyRemoteSitesConnectorFiles(string sourcePath, string destinationPath)
        {
            // Holds the name of the file being handled so that the catch can name it in the error
            // message.
            string strFileCopy = "";
            try
            {
                string sourcePathLocal = sourcePath;
                string destinationPathLocal = destinationPath;

                // RemoteSitesConnector.DetectorTypes.xml
                strFileCopy = "RemoteSitesConnector.DetectorTypes.xml";
                // Sits in the connector folder itself, not in a numbered instance folder.
                copyFile(sourcePathLocal, destinationPathLocal, strFileCopy);

                // RemoteSitesConnector (0..10)
                for (int i = 0; i <= 10; i++)
                {
                    // Instance 0 has no suffix: i = 0 gives
                    // "RemoteSitesConnector\OpcRsc.exe.config" and i = 3 gives
                    // "RemoteSitesConnector3\OpcRsc3.exe.config", so eleven folders are tried.
                    // Each absent folder leaves two "File not found" log entries.
                    string RemoteSiteConnectorNo = i == 0 ? "" : i.ToString();

                    sourcePathLocal = sourcePath + "RemoteSitesConnector" + RemoteSiteConnectorNo + "\\";
                    destinationPathLocal = destinationPath + "RemoteSitesConnector" + RemoteSiteConnectorNo + "\\";

                    // RemoteSitesConnector/Opc.Rsc
                    strFileCopy = "OpcRsc" + RemoteSiteConnectorNo + ".exe.config";
                    copyFile(sourcePathLocal, destinationPathLocal, strFileCopy);

                    // RemoteSitesConnector/OpcRemoteSitesConnector
                    strFileCopy = "OpcRemoteSitesConnector.config.crp";
                    copyFile(sourcePathLocal, destinationPathLocal, strFileCopy);

                    // RemoteSitesConnector/RemoteAddresses
                    sourcePathLocal = sourcePath + "RemoteSitesConnector" + RemoteSiteConnectorNo + "\\RemoteAddresses\\";
                    destinationPathLocal = destinationPath + "RemoteSitesConnector" + RemoteSiteConnectorNo + "\\RemoteAddresses\\";
                    // This folder is optional, and its absence is not logged; only files with the
                    // .expcrp extension are copied.
                    if (Directory.Exists(sourcePathLocal))
                    {
                        // GetFiles returns full paths, so Path.GetFileName reduces each one to the
                        // bare name that copyFile joins to both folders.
                        string[] files = Directory.GetFiles(sourcePathLocal, "*.expcrp");
                        foreach (var file in files)
                        {
                            copyFile(sourcePathLocal, destinationPathLocal, Path.GetFileName(file));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only for errors that copyFile does not already catch itself.
                handleError(ex, "Error Backup Multi BIS: cannot copy " + strFileCopy);
            }
        }

        // Copy file Distributed Reports
        private static void CopyDistributedBISReportsFiles(string sourcePath, string destinationPath)
        {
            string strFileCopy = "";
            try
            {
                // Distributed Reports Server
                strFileCopy = "DistributedReports.config";
                // The only file copied for the reports component; a missing file is logged by
                // copyFile.
                copyFile(sourcePath, destinationPath, strFileCopy);
            }
            catch (Exception ex)
            {
                handleError(ex, "Error Backup Distributed BIS Reports: cannot copy " + strFileCopy);
            }
        }

        // Copy file Bis Client Proxy WCF Server
        private static void CopyBISClientProxyWcfServerFiles(string sourcePath, string destinationPath)
        {
            string strFileCopy = "";
            try
            {
                // Bis Client Proxy WCF Server
                strFileCopy = "BisClientProxyWcfServer.exe.config";
                copyFile(sourcePath, destinationPath, strFileCopy);
            }
            catch (Exception ex)
            {
                handleError(ex, "Error Backup BIS Client Proxy WCF Server: cannot copy " + strFileCopy);
            }
        }

        private static void handleError(Exception ex, string message)
        {
            // Errors raised by the code itself pass null, so their entries carry no exception
            // text.
            string exMessage = (ex != null) ? ex.Message : "";

            if (_messageBox)
            {
                // Joins the message and the exception text with a carriage return.
                MessageBox.Show(message + "\r" + exMessage);
            }

            if (!IsLogDisabled)
            {
                // The first call of a run replaces the log of the run before; each call then adds
                // its entry, so every error of a run is kept.
                string sLogPath = "c:\\S3k_Logging\\RemoteSitesConnectorConfigurator\\";
                // A fixed location, independent of the installation path and the archive path.
                string sLogFile = "c:\\S3k_Logging\\RemoteSitesConnectorConfigurator\\MultiBISBackupRestore.log";

                // Check if directory exist          
                if (!Directory.Exists(sLogPath))
                    Directory.CreateDirectory(sLogPath);

                // Delete old log file 
                if (!_isLogStarted && File.Exists(sLogFile)) File.Delete(sLogFile);

                // Write in the log
                TextWriter tw = new StreamWriter(sLogFile, _isLogStarted);
                // Set right after the writer opens, so every later call in this process appends
                // instead of starting a new file.
                _isLogStarted = true;
                // Each entry is the date and time, a tab, the message, a tab and the exception
                // text, on a single line.
                tw.WriteLine(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + "\t" + message + "\t" + exMessage);
                tw.Close();
            }
        }

        /// <summary>
        /// Used by the top-level catch, which has no message of its own, so the entry holds only
        /// the exception text.
        /// </summary>
        private static void handleError(Exception ex)
        {
            handleError(ex, "");
        }

        /// <summary>
        /// Reads a value under HKEY_LOCAL_MACHINE and returns it as a string, or an empty string on
        /// any failure.
        /// </summary>
        private static string getRegistryValue(string subkey, string regValue)
        {

            // Call with Local Machine
            Microsoft.Win32.RegistryKey reg = null;
            string iPath = "";

            try
            {
                reg = Registry.LocalMachine.OpenSubKey(subkey);
                // A missing key or value makes this throw, which the catch swallows, so the result
                // is an empty string, which the caller reports as an empty installation path.
                iPath = reg.GetValue(regValue).ToString();

            }
            catch
            {
                // do nothing
            }
            finally
            {
                // Runs whether or not GetValue threw, so the key opened above is always closed.
                if (reg != null)
                {
                    reg.Close();
                }
            }

            return iPath;
        }

        // Copies a file from the source folder to the destination folder
        private static void copyFile(string sourcePath, string destinationPath, string fileName)
        {
            try
            {
                // The destination folder is created only when the source file exists, so absent
                // connector instances leave no empty folders behind.
                if (File.Exists(sourcePath + fileName))
                {
                    if (!Directory.Exists(destinationPath))
                    {
                        Directory.CreateDirectory(destinationPath);
                    }

                    // Overwrite is true, so an existing file at the destination is replaced
                    // without warning.
                    File.Copy(sourcePath + fileName, destinationPath + fileName, true);
                }
                else
                {
                    handleError(null, "Error Multi BIS: File not found. Copy from '" + sourcePath + fileName + "' to '" + destinationPath + fileName + "'");
                }
            }
            catch (Exception ex)
            {
                // Covers failures of the folder creation or the copy itself, logging both full
                // paths.
                handleError(ex, "Error Multi BIS: Copy from '" + sourcePath + fileName + "' to '" + destinationPath + fileName + "'");
            }
        }

        #region Parameters

        /// <summary>
        /// If false the Log is enabled else the Log is disabled
        /// </summary>
        public static bool IsLogDisabled
        {
            get
            {
                // Until a value is set through the setter, the property reads the registry on
                // every access.
                if (_isLogDisabledSet)
                    return _isLogDisabled;

                // With no key, no value or an unparsable value, the property stays false, which
                // keeps logging on.
                _isLogDisabled = false;
                try
                {
                    string sKeyName = "LogDisabled";
                    using (RegistryKey itSecKey = Registry.LocalMachine.OpenSubKey(REGISTRY_SUB_KEY_ITSEC))
                    {
                        bool logDisable;
                        if (itSecKey != null && itSecKey.GetValue(sKeyName) != null)
                        {
                            // Boolean.TryParse accepts only "True" or "False" in any case; a DWORD
                            // of 1 converts to "1", fails to parse and leaves logging on.
                            if (Boolean.TryParse(Convert.ToString(itSecKey.GetValue(sKeyName)), out logDisable))
                                _isLogDisabled = logDisable;
                        }
                    }
                }
                catch (Exception)
                {

                }
                return _isLogDisabled;
            }
            set
            {
                // After this runs, the getter returns the stored value and no longer reads the
                // registry.
                _isLogDisabled = value;
                _isLogDisabledSet = true;
            }
        }

        #endregion
    }
}
