/*
 * Code-behind for the MATLAB installations panel. It binds to the shared view model from the
 * application state and forwards most user input to it. The Add/Remove button is handled here by
 * calling into the selected MatlabInstallationInfo. Update, from IUpdateView, refreshes the view
 * model, then selects the first list entry and re-applies the list's sort order. Failures in hook
 * changes are caught here, shown as warnings and logged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using torneTec.SessionManager;
using torneTec.SessionManagerGUI.MatlabInstallationsVM;
using torneTec.SessionManagerGUI.Properties;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerGUI.Validator;

namespace torneTec.SessionManagerGUI.MatlabInstallationsView
{
    public partial class MatlabInstallationsView : UserControl, IUpdateView
    {
        private MatlabInstallationsViewModel viewModel;

        public MatlabInstallationsView()
        {
            // The view model is a single instance held by the main window's view model, so every
            // instance of this view shares the same state.
            viewModel = ApplicationState.Instance.MainWindowViewModel.MatlabInstallationsVM;
            InitializeComponent();
            this.DataContext = viewModel;
        }

        #region user action handling

        /// <summary>
        /// Persists the MRU path list held by the view model when the hosting window is closing;
        /// the close is never cancelled here.
        /// </summary>
        internal void IsClosing(object sender, CancelEventArgs e)
        {
            viewModel.SaveMRUToSettings();
        }

        private void HandleUserRequestToDeleteMatlabIntegrationEntry()
        {
            MatlabInstallationInfo mlInfo = listBoxMatlabInstallations.SelectedItem as MatlabInstallationInfo;
            viewModel.HandleUserRequestToDeleteMatlabIntegrationEntry(mlInfo);
        }

        /// <summary>
        /// Decides between removal and addition from the hook state at click time, not from the
        /// button label.
        /// </summary>
        private void buttonMatlabIntegration_Click(object sender, RoutedEventArgs e)
        {
            MatlabInstallationInfo mlInfo = listBoxMatlabInstallations.SelectedItem as MatlabInstallationInfo;
            // Null when nothing is selected or the selection is not an installation entry; the
            // problem is logged and no message box is shown.
            if (mlInfo == null)
            {
                MessageHandler.Instance.WriteToLog("Internal: Selected Matlab Installation could not be identified.", true);
                return;
            }

            if (mlInfo.IsDsMatlabHookInstalled)
            {
                if (mlInfo.CanRemoveDsMatlabHook)
                {
                    // UninstallDSMatlabHook catches its own exceptions, so the associated sets are
                    // cleared even if the removal failed.
                    UninstallDSMatlabHook(mlInfo);
                    ClearAssociatedTornetecProducts(mlInfo);
                }
                else
                {
                    MessageHandler.Instance.WriteToLogAndDisplay(
                            Properties.Resources.Msg_CannotRemoveDsMatlabHook,
                            Properties.Resources.IM_CaptionInstallationManager,
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning,
                            false);

                }
            }
            else
            {
                if (mlInfo.CanAddDsMatlabHook)
                {
                    InstallDSMatlabHook(mlInfo);
                }
                else
                {
                    MessageHandler.Instance.WriteToLogAndDisplay(
                            Properties.Resources.Msg_CannotAddDsMatlabHook,
                            Properties.Resources.IM_CaptionInstallationManager,
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning,
                            false);
                }
            }
        }

        /// <summary>
        /// Clears the integrated flag of each installation set tied to this MATLAB root and saves
        /// it, then reinitializes the preferred MATLAB. An exception from one set skips the
        /// remaining ones and is logged, but the reinitialization still runs.
        /// </summary>
        private void ClearAssociatedTornetecProducts(MatlabInstallationInfo mlInfo)
        {
            IList<string> sets = ApplicationState.Instance.MatlabIntegrationManager.GetAssociatedInstallationsSets(mlInfo.MatlabRootDirectory);
            try
            {
                foreach (string s in sets)
                {
                    ApplicationState.Instance.MatlabIntegrationManager.ClearIntegratedAndSave(s, mlInfo.MatlabRootDirectory);
                }
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Failed when clearing associated torneTec products for matlab installation: " + mlInfo.MatlabRootDirectory, ex, true);
            }
            ApplicationState.Instance.MatlabIntegrationManager.ReInitializePreferredMatlab();
        }

        /// <summary>
        /// Wraps the add so that a failure shows the same warning as a refused add and is logged
        /// with the exception, instead of escaping the click handler.
        /// </summary>
        private void InstallDSMatlabHook(MatlabInstallationInfo mlInfo)
        {
            try
            {
                mlInfo.AddDsMatlabHook();
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteToLogAndDisplay(
                        Properties.Resources.Msg_CannotAddDsMatlabHook,
                        Properties.Resources.IM_CaptionInstallationManager,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning,
                        false);

                MessageHandler.Instance.WriteExceptionToLog("Adding MATLAB hook failed.", ex, true);
            }
        }

        /// <summary>
        /// Counterpart of InstallDSMatlabHook for removal; errors are shown and logged, not
        /// rethrown.
        /// </summary>
        private void UninstallDSMatlabHook(MatlabInstallationInfo mlInfo)
        {
            try
            {
                mlInfo.RemoveDsMatlabHook();
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteToLogAndDisplay(
                        Properties.Resources.Msg_CannotRemoveDsMatlabHook,
                        Properties.Resources.IM_CaptionInstallationManager,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning,
                        false);

                MessageHandler.Instance.WriteExceptionToLog("Removing MATLAB hook failed.", ex, true);
            }
        }

        private void buttonRemoveIntegration_Click(object sender, RoutedEventArgs e)
        {
            HandleUserRequestToDeleteMatlabIntegrationEntry();
        }

        private void listBoxMatlabInstallations_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                HandleUserRequestToDeleteMatlabIntegrationEntry();
            }
        }

        private void comboBox_MatlabPath_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Uses the view model's current path rather than reading the combo box text
                // directly.
                viewModel.AddMatlabInstallationByPath(viewModel.CurrentMatlabPath);
            }
        }

        private void buttonAddMatlabIntegration_Click(object sender, RoutedEventArgs e)
        {
            // The WinForms folder dialog starts at My Computer when no path is set. Otherwise it
            // opens on the current path. Cancelling adds nothing.
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.ShowNewFolderButton = true;
            dialog.Description = "Select the Matlab Installation root directory, to integrate torneTec Software in a Matlab Installation:";
            if (string.IsNullOrEmpty(viewModel.CurrentMatlabPath))
            {
                dialog.RootFolder = Environment.SpecialFolder.MyComputer;
            }
            else
            {
                dialog.SelectedPath = viewModel.CurrentMatlabPath;
            }

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                viewModel.AddCustomMatlabInstallationByPath(dialog.SelectedPath);
            }
        }

        #endregion

        #region IUpdateView Members

        /// <summary>
        /// Order matters: the view model refreshes the list contents before the first item is
        /// selected and the sorting is applied.
        /// </summary>
        public void Update()
        {
            viewModel.Update();
            SelectFirstElement();
            SetSortingOrderOfListboxes();
        }

        #endregion

        /// <summary>
        /// Clearing the selection first leaves nothing selected when the list is empty. The return
        /// value is always true.
        /// </summary>
        bool SelectFirstElement()
        {
            listBoxMatlabInstallations.SelectedItem = null;
            if (listBoxMatlabInstallations.Items.Count > 0)
            {
                listBoxMatlabInstallations.SelectedItem = listBoxMatlabInstallations.Items[0];
                listBoxMatlabInstallations.ScrollIntoView(listBoxMatlabInstallations.Items[0]);
            }
            return true;
        }

        /// <summary>
        /// Clearing first keeps repeated Update calls from stacking duplicate sort keys. Entries
        /// are ordered by Release, then by MatlabVersion, BitVersion and root directory, all
        /// compared as strings.
        /// </summary>
        private void SetSortingOrderOfListboxes()
        {
            // Setup sorting parameters for listbox
            listBoxMatlabInstallations.Items.SortDescriptions.Clear();
            listBoxMatlabInstallations.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Release", System.ComponentModel.ListSortDirection.Ascending));
            listBoxMatlabInstallations.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("MatlabVersion", System.ComponentModel.ListSortDirection.Ascending));
            listBoxMatlabInstallations.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("BitVersion", System.ComponentModel.ListSortDirection.Ascending));
            listBoxMatlabInstallations.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("MatlabRootDirectory", System.ComponentModel.ListSortDirection.Ascending));
        }

        private void comboBox_MatlabPath_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // clear problems found in previous 
            viewModel.ClearCurrentMatlabPathValidationStatusMessage();

            // Acts only when exactly one item was selected; a cleared selection just removes the
            // old validation message.
            if (e.AddedItems.Count == 1)
            {
                string selectedMatlabPath = e.AddedItems[0] as string;
                viewModel.CustomMatlabPathChanged(selectedMatlabPath);
            }
        }

        private void listBoxMatlabInstallation_DoubleClick(object sender, RoutedEventArgs e)
        {
            // The handler is expected on list items; any other sender is ignored.
            ListBoxItem item = sender as ListBoxItem;
            if (item == null)
            {
                // could be the header, that was clicked
                return;
            }

            MatlabInstallationInfo mlInfo = item.Content as MatlabInstallationInfo;
            if (mlInfo == null)
            {
                return;
            }

            viewModel.ExploreMlRoot(mlInfo);
        }

        private void menuItemClearMlMru_Click(object sender, RoutedEventArgs e)
        {
            viewModel.ClearMlMru();
        }
    }
}
