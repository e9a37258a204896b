/*
 * Dialog in which the user picks which license IDs and installation sets to renew and add licenses
 * for, and how those licenses are added; after OK the caller reads the choice through the internal
 * getters at the end of the class. License IDs come either from the local keystore when the window
 * loads or from a runtime license file the user opens, and both paths feed AddToDongleTable, which
 * skips IDs already listed. Installation sets are copied from the session manager on load. The
 * initialized flag, set only at the end of the constructor, keeps the radio-button layout methods
 * idle until the controls exist.
 */
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerGUI.Utils;
using torneTec.SessionManagerInterfaces;
using DevExpress.Xpf.Grid;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    /// <summary>
    /// Interaction logic for ConfigurePromoteAndAddLicenses.xaml
    /// </summary>
    public partial class ConfigurePromoteAndAddLicenses : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// useKeyStore decides the caption text here, whether the license file picker is shown on
        /// load, and what GetLicenseFiles returns.
        /// </summary>
        public ConfigurePromoteAndAddLicenses(torneTec.SessionManagerInterfaces.ISessionManager sessionManager,bool useKeyStore)
        {
            this.useKeyStore = useKeyStore;
            this.sessionManager = sessionManager;
            //init the license file path
            LicenseFile = "<open a runtime license file>";
            // Both tables are created before InitializeComponent so they already exist when the
            // XAML is loaded; they are only filled later, in the Loaded handler or after a file is
            // opened.
            DongleTable = new ObservableCollection<PromoteAndAddDongles>();
            InstallationSetTable = new ObservableCollection<PromoteAndAddInstallationSet>();

            InitializeComponent();

            //add create baseline label
            richTextBoxLicenseBaselineCaption.Document.Blocks.Clear();
            // The rich text box's existing blocks were cleared above so this caption is its only
            // paragraph; its text names the keystore or file mode.
            Paragraph caption;
            if (useKeyStore)
                 caption = new System.Windows.Documents.Paragraph(new System.Windows.Documents.Italic(new System.Windows.Documents.Run("Renew and add licenses by keystore.")));
            else
                caption = new System.Windows.Documents.Paragraph(new System.Windows.Documents.Italic(new System.Windows.Documents.Run("Renew and add licenses by file.")));
            // The trailing line break leaves an empty line below the caption text inside the
            // shaded paragraph.
            caption.Inlines.Add(new System.Windows.Documents.LineBreak());
            caption.Background = SystemColors.InfoBrush;
            caption.FontFamily = new FontFamily("Segoe UI");
            caption.Padding = new System.Windows.Thickness(0.0);

            richTextBoxLicenseBaselineCaption.Document.Blocks.Add(caption);

            // Set last, after InitializeComponent, so the layout methods and the custom Checked
            // handlers do nothing for radio buttons checked while the XAML is still being built.
            initialized = true;
        }
        
        /// <summary>
        /// Runs after construction, when every control exists; it fills the installation set table,
        /// and in keystore mode hides the file picker and loads license IDs from all local runtime
        /// license files.
        /// </summary>
        private void windowConfigurePromoteAndAddLicenses_Loaded(object sender, RoutedEventArgs e)
        {
            foreach(IInstallationSet set in sessionManager.InstallationSets)
                InstallationSetTable.Add(new PromoteAndAddInstallationSet(set));

            if (useKeyStore)
            {
                gridLicenseFile.Visibility = System.Windows.Visibility.Hidden;
                List<string> keyStoreContent = KeyDiskViewModel.GetLocalRuntimeLicenseFilePaths();
                List<string> licenseIDs;

                // If reading the keystore files fails, the table simply stays empty; no message is
                // shown here, unlike the file path in AddContainedLicenseIDs.
                if (RuntimeLicenseViewModel.GetContainedLicenseIDs(keyStoreContent, out licenseIDs))
                    AddToDongleTable(licenseIDs);
            }

            // Both "All" layouts are applied whichever radio buttons are checked; because the
            // dongle call runs second, the license ID tab is the one selected when the window
            // opens.
            InitUIForInstallationSetAll();
            InitUIForDongleAll();
        }
        
        #region Properties
        /// <summary>
        /// Guard for the layout methods and custom Checked handlers; false until the constructor
        /// finishes.
        /// </summary>
        private bool initialized = false;
        private string licenseFile = string.Empty;

        public ObservableCollection<PromoteAndAddDongles> DongleTable {
            get { return dongleTable; }
            private set
            {
                dongleTable = value;
            }
        }
        private ObservableCollection<PromoteAndAddDongles> dongleTable;

        public ObservableCollection<PromoteAndAddInstallationSet> InstallationSetTable
        {
            get { return installationSetTable; }
            private set
            {
                installationSetTable = value;
            }
        }
        private ObservableCollection<PromoteAndAddInstallationSet> installationSetTable;
        private ISessionManager sessionManager;
        #endregion
        #region Event handler

        private bool useKeyStore;

        /// <summary>
        /// Setting DialogResult closes a window shown with ShowDialog and makes that call return
        /// true; the caller then reads the selection.
        /// </summary>
        private void buttonPromoteAndAddOk_Click(object sender, RoutedEventArgs e)
        {
            //Return user selection
            DialogResult = true;
        }

        private void radioButtonInstallationSetAll_Checked(object sender, RoutedEventArgs e)
        {
            InitUIForInstallationSetAll();
        }
        /// <summary>
        /// All mode hides the per-row selection column, since every installation set is taken, then
        /// fits the column widths to their content.
        /// </summary>
        private void InitUIForInstallationSetAll()
        {
            if (initialized)
            {
                this.gridColumnIsSelectedInstallationSet.Visible = false;
                this.tabControlConfig.SelectedItem = tabItemInstallationSet;
                this.tableViewInstallationSets.BestFitColumns();
            }
        }

        /// <summary>
        /// Custom mode shows the selection column so rows can be ticked;
        /// GetSelectedInstallationSets then takes only the ticked rows.
        /// </summary>
        private void radioButtonInstallationSetCustom_Checked(object sender, RoutedEventArgs e)
        {
            if (initialized)
            {
                this.gridColumnIsSelectedInstallationSet.Visible = true;
                this.tabControlConfig.SelectedItem = tabItemInstallationSet;
                this.tableViewInstallationSets.BestFitColumns();
            }
        }

        private void radioButtonDongleAll_Checked(object sender, RoutedEventArgs e)
        {
            InitUIForDongleAll();
        }

        private void InitUIForDongleAll()
        {
            if (initialized)
            {
                this.gridColumnIsSelectedLicenseID.Visible = false;
                this.tabControlConfig.SelectedItem = tabItemLicenseID;
                this.tableViewLicenseID.BestFitColumns();
            }
        }

        private void radioButtonDongleCustom_Checked(object sender, RoutedEventArgs e)
        {
            if (initialized)
            {
                this.gridColumnIsSelectedLicenseID.Visible = true;
                this.tabControlConfig.SelectedItem = tabItemLicenseID;
                this.tableViewLicenseID.BestFitColumns();
            }
        }

        /// <summary>
        /// The warning appears each time this option becomes checked; any answer other than OK
        /// switches back to the add-existing-licenses strategy.
        /// </summary>
        private void radioButtonForceAddAllLicenses_Checked(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageHandler.Instance.WriteToLogAndDisplay("Adding all licenses to an installation set usually is neither required nor recommended. See documentation for further details.\n\nConfirm to proceed by pressing OK or Cancel to abort.",
                torneTec.SessionManagerGUI.Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OKCancel, MessageBoxImage.Exclamation, false);
            if (result != MessageBoxResult.OK)
                this.radioButtonAddExistingLicenses.IsChecked = true;
        }
        
        /// <summary>
        /// PropertyChanged is raised only when the value really changes, so setting the same path
        /// again does not refresh the bound text.
        /// </summary>
        public string LicenseFile
        {
            get { return licenseFile; }
            set
            {
                if (value != licenseFile)
                {
                    licenseFile = value;
                    OnPropertyChanged("LicenseFile");
                }
            }
        }

        private void buttonLicenseFile_Click(object sender, RoutedEventArgs e)
        {
            // Configure open file dialog box
            OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            // The dialog opens in the last directory remembered in user settings.
            dlg.InitialDirectory = MruPathAccessor.GetLastDirectory(Properties.Settings.Default.LastAddLicensesForInstallation);
            dlg.Filter = torneTec.SessionManagerGUI.Properties.Resources.Lic_RuntimeLicenseFilesFilter;
            dlg.Multiselect = false;
            dlg.CheckFileExists = true;
            dlg.CheckPathExists = true;

            // Show open file dialog box
            bool? dialogOk = dlg.ShowDialog();

            // store last directory in settings  and analyze content
            Properties.Settings.Default.LastAddLicensesForInstallation = MruPathAccessor.StoreLastDirectory(dialogOk, Properties.Settings.Default.LastAddLicensesForInstallation, dlg.FileName);
            // StoreLastDirectory gets the dialog result along with the file name, and the settings
            // are saved right away, so the remembered directory persists even if this window is
            // later cancelled.
            Properties.Settings.Default.Save();

            // Process open file dialog box results 
            if (dialogOk == true)
            {
                LicenseFile = dlg.FileName;
                AddContainedLicenseIDs(dlg.FileName);
            }
        }

        /// <summary>
        /// Clearing first means opening a second file replaces the listed IDs instead of merging
        /// them; on a read failure the table is left empty and an error is logged and shown.
        /// </summary>
        private void AddContainedLicenseIDs(string filename)
        {
            DongleTable.Clear();

            List<string> licenseIDs;

            if (RuntimeLicenseViewModel.GetContainedLicenseIDs(filename, out licenseIDs))
                AddToDongleTable(licenseIDs);
            else
            {
                string message = String.Format("Failed reading license file: '{0}'. Please contact torneTec support.", filename);
                MessageHandler.Instance.WriteToLogAndDisplay(message, Properties.Resources.IM_CaptionInstallationManager,
                    MessageBoxButton.OK, MessageBoxImage.Error, true);
            }
        }

        /// <summary>
        /// Existing IDs are collected into a set first, then each incoming ID is appended only if
        /// unseen, which also drops duplicates within the input. Example: the table holds A and the
        /// input is A, B, B; only one B row is added.
        /// </summary>
        private void AddToDongleTable(List<string> licenseIDs)
        {
            HashSet<string> hashList = new HashSet<string>();

            foreach (PromoteAndAddDongles item in DongleTable)
            {
                if (!hashList.Contains(item.LicenseID))
                    hashList.Add(item.LicenseID);
            }

            foreach (string itemLic in licenseIDs)
            {
                if (!hashList.Contains(itemLic))
                {
                    DongleTable.Add(new PromoteAndAddDongles(itemLic));
                    hashList.Add(itemLic);
                }
            }
        }
        #endregion

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        /// <summary>
        /// Click also fires when the button is already checked, where Checked does not, so these
        /// handlers bring the matching tab forward on every click.
        /// </summary>
        private void radioButtonDongleAll_Click(object sender, RoutedEventArgs e)
        {
            this.tabControlConfig.SelectedItem = tabItemLicenseID;
        }

        private void radioButtonDongleCustom_Click(object sender, RoutedEventArgs e)
        {
            this.tabControlConfig.SelectedItem = tabItemLicenseID;
        }

        private void radioButtonInstallationSetAll_Click(object sender, RoutedEventArgs e)
        {
            this.tabControlConfig.SelectedItem = tabItemInstallationSet;
        }

        private void radioButtonInstallationSetCustom_Click(object sender, RoutedEventArgs e)
        {
            this.tabControlConfig.SelectedItem = tabItemInstallationSet;
        }

        #region public Ifc to get selected dongle and installation sets
        /// <summary>
        /// If neither dongle radio button is checked, the result is empty. In custom mode only rows
        /// whose IsSelected is true are returned, in table order.
        /// </summary>
        internal List<string> GetSelectedLicenses()
        {
            List<string> result = new List<string>();

            if (radioButtonDongleAll.IsChecked == true)
            {
                foreach (PromoteAndAddDongles itemLic in DongleTable)
                    result.Add(itemLic.LicenseID);
            }
            else if (radioButtonDongleCustom.IsChecked == true)
            {
                foreach (PromoteAndAddDongles itemLic in DongleTable)
                {
                    if (itemLic.IsSelected)
                        result.Add(itemLic.LicenseID);
                }
            }

            return result;
        }

        /// <summary>
        /// Same rules as GetSelectedLicenses, applied to the installation set table.
        /// </summary>
        internal List<torneTec.SessionManagerInterfaces.IInstallationSet> GetSelectedInstallationSets()
        {
            List<torneTec.SessionManagerInterfaces.IInstallationSet> result = new List<IInstallationSet>();

            if (radioButtonInstallationSetAll.IsChecked == true)
            {
                foreach (PromoteAndAddInstallationSet itemLic in InstallationSetTable)
                    result.Add(itemLic.InstallationSet);
            }
            else if (radioButtonInstallationSetCustom.IsChecked == true)
            {
                foreach (PromoteAndAddInstallationSet itemLic in InstallationSetTable)
                {
                    if (itemLic.IsSelected)
                        result.Add(itemLic.InstallationSet);
                }
            }

            return result;
        }

        /// <summary>
        /// In keystore mode the local runtime license file paths are read again at call time; in
        /// file mode the chosen file is returned only if it exists, so the list is empty while
        /// LicenseFile still holds the prompt text set in the constructor.
        /// </summary>
        internal List<string> GetLicenseFiles()
        {
            List<string> result = new List<string>();

            if (useKeyStore)
                   result = KeyDiskViewModel.GetLocalRuntimeLicenseFilePaths();
            else
            {
                if (File.Exists(LicenseFile))
                    result.Add(LicenseFile);
            }
            return result;
        }

        /// <summary>
        /// IsChecked is a nullable bool, so comparing with true treats an unset state as false.
        /// </summary>
        internal bool IsStrategyAddAccordingInstalledLicenses
        {
            get {
                return radioButtonAddExistingLicenses.IsChecked == true; }
        }

        internal bool IsStrategyForceAddAll
        {
            get { return radioButtonForceAddAllLicenses.IsChecked == true; }
        }
        #endregion

        private void radioButtonAddExistingLicenses_Checked(object sender, RoutedEventArgs e)
        {

        }
    }
}
