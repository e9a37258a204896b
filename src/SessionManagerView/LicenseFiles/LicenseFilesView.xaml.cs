/*
 * Code-behind for a user control that lists license files. SetSortDescriptions orders the list by
 * each item's Path. A context-menu handler opens the folder of the selected license file in
 * Windows Explorer.
 */
using System.Windows;
using System.Windows.Controls;
using torneTec.SessionManagerGUI.UserMessages;

namespace torneTec.SessionManagerGUI.SessionManagerView.LicenseFiles
{
    /// <summary>
    /// Interaction logic for LicenseFilesView.xaml
    /// </summary>
    public partial class LicenseFilesView : UserControl
    {
        public LicenseFilesView()
        {
            this.InitializeComponent();            
        }

        internal void SetSortDescriptions()
        {
            // Clearing first means repeated calls leave exactly one Path sort entry instead of
            // stacking duplicates.
            this.listBox_Licenses.Items.SortDescriptions.Clear();
            this.listBox_Licenses.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Path", System.ComponentModel.ListSortDirection.Ascending));
        }

        private void menuItemContainingFolder_Click(object sender, RoutedEventArgs e)
        {
            LicenseFileInfo lic = this.listBox_Licenses.SelectedItem as LicenseFileInfo;
            if (lic == null)
            {
                return;
            }

            System.IO.FileInfo fi = new System.IO.FileInfo(lic.Path);
            // A missing file is only logged. Execution continues, because DirectoryName is taken
            // from the path string and does not need the file to exist.
            if (fi.Exists == false)
            {
                MessageHandler.Instance.WriteToLog("Internal: License file does not exist: '" + fi.FullName+"'.", true);
            }

            // The "/root," switch opens Explorer rooted at the file's directory. A failed launch
            // is only logged, not shown to the user.
            if (SystemService.StartExternalProcess("explorer.exe", "/root," + fi.DirectoryName, null) == false)
            {
                MessageHandler.Instance.WriteToLog("Internal: Launching explorer.exe failed.", true);
            }
        }

    }
}
