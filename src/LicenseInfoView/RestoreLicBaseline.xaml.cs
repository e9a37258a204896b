/*
 * A dialog that lets the user pick one license configuration backup to restore. The constructor
 * copies the given backups into a private list and starts with an empty bound collection. On load,
 * and whenever the show-all checkbox toggles, FilterNewestBaselines refills that collection from
 * the list in reverse of the items' own sort order. On OK the combo box choice is stored in
 * SelectedBackup and the dialog returns true; with nothing chosen a message is shown and the
 * dialog stays open.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using torneTec.SessionManagerGUI.Utils;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerGUI.Properties;

namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    public partial class RestoreLicBaseline : Window
    {
        private ObservableCollection<LicenseBackupItem>     mLicenseBackups     = null;
        private LicenseBackupItem                           mSelectedBackup     = null;

        private List<LicenseBackupItem>                     source              = null;

        public RestoreLicBaseline(ObservableCollection<LicenseBackupItem> licenseBackups)
        {
            // The copy lets sorting here leave the caller's collection in its own order.
            source              = new List<LicenseBackupItem>(licenseBackups);
            // Stays empty until the Loaded handler fills it through FilterNewestBaselines.
            LicenseBackups      = new ObservableCollection<LicenseBackupItem>();

            InitializeComponent();
        }

        public ObservableCollection<LicenseBackupItem> LicenseBackups
        {
            get
            {
                return mLicenseBackups;
            }
            private set
            {
                mLicenseBackups = value;
            }
        }

        internal LicenseBackupItem SelectedBackup
        {
            get
            {
                return mSelectedBackup;
            }
            private set
            {
                mSelectedBackup = value;
            }
        }

        private void buttonRestoreLicOk_Click(object sender, RoutedEventArgs e)
        {
            SelectedBackup = comboBoxLicenseBaselineItems.SelectedItem as LicenseBackupItem;
            
            if (SelectedBackup != null)
            {
                this.DialogResult = true;
            }
            else
            {
                MessageHandler.Instance.WriteToLogAndDisplay("Select a license configuration backup first or press Cancel to abort.", Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Asterisk, false);
            }
        }

        private void windowRestoreLicenseBaseline_Loaded(object sender, RoutedEventArgs e)
        {
            FilterNewestBaselines();
        }

        private void FilterNewestBaselines()
        {
            // The current choice is captured before clearing and restored only if it is still
            // shown; for example, an older backup picked under show-all is dropped when the list
            // shrinks back to 25.
            object selectedItem = comboBoxLicenseBaselineItems.SelectedItem;

            LicenseBackups.Clear();
            // Sort followed by Reverse gives the descending order of the items' own comparison.
            source.Sort();
            source.Reverse();

            LicenseBackupItem            tmpBackup = null;
            
            if ( checkBoxRestoreLicShowAll.IsChecked == true )
            {
                foreach (LicenseBackupItem item in source)
                {
                    tmpBackup = item;
                    LicenseBackups.Add(tmpBackup);
                }
            }
            else
            {
                // Without show-all, only the first 25 items of that descending order are listed.
                int count = 0;
	            foreach (LicenseBackupItem item in source)
                {
                    tmpBackup = item;
                    if (count < 25)
                    {
                        LicenseBackups.Add(tmpBackup);
                        count++;
                    }
                    else
                    { 
                        break; 
                    }
                }
            }

            LicenseBackupItem oldItem = selectedItem as LicenseBackupItem;
            if (oldItem != null)
            {
                if (LicenseBackups.Contains(oldItem))
                {
                    comboBoxLicenseBaselineItems.SelectedItem = selectedItem;
                }
            }
        }

        private void checkBoxRestoreLicShowAll_Checked(object sender, RoutedEventArgs e)
        {
            FilterNewestBaselines();
        }

        private void checkBoxRestoreLicShowAll_Unchecked(object sender, RoutedEventArgs e)
        {
            FilterNewestBaselines();
        }
    }
}
