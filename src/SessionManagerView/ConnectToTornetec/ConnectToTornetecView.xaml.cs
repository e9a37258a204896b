/*
 * Code-behind for a list of integration entries. It takes the installations view model from the
 * main window view model, sorts the list, and turns checkbox toggles into Integrate or
 * Disintegrate calls on the toggled item.
 */
using System.Windows.Controls;
using System.Windows;
using System;
using torneTec.SessionManagerGUI.InstallationsVM;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using torneTec.SessionManagerInterfaces;
using torneTec.SessionManager;
using torneTec.SessionManagerGUI.UserMessages;
using System.ComponentModel.Design;
using torneTec.Common.Matlab;
using torneTec.SessionManagerGUI.Validator;



namespace torneTec.SessionManagerGUI.SessionManagerView.ConnectToTornetec
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
    public partial class ConnectToTornetecView : UserControl
    {
        private InstallationsViewModel viewModel;

        public ConnectToTornetecView()
        {
            // Read from the application-wide main window view model before InitializeComponent, so
            // that view model must already exist when this control is created.
            viewModel = ApplicationState.Instance.MainWindowViewModel.InstallationsVM;
            
            InitializeComponent();
        }

        internal void SetSortDescriptions()
        {
            // Clearing first stops repeated calls from stacking sort keys; items sort by
            // DisplayName, and by RootDirectory when names are equal.
            listBox_TornetecIntegration.Items.SortDescriptions.Clear();
            listBox_TornetecIntegration.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("DisplayName", System.ComponentModel.ListSortDirection.Ascending));
            listBox_TornetecIntegration.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("RootDirectory", System.ComponentModel.ListSortDirection.Ascending));
        }
 
      
        private void checkBoxTlIntegration_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            if (null == cb)
            {
                return;
            }

            if (true == cb.IsChecked)
            {

                // The source of the checkbox's IsChecked binding identifies the item. Its index in
                // TornetecClassicInfos is used as the list selection before Integrate is called.
                TornetecClassicInfo dci = cb.GetBindingExpression(CheckBox.IsCheckedProperty).DataItem as TornetecClassicInfo;
                listBox_TornetecIntegration.SelectedIndex = viewModel.TornetecClassicInfos.IndexOf(dci);
                dci.Integrate();
            }
        }

        private void checkBoxTlIntegration_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            if (null == cb)
            {
                return;
            }

            // Re-checks the state so that only a truly unchecked box acts, then selects the item
            // in the same way and calls Disintegrate.
            if (false == cb.IsChecked)
            {
                TornetecClassicInfo dci = cb.GetBindingExpression(CheckBox.IsCheckedProperty).DataItem as TornetecClassicInfo;
                listBox_TornetecIntegration.SelectedIndex = viewModel.TornetecClassicInfos.IndexOf(dci);
                dci.Disintegrate();
            }
        }
    }
}
