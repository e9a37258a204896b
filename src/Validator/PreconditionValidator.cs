/*
 * Singleton facade over PreconditionRequest that reports access rights and MATLAB integration
 * state and gathers a list of restrictions. Most Boolean properties read straight from
 * PreconditionRequest.Instance on each call. AreUserAnnotationsModifyable and the restrictions
 * list hold the results of the last Refresh. Initialize must be called with the session manager
 * first: it initializes PreconditionRequest and then calls Refresh. Refresh rebuilds the list and
 * raises change notifications for all properties and for the collection.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Specialized;
using torneTec.SessionManager;
using torneTec.SessionManagerInterfaces;
using torneTec.SessionManagerGUI.SessionManagerView;

namespace torneTec.SessionManagerGUI.Validator
{
    public class PreconditionValidator : INotifyPropertyChanged, INotifyCollectionChanged 
    {
        private static PreconditionValidator theInstance;
        /// <summary>
        /// Set by the private constructor to PreconditionRequest.Instance. Refresh works through
        /// this field, while the properties use PreconditionRequest.Instance directly.
        /// </summary>
        private static PreconditionRequest preconditionRequest;
        /// <summary>
        /// False until the first Refresh, and updated only by Refresh.
        /// </summary>
        private Boolean areUserAnnotationsModifyable;

        /// <summary>
        /// The same collection instance is cleared and refilled, so bindings to Restrictions stay
        /// valid across refreshes.
        /// </summary>
        private readonly ObservableCollection<RestrictionItem> restrictions = new ObservableCollection<RestrictionItem>();

        #region Singleton

        private PreconditionValidator()
        {
            preconditionRequest = PreconditionRequest.Instance;
        }

        internal void Initialize(ISessionManager sessionManager)
        {
            preconditionRequest.Initialize(sessionManager, true);
            // Refresh runs right after PreconditionRequest is initialized, so restrictions are
            // available as soon as Initialize returns.
            this.Refresh();
        }
        
        internal static PreconditionValidator Instance
        {
            get
            {
                if (theInstance == null)
                {
                    theInstance = new PreconditionValidator();
                }
                return theInstance;
            }
        }
        #endregion

        internal Boolean HasGeneralWriteAccessRight
        {
            get
            {
                return PreconditionRequest.Instance.HasGeneralWriteAccessRight;
            }
        }

        public Boolean HasCurrentInstallationWriteAccess
        {
            get
            {
                return PreconditionRequest.Instance.HasCurrentInstallationWriteAccess;
            }
        }

        internal Boolean HasCurrentMatlabIntegrationWriteAccess
        {
            get
            {
                return PreconditionRequest.Instance.HasCurrentMatlabIntegrationWriteAccess;
            }
        }

        /// <summary>
        /// Gets a <see cref="bool"/> value indicating whether the runtime licenses modification is supported.
        /// </summary>
        public Boolean CanModifyRuntimeLicenseFiles
        {
            get
            {
                return PreconditionRequest.Instance.CanModifyRuntimeLicenseFiles;
            }
        }

        public Boolean CanModifyNetworkLicenseConfigFiles
        {
            get
            {
                return PreconditionRequest.Instance.CanModifyNetworkLicenseConfigFiles;
            }
        }

        internal Boolean IsSystemRebootRequired
        {
            get
            {
                return PreconditionRequest.Instance.IsSystemRebootRequired;
            }
        }

        public Boolean IsTornetecMatlabIntegrationRequired
        {
            get
            {
                return PreconditionRequest.Instance.IsTornetecMatlabIntegrationRequired;
            }
        }

        public Boolean IsTornetecMatlabIntegrationInstalled
        {
            get
            {
                return PreconditionRequest.Instance.IsTornetecMatlabIntegrationInstalled;
            }
        }

        public Boolean HasUserAdminRights
        {
            get
            {
                return PreconditionRequest.Instance.HasUserAdminRights;
            }
        }


        public Boolean AreUserAnnotationsModifyable
        {
            get
            {
                return this.areUserAnnotationsModifyable;
            }
        }

        public Boolean IsMatlabIntegrationWorkingProperly
        {
            get
            {
                return PreconditionRequest.Instance.IsMatlabIntegrationWorkingProperly;
            }
        }

        internal Boolean HasRestrictions
        {
            get
            {
                // Reflects the list built by the last Refresh, not a fresh check.
                return this.restrictions.Count > 0;
            }
        }

        public ObservableCollection<RestrictionItem> Restrictions
        {
            get
            {
                return this.restrictions;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event NotifyCollectionChangedEventHandler CollectionChanged;
        
        private void OnPropertyChanged(String propertyName)
        {
            // The event is raised only when at least one handler is subscribed.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void OnCollectionChanged()
        {
            if (this.CollectionChanged != null)
            {
                // Reset tells listeners to reread the whole list, because Refresh rebuilds it from
                // scratch.
                this.CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        internal void Refresh()
        {
            // Clearing first keeps repeated Refresh calls from duplicating entries.
            restrictions.Clear();

            // The user-annotation check is the only restriction produced here. All others are
            // copied from PreconditionRequest below.
            this.areUserAnnotationsModifyable = InstallationSetUserAnnotation.VerifyPreconditionsForUserAnnotations();
            
            if (this.areUserAnnotationsModifyable == false)
            {
                SessionManagerLogging.WriteErrorLogEntry("Restriction: Cannot modify user annotations of installation sets.");
                RestrictionItem item = new RestrictionItem();
                item.Initialize("The modification of an installation set's user annotation is disabled.", "Installation Manager functionality is restricted due to insufficient file access rights.", "Please contact torneTec support.");
                restrictions.Add(item);
            }


            // PreconditionRequest is refreshed before its restrictions are copied, so the list
            // reflects its current evaluation.
            preconditionRequest.Refresh();

            foreach (RestrictionItem restriction in PreconditionRequest.Instance.Restrictions)
            {
                restrictions.Add(restriction);
            }

            // An empty property name signals that all properties may have changed, so bound views
            // reread every value.
            this.OnPropertyChanged("");
            this.OnCollectionChanged();
        }
    }


}
