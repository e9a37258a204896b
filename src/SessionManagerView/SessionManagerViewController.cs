/*
 * A lazily created singleton that holds the installations view model, the tab views and the custom
 * view manager, and refreshes the content tabs when another installation set is selected.
 * Initialize must run before TriggerInstallationSetViewUpdate, because the update reads viewModel,
 * customViewManager and sessionManagerView, which stay null until then. Initialize also sets the
 * sort order of the list views once. Each update rebuilds the view model's content lists for the
 * selected set, lets the custom view manager adapt the tab control, and moves the selection to the
 * Products tab if no visible tab is selected.
 */
using System.Windows;
using System.Windows.Controls;

namespace torneTec.SessionManagerGUI.SessionManagerView
{
    internal class SessionManagerViewController
    {
        /// <summary>
        /// Stays null until Instance is first read.
        /// </summary>
        private static SessionManagerViewController instance = null;

        /// <summary>
        /// The constructor is private, so Instance is the only way to get the object.
        /// </summary>
        private SessionManagerViewController()
        {
        }

        internal static SessionManagerViewController Instance
        {
            get
            {
                if (null == instance)
                {
                    instance = new SessionManagerViewController();
                }
                return instance;
            }
        }

        /// <summary>
        /// All of these stay null until Initialize stores the objects it is given.
        /// </summary>
        torneTec.SessionManagerGUI.InstallationsVM.InstallationsViewModel viewModel = null;
        torneTec.SessionManagerGUI.SessionManagerView.Products.ProductsView productsView = null;
        torneTec.SessionManagerGUI.SessionManagerView.ConnectToTornetec.ConnectToTornetecView connectToTornetecView = null;
        torneTec.SessionManagerGUI.SessionManagerView.LicenseFiles.LicenseFilesView licenseFilesView = null;
        torneTec.SessionManagerGUI.SessionManagerView.InstallationSets.InstallationSetsView installationSetsView = null;
        torneTec.SessionManagerGUI.SessionManagerView.Extensions.ExtensionsView extensionsView = null;
        torneTec.SessionManagerGUI.SessionManagerView.ConnectToMatlab.ConnectToMatlabView connectToMatlabView = null;
        SessionManagerView sessionManagerView = null;
        CustomViewManager customViewManager = null;

        internal void Initialize(torneTec.SessionManagerGUI.InstallationsVM.InstallationsViewModel viewModel, torneTec.SessionManagerGUI.SessionManagerView.Products.ProductsView productsView, torneTec.SessionManagerGUI.SessionManagerView.ConnectToTornetec.ConnectToTornetecView connectToTornetecView, torneTec.SessionManagerGUI.SessionManagerView.LicenseFiles.LicenseFilesView licenseFilesView, torneTec.SessionManagerGUI.SessionManagerView.InstallationSets.InstallationSetsView installationSetsView, torneTec.SessionManagerGUI.SessionManagerView.Extensions.ExtensionsView extensionsView, torneTec.SessionManagerGUI.SessionManagerView.ConnectToMatlab.ConnectToMatlabView connectToMatlabView, SessionManagerView sessionManagerView, CustomViewManager customViewManager)
        {
            this.viewModel = viewModel;
            this.productsView = productsView;
            this.connectToTornetecView = connectToTornetecView;
            this.licenseFilesView = licenseFilesView;
            this.installationSetsView = installationSetsView;
            this.extensionsView = extensionsView;
            this.connectToMatlabView = connectToMatlabView;
            this.sessionManagerView = sessionManagerView;
            this.customViewManager = customViewManager;
            // This runs once per Initialize call and needs licenseFilesView, productsView,
            // connectToMatlabView, connectToTornetecView and installationSetsView to be non-null,
            // or it throws a NullReferenceException.
            SetSortingOrderOfListboxes();
        }

        internal void TriggerInstallationSetViewUpdate()
        {
            // This is null when no set is selected. The content lists and custom views are then
            // left as they were, but the tab check and the write-access step below still run.
            InstallationSetInfo currentInstSet = viewModel.SelectedInstallationSet;

            // Assemble content items for the selected installation set
            if (null != currentInstSet)
            {
                viewModel.AssembleMatlabIntegrationInfos(currentInstSet);
                viewModel.AssembleLicenseFileInfos(currentInstSet);
                viewModel.AssembleProductInfos(currentInstSet);
                viewModel.AssembleAppExtensionInfos(currentInstSet);
                viewModel.AssembleTornetecClassicInfos(currentInstSet);
                // This runs after the view model's content lists are rebuilt for the same set. The
                // custom view manager gets the set and the tab control that holds the content
                // tabs.
                customViewManager.AdaptCustomViewsForInstallationSet(currentInstSet.InstallationSet, sessionManagerView.tabControl_InstallationSetContent);
            }

            // Check if the selected tab index is still available after reloading 
            TabItem item = sessionManagerView.tabControl_InstallationSetContent.SelectedItem as TabItem;
            // SelectedItem is null, or is not a TabItem, so the `as` cast gives null.
            if (null == item)
            {
                // No currently selected tab in TabControl
                sessionManagerView.tabControl_InstallationSetContent.SelectedItem = sessionManagerView.tabItem_Products;
            }
            else
            {
                // The selected tab may be Hidden or Collapsed after the reload, so the selection
                // falls back to the Products tab.
                if (item.Visibility != Visibility.Visible)
                {
                    // TabItem is not visible
                    sessionManagerView.tabControl_InstallationSetContent.SelectedItem = sessionManagerView.tabItem_Products;
                }
            }

            // ReInitializePreferredMatlab is called only when the precondition validator reports
            // write access to the current integration.
            if (torneTec.SessionManagerGUI.Validator.PreconditionValidator.Instance.HasCurrentMatlabIntegrationWriteAccess)
            {
                ApplicationState.Instance.MatlabIntegrationManager.ReInitializePreferredMatlab();
            }
        }

        /// <summary>
        /// Sets the sort descriptions of five list views. extensionsView is not among them.
        /// </summary>
        private void SetSortingOrderOfListboxes()
        {
            licenseFilesView.SetSortDescriptions();
            productsView.SetSortDescriptions();
            connectToMatlabView.SetSortDescriptions();
            connectToTornetecView.SetSortDescriptions();
            installationSetsView.SetSortDescriptions();            
        }
    }
}
