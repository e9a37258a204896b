/*
 * Dialog listing the restrictions collected by a PreconditionValidator. Refresh re-evaluates the
 * preconditions and then asks the main window view model to update its restricted functionality.
 * OK closes the dialog with DialogResult true.
 */
using System.Windows;
using System.Collections.ObjectModel;
using torneTec.SessionManager;

namespace torneTec.SessionManagerGUI.Validator
{
    public partial class PreConditionView : Window
    {
        private PreconditionValidator preconditionValidator;

        public PreConditionView(PreconditionValidator preconditionValidator)
        {
            this.preconditionValidator = preconditionValidator;
            InitializeComponent();
        }

        #region Event handler

        private void buttonRefresh_Click(object sender, RoutedEventArgs e)
        {
            this.preconditionValidator.Refresh();
            // Runs after Refresh, so the main window sees the newly evaluated restrictions.
            ApplicationState.Instance.MainWindowViewModel.ShowRestrictedFunctionality();
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
        #endregion

        public ObservableCollection<RestrictionItem> Restrictions
        {
            get
            {
                // Returns the validator's own collection, so the Clear and Add calls in Refresh
                // show up here without reassigning the property.
                return preconditionValidator.Restrictions;
            }
        }
    }
}
