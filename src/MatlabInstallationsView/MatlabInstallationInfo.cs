/*
 * Builds the display and action state for one MATLAB root folder in the installations list. The
 * constructor gets an install service for the path, checks whether it points at a valid MATLAB
 * installation, and then works out whether the Add/Remove action may run and which messages
 * explain why it may not. The public read-only properties feed the list columns and the sort
 * order. Each one falls back to a placeholder, false or the raw path when the installation is not
 * available. AddDsMatlabHook and RemoveDsMatlabHook change the hook through the same service and
 * raise a property change for every property so that bindings refresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using torneTec.Common.Matlab;
using torneTec.SessionManager;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerGUI.Validator;
using torneTec.SessionManagerInterfaces;

namespace torneTec.SessionManagerGUI.MatlabInstallationsView
{
    public class MatlabInstallationInfo : INotifyPropertyChanged
    {
        #region Construction

        /// <summary>
        /// The path is stored first because InitializeUiState and the fallback properties read it;
        /// the service may be null, which is treated as an unavailable installation.
        /// </summary>
        internal MatlabInstallationInfo(string matlabRootPath)
        {
            this.matlabRootPath = matlabRootPath;
            installService = ApplicationState.Instance.MatlabIntegrationManager.CreateInstallService(matlabRootPath);
            isMatlabInstallationAvailable = (InstallService != null && InstallService.VerifyMatlabInstallation());
            InitializeUiState();
        }

        /// <summary>
        /// Sets IsActionEnabled and IntegrationStatusMessage. The message is always empty when the
        /// action is enabled; otherwise it is the caption followed by one line for each problem
        /// found.
        /// </summary>
        private void InitializeUiState()
        {
            // Availability requires a non-null service, so the else branch below can call
            // InstallService without a null check.
            isMatlabInstallationAvailable = (InstallService != null && InstallService.VerifyMatlabInstallation());

            StringBuilder builder = new StringBuilder();
            builder.AppendLine(Properties.Resources.MlInt_Caption);

            // Write access is only the starting value; any failed check below can turn it off but
            // none can turn it back on.
            bool isActionEnabled = PreconditionValidator.Instance.HasCurrentMatlabIntegrationWriteAccess;
            // A missing folder and a corrupted installation are exclusive and stop further checks.
            // Inside the else branch the checks add up: an old version whose hook also cannot be
            // added yields two message lines.
            if (!System.IO.Directory.Exists(matlabRootPath))
            {
                isActionEnabled = false;
                builder.AppendLine("The path '" + matlabRootPath + "' is not valid.");
            }
            else if (!IsMatlabInstallationAvailable)
            {
                isActionEnabled = false;
                builder.AppendLine(Properties.Resources.MlInt_CorruptedMatlab);
            }
            else
            {
                if (!PreconditionValidator.Instance.IsMatlabIntegrationWorkingProperly)
                {
                    isActionEnabled = false;
                    builder.AppendLine(Properties.Resources.MlInt_InsufficientAccessRights);
                }

                if (IsMatlabVersionLessRel2007B(InstallService.MatlabVersionShort))
                {
                    isActionEnabled = false;
                    builder.AppendLine(Properties.Resources.MlInt_MatlabBefore2007b);
                }

                // Only the operation the button would run is checked: Remove when the hook is
                // present, Add when it is not.
                if (IsDsMatlabHookInstalled)
                {
                    if (!CanRemoveDsMatlabHook)
                    {
                        isActionEnabled = false;
                        builder.AppendLine(Properties.Resources.MlInt_InstalledButNotRemovable);
                    }
                }
                else
                {
                    if (!CanAddDsMatlabHook)
                    {
                        isActionEnabled = false;
                        builder.AppendLine(Properties.Resources.MlInt_NotInstalledAndNotAddable);
                    }
                }
            }

            IsActionEnabled = isActionEnabled;
            // If the write-access flag alone is false, the message is just the caption line,
            // because no branch appended a reason.
            string info = ((isActionEnabled == false) ? builder.ToString() : string.Empty);
            IntegrationStatusMessage = info;
        }

        internal bool IsMatlabInstallationAvailable
        {
            get
            {
                return isMatlabInstallationAvailable;
            }
        }

        #endregion

        #region Interfaces
        
        /// <summary>
        /// Button label, derived from the live hook state; empty when the installation could not be
        /// verified.
        /// </summary>
        public string ActionText
        {
            get
            {
                if (IsMatlabInstallationAvailable)
                {
                    return InstallService.IsDSMatlabHookInstalled ? "Remove" : "Add";
                }
                return string.Empty;
            }
        }

        public string BitVersion
        {
            get
            {
                if (IsMatlabInstallationAvailable)
                {
                    return InstallService.IsNative64Bit ? "64 Bit" : "32 Bit";
                }
                return InformationNotAvailable;
            }
        }

        public string IntegrationStatus
        {
            get
            {
                if (IsMatlabInstallationAvailable)
                {
                    return InstallService.IsDSMatlabHookInstalled ? "integrated" : "not integrated";
                }
                return InformationNotAvailable;
            }
        }

        /// <summary>
        /// Private setter raises PropertyChanged so a bound status text updates when it is
        /// assigned.
        /// </summary>
        public string IntegrationStatusMessage
        {
            get
            {
                return integrationStatusMessage;
            }
            private set
            {
                integrationStatusMessage = value;
                OnPropertyChanged("IntegrationStatusMessage");
            }
        }

        public bool IsActionEnabled
        {
            get
            {
                return isActionEnabled;
            }
            private set
            {
                isActionEnabled = value;
                OnPropertyChanged("IsActionEnabled");
            }
        }
        
        public bool LocalInstallation
        {
            get
            {
                if (IsMatlabInstallationAvailable)
                {
                    return InstallService.IsLocalInstallation;
                }
                return false;
            }
        }

        public string MatlabRootDirectory
        {
            get
            {
                if (IsMatlabInstallationAvailable)
                {
                    return InstallService.MatlabRootFullPath;
                }
                // Falls back to the path as entered, so an invalid entry still shows and sorts by
                // what the user typed.
                return matlabRootPath;
            }
        }

        public string MatlabVersion
        {
            get
            {
                if (IsMatlabInstallationAvailable)
                {
                    return InstallService.MatlabVersionNormal;
                }
                return InformationNotAvailable;
            }
        }

        public string Release
        {
            get
            {
                if (IsMatlabInstallationAvailable)
                {
                    return InstallService.MatlabRelease;
                }
                return InformationNotAvailable;
            }
        }

        #endregion

        #region Properties
        private IInstallService InstallService
        {
            get
            {
                return installService;
            }
        }

        internal bool IsDsMatlabHookInstalled
        {
            get
            {
                if (IsMatlabInstallationAvailable)
                {
                    return InstallService.IsDSMatlabHookInstalled;
                }
                return false;
            }
        }

        internal bool CanRemoveDsMatlabHook
        {
            get
            {
                if (IsMatlabInstallationAvailable)
                {
                    return InstallService.CanRemoveDsMatlabHook;
                }
                return false;
            }
        }

        internal bool CanAddDsMatlabHook
        {
            get
            {
                if (IsMatlabInstallationAvailable)
                {
                    return InstallService.CanAddDsMatlabHook;
                }
                return false;
            }
        }

        /// <summary>
        /// Same value as MatlabRootDirectory: the service's resolved full path when available, else
        /// the raw path.
        /// </summary>
        internal string MatlabRootFullPath
        {
            get
            {
                if(IsMatlabInstallationAvailable)
                {
                    return InstallService.MatlabRootFullPath;
                }
                return matlabRootPath;
            }
        }

        #endregion

        #region Members

        /// <summary>
        /// Shared placeholder; all unavailable entries show the same text, so they sort together in
        /// the list.
        /// </summary>
        private const string InformationNotAvailable = "<information not available>";
        private bool isMatlabInstallationAvailable;
        private string matlabRootPath;
        private bool isActionEnabled;
        private string integrationStatusMessage = string.Empty;
        private IInstallService installService;

        #endregion

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Copying the delegate to a local guards against a handler being removed between the null
        /// check and the call.
        /// </summary>
        void OnPropertyChanged(string property)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(property));
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns true only when both "7.5" and the given version pass IsValidVersion and the
        /// query reports the version neither greater than nor equal to "7.5". An invalid version,
        /// or any exception, gives false, so the version check alone then does not disable the
        /// action.
        /// </summary>
        private bool IsMatlabVersionLessRel2007B(string version)
        {
            string releaseInWhichSupportWasStarted = "7.5";

            IMatlabQuery matlabQuery = ApplicationState.Instance.MatlabIntegrationManager.CreateMatlabQuery();
            bool isVersionLessRel2007B = false;
            try
            {
                if (matlabQuery.IsValidVersion(releaseInWhichSupportWasStarted) &&
                    matlabQuery.IsValidVersion(version))
                {
                    if (!matlabQuery.IsSourceVersionGreaterDestinationVersion(version, releaseInWhichSupportWasStarted) &&
                        !matlabQuery.AreVersionsEqual(version, releaseInWhichSupportWasStarted))
                    {
                        isVersionLessRel2007B = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed; the method returns false in this case.
                SessionManagerLogging.WriteExceptionLogEntry(true, "An error occurred at method " +
                    "torneTec.SessionManagerGUI.MatlabInstallationsView.MatlabInstallationInfo.IsMatlabVersionLessRel2007B.", ex);
            }

            return isVersionLessRel2007B;
        }

        /// <summary>
        /// Does nothing if the installation is unavailable. Exceptions from the service's removal
        /// propagate to the caller before any set is cleared.
        /// </summary>
        internal void RemoveDsMatlabHook()
        {
            if (isMatlabInstallationAvailable)
            {
                InstallService.RemoveDsMatlabHook();
                // An empty property name tells WPF bindings that every property may have changed,
                // so labels such as ActionText and IntegrationStatus are re-read.
                OnPropertyChanged(string.Empty);

                IList<string> sets = ApplicationState.Instance.MatlabIntegrationManager.GetAssociatedInstallationsSets(MatlabRootDirectory);
                // One failing set ends the loop for the remaining sets; the preferred MATLAB is
                // still reinitialized afterwards.
                try
                {
                    foreach (string s in sets)
                    {
                        ApplicationState.Instance.MatlabIntegrationManager.ClearIntegratedAndSave(s, MatlabRootDirectory);
                    }
                }
                catch (Exception ex)
                {
                    SessionManagerLogging.WriteExceptionLogEntry(true, "An error occurred at method torneTec.SessionManagerGUI.MatlabInstallationsView.MatlabInstallationInfo.RemoveDsMatlabHook", ex);
                }
                ApplicationState.Instance.MatlabIntegrationManager.ReInitializePreferredMatlab();
            }
        }

        /// <summary>
        /// Same availability guard as removal; exceptions from the service reach the caller.
        /// </summary>
        internal void AddDsMatlabHook()
        {
            if (isMatlabInstallationAvailable)
            {
                InstallService.AddDsMatlabHook();
                OnPropertyChanged(string.Empty);
            }
        }

        #endregion
    }

}
