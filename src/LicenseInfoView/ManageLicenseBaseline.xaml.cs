/*
 * Dialog for pruning license configuration backups, working on the collection passed in by the
 * caller. Confirmed deletions remove the selected items from that collection right away and add
 * them to ToBeDeleted, which the caller reads afterwards. The grid's editor hook blocks the
 * selection checkbox on backups whose CanUserDelete is false, so those cannot be marked.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Grid;
using torneTec.SessionManagerGUI.Properties;
using torneTec.SessionManagerGUI.Utils;
using torneTec.SessionManagerGUI.UserMessages;
namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    public partial class ManageLicenseBaseline : Window
    {

        public ManageLicenseBaseline(ObservableCollection<LicenseBackupItem> licenseBackups)
        {

            // These are plain properties with no change notification, so they are set before
            // InitializeComponent; any XAML binding to them then finds a value already there.
            ToBeDeleted = new List<LicenseBackupItem>();
            LicenseBackups = licenseBackups;
            InitializeComponent();

        }
        private List<LicenseBackupItem> toBeDeleted;

        /// <summary>
        /// Grows across repeated deletions in one dialog session; each confirmed item is appended
        /// once, in the order it was removed.
        /// </summary>
        public List<LicenseBackupItem> ToBeDeleted
        {
            get { return toBeDeleted; }
            set { toBeDeleted = value; }
        }

        
        private ObservableCollection<LicenseBackupItem> licenseBackups;

        public ObservableCollection<LicenseBackupItem> LicenseBackups
        {
            get { return licenseBackups; }
            private set { licenseBackups = value; }
        }

        private void buttonManageLicOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void tableViewLicenseConfigBackup_CellValueChanging(object sender, CellValueChangedEventArgs e)
        {

        }

        /// <summary>
        /// Selected items are gathered into a local list first, because removing from
        /// LicenseBackups while enumerating it would throw. The local list shadows the field, which
        /// is reached through this.toBeDeleted. The confirmation appears even when nothing is
        /// selected; pressing OK then changes nothing.
        /// </summary>
        private void buttonDeleteSelected_Click(object sender, RoutedEventArgs e)
        {
            List<LicenseBackupItem> toBeDeleted = new List<LicenseBackupItem>();
            LicenseBackupItem helper;
            foreach (var i in LicenseBackups)
            {
                helper = i;
                if(helper.IsSelected)
                {
                    toBeDeleted.Add(helper);
                }
            }
            
            MessageBoxResult continueDeletion = MessageHandler.Instance.WriteToLogAndDisplay(
                            "Deletion of license configuration backups cannot be undone. Confirm to proceed by pressing OK or Cancel to abort.",
                            Properties.Resources.IM_CaptionInstallationManager,
                            MessageBoxButton.OKCancel,
                            MessageBoxImage.Exclamation, false);
            if (continueDeletion == MessageBoxResult.OK)
            {
                foreach (var i in toBeDeleted)
                {
                    helper = i;
                    // Rechecked after the prompt; the items were already selected when gathered,
                    // so this matters only if IsSelected changed in between.
                    if (helper.IsSelected == true)
                    {
                        LicenseBackups.Remove(i);
                        this.toBeDeleted.Add(i);
                    }
                }
            }
        }

        /// <summary>
        /// Returns early when the sender, current column or row item is missing.
        /// </summary>
        private void tableViewLicenseConfigBackup_ShowingEditor(object sender, ShowingEditorEventArgs e)
        {
            TableView view = sender as TableView;
            if (view == null) { return; }
            ColumnBase column = view.DataControl.CurrentColumn;
            if (column == null) { return; }
            RowData row = view.FocusedRowData;
            LicenseBackupItem bli = row.Row as LicenseBackupItem;
            if (bli == null) { return; }
            // The editor is hidden for every column; only the IsSelected column is then cancelled,
            // and only for backups that may not be deleted.
            view.HideEditor();
            if (column.FieldName == "IsSelected")
            {
                if (bli.CanUserDelete == false)
                {
                    e.Cancel = true;
                }
            }
        }

        private void buttonManageLicCancel_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
