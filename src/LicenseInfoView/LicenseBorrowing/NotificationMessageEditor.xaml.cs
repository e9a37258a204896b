/*
 * Dialog for editing the license-borrowing guard message: it opens showing the given text, and the
 * caller reads LicenseBorrowingGuardMessage after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;

namespace torneTec.SessionManagerGUI.LicenseInfoView.LicenseBorrowing
{
    public partial class NotificationMessageEditor : Window
    {
        public NotificationMessageEditor(string message)
        {
            InitializeComponent();
            textBoxLicenseBorrowingGuardMessage.Text = message;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window shown with ShowDialog also closes it; Cancel closes
            // without setting it, so ShowDialog returns false.
            DialogResult = true;
        }

        internal string LicenseBorrowingGuardMessage
        {
            get
            {
                return textBoxLicenseBorrowingGuardMessage.Text;
            }
        }
    }

    
}
