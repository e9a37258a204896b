using System.ComponentModel;
using System.Windows;
using torneTec.Common.Matlab;
using torneTec.SessionManager;
using torneTec.SessionManagerGUI.Properties;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerInterfaces;
using torneTec.SessionManagerInterfaces.Enums;
using torneTec.SessionManagerInterfaces.Exceptions;

namespace torneTec.SessionManagerGUI.SessionManagerView
{
    /// <summary>
    /// Describes the integration of one MATLAB installation into an installation set.
    /// </summary>
    public class MatlabIntegrationInfo : INotifyPropertyChanged
    {
        private bool isMatlabInstallationConnectable;
        private bool dynamicAspectsForbidMatlabConnection;

        /// <summary>
        /// Initializes a new instance of the <see cref="MatlabIntegrationInfo" /> class.
        /// </summary>
        /// <param name="matlabPath">The Matlab path.</param>
        /// <param name="installationSet">The installation set.</param>
        /// <exception cref="torneTec.SessionManagerInterfaces.Exceptions.SessionManagerException">In cases of initialization errors.</exception>
        public MatlabIntegrationInfo(string matlabPath, InstallationSetInfo installationSet)
        {
            // Assigned before the null check, and a null set is only logged, so construction
            // continues. Members that read InstallationSet need a non-null set.
            InstallationSet = installationSet;

            if (installationSet == null)
            {
                torneTec.SessionManager.SessionManagerLogging.WriteErrorLogEntry("The initialization of a MatlabIntegrationInfo instance failed because the passed reference to InstallationSetInfo is null.");
            }

            // Dependencies are checked in order. The first missing one throws, with matlabPath in
            // the message, so a constructed instance always has a query, integration info and
            // install service.
            MatlabQuery = ApplicationState.Instance.MatlabIntegrationManager.CreateMatlabQuery();

            if (MatlabQuery == null)
            {
                throw new SessionManagerException("Error at constructor of torneTec.SessionManagerGUI.SessionManagerView.MatlabIntegrationInfo. Could not get a valid IMatlabQuery. Constructor parameter: matlabPath = '" + matlabPath + "'.");
            }

            MatlabIntegration = ApplicationState.Instance.MatlabIntegrationManager.MatlabIntegrationInfo;

            if (MatlabIntegration == null)
            {
                throw new SessionManagerException("Error at constructor of torneTec.SessionManagerGUI.SessionManagerView.MatlabIntegrationInfo. Could not get a valid IMatlabIntegrationInfo. Constructor parameter: matlabPath = '" + matlabPath + "'.");
            }

            InstallService = ApplicationState.Instance.MatlabIntegrationManager.CreateInstallService(matlabPath);

            if (InstallService == null)
            {
                throw new SessionManagerException("Error at constructor of torneTec.SessionManagerGUI.SessionManagerView.MatlabIntegrationInfo. Could not get a valid IInstallService. Constructor parameter: matlabPath = '" + matlabPath + "'.");
            }
        }
        /// <summary>
        /// Gets the installation set.
        /// </summary>
        /// <value>The installation set.</value>
        internal InstallationSetInfo InstallationSet
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the Matlab integration.
        /// </summary>
        /// <value>The Matlab integration.</value>
        internal IMatlabIntegrationInfo MatlabIntegration
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the install service.
        /// </summary>
        /// <value>The install service.</value>
        internal IInstallService InstallService
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the native query.
        /// </summary>
        /// <value>The native query.</value>
        internal IMatlabQuery MatlabQuery
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating whether [Matlab installation connectable].
        /// </summary>
        /// <value><c>true</c> if Matlab installation is connectable; otherwise, <c>false</c>.</value>
        public bool IsMatlabInstallationConnectable
        {
            get
            {
                return isMatlabInstallationConnectable;
            }

            // Both names are raised because IsMatlabInstallationCurrentlyConnectable is derived
            // from this value.
            internal set
            {
                if (isMatlabInstallationConnectable != value)
                {
                    isMatlabInstallationConnectable = value;

                    OnPropertyChanged("IsMatlabInstallationConnectable");
                    OnPropertyChanged("IsMatlabInstallationCurrentlyConnectable");
                }
            }
        }

        /// <summary>
        /// Gets the Matlab installation is process independently connectable.
        /// </summary>
        /// <value>
        /// The Matlab installation is process independently connectable.
        /// </value>
        public bool IsMatlabInstallationCurrentlyConnectable
        {
            get
            {
                // For example, connectable true with a dynamic block also true gives false.
                return IsMatlabInstallationConnectable && !DynamicAspectsForbidMatlabConnection;
            }
        }

