/*
 * A support wizard view that collects support information on a worker thread, shows it as a tree
 * and saves it to a zip file the user chooses. While a collection runs, isCollecting is true. Both
 * buttons are disabled, IsClosing cancels closing the main window, and Update keeps Save disabled.
 * The finally block clears the flag and recomputes the Save state. ShowProgramFaultInfo only
 * stores the fault log path, and the next collection passes it to the view model. All work goes
 * through the SupportWizardVM of the application state's main window view model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using torneTec.SessionManagerGUI.Properties;
using torneTec.SessionManagerGUI.SupportWizardVM;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerGUI.Utils;
using torneTec.SupportManager.Interfaces;

namespace torneTec.SessionManagerGUI.SupportWizardGUI
{
    /// <summary>
    /// Diagnostics: collects the support information, shows it as a tree and saves it as a zip file.
    /// </summary>
    public partial class SupportWizardView : UserControl, IUpdateView
    {
        #region Fields

        /// <summary>
        /// Null until a collection succeeds. A failed collection throws before the assignment, so
        /// any earlier result is kept and can still be saved.
        /// </summary>
        private IList<ISupportInformationGroup> information;

        /// <summary>
        /// Null or empty means there is no fault log. The value is read when Collect is clicked,
        /// not when it is set.
        /// </summary>
        private string programFaultPath;

        /// <summary>
        /// True only from the start of buttonCollect_Click until its finally block.
        /// </summary>
        private bool isCollecting;

        #endregion

        #region Constructor

        public SupportWizardView()
        {
            InitializeComponent();

            // Groups and installation sets share the same groupTemplate. FindResource throws if a
            // key is missing, so each key must exist in the control's resources.
            this.treeViewSupportInformation.ItemTemplateSelector = new SupportInformationDataTemplateSelector()
            {
                GeneralInformationTemplate = (DataTemplate)this.FindResource("groupTemplate"),
                InstallationSetTemplate = (DataTemplate)this.FindResource("groupTemplate"),
                CategoryTemplate = (DataTemplate)this.FindResource("categoryTemplate"),
                InformationTemplate = (DataTemplate)this.FindResource("informationTemplate")
            };
            this.treeViewSupportInformation.ItemContainerStyleSelector = new SupportInformationStyleSelector()
            {
                GroupStyle = (Style)this.FindResource("groupStyle"),
                CategoryStyle = (Style)this.FindResource("categoryStyle"),
                InformationStyle = (Style)this.FindResource("informationStyle")
            };
            // The default description. ShowProgramFaultInfo replaces it with the fault text.
            this.textBlockDescription.Text = Properties.Resources.SupView_Info_DescribeActions;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Read anew on every access, so the view always uses the view model the main window
        /// currently holds.
        /// </summary>
        private static SupportWizardViewModel ViewModel
        {
            get { return ApplicationState.Instance.MainWindowViewModel.SupportWizardVM; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Shows that the program is started to report a program fault; the fault log is added to the information.
        /// </summary>
        /// <param name="faultLogDir">The fault log file or folder, or empty.</param>
        /// <param name="fromRunningInstance"><c>true</c> if a second instance handed the request on.</param>
        public void ShowProgramFaultInfo(string faultLogDir, bool fromRunningInstance)
        {
            this.programFaultPath = faultLogDir;
            // An empty or null path gives the generic text. Any other path is put into the fault
            // text's format placeholder.
            this.textBlockDescription.Text = string.IsNullOrEmpty(faultLogDir)
                ? Properties.Resources.SupView_Info_GenericProgramFault
                : string.Format(Properties.Resources.SupView_Info_ProgramFault, faultLogDir);
            // Passing false makes this line not important, so MessageHandler writes it only when
            // verbose or action tracing is on.
            MessageHandler.Instance.WriteToLog("Program fault information shown" + (fromRunningInstance ? " on request of another instance: '" : ": '") + faultLogDir + "'.", false);
        }

        /// <summary>
        /// Refuses to close the main window while the information is being collected.
        /// </summary>
        public void IsClosing(Window mainWindow, CancelEventArgs e)
        {
            // Setting Cancel keeps the main window open. The user is told why, and can close it
            // once the collection ends.
            if (this.isCollecting)
            {
                e.Cancel = true;
                MessageHandler.Instance.WriteToLogAndDisplay(Properties.Resources.SupView_CloseApplication, Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        public void Update()
        {
            // Save needs collected information and no collection in progress. For example, it is
            // disabled during a second collection even when earlier information exists.
            this.buttonSave.IsEnabled = this.information != null && !this.isCollecting;
        }

        private async void buttonCollect_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set before the await, so IsClosing and Update see it for the whole run.
            this.isCollecting = true;
            this.buttonCollect.IsEnabled = false;
            this.buttonSave.IsEnabled = false;
            this.textBlockStatus.Text = Properties.Resources.SupView_CollectingInformation;

            try
            {
                // The path is copied first so the worker uses the value from click time, even if
                // ShowProgramFaultInfo changes the field while it runs.
                string faultPath = this.programFaultPath;
                // The collection runs on a thread-pool thread. The await resumes on the UI thread,
                // where the tree and the status text can be set.
                this.information = await Task.Run(() => ViewModel.CollectSupportInformation(faultPath));
                this.treeViewSupportInformation.ItemsSource = this.information;
                this.textBlockStatus.Text = Properties.Resources.SupView_InformationCollected;
            }
            catch (Exception ex)
            {
                // The handler is async void, so an exception must be caught here or it would reach
                // the dispatcher. The log entry is marked important.
                MessageHandler.Instance.WriteExceptionToLog("Collecting the support information failed.", ex, true);
                this.textBlockStatus.Text = Properties.Resources.SupView_InformationCollectionError;
            }
            finally
            {
                this.isCollecting = false;
                this.buttonCollect.IsEnabled = true;
                // Runs after isCollecting is cleared, so Save becomes enabled exactly when
                // information exists.
                this.Update();
            }
        }

        private void buttonSave_Click(object sender, RoutedEventArgs e)
        {
            // Normally unreachable because Save is disabled without information. The check keeps a
            // null list from reaching the view model.
            if (this.information == null)
            {
                MessageHandler.Instance.WriteToLogAndDisplay(Properties.Resources.SupView_NoInformationProvided, Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = Properties.Resources.SupView_ZipFilesFilter;
            // The proposed name is SupportInformation_ followed by the local time in
            // yyyy-MM-dd_HH-mm-ss format and .zip.
            dialog.FileName = "SupportInformation_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".zip";
            dialog.InitialDirectory = MruPathAccessor.GetLastDirectory(Settings.Default.LastSupportInfoPath);

            bool? result = dialog.ShowDialog();
            // Settings are saved after every dialog, whether or not a file was chosen.
            // StoreLastDirectory gets the result and decides which directory to keep.
            Settings.Default.LastSupportInfoPath = MruPathAccessor.StoreLastDirectory(result, Settings.Default.LastSupportInfoPath, dialog.FileName);
            Settings.Default.Save();

            // result is a bool?, so a cancelled or closed dialog, false or null, saves nothing.
            if (result == true)
            {
                try
                {
                    // If saving fails, the status text keeps its previous value. The exception is
                    // logged and an error box names the file.
                    ViewModel.SaveSupportInformation(this.information, dialog.FileName);
                    this.textBlockStatus.Text = string.Format(Properties.Resources.SupView_LastSavedInformation, dialog.FileName);
                }
                catch (Exception ex)
                {
                    MessageHandler.Instance.WriteExceptionToLog("Saving the support information failed.", ex, true);
                    MessageHandler.Instance.WriteToLogAndDisplay(string.Format(Properties.Resources.Msg_SupportFileSavingFailed, dialog.FileName), Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        #endregion
    }
}
