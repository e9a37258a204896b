/*
 * Code-behind for a WPF license management control: it exposes the static tables of its view
 * models for data binding and reacts to buttons, menu items, grid edits and tab focus. Key store
 * files feed a key disk tree, and checking nodes in that tree adds or removes entries in the
 * installation key and runtime license lists. The select-all header checkboxes are recomputed
 * after each selection change. Long operations go through DoWorkAsyncronously, which locks the
 * license tabs and shows a progress overlay before a BackgroundWorker runs; each completion
 * handler must then call StopProgressBar and unlock the tabs on the UI thread. License borrowing
 * actions share one BorrowConfig instance, an admin-mode flag, and dirty flags that decide when
 * local and server borrow state is fetched again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DevExpress.Xpf.Grid;
using torneTec.SessionManagerInterfaces;
using torneTec.SessionManagerGUI;
using torneTec.SessionManagerGUI.LicenseKeyStore;
using torneTec.SessionManagerGUI.Mail;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerGUI.Utils;
using torneTec.SessionManagerGUI.Validator;
using torneTec.SessionManagerGUI.LicenseInfoView.LicenseBorrowing;

namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    /// <summary>
    /// This control shows different information corresponding to license management.
    /// </summary>
    public partial class LicenseInfoView : UserControl, IUpdateView, INotifyPropertyChanged
    {
        #region Construction

       /// <summary>
        /// Initializes a new instance of the <see cref="LicenseInfoView"/> class.
        /// </summary>
        /// <remarks>
        /// Usage of ObservableCollection ensures, that
        /// new or removed tools are immediately recognized in GUI.
        /// </remarks>
        public LicenseInfoView(ISessionManager sessionManager)
        {
            // The session manager is kept only so it can be handed to the renew-and-add dialogs
            // opened from the keystore and file buttons.
            this.sessionManager = sessionManager;
            
            // Each table property is pointed at the static Table collection of its view model, so
            // XAML bindings and the static helper methods below work on the same collection
            // instance. These auto-properties raise no change notification, so the assignments
            // must happen before InitializeComponent creates the bindings; assigning them later
            // would leave the grids bound to null.
            KeyTable = InstallationKeyInfo.Table;
            RuntimeTable = RuntimeLicenseInfo.Table;
            KeyDiskTable = KeyDiskViewModel.Table;            
            RuntimeLicenseTable = RuntimeLicenseViewModel.Table;
            NetworkLicenseTable = NetLicenseViewModel.Table;
            BorrowableLicenseTable = BorrowableLicenseViewModel.Table;
            FNLServerUsageTable = FNLServerUsageInfoViewModel.Table;
            LocalBorrowUsageTable = LocalBorrowInfoViewModel.Table;
            MacAddressTable = MacAddressViewModel.Table;
            DongleTable = DongleViewModel.Table;
            // The backing field already holds false, so the setter raises no notification here;
            // the line only makes the starting mode explicit.
            LicenseBorrowingAdminMode = false;

            // Header checkbox state and row selections are cleared together, so the select-all
            // checkboxes and the rows agree when the control first appears.
            SelectAllNetLic = false;
            RuntimeLicenseViewModel.SetIsSelectedForAll(false);
            BorrowableLicenseViewModel.SetIsSelectedForAllSelectable(false);

            // One borrowing configuration object is created per control and reused by every
            // borrowing handler; its setter is private, so bindings keep seeing this instance.
            BorrowConfig = new BorrowConfigurationInfoViewModel();

            this.InitializeComponent();
        }
        #endregion      

        #region Fields

        private ISessionManager sessionManager;
        private bool licenseBorrowingAdminMode;
        /// <summary>
        /// Set once the borrowing tab has received focus and started its first server retrieval.
        /// This class only ever sets it to true, so later focus events never prompt again.
        /// </summary>
        private bool licBorStartupRetrieveDataDone = false;
        /// <summary>
        /// One-shot guard for the first automatic refresh of the local borrow state tab.
        /// </summary>
        private bool localBorrowStateRefreshDataDone = false;
        /// <summary>
        /// One-shot guard for the first automatic refresh of the server state tab.
        /// </summary>
        private bool serverStateRefreshDataDone = false;
        /// <summary>
        /// Both dirty flags start true, so the first refresh of each state tab fetches data.
        /// Borrow, return, reinitialisation and server-relevant configuration saves set them again,
        /// and only a successful refresh clears them.
        /// </summary>
        private bool isDataLocalBorrowStateDirty = true;
        private bool isDataServerStateDirty = true;
        /// <summary>
        /// Initial indicator values, shown until a server retrieval calls SetLicBServerAvailable or
        /// SetLicBServerUnAvailable.
        /// </summary>
        private Brush serverAvailabilityColor = Brushes.Black;
        private string serverAvailabilityText = "Server state: unknown.";

        #endregion

        #region public Properties

        /// <summary>
        /// Bound list of connected dongles. RefreshConnectedDongles repopulates it through
        /// DongleViewModel.Refresh when the dongles tab is selected or its refresh button is
        /// pressed.
        /// </summary>
        public ObservableCollection<DongleViewModel> DongleTable { get; set; }
        /// <summary>
        /// Gets the key table display items.
        /// </summary>
        /// <value>The key table.</value>

        public ObservableCollection<InstallationKeyInfo> KeyTable { get; set; }
        /// <summary>
        /// Gets the runtime license display items.
        /// </summary>
        /// <value>The runtime table.</value>
        public ObservableCollection<RuntimeLicenseInfo> RuntimeTable { get; set; }

        /// <summary>
        /// Gets the configuration info display items
        /// </summary>
        /// <value>The configuration info table</value>
        public ObservableCollection<ConfigurationInfo> ConfigurationInfos { get; set; }

        /// <summary>
        /// Borrowing configuration shared by all borrowing handlers: it checks the admin password,
        /// validates and saves server settings, imports and exports configuration files, and
        /// supplies the tab texts.
        /// </summary>
        public BorrowConfigurationInfoViewModel BorrowConfig { get; private set; }

        /// <summary>
        /// Gets the key disk table.
        /// </summary>
        /// <value>The key disk table.</value>
        public ObservableCollection<KeyDiskViewModel> KeyDiskTable { get; set; }

        /// <summary>
        /// Gets the runtime license table.
        /// </summary>
        /// <value>The runtime license table.</value>
        public ObservableCollection<RuntimeLicenseViewModel> RuntimeLicenseTable { get; set; }

        /// <summary>
        /// Gets the network license table.
        /// </summary>
        /// <value>The network license table.</value>
        public ObservableCollection<NetLicenseViewModel> NetworkLicenseTable { get; set; }

        /// <summary>
        /// Rows of the borrowing grid. The borrow, return and multi-edit handlers iterate this
        /// collection and act on the rows whose IsSelected is true.
        /// </summary>
        public ObservableCollection<BorrowableLicenseViewModel> BorrowableLicenseTable
        {
            get; set;
        }

        /// <summary>
        /// Server-side usage rows, filled in two steps by RefreshDataServerState; declining its
        /// prompt empties them.
        /// </summary>
        public ObservableCollection<FNLServerUsageInfoViewModel> FNLServerUsageTable
        {
            get;
            private set;
        }

        /// <summary>
        /// Locally borrowed licenses, refilled synchronously by RefreshDataLocalBorrowState.
        /// </summary>
        public ObservableCollection<LocalBorrowInfoViewModel> LocalBorrowUsageTable
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the MAC address table.
        /// </summary>
        /// <value>The MAC address table.</value>
        public ObservableCollection<MacAddressViewModel> MacAddressTable { get; set; }
        #endregion

        #region IUpdateView

        public void Update()
        {
            // Empty due to limitation of IUpateView.
        }
        #region license borrowing server functionality

        /// <summary>
        /// Retrieves the license data from the license borrowing server.
        /// </summary>
        private void RetrieveDataFromLicenseBorrowingServer(bool force)
        {
            // When force is true the confirmation is skipped. Otherwise the user must press OK,
            // and Cancel leaves the table and the server indicator unchanged.
            bool retrieve = false;

            if (force)
            {
                retrieve = true;
            }
            else
            {
                StringBuilder warningBuilder = new StringBuilder();
                warningBuilder.AppendLine("Retrieving information from the license borrowing server may be time consuming.");
                warningBuilder.AppendLine();
                warningBuilder.AppendLine();
                warningBuilder.AppendLine("Press Ok to proceed or Cancel to abort.");

                // This call logs the text and also shows a modal box; its result decides whether
                // the retrieval continues.
                MessageBoxResult dialogResult = MessageHandler.Instance.WriteToLogAndDisplay(
                    warningBuilder.ToString(),
                    Properties.Resources.IM_CaptionInstallationManager,
                    MessageBoxButton.OKCancel, MessageBoxImage.Information);

                retrieve = dialogResult == MessageBoxResult.OK;
            }

            if (retrieve)
            {
                // Without a borrowing configuration nothing is retrieved and no message is shown,
                // even when force is true.
                if (ApplicationState.Instance.IsConfiguredForLicenseBorrowing())
                {
                    try
                    {
                        // The worker lambda writes this flag and the completion lambda reads it.
                        // BackgroundWorker raises RunWorkerCompleted only after DoWork has
                        // returned, so the completion sees the final value.
                        bool success = false;
                        DoWorkAsyncronously(
                            (sender, e) =>
                            {

                                // Exceptions are caught inside the worker, so eX.Error stays null.
                                // A failure shows up only as success being false, which turns the
                                // indicator red.
                                try
                                {
                                    // The admin flag decides how the borrowable rows are prepared,
                                    // and the boolean result alone marks the server as reachable
                                    // or not.
                                    success = BorrowableLicenseViewModel.PrepareForUpdate(LicenseBorrowingAdminMode);
                                    

                                    MessageHandler.Instance.WriteToLog("License Borrowing successfully initialized.", false);
                                }
                                catch (Exception ex)
                                {
                                    MessageHandler.Instance.WriteExceptionToLog("The initialization of license borrowing failed.", ex, true);
                                }
                            },
                            "Reading licenses from the license borrowing server ...",
                            (sender, e) =>
                            {
                                // Runs on the UI thread, because the worker was started from it,
                                // so controls and bound collections may be touched here. The
                                // overlay and tab lock are removed first, so the control is usable
                                // again once the final message box closes.
                                StopProgressBar();
                                ApplicationState.Instance.MainWindowViewModel.SetTabAccessibilityForAsyncLicenseActions(true);

                                // Success gives the green connected state, failure the red
                                // unconnected state; both update colour and text together.
                                if (success)
                                {
                                    SetLicBServerAvailable();
                                }
                                else
                                {
                                    SetLicBServerUnAvailable();
                                }

                                // The borrowable view is updated for both outcomes, followed by
                                // the completion message and a redraw of the key disk tree.
                                BorrowableLicenseViewModel.UpdateView();

                                NotifyUserActionCompleted("Reading licenses from the license borrowing server completed.");
                                treeListControlKeyDisk.RefreshData();
                            });
                        
                    }
                    catch (Exception ex)
                    {
                        // This catch only sees exceptions thrown while the worker is set up and
                        // started; exceptions inside the lambdas happen later on other call
                        // stacks.
                        string msg = "Reading licenses from the license borrowing server failed.";
                        MessageHandler.Instance.WriteExceptionToLog(msg, ex, false);
                        NotifyUserActionCompleted(msg);
                    }
                }
            }
        }
        #endregion

        #endregion

        #region License Borrowing

        #region Properties

        /// <summary>
        /// True while the borrowing administrator is logged in. It is set only by login and logout,
        /// and it is passed to view model methods so rows switch between admin and user behaviour.
        /// </summary>
        public bool LicenseBorrowingAdminMode
        {
            get { return licenseBorrowingAdminMode;  }

            private set
            {
                // Notification is raised only on an actual change, so setting the same value again
                // does not re-trigger bindings.
                if (value != licenseBorrowingAdminMode)
                {
                    licenseBorrowingAdminMode = value;
                    OnPropertyChanged("LicenseBorrowingAdminMode");
                }
            }
        }

        #endregion

        #endregion

        #region GUI InvokedMethods

        private void buttonAddFile_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog fileDialog = new Microsoft.Win32.OpenFileDialog();
            fileDialog.Filter = Properties.Resources.Lic_LicenseFilesFilter;
            fileDialog.Multiselect = true;
            // The dialog opens in the folder remembered from the last add; MruPathAccessor turns
            // the stored setting into a starting directory.
            fileDialog.InitialDirectory = MruPathAccessor.GetLastDirectory(Properties.Settings.Default.LastKeyStoreAddFile);

            bool? result = fileDialog.ShowDialog();
            // The dialog result goes to the helper together with the old value, so the helper can
            // decide whether a cancelled dialog keeps the previous path. Settings are saved in
            // either case.
            Properties.Settings.Default.LastKeyStoreAddFile = MruPathAccessor.StoreLastDirectory(result, Properties.Settings.Default.LastKeyStoreAddFile, fileDialog.FileName);
            Properties.Settings.Default.Save();
            
            // A null dialog result is treated like Cancel.
            if (result ?? false)
            {
                try
                {
                    DoWorkAsyncronously(
                        (senderX, eX) =>
                        {
                            // FileNames is read on the worker thread after the dialog has closed,
                            // and files are added one after another. An exception on one file ends
                            // the loop, so later files are not added, and it reaches the
                            // completion handler as eX.Error.
                            foreach (string file in fileDialog.FileNames)
                            {
                                MessageHandler.Instance.WriteToLog(string.Format("Adding file '{0}'", file), false);
                                AddToKeyStoreAndDisplay(file);
                            }
                        },
                        "Adding file(s) to Keystore...",
                        (senderX, eX) =>
                        {
                            StopProgressBar();
                            ApplicationState.Instance.MainWindowViewModel.SetTabAccessibilityForAsyncLicenseActions(true);
                            // eX.Error carries any exception thrown by the worker lambda; it is
                            // logged, and the failure message replaces the success message.
                            if (eX.Error != null)
                            {
                                string msg = "Adding file(s) to Keystore failed.";
                                MessageHandler.Instance.WriteExceptionToLog(msg, eX.Error, true);
                                NotifyUserActionCompleted(msg);
                            }
                            else
                            {
                                NotifyUserActionCompleted("Adding file(s) to Keystore completed.");
                            }
                            // The tree is redrawn for both outcomes, so files added before a
                            // failure still become visible.
                            this.treeListControlKeyDisk.RefreshData();

                        });
                }
                catch (Exception ex)
                {
                    string msg = "Adding file(s) to Keystore failed.";
                    MessageHandler.Instance.WriteExceptionToLog(msg, ex, false);
                    NotifyUserActionCompleted(msg);
                }
            }
        }

        /// <summary>
        /// Runs on the worker thread. KeyStore.Add returns the id of the stored item and reports a
        /// duplicate through the out flag; for a duplicate nothing is added to the tree.
        /// </summary>
        private void AddToKeyStoreAndDisplay(string fileName)
        {
            bool foundDuplicate = false;
            string newItem = KeyStore.Instance.Add(fileName, out foundDuplicate);
            if (!foundDuplicate)
            {
                KeyStoreItem item = KeyStore.Instance.GetById(newItem);
                // The key disk collection is bound to the UI, and WPF collection views reject
                // changes made from other threads, so the view model is added through the
                // dispatcher. Invoke blocks the worker until the add is done, which keeps the tree
                // in the same order as the chosen files.
                this.treeListControlKeyDisk.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate()
                {
                    KeyDiskViewModel.Add(item);
                }));
            }
        }

        /// <summary>
        /// Shared final report for the asynchronous actions: it logs the message and shows it in an
        /// information box that has only an OK button.
        /// </summary>
        private void NotifyUserActionCompleted(string msg)
        {
            MessageHandler.Instance.WriteToLogAndDisplay(
            msg,
            Properties.Resources.IM_CaptionInstallationManager,
            MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Must be called on the UI thread so that the worker raises RunWorkerCompleted back on it.
        /// The tabs are locked and the overlay is shown before the worker starts, and the method
        /// returns at once. The completion handler passed in must call StopProgressBar and unlock
        /// the tabs; otherwise the control stays disabled with a wait cursor.
        /// </summary>
        private void DoWorkAsyncronously(System.ComponentModel.DoWorkEventHandler doWork, string workDescription, System.ComponentModel.RunWorkerCompletedEventHandler runWorkerCompleted)
        {
            ApplicationState.Instance.MainWindowViewModel.SetTabAccessibilityForAsyncLicenseActions(false);
            StartProgressBar(workDescription);

            BackgroundWorker bgworker = new BackgroundWorker();
            bgworker.WorkerReportsProgress = true;
            bgworker.DoWork += doWork;
            bgworker.RunWorkerCompleted += runWorkerCompleted;
            bgworker.RunWorkerAsync();
        }

        /// <summary>
        /// The override cursor applies to the whole application, not just this control, until
        /// StopProgressBar clears it. Disabling the control blocks input while the overlay text
        /// describes the running action.
        /// </summary>
        private void StartProgressBar(string actionDescription)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            this.IsEnabled = false;
            this.textBlockActionDescription.Text = actionDescription;
            this.gridShowProgress.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Undoes StartProgressBar in reverse order. Called without a prior start, it only empties
        /// the text, hides the overlay, enables the control and clears the cursor override.
        /// </summary>
        private void StopProgressBar()
        {
            this.textBlockActionDescription.Text = "";
            this.gridShowProgress.Visibility = Visibility.Collapsed;
            this.IsEnabled = true;
            Mouse.OverrideCursor = null;
        }

        private void buttonExportKeystore_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog fileDialog = new Microsoft.Win32.SaveFileDialog();
            fileDialog.Filter = Properties.Resources.Lic_KeystoreFilesFilter;
            fileDialog.InitialDirectory = MruPathAccessor.GetLastDirectory(Properties.Settings.Default.LastKeyStoreExportPath);
            fileDialog.CheckPathExists = true;
            bool? result = fileDialog.ShowDialog();
            Properties.Settings.Default.LastKeyStoreExportPath = MruPathAccessor.StoreLastDirectory(result, Properties.Settings.Default.LastKeyStoreExportPath, fileDialog.FileName);
            Properties.Settings.Default.Save();

            if (result ?? false)
            {
                try
                {
                    // Starts as true and is overwritten by the result of Export. An exception from
                    // the worker forces it to false in the completion handler.
                    bool success = true;
                    DoWorkAsyncronously(
                        (senderX, eX) =>
                        {
                            MessageHandler.Instance.WriteToLog(string.Format("Exporting keystore to '{0}'", fileDialog.FileName), false);
                            // Export runs on the worker thread, and its boolean result becomes the
                            // outcome that is reported.
                            success = KeyStore.Instance.Export(fileDialog.FileName);
                        },
                        "Exporting Keystore...",
                        (senderX, eX) =>
                        {
                            StopProgressBar();
                            ApplicationState.Instance.MainWindowViewModel.SetTabAccessibilityForAsyncLicenseActions(true);                            
                            if (eX.Error != null)
                            {
                                MessageHandler.Instance.WriteExceptionToLog("Exporting Keystore failed.", eX.Error, true);
                                success = false;
                            }
                            if (success)
                            {
                                NotifyUserActionCompleted("Exporting Keystore completed.");
                            }
                            else
                            {
                                NotifyUserActionCompleted("Exporting Keystore failed.");
                            }
                        });
                }
                catch (Exception ex)
                {
                    // Only failures while the worker is being started land here; failures inside
                    // the worker are reported through eX.Error.
                    string msg = "Exporting Keystore failed.";
                    MessageHandler.Instance.WriteExceptionToLog(msg, ex, true);
                    NotifyUserActionCompleted(msg);
                }
            }
        }

        private void buttonImportKeystore_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog fileDialog = new Microsoft.Win32.OpenFileDialog();
            fileDialog.InitialDirectory = MruPathAccessor.GetLastDirectory(Properties.Settings.Default.LastKeyStoreImportPath);
            fileDialog.Filter = Properties.Resources.Lic_KeystoreFilesFilter;
            fileDialog.Multiselect = false;
            fileDialog.CheckFileExists = true;
            fileDialog.CheckPathExists = true;

            bool? result = fileDialog.ShowDialog();
            Properties.Settings.Default.LastKeyStoreImportPath = MruPathAccessor.StoreLastDirectory(result, Properties.Settings.Default.LastKeyStoreImportPath, fileDialog.FileName);
            Properties.Settings.Default.Save();

            if (result ?? false)
            {
                try
                {
                    bool success = true;
                    // The tree is emptied on the UI thread before the worker starts. It is rebuilt
                    // from the store cache in the completion handler, so it never mixes nodes from
                    // the old and new store.
                    RemoveAllKeyDiskItems();
                    DoWorkAsyncronously(
                        (senderX, eX) =>
                        {
                            // Multiselect is off, so the loop runs once for the chosen file.
                            // Combining with &= makes any false import result stick.
                            foreach (string file in fileDialog.FileNames)
                            {
                                MessageHandler.Instance.WriteToLog(string.Format("Importing keystore to '{0}'", fileDialog.FileName), false);
                                success &= KeyStore.Instance.ImportReplaceKeyStore(fileDialog.FileName);
                            }
                        },
                        "Importing Keystore...",
                        (senderX, eX) =>
                        {
                            if (eX.Error != null)
                            {
                                MessageHandler.Instance.WriteExceptionToLog("Importing Keystore failed.", eX.Error, true);
                                success = false;
                            }
                            // The tree is rebuilt from the store cache on the UI thread whatever
                            // the import result. If the cache cannot be read, the tree stays empty
                            // and the action is reported as failed.
                            if (KeyStore.Instance.ReadKeystoreToCache())
                            {
                                IList<KeyStoreItem> items = KeyStore.Instance.Items;
                                foreach (KeyStoreItem item in items)
                                {
                                    KeyDiskViewModel.Add(item);
                                }
                            }
                            else
                            {
                                success = false;
                            }
                            // The layout reset and collapse happen before the overlay is removed,
                            // so the rebuilt tree first appears in its default sort with all nodes
                            // closed.
                            ResetKeyDiskViewToDefault();
                            this.treeListViewKeyDisk.CollapseAllNodes();
                            treeListControlKeyDisk.RefreshData();

                            StopProgressBar();
                            ApplicationState.Instance.MainWindowViewModel.SetTabAccessibilityForAsyncLicenseActions(true);
                            if (success)
                            {
                                NotifyUserActionCompleted("Importing Keystore completed.");
                            }
                            else
                            {
                                NotifyUserActionCompleted("Importing Keystore failed.");
                            }
                            
                        });
                }
                catch (Exception ex)
                {
                    string msg = "Importing Keystore failed.";
                    MessageHandler.Instance.WriteExceptionToLog(msg, ex, true);
                    NotifyUserActionCompleted(msg);
                }
            }
        }

        private void buttonMerge_Click(object sender, RoutedEventArgs e)
        {
// Get some information about the selected items regarding merging /////////////////////////////////////////////////////////////////////////////
            int selectedFiles;
            List<string> itemsInCompleteSelection;
            List<string> runtimeLicensestoMerge;
            List<string> keyFilestoMerge;
            // Sorts the current tree selection into three lists: items of completely selected
            // containers, runtime license files selected on their own, and installation key files
            // selected on their own. The two confirmations below are built from these lists.
            KeyDiskViewModel.CollectInformationAboutMergedKeyDisk(out selectedFiles, out itemsInCompleteSelection, out runtimeLicensestoMerge, out keyFilestoMerge);
// Prepare question if there are standalone files ////////////////////////////////////////////////////////////////////////////////
            // Ask the user to confirm the merge if one or more licenses or keys have been selected, but not the whole containing zip-file /////
            if(runtimeLicensestoMerge.Count > 0 || keyFilestoMerge.Count > 0)
            {
                // sort the results
                runtimeLicensestoMerge.Sort();
                // Both standalone lists are sorted so the confirmation text lists the files in
                // order.
                keyFilestoMerge.Sort();

                // The runtime and key file lists are joined into one text block, and the resource
                // format string receives that block as its {0} argument.
                StringBuilder sb = new StringBuilder();

					// part for runtime licenses
                if (runtimeLicensestoMerge.Count > 0)
                {
                    sb.AppendLine("");
                    sb.AppendLine("The following runtime license files have been identified as standalone:");
                    sb.AppendLine("");

                        foreach (string s in runtimeLicensestoMerge)
                        {
                            sb.AppendLine(s);
                        }
                    
                    sb.AppendLine("");
                }

					// part for installation keys
                if (keyFilestoMerge.Count > 0)
                {
                    sb.AppendLine("");
                    sb.AppendLine("The following installation key files have been identified as standalone:");
                    sb.AppendLine("");

                        foreach(string s in keyFilestoMerge)
                        {
                            sb.AppendLine(s);
                        }

                    sb.AppendLine("");
                }

                sb.AppendLine();
                // The closing resource text is appended to the block before the block is inserted
                // into the outer format string.
                sb.AppendLine(Properties.Resources.LicView_Merge_4);
                MessageBoxResult result = MessageHandler.Instance.WriteToLogAndDisplay(
                String.Format(Properties.Resources.LicView_Merge_3, sb.ToString()),
                    Properties.Resources.IM_CaptionInstallationManager,
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning);

                // Any answer other than OK ends the merge before the save dialog opens.
                if (result != MessageBoxResult.OK)
                    return;
            }

// Prepare question if a whole containing zip-file item has been selected ////////////////////////////////////////////////////////////////////
            if (itemsInCompleteSelection.Count > 0)
            {
                // A second confirmation lists the completely selected containers. Both
                // confirmations can appear one after the other, and declining either one aborts
                // the merge.
                itemsInCompleteSelection.Sort();
                StringBuilder sb = new StringBuilder();
                sb.AppendLine();
                foreach (string s in itemsInCompleteSelection)
                {
                    sb.AppendLine(s);
                }
                sb.AppendLine();
                sb.AppendLine(Properties.Resources.LicView_Merge_2);
                MessageBoxResult result = MessageHandler.Instance.WriteToLogAndDisplay(
                 String.Format(Properties.Resources.LicView_Merge_1, sb.ToString()),
                    Properties.Resources.IM_CaptionInstallationManager,
                    MessageBoxButton.OKCancel, MessageBoxImage.Information);
                 
                if (result != MessageBoxResult.OK)
                    return;
            }

// Show save file dialogue to set the location and name for the new output file for merging /////////////////////////////////////////////////////
            Microsoft.Win32.SaveFileDialog fileDialog = new Microsoft.Win32.SaveFileDialog();
            fileDialog.Filter = Properties.Resources.Lic_PackedKeyDiskFilesFilter;
            fileDialog.InitialDirectory = MruPathAccessor.GetLastDirectory(Properties.Settings.Default.LastMergePath);
            fileDialog.CheckPathExists = true;
            bool? saveDialogResult = fileDialog.ShowDialog();
            Properties.Settings.Default.LastMergePath = MruPathAccessor.StoreLastDirectory(saveDialogResult, Properties.Settings.Default.LastMergePath, fileDialog.FileName);
            Properties.Settings.Default.Save();

            // asynchronous call of the merge operation
            if (saveDialogResult ?? false)
            {
                try
                {
                    bool success = true;
                    // The merge runs on the worker thread, using the path taken from the closed
                    // save dialog.
                    DoWorkAsyncronously(
                        (senderX, eX) =>
                        {
                            MessageHandler.Instance.WriteToLog(string.Format("Merging license files to '{0}'", fileDialog.FileName), false);
                            // MergeKeyDisk reads the tree selection on the worker thread. The
                            // control is disabled while it runs, so that selection cannot be
                            // changed from the UI in the meantime.
                            success = KeyDiskViewModel.MergeKeyDisk(fileDialog.FileName);
                        },
                        "Merging license files...",
                        (senderX, eX) =>
                        {
                            StopProgressBar();
                            ApplicationState.Instance.MainWindowViewModel.SetTabAccessibilityForAsyncLicenseActions(true);
                            if (eX.Error != null)
                            {
                                MessageHandler.Instance.WriteExceptionToLog("Merging license files failed.", eX.Error, true);
                                success = false;
                            }
                            if (success)
                            {
                                NotifyUserActionCompleted("Merging license files completed.");
                            }
                            else
                            {
                                NotifyUserActionCompleted("Merging license files failed.");
                            }

                        });
                }
                catch (Exception ex)
                {
                    string msg = "Merging license files failed.";
                    MessageHandler.Instance.WriteExceptionToLog(msg, ex, true);
                    NotifyUserActionCompleted(msg);
                }
            }
        }

        private void menuItemExpandAll_Click(object sender, RoutedEventArgs e)
        {
            this.treeListViewKeyDisk.ExpandAllNodes();
        }

        private void menuItemCollapseAll_Click(object sender, RoutedEventArgs e)
        {
            this.treeListViewKeyDisk.CollapseAllNodes();
        }


        private void menuItemInvertSelection_Click(object sender, RoutedEventArgs e)
        {
            // Only root nodes are inverted, each through InvertSelected, and the root's new state
            // is then applied to the key and license lists. A root whose state becomes null is
            // left out of that list update.
            KeyDiskViewModel last = null;
            foreach (KeyDiskViewModel kdvm in KeyDiskTable)
            {
                if (kdvm.IsRoot)
                {
                    KeyDiskViewModel.InvertSelected(kdvm);
                    Nullable<bool> b = kdvm.IsSelected;
                    if (b != null)
                    {
                        HandleAccordingFileType(kdvm, b.Value);
                    }

                    last = kdvm;
                }
            }

            if (last != null)
            {
                // The header checkbox is recomputed from the last root only, passing the inverse
                // of its new state as the old value. Example: if the last root is now true, the
                // call receives old false and new true; if it is null, both values are null.
                SelectAllKeyDisk = KeyDiskViewModel.UpdateSelectAllKeyDisks(last, last.IsSelected == null ? null : (bool?)!last.IsSelected.GetValueOrDefault(), last.IsSelected);
            }
        }

        private void menuItemMergeRemoveCurrent_Click(object sender, RoutedEventArgs e)
        {
            TreeListNode focusedNode = this.treeListViewKeyDisk.FocusedNode;
            if (focusedNode != null)
            {
                KeyDiskViewModel focusedItem = focusedNode.Content as KeyDiskViewModel;

                // A node with a parent sits inside a container file, so the user must confirm that
                // the whole container is removed. Root nodes are removed without asking.
                if (focusedItem.Parent != null)
                {
                    MessageBoxResult result = MessageHandler.Instance.WriteToLogAndDisplay("Deleting the selected item implies deletion of the container file and therefore all of its content. Do you want to continue?", Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OKCancel, MessageBoxImage.Question);
                    if (result == MessageBoxResult.OK)
                    {
                        UpdateSelectionStateForSelected(KeyDiskViewModel.CollectTreeNodes(focusedItem));
                    }
                }
                else
                {
                    UpdateSelectionStateForSelected(KeyDiskViewModel.CollectTreeNodes(focusedItem));
                }
            }

            // The tree is redrawn even when no node was focused or the removal was declined.
            this.treeListControlKeyDisk.RefreshData();
        }

        /// <summary>
        /// Removes each given node from the tree. Fully selected nodes are first deselected through
        /// UpdateSelectionState, which takes their keys or licenses out of the lists and updates
        /// the header checkbox. Unselected nodes and nodes in the null (partial) state are cleared
        /// without that step.
        /// </summary>
        private void UpdateSelectionStateForSelected(List<KeyDiskViewModel> items)
        {
            foreach (KeyDiskViewModel item in items)
            {
                bool? isSelected = item.IsSelected;
                if (isSelected.GetValueOrDefault() && isSelected != null)
                {
                    // The arguments mimic a user unchecking the box: isChecked false, old value
                    // true, new value false.
                    UpdateSelectionState(item, false, true, false);
                }
                KeyDiskViewModel.Clear(item);
            }
        }

        private void menuItemMergeRemoveAll_Click(object sender, RoutedEventArgs e)
        {
            RemoveAllKeyDiskItems();
            this.treeListControlKeyDisk.RefreshData();
        }

        /// <summary>
        /// Iterates a copy of the table, because clearing nodes may change the table and would
        /// otherwise break the enumeration. Each root is cleared together with the tree nodes
        /// collected under it.
        /// </summary>
        private void RemoveAllKeyDiskItems()
        {
            List<KeyDiskViewModel> copyTable = new List<KeyDiskViewModel>(KeyDiskViewModel.Table);
            foreach (KeyDiskViewModel kdvm in copyTable)
            {
                if (kdvm.IsRoot)
                {
                    UpdateSelectionStateForSelected(KeyDiskViewModel.CollectTreeNodes(kdvm));
                }
            }
        }

        private void buttonRefreshConnectedDongles_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                bool success = true;
                DoWorkAsyncronously(
                    (senderX, eX) =>
                    {
                        MessageHandler.Instance.WriteToLog("Start refreshing available licenses", false);
                        // Dongle detection runs on the worker thread. RefreshAvailableDongles in
                        // the completion handler then applies the result to the bound rows on the
                        // UI thread, before the overlay is removed.
                        RuntimeLicenseViewModel.ComputeAvailableDongles();
                    },
                    "Refreshing available licenses...",
                    (senderX, eX) =>
                    {
                        RuntimeLicenseViewModel.RefreshAvailableDongles();
                        StopProgressBar();
                        ApplicationState.Instance.MainWindowViewModel.SetTabAccessibilityForAsyncLicenseActions(true);
                        if (success)
                        {
                            NotifyUserActionCompleted("Refreshing available licenses completed.");
                        }
                        else
                        {
                            NotifyUserActionCompleted("Refreshing available licenses failed.");
                        }
                    });
            }
            catch (Exception ex)
            {
                string msg = "Refreshing available licenses failed.";
                MessageHandler.Instance.WriteExceptionToLog(msg, ex, true);
                NotifyUserActionCompleted(msg);
            }
        }
        #endregion

        #region GUI Change Tracking

        private void treeListViewKeyDisk_CellValueChanged(object sender, TreeListCellValueChangedEventArgs e)
        {

            // Called after a cell edit is committed. Sender, column and focused row are checked in
            // turn, and the handler returns quietly if any is missing. Only edits of the
            // Annotation column are written to disk here; checkbox changes go through the
            // CellValueChanging handler.
            TreeListView treeListView = sender as TreeListView;
            if (treeListView == null)
                return;

            ColumnBase currentColumn = treeListView.DataControl.CurrentColumn;
            if (currentColumn == null)
            {
                return;
            }
            RowData rowData = treeListView.FocusedRowData;
            KeyDiskViewModel kdvm = rowData.Row as KeyDiskViewModel;
            if (kdvm == null)
            {
                return;
            }

            if (currentColumn.FieldName == "Annotation")
            {
                kdvm.SaveChangesToDisk();
            }
        }

        private void tableViewNetworkLicenseView_ShowingEditor(object sender, ShowingEditorEventArgs e)
        {
            // Decides, before an editor opens, whether the cell may be edited. Server name and
            // port are locked on read-only rows, and the selection checkbox works only on rows
            // that are network licenses. Setting e.Cancel keeps the cell in display mode.
            TableView tableView = sender as TableView;
            if (tableView == null)
                return;

            ColumnBase currentColumn = tableView.DataControl.CurrentColumn;
            if (currentColumn == null)
            {
                return;
            }
            RowData rowData = tableView.FocusedRowData;
            NetLicenseViewModel nlvm = rowData.Row as NetLicenseViewModel;
            if (nlvm == null)
            {
                return;
            }

            if (currentColumn.FieldName == "LicenseServerName" || currentColumn.FieldName == "LicenseServerPort")                                                                                                                                                    
            {
                if (nlvm.IsReadOnly)
                {
                    e.Cancel = true;
                }
            }
            else if (currentColumn.FieldName == "IsSelected")
            {
                if (nlvm.IsNetworkLicense == false)
                {
                    e.Cancel = true;
                }
            }
        }

        private void tableViewNetworkLicenseView_CellValueChanged(object sender, CellValueChangedEventArgs e)
        {
            // Writes a committed server name or port edit to disk at once. Read-only rows are
            // skipped here as well as in ShowingEditor.
            TableView tableView = sender as TableView;
            if (tableView == null)
                return;

            ColumnBase currentColumn = tableView.DataControl.CurrentColumn;
            if (currentColumn == null)
            {
                return;
            }
            RowData rowData = tableView.FocusedRowData;
            NetLicenseViewModel nlvm = rowData.Row as NetLicenseViewModel;
            if (nlvm == null)
            {
                return;
            }

            if (currentColumn.FieldName == "LicenseServerName" || currentColumn.FieldName == "LicenseServerPort")
            {
                if (! nlvm.IsReadOnly)
                {
                    NetLicenseViewModel.SaveChangesToDisk(nlvm);
                }
            }
        }

        private void checkBoxNetLicSelectAll_Checked(object sender, RoutedEventArgs e)
        {
            // Header checkbox checked: the state is pushed to all network license rows, and the
            // server editor is shown so the selected rows can be edited together.
            CheckBox checkbox = sender as CheckBox;
            if (checkbox == null)
                return;

            NetLicenseViewModel.UpdateNetLicViewModel(checkbox.IsChecked);
            this.gridServerEditor.Visibility = Visibility.Visible;
        }

        private void checkBoxNetLicSelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
            // Header checkbox cleared: the rows are updated the same way, and the server editor is
            // hidden.
            CheckBox checkbox = sender as CheckBox;
            if (checkbox == null)
                return;

            NetLicenseViewModel.UpdateNetLicViewModel(checkbox.IsChecked);
            this.gridServerEditor.Visibility = Visibility.Collapsed;
        }

        private void tableViewNetworkLicenseView_CellValueChanging(object sender, CellValueChangedEventArgs e)
        {
            TableView tableView = sender as TableView;
            if (tableView == null)
                return;

            ColumnBase currentColumn = tableView.DataControl.CurrentColumn;
            if (currentColumn == null)
            {
                return;
            }
            RowData rowData = tableView.FocusedRowData;
            NetLicenseViewModel nlvm = rowData.Row as NetLicenseViewModel;
            if (nlvm == null)
            {
                return;
            }

            if (currentColumn.FieldName == "IsSelected")
            {
                // The header state is recomputed from this row's old and new value, before the
                // grid commits the change.
                SelectAllNetLic = NetLicenseViewModel.UpdateSelectAllNetLic(nlvm, e.OldValue as Nullable<bool>, e.Value as Nullable<bool>);
                // The editor is hidden only when the header state is exactly false; true or null
                // (some rows selected) keeps it visible. Example: a null header gives
                // GetValueOrDefault false but HasValue false, so the editor stays shown.
                if (!SelectAllNetLic.GetValueOrDefault() && SelectAllNetLic.HasValue)
                {
                    this.gridServerEditor.Visibility = Visibility.Collapsed;
                }
                else
                {
                    this.gridServerEditor.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Backing value of the runtime license header checkbox: true, false, or null for a mixed
        /// selection. Like the other select-all properties, it raises PropertyChanged only when the
        /// value changes.
        /// </summary>
        private Nullable<bool> selectAllRuntimeLic = false;
        public Nullable<bool> SelectAllRuntimeLic
        {
            get
            {
                return selectAllRuntimeLic;
            }

            set
            {
                if (value != selectAllRuntimeLic)
                {
                    selectAllRuntimeLic = value;
                    OnPropertyChanged("SelectAllRuntimeLic");
                }
            }
        }

        /// <summary>
        /// Header state for the network license grid; it also decides whether the server editor is
        /// visible.
        /// </summary>
        private Nullable<bool> selectAllNetLic = false;
        public Nullable<bool> SelectAllNetLic
        {
            get
            {
                return selectAllNetLic;
            }

            set
            {
                if (value != selectAllNetLic)
                {
                    selectAllNetLic = value;
                    OnPropertyChanged("SelectAllNetLic");
                }
            }
        }

        /// <summary>
        /// Header state for the borrowing grid, reset to false on admin logout.
        /// </summary>
        private Nullable<bool> selectAllBorrowableLic = false;
        public Nullable<bool> SelectAllBorrowableLic
        {
            get
            {
                return selectAllBorrowableLic;
            }

            set
            {
                if (value != selectAllBorrowableLic)
                {
                    selectAllBorrowableLic = value;
                    OnPropertyChanged("SelectAllBorrowableLic");
                }
            }
        }

        /// <summary>
        /// A change also announces ShowAnnotationMultiEdit, because that property is computed from
        /// this one and has no field of its own.
        /// </summary>
        private Nullable<bool> selectAllKeyDisk = false;
        public Nullable<bool> SelectAllKeyDisk
        {
            get
            {
                return selectAllKeyDisk;
            }

            set
            {
                if (selectAllKeyDisk != value)
                {
                    selectAllKeyDisk = value;
                    OnPropertyChanged("SelectAllKeyDisk");
                    OnPropertyChanged("ShowAnnotationMultiEdit");
                }
            }
        }

        /// <summary>
        /// The annotation multi-edit panel is collapsed only when the header is exactly false; true
        /// and null (partly selected) both show it.
        /// </summary>
        public Visibility ShowAnnotationMultiEdit
        {
            get
            {
                if (SelectAllKeyDisk.HasValue && !SelectAllKeyDisk.Value)
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }

        private void buttonApplyToSelected_Click(object sender, RoutedEventArgs e)
        {
            // The raw text of both boxes is passed on unparsed and applied to the selected network
            // license rows.
            NetLicenseViewModel.SetLicServerAndPortForSelected(this.textBoxLicenseServerName.Text, this.textBoxLicenseServerPort.Text);
        }

        private void buttonSendMacAddressByMail_Click(object sender, RoutedEventArgs e)
        {
            // An empty string is used when no MAC row is current, and PrepareMailBody then inserts
            // a placeholder.
            string macAddress = GetMacAddressIfSelected();

            // A mail message with a fixed recipient and subject is prepared and shown to the user
            // through its dialog.
            MapiMailMessage mapiMailMessage = new MapiMailMessage();
            mapiMailMessage.Recipients.Add("license-requests@vendor.example");
            mapiMailMessage.Subject = "MAC address for Floating Network License";
            mapiMailMessage.Body = PrepareMailBody(macAddress);

            mapiMailMessage.ShowDialog();
        }

        private void buttonSendMacAddressToClipboard_Click(object sender, RoutedEventArgs e)
        {
            string macAddress = GetMacAddressIfSelected();

            string mailBody = PrepareMailBody(macAddress);
            // The clipboard receives the same text that the mail body would contain.
            Clipboard.SetText(mailBody);
        }

        private void buttonSendMacAddressToFile_Click(object sender, RoutedEventArgs e)
        {
            string macAddress = GetMacAddressIfSelected();

            Microsoft.Win32.SaveFileDialog fileDialog = new Microsoft.Win32.SaveFileDialog();
            fileDialog.Filter = Properties.Resources.Lic_TextFilesFilter;
            fileDialog.InitialDirectory = MruPathAccessor.GetLastDirectory(Properties.Settings.Default.LastMACAddressPath);
            fileDialog.CheckPathExists = true;
            bool? result = fileDialog.ShowDialog();
            Properties.Settings.Default.LastMACAddressPath = MruPathAccessor.StoreLastDirectory(result, Properties.Settings.Default.LastMACAddressPath, fileDialog.FileName);
            Properties.Settings.Default.Save();

            if (result ?? false)
            {
                try
                {
                                // A StreamWriter opened with only a path overwrites an existing
                                // file. Exceptions are passed to the exception logger, and no
                                // message is shown on success.
                                using(StreamWriter sw = new StreamWriter(fileDialog.FileName))
                                {
                                    sw.Write(PrepareMailBody(macAddress));
                                    sw.Close();
                                }
                }
                catch (Exception ex)
                {
                    string msg = "Saving MAC Address to disk failed.";
                    MessageHandler.Instance.WriteExceptionToLog(msg, ex, true);                    
                }
            }
        }

        private string GetMacAddressIfSelected()
        {
            // CurrentItem is cleared when the layout loads, so this returns an empty string until
            // the user picks a row.
            MacAddressViewModel item = this.gridControlMACAdresses.View.DataControl.CurrentItem as MacAddressViewModel;
            string macAddress = string.Empty;
            if (item != null)
            {
                macAddress = item.PhysicalAddress;
            }
            return macAddress;
        }

        private string PrepareMailBody(string macAddress)
        {
            // Null becomes empty here, and the whitespace test below replaces empty or
            // whitespace-only input with a placeholder. Example: a single space ends up as the
            // placeholder text.
            if (String.IsNullOrEmpty(macAddress))
            {
                macAddress = string.Empty;
            }

            StringBuilder builder = new StringBuilder();
            builder.AppendLine("Dear Sir or Madam,");
            builder.AppendLine("Please find enclosed the required information about our torneTec License Server.");

            builder.AppendLine("");

            if (string.IsNullOrWhiteSpace(macAddress))
            {
               macAddress = "<enter your MAC address here>";
            }

            builder.AppendLine(""); 
            builder.AppendLine("");
            builder.AppendLine(String.Format("MAC address     : {0}", macAddress));


            try
            {
                builder.AppendLine("torneTec license ID  numbers: ");

                // Maps each installation set display name to the dongle numbers already written,
                // so each set and dongle pair appears only once. Example: two rows for set A with
                // dongle 123 and one for set A with dongle 456 produce two lines, not three.
                Dictionary<string, List<string>> licensedMap = new Dictionary<string, List<string>>();
                foreach (RuntimeLicenseViewModel viewModel in RuntimeLicenseViewModel.Table)
                {
                    // Only licenses that are both network licenses and active are listed; all
                    // other rows are skipped.
                    if (viewModel.License.IsNetworkLicense && viewModel.License.IsActive)
                    {
                        string key = viewModel.InstSetDisplayName;
                        string dongleNumber = viewModel.License.DongleNumber;
                        if (!licensedMap.ContainsKey(key))
                        {
                            licensedMap.Add(key, new List<string>());
                            licensedMap[key].Add(dongleNumber);
                            // The {0,10} alignment right-aligns the dongle number in ten
                            // characters, so 123 is written with seven leading spaces.
                            builder.AppendLine(string.Format(" [ ] License ID: {0,10}    Installation Set Name: {1}", dongleNumber, key));
                        }
                        else
                        {
                            if (!licensedMap[key].Contains(dongleNumber))
                            {
                                licensedMap[key].Add(dongleNumber);
                                builder.AppendLine(string.Format(" [ ] License ID: {0,10}    Installation Set Name: {1}", dongleNumber, key));
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // Lines written before the exception stay in the text, and a placeholder ID line
                // is added after them, so the body can still be used.
                MessageHandler.Instance.WriteExceptionToLog("Failed to collect torneTec System ID's.", ex, true);
                builder.AppendLine("torneTec license ID: <enter your license ID here>");
            }

            builder.AppendLine("");
            builder.AppendLine("");
            builder.AppendLine("Please send me the new license files to the following e-mail address: <enter your e-mail address here>");
            builder.AppendLine("");
            builder.AppendLine("Kind regards,");
            builder.AppendLine("");
            builder.AppendLine("    <enter your name here>");
 
            return builder.ToString();
        }

        private void checkBoxRuntimeLicSelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox checkbox = sender as CheckBox;
            if (checkbox == null)
                return;
            // Checked and Unchecked share this logic: the checkbox state is forwarded to every
            // runtime license row.
            RuntimeLicenseViewModel.SetIsSelectedForAll(checkbox.IsChecked);
        }

        private void checkBoxRuntimeLicSelectAll_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox checkbox = sender as CheckBox;
            if (checkbox == null)
                return;
            RuntimeLicenseViewModel.SetIsSelectedForAll(checkbox.IsChecked);
        }

        private void checkBoxKeyDiskSelectAll_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckBox checkbox = sender as CheckBox;
            if (checkbox == null)
                return;
            // Forwards the key disk header state to the tree through the view model, for both
            // check and uncheck.
            KeyDiskViewModel.UpdateKeyDiskViewModel(checkbox.IsChecked);
        }

        private void checkBoxKeyDiskSelectAll_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox checkbox = sender as CheckBox;
            if (checkbox == null)
                return;
            KeyDiskViewModel.UpdateKeyDiskViewModel(checkbox.IsChecked);
        }

        private void treeListViewKeyDisk_CellValueChanging(object sender, TreeListCellValueChangedEventArgs e)
        {
            TreeListView treeListView = sender as TreeListView;
            if (treeListView == null)
                return;
            
            ColumnBase currentColumn = treeListView.DataControl.CurrentColumn;
            if (currentColumn == null)
            {
                return;
            }
            RowData rowData = treeListView.FocusedRowData;
            KeyDiskViewModel kdvm = rowData.Row as KeyDiskViewModel;
            if (kdvm == null)
            {
                return;
            }

            if (currentColumn.FieldName == "IsSelected")
            {
                // For the selection column the new value serves as both the checked state and the
                // new value; the old value comes from the event.
                bool? isChecked = e.Value as Nullable<bool>;
                bool? oldValue = e.OldValue as Nullable<bool>;
                bool? newValue = e.Value as Nullable<bool>;
                UpdateSelectionState(kdvm, isChecked, oldValue, newValue);
            }
        }

        private void UpdateSelectionState(KeyDiskViewModel kdvm, bool? isChecked, bool? oldValue, bool? newValue)
        {
            // A null new value (indeterminate) skips the list update, but the header state is
            // still recomputed below.
            if (isChecked != null)
            {
                bool value = isChecked.Value;
                if (kdvm.IsRoot)
                {
                    HandleAccordingFileType(kdvm, value);
                }
                else
                {
                    // A change on a child node is applied to its parent. For a zip or piz parent,
                    // the whole container and all its children are therefore selected or
                    // deselected together.
                    HandleAccordingFileType(kdvm.Parent, value);
                }
            }
            // The header checkbox is recomputed from this node's old and new values.
            SelectAllKeyDisk = KeyDiskViewModel.UpdateSelectAllKeyDisks(kdvm, oldValue, newValue);
        }

        private void HandleAccordingFileType(KeyDiskViewModel kdvm, bool isSelected)
        {
            // Only the four listed kinds change the key and license lists; any other kind falls
            // through the switch with no effect.
            switch (kdvm.Item.Kind)
            {
                // KeyFile -> Only keys will be affected
                case FileKind.KeyFile:
                HandleKeysForKeyfile(kdvm, isSelected);
                break;

                // RutimeLicense -> Only runtime licenses will be affected
                case FileKind.RuntimeFile:
                HandleLicensesForRuntimeFile(isSelected, kdvm);
                break;

                // Zip-File or Piz-File -> keys and licenses will be affected
                case FileKind.ZipFile:
                case FileKind.PizFile:
                UpdateChildren(kdvm, isSelected);
                break;
            }
        }

        private static void HandleKeysForKeyfile(KeyDiskViewModel kdvm, bool isSelected)
        {
            // Installation key files add or remove their keys in the key list bound to the
            // installation keys tab.
            if (isSelected)
            {
                InstallationKeyInfo.Add(kdvm);
            }
            else
            {
                InstallationKeyInfo.Remove(kdvm);
            }
        }

        private static void UpdateChildren(KeyDiskViewModel kdvm, bool isSelected)
        {
            // Sets the container and each direct child to the same state, then updates keys or
            // licenses for child key and runtime files. Children of other kinds only get the
            // selection flag, and grandchildren are not visited.
            if (kdvm != null)
            {
                kdvm.IsSelected = isSelected;
                foreach (KeyDiskViewModel child in kdvm.Children)
                {
                    // The check state of the check boxes will be set due to the UI binding.
                    // We have to propagate the selection also to the children.
                    child.IsSelected = isSelected;

                    if (child.Item.Kind == FileKind.KeyFile)
                    {
                        HandleKeysForKeyfile(child, isSelected);
                    }
                    else if (child.Item.Kind == FileKind.RuntimeFile)
                    {
                        HandleLicensesForRuntimeFile(isSelected, child);
                    }
                }
            }
        }

        private static void HandleLicensesForRuntimeFile(bool isSelected, KeyDiskViewModel kdvm)
        {
            // The parameter order differs from HandleKeysForKeyfile: here the flag comes first and
            // the node second.
            if (isSelected)
            {
                RuntimeLicenseInfo.Add(kdvm);
            }
            else
            {
                RuntimeLicenseInfo.Remove(kdvm);
            }
        }

        private void buttonApplyToSelectedKeyDisk_Click(object sender, RoutedEventArgs e)
        {
            // Applies the annotation text to every selected key disk item in one step.
            KeyDiskViewModel.SetAnnotationForSelected(this.textBoxAnnotation.Text);
        }

        #endregion

        #region Runtime Licenses

        private void buttonResetViewToDefault_Click(object sender, RoutedEventArgs e)
        {
            ResetRuntimeLicenseViewToDefault();
        }

        private void ResetRuntimeLicenseViewToDefault()
        {
            // Restores the runtime license grid: filters, grouping and sorting are cleared, then
            // the grid is grouped ascending by installation set name.
            foreach (GridColumn column in gridControlRuntimeLicenses.Columns)
            {
                gridControlRuntimeLicenses.ClearColumnFilter(column);
            }
            this.gridControlRuntimeLicenses.ClearGrouping();
            this.gridControlRuntimeLicenses.ClearSorting();
            this.gridColumnRtIsName.SortIndex = 0;            
            this.gridControlRuntimeLicenses.GroupBy(this.gridColumnRtIsName, DevExpress.Data.ColumnSortOrder.Ascending);

            // The group panel, column chooser and autofilter toggles are unchecked.
            this.checkBoxShowGroupPanel.IsChecked = false;
            this.checkBoxShowColumnSelector.IsChecked = false;
            this.checkBoxShowAutofilter.IsChecked = false;
            
            // Visible columns get fixed positions 0 to 10, and the version column is best-fitted
            // to its header in smart mode.
            this.gridColumnRtIsSelected.VisibleIndex = 0;
            this.gridColumnRtName.VisibleIndex = 1;
            this.gridColumnRtVersion.VisibleIndex = 2;
            this.gridColumnRtVersion.AllowBestFit = DevExpress.Utils.DefaultBoolean.True;
            this.gridColumnRtVersion.BestFitArea = BestFitArea.Header;
            this.gridColumnRtVersion.BestFitMode = DevExpress.Xpf.Core.BestFitMode.Smart;
            this.gridColumnRtIdentificationNumber.VisibleIndex = 3;
            this.gridColumnRtDongleAvailable.VisibleIndex = 4;

            this.gridColumnRtIsActive.VisibleIndex = 5;
            this.gridColumnRtIsExpired.VisibleIndex = 6;
            this.gridColumnRtExpirationDate.VisibleIndex = 7;
            this.gridColumnRtKind.VisibleIndex = 8;
            this.gridColumnRtType.VisibleIndex = 9;
            this.gridColumnRtNote.VisibleIndex = 10;
            
            // These four columns are hidden in the default layout.
            this.gridColumnRtProduct.Visible = false;
            this.gridColumnRtInfo.Visible = false;
            this.gridColumnRtIsCategory.Visible = false;
            this.gridColumnRtIsPath.Visible = false;

            this.gridColumnRtDongleAvailable.Width = 70;
            this.gridColumnRtVersion.Width = 70;
            this.gridColumnRtIsSelected.Width = 60;
            this.gridColumnRtIsExpired.Width = 70;
            this.gridColumnRtIsActive.Width = 70;
            this.gridColumnRtKind.Width = 60;
            this.gridColumnRtType.Width = 60;
            this.gridColumnRtIdentificationNumber.Width = 75;

            // The active column is read-only; activation goes through the include and remove
            // buttons.
            this.gridColumnRtIsActive.ReadOnly = true;
        }

        private void menuItemRtlExpandAll_Click(object sender, RoutedEventArgs e)
        {
            gridControlRuntimeLicenses.ExpandAllGroups();
        }

        private void menuItemRtlCollapseAll_Click(object sender, RoutedEventArgs e)
        {
            gridControlRuntimeLicenses.CollapseAllGroups();
        }

        #endregion

        /// <summary>
        /// Handles the Loaded event of the UserControl
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Grid layouts are reset on every Loaded event, so column changes made by the user do
            // not survive the control being loaded again.
            ResetRuntimeLicenseViewToDefault();
            ResetKeyDiskViewToDefault();
            ResetMergedKeyDiskRuntimeLicenses();
            ResetMergedKeyDiskInstallationKeys();
            ResetFnlServerConfiguration();
            RuntimeLicenseViewModel.DumpToDisk();
                      
            // Editing rights come from the precondition validator. Network license configuration
            // and runtime license files are gated separately, and without runtime rights the
            // context menu is hidden as well as disabled.
            this.tableViewNetworkLicenseView.IsEnabled = PreconditionValidator.Instance.CanModifyNetworkLicenseConfigFiles;
            bool canModifyLicenseFiles = PreconditionValidator.Instance.CanModifyRuntimeLicenseFiles;
            this.buttonResetViewToDefault.IsEnabled = canModifyLicenseFiles;
            this.tableViewRtLicenses.IsEnabled = canModifyLicenseFiles;
            this.checkBoxShowAutofilter.IsEnabled = canModifyLicenseFiles;
            this.checkBoxShowColumnSelector.IsEnabled = canModifyLicenseFiles;
            this.checkBoxShowGroupPanel.IsEnabled = canModifyLicenseFiles;
            this.contextMenuRtLicenses.IsEnabled = canModifyLicenseFiles;
            this.contextMenuRtLicenses.Visibility = canModifyLicenseFiles ? Visibility.Visible : Visibility.Collapsed;
            this.listBoxRuntimeLicenseActions.IsEnabled = canModifyLicenseFiles;

            // The borrowing tab is hidden when borrowing is not configured. Otherwise the file
            // format radio, the first borrowing topic and the configuration values are
            // initialised.
            if (ApplicationState.Instance.IsConfiguredForLicenseBorrowing() == false)
            {
                this.tabItemLicenseBorrowing.Visibility = Visibility.Collapsed;
            }
            else
            {
                ResetLicenseBorrowing();
                SetInitialLicBorTopic();
                BorrowConfig.InitalizeFromConfig();
            }
        }

        private void SetInitialLicBorTopic()
        {
            this.tabControlLicBorTopics.SelectedItem = this.tabItemBorrowing;
            BorrowConfig.SetBorrowingText();
        }

        private void ResetLicenseBorrowing()
        {        
            // Checking a radio button fires its Checked handler, which writes the format back
            // through SetDefaultConfigFileFormatToXml or ToIni. Any format other than xml or ini
            // is logged and falls back to ini. Example: a stored value of json checks the ini
            // button.
            string defaultConfigFormat = BorrowConfig.GetDefaultConfigFileFormat();
            switch (defaultConfigFormat)
            {
                case "xml":
                    radioButtonXmlFileFormat.IsChecked = true;
                    break;
                case "ini":
                    radioButtonIniFileFormat.IsChecked = true;
                    break;
                default:
                    MessageHandler.Instance.WriteToLog("Fallback: Resetting to ini-file format.", true);
                    radioButtonIniFileFormat.IsChecked = true;
                    break;
            }
        }

        private void ReInitializeLicenseBorrowing()
        {
            // Forces a retrieval without confirmation, refreshes the borrowable table, and marks
            // both state tabs dirty so their next refresh fetches again.
            RetrieveDataFromLicenseBorrowingServer(true);
            BorrowableLicenseViewModel.RefreshTable(LicenseBorrowingAdminMode);
            SetDataLocalBorrowStateDirty();
            SetDataServerStateDirty();
        }

        private void SetDataServerStateDirty()
        {
            isDataServerStateDirty = true;
        }

        private void SetDataLocalBorrowStateDirty()
        {
            isDataLocalBorrowStateDirty = true;
        }

        private void ClearDataServerStateDirty()
        {
            isDataServerStateDirty = false;
        }

        private void ClearDataLocalBorrowStateDirty()
        {
            isDataLocalBorrowStateDirty = false;
        }

        #region License Server Configuration

        private void ResetFnlServerConfiguration()
        {
            // The installation root column gets a position but is hidden by default.
            this.gridColumnFnlName.VisibleIndex = 0;
            this.gridColumnFnlSelected.VisibleIndex = 1;
            this.gridColumnFnlServerName.VisibleIndex = 2;
            this.gridColumnFnlServerPort.VisibleIndex = 3;
            this.gridColumnFnlInstallationRoot.VisibleIndex = 4;
            this.gridColumnFnlInstallationRoot.Visible = false;
        }

        private void ResetMergedKeyDiskInstallationKeys()
        {
            this.gridColumnInstKeyKeyName.VisibleIndex = 0;
            this.gridColumnInstKeyVersion.VisibleIndex = 1;
            this.gridColumnInstKeyProduct.VisibleIndex = 2;
            this.gridColumnInstKeyCDBuildNo.VisibleIndex = 3;
            this.gridColumnInstKeyCDVersion.VisibleIndex = 4;

            this.gridColumnInstKeyFileName.VisibleIndex = 5;

            this.gridColumnInstKeyCDBuildNo.Visible = false;
            this.gridColumnInstKeyCDVersion.Visible = false;
            this.gridColumnInstKeyFileName.Visible = false;
        }

        private void ResetMergedKeyDiskRuntimeLicenses()
        {            
            // No column gets visible index 2. The selection column is hidden, and product, file
            // name and remarks are hidden by default.
            this.gridColumnRtLicVersion.VisibleIndex = 1;
            this.gridColumnRtLicName.VisibleIndex = 0;
            this.gridColumnRtLicDongle.VisibleIndex = 3;
            this.gridColumnRtLicProduct.VisibleIndex = 4;
            this.gridColumnRtLicExpDate.VisibleIndex = 5;
            this.gridColumnRtLicType.VisibleIndex = 6;
            this.gridColumnRtLicFilename.VisibleIndex = 7;
            this.gridColumnRtLicRemarks.VisibleIndex = 8;
            this.gridColumnRtLicSelect.Visible = false;
            this.gridColumnRtLicProduct.Visible = false;
            this.gridColumnRtLicFilename.Visible = false;
            this.gridColumnRtLicRemarks.Visible = false;
        }
        #endregion

        #region Key Disk

        private void ResetKeyDiskViewToDefault()
        {
            // The tree is sorted ascending by release name, and the selection column is fixed to
            // the left edge so it stays in view when the tree scrolls sideways.
            this.treeListControlKeyDisk.SortBy("Releases");
            this.treeListColumnReleaseName.SortIndex = 0;
            this.treeListColumnReleaseName.SortOrder = DevExpress.Data.ColumnSortOrder.Ascending;

            this.treeListColumnSelected.VisibleIndex = 0;
            this.treeListColumnReleaseName.VisibleIndex = 1;
            this.treeListColumnDongles.VisibleIndex = 2;
            this.treeListColumnAnnotation.VisibleIndex = 3;
            this.treeListColumnPath.VisibleIndex = 4;
            
            treeListColumnSelected.Fixed = FixedStyle.Left;

            this.treeListColumnFileName.Visible = false;
            this.treeListColumnDate.Visible = false;
            this.treeListColumnKind.Visible = false;

            this.treeListColumnReleaseName.Width = 200;
            this.treeListColumnSelected.Width = 50;

        }

        private void treeListViewKeyDisk_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
        {
            TreeListView treeListView = sender as TreeListView;
            if (treeListView == null)
                return;

            ColumnBase currentColumn = treeListView.DataControl.CurrentColumn;
            if (currentColumn == null)
            {
                return;
            }
            RowData rowData = treeListView.FocusedRowData;
            KeyDiskViewModel kdvm = rowData.Row as KeyDiskViewModel;
            if (kdvm == null)
            {
                return;
            }

            // Focusing a key file shows the installation keys tab, and focusing a runtime license
            // file shows the runtime licenses tab; container rows leave the current tab unchanged.
            if (kdvm.Item.Kind == FileKind.KeyFile)
            {
                tabControlKeydiskItems.SelectedItem = tabItemInstallationKeys;
            }
            else if (kdvm.Item.Kind == FileKind.RuntimeFile)
            {
                tabControlKeydiskItems.SelectedItem = tabItemRuntimeLicenses;
            }
        }
        #endregion

        #region Miscelleneous

        private void LayoutRoot_Loaded(object sender, RoutedEventArgs e)
        {
            // Clearing the current MAC row means the mail, clipboard and file actions use the
            // placeholder until a row is picked. Each key disk entry then receives its display
            // information.
            gridControlMACAdresses.View.DataControl.CurrentItem = null;
            foreach (KeyDiskViewModel kdvm in KeyDiskTable)
            {
                KeyDiskViewModel.AddDisplayInfo(kdvm);
            }
        }

        private void menuItemSelectLicensesOfInstallation_Click(object sender, RoutedEventArgs e)
        {
            // Selects every license of the current row's installation set, then recomputes the
            // header state from the whole table.
            SelectLicensesOfInstallation(true);
            SelectAllRuntimeLic = RuntimeLicenseViewModel.UpdateSelectAllRuntimeLic();
        }

        private void SelectLicensesOfInstallation(bool newValue)
        {
            // When the current item is not a runtime license row, nothing changes.
            RuntimeLicenseViewModel rtlvm = gridControlRuntimeLicenses.View.DataControl.CurrentItem as RuntimeLicenseViewModel;
            if (rtlvm == null)
                return;

            string installationSetName = rtlvm.InstSetDisplayName;
            RuntimeLicenseViewModel.SelectLicensesOfInstallation(newValue, installationSetName);
        }

        private void menuItemDeSelectLicensesOfInstallation_Click(object sender, RoutedEventArgs e)
        {
            SelectLicensesOfInstallation(false);
            SelectAllRuntimeLic = RuntimeLicenseViewModel.UpdateSelectAllRuntimeLic();
        }

        private void menuItemDeSelectFilteredLicenses_Click(object sender, RoutedEventArgs e)
        {
            SelectFilteredLicenses(false);
            SelectAllRuntimeLic = RuntimeLicenseViewModel.UpdateSelectAllRuntimeLic();
        }

        private void SelectFilteredLicenses(bool newValue)
        {
            // Only data rows that are currently visible change. Rows removed by a filter or inside
            // collapsed groups are not among the visible rows, so they keep their state.
            List<int> filteredDataRowHandles = GetFilteredDataRowHandles(this.gridControlRuntimeLicenses);
            foreach (int rowHandle in filteredDataRowHandles)
            {
                object filteredRow = this.gridControlRuntimeLicenses.GetRow(rowHandle);
                RuntimeLicenseViewModel rtlvm = filteredRow as RuntimeLicenseViewModel;
                rtlvm.IsSelected = newValue;
            }
        }

        private void menuItemSelectFilteredLicenses_Click(object sender, RoutedEventArgs e)
        {
            SelectFilteredLicenses(true);
            SelectAllRuntimeLic = RuntimeLicenseViewModel.UpdateSelectAllRuntimeLic();
        }

        private static List<int> GetFilteredDataRowHandles(GridControl grid)
        {
            // Walks the visible rows and keeps the non-group handles. Example: collapsed group A
            // with 2 rows and expanded group B with 3 rows give 5 visible rows (A, B and B's 3
            // rows), and the 3 data rows of B are returned.
            List<int> filteredRowHandles = new List<int>();

            for (int i = 0; i < grid.VisibleRowCount; i++)
            {
                int rowHandle = grid.GetRowHandleByVisibleIndex(i);
                if (!grid.IsGroupRowHandle(rowHandle))
                    filteredRowHandles.Add(rowHandle);
            }

            return filteredRowHandles;
        }

        private static List<int> GetDataRowHandles(GridControl grid)
        {
            // Like GetFilteredDataRowHandles, but it also adds the data rows hidden in collapsed
            // groups. With the same example it returns the 2 rows of A and the 3 rows of B, 5
            // handles in all.
            List<int> filteredRowHandles = new List<int>();

            for (int i = 0; i < grid.VisibleRowCount; i++)
            {
                int rowHandle = grid.GetRowHandleByVisibleIndex(i);
                if (grid.IsGroupRowHandle(rowHandle))
                {
                    if (!grid.IsGroupRowExpanded(rowHandle))
                        filteredRowHandles.AddRange(GetDataRowHandlesInGroup(grid, rowHandle));
                }
                else
                    filteredRowHandles.Add(rowHandle);
            }

            return filteredRowHandles;
        }

        private static List<int> GetDataRowHandlesInGroup(GridControl grid, int groupRowHandle)
        {
            // Recurses through nested group rows and returns the data row handles below a group in
            // child order.
            List<int> dataRowHandles = new List<int>();

            for (int i = 0; i < grid.GetChildRowCount(groupRowHandle); i++)
            {
                int childHandle = grid.GetChildRowHandle(groupRowHandle, i);
                if (grid.IsGroupRowHandle(childHandle))
                    dataRowHandles.AddRange(GetDataRowHandlesInGroup(grid, childHandle));
                else
                    dataRowHandles.Add(childHandle);
            }

            return dataRowHandles;
        }
       
        #endregion

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Notify clients about property changes
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;


        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Raises PropertyChanged for the bindings; nothing happens when no handler is
            // attached.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        private void gridControlRuntimeLicenses_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            GridControl grid = sender as GridControl;

            if (grid == null)
                return;

            // The two installation menu items are enabled only for a focused group row at the
            // level grouped by installation set name. Example: set name grouped at index 0 and a
            // focused group row at level 0 enables them; a nested group at level 1 disables them.
            // For a data row the items keep their previous state.
            if (grid.IsGroupRowHandle(grid.View.FocusedRowHandle))
            {
                bool ownsGroupRow = gridColumnRtIsName.IsGrouped &&
                   gridColumnRtIsName.GroupIndex == grid.GetRowLevelByRowHandle(grid.View.FocusedRowHandle);
                this.menuItemSelectLicensesOfInstallation.IsEnabled = ownsGroupRow;
                this.menuItemDeSelectLicensesOfInstallation.IsEnabled = ownsGroupRow;
            }
        }

        private void tableViewRtLicenses_CellValueChanging(object sender, CellValueChangedEventArgs e)
        {
            TableView tableView = sender as TableView;
            if (tableView == null)
                return;
            ColumnBase currentColumn = tableView.DataControl.CurrentColumn;
            if (currentColumn == null)
            {
                return;
            }
            RowData rowData = tableView.FocusedRowData;

            RuntimeLicenseViewModel rtlvm = rowData.Row as RuntimeLicenseViewModel;
            if (rtlvm == null)
            {
                return;
            }

            if (currentColumn.FieldName == "IsSelected")
            {
                // Recomputes the runtime license header state from this row's old and new
                // selection.
                SelectAllRuntimeLic = RuntimeLicenseViewModel.UpdateSelectAllRuntimeLic(rtlvm, e.OldValue as Nullable<bool>, e.Value as Nullable<bool>);
            }
        }

        private void treeListViewKeyDisk_ShowingEditor(object sender, TreeListShowingEditorEventArgs e)
        {
            TreeListView treeListView = sender as TreeListView;
            if (treeListView == null)
                return;

            ColumnBase currentColumn = treeListView.DataControl.CurrentColumn;
            if (currentColumn == null)
            {
                return;
            }
            
            RowData rowData = treeListView.FocusedRowData;
            
            KeyDiskViewModel kdvm = rowData.Row as KeyDiskViewModel;
            if (kdvm == null)
            {
                return;
            }

            if (currentColumn.FieldName == "IsSelected")
            {
                if (!kdvm.IsSelectionEditable)
                {
                }
            }
        }

        #region Connected Dongles
        private void buttonRefreshAvailableDongles_Click(object sender, RoutedEventArgs e)
        {
            // Same refresh as selecting the dongles tab.
            RefreshConnectedDongles();
        }

        private void tabItemConnectedDongles_Loaded(object sender, RoutedEventArgs e)
        {
            
        }

        private void RefreshConnectedDongles()
        {
            // After the dongle list is refreshed, the missing-dongle notice is shown exactly when
            // no dongle is connected.
            DongleViewModel.Refresh();
            if (!DongleViewModel.IsAnyDongleConnected)
            {
                richTextBoxNoDonglesAvailable.Visibility = Visibility.Visible;
            }
            else
            {
                richTextBoxNoDonglesAvailable.Visibility = Visibility.Collapsed;
            }
        }
        #endregion

        private void tabControlLicensingUseCases_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            TabControl tabControl = sender as TabControl;
            if (tabControl != null)
            {
                // SelectionChanged bubbles up from nested selectors such as inner tab controls or
                // lists, so e.Source is compared to react only to this tab control. Selecting the
                // dongles tab refreshes the list.
                if (tabControlLicensingUseCases == e.Source as TabControl)
                {
                    if (tabControl.SelectedItem == this.tabItemConnectedDongles)
                    {
                        RefreshConnectedDongles();
                    }
                }
            }
        }

        private void menuItemLocalCopy_Click(object sender, RoutedEventArgs e)
        {
            TreeListNode focusedNode = this.treeListViewKeyDisk.FocusedNode;
            if (focusedNode != null)
            {
                KeyDiskViewModel item = focusedNode.Content as KeyDiskViewModel;

                if (item != null)
                {
                    // Copies the file behind the focused tree node to a path chosen by the user,
                    // suggesting the source file name.
                    FileInfo sourceFile = item.Item.LocalFullPath;

                    Microsoft.Win32.SaveFileDialog fileDialog = new Microsoft.Win32.SaveFileDialog();
                    // AddExtension is off, so the chosen name is kept exactly as typed.
                    fileDialog.AddExtension = false;
                    fileDialog.InitialDirectory = MruPathAccessor.GetLastDirectory(Properties.Settings.Default.LastLocalCopyPath);
                    fileDialog.CheckPathExists = true;
                    fileDialog.FileName = sourceFile.Name;
                    bool? result = fileDialog.ShowDialog();
                    Properties.Settings.Default.LastLocalCopyPath = MruPathAccessor.StoreLastDirectory(result, Properties.Settings.Default.LastLocalCopyPath, fileDialog.FileName);
                    Properties.Settings.Default.Save();
                    if (result ?? false)
                    {
                        string destinationLocation = fileDialog.FileName;

                            FileInfo destinationFile;

                            // CopyTo with overwrite set to true replaces an existing target file.
                            // A failure is logged with both paths and shown as a warning.
                            try
                            {
                                // copy the file to the destination location
                                destinationFile = sourceFile.CopyTo(destinationLocation, true);
                            }
                            catch (Exception ex)
                            {
                                MessageHandler.Instance.WriteExceptionToLog(String.Format("Failed copying '{0}' to local destination '{1}'.", sourceFile.FullName, destinationLocation), ex, false);
                                MessageHandler.Instance.WriteToLogAndDisplay(
                                String.Format(Properties.Resources.LicView_CreateLocalCopy, sourceFile.Name, destinationLocation),
                                Properties.Resources.IM_CaptionInstallationManager,
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                    }
                }
            }
        }

        private void menuItemMergeRemoveSelected_Click(object sender, RoutedEventArgs e)
        {
            // Removes every container that holds a selected node, then redraws the tree.
            RemoveSelectedKeyDiskItems();
            this.treeListControlKeyDisk.RefreshData();
        }

        private void RemoveSelectedKeyDiskItems()
        {
            // A selected child contributes its parent, so selecting a single file inside a
            // container removes the whole container. Example: a selected root R and a selected
            // child of R add R only once, because the list is checked before each add.
            List<KeyDiskViewModel> copyTable = new List<KeyDiskViewModel>(KeyDiskViewModel.Table);
            List<KeyDiskViewModel> roots = new List<KeyDiskViewModel>();

            foreach (KeyDiskViewModel kdvm in copyTable)
            {
                // GetValueOrDefault treats the indeterminate null state as not selected.
                if (kdvm.IsSelected.GetValueOrDefault())
                {
                    if (kdvm.IsRoot)
                    {
                        // Use list inst. of dict, so that KeyDiskViewModel.GetHashCode used internally automatically
                        if (!roots.Contains(kdvm))
                            roots.Add(kdvm);
                    }
                    else
                    {
                        KeyDiskViewModel parent = kdvm.Parent;
                        // Use list inst. of dict, so that KeyDiskViewModel.GetHashCode used internally automatically
                        if(!roots.Contains(parent))
                            roots.Add(parent);
                    }
                }
            }

            foreach (KeyDiskViewModel root in roots)
            {
                UpdateSelectionStateForSelected(KeyDiskViewModel.CollectTreeNodes(root));
            }
        }

        #region Software License Renew and Add

        private void buttonPromoteByFile_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog fileDialog = new Microsoft.Win32.OpenFileDialog();
            fileDialog.InitialDirectory = MruPathAccessor.GetLastDirectory(Properties.Settings.Default.LastUpdateLicensesByfile);
            fileDialog.Filter = Properties.Resources.Lic_RuntimeLicenseFilesFilter;
            fileDialog.Multiselect = false;
            fileDialog.CheckFileExists = true;
            fileDialog.CheckPathExists = true;

            bool? result = fileDialog.ShowDialog();
            Properties.Settings.Default.LastUpdateLicensesByfile = MruPathAccessor.StoreLastDirectory(result, Properties.Settings.Default.LastUpdateLicensesByfile, fileDialog.FileName);
            Properties.Settings.Default.Save();

            if (result ?? false)
            {
                try
                {
                    // Starts as true and is combined with &=, so a false result from the renewal
                    // makes the outcome a failure.
                    bool success = true;
                    DoWorkAsyncronously(
                        (senderX, eX) =>
                        {
                            MessageHandler.Instance.WriteToLog(string.Format("Renew licenses by file '{0}'", fileDialog.FileName), false);
                            success &= RuntimeLicenseViewModel.RenewLicensesByFile(fileDialog.FileName);
                        },
                        "Renewing licenses...",
                        (senderX, eX) =>
                        {
                            // Runtime license UI updates run before the overlay is removed, and
                            // the catch below triggers them too, so the grid is refreshed even
                            // when the worker could not be started.
                            RuntimeLicenseViewModel.TriggerUIUpdates();
                            StopProgressBar();
                            ApplicationState.Instance.MainWindowViewModel.SetTabAccessibilityForAsyncLicenseActions(true);
                            if (success)
                            {
                                NotifyUserActionCompleted("Renewing licenses completed.");
                            }
                            else
                            {
                                NotifyUserActionCompleted("Renewing licenses failed.");
                            }
                        });
                }
                catch (Exception ex)
                {
                    RuntimeLicenseViewModel.TriggerUIUpdates();
                    string msg = "Renewing licenses by file failed.";
                    MessageHandler.Instance.WriteExceptionToLog(msg, ex, true);
                    NotifyUserActionCompleted(msg);
                }
            }
        }

        private void buttonPromoteByKeystore_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                bool success = true;
                DoWorkAsyncronously(
                    (senderX, eX) =>
                    {
                        MessageHandler.Instance.WriteToLog(string.Format("Renew licenses by Keystore"), false);
                        // Renews licenses from the key store on the worker thread; the result is
                        // combined into success the same way as for the file variant.
                        success &= RuntimeLicenseViewModel.RenewLicensesByKeyStore();
                    },
                    "Renewing licenses...",
                    (senderX, eX) =>
                    {
                        RuntimeLicenseViewModel.TriggerUIUpdates();
                        StopProgressBar();
                        ApplicationState.Instance.MainWindowViewModel.SetTabAccessibilityForAsyncLicenseActions(true);
                        if (success)
                        {
                            NotifyUserActionCompleted("Renewing licenses completed.");
                        }
                        else
                        {
                            NotifyUserActionCompleted("Renewing licenses failed.");
                        }
                    });
            }
            catch (Exception ex)
            {
                RuntimeLicenseViewModel.TriggerUIUpdates();
                string msg = "Renewing licenses by keystore failed.";
                MessageHandler.Instance.WriteExceptionToLog(msg, ex, true);
                NotifyUserActionCompleted(msg);
            }
        }

        private void buttonPromoteAndAddByKeystore_Click(object sender, RoutedEventArgs e)
        {
            // The second argument selects the keystore variant (true) of the dialog; the file
            // button passes false.
            ConfigurePromoteAndAddLicenses dlg = new ConfigurePromoteAndAddLicenses(this.sessionManager, true);
            dlg.Owner = Application.Current.MainWindow;
            dlg.Title = Properties.Resources.IM_CaptionInstallationManager;

            bool? retVal = dlg.ShowDialog();
            if (retVal.Value == true)
            {
                // A backup baseline is created before any license changes, so the previous
                // configuration can be restored from the baselines section.
                RuntimeLicenseViewModel.CreateBaseline(string.Empty, "Automatic license configuration backup created before 'renew and add by keystore'.");
                if (retVal ?? false)
                {
                    PromoteAndAddLicensesAsynchronously(dlg.GetSelectedLicenses(),
                                                          dlg.GetSelectedInstallationSets(),
                                                          dlg.GetLicenseFiles(),
                                                          dlg.IsStrategyForceAddAll,
                                                          dlg.IsStrategyAddAccordingInstalledLicenses);
                }
            }
        }

        private void PromoteAndAddLicensesAsynchronously(List<string> selectedLicenses,
                                                         List<IInstallationSet> selectedInstallationSets,
                                                         List<string> licenseFiles,
                                                         bool IsStrategyForceAddAll,
                                                         bool IsStrategyAddAccordingInstalledLicenses)
        {
            // Maps the two dialog flags to one strategy. Only force-add-all gives ForceAddAll,
            // only add-according-installed gives AddAccordingInstalledLicense, and both true or
            // both false give Unknown; the Initial value is always overwritten.
            RuntimeLicenseViewModel.RenewAndAddStrategy strategy = RuntimeLicenseViewModel.RenewAndAddStrategy.Initial;
            if (IsStrategyForceAddAll == true && IsStrategyAddAccordingInstalledLicenses == false)
            {
                strategy = RuntimeLicenseViewModel.RenewAndAddStrategy.ForceAddAll;
            }
            else if (IsStrategyForceAddAll == false && IsStrategyAddAccordingInstalledLicenses == true)
            {
                strategy = RuntimeLicenseViewModel.RenewAndAddStrategy.AddAccordingInstalledLicense;
            }
            else
            {
                strategy = RuntimeLicenseViewModel.RenewAndAddStrategy.Unknown;
            }

            try
            {
                bool success = true;
                DoWorkAsyncronously(
                    (senderX, eX) =>
                    {
                        MessageHandler.Instance.WriteToLog(string.Format("Renew and add licenses."), false);
                        // All inputs are captured by the lambda and used on the worker thread; the
                        // strategy is passed on exactly as chosen above.
                        success &= RuntimeLicenseViewModel.PromoteAndAddLicenses(selectedLicenses, selectedInstallationSets, licenseFiles, strategy);
                    },
                    "Renewing/Adding licenses...",
                    (senderX, eX) =>
                    {
                        RuntimeLicenseViewModel.TriggerUIUpdates();
                        StopProgressBar();
                        ApplicationState.Instance.MainWindowViewModel.SetTabAccessibilityForAsyncLicenseActions(true);
                        if (success)
                        {
                            NotifyUserActionCompleted("Renewing/Adding licenses completed.");
                        }
                        else
                        {
                            NotifyUserActionCompleted("Renewing/Adding licenses failed.");
                        }
                    });
            }
            catch (Exception ex)
            {
                RuntimeLicenseViewModel.TriggerUIUpdates();
                string msg = "Renewing/Adding licenses by file failed.";
                MessageHandler.Instance.WriteExceptionToLog(msg, ex, true);
                NotifyUserActionCompleted(msg);
            }
        }

        private void buttonPromoteAndAddByFile_Click(object sender, RoutedEventArgs e)
        {
            ConfigurePromoteAndAddLicenses dlg = new ConfigurePromoteAndAddLicenses(this.sessionManager, false);
            dlg.Owner = Application.Current.MainWindow;
            dlg.Title = Properties.Resources.IM_CaptionInstallationManager;

            bool? retVal = dlg.ShowDialog();

            if (retVal.Value == true)
            {
                // Same baseline step as the keystore variant, with its own backup note.
                RuntimeLicenseViewModel.CreateBaseline(string.Empty, "Automatic license configuration backup created before 'renew and add by file'.");
                if (retVal ?? false)
                {
                    PromoteAndAddLicensesAsynchronously(dlg.GetSelectedLicenses(), 
                                                          dlg.GetSelectedInstallationSets(),
                                                          dlg.GetLicenseFiles(),
                                                          dlg.IsStrategyForceAddAll,
                                                          dlg.IsStrategyAddAccordingInstalledLicenses);
                }
            }
        }

        #endregion

        #region remove licenses

        private void buttonRemoveSelectedLicenses_Click(object sender, RoutedEventArgs e)
        {
            // The selected licenses are listed in a confirmation dialog first; closing it without
            // OK leaves them untouched.
            var retVal = RuntimeLicenseViewModel.ReportSelectedRuntimeLicenses();

            SelectedRuntimeLicensesView dlg = new SelectedRuntimeLicensesView(retVal);
            dlg.Owner = Application.Current.MainWindow;
            dlg.Title = Properties.Resources.IM_CaptionInstallationManager;

            if (!(dlg.ShowDialog() ?? false))
                return;

            // A baseline is saved before removal, and the header checkbox is recomputed afterwards
            // because removed rows change the selection.
            RuntimeLicenseViewModel.CreateBaseline(string.Empty, "Automatic license configuration backup created before removing selected licenses.");
            RuntimeLicenseViewModel.RemoveSelectedLicenses();
            SelectAllRuntimeLic = RuntimeLicenseViewModel.UpdateSelectAllRuntimeLic();
        }

        private void buttonRemoveExpiredLicenses_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageHandler.Instance.WriteToLogAndDisplay(
                 Properties.Resources.LicView_RemoveExpired,
                 Properties.Resources.IM_CaptionInstallationManager,
                 MessageBoxButton.OKCancel, MessageBoxImage.Warning);

            // Only OK creates a baseline, removes the expired licenses and recomputes the header
            // state.
            if (result == MessageBoxResult.OK)
            {
                RuntimeLicenseViewModel.CreateBaseline(string.Empty, "Automatic license configuration backup created before removing expired licenses.");
                RuntimeLicenseViewModel.RemoveExpiredLicenses();
                SelectAllRuntimeLic = RuntimeLicenseViewModel.UpdateSelectAllRuntimeLic();
            }
        }
        #endregion remove selected licenses

        #region activate or deactivate runtime licenses
        private void buttonIncludeSelectedLicensesInLicenseCheck_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons act on the runtime licenses that are currently selected.
            RuntimeLicenseViewModel.ActivateSelectedLicenses();
        }

        private void buttonRemoveSelectedLicensesFromLicenseCheck_Click(object sender, RoutedEventArgs e)
        {
            RuntimeLicenseViewModel.DeActivateSelectedLicenses();
        }
        #endregion activate or deactivate runtime licenses

        #region Baselines
        private void buttonCreateBackup_Click(object sender, RoutedEventArgs e)
        {
            // Prompt for a name           
            CreateLicBaseline dlg = new CreateLicBaseline();
            dlg.Owner = Application.Current.MainWindow;
            dlg.Title = Properties.Resources.IM_CaptionInstallationManager;

            bool? retVal = dlg.ShowDialog();
            // HasValue guards against the null result of a dialog closed without a result.
            if (retVal.HasValue && retVal.Value == true)
            {
                // The annotation is trimmed before use, and the returned timestamp identifies the
                // new baseline. An empty or whitespace timestamp is reported with a separate
                // message.
                string timestamp = RuntimeLicenseViewModel.CreateBaseline(dlg.Annotation.Trim(), "User triggered license configuration backup."); 

                if (String.IsNullOrWhiteSpace(timestamp))
                {
                    MessageHandler.Instance.WriteToLogAndDisplay(
                    Properties.Resources.LicView_Baseline_EmptyString,
                    Properties.Resources.IM_CaptionInstallationManager,
                    MessageBoxButton.OK, MessageBoxImage.Information, true);
                }
                else
                {
                    MessageHandler.Instance.WriteToLogAndDisplay(
                    String.Format(Properties.Resources.LicView_Baseline_Created, timestamp),
                    Properties.Resources.IM_CaptionInstallationManager,
                    MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        private void buttonRestoreBackup_Click(object sender, RoutedEventArgs e)
        {
            // The dialog lists the known backups, and a chosen backup is restored by its
            // timestamp.
            RestoreLicBaseline dlg = new RestoreLicBaseline(RuntimeLicenseViewModel.LicenseBackups);
            dlg.Owner = Application.Current.MainWindow;
            dlg.Title = Properties.Resources.IM_CaptionInstallationManager;

            bool? retVal = dlg.ShowDialog();
            if (retVal.HasValue && retVal.Value == true)
            {
                // The lists are refreshed afterwards whenever the dialog was confirmed: after a
                // successful restore, a failed restore, or when no backup was chosen.
                if (dlg.SelectedBackup != null)
                {
                    if (LicenseBackupManager.Instance.Restore(dlg.SelectedBackup.TimeStamp))
                    {
                        MessageHandler.Instance.WriteToLogAndDisplay(
                        String.Format("Restored license configuration backup to baseline {0}", dlg.SelectedBackup.TimeStamp),
                        Properties.Resources.IM_CaptionInstallationManager,
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageHandler.Instance.WriteToLogAndDisplay(
                        String.Format("Failed to restore license configuration backup to baseline {0}. Please contact torneTec support.", dlg.SelectedBackup.TimeStamp),
                        Properties.Resources.IM_CaptionInstallationManager,
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                   MessageHandler.Instance.WriteToLogAndDisplay(
                   "Failed to restore license configuration backup. Please contact torneTec support.",
                   Properties.Resources.IM_CaptionInstallationManager,
                   MessageBoxButton.OK, MessageBoxImage.Error);
                }

                // Refresh lists etc.
                RuntimeLicenseViewModel.RefreshForRestore();
            }
        }

        private void buttonManageBackups_Click(object sender, RoutedEventArgs e)
        {
            ManageLicenseBaseline dlg = new ManageLicenseBaseline(RuntimeLicenseViewModel.LicenseBackups);
            dlg.Owner = Application.Current.MainWindow;
            dlg.Title = Properties.Resources.IM_CaptionInstallationManager;

            bool? retVal = dlg.ShowDialog();
            if (retVal.HasValue && retVal.Value == true)
            {
                // The kept backups are passed as a new list, together with the backups marked for
                // deletion, and the lists are refreshed afterwards.
                RuntimeLicenseViewModel.SyncLicenseBackupWithDisk(new List<LicenseBackupItem>(dlg.LicenseBackups), dlg.ToBeDeleted);

                // Refresh lists etc.
                RuntimeLicenseViewModel.RefreshForRestore();
            }
        }
        #endregion

        private void tabItemLicenseBorrowing_Loaded(object sender, RoutedEventArgs e)
        {
        }

        #region Event Handling License Borrowing

        #region Event Handling License Borrowing Tab 1
        private void buttonLicBorAdminLogin_Click(object sender, RoutedEventArgs e)
        {
            LicBorAdminLogin();
        }

        private void LicBorAdminLogin()
        {
            // A correct password switches on admin mode, clears the box and switches every
            // borrowable row to admin behaviour. A wrong one only shows a message and leaves the
            // mode unchanged.
            if (this.BorrowConfig.IsAdminPassword(passwordBoxLogin.Text))
            {
                LicenseBorrowingAdminMode = true;
                passwordBoxLogin.Clear();
                BorrowableLicenseViewModel.SwitchLicBorItemModeAccordingAdminModeAllItems(LicenseBorrowingAdminMode);
                MessageHandler.Instance.WriteToLog("License Borrowing Administrator logged in.", false);
            }
            else
            {
                MessageHandler.Instance.WriteToLogAndDisplay(
                    "The password entered is incorrect.",
                Properties.Resources.IM_CaptionInstallationManager,
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void buttonLicBReturnSelected_Click(object sender, RoutedEventArgs e)
        {
            // Works in two passes. Selected rows are sorted into borrowed ones to return and
            // not-borrowed ones that add an error line, then each borrowed row is returned. A
            // nonzero code adds an error line; zero deselects the row and records it when
            // BorrowConfig counts it as an early return.
            bool someLicenseClicked = false;
            bool someApiCallFailed = false;
            bool someSelected = false;
            int errCode;
            bool earlyReturn = false;
            List<BorrowableLicenseViewModel> licBWork = new List<BorrowableLicenseViewModel>();
            StringBuilder successBuilder = new StringBuilder();
            StringBuilder errorBuilder = new StringBuilder();
            errorBuilder.AppendLine("The licenses shown below were not returned:");
            errorBuilder.AppendLine();
            foreach (BorrowableLicenseViewModel licenseViewModel in BorrowableLicenseTable)
            {
                // Rows in the null selection state are ignored.
                if (licenseViewModel.IsSelected != null)
                {
                    if (licenseViewModel.IsSelected == true)
                    {
                        someSelected = true;
                        if (licenseViewModel.IsBorrowed == true)
                        {
                            licBWork.Add(licenseViewModel);
                        }
                        else
                        {
                            someApiCallFailed = true;
                            errorBuilder.AppendLine(licenseViewModel.Name + " is not borrowed and therfore cannot be returned.");
                        }
                    }
                }
            }


            foreach (BorrowableLicenseViewModel licVM in licBWork)
            {
                try
                {
                    // Zero means the return worked; any other value is treated as an error, with
                    // the detail read from CurrentError.
                    errCode = licVM.Return();
                    if (errCode != 0)
                    {
                        MessageHandler.Instance.WriteToLog("Could not return license " + licVM.Name + " due to a FlexAPI error. " + licVM.CurrentError,true);
                        errorBuilder.AppendLine(licVM.Name + " is not returned as the server API returned: " + licVM.CurrentError);
                        someApiCallFailed = true;
                    }
                    else
                    {
                        // Builds a comma-separated list of early-returned names, writing a
                        // separator only when an earlier early return exists. Example: L1 early,
                        // L2 not, L3 early gives L1, then a comma and line break, then L3.
                        if (earlyReturn && BorrowConfig.IsEarlyReturn(licVM.StartDate, licVM.IsBorrowPeriodExpired))
                        {  
                            successBuilder.AppendLine(",");
                        }
                        licVM.IsSelected = false;
                        if (BorrowConfig.IsEarlyReturn(licVM.StartDate, licVM.IsBorrowPeriodExpired))
                        {
                            earlyReturn = true;
                            successBuilder.Append(licVM.Name);
                        }
                        someLicenseClicked = true;
                        MessageHandler.Instance.WriteToLog("LicB return succes for: " + licVM.Name, false);
                    }
                }
                catch (Exception ex)
                {
                    // An exception is logged for that row, but it adds nothing to the error
                    // summary and does not stop the remaining returns.
                    MessageHandler.Instance.WriteExceptionToLog("Return of license " + licVM.Name + " failed.", ex, true);
                }
            }

            if (earlyReturn)
            {
                // Early-returned names are handed to BorrowConfig to prepare a notification mail.
                BorrowConfig.PrepareEarlyReturnEmail(successBuilder.ToString());
            }

            if (someLicenseClicked)
            {
                // Any successful return refreshes the borrowable table and marks both state tabs
                // dirty, so their next refresh fetches again.
                MessageHandler.Instance.WriteToLog("The following licenses were returned: " + successBuilder.ToString(), false);
                BorrowConfig.EnableShowNotification();
                if (!BorrowableLicenseViewModel.RefreshTable(LicenseBorrowingAdminMode))
                {
                    MessageHandler.Instance.WriteToLog("Failed refreshing borrowable licenses table after return.", true);
                }
                SetDataLocalBorrowStateDirty();
                SetDataServerStateDirty();
            }
            if (someApiCallFailed)
            {
                MessageHandler.Instance.WriteToLogAndDisplay(
                    errorBuilder.ToString(),
                    Properties.Resources.IM_CaptionInstallationManager,
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            if (!someSelected)
            {
                // With no row selected neither other flag can be set, so this is the only message
                // shown.
                MessageHandler.Instance.WriteToLogAndDisplay(
                    "No license selected for return.",
                    Properties.Resources.IM_CaptionInstallationManager,
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void buttonLicBBorrowSelected_Click(object sender, RoutedEventArgs e)
        {
            // A selected row is borrowed when it is borrowable with an expiration date, or
            // renewable with a renew-until date. Other selected rows add an error line naming the
            // first missing condition.
            bool someLicenseClicked = false;
            bool someApiCallFailed = false;
            bool someSelected = false;
            int errCode;

            StringBuilder successBuilder = new StringBuilder();
            StringBuilder errorBuilder = new StringBuilder();
            errorBuilder.AppendLine("The licenses shown below were not borrowed:");
            errorBuilder.AppendLine();
            foreach (BorrowableLicenseViewModel licenseViewModel in BorrowableLicenseTable)
            {
                // The ?? false already excludes the null state.
                if ((licenseViewModel.IsSelected ?? false) && (licenseViewModel.IsSelected != null))
                {
                    someSelected = true;
                    if ((licenseViewModel.IsBorrowable && (licenseViewModel.ExpirationDate != null))
                        || (licenseViewModel.IsRenewable && (licenseViewModel.RenewUntilDate != null)))
                    {
                        try
                        {
                            errCode = licenseViewModel.Borrow();

                            // A positive code is a server API error, a negative one is another
                            // failure reported by the row; both are logged and added to the
                            // summary together with CurrentError.
                            if (errCode > 0)
                            {
                                someApiCallFailed = true;
                                string errorMsg = "Could not borrow license due to a FlexAPI error. " + licenseViewModel.CurrentError;
                                errorBuilder.AppendLine(licenseViewModel.Name + ": " + errorMsg);
                                MessageHandler.Instance.WriteToLog(errorMsg, true);
                            }
                            else if (errCode < 0)
                            {
                                someApiCallFailed = true;
                                string errorMsg = "Could not borrow license: " + licenseViewModel.CurrentError;
                                errorBuilder.AppendLine(licenseViewModel.Name + ": " + errorMsg);
                                MessageHandler.Instance.WriteToLog(errorMsg, true);
                            }
                            else
                            {
                                // Successful borrows are listed as name with Version lines, with a
                                // comma before every entry except the first.
                                if (someLicenseClicked)
                                {
                                    successBuilder.Append(",");
                                }
                                successBuilder.Append(licenseViewModel.Name);
                                successBuilder.Append(" with Version: ");
                                successBuilder.AppendLine(licenseViewModel.Version);
                                someLicenseClicked = true;
                                MessageHandler.Instance.WriteToLog("LicB borrow succes for: " + licenseViewModel.Name, false);                                
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageHandler.Instance.WriteExceptionToLog("Borrowing of license failed.", ex, true);
                        }
                    }
                    else
                    {
                        someApiCallFailed = true;
                        if (!licenseViewModel.IsBorrowable)
                        {
                            errorBuilder.AppendLine(licenseViewModel.Name + " is not borrowable.");
                        }
                        else if ((licenseViewModel.IsBorrowable && (licenseViewModel.ExpirationDate == null)))
                        {
                            errorBuilder.AppendLine(licenseViewModel.Name + " is borrowable but the expiration date is not set.");
                        }
                        else if (!licenseViewModel.IsRenewable)
                        {
                            errorBuilder.AppendLine(licenseViewModel.Name + " is not renewable.");
                        }
                        else if ((licenseViewModel.IsRenewable && (licenseViewModel.RenewUntilDate == null)))
                        {
                            errorBuilder.AppendLine(licenseViewModel.Name + " is renewable but the renew until date is not set.");
                        }
                    }
                }
            }

            if (someLicenseClicked)
            {
                // As after returns, any success refreshes the table and marks both state tabs
                // dirty.
                MessageHandler.Instance.WriteToLog("The following licenses were borrowed: " + successBuilder.ToString(), false);
                BorrowConfig.EnableShowNotification();
                if (!BorrowableLicenseViewModel.RefreshTable(LicenseBorrowingAdminMode))
                {
                    MessageHandler.Instance.WriteToLog("Failed refreshing borrowable licenses table after borrow.", true);
                }
                SetDataLocalBorrowStateDirty();
                SetDataServerStateDirty();
            }
            if (someApiCallFailed)
            {
                MessageHandler.Instance.WriteToLogAndDisplay(
                    errorBuilder.ToString(),
                    Properties.Resources.IM_CaptionInstallationManager,
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }

            if (!someSelected)
            {
                MessageHandler.Instance.WriteToLogAndDisplay(
                    "No license selected for borrowing.",
                    Properties.Resources.IM_CaptionInstallationManager,
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void checkBoxLicBorrowingSelectAll_SetState(object sender, RoutedEventArgs e)
        {
            CheckBox checkbox = sender as CheckBox;
            if (checkbox == null)
                return;
            // One handler serves both check and uncheck; the header state is forwarded to the rows
            // through SetIsSelectedForAllSelectable.
            BorrowableLicenseViewModel.SetIsSelectedForAllSelectable(checkbox.IsChecked);
        }
        #endregion

        #region Event Handling License Borrowing Tab 3
        private void DatePicker_SelectedDateChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
   
        }


        private void gridControlLicenses_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
        }

        private void gridControlLicenseBorrowing_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
        }

        private void gridControlLicenseBorrowing_CustomUnboundColumnData(object sender, GridColumnDataEventArgs e)
        {
        }

        private void tableViewLicenseBorrowing_CellValueChanging(object sender, CellValueChangedEventArgs e)
        {
            TableView tableView = sender as TableView;
            if (tableView == null)
                return;

            ColumnBase currentColumn = tableView.DataControl.CurrentColumn;
            if (currentColumn == null)
            {
                return;
            }
            RowData rowData = tableView.FocusedRowData;

            BorrowableLicenseViewModel blvm = rowData.Row as BorrowableLicenseViewModel;
            if (blvm == null)
            {
                return;
            }

            if (currentColumn.FieldName == "IsSelected")
            {
                // Recomputes the borrowable header state from this row's old and new selection.
                SelectAllBorrowableLic = BorrowableLicenseViewModel.UpdateSelectAllBorrowableLic(blvm, e.OldValue as Nullable<bool>, e.Value as Nullable<bool>);
            }
        }

        private void tabItemLicenseBorrowing_GotFocus(object sender, RoutedEventArgs e)
        {
            if (tabItemLicenseBorrowing == sender)
            {
                // The first time the borrowing tab gets focus, a retrieval with confirmation is
                // started. The flag is set even when the user cancels, so later focus events never
                // prompt again and the refresh button must be used instead.
                if (!licBorStartupRetrieveDataDone)
                {
                    RetrieveDataFromLicenseBorrowingServer(false);
                    licBorStartupRetrieveDataDone = true;
                }
            }
        }

        #region color eventHandling License Borrowing Tab 3
        private void LicBorColorPrefsDefaultButton_Click(object sender, RoutedEventArgs e)
        {
            this.BorrowConfig.ResetColorsToDefault();
        }

       
        private void EditWarningTextButton_Click(object sender, RoutedEventArgs e)
        {
            // The editor starts with the current warning text, and only OK writes the edited text
            // back.
            LicenseBorrowing.NotificationMessageEditor dlg = new LicenseBorrowing.NotificationMessageEditor(BorrowConfig.WarningText);

            dlg.Owner = Application.Current.MainWindow;
            dlg.Title = Properties.Resources.IM_CaptionInstallationManager; 

            bool? retVal = dlg.ShowDialog();            
            if (retVal ?? false)
            {
                BorrowConfig.WarningText = dlg.LicenseBorrowingGuardMessage;
            }
        }

        #endregion

        #region Multiband Edit Tab 3

        private void menuItemDeSelectFilteredBorrowableLicenses_Click(object sender, RoutedEventArgs e)
        {
            // Deselects the visible selectable rows, then recomputes the header state from the
            // whole table.
            SelectFilteredBorrowableLicenses(false);
            SelectAllBorrowableLic = BorrowableLicenseViewModel.UpdateSelectAllBorrowableLic();
        }

        private void menuItemSelectFilteredBorrowableLicenses_Click(object sender, RoutedEventArgs e)
        {
            SelectFilteredBorrowableLicenses(true);
            SelectAllBorrowableLic = BorrowableLicenseViewModel.UpdateSelectAllBorrowableLic();
        }

        private void SelectFilteredBorrowableLicenses(bool newValue)
        {
            List<int> filteredDataRowHandles = GetFilteredDataRowHandles(this.gridControlBorrowableLicenses);
            foreach (int rowHandle in filteredDataRowHandles)
            {
                object filteredRow = this.gridControlBorrowableLicenses.GetRow(rowHandle);
                BorrowableLicenseViewModel blvm = filteredRow as BorrowableLicenseViewModel;

                // Only visible data rows that are selectable change; all other rows keep their
                // state.
                if (blvm.IsSelectable)
                {
                    blvm.IsSelected = newValue;
                }
            }
        }

        private void LicBorMultiEditApply_Click(object sender, RoutedEventArgs e)
        {
            // Applies the multi-edit dates to selected rows. A borrowed renewable row gets the
            // renew date only if it lies after the current time, a row that is not borrowed gets
            // the expiration date without checks, and a borrowed non-renewable row is left alone.
            // Example: a renew date of yesterday leaves all borrowed rows unchanged.
            foreach (BorrowableLicenseViewModel blvm in BorrowableLicenseViewModel.Table)
            {
                if (blvm.IsSelected != null && blvm.IsSelected.Value)
                {
                    if (blvm.IsBorrowed)
                    {
                        if (blvm.IsRenewable)
                        {
                            if (this.MultibandRenewDateEdit.DateTime.CompareTo(DateTime.Now) > 0)
                            {
                                blvm.RenewUntilDate = this.MultibandRenewDateEdit.DateTime;
                            }
                        }
                    }
                    else
                    {
                        blvm.ExpirationDate = this.MultibandExpirationDateEdit.DateTime;
                    }
                }
            }
        }
        #endregion
        #endregion

        #region Event Handling License Borrowing Tab 4
        private void LicBorPrefsApplyButton_Click(object sender, RoutedEventArgs e)
        {
            // Colour preferences are reapplied to the rows whether or not saving succeeded; only
            // success is logged.
            if (BorrowConfig.SaveSettings())
            {
                MessageHandler.Instance.WriteToLog("Saved LicB settings successfully.", false);
            }
            BorrowableLicenseViewModel.UpdateColorPrefs();
        }
        #endregion

        #region Event Handling License Borrowing Tab 5
        private void LicBorAdminSaveChangesButton_Click(object sender, RoutedEventArgs e)
        {
            // Invalid input restores the stored values into the four text boxes. Valid input is
            // saved only if BorrowConfig's server address and port can be reached; a
            // server-relevant change then starts a retrieval with confirmation and marks both
            // state tabs dirty.
            if (BorrowConfig.VerifyBeforeSaving(textBoxLicBorServerAddr.Text,
                                            textBoxLicBorFlexLMPort.Text,
                                            textBoxLicBorMail.Text,
                                            textBoxLicBorWarnDays.Text) == false)
            {
                ResetToStoredValues();
            }
            else
            {
                if (torneTec.SessionManagerGUI.LicenseBorrowing.LicenseBorrowingServer.Instance.Connected(BorrowConfig.ServerAddress, BorrowConfig.ServerPort))
                {
                    bool serverRelevantChange;
                    if (BorrowConfig.SaveSecureSettings(out serverRelevantChange))
                    {
                        if (serverRelevantChange)
                        {
                            RetrieveDataFromLicenseBorrowingServer(false);
                            SetDataLocalBorrowStateDirty();
                            SetDataServerStateDirty();
                        }
                    }
                }
                else
                {
                    // Maybe due to an invalid address entered by the user, the license borrowing server is not reachable. Revert changes.
                    MessageHandler.Instance.WriteToLogAndDisplay(
                        "The license borrowing server with name " + BorrowConfig.ServerAddress
                        + " and port " + BorrowConfig.ServerPort + " is not reachable. Changes made to the configuration have not been saved.",
                        Properties.Resources.IM_CaptionInstallationManager,
                    MessageBoxButton.OK, MessageBoxImage.Stop);
                }
            }
        }

        private void LicBorPwdChangeApplyButton_Click(object sender, RoutedEventArgs e)
        {
            // The three password boxes are cleared only when the change succeeds, so a failed
            // entry can be corrected.
            if (BorrowConfig.SavePassword(OldPasswordBoxEdit.Text, NewPasswordBoxEdit.Text, RepeatNewPasswordBoxEdit.Text))
            {
                OldPasswordBoxEdit.Clear();
                NewPasswordBoxEdit.Clear();
                RepeatNewPasswordBoxEdit.Clear();
                MessageHandler.Instance.WriteToLog("Password successfully changed.", false);
            }
            else
            {
                MessageHandler.Instance.WriteToLog("Failed to change password.", false);
            }
        }

        #endregion

        #region General Event Handling License Borrowing
        private void passwordBoxLogin_KeyDown(object sender, KeyEventArgs e)
        {
            // Pressing Enter in the password box logs in like the login button.
            if (e.Key == Key.Return)
            {
                LicBorAdminLogin();
            }
        }

        private void buttonLicBorAdminLogout_Click(object sender, RoutedEventArgs e)
        {
            // Leaving admin mode clears the multi-edit date fields and the header checkbox. A
            // failure while switching the rows back is logged and does not stop the logout.
            LicenseBorrowingAdminMode = false;
            this.MultibandExpirationDateEdit.Clear();
            this.MultibandRenewDateEdit.Clear();
            SelectAllBorrowableLic = false;
            try
            {                
                BorrowableLicenseViewModel.SwitchLicBorItemModeAccordingAdminModeAllItems(LicenseBorrowingAdminMode);
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Updating borrowable license view models failed after admin logout.", ex, true);
            }
            MessageHandler.Instance.WriteToLog("License Borrowing Administrator logged out.", false);
        }
        #endregion

        #region Other Event Handling
        private void buttonResetViewToDefaultLicBorrowing_Click(object sender, RoutedEventArgs e)
        {
            // Restores the borrowing grid: filters, sorting and grouping are cleared, the display
            // toggles are switched off, and column order and widths are fixed.
            foreach (GridColumn column in gridControlBorrowableLicenses.Columns)
            {
                gridControlBorrowableLicenses.ClearColumnFilter(column);
            }

            this.gridControlBorrowableLicenses.ClearSorting();

            this.gridControlBorrowableLicenses.ClearGrouping();

            this.checkBoxShowGroupPanelLicBorrowing.IsChecked = false;
            this.checkBoxShowColumnSelectorLicBorrowing.IsChecked = false;
            this.checkBoxShowAutofilterLicBorrowing.IsChecked = false;

            this.gridColumnBorrowableLicIsSelected.VisibleIndex = 0;
            this.gridColumnBorrowableLicName.VisibleIndex = 1;
            this.gridColumnBorrowableLicVersion.VisibleIndex = 2;
            this.gridColumnBorrowableLicVersion.Width = 62;
            this.gridColumnBorrowableLicCount.VisibleIndex = 3;
            this.gridColumnBorrowableLicCount.Width = 52;
            this.gridColumnBorrowableLicExpirationDate.VisibleIndex = 4;

            this.gridColumnIsBorrowed.VisibleIndex = 5;
            this.gridColumnIsBorrowed.Width = 62;
            this.gridColumnBorrowableLicIsExpired.VisibleIndex = 6;
            this.gridColumnBorrowableLicIsExpired.Width = 62;
            this.gridColumnRenewUntil.VisibleIndex = 7;
        }

        private void tableViewLicenseBorrowing_SelectCheckedUnchecked(object sender, RoutedEventArgs e)
        {
            CheckBox checkbox = sender as CheckBox;
            if (checkbox == null)
                return;

            // The header state is recomputed from the whole table after a row checkbox changes.
            SelectAllBorrowableLic = BorrowableLicenseViewModel.UpdateSelectAllBorrowableLic();
        }

        private void tabItemBorrowing_GotFocus(object sender, RoutedEventArgs e)
        {
            BorrowConfig.SetBorrowingText();
        }

        private void tabItemLocalBorrowState_GotFocus(object sender, RoutedEventArgs e)
        {
            // The topic text is set on every focus, but data is fetched only on the first focus,
            // and only when the local data is dirty.
            BorrowConfig.SetBorrowStateText();
            if (tabItemlocalBorrowState == sender)
            {
                if (!localBorrowStateRefreshDataDone)
                {                
                    RefreshDataLocalBorrowState(true);
                    localBorrowStateRefreshDataDone = true;
                }
            }
        }

        private void RefreshDataLocalBorrowState(bool force)
        {
            // Runs synchronously on the UI thread without the progress overlay. The dirty flag is
            // cleared and a message shown only when RefreshTable succeeds, so after a failure the
            // data stays dirty for the next attempt.
            if (isDataLocalBorrowStateDirty)
            {
                if (LocalBorrowInfoViewModel.RefreshTable())
                {
                    ClearDataLocalBorrowStateDirty();
                    MessageHandler.Instance.WriteToLogAndDisplay(
                        "Finished retrieving license data from the host.",
                        Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Information, false);
                }
            }
        }

        private void tabItemServerState_GotFocus(object sender, RoutedEventArgs e)
        {   
            BorrowConfig.SetServerStateText();
            if (tabItemServerState == sender)
            {
                if (!serverStateRefreshDataDone)
                {
                    // On first focus the server state is refreshed after a confirmation prompt.
                    RefreshDataServerState(false);
                    serverStateRefreshDataDone = true;
                }
            }
        }

        private void RefreshDataServerState(bool force)
        {
            // Nothing happens unless the data is dirty. The fetch runs in two steps:
            // PrepareRefreshTable on the worker thread, then RefreshTable on the UI thread in the
            // completion handler.
            if (isDataServerStateDirty)
            {
                bool retrieve = false;
                if (force)
                {
                    retrieve = true;
                }
                else
                {
                    StringBuilder warningBuilder = new StringBuilder();
                    warningBuilder.AppendLine("Retrieving information about the overall amount of borrowed licenses may be time consuming.");
                    warningBuilder.AppendLine();
                    warningBuilder.AppendLine();
                    warningBuilder.AppendLine("Press Ok to proceed or Cancel to abort.");

                    MessageBoxResult dialogResult = MessageHandler.Instance.WriteToLogAndDisplay(
                        warningBuilder.ToString(),
                        Properties.Resources.IM_CaptionInstallationManager,
                        MessageBoxButton.OKCancel, MessageBoxImage.Information);

                    retrieve = dialogResult == MessageBoxResult.OK;
                }
                if (retrieve)
                {
                    try
                    {
                        bool success = true;
                        DoWorkAsyncronously(
                                    (senderX, eX) =>
                                    {
                                        MessageHandler.Instance.WriteToLog(string.Format("."), false);
                                        // Only the preparation runs here; the bound table is
                                        // filled afterwards on the UI thread.
                                        success = FNLServerUsageInfoViewModel.PrepareRefreshTable();
                                    },
                                    "Retrieving license data from the server...",
                                    (senderX, eX) =>
                                    {
                                        // RefreshTable stands first in the expression, so it runs
                                        // even when the preparation failed; both must succeed for
                                        // the dirty flag to clear.
                                        success = FNLServerUsageInfoViewModel.RefreshTable() && success;
                                        StopProgressBar();
                                        ApplicationState.Instance.MainWindowViewModel.SetTabAccessibilityForAsyncLicenseActions(true);
                                        if (success)
                                        {
                                            ClearDataServerStateDirty();
                                            NotifyUserActionCompleted("Finished retrieving license data from the server successfully.");
                                        }
                                        else
                                        {
                                            NotifyUserActionCompleted("Failed retrieving license data from the server.");
                                        }
                                    });
                    }
                    catch (Exception ex)
                    {
                        string msg = "Failed retrieving license data from the server.";
                        MessageHandler.Instance.WriteExceptionToLog(msg, ex, true);
                        NotifyUserActionCompleted(msg);
                    }
                }
                else
                {
                    // Declining the prompt empties the usage table but leaves the data dirty, so
                    // the next refresh asks again.
                    FNLServerUsageInfoViewModel.ClearTable();
                }
            }
        }

        private void tabItemAdministration_GotFocus(object sender, RoutedEventArgs e)
        {
            BorrowConfig.SetAdministrationText();
        }       

        private void buttonLicBorImport_Click(object sender, RoutedEventArgs e)
        {
            // Each checked format runs its own import; with neither radio button checked, nothing
            // happens.
            if (radioButtonIniFileFormat.IsChecked == true)
            {
                ImportLicbConfigFromIni();
            }
            if (radioButtonXmlFileFormat.IsChecked == true)
            {
                ImportLicbConfigFromXml();
            }
        }

        private void ImportLicbConfigFromIni()
        {
            // Picks one existing ini file, remembers its folder and imports it; on failure, errMsg
            // from BorrowConfig is appended to the shown error.
            Microsoft.Win32.OpenFileDialog fileDialog = new Microsoft.Win32.OpenFileDialog();
            fileDialog.InitialDirectory = MruPathAccessor.GetLastDirectory(Properties.Settings.Default.LicBLastIniImportPath);
            fileDialog.Filter = Properties.Resources.LicB_IniFilesFilter;
            fileDialog.Multiselect = false;
            fileDialog.CheckFileExists = true;
            fileDialog.CheckPathExists = true;

            bool? result = fileDialog.ShowDialog();
            Properties.Settings.Default.LicBLastIniImportPath = MruPathAccessor.StoreLastDirectory(result, Properties.Settings.Default.LicBLastIniImportPath, fileDialog.FileName);
            Properties.Settings.Default.Save();

            if (result ?? false)
            {
                string errMsg;
                if(BorrowConfig.ImportConfigFromIni(fileDialog.FileName, out errMsg))
                {
                    MessageHandler.Instance.WriteToLogAndDisplay(
                        "Import of license borrowing configuration succeeded. File: " + fileDialog.FileName,
                        Properties.Resources.IM_CaptionInstallationManager,
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("Import of license borrowing configuration to file: ");
                    sb.Append(fileDialog.FileName);
                    sb.AppendLine("failed for the following reasons: ");
                    sb.AppendLine();
                    sb.AppendLine(errMsg);
                    MessageHandler.Instance.WriteToLogAndDisplay(
                        sb.ToString(),
                        Properties.Resources.IM_CaptionInstallationManager,
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void ImportLicbConfigFromXml()
        {
            // Same flow as the ini import, using the xml filter and its own remembered folder.
            Microsoft.Win32.OpenFileDialog fileDialog = new Microsoft.Win32.OpenFileDialog();
            fileDialog.InitialDirectory = MruPathAccessor.GetLastDirectory(Properties.Settings.Default.LicBLastXmlImportPath);
            fileDialog.Filter = Properties.Resources.LicB_XmlFilesFilter;
            fileDialog.Multiselect = false;
            fileDialog.CheckFileExists = true;
            fileDialog.CheckPathExists = true;

            bool? result = fileDialog.ShowDialog();
            Properties.Settings.Default.LicBLastXmlImportPath = MruPathAccessor.StoreLastDirectory(result, Properties.Settings.Default.LicBLastXmlImportPath, fileDialog.FileName);
            Properties.Settings.Default.Save();

            if (result ?? false)
            {
                string errMsg;
                if (BorrowConfig.ImportConfigFromXml(fileDialog.FileName, out errMsg))
                {
                    MessageHandler.Instance.WriteToLogAndDisplay(
                        "Import of license borrowing configuration succeeded. File: " + fileDialog.FileName,
                        Properties.Resources.IM_CaptionInstallationManager,
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("Import of license borrowing configuration to file: ");
                    sb.Append(fileDialog.FileName);
                    sb.AppendLine("failed for the following reasons: ");
                    sb.AppendLine();
                    sb.AppendLine(errMsg);
                    MessageHandler.Instance.WriteToLogAndDisplay(
                        sb.ToString(),
                        Properties.Resources.IM_CaptionInstallationManager,
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }



        private void buttonLicBorExport_Click(object sender, RoutedEventArgs e)
        {
            // Export follows the same radio selection as import; with neither checked, nothing is
            // written.
            if (radioButtonIniFileFormat.IsChecked == true)
            {
                ExportLicbConfigAsIni();
            }
            if (radioButtonXmlFileFormat.IsChecked == true)
            {
                ExportLicbConfigAsXml();
            }
        }

        private void ExportLicbConfigAsXml()
        {
            // Saves the configuration as xml to the chosen path; the out message explains a
            // failure in the shown error.
            Microsoft.Win32.SaveFileDialog fileDialog = new Microsoft.Win32.SaveFileDialog();
            fileDialog.Filter = Properties.Resources.LicB_XmlFilesFilter;
            fileDialog.InitialDirectory = MruPathAccessor.GetLastDirectory(Properties.Settings.Default.LicBLastXmlExportPath);
            fileDialog.CheckPathExists = true;
            bool? result = fileDialog.ShowDialog();
            Properties.Settings.Default.LicBLastXmlExportPath = MruPathAccessor.StoreLastDirectory(result, Properties.Settings.Default.LicBLastXmlExportPath, fileDialog.FileName);
            Properties.Settings.Default.Save();

            if (result ?? false)
            {
                string errMsg;                
                if(BorrowConfig.ExportConfigAsXml(fileDialog.FileName, out errMsg))
                {
                    MessageHandler.Instance.WriteToLogAndDisplay(
                        "Export of license borrowing configuration succeeded. File: " + fileDialog.FileName,
                        Properties.Resources.IM_CaptionInstallationManager,
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("Export of license borrowing configuration to file: ");
                    sb.Append(fileDialog.FileName);
                    sb.AppendLine("failed for the following reasons: ");
                    sb.AppendLine();
                    sb.AppendLine(errMsg);
                    MessageHandler.Instance.WriteToLogAndDisplay(
                        sb.ToString(),
                        Properties.Resources.IM_CaptionInstallationManager,
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void ExportLicbConfigAsIni()
        {
            // Ini counterpart of the xml export, with its own remembered folder.
            Microsoft.Win32.SaveFileDialog fileDialog = new Microsoft.Win32.SaveFileDialog();
            fileDialog.Filter = Properties.Resources.LicB_IniFilesFilter;
            fileDialog.InitialDirectory = MruPathAccessor.GetLastDirectory(Properties.Settings.Default.LicBLastIniExportPath);
            fileDialog.CheckPathExists = true;
            bool? result = fileDialog.ShowDialog();
            Properties.Settings.Default.LicBLastIniExportPath = MruPathAccessor.StoreLastDirectory(result, Properties.Settings.Default.LicBLastIniExportPath, fileDialog.FileName);
            Properties.Settings.Default.Save();

            if (result ?? false)
            {
                string errMsg;
                if (BorrowConfig.ExportConfigAsIni(fileDialog.FileName, out errMsg))
                {
                    MessageHandler.Instance.WriteToLogAndDisplay(
                        "Export of license borrowing configuration succeeded. File: " + fileDialog.FileName,
                        Properties.Resources.IM_CaptionInstallationManager,
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("Export of license borrowing configuration to file: ");
                    sb.Append(fileDialog.FileName);
                    sb.AppendLine("failed for the following reasons: ");
                    sb.AppendLine();
                    sb.AppendLine(errMsg);
                    MessageHandler.Instance.WriteToLogAndDisplay(
                        sb.ToString(),
                        Properties.Resources.IM_CaptionInstallationManager,
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void radioButtonXmlFileFormat_Checked(object sender, RoutedEventArgs e)
        {
            // Also fires when ResetLicenseBorrowing checks the button in code, so the stored
            // default format follows the radio selection.
            BorrowConfig.SetDefaultConfigFileFormatToXml();
        }

        private void radioButtonIniFileFormat_Checked(object sender, RoutedEventArgs e)
        {
            BorrowConfig.SetDefaultConfigFileFormatToIni();
        }

        private void buttonLicBorRefreshDatFromServer_Click(object sender, RoutedEventArgs e)
        {
            // Manual full refresh from the server, without the confirmation prompt.
            ReInitializeLicenseBorrowing();
        }
        #endregion
        #endregion

        #region Property Updates

        public Brush ServerAvailabilityColor
        {
            get
            {
                return serverAvailabilityColor;
            }
            set
            {
                // Brushes are compared by reference, and the indicator only assigns the shared
                // Brushes instances.
                if (value != serverAvailabilityColor)
                {
                    serverAvailabilityColor = value;
                    OnPropertyChanged("ServerAvailabilityColor");
                }
            }
        }

        /// <summary>
        /// Marks the license borrowing server as connected.
        /// Initially, the serverAvailabilityColor is set to black, while the serverAvailabilityText reads
        /// "Server state: unknown."
        /// </summary>
        public void SetLicBServerAvailable()
        {   
            // The green brush and the text together mark a successful retrieval; both setters
            // notify only on change.
            ServerAvailabilityColor = Brushes.ForestGreen;  
            ServerAvailabilityText = "Server state: connected.";
        }

        public void SetLicBServerUnAvailable()
        {
            // The red brush and the text mark a failed retrieval.
            ServerAvailabilityColor = Brushes.Red;
            ServerAvailabilityText = "Server state: unconnected.";    
        }

        public string ServerAvailabilityText 
        {
            get
            {
                return serverAvailabilityText;
            }
            set
            {
                if (value != serverAvailabilityText)
                {
                    serverAvailabilityText = value;
                    OnPropertyChanged("ServerAvailabilityText");
                }
            }
        }
        #endregion

        #region Helper Methods
        private void ResetToStoredValues()
        {
            // Reloads the configuration, then UpdateTarget copies the bound source values into the
            // four text boxes, discarding edits that were never saved.
            BorrowConfig.InitalizeFromConfig();
            textBoxLicBorFlexLMPort.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
            textBoxLicBorServerAddr.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
            textBoxLicBorMail.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
            textBoxLicBorWarnDays.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
        }
        #endregion

        private void buttonRefreshFnlServerUsage_Click(object sender, RoutedEventArgs e)
        {
            // The server data is marked dirty first, so the refresh always fetches once the prompt
            // is confirmed.
            SetDataServerStateDirty();
            RefreshDataServerState(false);
        }

        private void buttonRefreshLocalBorrowUsage_Click(object sender, RoutedEventArgs e)
        {
            // Local data is marked dirty so the synchronous refresh fetches again.
            SetDataLocalBorrowStateDirty();
            RefreshDataLocalBorrowState(true);
        }

        private void tabItemAdministration_LostFocus(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Restores the stored administration values when the administration tab is selected.
        /// </summary>
        private void tabControlLicBorTopics_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // SelectionChanged also bubbles up from nested selectors, whose added items are not
            // this tab, so only a single added item equal to the administration tab triggers the
            // reset. Example: choosing an item in a combo box inside a tab adds that item, not the
            // tab, so nothing is reset.
            TabControl tabControl = sender as TabControl;
            if (tabControl != null)
            {
                if ((e.AddedItems.Count == 1 ) && (tabItemAdministration == e.AddedItems[0]))
                {
                    ResetToStoredValues();
                }
            }

        }
    }
}
