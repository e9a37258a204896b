/*
 * Wraps an installation set as a selectable row. IsSelected is freely settable, the wrapped set is
 * fixed at construction, and DisplayName and RootPath read straight through to it, so they follow
 * its current values.
 */
using torneTec.SessionManagerInterfaces;

namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    public class PromoteAndAddInstallationSet
    {
        public PromoteAndAddInstallationSet(IInstallationSet installationSet)
        { this.InstallationSet = installationSet; }

        public bool IsSelected
        {
            get;
            set;
        }

        public IInstallationSet InstallationSet
        {
            get;
            private set;
        }

        public string DisplayName
        {
            get
            {
                return InstallationSet.DisplayName;
            }
        }

        public string RootPath
        {
            get
            {
                return InstallationSet.RootDirectory;
            }
        }
    }
}
