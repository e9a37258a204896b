/*
 * Keeps the list of MATLAB installations shown in the MATLAB tab and the path the user is editing
 * to add a custom one. Initialize loads the most-recently-used paths through MruMatlabPathManager,
 * preselects the first stored one and fills MlInstallations from the integration manager; Update
 * rebuilds that list the same way. Adding a path first validates it, which also writes the
 * validation status message. It then checks for a duplicate while ignoring case, and finally shows
 * the entry, saves it to the integration manager's store and records it in the MRU list. Deleting
 * first removes an installed hook where possible, then drops the entry from the list and the
 * store.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using torneTec.SessionManager;
using torneTec.SessionManagerGUI.MatlabInstallationsView;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerInterfaces;
using torneTec.SessionManagerGUI.Validator;
using torneTec.Common.Matlab;

namespace torneTec.SessionManagerGUI.MatlabInstallationsVM
{
    // ====== Class ===============================================================================
    public class MatlabInstallationsViewModel : INotifyPropertyChanged
    {
        private ISessionManager sessionManager;
        private string currentMatlabPath;

        /// <summary>
        /// MruMatlabPaths returns this manager's own collection, so the view and this class work on
        /// the same list.
        /// </summary>
        MruMatlabPathManager mruManager = new MruMatlabPathManager();

        /// <summary>
        /// Empty means no validation problem; a successful validation resets it to empty.
        /// </summary>
        private string currentMatlabPathValidationStatusMessage = string.Empty;
        
        public MatlabInstallationsViewModel()
        {
            MlInstallations = new ObservableCollection<MatlabInstallationInfo>();
        }

        internal bool Initialize(ISessionManager sessionManager)
        {
            this.sessionManager = sessionManager;

            // The MRU list must be loaded before the check below, which preselects its first
            // stored entry; an empty list leaves CurrentMatlabPath null.
            LoadSettingsToMRU();
            if (MruMatlabPaths.Count > 0)
            {
                CurrentMatlabPath = MruMatlabPaths[0];
            }
            
            AssembleMatlabInstallations();

            // Always returns true, because errors while listing installations are only logged
            // inside AssembleMatlabInstallations.
            return true;
        }

        public ObservableCollection<string> MruMatlabPaths
        {
            get
            {
                return this.mruManager.MruMatlabPaths;
            }
        }

        public ObservableCollection<MatlabInstallationInfo> MlInstallations { get; private set; }
        
        internal void SaveMRUToSettings()
        {
            mruManager.SaveMRUToSettings();
        }

        internal void LoadSettingsToMRU()
        {
            mruManager.LoadSettingsToMRU();
        }

        internal void MRUHandler(string path)
        {
            mruManager.MRUHandler(path);
        }

        public string CurrentMatlabPath
        {
            get { return currentMatlabPath; }
            // Validation always runs first for its status message. Any value that is not null,
            // empty or whitespace passes the condition and is stored, even if it failed
            // validation. Null or blank input keeps the previous path.
            set 
            {
                // The validation updates the status message; a valid path is kept too, so that Enter adds it
                if (IsValidMatlabInstallationPath(value) || !string.IsNullOrWhiteSpace(value))
                {
                    currentMatlabPath = value;
                    OnPropertyChanged("CurrentMatlabPath");
                }
            }
        }

        public string CurrentMatlabPathValidationStatusMessage
        {
            get { return this.currentMatlabPathValidationStatusMessage; }

            set
            {
                if (value != currentMatlabPathValidationStatusMessage)
                {
                    currentMatlabPathValidationStatusMessage = value;
                    this.OnPropertyChanged("CurrentMatlabPathValidationStatusMessage");
                }
            }
        }

        /// <summary>
        /// Asks the integration manager for installations on all platforms and sends each one
        /// through the same add path as user input, so duplicates are skipped. An exception stops
        /// the loop and is logged, and installations added before it stay in the list.
        /// </summary>
        internal void AssembleMatlabInstallations()
        {
            try
            {
                IList<string> mlInstallations = ApplicationState.Instance.MatlabIntegrationManager.GetMatlabInstallations(MatlabPlatformFilter.AllPlatforms);

                foreach (string mlInstallation in mlInstallations)
                {
                    CreateMatlabInstallationInfo(mlInstallation);

                }
            }
            catch (Exception x)
            {
                SessionManagerLogging.WriteExceptionLogEntry(true, "An error occurred at method " + System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodInfo.GetCurrentMethod().Name + ".", x);
            }
        }

        private void CreateMatlabInstallationInfo(string matlabRootPath)
        {
           
            MatlabInstallationInfo mii = new MatlabInstallationInfo(matlabRootPath);

            AddToViewIfRequired(mii);
        }

        /// <summary>
        /// Null input is ignored. MatlabRootFullPath is compared ignoring case, so "C:\MATLAB" and
        /// "c:\matlab" count as one installation; if several entries match, the loop keeps the last
        /// one.
        /// </summary>
        private void AddToViewIfRequired(MatlabInstallationInfo mlInfo)
        {
            // Skip if the same installation already exists
            if (mlInfo != null)
            {
                MatlabInstallationInfo foundMlInstallation = null;
                foreach (MatlabInstallationInfo addedMlInfo in MlInstallations)
                {
                    if (addedMlInfo.MatlabRootFullPath.Equals(mlInfo.MatlabRootFullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        foundMlInstallation = addedMlInfo;
                    }
                }
                
                if (foundMlInstallation == null)
                {
                    // The entry is shown even when the integration check fails; only saving to the
                    // integration manager depends on that check. A save failure is logged, and the
                    // entry stays in the list.
                    MlInstallations.Add(mlInfo);
                    if (PreconditionValidator.Instance.IsMatlabIntegrationWorkingProperly)
                    {
                        // Only add a custom MATLAB installation if the MatlabIntegrationManager is working properly.
                        // I.e. mlInfo was already added to MatlabInstallationsView above, but now we do not store it in the database.
                        try
                        {
                          ApplicationState.Instance.MatlabIntegrationManager.AddMatlabInstallationAndSave(mlInfo.MatlabRootFullPath);
                        }
                        catch (Exception x)
                        {
                            MessageHandler.Instance.WriteExceptionToLog("Adding new Matlab installation failed.", x, true);
                        }
                    }
                    else
                    {
                        SessionManagerLogging.WriteErrorLogEntry("An error occurred in method " + System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodInfo.GetCurrentMethod().Name + ": Property PreconditionValidator.IsMatlabIntegrationWorkingProperly returned false to indicate problems with Matlab integrations.");
                    }
                }
                else
                {
                    SessionManagerLogging.WriteInfoLogEntry("Method " + System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodInfo.GetCurrentMethod().Name + ": The MatlabInstallationInfo already exists and will be ignored.");
                    // A duplicate is not added again; the existing entry is selected instead.
                    SelectedMlInstallation = foundMlInstallation;
                }
            }
        }

        private MatlabInstallationInfo selectedMlInstallation = null;
        /// <summary>
        /// Raises PropertyChanged only when the assigned value differs from the current one.
        /// </summary>
        public MatlabInstallationInfo SelectedMlInstallation
        {
            get { return selectedMlInstallation; }
            set
            {
                if (selectedMlInstallation != value)
                {
                    selectedMlInstallation = value;
                    OnPropertyChanged("SelectedMlInstallation");
                }
            }
        }

        /// <summary>
        /// A valid path is added to the installations and then recorded in the MRU list. An invalid
        /// path is logged and shown in an error box with the path inserted into the message
        /// resource, and it changes neither list.
        /// </summary>
        internal void AddMatlabInstallationByPath(string path)
        {
            if (IsValidMatlabInstallationPath(path))
            {
                CreateMatlabInstallationInfo(path);
               
                mruManager.MRUHandler(path);
            }
            else
            {
                MessageHandler.Instance.WriteToLogAndDisplay(String.Format(Properties.Resources.Msg_InvalidMatlabInstallationPath, path),
                        Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Error, false);
            }
        }

        /// <summary>
        /// Returns true only for an existing directory that its install service verifies as a
        /// MATLAB installation. Each outcome sets the status message: empty on success, the "_1"
        /// message when the directory exists but fails verification, and the other message for
        /// empty input or a missing directory. If no install service is returned, the result is
        /// false and the message is left as it was.
        /// </summary>
        private bool IsValidMatlabInstallationPath(string path)
        {
            bool result = false;

            if (string.IsNullOrEmpty(path))
            {
                CurrentMatlabPathValidationStatusMessage = Properties.Resources.Info_InvalidMatlabInstallationPath;
                return false;
            }

            DirectoryInfo di = new DirectoryInfo(path);
            if (di.Exists)
            {
                IInstallService matlabInstallServiceInstance = ApplicationState.Instance.MatlabIntegrationManager.CreateInstallService(path);
                if (matlabInstallServiceInstance != null)
                {
                    if (matlabInstallServiceInstance.VerifyMatlabInstallation())
                    {
                        result = true;
                        CurrentMatlabPathValidationStatusMessage = string.Empty;
                    }
                    else
                    {
                        CurrentMatlabPathValidationStatusMessage = Properties.Resources.Info_InvalidMatlabInstallationPath_1;
                    }
                }
            }
            else
            {
                CurrentMatlabPathValidationStatusMessage = Properties.Resources.Info_InvalidMatlabInstallationPath;
            }
            return result;
        }

        /// <summary>
        /// Writes the backing field directly, so the cleared path skips the setter's validation. It
        /// then empties the MRU list and saves the empty list to the settings.
        /// </summary>
        internal void ClearMlMru()
        {
            currentMatlabPath = string.Empty;
            OnPropertyChanged("CurrentMatlabPath");
            mruManager.MruMatlabPaths.Clear();
            mruManager.SaveMRUToSettings();
        }

        // ----- PropertyChanged event implementation
        public event PropertyChangedEventHandler PropertyChanged;
        
        // ----- OnPropertyChanged implementation
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate")]
        public void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        /// <summary>
        /// Clearing first means the duplicate check treats every installation as new during
        /// reassembly.
        /// </summary>
        internal void Update()
        {
            MlInstallations.Clear();
            AssembleMatlabInstallations();
        }

        internal void ExploreMlRoot(MatlabInstallationInfo mii)
        {
            // Opens Explorer rooted at MatlabRootDirectory via its /root switch; a missing
            // directory or a failed launch is only logged.
            DirectoryInfo di = new DirectoryInfo(mii.MatlabRootDirectory);
            if (!di.Exists)
            {
                MessageHandler.Instance.WriteToLog("Internal: MATLAB root does not exist: '" + di.FullName + "'.", true);
                return;
            }

            if (!SystemService.StartExternalProcess("explorer.exe", "/root," + di.FullName))
            {
                MessageHandler.Instance.WriteToLog("Internal: Launching explorer.exe failed.", true);
            }
        }

        /// <summary>
        /// Setting CurrentMatlabPath first shows the path and runs validation for the status
        /// message; the add call then validates the path again.
        /// </summary>
        internal void AddCustomMatlabInstallationByPath(string path)
        {
            CurrentMatlabPath = path;
            AddMatlabInstallationByPath(path);
        }

        /// <summary>
        /// Null input is logged and ignored. If a hook is installed and can be removed, it is
        /// removed before the entry is deleted. If it cannot be removed, the entry stays and an
        /// information message is shown instead.
        /// </summary>
        internal void HandleUserRequestToDeleteMatlabIntegrationEntry(MatlabInstallationInfo info)
        {
            if (null == info)
            {
                MessageHandler.Instance.WriteToLog("Internal: Could not determine the MATLAB installation to be removed.", true);
                return;
            }

            // Check if a discrepancy between the torneTec hook and other things exists; in such a case we try to remove it first
            if (info.IsDsMatlabHookInstalled)
            {
                if (info.CanRemoveDsMatlabHook)
                {
                    info.RemoveDsMatlabHook();
                    PerformUserRequestToDeleteMatlabIntegrationEntry(info);
                }
                else
                {
                    MessageHandler.Instance.WriteToLogAndDisplay(Properties.Resources.Msg_RemoveMatlabHook,
                         Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Information, true);
                }
            }
            else
            {
                PerformUserRequestToDeleteMatlabIntegrationEntry(info);
            }
        }

        private void PerformUserRequestToDeleteMatlabIntegrationEntry(MatlabInstallationInfo info)
        {
            // The entry leaves the on-screen list before the store is updated, so if removal from
            // the store fails, the failure is logged and the list still no longer shows the entry.
            MlInstallations.Remove(info);
            try
            {
                ApplicationState.Instance.MatlabIntegrationManager.RemoveMatlabInstallationAndSave(info.MatlabRootFullPath);
            }
            catch (Exception x)
            {
                MessageHandler.Instance.WriteExceptionToLog(string.Format("Failed to remove custom MATLAB installation '{0}'", info.MatlabRootFullPath), x, true);
            }
        }

        internal void ClearCurrentMatlabPathValidationStatusMessage()
        {
            CurrentMatlabPathValidationStatusMessage = "";
        }

        /// <summary>
        /// Unlike the property setter, this stores only a path that passes validation; the status
        /// message is updated either way.
        /// </summary>
        internal void CustomMatlabPathChanged(string newPath)
        {
            if (IsValidMatlabInstallationPath(newPath))
            {
                CurrentMatlabPath = newPath;
            }
        }

        /// <summary>
        /// Passes the validator's value straight through, with no change notification of its own.
        /// </summary>
        public bool IsTornetecMatlabIntegrationInstalled
        {
            get { return PreconditionValidator.Instance.IsTornetecMatlabIntegrationInstalled; }
        }

    }
}
