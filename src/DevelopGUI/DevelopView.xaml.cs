/*
 * Developer tools panel whose click handlers open working folders and inspect or edit machine-wide
 * registry state used for pending reboots. Folder handlers resolve paths through ApplicationState
 * and hand them to SystemService.StartExternalProcess with empty arguments. Registry handlers work
 * under HKEY_LOCAL_MACHINE and report failures through MessageHandler instead of throwing. Writing
 * there needs administrator rights, so without them those handlers only log the error.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

using Microsoft.Win32;

using torneTec.SessionManagerGUI.UserMessages;

namespace torneTec.SessionManagerGUI.DevelopGUI
{
    /// <summary>
    /// Interaction logic for DevelopView.xaml
    /// </summary>
    public partial class DevelopView : UserControl
    {
        #region Fields

        /// <summary>
        /// Windows keeps boot-time file renames and deletions in the multi-string
        /// PendingFileRenameOperations value under this key.
        /// </summary>
        private const string PendingRebootKey = @"SYSTEM\CurrentControlSet\Control\Session Manager";
        private const string PendingRebootValue = "PendingFileRenameOperations";

        #endregion

        #region Constructors

        public DevelopView()
        {
            InitializeComponent();
        }
        #endregion

        #region Button handler
        private void buttonExploreTempDir_Click(object sender, RoutedEventArgs e)
        {
            SystemService.StartExternalProcess(ApplicationState.Instance.DemandSessionManagerTempFolder().FullName, string.Empty);
        }

        private void buttonExploreBinDir_Click(object sender, RoutedEventArgs e)
        {
            SystemService.StartExternalProcess(ApplicationState.Instance.AppDirBin, string.Empty);
        }

        private void buttonExploreAppDataDir_Click(object sender, RoutedEventArgs e)
        {
            DirectoryInfo dInfo;
            // When the path cannot be obtained, the click does nothing.
            if (ApplicationState.Instance.TryGetAppDataPath(out dInfo))
            {
                SystemService.StartExternalProcess(dInfo.FullName, string.Empty);
            }
        }

        private void ButtonExploreConfigDir_Click(object sender, RoutedEventArgs e)
        {
            DirectoryInfo dInfo;
            if (ApplicationState.Instance.TryGetAppDataConfigFolder(out dInfo))
            {
                SystemService.StartExternalProcess(dInfo.FullName, string.Empty);
            }
        }

        private void ButtonExploreLicBDir_Click(object sender, RoutedEventArgs e)
        {
            DirectoryInfo dInfo;
            if (ApplicationState.Instance.TryGetAppDataLicBFolder(out dInfo))
            {
                SystemService.StartExternalProcess(dInfo.FullName, string.Empty);
            }
        }

        private void ButtonExploreAddDataTORNETECDir_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // ALLUSERSPROFILE e.g. c:\ProgramData
                string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                DirectoryInfo dInfo = new DirectoryInfo(path);
                // CreateSubdirectory returns the folder whether it already existed or was just
                // made, so the first click also creates it; any failure is swallowed and the click
                // does nothing.
                DirectoryInfo dInfoTornetec = dInfo.CreateSubdirectory("torneTec");
                SystemService.StartExternalProcess(dInfoTornetec.FullName, string.Empty);
            }
            catch { }
        }

        private void ButtonClearLog_Click(object sender, RoutedEventArgs e)
        {
            MessageHandler.Instance.ClearTrace();
        }

        private void ButtonShowLog_Click(object sender, RoutedEventArgs e)
        {
            MessageHandler.Instance.ShowTrace();
        }

        private void ButtonCleardSPACEPendingReboot_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string path = @"SOFTWARE\torneTec\_PendingReboot";

                // this will throw an exception if you have not Admin privileges
                // e.g. use Visual Studio in admin mode
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
                {
                    // Opening read-only here only tests that the key exists; a missing key means
                    // there is nothing to delete.
                    if (key != null)
                    {
                        // The handle is closed before DeleteSubKey runs. Passing false means a key
                        // removed in the meantime is not an error, while a key that still has
                        // subkeys makes DeleteSubKey throw, which is logged.
                        key.Close();
                        Registry.LocalMachine.DeleteSubKey(path, false);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Failed deleting subkey.", ex, true);
            }
        }

        private void ButtonSetdSPACEPendingReboot_Click(object sender, RoutedEventArgs e)
        {
            // CreateSubKey opens the key if it exists or creates it; the empty block disposes it
            // at once, since only the key's presence serves as the flag.
            try
            {
                // this will throw an exception if you have not Admin privileges
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\torneTec\_PendingReboot"))
                {
                }
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Failed creating subkey.", ex, true);
            }
        }

        private void ButtonExportPendingReboot_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = Properties.Resources.Lic_TextFilesFilter;
            dialog.FileName = "PendingFileRenameOperations.txt";

            // Nothing is read or written when the dialog is cancelled.
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(PendingRebootKey))
                    {
                        // The value is read as string[], so a missing key, a missing value or a
                        // value of another type all produce an empty file rather than an error.
                        string[] operations = key == null ? null : key.GetValue(PendingRebootValue) as string[];
                        File.WriteAllLines(dialog.FileName, operations ?? new string[0]);
                    }
                }
                catch (Exception ex)
                {
                    MessageHandler.Instance.WriteExceptionToLog("Failed exporting the pending file rename operations.", ex, true);
                }
            }
        }

        private void ButtonClearPendingReboot_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // this will throw an exception if you have not Admin privileges
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(PendingRebootKey, true))
                {
                    // The key is opened writable, which needs administrator rights. DeleteValue
                    // with false ignores a value that is already absent, and removing the value
                    // discards every queued boot-time rename.
                    if (key != null)
                    {
                        key.DeleteValue(PendingRebootValue, false);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Failed deleting the pending file rename operations.", ex, true);
            }
        }

        #endregion
    } // class
} // namespace
