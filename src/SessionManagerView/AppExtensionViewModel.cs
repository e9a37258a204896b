/*
 * Wraps each app extension of one installation set for display, exposing its display name, version
 * text and description. All instances live in one static table shared by every user of the class,
 * and ReInit or Clear replace or empty its contents.
 */
using System.Collections.ObjectModel;
using torneTec.SessionManagerInterfaces;

namespace torneTec.SessionManagerGUI.SessionManagerView
{
    public class AppExtensionViewModel
    {
        private IAppExtension appExtension = null;

        private static ObservableCollection<AppExtensionViewModel> table = new ObservableCollection<AppExtensionViewModel>();
        /// <summary>
        /// Private, so instances are created only by ReInit.
        /// </summary>
        private AppExtensionViewModel(IAppExtension appExtension)
        {
            this.appExtension = appExtension;
        }

        public static ObservableCollection<AppExtensionViewModel> Table
        {
            get
            {
                return table;
            }
        }

        /// <summary>
        /// Replaces the shared table's contents with one wrapper per extension of the given set, in
        /// the set's order. Clearing first keeps entries from an earlier set out.
        /// </summary>
        public static void ReInit(InstallationSetInfo instSet)
        {
            table.Clear();
            foreach (IAppExtension appEx in instSet.InstallationSet.AppExtensions)
            {
                table.Add(new AppExtensionViewModel(appEx));
            }
        }

        public static void Clear()
        {
            table.Clear();
        }

        public static bool IsEmpty
        {
            get { return table.Count == 0; }
        }

        // Properties

        public string DisplayName
        {
            get { return appExtension.DisplayName; }
        }

        public string Version
        {
            get { return appExtension.Version.ToString(); }
        }

        public string Description
        {
            get { return appExtension.Description; }
        }
    }
}
