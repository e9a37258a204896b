using torneTec.SessionManagerGUI.UserMessages;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using torneTec.Common.Matlab;
using torneTec.SessionManager;
using torneTec.SessionManagerGUI.Properties;
using torneTec.SessionManagerGUI.Utils;
using torneTec.SessionManagerGUI.Validator;
using torneTec.SessionManagerInterfaces;
using torneTec.SessionManagerInterfaces.Enums;
using torneTec.SessionManagerInterfaces.Exceptions;

namespace torneTec.SessionManagerGUI.SessionManagerView
{
    /// <summary>
    /// Describes an installation set installed on the machine.    
    /// Object of this class shall be the item source for installation set grid. 
    /// </summary>
    public class InstallationSetInfo: INotifyPropertyChanged
    {
        /// <summary>
        /// The wrapped set. Every display property reads through it, so values reflect the set's
        /// state at the time of each read.
        /// </summary>
        private readonly IInstallationSet installationSet;
        private bool allActionsDisabled;

        /// <summary>
        /// Text of the property 'Annotation'.
        /// </summary>
        private string annotation;

        /// <summary>
        /// Null means the value has not been computed yet. See DependsOnMatlab.
        /// </summary>
        private bool? dependsOnMatlab;
        private bool isAnnotationReadOnly;

        /// <summary>
        /// Value of the property 'Hide'.
        /// </summary>
        private bool hide;

        /// <summary>
        /// Initializes a new instance of the <see cref="InstallationSetInfo" /> class.
        /// </summary>
        /// <param name="installationSet">Installation set.</param>
        internal InstallationSetInfo(IInstallationSet installationSet)
        {
            this.installationSet = installationSet;
            Hide = false;

            // A set that does not implement INotifyPropertyChanged is still shown. Its row then
            // only updates when AllActionsDisabled changes or the grid refreshes itself.
            INotifyPropertyChanged notifier = installationSet as INotifyPropertyChanged;

            if (notifier != null)  
            {                          
                // The set's event holds a reference to this wrapper, so the wrapper stays alive as
                // long as the set does. Nothing in this class unsubscribes.
                notifier.PropertyChanged += InstallationSetPropertyChanged;
            }
        }

        /// <summary>
        /// Gets the installation set.
        /// </summary>
        /// <value>The installation set.</value>
        internal IInstallationSet InstallationSet
        {
            get { return installationSet; }
        }

        /// <summary>
        /// Gets a value indicating whether [all actions disabled].
        /// </summary>
        /// <value><c>true</c> if [all actions disabled]; otherwise, <c>false</c>.</value>
        internal bool AllActionsDisabled
        {
            get { return allActionsDisabled; }
            set 
            { 
                allActionsDisabled = value;

                // An empty property name tells WPF bindings that every property changed. This
                // matters because all Is...Enabled properties depend on this flag.
                OnPropertyChanged(string.Empty);
            }
        }
        
        /// <summary>
        /// Gets a value indicating whether [hide].
        /// </summary>
        /// <value><c>true</c> if hide; otherwise, <c>false</c>.</value>
        public bool Hide
        {
            get
            {
                return hide;
            }

            set
            {
                hide = value;
            }
        }

        /// <summary>
        /// Gets the root directory.
        /// </summary>
        /// <value>The root directory.</value>
        public string RootDirectory
        {
            get { return InstallationSet.RootDirectory; }
        }

        /// <summary>
        /// Gets the type of the installation set.
        /// </summary>
        /// <value>The type.</value>
        public InstallationSetKind Type
        {
            get { return InstallationSet.Type; }           
        }

        /// <summary>
        /// Gets the display name.
        /// </summary>
        /// <value>The display name.</value>
        public string DisplayName
        {
            get { return InstallationSet.DisplayName; }
        }

        /// <summary>
        /// Gets the name of the category.
        /// </summary>
        /// <value>The name of the category.</value>
        public string CategoryDisplayName
        {
            get { return Type.ToDisplayString(); }
        }
        
        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <value>The version.</value>
        public string Version
        {            
            get 
            {
                // For example, version "7.2" marked as pre-release is shown as "7.2 pre-release".
                if (InstallationSet.IsPreRelease)
                     return InstallationSet.Version + " pre-release";
                else
                    return InstallationSet.Version;
            }
        }

        /// <summary>
        /// Gets a value the platform type as string.
        /// </summary>
        /// <value>
        /// The platform.
        /// </value>
        public string Platform
        {
            get
            {
                // Any other platform value, including unknown ones, is shown as "--".
                switch(InstallationSet.PlatformType)
                {
                    case PlatformType.PlatformType32Bit:
                        return "32 Bit";
                    case PlatformType.PlatformType64Bit:
                        return "64 Bit";
                    default:
                        return "--";
                }
            }            
        }

