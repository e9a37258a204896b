/*
 * Shows the session manager's installation sets in a WPF view and runs the long actions on them.
 * Initialize stores the session manager, builds one InstallationSetInfo per distinct root
 * directory (root2InstallationSet maps each root to its set) and subscribes to MATLAB integration
 * changes. The Assemble* methods then rebuild each tab's contents for one chosen set. Activate,
 * deactivate, reset and remove each ask for confirmation, check write access and conflicting
 * programs, then run their work on a BackgroundWorker through DoWorkAsyncronously, which locks the
 * tabs and shows progress. Each completion delegate has to call StopProgressBar and unlock the
 * tabs before it reports through NotifyUserActionCompleted, which may offer a reboot.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using torneTec.Common.Matlab;
using torneTec.SessionManager;
using torneTec.SessionManager.EventArgs;
using torneTec.SessionManagerGUI.OS;
using torneTec.SessionManagerGUI.SessionManagerView;
using torneTec.SessionManagerGUI.Validator;
using torneTec.SessionManagerInterfaces;
using torneTec.SessionManagerInterfaces.Enums;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerGUI.Properties;


namespace torneTec.SessionManagerGUI.InstallationsVM
{
    /// <summary>
    /// ViewModel of the InstallationsView.
    /// </summary>
    public class InstallationsViewModel : INotifyPropertyChanged
    {
        #region Fields

        /// <summary>
        /// Filter for the MATLAB integration tab. Changing it through
        /// ShowAvailableMatlabInstallationsOnly rebuilds the bound list from allMatlabIntegrations.
        /// </summary>
        private bool showAvailableMatlabInstallationsOnly = true;
        /// <summary>
        /// Unfiltered list of integration infos for the current set, filled by
        /// AssembleMatlabIntegrationInfos. The bound matlabIntegrationInfos holds only the subset
        /// that passes the filter.
        /// </summary>
        private readonly List<MatlabIntegrationInfo> allMatlabIntegrations;
        /// <summary>
        /// Bound to the view and cleared and refilled in place, never replaced, so the view keeps
        /// watching the same instance.
        /// </summary>
        private readonly ObservableCollection<MatlabIntegrationInfo> matlabIntegrationInfos;
        /// <summary>
        /// Starts true. AssembleAppExtensionInfos sets it false and back to true around each
        /// rebuild.
        /// </summary>
        private bool isAppExtensionTabVisible = true;
        private bool isProductTabVisible = true;
        /// <summary>
        /// Stays false until RefreshLicenseFileVisibility computes it from the application state.
        /// </summary>
        private bool isLicenseFileTabVisible;
        private bool isTornetecIntegrationVisible;
        /// <summary>
        /// Set from the chosen set's DependsOnMatlab in AssembleMatlabIntegrationInfos.
        /// </summary>
        private bool isMatlabIntegrationTabVisible;
        private InstallationSetInfo selectedInstallationSet;

        /// <summary>
        /// Lookup table for retrieving the corresponding installation set for a given installation set root directory.
        /// </summary>
        private readonly Dictionary<string, IInstallationSet> root2InstallationSet = new Dictionary<string, IInstallationSet>();

        #endregion Fields

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="InstallationsViewModel"/> class.
        /// </summary>
        public InstallationsViewModel()
        {
            LicenseFileInfos = new ObservableCollection<LicenseFileInfo>();
            // AppExtensions and Products point at the static Table collections of their view model
            // classes. ReInit on those classes therefore changes what these properties show
            // without reassigning them.
            AppExtensions = AppExtensionViewModel.Table;
            Products = ProductViewModel.Table;
            InstallationSetInfos = new ObservableCollection<InstallationSetInfo>();
            TornetecClassicInfos = new ObservableCollection<TornetecClassicInfo>();
            allMatlabIntegrations = new List<MatlabIntegrationInfo>();
            matlabIntegrationInfos = new ObservableCollection<MatlabIntegrationInfo>();
            // Only a running deactivation sets this to false; its completion delegate sets it back
            // to true.
            CanCloseWindow = true;
        }

        #endregion Constructor

        #region Methods

        /// <summary>
        /// Initializes the view model with the given session manager and assembles the installation sets.
        /// </summary>
        /// <param name="sessionManager">The session manager.</param>
        internal bool Initialize(ISessionManager sessionManager)
        {
            // The session manager must be stored first, because AssembleInstallationSets reads its
            // InstallationSets.
            this.SessionManager = sessionManager;
            AssembleInstallationSets();
            // The handler casts its event args to MatlabIntegrationChangedEventArgs, so the
            // manager's PropertyChanged is expected to carry that type. The method returns true on
            // every path shown.
            ApplicationState.Instance.MatlabIntegrationManager.PropertyChanged += MatlabIntegrationManagerPropertyChanged;
            return true;
        }

       
        /// <summary>
        /// Assembles the installation sets.
        /// </summary>
        private void AssembleInstallationSets()
        {
            // The lookup is rebuilt from scratch, so it reflects only the session manager's
            // current sets.
            root2InstallationSet.Clear();
            foreach (IInstallationSet iSetCandidate in SessionManager.InstallationSets)
            {
                // Duplicates are found by exact dictionary key, using the default case-sensitive
                // string comparer. The first set with a given root wins. For example, if sets A
                // and B share root R, A is added, and B is only reported in a message box and left
                // out of both the lookup and the list.
                if (root2InstallationSet.ContainsKey(iSetCandidate.RootDirectory))
                {
                    string msg = string.Format(Resources.SmView_IdenticalInstallationSet, iSetCandidate.RootDirectory);
                    MessageHandler.Instance.WriteToLogAndDisplay(msg, Resources.IM_CaptionInstallationManager,
                        MessageBoxButton.OK, MessageBoxImage.Asterisk, true);
                }
                else
                {
                    // The lookup entry and the InstallationSetInfo are added together, so every
                    // listed set can be found again by its root in ApplyToRelatedInstallationSets.
                    root2InstallationSet.Add(iSetCandidate.RootDirectory, iSetCandidate);
                    InstallationSetInfo installationSetInfo = new InstallationSetInfo(iSetCandidate);
                    InstallationSetInfos.Add(installationSetInfo);
                }
            }
        }

        /// <summary>
        /// Saves the current user annotations.
        /// </summary>
        internal void SaveUserAnnotations()
        {
            // Hands the whole current list to InstallationSetUserAnnotation for saving.
            InstallationSetUserAnnotation.SaveUserAnnotations(InstallationSetInfos);
        }

        /// <summary>
        /// Loads the user annotations for the installation sets.
        /// </summary>
        internal void LoadUserAnnotations()
        {
            // Applies the stored annotations to the entries already in InstallationSetInfos, so
            // call it after Initialize has filled the list.
            InstallationSetUserAnnotation.LoadUserAnnotations(InstallationSetInfos);
        }

        /// <summary>
        /// Resets to factory defaults. 
        /// </summary>
        /// <param name="instSet">The installation set.</param>
        internal void ResetToFactoryDefaults(InstallationSetInfo instSet)
        {
            // The action proceeds on every dialog result except Cancel.
            var res = MessageHandler.Instance.WriteToLogAndDisplay(string.Format(Resources.Msg_ConfirmAction, "Resetting"),
                Resources.IM_CaptionInstallationManager, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);

            if (res == MessageBoxResult.Cancel) 
                return;
            try
            {
                // Both checks return without a message of their own. The access check runs first,
                // so CheckForRunningPrograms, which can end conflicting programs, runs only when
                // write access exists.
                if (!PreconditionValidator.Instance.HasGeneralWriteAccessRight)
                    return;
                if (!CheckForRunningPrograms())
                    return;

                // The first delegate runs on the worker thread. An exception thrown there does not
                // reach the catch below; it arrives as e.Error in the completion delegate.
                // BackgroundWorker raises RunWorkerCompleted on the synchronization context
                // captured at start, which is the UI thread when the action starts from the UI.
                DoWorkAsyncronously(delegate
                                        {
                                            instSet.InstallationSet.RestoreToFactorySettings();
                                        },
                                    Resources.Info_DuringRestoreFactorySettings,
                                    delegate(object sender, RunWorkerCompletedEventArgs e)
                                        {
                                            // The progress display and tab access are restored
                                            // before any message box, because
                                            // NotifyUserActionCompleted can block on a dialog.
                                            StopProgressBar();
                                            ApplicationState.Instance.MainWindowViewModel.SetTabAccessibilityForAsyncSessionManagerActions(true);
                                            
                                            // A failure is written to the error log with the
                                            // exception text, and the user gets a generic error
                                            // message flagged as an error.
                                            if (e.Error != null)
                                            {
                                                SessionManagerLogging.WriteErrorLogEntry(
                                                    "An error occurred in method torneTec.SessionManagerGUI.InstallationsVM.ResetToFactoryDefaults: " +
                                                    e.Error.Message);
                                                string msg = "Resetting installation set '" + instSet.DisplayName + "' failed. Please contact torneTec support.";
                                                NotifyUserActionCompleted(msg, true);
                                            }
                                            else
                                            {
                                                string msg = "Factory settings of installation set '" + instSet.DisplayName + "' have been restored.";
                                                NotifyUserActionCompleted(msg);
                                            }
                                        });
                
                // These lines run right after the worker starts, not after it finishes. The log
                // entry records that the reset was triggered, not that it succeeded.
                ApplicationState.Instance.MainWindowViewModel.ShowRestrictedFunctionality();
                MessageHandler.Instance.WriteToLog("Restore to factory settings triggerd for Installation Set: '" + instSet.DisplayName + "'");
            }
            catch (Exception e)
            {
                string msg = "Restoring factory settings of Installation Set: '" + instSet.DisplayName + "' failed.";
                MessageHandler.Instance.WriteExceptionToLog(msg, e);
                msg = "Restoring factory settings of installation set '" + instSet.DisplayName + "' failed. Please contact torneTec support.";
                NotifyUserActionCompleted(msg, true);
            }
        }

        /// <summary>
        /// Activates the installation set.
        /// </summary>
        /// <param name="instSet">The installation set.</param>
        internal void ActivateInstallationSet(InstallationSetInfo instSet)
        {
            var res = MessageHandler.Instance.WriteToLogAndDisplay(
                    string.Format(Resources.Msg_ConfirmAction, "Activating"),
                    Resources.IM_CaptionInstallationManager, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);

            if (res == MessageBoxResult.Cancel) 
                return;
            try
            {
                // Short-circuit evaluation means CheckForRunningPrograms runs only when write
                // access exists, as in the reset path.
                if (!PreconditionValidator.Instance.HasGeneralWriteAccessRight || !CheckForRunningPrograms())
                    return;
                // Activate runs on the worker thread. Its errors come back as e.Error in the
                // completion delegate below.
                DoWorkAsyncronously(delegate
                                        {
                                            instSet.InstallationSet.Activate();
                                        },
                                    Resources.Info_DuringActivation,
                                    delegate(object sender, RunWorkerCompletedEventArgs e)
                                        {
                                            StopProgressBar();
                                            ApplicationState.Instance.MainWindowViewModel.SetTabAccessibilityForAsyncSessionManagerActions(true);
                                            
                                            // Connectability is recomputed for the currently
                                            // visible infos only, not for allMatlabIntegrations.
                                            // Then related sets' integrations are cleared. Both
                                            // steps run whether or not activation raised an error.
                                            UpdateMatlabConnectabilityStateInIntegrationInfos(MatlabIntegrationInfos);
                                            ActivateTornetecHandleMatlabAssociations(instSet);

                                            if (e.Error != null)
                                            {
                                                SessionManagerLogging.WriteErrorLogEntry(
                                                    "An error occurred in method torneTec.SessionManagerGUI.InstallationsVM.ActivateInstallationSet: " +
                                                    e.Error.Message);
                                                NotifyUserActionCompleted(
                                                    string.Format(Resources.Msg_ActivationInstSetFailed, instSet.DisplayName), true);
                                            }
                                            else
                                            {
                                                NotifyUserActionCompleted(string.Format(
                                                    Resources.Msg_ActivationInstSetCompleted, instSet.DisplayName));
                                            }
                                        });

                // Runs as soon as the worker starts, while activation is still in progress.
                ApplicationState.Instance.MainWindowViewModel.ShowRestrictedFunctionality();
                MessageHandler.Instance.WriteToLog("Activation of Installation Set: '" + instSet.DisplayName + "'");
            }
            catch (Exception e)
            {
                MessageHandler.Instance.WriteExceptionToLog("Activation of Installation Set: '" + instSet.DisplayName + "' failed.", e);
                NotifyUserActionCompleted(
                    string.Format(Resources.Msg_ActivationInstSetFailed, instSet.DisplayName), true);
            }
        }

        /// <summary>
        /// Refreshes each visible integration info after the integration manager reports a change.
        /// Preferred and integrated states are updated separately, each only when its own flags
        /// changed, and both when both did. A change of any other kind leaves the infos untouched.
        /// The cast throws InvalidCastException if the args are of another type.
        /// </summary>
        private void MatlabIntegrationManagerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            MatlabIntegrationChangedEventArgs args = (MatlabIntegrationChangedEventArgs) e;
            bool integrationChanged = (args.IntegrationAdded || args.IntegrationRemoved);
            bool isPreferredChanged = (args.PreferredAdded || args.PreferredRemoved);
            if (integrationChanged || isPreferredChanged)
            {
                foreach (MatlabIntegrationInfo matlabIntegrationInfo in MatlabIntegrationInfos)
                {
                    if (isPreferredChanged)
                        matlabIntegrationInfo.UpdateIsPreferred();
                    if (integrationChanged)
                        matlabIntegrationInfo.UpdateIsIntegrated();
                }
            }
        }

        /// <summary>
        /// Deactivates the installation set.
        /// </summary>
        /// <param name="instSet">The installation set.</param>
        internal void DeActivateInstallationSet(InstallationSetInfo instSet)
        {
            var res = MessageHandler.Instance.WriteToLogAndDisplay(
                string.Format(Resources.Msg_ConfirmAction, "Deactivating"),
                    Resources.IM_CaptionInstallationManager, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);

            if (res == MessageBoxResult.Cancel) 
                return;
            try
            {
                if (!PreconditionValidator.Instance.HasGeneralWriteAccessRight || !CheckForRunningPrograms())
                    return;

                DoWorkAsyncronously(delegate
                                        {
                                            CanCloseWindow = false;
                                            instSet.InstallationSet.Deactivate();
                                        },
                                    Resources.Info_DuringDeactivateInstSet, delegate(object sender, RunWorkerCompletedEventArgs e)
                                        {
                                            StopProgressBar();
                                            ApplicationState.Instance.MainWindowViewModel.SetTabAccessibilityForAsyncSessionManagerActions(true);
                                            
                                            // Unlike activation, deactivation recomputes
                                            // connectability but does not clear related sets'
                                            // integrations.
                                            UpdateMatlabConnectabilityStateInIntegrationInfos(MatlabIntegrationInfos);
                                            
                                            if (e.Error != null)
                                            {
                                                SessionManagerLogging.WriteErrorLogEntry(
                                                    "An error occurred in method torneTec.SessionManagerGUI.InstallationsVM.DeActivateInstallationSet: " +
                                                    e.Error.Message);
                                                NotifyUserActionCompleted(
                                                    string.Format(Resources.Msg_DeactivationInstSetFailed, instSet.DisplayName), true);
                                            }
                                            else
                                            {
                                                NotifyUserActionCompleted(
                                                    string.Format(Resources.Msg_DeactivationInstSetCompleted, instSet.DisplayName));
                                            }

                                            CanCloseWindow = true;
                                        });
                ApplicationState.Instance.MainWindowViewModel.ShowRestrictedFunctionality();
                MessageHandler.Instance.WriteToLog(string.Format("Deactivation of Installation Set: '{0}'",
                                                                 instSet.DisplayName));
            }
            catch (Exception e)
            {
                string msg = string.Format(Resources.Msg_DeactivationInstSetFailed, instSet.DisplayName);
                MessageHandler.Instance.WriteExceptionToLog(msg, e);
                NotifyUserActionCompleted(msg, true);
            }
        }

        /// <summary>
        /// The license tab is shown when either the ShowLicenseTab or the Verbose flag of the
        /// application state is set.
        /// </summary>
        internal void RefreshLicenseFileVisibility()
        {
            IsLicenseFileTabVisible = ApplicationState.Instance.ShowLicenseTab || ApplicationState.Instance.Verbose;
        }

        /// <summary>
        /// Removes the installation set.
        /// </summary>
        /// <param name="instSet">The installation set.</param>
        internal void RemoveInstallationSet(InstallationSetInfo instSet)
        {
            var res = MessageHandler.Instance.WriteToLogAndDisplay(
                string.Format(Resources.Msg_ConfirmAction, "Removing"),
                Resources.IM_CaptionInstallationManager, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);

            if (res == MessageBoxResult.Cancel)
                return;
            try
            {
                if (!PreconditionValidator.Instance.HasGeneralWriteAccessRight || !CheckForRunningPrograms())
                    return;

                DoWorkAsyncronously(delegate
                                        {
                                            // Calls Remove on the InstallationSetInfo wrapper
                                            // rather than on its InstallationSet.
                                            instSet.Remove();
                                        },
                                    Resources.Info_DuringRemoveInstSet,
                                    delegate(object sender, RunWorkerCompletedEventArgs e)
                                        {
                                            StopProgressBar();
                                            ApplicationState.Instance.MainWindowViewModel.SetTabAccessibilityForAsyncSessionManagerActions(true);
                                            // Only a successful removal takes the entry out of the
                                            // list and moves the selection. After a failure the
                                            // entry stays visible.
                                            if (e.Error == null)
                                                ClearCurrentInstallationSet(instSet);
                                            
                                            if (e.Error != null)
                                            {
                                                SessionManagerLogging.WriteErrorLogEntry(
                                                    "An error occurred in method torneTec.SessionManagerGUI.InstallationsVM.RemoveInstallationSet: " +
                                                    e.Error.Message);
                                                string msg = "Removing installation set '" + instSet.DisplayName + "' failed. Please contact torneTec support.";
                                                NotifyUserActionCompleted(msg, true);
                                            }
                                            else
                                            {
                                                string msg = "The installation set '" + instSet.DisplayName + "' has been removed.";
                                                NotifyUserActionCompleted(msg);
                                            }
                                        });
                // This path does not call ShowRestrictedFunctionality after starting the worker.
                // It runs later, from NotifyUserActionCompleted in the completion delegate.
                MessageHandler.Instance.WriteToLog("'Remove' triggered for Installation Set: '" + instSet.DisplayName + "'");
            }
            catch (Exception e)
            {
                string msg = "Removing the Installation Set: '" + instSet.DisplayName + "' failed.";
                MessageHandler.Instance.WriteExceptionToLog(msg, e);
                msg = "Removing the installation set '" + instSet.DisplayName + "' failed. Please contact torneTec support.";
                NotifyUserActionCompleted(msg, true);
            }
        }
       
        #endregion Methods

        #region Properties

        /// <summary>
        /// Gets or sets a value indicating whether only available (connectable) MATLAB installations are shown
        /// in the Matlab Integration tab.
        /// </summary>
        /// <value> <c>true</c> only available Matlab installations are shown; otherwise, <c>false</c>. </value>
        public bool ShowAvailableMatlabInstallationsOnly
        {
            get { return showAvailableMatlabInstallationsOnly; }
            set
            {
                // The visible list is rebuilt before this property's own change notification is
                // raised.
                if (value != showAvailableMatlabInstallationsOnly)
                {
                    showAvailableMatlabInstallationsOnly = value;
                    UpdateMatlabIntegrationInfos();
                    OnPropertyChanged("ShowAvailableMatlabInstallationsOnly");
                }
            }
        }

        /// <summary>
        /// Gets or sets the session manager.
        /// </summary>
        public ISessionManager SessionManager { get; set; }

        /// <summary>
        /// List consisting of TornetecClassicInfoDescription.
        /// </summary>
        public ObservableCollection<TornetecClassicInfo> TornetecClassicInfos { get; set; }

        /// <summary>
        /// ObservableCollection consisting of InstallationSetsView.
        /// Needed for Binding.
        /// </summary>
        public ObservableCollection<InstallationSetInfo> InstallationSetInfos { get; set; }

        /// <summary>
        /// Gets the matlab integration infos.
        /// </summary>
        public ObservableCollection<MatlabIntegrationInfo> MatlabIntegrationInfos
        {
            // Read-only. The instance never changes; only its contents are replaced.
            get { return matlabIntegrationInfos; }
        }

        /// <summary>
        /// Gets or sets Products
        /// </summary>
        public ObservableCollection<ProductViewModel> Products { get; set; }

        /// <summary>
        /// Gets or sets LicenseFileInfos.
        /// </summary>
        public ObservableCollection<LicenseFileInfo> LicenseFileInfos { get; set; }

        /// <summary>
        /// Gets or sets availableAppExtensions.
        /// </summary>
        public ObservableCollection<AppExtensionViewModel> AppExtensions { get; set; }

        /// <summary>
        /// Can the main window get closed?
        /// </summary>
        public bool CanCloseWindow { get; set; }

        /// <summary>
        /// Passes the validator's value through without raising change notifications of its own, so
        /// a binding sees a new value only when it is re-evaluated.
        /// </summary>
        public bool IsTornetecMatlabIntegrationInstalled
        {
            get { return PreconditionValidator.Instance.IsTornetecMatlabIntegrationInstalled; }
        }


        /// <summary>
        /// License file visibility.
        /// </summary>
        public bool IsLicenseFileTabVisible
        {
            get { return isLicenseFileTabVisible; }
            set
            {
                // As in the other setters, PropertyChanged is raised only when the value actually
                // changes. Assigning the current value raises nothing.
                if (value != isLicenseFileTabVisible)
                {
                    isLicenseFileTabVisible = value;
                    OnPropertyChanged("IsLicenseFileTabVisible");
                }
            }
        }

        /// <summary>
        /// TornetecIntegration visibility.
        /// </summary>
        public bool IsTornetecIntegrationVisible
        {
            get { return isTornetecIntegrationVisible; }
            set
            {
                if (value != isTornetecIntegrationVisible)
                {
                    isTornetecIntegrationVisible = value;
                    OnPropertyChanged("IsTornetecIntegrationVisible");
                }
            }
        }

        public bool IsAppExtensionTabVisible
        {
            get { return isAppExtensionTabVisible; }
            set
            {
                if (value != isAppExtensionTabVisible)
                {
                    isAppExtensionTabVisible = value;
                    OnPropertyChanged("IsAppExtensionTabVisible");
                }
            }
        }

        public bool IsProductTabVisible
        {
            get { return isProductTabVisible; }
            set
            {
                if (value != isProductTabVisible)
                {
                    isProductTabVisible = value;
                    OnPropertyChanged("IsProductTabVisible");
                }
            }
        }

        public bool IsMatlabIntegrationTabVisible
        {
            get { return isMatlabIntegrationTabVisible; }
            // Set from DependsOnMatlab each time AssembleMatlabIntegrationInfos runs for a set.
            set
            {
                if (value != isMatlabIntegrationTabVisible)
                {
                    isMatlabIntegrationTabVisible = value;
                    OnPropertyChanged("IsMatlabIntegrationTabVisible");
                }
            }
        }

        public InstallationSetInfo SelectedInstallationSet
        {
            get { return selectedInstallationSet; }
            set
            {
                // ClearCurrentInstallationSet sets this to null when the last entry is removed,
                // and to the first remaining entry otherwise.
                if (value != selectedInstallationSet)
                {
                    selectedInstallationSet = value;
                    OnPropertyChanged("SelectedInstallationSet");
                }
            }
        }

        public String ActionDescription
        {
            get { return actionDescription; }
            set
            {
                // String inequality compares by value, so assigning an equal text raises nothing.
                if (actionDescription != value)
                {
                    actionDescription = value;
                    OnPropertyChanged("ActionDescription");
                }
            }
        }

        /// <summary>
        /// Indicates if progress bar shall be visible.
        /// </summary>
        public bool ShowProgress
        {
            // StartProgressBar sets this to true and StopProgressBar sets it to false.
            get
            {
                return showProgress;
            }
            set
            {
                if (showProgress != value)
                {
                    showProgress = value;
                    OnPropertyChanged("ShowProgress");
                }
            }
        }

        /// <summary>
        /// Is InstallationsView enabled.
        /// </summary>
        public bool IsInstallationsViewEnabled
        {
            // False while a background action runs, so the view cannot start a second action at
            // the same time.
            get
            {
                return isInstallationsViewEnabled;
            }
            set
            {
                if (isInstallationsViewEnabled != value)
                {
                    isInstallationsViewEnabled = value;
                    OnPropertyChanged("IsInstallationsViewEnabled");
                }
            }
        }
        #endregion Properties

        #region INotifyPropertyChanged

        /// <summary>
        /// Is raised when a property is changed. 
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion INotifyPropertyChanged

        #region Private Methods

        /// <summary>
        /// Updates Matlab connectable state in all current matlab integration infos.
        /// </summary>
        private void UpdateMatlabConnectabilityStateInIntegrationInfos(IEnumerable<MatlabIntegrationInfo> mInfoList)
        {
            // For each info, DynamicAspectsForbidMatlabConnection is the negation of
            // MatlabCanCurrentlyBeIntegrated. The info counts as connectable when the connection
            // is not currently forbidden, or when MatlabCanBeIntegrated still returns true.
            // Example: currently false and in principle true gives forbid true and connectable
            // true, so the info stays visible under the filter. Both false gives connectable
            // false, so it is hidden while the filter is on.
            foreach (MatlabIntegrationInfo mInfo in mInfoList)
            {
                mInfo.DynamicAspectsForbidMatlabConnection = !(ApplicationState.Instance.MatlabIntegrationManager.MatlabCanCurrentlyBeIntegrated(mInfo.InstallationSet.RootDirectory, mInfo.MatlabRootDirectory));
                mInfo.IsMatlabInstallationConnectable = !(mInfo.DynamicAspectsForbidMatlabConnection) || ApplicationState.Instance.MatlabIntegrationManager.MatlabCanBeIntegrated(mInfo.InstallationSet.RootDirectory, mInfo.MatlabRootDirectory);
            }
        }

        /// <summary>
        /// Triggers Matlab-FIU Handling for Matlab-associated torneTec ML Installation Sets, when FIU is activated.
        /// </summary>
        /// <param name="info">InstallatioInfo of current InstallationSet. </param>
        private void ActivateTornetecHandleMatlabAssociations(InstallationSetInfo info)
        {
            // The method group converts to the HandleMatlabAssociation delegate, so
            // ApplyToRelatedInstallationSets can apply clearing without knowing what the action
            // does.
            HandleMatlabAssociation arg = ClearAndLockMatlabAssociationforInstallationSet;
            ApplyToRelatedInstallationSets(info, arg);
        }

        /// <summary>
        /// Applies to Matlab associated torneTec InstallationSets.
        /// </summary>
        /// <param name="info">InstallatioInfo of current InstallationSet. </param>
        /// <param name="func">Functionality to apply to associated torneTec installation sets.</param>
        private void ApplyToRelatedInstallationSets(InstallationSetInfo info, HandleMatlabAssociation func)
        {
            // Only sets of the Matlab kind have related sets here. Other kinds return without any
            // effect.
            if (info.InstallationSet.Type != InstallationSetKind.Matlab)
                return;

            try
            {
                // Exactly one associated MATLAB installation is required. More than one is logged
                // with display enabled and skipped; none returns silently.
                IList<string> matlabinstallations = ApplicationState.Instance.MatlabIntegrationManager.GetAssociatedMatlabInstallations(info.InstallationSet.RootDirectory);

                if (matlabinstallations.Count > 1)
                {
                    MessageHandler.Instance.WriteToLog(
                       string.Format("torneTec Installation '{0}' with more than one associated MATLAB installations.", info.InstallationSet.RootDirectory), true);
                    return;
                }
                if (matlabinstallations.Count < 1)
                    return;

                string matlabPath = matlabinstallations[0];
                // Reverse lookup: the roots of all installation sets associated with that one
                // MATLAB path.
                IList<string> associatedInstSetRoots = ApplicationState.Instance.MatlabIntegrationManager.GetAssociatedInstallationsSets(matlabPath);

                foreach (var associatedSetRoot in associatedInstSetRoots)
                {
                    // Roots missing from the lookup are ignored. That includes sets skipped as
                    // duplicates in AssembleInstallationSets.
                    if (!root2InstallationSet.ContainsKey(associatedSetRoot))
                        continue;

                    IInstallationSet acssociatedSet = root2InstallationSet[associatedSetRoot];

                    // Each of the three related kinds is handled only when the matching Contains
                    // check on the activated set succeeds. Sets of any other kind fall through the
                    // switch unchanged.
                    switch (acssociatedSet.Type)
                    {
                        case InstallationSetKind.TornetecMl:
                            if (info.InstallationSet.ContainsTargetLink())
                                func(info.InstallationSet, acssociatedSet, matlabPath);
                            break;
                        case InstallationSetKind.TornetecBs:
                            if (info.InstallationSet.ContainsTargetLinkBS())
                                func(info.InstallationSet, acssociatedSet, matlabPath);
                            break;
                        case InstallationSetKind.TornetecMc:
                            if (info.InstallationSet.ContainsModelCompare())
                                func(info.InstallationSet, acssociatedSet, matlabPath);
                            break;
                    }
                }
            }
            catch (Exception exception)
            {
                // The exception is logged with display enabled and not rethrown, so the completion
                // delegate goes on to notify the user about the activation itself.
                MessageHandler.Instance.WriteExceptionToLog(
                    string.Format("Handling associated Matlab Installations for torneTec Installation '{0}' failed.", info.InstallationSet.RootDirectory), exception, true);

            }
        }

        /// <summary>
        /// Delegate for handling the Matlab associations of related installation sets. 
        /// </summary>
        /// <param name="iSetTornetec">Related torneTec installation set.</param>
        /// <param name="iSetMlRelated">Related installation set</param>
        /// <param name="associatedMatlabRoot">Root directory of the associated Matlab installation.</param>
        private delegate void HandleMatlabAssociation(
            IInstallationSet iSetTornetec,
            IInstallationSet iSetMlRelated, string associatedMatlabRoot);

        /// <summary>
        /// Clears the integration of the associated Matlab installation in the related installation set. 
        /// </summary> 
        private void ClearAndLockMatlabAssociationforInstallationSet(IInstallationSet iSetTornetec,
           IInstallationSet iSetMlRelated, string associatedMatlabRoot)
        {
            // Goes through the MATLAB installations associated with the related set. For the one
            // equal to associatedMatlabRoot, it clears the integration and saves, but only when
            // that integration currently exists. The iSetTornetec argument is not read. A failure
            // is logged and displayed, not rethrown.
            try
            {
                string iSetMlRelatedRoot = iSetMlRelated.RootDirectory;

                IList<string> matlabinstallations =
                    ApplicationState.Instance.MatlabIntegrationManager.GetAssociatedMatlabInstallations(iSetMlRelatedRoot);

                foreach (var matlabinstallation in matlabinstallations)
                {
                    // The comparison ignores case under the invariant culture, so two paths that
                    // differ only in letter case count as the same installation.
                    if (!matlabinstallation.Equals(associatedMatlabRoot, StringComparison.InvariantCultureIgnoreCase))
                        continue;

                    if (ApplicationState.Instance.MatlabIntegrationManager.IsIntegrated(iSetMlRelatedRoot, associatedMatlabRoot))
                        ApplicationState.Instance.MatlabIntegrationManager.ClearIntegratedAndSave(iSetMlRelatedRoot, associatedMatlabRoot);
                }
            }
            catch (Exception e)
            {
                MessageHandler.Instance.WriteExceptionToLog(
                    string.Format("Clearing the Matlab Installations '{0}' for InstallationSet '{1}' failed.",
                    associatedMatlabRoot, iSetMlRelated.RootDirectory), e, true);
            }
        }

        /// <summary>
        /// Runs only after a successful removal. An empty list clears the selection and every
        /// per-set tab, including the static product table. Otherwise the first remaining entry
        /// becomes selected.
        /// </summary>
        private void ClearCurrentInstallationSet(InstallationSetInfo instSet)
        {
            InstallationSetInfos.Remove(instSet);
            if (InstallationSetInfos.Count == 0)
            {
                SelectedInstallationSet = null;
                LicenseFileInfos.Clear();
                allMatlabIntegrations.Clear();
                matlabIntegrationInfos.Clear();
                ProductViewModel.Clear();
            }
            else
            {
                SelectedInstallationSet = InstallationSetInfos[0];
            }
        }

        /// <summary>
        /// Called when a property is changed.
        /// </summary>
        /// <param name="property">The property.</param>
        private void OnPropertyChanged(string property)
        {
            // Raises nothing when no handler is attached.
            if (null != PropertyChanged)
                PropertyChanged(this, new PropertyChangedEventArgs(property));
        }

        /// <summary>
        /// Assembles the license file infos.
        /// </summary>
        /// <param name="instSet">The installation set.</param>
        internal void AssembleLicenseFileInfos(InstallationSetInfo instSet)
        {
            // The old entries are dropped first, so the tab shows only the given set's license
            // files, one LicenseFileInfo per path, in the order LicenseFilePaths yields them.
            LicenseFileInfos.Clear();
            IEnumerable<string> licenseFileLocations = instSet.InstallationSet.LicenseFilePaths;
            // The paths are copied into a list, so the source sequence is enumerated exactly once
            // before any LicenseFileInfo is built.
            List<string> locations = new List<string>(licenseFileLocations);

            foreach (string location in locations)
            {
                LicenseFileInfo licenseFileInfo = new LicenseFileInfo(location);
                LicenseFileInfos.Add(licenseFileInfo);
            }
        }

        private void AddTornetecIntegrationViewIfRequired(InstallationSetInfo instSet)
        {
            // Only the TornetecMl and TornetecMc kinds can show the integration view, and only
            // when IsMOCLess22 or IsTLLess33 returns true. Every other case hides it, so the flag
            // never keeps a value from a previously chosen set.
            switch ( instSet.InstallationSet.Type)
            {
                case InstallationSetKind.TornetecMl:
                case InstallationSetKind.TornetecMc:
                    if (instSet.InstallationSet.IsMOCLess22() || instSet.InstallationSet.IsTLLess33())
                    {
                        IsTornetecIntegrationVisible = true;
                    }
                    else
                    {
                        IsTornetecIntegrationVisible = false;
                    }
                    break;
                default:
                    IsTornetecIntegrationVisible = false;
                    break;
            }
        }

        /// <summary>
        /// Assembles the tornetec classic infos.
        /// </summary>
        /// <param name="instSet">The installation set.</param>
        internal void AssembleTornetecClassicInfos(InstallationSetInfo instSet)
        {
            // The view's visibility is set first, then the classic infos are rebuilt from scratch.
            AddTornetecIntegrationViewIfRequired(instSet);
            TornetecClassicInfos.Clear();

            // For the three listed kinds, one info is built for each Matlab-kind set in the
            // session manager's own collection. Sets that the lookup skipped as duplicates are
            // therefore included too. For any other kind the list stays empty.
            if (instSet.Type == InstallationSetKind.TornetecMl || instSet.Type == InstallationSetKind.TornetecBs || instSet.Type == InstallationSetKind.TornetecMc)
            {
                foreach (IInstallationSet iSet in SessionManager.InstallationSets)
                {
                    if (iSet.Type == InstallationSetKind.Matlab)
                    {
                        TornetecClassicInfo runtimeInfo = new TornetecClassicInfo(iSet, instSet);
                        TornetecClassicInfos.Add(runtimeInfo);
                        // Initialize is called after the info is already in the bound collection.
                        runtimeInfo.Initialize();
                    }
                }
            }
        }

        /// <summary>
        /// Assembles the app extension infos.
        /// </summary>
        /// <param name="instSet">The installation set.</param>
        internal void AssembleAppExtensionInfos(InstallationSetInfo instSet)
        {
            // Setting the flag to false and then true makes the view see the tab hidden and shown
            // again around the static table's rebuild. If the flag was already false, only the
            // second change is raised.
            IsAppExtensionTabVisible = false;
            AppExtensionViewModel.ReInit(instSet);
            IsAppExtensionTabVisible = true;
        }

        /// <summary>
        /// Assembles the products infos.
        /// </summary>
        /// <param name="instSet">The installation set.</param>
        internal void AssembleProductInfos(InstallationSetInfo instSet)
        {
            // Same hide, rebuild and show sequence as for app extensions, applied to the static
            // product table.
            IsProductTabVisible = false;
            ProductViewModel.ReInit(instSet);
            IsProductTabVisible = true;
        }

        /// <summary>
        /// Assembles the matlab integration infos.
        /// </summary>
        /// <param name="instSet">The installation set.</param>
        internal void AssembleMatlabIntegrationInfos(InstallationSetInfo instSet)
        {
            // The tab's visibility follows DependsOnMatlab, but the integration list below is
            // built for every set.
            IsMatlabIntegrationTabVisible = instSet.DependsOnMatlab;
            
            allMatlabIntegrations.Clear();
            // Asks the integration manager for every MATLAB installation under the
            // ClassicAndDesktop filter; each becomes a candidate integration for the chosen set.
            IList<string> matlabInstallations = ApplicationState.Instance.MatlabIntegrationManager.GetMatlabInstallations(MatlabPlatformFilter.ClassicAndDesktop);
            foreach (string matlabInstallation in matlabInstallations)
            {
                // Each installation gets its own try, so one failing constructor logs that
                // installation and skips it while the rest are still added.
                try
                {
                    MatlabIntegrationInfo matlabIntegrationInfo = new MatlabIntegrationInfo(matlabInstallation, instSet);
                    allMatlabIntegrations.Add(matlabIntegrationInfo);
                }
                catch (Exception e)
                {
                    String text = "An error occurred in method torneTec.SessionManagerGUI.InstallationsVM.AssembleMatlabIntegrationInfos while creating a MatlabIntegrationInfo instance for this Matlab: "
                        + "'" + matlabInstallation + "'. " + "The corresponding Matlab integration to the torneTec installation '" + instSet.RootDirectory + "' will not be available.";
                    SessionManagerLogging.WriteExceptionLogEntry(true, text, e);
                }
            }
            // Connectability must be computed on the full list before filtering, because
            // UpdateMatlabIntegrationInfos filters on IsMatlabInstallationConnectable.
            UpdateMatlabConnectabilityStateInIntegrationInfos(allMatlabIntegrations);
            UpdateMatlabIntegrationInfos();
        }

        private void UpdateMatlabIntegrationInfos()
        {
            matlabIntegrationInfos.Clear();
            foreach (var matlabIntegrationInfo in allMatlabIntegrations)
            {
                // An info is shown when the filter is off or when it is connectable. With the
                // filter on, a non-connectable info is left out.
                if (!ShowAvailableMatlabInstallationsOnly || matlabIntegrationInfo.IsMatlabInstallationConnectable)
                {
                    matlabIntegrationInfos.Add(matlabIntegrationInfo);
                }
            }
            // Raised even though the instance is unchanged; the clear and add calls above already
            // raise collection change events.
            OnPropertyChanged("MatlabIntegrationInfos");
        }

        #region Async
        
        /// <summary>
        /// Tabs are locked and progress starts on the calling thread before the worker begins. The
        /// completion handler passed in is responsible for undoing both.
        /// </summary>
        private void DoWorkAsyncronously(DoWorkEventHandler doWork, string workDescription, RunWorkerCompletedEventHandler runWorkerCompleted)
        {
            ApplicationState.Instance.MainWindowViewModel.SetTabAccessibilityForAsyncSessionManagerActions(false);
            StartProgressBar(workDescription);
            BackgroundWorker wokerThread = new BackgroundWorker();
            wokerThread.WorkerReportsProgress = true;

            wokerThread.DoWork += doWork;
            wokerThread.RunWorkerCompleted += runWorkerCompleted;
            // Returns at once. The calling action's own code after this call runs while the work
            // is still in progress.
            wokerThread.RunWorkerAsync();

        }

        private void StartProgressBar(string description)
        {
            // Sets the wait cursor for the whole application. StopProgressBar restores it by
            // setting null.
            Mouse.OverrideCursor = Cursors.Wait;
            IsInstallationsViewEnabled = false;
            ActionDescription = description;
            ShowProgress = true;

        }

        private void StopProgressBar()
        {
            // Undoes StartProgressBar's four settings, clearing the description and releasing the
            // cursor override.
            ActionDescription = "";
            ShowProgress = false;
            IsInstallationsViewEnabled = true;
            Mouse.OverrideCursor = null;
        }

        private void NotifyUserActionCompleted(string msg,  bool isError = false)
        {
            // The validator is refreshed first, so the reboot flag and admin rights checked below
            // reflect the state after the action.
            PreconditionValidator.Instance.Refresh();
            ApplicationState.Instance.MainWindowViewModel.ShowRestrictedFunctionality();

            var messageBoxImage = isError ? MessageBoxImage.Error : MessageBoxImage.Information;

            // When a reboot is required, all set actions are disabled before the message appears.
            // Admins get a Yes/No reboot prompt; other users get an OK message with the reboot
            // note appended directly, without the separating space used in the admin text.
            if (PreconditionValidator.Instance.IsSystemRebootRequired)
            {
                DisableInstallationSetActions();
                if (PreconditionValidator.Instance.HasUserAdminRights)
                {
                    msg = string.Format("{0} {1}", msg, Resources.Msg_RebootRequiredIsAdmin);
                    MessageBoxResult res = MessageHandler.Instance.WriteToLogAndDisplay(msg, Resources.IM_CaptionInstallationManager,
                                                                                        MessageBoxButton.YesNo, messageBoxImage);
                    if (res == MessageBoxResult.Yes)
                    {
                        // A reboot attempt that returns false shows a failure message with the
                        // same icon as the original message.
                        if (!SystemService.Reboot())
                        {
                            MessageHandler.Instance.WriteToLogAndDisplay(Resources.Msg_RebootFailed,
                                                                         Resources.IM_CaptionInstallationManager,
                                                                         MessageBoxButton.OK, messageBoxImage);
                        }
                    }
                }
                else
                {
                    msg = msg + Resources.Msg_RebootRequiredIsNotAdmin;
                    MessageHandler.Instance.WriteToLogAndDisplay(msg, Resources.IM_CaptionInstallationManager,
                                                                 MessageBoxButton.OK, messageBoxImage);
                }
            }
            else
            {
                MessageHandler.Instance.WriteToLogAndDisplay(msg, Resources.IM_CaptionInstallationManager,
                                                             MessageBoxButton.OK, messageBoxImage);
            }
        }

        #endregion

        /// <summary>
        /// Loops until no conflicting GUI programs remain or the user cancels. Each pass queries
        /// the list again and shows it, OK checks again, and Cancel returns false. Example: with
        /// two programs open, the user closes one and clicks OK, and the next pass lists the other.
        /// Once the list is empty, the result of KillConflictingGuilessPrograms decides whether the
        /// action goes ahead.
        /// </summary>
        private bool CheckForRunningPrograms()
        {
            while (true)
            {
                // The message starts with two empty lines and the program names. The header text
                // is inserted at position 0, so it comes before those empty lines.
                StringBuilder message = new StringBuilder(string.Empty);
                message.AppendLine();
                message.AppendLine();

                List<string> guiPrograms = ApplicationState.Instance.RunningProgramsManager.ConflictingGuiPrograms;
                if (guiPrograms.Count > 0)
                {
                    foreach (string guiProgram in guiPrograms)
                    {
                        message.AppendLine(guiProgram);
                    }
                    string text = Resources.IM_CheckRunningPrograms;
                    message.Insert(0, text);
                    text = message.ToString();
                    MessageBoxResult res = MessageHandler.Instance.WriteToLogAndDisplay(text, Resources.IM_CaptionInstallationManager,
                                                                                        MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);
                    if (res == MessageBoxResult.Cancel)
                        return false;
                }
                else
                {
                    break;
                }
            }

            return ApplicationState.Instance.RunningProgramsManager.KillConflictingGuilessPrograms();
        }

        /// <summary>
        /// Disables all available installation set actions. 
        /// </summary>
        private void DisableInstallationSetActions()
        {
            // Flags every current entry. Nothing shown here sets the flag back, so actions stay
            // disabled until the entries are rebuilt.
            foreach (var installationSetInfo in InstallationSetInfos)
            {
                installationSetInfo.AllActionsDisabled = true; //disable all actions
            }
        }

        

        #endregion Private Methods

        #region IM-View

        /// <summary>
        /// Indicates if progress bar shall be visible.
        /// </summary>
        private bool showProgress;

        /// <summary>
        /// Is InstallationsView enabled.
        /// </summary>

        private bool isInstallationsViewEnabled = true;

        /// <summary>
        /// Action description of current user action.
        /// </summary>
        private string actionDescription = string.Empty;

        #endregion IM-View
    }
}
