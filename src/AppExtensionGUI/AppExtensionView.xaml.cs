/*
 * Hosts the app extension list. The view model is built from the shared session manager before
 * InitializeComponent and filled once the controls exist. It is refilled whenever Update is called
 * through IUpdateView.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace torneTec.SessionManagerGUI.AppExtensionGUI
{
    public partial class AppExtensionView : UserControl, IUpdateView
    {
        #region Variables

        private AppExtViewModel viewModel;
        #endregion

        #region Properties

        public AppExtViewModel ViewModel
        {
            get
            {
                return viewModel;
            }
            set
            {
                viewModel = value;
            }
        }

        #endregion

        public AppExtensionView()
        {
            ViewModel = new AppExtViewModel(ApplicationState.Instance.SessionManager);
            InitializeComponent();
            ViewModel.ReInit();
        }

        public void Update() 
        {
            // Rebuilds the items inside the same collection rather than assigning a new view
            // model.
            ViewModel.ReInit();
        }// Update
    } //Class
} //SessionManagerGUI
