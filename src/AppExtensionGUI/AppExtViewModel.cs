using torneTec.SessionManagerInterfaces;
using System.Collections.ObjectModel;

namespace torneTec.SessionManagerGUI.AppExtensionGUI
{
    public class AppExtViewModel
    {
        private ISessionManager sessionManager;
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
                appExtensions.Clear();
                foreach (var item in sessionManager.InstallationSets)
                {
                    foreach (var item2 in item.AppExtensions)
                    {
                        var ex = new AppExtItem(item2);
                        appExtensions.Add(ex);
                    }
                }
            }
        }
    }
}
