/*
 * Main-window view model. Its constructor creates the installations, help, MATLAB-installations
 * and support-wizard child view models. Initialize must then be called with the session manager to
 * initialize each child and to fill the window title and the admin-rights message. The rest of its
 * state is a set of bool flags. Each flag raises PropertyChanged only when its value really
 * changes, and together they enable tabs, show the develop tab and toggle the restriction notices.
 * Two helpers switch the tab flags together while asynchronous license or session-manager work
 * runs, and each helper keeps one tab enabled.
 */
using System;
using System.Linq;
using System.Text;
using torneTec.SessionManagerGUI.InstallationsVM;
using torneTec.SessionManagerInterfaces;
using torneTec.SessionManager;
using System.ComponentModel;
using torneTec.SessionManagerGUI.MatlabInstallationsVM;
using torneTec.SessionManagerGUI.HelpVM;

using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerGUI.SupportWizardVM;
using torneTec.SessionManagerGUI.Validator;

namespace torneTec.SessionManagerGUI.MainWindowVM
{
    // ====== Class ===============================================================================
    /// <summary>
    /// Class which creates and inits the concret viewmodels.
    /// </summary>
    public class MainWindowViewModel : INotifyPropertyChanged
    {
        // ----- Fields ---------------------------------------------------------------------
        private bool licenseViewEnabled = true;
        /// <summary>
        /// Every tab flag starts enabled, so all tabs are usable until one of the
        /// SetTabAccessibility methods turns some off.
        /// </summary>
        private bool diagnosticsViewEnabled = true;
        private bool installationSetViewEnabled = true;
        private bool matlabViewEnabled = true;
        private bool extensionViewEnabled = true;
        /// <summary>
        /// The develop tab starts hidden; Initialize copies the application-wide ShowDevelopTab
        /// setting into it.
        /// </summary>
        private bool isDevelopTabVisible = false;
        private string adminModeAvailableMsg = string.Empty;
        /// <summary>
        /// The two restriction flags start in the "no restriction" state, and
        /// ShowRestrictedFunctionality sets them to opposite values.
        /// </summary>
        private bool showRestriction = false;
        private bool showNoRestriction = true;
        
        // ----- PropertyChanged event implementation ---------------------------------------------------------------------

        public event PropertyChangedEventHandler PropertyChanged;

        // ----- OnPropertyChanged implementation
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1030:UseEventsWhereAppropriate")]
        public void OnPropertyChanged(string property)
        {
            // Nothing is raised when no handler is subscribed; the name passed must match the
            // public property name for WPF bindings to refresh.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        /// <summary>
        /// Only constructs the child view models; they receive the session manager later through
        /// Initialize.
        /// </summary>
        public MainWindowViewModel()
        {
            this.InstallationsVM = new InstallationsViewModel();
            this.HelpVM = new HelpViewModel();

            this.MatlabInstallationsVM = new MatlabInstallationsViewModel();

            this.SupportWizardVM = new SupportWizardViewModel();
        }

        internal bool Initialize(ISessionManager sessionManager)
        {
            // Uses &= rather than && so every child Initialize runs even after an earlier one
            // returns false. The result is true only if all four return true; for example true,
            // false, true, true gives false.
            bool result = InstallationsVM.Initialize(sessionManager);
            result &= HelpVM.Initialize();
            result &= MatlabInstallationsVM.Initialize(sessionManager);
            result &= this.SupportWizardVM.Initialize();

            // These steps run whatever the children returned, so the develop-tab flag, the title
            // and the admin message are filled even when the result is false.
            IsDevelopTabVisible = ApplicationState.Instance.ShowDevelopTab;
            WindowTitle = BuildWindowTitle();

            AdminModeAvailableMsg = BuildAdminModeAvailableMsg();
            return result;
        }

        public SessionManagerGUI.InstallationsVM.InstallationsViewModel InstallationsVM { get; private set; }

        public SessionManagerGUI.HelpVM.HelpViewModel HelpVM { get; private set; }
  
        public SessionManagerGUI.MatlabInstallationsVM.MatlabInstallationsViewModel MatlabInstallationsVM { get; private set; }

        public SessionManagerGUI.SupportWizardVM.SupportWizardViewModel SupportWizardVM { get; set; }

        public bool LicenseViewEnabled
        {
            get { return licenseViewEnabled; }
            set
            {
                if (value != licenseViewEnabled)
                {
                    licenseViewEnabled = value;
                    this.OnPropertyChanged("LicenseViewEnabled");
                }
            }
        }

        // Diagnostics Tab
        public bool DiagnosticsViewEnabled
        {
            get { return diagnosticsViewEnabled; }
            set
            {
                if (value != diagnosticsViewEnabled)
                {
                    diagnosticsViewEnabled = value;
                    this.OnPropertyChanged("DiagnosticsViewEnabled");
                }
            }
        }

        // Installation Set Tab
        public bool InstallationSetViewEnabled
        {
            get { return installationSetViewEnabled; }
            set
            {
                if (value != installationSetViewEnabled)
                {
                    installationSetViewEnabled = value;
                    this.OnPropertyChanged("InstallationSetViewEnabled");
                }
            }
        }

        // MATLAB Tab
        public bool MatlabViewEnabled
        {
            get { return matlabViewEnabled; }
            set
            {
                if (value != matlabViewEnabled)
                {
                    matlabViewEnabled = value;
                    this.OnPropertyChanged("MatlabViewEnabled");
                }
            }
        }

        // Extensions Tab
        public bool ExtensionViewEnabled
        {
            get { return extensionViewEnabled; }
            set
            {
                if (value != extensionViewEnabled)
                {
                    extensionViewEnabled = value;
                    this.OnPropertyChanged("ExtensionViewEnabled");
                }
            }
        }

        /// <summary>
        /// Picks the wording from the validator's admin-rights check and adds the current Windows
        /// user name, e.g. an account without rights yields "The current account 'name' has not
        /// administrative privileges (limited functionality)."
        /// </summary>
        private string BuildAdminModeAvailableMsg()
        {
            string groupDirective = "has administrative privileges";

            if (!PreconditionValidator.Instance.HasUserAdminRights)
            {
                groupDirective = "has not administrative privileges (limited functionality)";
            }
            
            string msg = "The current account '" + Environment.UserName + "' " + groupDirective + ".";
            return msg;
        }

        /// <summary>
        /// Joins the product name and version resource strings with a single space.
        /// </summary>
        private string BuildWindowTitle()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Properties.Resources.ProductName);
            sb.Append(" ");
            sb.Append(Properties.Resources.IM_TornetecProductVersion);

