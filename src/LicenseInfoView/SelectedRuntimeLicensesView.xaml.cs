using System.Collections.Generic;
using System.Windows;

namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    /// <summary>
    /// Interaction logic for SelectedRuntimeLicensesView.xaml
    /// </summary>
    public partial class SelectedRuntimeLicensesView : Window
    {
        List<RuntimeLicenseViewModel> selectedRuntimeLicenses;
        public SelectedRuntimeLicensesView(List<RuntimeLicenseViewModel> selectedRuntimeLicenses)
        {
            // The list is stored before InitializeComponent runs, so it is already set while the
            // XAML is loaded.
            this.SelectedRuntimeLicenses = selectedRuntimeLicenses;
            this.InitializeComponent();
        }

        /// <remarks>
        /// This property is there to allow the getting of the selected license from outside this xaml.cs.
        /// </remarks>
        public List<RuntimeLicenseViewModel> SelectedRuntimeLicenses
        {
            get { return selectedRuntimeLicenses; }
            private set { selectedRuntimeLicenses = value; }
        }

        void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            // In WPF, setting DialogResult closes a window opened with ShowDialog and makes
            // ShowDialog return true.
            this.DialogResult = true;
        }
    }
}
