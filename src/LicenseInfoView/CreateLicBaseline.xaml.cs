/*
 * Dialog that asks for a baseline annotation; OK sets DialogResult to true so a modal caller knows
 * to read Annotation.
 */
using System.Windows;
using System.Windows.Controls;

namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    /// <summary>
    /// Interaction logic for CreateLicBaseline.xaml
    /// </summary>
    public partial class CreateLicBaseline : Window
    {
        public CreateLicBaseline()
        {
            // Starts as an empty string rather than null, before InitializeComponent runs.
            this.Annotation = string.Empty;
            InitializeComponent();
        }

        #region Public mmbr
        public string Annotation
        {
            set;
            get;
        }
        #endregion

        #region Event handler
        private void buttonCreateBaselineOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
        #endregion
    }
}