        /// <summary>
        /// Gets the products installed in the installation set.
        /// </summary>
        /// <value>The products.</value>
        public IEnumerable<IProduct> Products
        {
            get { return InstallationSet.Products; }
        }

        /// <summary>
        /// Gets a value indicating whether [depends on matlab].
        /// </summary>
        /// <value><c>true</c> if [depends on matlab]; otherwise, <c>false</c>.</value>
        public bool DependsOnMatlab
        {
            get
            {
                // Computed once on the first read. It is true if any product depends on MATLAB and
                // false for an empty product list. Later product changes are not picked up, even
                // after a change notification.
                if (!dependsOnMatlab.HasValue)
                {
                    dependsOnMatlab = false;

                    foreach (IProduct product in InstallationSet.Products)
                    {
                        if (product.DependsOnMatlab)
                        {
                            dependsOnMatlab = true;
                            break;
                        }
                    }
                }

                return dependsOnMatlab.Value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance supports a preferred MATLAB installation.
        /// </summary>
        /// <value><c>true</c> if this instance supports a preferred MATLAB installation; otherwise, <c>false</c>.</value>
        public bool HasPreferredMatlab
        {
            get
            {
                // Each listed kind supports a preferred MATLAB only from a certain version on, as
                // checked by the IsXLess methods. All other kinds never do.
                if (InstallationSet.Type == InstallationSetKind.RcpAndHil && !InstallationSet.IsRCPAndHILLess72())
                    return true;
                else if (InstallationSet.Type == InstallationSetKind.ModelObjects && !InstallationSet.IsMOCLess22())
                    return true;
                else if (InstallationSet.Type == InstallationSetKind.PythonExtensions && !InstallationSet.IsPyExtLess12())
                    return true;
                else if (InstallationSet.Type == InstallationSetKind.AutomationDesk && !InstallationSet.IsAUDLess35())
                    return true;
                else if (InstallationSet.Type == InstallationSetKind.Synect && !InstallationSet.IsSynectLess13())
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Gets or sets the annotation.
        /// </summary>
        /// <value>The annotation.</value>
        public string Annotation
        {
            get
            {
                return annotation;
            }

            set
            {
                // Assigning an equal value raises no notification.
                if (annotation != value)
                {
                    annotation = value;
                    OnPropertyChanged("Annotation");
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether [is annotation read only].
        /// </summary>
        /// <value><c>true</c> if [is annotation read only]; otherwise, <c>false</c>.</value>
        public bool IsAnnotationReadOnly
        {
            get
            {
                return isAnnotationReadOnly;
            }

            set
            {
                if (isAnnotationReadOnly != value)
                {
                    isAnnotationReadOnly = value;
                    OnPropertyChanged("IsAnnotationReadOnly");
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this installation set can be activated.
        /// </summary>
        public bool CanActivate
        {
            get
            {
                return InstallationSet.CanActivate;
            }
        }   

        /// <summary>
        /// Gets a value indicating whether this instance is active
        /// </summary>
        public bool IsActive
        {
            get
            {
                return InstallationSet.IsActive;
            }
        }
        
        /// <summary>
        /// Gets a text indicating if this installation set is active.
        /// </summary>
        public string Active
        {
            get { return ActiveToText(); }
        }

        /// <summary>
        /// Gets a value indicating whether activate action should be enabled for the installation set.
        /// </summary>
        public bool IsActivateEnabled
        {
            get
            {
                // Each Is...Enabled property combines the global lock with the set's own
                // capability. All four are re-read when AllActionsDisabled raises its
                // all-properties notification.
                return !AllActionsDisabled && CanActivate;
            }
        }
        
        /// <summary>
        /// Gets a value indicating whether this installation set can be deactivated.
        /// </summary>
        public bool CanDeactivate
        {
            get { return InstallationSet.CanUserDeactivate; }
        }

        /// <summary>
        /// Gets a value indicating whether deactivate action should be enabled for the installation set.
        /// </summary>
        public bool IsDeactivateEnabled
        {
            get
            {
                return !AllActionsDisabled && CanDeactivate;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this installation set can be restored to factory settings.
        /// </summary>
        public bool CanRestoreToFactorySettings
        {
            get { return InstallationSet.CanRestoreToFactorySettings; }
        }

        /// <summary>
        /// Gets a value indicating whether reset to factory settings should be enabled.
        /// </summary>
        public bool IsResetToFactoryDefaultsEnabled
        {
            get
            {
                return !AllActionsDisabled && CanRestoreToFactorySettings;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this installation set can be removed.
        /// </summary>
        public bool CanRemove
        {
            get { return InstallationSet.CanRemove; }
        }

        /// <summary> 
        /// Gets a value indicating whether remove should be enabled.
        /// </summary>
        public bool IsRemoveEnabled
        {
            get
            {
                return !AllActionsDisabled && CanRemove;
            }
        }

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Installation set property has changed
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.ComponentModel.PropertyChangedEventArgs" /> instance containing the event data.</param>
        private void InstallationSetPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any change on the wrapped set is forwarded as "all properties changed", because most
            // properties here are derived from the set.
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Called when [property changed].
        /// </summary>
        /// <param name="property">The property.</param>
        public void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
     
        /// <summary>
        /// Active to text.
        /// </summary>
        /// <returns>Text value for active column.</returns>
        private string ActiveToText()
        {
            // TargetLink, ModelObjects and DsRTLinuxTl always show "yes", possibly with a MATLAB
            // note. The pending-reboot check applies only to the other kinds.
            if (Type == InstallationSetKind.TargetLink || Type == InstallationSetKind.ModelObjects || Type == InstallationSetKind.DsRTLinuxTl)
            {
                return ActiveToTextForTlAndMoc();
            }
            else
            {
                // While a reboot is pending, the active state is not reported for these kinds.
                if (PreconditionValidator.Instance.IsSystemRebootRequired)
                {
                    return "information not available: system reboot is pending.";
                }

                return InstallationSet.IsActive ? "yes" : "no";
            }
        }

        /// <summary>
        /// Active to text for TL and MOC.
        /// </summary>
        /// <returns>
        /// Text value for active column for TL and MOC.
        /// </returns>
        private string ActiveToTextForTlAndMoc()
        {
            // This text is kept when no classic set is active or the MATLAB lookup yields nothing.
            string activeStatus = "yes";

            IInstallationSet classicInstallationSet;

            if (IsTornetecClassicActive(out classicInstallationSet))
            {
                string classicInstallationRootDirectory = classicInstallationSet.RootDirectory;

                // Created before the try, so a failure while creating the query propagates to the
                // caller instead of being logged.
                IMatlabQuery matlabQuery = ApplicationState.Instance.MatlabIntegrationManager.CreateMatlabQuery();

                try
                {
                    string activeMatlab;

                    // The note is added only if a MATLAB path is found, is not blank, yields an
                    // install service and that installation verifies. Any miss keeps the plain
                    // "yes".
                    if (matlabQuery.GetMatlabInstallationForClassicTornetecInstallation(classicInstallationRootDirectory, out activeMatlab))
                    {
                        if (!string.IsNullOrWhiteSpace(activeMatlab))
                        {
                            IInstallService installService = ApplicationState.Instance.MatlabIntegrationManager.CreateInstallService(activeMatlab);

                            if (installService != null)
                            {
                                if (installService.VerifyMatlabInstallation())
                                {
                                    activeStatus = string.Format("yes (Note: MATLAB {0} is associated with {1})", installService.MatlabRelease, classicInstallationSet.DisplayName);
                                }
                            }
                        }
                    }
                }

                catch (Exception ex)
                {
                    // Lookup failures are logged, not shown. The column still reads "yes".
                    MessageHandler.Instance.WriteExceptionToLog("Failed to create user information regarding active TL / MOC.", ex, true);
                }
            }

            return activeStatus;
        }

        /// <summary>
        /// Determines whether a classic installation set is active.
        /// </summary>
        /// <param name="classicInstallationSet">The classic installation set.</param>
        /// <returns><c>true</c> if a classic installation set is active, otherwise <c>false</c>.</returns>
        private bool IsTornetecClassicActive(out IInstallationSet classicInstallationSet)
        {
            // Stays null unless an active classic set is found.
            classicInstallationSet = null;

            // Returns the first active classic set in enumeration order.
            foreach (IInstallationSet installationSet in ApplicationState.Instance.SessionManager.InstallationSets)
            {
                if (installationSet.Type == InstallationSetKind.torneTecClassic)
                {
                    if (installationSet.IsActive)
                    {
                        classicInstallationSet = installationSet;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Removes this instance.
        /// </summary>
        internal void Remove()
        {
            // Only delegates to the set. No notification is raised here.
            InstallationSet.Remove();
        }
    }
}