        /// <summary>
        /// Gets a value that indicates whether dynamic aspects of the application
        /// (build, configuration, running measurement data acquisition) fordid the connection to
        /// this installation. In other terms: If this property is true the connection to this Matlab installation is not
        /// possible BUT refresh is necessary.
        /// </summary>
        /// <value><c>true</c> if [dynamic aspects fordid Matlab connection]; otherwise, <c>false</c>.</value>
        internal bool DynamicAspectsForbidMatlabConnection
        {
            get
            {
                return dynamicAspectsForbidMatlabConnection;
            }

            set
            {
                if (dynamicAspectsForbidMatlabConnection != value)
                {
                    dynamicAspectsForbidMatlabConnection = value;
                    // Only the derived public property is notified, since this one is internal.
                    OnPropertyChanged("IsMatlabInstallationCurrentlyConnectable");
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has Matlab integration.
        /// </summary>
        /// <value><c>true</c> if this instance has Matlab integration; otherwise, <c>false</c>.</value>
        public bool HasMatlabIntegration
        {
            get { return InstallationSet.DependsOnMatlab; }
        }

        /// <summary>
        /// Gets a value indicating whether the installation set supports a preferred MATLAB installation.
        /// </summary>
        /// <value><c>true</c> if the installation set supports a preferred MATLAB installation; otherwise, <c>false</c>.</value>
        public bool HasPreferredMatlab
        {
            get { return InstallationSet.HasPreferredMatlab; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is preferred.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is preferred; otherwise, <c>false</c>.
        /// </value>
        public bool IsPreferred
        {
            get
            {
                return ApplicationState.Instance.MatlabIntegrationManager.IsPreferredMatlabInstallation(InstallationSet.RootDirectory, InstallService.MatlabRootFullPath);
            }

            set
            {
                // Setting false does nothing, so a preferred MATLAB is only replaced by choosing
                // another. This setter raises no notification; UpdateIsPreferred does that.
                if (value && !IsPreferred)
                {
                    // An already integrated MATLAB becomes preferred without asking. Otherwise the
                    // version support check must confirm the switch.
                    if (IsIntegrated || ConfirmSwitchingToMatlab())
                    {
                        ApplicationState.Instance.MatlabIntegrationManager.SetPreferredMatlabInstallationAndSave(InstallationSet.RootDirectory, InstallService.MatlabRootFullPath);
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is integrated.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is integrated; otherwise, <c>false</c>.
        /// </value>
        public bool IsIntegrated
        {
            get
            {
                return ApplicationState.Instance.MatlabIntegrationManager.IsIntegrated(InstallationSet.RootDirectory, InstallService.MatlabRootFullPath);
            }

            set
            {
                if (IsIntegrated != value)
                {
                    // Removing an integration needs no confirmation; adding one does. No
                    // notification is raised here; UpdateIsIntegrated does that.
                    if (!value || ConfirmSwitchingToMatlab())
                    {
                        if (value)
                        {
                            ApplicationState.Instance.MatlabIntegrationManager.AddIntegratedAndSave(InstallationSet.RootDirectory, InstallService.MatlabRootFullPath);
                        }
                        else
                        {
                            ApplicationState.Instance.MatlabIntegrationManager.ClearIntegratedAndSave(InstallationSet.RootDirectory, InstallService.MatlabRootFullPath);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets the MATLAB root directory.
        /// </summary>
        /// <value>
        /// The MATLAB root directory.
        /// </value>
        public string MatlabRootDirectory
        {
            get
            {
                return InstallService.MatlabRootFullPath;
            }
        }

        /// <summary>
        /// Gets the release of the MATLAB installation.
        /// </summary>
        /// <value>The release.</value>
        /// <remarks> Attention: Mixture of Matlab versions possible (64 Bit Matlab integrated in 32 Bit torneTec applications).</remarks>
        public string Release
        {
            get
            {
                // Empty for an installation that fails verification. Otherwise, for example,
                // "R2013b (64 Bit)", where the bitness is that of the MATLAB installation itself.
                if (InstallService.VerifyMatlabInstallation())
                {
                    return InstallService.MatlabRelease + " (" + (InstallService.IsNative64Bit ? "64 Bit" : "32 Bit") + ")";
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Gets or sets the bit version.
        /// </summary>
        /// <value>The bit version.</value>
        public string BitVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;


        /// <summary>
        /// Confirms the switching to MATLAB.
        /// </summary>
        /// <returns><c>true</c> if switching to given MATLAB installation confirmed by user, otherwise <c>false</c>.</returns>
        private bool ConfirmSwitchingToMatlab()
        {
            // NotSupported and unknown values refuse. Unofficial asks the user with OK/Cancel, and
            // only OK accepts. Supported passes without asking.
            switch (ApplicationState.Instance.MatlabIntegrationManager.GetMatlabVersionSupport(InstallationSet.InstallationSet, InstallService))
            {
                case MatlabVersionSupport.NotSupported:
                    {
                        return false;
                    }

                case MatlabVersionSupport.Unofficial:
                    {
                        return MessageBoxResult.OK == MessageHandler.Instance.WriteToLogAndDisplay(Resources.SmView_OfficiallySupported, Resources.IM_CaptionInstallationManager, MessageBoxButton.OKCancel, MessageBoxImage.Asterisk, false);
                    }

                case MatlabVersionSupport.Supported:
                    {
                        return true;
                    }

                default:
                    {
                        return false;
                    }
            }
        }

        /// <summary>
        /// Called when [property changed].
        /// </summary>
        /// <param name="property">The property.</param>
        private void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        /// <summary>
        /// Updates the is preferred property.
        /// </summary>
        internal void UpdateIsPreferred()
        {
            // Lets callers refresh bindings after the preferred choice changed elsewhere, for
            // example when another entry became preferred.
            OnPropertyChanged("IsPreferred");
        }

        /// <summary>
        /// Updates the is integrated property.
        /// </summary>
        internal void UpdateIsIntegrated()
        {
            OnPropertyChanged("IsIntegrated");
        }
    }
}
