/*
 * Holds a flat observable list of AppExtItem wrappers, one for every app extension of every
 * installation set of the session manager; ReInit rebuilds that list in place.
 */
using torneTec.SessionManagerInterfaces;
using System.Collections.ObjectModel;

namespace torneTec.SessionManagerGUI.AppExtensionGUI
{
    public class AppExtViewModel
    {
        private ISessionManager sessionManager;
        /// <summary>
        /// Created once and never replaced, so anything bound to AppExtensions keeps seeing the
        /// same collection across ReInit calls.
        /// </summary>
        private ObservableCollection<AppExtItem> appExtensions = new ObservableCollection<AppExtItem>();
        public AppExtViewModel(ISessionManager sessionManager)
        {
            this.sessionManager = sessionManager;
        }

        public ObservableCollection<AppExtItem> AppExtensions
        {
            get
            {
                return appExtensions;
            }
        }

        internal void ReInit()
        {
            // remove all first
            if (sessionManager != null)
            {
                // Clear raises a reset notification and each Add raises its own; a null session
                // manager skips all of this and leaves the old items.
                appExtensions.Clear();
                foreach (var installationSet in sessionManager.InstallationSets)
                {
                    foreach (var appExtension in installationSet.AppExtensions)
                    {
                        var appExtItem = new AppExtItem(appExtension);
                        appExtensions.Add(appExtItem);
                    }
                }
            }
        }
    }
}