            return sb.ToString();
        }

        private string windowTitle;

        public string WindowTitle
        {

            get { return windowTitle; }
            // Assigned only in Initialize; unlike the other properties, this setter raises no
            // PropertyChanged.
            private set { windowTitle = value; }  
        }

        public bool IsDevelopTabVisible
        {
            get { return isDevelopTabVisible; }
            set
            {
                if (value != isDevelopTabVisible)
                {
                    isDevelopTabVisible = value;
                    this.OnPropertyChanged("IsDevelopTabVisible");
                }
            }
        }
        
        public string AdminModeAvailableMsg
        {
            get { return adminModeAvailableMsg; }
            private set
            {
                // Notifies only on a real change, so a second Initialize with the same user and
                // rights raises no event for this property.
                if (value != adminModeAvailableMsg)
                {
                    adminModeAvailableMsg = value;
                    this.OnPropertyChanged("AdminModeAvailableMsg");
                }
            }
        }

        /// <summary>
        /// The license tab is forced on in both cases, so passing false disables only the other
        /// four tabs and passing true enables all five.
        /// </summary>
        internal void SetTabAccessibilityForAsyncLicenseActions(bool enabled)
        {
            LicenseViewEnabled = true; //Always have the license tab open
            ExtensionViewEnabled = enabled;
            DiagnosticsViewEnabled = enabled;
            InstallationSetViewEnabled = enabled;
            MatlabViewEnabled = enabled;
        }

        /// <summary>
        /// The counterpart of the license variant: here the installation set tab is the one kept
        /// enabled, and the other four follow the enabled argument.
        /// </summary>
        internal void SetTabAccessibilityForAsyncSessionManagerActions(bool enabled)
        {
            LicenseViewEnabled = enabled;
            ExtensionViewEnabled = enabled;
            DiagnosticsViewEnabled = enabled;
            InstallationSetViewEnabled = true; //Always have the instSet tab open since some actions are sync with session server such as device monitoring related things
            MatlabViewEnabled = enabled;
        }

        public bool ShowRestriction
        {
            get { return this.showRestriction; }
            set
            {
                if (value != showRestriction)
                {
                    showRestriction = value;
                    this.OnPropertyChanged("ShowRestriction");
                }
            }
        }

        public bool ShowNoRestriction
        {
            get { return this.showNoRestriction; }
            set
            {
                if (value != showNoRestriction)
                {
                    showNoRestriction = value;
                    this.OnPropertyChanged("ShowNoRestriction");
                }
            }
        }
 
        /// <summary>
        /// Leaves exactly one flag true: validator-reported restrictions show the restriction
        /// notice, otherwise the no-restriction notice shows. On a switch to restricted,
        /// ShowNoRestriction is cleared before ShowRestriction is set, so a listener between the
        /// two notifications sees both false.
        /// </summary>
        internal void ShowRestrictedFunctionality()
        {
            if (PreconditionValidator.Instance.HasRestrictions)
            {
                ShowNoRestriction = false;
                ShowRestriction = true;
            }
            else
            { 
                ShowNoRestriction = true;
                ShowRestriction = false;
            }
        }
    }
}
