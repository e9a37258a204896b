/*
 * Hosts the session manager panel. The constructor takes the installations view model from shared
 * application state, binds it, and passes it with the child controls, this view and a custom view
 * manager to the singleton controller. Update forwards refreshes to the controller, a close
 * handler can veto closing, and user annotations load on Loaded and save on Unloaded.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using torneTec.SessionManagerGUI.InstallationsVM;
using torneTec.SessionManagerGUI.SessionManagerView.ConnectToTornetec;
using torneTec.SessionManagerGUI.SessionManagerView.ConnectToMatlab;
using torneTec.SessionManagerGUI.SessionManagerView.Extensions;
using torneTec.SessionManagerGUI.SessionManagerView.InstallationSets;

namespace torneTec.SessionManagerGUI.SessionManagerView {
    /// <summary>
    /// Interaction logic for SessionManagerView.xaml.
    /// </summary>
    public partial class SessionManagerView : UserControl, IUpdateView {
        private InstallationsViewModel ViewModel { get; set; }
        private bool initializeComponentPerformed = false;
        private CustomViewManager customViewManager = new CustomViewManager();
        public SessionManagerView() {
            ViewModel = ApplicationState.Instance.MainWindowViewModel.InstallationsVM;
            this.InitializeComponent();
            this.DataContext = ViewModel;
            // Set only after InitializeComponent and DataContext; until then Update does nothing.
            this.initializeComponentPerformed = true;
            // Runs after the flag is set, so any Update calls made during controller setup reach
            // the controller.
            SessionManagerViewController.Instance.Initialize(this.ViewModel, this.userControl_ProductView, this.userControl_ConnectToTorneTec, this.userControl_LicenseFilesView, this.userControl_InstallationSetsView, this.userControl_Extensions, this.userControl_ConnectToMatlab, this, this.customViewManager);
        }
        public void Update() {
            // Prevent update to old InstallationsView
            if (this.initializeComponentPerformed) {
                SessionManagerViewController.Instance.TriggerInstallationSetViewUpdate();
            }
        }

        internal void IsClosing(object sender, CancelEventArgs e) {
            if (!ViewModel.CanCloseWindow) {
                // Cancel is only ever set to true, never reset, so a cancellation by another
                // handler stays in effect.
                e.Cancel = true;
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e) {
            ViewModel.SaveUserAnnotations();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e) {
            ViewModel.LoadUserAnnotations();
        }
    }

}
