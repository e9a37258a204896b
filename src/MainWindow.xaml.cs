/*
 * Hosts the manager's main tabbed window. The constructor builds the tab views and picks the
 * startup tab, but only when ApplicationState reports a singleton app; the Loaded handler then
 * reports any restricted functionality and hooks the native window procedure. Through that hook
 * another process can send WM_COPYDATA to switch tabs, hand a fault-log directory to the support
 * wizard view, and bring the window to the front. Changing tabs calls Update on content that
 * implements IUpdateView, but only once InitializeComponentCompleted is set. Closing passes the
 * same CancelEventArgs to the views this class created.
 */
using torneTec.SessionManager;
using torneTec.SessionManagerGUI;
using torneTec.SessionManagerGUI.Validator;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerGUI.OS;
using torneTec.SessionManagerGUI.AppExtensionGUI;
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using torneTec.SessionManagerGUI.MainWindowVM;
using torneTec.SessionManagerInterfaces;
using System.Windows.Interop;
using torneTec.SessionManagerGUI.SessionManagerView;
using torneTec.SessionManagerGUI.LicenseInfoView;
using torneTec.SessionManagerGUI.MatlabInstallationsView;
using torneTec.SessionManagerGUI.SupportWizardGUI;
using torneTec.SessionManagerGUI.DevelopGUI;
using ManagerViews = torneTec.SessionManagerGUI.ApplicationState.ManagerViews;

namespace SessionManagerGUI
{
    public partial class MainWindow : System.Windows.Window
    {
        #region Declarations

        #region Win32

        /// <summary>
        /// GetSystemMenu with bRevert false returns the handle of the window's system menu;
        /// InsertMenu adds an item to such a menu at a position, with flags built from the MF_
        /// constants below and an item ID that comes back as wParam of WM_SYSCOMMAND.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        [DllImport("user32.dll")]
        private static extern bool InsertMenu(IntPtr hMenu,
            Int32 wPosition, Int32 wFlags, Int32 wIDNewItem,
            string lpNewItem);

        ///<summary>
        ///The ID of the menu item---Settings
        ///</summary>
        public const int _SettingsSysMenuID = 1000;

        ///<summary>
        ///The ID of the menu item---About
        ///</summary>
        public const int _AboutSysMenuID = 1001;

        ///<summary>
        ///The WM_SYSCOMMAND
        ///</summary>
        public const int WM_SYSCOMMAND = 0x0112;

        ///<summary>
        ///The MF_SEPARATOR
        ///</summary>
        public const int MF_SEPARATOR = 0x0800;

        ///<summary>
        ///The MF_BYPOSITION
        ///</summary>
        public const int MF_BYPOSITION = 0x0400;

        ///<summary>
        ///The MF_STRING
        ///</summary>
        public const int MF_STRING = 0x0;

        #endregion Win32

        #region Field Variables

        /// <summary>
        /// The views are kept as fields so that WndProc, SetInitialView and OnClosing can reach the
        /// instances placed in the tabs; they stay null when the constructor skips CreateViews,
        /// which is why OnClosing checks each one.
        /// </summary>
        private LicenseInfoView licenseInfoView;
        private SessionManagerView sessionManagerView;
        private SupportWizardView supportWizardView;
        private MatlabInstallationsView matlabInstallationsView;
        /// <summary>
        /// Taken from ApplicationState in the constructor and handed only to LicenseInfoView.
        /// </summary>
        private ISessionManager sessionManager;

        #endregion Field Variables

        #endregion Declarations

        #region Window Properties

        /// <summary>
        /// A new WindowInteropHelper is built on each read; the handle belongs to the native
        /// window, which exists by the time Loaded fires, so the handle is read there and not in
        /// the constructor.
        /// </summary>
        public IntPtr Handle
        {
            get
            {
                return new WindowInteropHelper(this).Handle;
            }
        }

        #endregion Window Properties

        #region Delegate and Event Handler

        /// <summary>
        /// Runs on Loaded, when the native handle is valid. The warnings run first and may show
        /// modal dialogs, so the hook is only added after those dialogs are closed.
        /// </summary>
        private void Window1_Loaded(object sender, RoutedEventArgs e)
        {
            WarnIfRestrictedFunctionality();

            IntPtr hwnd = GetSystemMenu(this.Handle, false);

            // AddHook lets WndProc see each message sent to this window before WPF handles it;
            // setting handled to true stops WPF from processing that message further.
            HwndSource src = HwndSource.FromHwnd(this.Handle);
            src.AddHook(new HwndSourceHook(WndProc));
        }

        /// <summary>
        /// For WM_SYSCOMMAND, wParam holds the menu command ID. Only the two custom IDs are marked
        /// handled, so standard commands such as move or close still reach WPF. The method returns
        /// IntPtr.Zero for every message; only handled differs.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam,
           IntPtr lParam, ref bool handled)
        {
            if (msg == WM_SYSCOMMAND)
            {
                switch (wParam.ToInt32())
                {
                    case _SettingsSysMenuID:
                        MessageBox.Show("\"Settings\" was clicked");
                        handled = true;
                        break;
                    case _AboutSysMenuID:
                        handled = true;
                        break;
                }
            }
            else if (msg == Win32.WM_COPYDATA)
            {
                // By the WM_COPYDATA convention, lParam points to a COPYDATASTRUCT owned by the
                // sender and valid only while this message is processed, so every field is copied
                // out here before returning.
                Win32.COPYDATASTRUCT cds = (Win32.COPYDATASTRUCT)
                    Marshal.PtrToStructure(lParam,
                    typeof(Win32.COPYDATASTRUCT));

                // dwData carries the integer value of the requested ManagerViews member. For
                // example, a sender putting (int)ManagerViews.LicenseView there opens the licenses
                // tab, and a value that matches no case in ShowView falls to its default, the
                // session manager tab.
                ManagerViews targetView =
                    (ManagerViews)cds.dwData.ToInt32();

                // With Undefined no tab is switched, but the window is still restored and
                // activated below.
                if (targetView != ManagerViews.Undefined)
                {
                    // switch to specific tab on request
                    ShowView(targetView);

                    // special case if this a program fault handling
                    if (targetView == ManagerViews.ProgramFaultView)
                    {
                        // Stays empty when the sender passes no data. Otherwise cbData counts
                        // bytes of UTF-16 text, so a 24-byte payload yields 12 characters, an odd
                        // byte count drops the last byte, and a terminating null counted in cbData
                        // is kept as a character of the string.
                        string faultLogDir = string.Empty;

                        // only non-empty string is accepted
                        if ((cds.lpData != IntPtr.Zero) && (cds.cbData > 0))
                        {
                            // convert the received data to string
                            // // length is divided by two (2 bytes per char)
                            faultLogDir = Marshal.PtrToStringUni(cds.lpData,
                                (cds.cbData / 2));
                        }

                        // add short info about managed program termination
                        // to display in the support wizard view
                        supportWizardView.ShowProgramFaultInfo(
                            faultLogDir,
                            true);
                    }
                }

                // restore the UI thread if the tray mgr has found
                // this program running with another one
                if (WindowState == WindowState.Minimized)
                {
                    // The window is restored before Activate so that a minimized window actually
                    // comes into view.
                    WindowState = WindowState.Normal;
                }
                this.Activate();

                // set application focus to this app
                this.Focus();

                // Only the WM_COPYDATA branch always sets handled; other messages reach WPF unless
                // they are one of the two custom system menu commands.
                handled = true;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Logs or shows at most one message per call, picked in order: missing write access first,
        /// and only when write access is present, the reboot/admin combination. The combination of
        /// no reboot pending and admin rights produces no message. In diagnosis mode, when the app
        /// was started into ProgramFaultView, messages are only logged, never displayed, and no
        /// reboot is offered.
        /// </summary>
        private void WarnIfRestrictedFunctionality()
        {
            // show RESTRICTED FUNCTIONALITY label in main window
            ViewModel.ShowRestrictedFunctionality();

            // Both flags are read once, before the branches, so every branch works from the same
            // snapshot.
            bool isReboot = PreconditionValidator.Instance.IsSystemRebootRequired;
            bool isAdmin = PreconditionValidator.Instance.HasUserAdminRights;
            // skip message if running in diagnosis mode
            bool diagnosisMode =
                (ApplicationState.Instance.AppStartupView ==
                ManagerViews.ProgramFaultView);

            // This check wins over the others: with no write access, a pending reboot and admin
            // rights, only the write-access text appears and no reboot prompt is shown.
            if (!PreconditionValidator.Instance.HasGeneralWriteAccessRight)
            {
                string messageMissingWriteAccess =
                     "The functionality of the Installation Manager is restricted "
                     + "because another process currently has the right to modify installations. "
                     + "Only one process has this right at a time.";

                if (diagnosisMode)
                {
                    MessageHandler.Instance.WriteToLog(
                        messageMissingWriteAccess, false);
                }
                else
                {
                    MessageHandler.Instance.WriteToLogAndDisplay(
                        messageMissingWriteAccess,
                        torneTec.SessionManagerGUI.Properties.Resources.IM_CaptionInstallationManager,
                        MessageBoxButton.OK,
                        MessageBoxImage.Asterisk);
                }
            }
            else if (isReboot && isAdmin)
            {
                // Stays false in diagnosis mode, so a reboot can only start after the user answers
                // Yes in the dialog below.
                bool userRebootRequest = false;

                if (diagnosisMode)
                {
                    MessageHandler.Instance.WriteToLog(
                        torneTec.SessionManagerGUI.Properties.Resources.Msg_RebootIsAdmin, false);
                }
                else
                {
                    // The YesNo dialog both logs the text and returns the user's choice, which
                    // alone decides whether a reboot is attempted.
                    MessageBoxResult rebootQueryResult =
                        MessageHandler.Instance.WriteToLogAndDisplay(
                        torneTec.SessionManagerGUI.Properties.Resources.Msg_RebootIsAdmin,
                        torneTec.SessionManagerGUI.Properties.Resources.IM_CaptionInstallationManager,
                         MessageBoxButton.YesNo,
                         MessageBoxImage.Asterisk);

                    userRebootRequest = (rebootQueryResult ==
                        MessageBoxResult.Yes); // yes/no
                }

                // handle user selection from message box
                // and check diagnosis mode
                if (userRebootRequest)
                {
                    // user selected yes
                    if (!SystemService.Reboot())
                    {
                        // Reached only outside diagnosis mode, because userRebootRequest can only
                        // be true there; a false result from SystemService.Reboot is reported to
                        // the user.
                        MessageHandler.Instance.WriteToLogAndDisplay(
                            torneTec.SessionManagerGUI.Properties.Resources.Msg_RebootFailed,
                            torneTec.SessionManagerGUI.Properties.Resources.IM_CaptionInstallationManager,
                            MessageBoxButton.OK,
                            MessageBoxImage.Asterisk);
                    }
                }
            }
            else if (!isReboot && !isAdmin)
            {
                // No reboot is pending but the user lacks admin rights.
                if (diagnosisMode)
                {
                    MessageHandler.Instance.WriteToLog(
                        torneTec.SessionManagerGUI.Properties.Resources.Msg_NoRebootIsNotAdmin, false);
                }
                else
                {
                    MessageHandler.Instance.WriteToLogAndDisplay(
                        torneTec.SessionManagerGUI.Properties.Resources.Msg_NoRebootIsNotAdmin,
                        torneTec.SessionManagerGUI.Properties.Resources.IM_CaptionInstallationManager,
                        MessageBoxButton.OK,
                        MessageBoxImage.Asterisk);
                }
            }
            else if (isReboot && !isAdmin)
            {
                // A reboot is pending but the user lacks admin rights, so no reboot is offered.
                if (diagnosisMode)
                {
                    MessageHandler.Instance.WriteToLog(
                        torneTec.SessionManagerGUI.Properties.Resources.Msg_RebootIsNotAdmin, false);
                }
                else
                {
                    MessageHandler.Instance.WriteToLogAndDisplay(
                        torneTec.SessionManagerGUI.Properties.Resources.Msg_RebootIsNotAdmin,
                        torneTec.SessionManagerGUI.Properties.Resources.IM_CaptionInstallationManager,
                        MessageBoxButton.OK,
                        MessageBoxImage.Asterisk);
                }
            }

            return;
        }

        /// <summary>
        /// Selects a tab by setting SelectedItem, which raises SelectionChanged and so may call
        /// Update on the new tab's content. DiagnosticsView and ProgramFaultView share the
        /// diagnostics tab; InstallationSetView and any value without its own case, Undefined
        /// included, go to the session manager tab.
        /// </summary>
        private void ShowView(ManagerViews showView)
        {
            switch (showView)
            {
                case ManagerViews.LicenseView:
                    this.tabControlInstallationManager.SelectedItem = tabItemLicenses;
                    break;
                case ManagerViews.DiagnosticsView:
                case ManagerViews.ProgramFaultView:
                    this.tabControlInstallationManager.SelectedItem = tabItemDiagnostics;
                    break;
                case ManagerViews.InstallationSetView:
                    this.tabControlInstallationManager.SelectedItem = tabItemSessionManager;
                    break;
                case ManagerViews.MatlabView:
                    this.tabControlInstallationManager.SelectedItem = tabItemMatlabIntegration;
                    break;
                case ManagerViews.HelpView:
                    this.tabControlInstallationManager.SelectedItem = tabItemHelp;
                    break;
                case ManagerViews.AppExtensionView:
                    this.tabControlInstallationManager.SelectedItem = tabItemAppExtensions;
                    break;
                default:
                    this.tabControlInstallationManager.SelectedItem = tabItemSessionManager;
                    break;
            }
        }

        #endregion Delegate and Event Handler

        #region Properties

        /// <summary>
        /// Guards the SelectionChanged handler, which can fire while InitializeComponent is still
        /// building the tab control. It is set before CreateViews so that later selection changes
        /// are handled.
        /// </summary>
        private bool InitializeComponentCompleted { get; set; }

        /// <summary>
        /// The shared view model from ApplicationState; it also becomes the window's DataContext.
        /// </summary>
        private MainWindowViewModel ViewModel { get; set; }

        #endregion Properties

        #region Constructor

        /// <summary>
        /// The order matters. sessionManager must be set before CreateViews passes it to
        /// LicenseInfoView, CreateViews needs the named elements created by InitializeComponent,
        /// and SetInitialView needs supportWizardView from CreateViews. When the app is not a
        /// singleton, none of this runs and only the Loaded handler is attached.
        /// </summary>
        public MainWindow()
        {
            if (ApplicationState.Instance.IsSingletonApp)
            {
                InitializeComponentCompleted = false;
                ViewModel =
                    ApplicationState.Instance.MainWindowViewModel;
                this.sessionManager =
                    ApplicationState.Instance.SessionManager;
                InitializeComponent();
                this.DataContext =
                    ViewModel;
                InitializeComponentCompleted = true;
                CreateViews();
                SetInitialView();
            }
            this.Loaded += new RoutedEventHandler(Window1_Loaded);
        }

        private void SetInitialView()
        {
            // Clearing the selection first means the following ShowView always produces a
            // selection change. Both changes involve an empty side, so the SelectionChanged
            // handler, which needs exactly one added and one removed item, ignores them and no
            // Update runs at startup.
            this.tabControlInstallationManager.SelectedItem = null;

            // set initial view acc. to application startup state
            ManagerViews view =
                ApplicationState.Instance.AppStartupView;

            ShowView(view);

            // special case if this a program fault handling
            if (view == ManagerViews.ProgramFaultView)
            {
                // add short info about managed program termination
                // to display in the support wizard view
                supportWizardView.ShowProgramFaultInfo(
                    ApplicationState.Instance.ProgramFaultFileName,
                    false);
            }
        }

        /// <summary>
        /// Three views are created in code and set as tab content. The MATLAB view already exists
        /// as a named XAML element, so it is only prepared and not assigned. The help and app
        /// extension tabs are not filled here.
        /// </summary>
        private void CreateViews()
        {
            // Create main source views
            sessionManagerView = new SessionManagerView();
            PrepareView(sessionManagerView);
            this.tabItemSessionManager.Content = sessionManagerView;

            licenseInfoView = new LicenseInfoView(this.sessionManager);
            PrepareView(licenseInfoView);
            this.tabItemLicenses.Content = licenseInfoView;

            matlabInstallationsView = this.userControl_matlabInstallationsView;
            PrepareView(matlabInstallationsView);

            supportWizardView = new SupportWizardView();
            PrepareView(supportWizardView);
            this.tabItemDiagnostics.Content = supportWizardView;
        }

        /// <summary>
        /// Throws ArgumentNullException for a null view, for example if the named XAML element were
        /// absent. Width and Height set to NaN mean Auto in WPF, so each view sizes to its tab
        /// instead of to a fixed size.
        /// </summary>
        private void PrepareView(System.Windows.Controls.UserControl view)
        {
            if (view == null)
            {
                throw new System.ArgumentNullException("view");
            }

            view.Width = System.Double.NaN;
            view.Height = System.Double.NaN;

            return;
        }

        #endregion Constructor

        #region protected

        /// <summary>
        /// base.OnClosing runs first. The support wizard, MATLAB and session manager views then
        /// receive the same CancelEventArgs in that order, so whatever one view sets on it is seen
        /// by the views after it. The license view is not notified.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);

            if (supportWizardView != null)
            {
                supportWizardView.IsClosing(this, e);
            }
            if (matlabInstallationsView != null)
            {
                matlabInstallationsView.IsClosing(this, e);
            }
            if (sessionManagerView != null)
            {
                sessionManagerView.IsClosing(this, e);
            }
        }

        #endregion protected

        #region private

        /// <summary>
        /// The selection of the tab control changed.
        /// Check if the new tab has a UserControl that implements
        /// the IUpdateView interface and call the methode Update().
        /// </summary>
        /// <param name="sender">Binding source this is TabControl.</param>
        /// <param name="e">TabControl item where the content is inserted</param>
        private void tabControlInstallationManager_SelectionChanged(
            object sender, SelectionChangedEventArgs e)
        {
            // only do this if window is fully up
            // otherwise it can go wrong
            // when this event is fired before the constructor is finally processed
            // because of some source internal events
            if (!InitializeComponentCompleted)
            {
                return;
            }

            // get the changing control
            TabControl tabControl = sender as TabControl;

            // valid control ?
            if (null == tabControl)
            {
                return;
            }

            // both items loaded ?
            if (1 != e.AddedItems.Count ||
                1 != e.RemovedItems.Count)
            {
                // Requiring exactly one added and one removed item skips changes to or from no
                // selection, such as the startup sequence in SetInitialView.
                return;
            }

            // new view selected
            TabItem selectedTabItem = e.AddedItems[0] as TabItem;

            // previous view
            TabItem prevTabItem = e.RemovedItems[0] as TabItem;

            // valid values ?
            if (null == selectedTabItem ||
                null == prevTabItem)
            {
                // SelectionChanged is a bubbling routed event, so a selection change in a nested
                // control such as a list inside a tab also arrives here; its items are not
                // TabItems, and this check drops them.
                return;
            }

            // derives from IUpdateView ?
            IUpdateView updateView = selectedTabItem.Content as IUpdateView;

            // no, quit
            if (null == updateView)
            {
                // Tabs whose content does not implement IUpdateView are left as they are.
                return;
            }

            // update yes, update now
            updateView.Update();
        }

        /// <summary>
        /// Close goes through OnClosing, so the views still get their IsClosing call on this path.
        /// </summary>
        private void AppClose_Click(object sender, RoutedEventArgs e)
        {
            SessionManagerLogging.WriteInfoLogEntry(
                 "Method SessionManagerGUI.MainWindow.AppClose_Click: " +
                 "Application will close now.");

            this.Close();
        }

        /// <summary>
        /// KeyUp bubbles from whichever control has focus, so F1 anywhere in the window opens the
        /// help tab.
        /// </summary>
        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F1)
            {
                // switch to help page
                ShowView(ManagerViews.HelpView);
            }
        }

        /// <summary>
        /// Unlike WarnIfRestrictedFunctionality, this warning is displayed whatever the startup
        /// view, and the window stays usable after it.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // check if current user has required rights
            if (!PreconditionValidator.Instance.IsMatlabIntegrationWorkingProperly)
            {
                // this is a warning message
                // therefore processing must not be aborted
                MessageHandler.Instance.WriteToLogAndDisplay(
                    torneTec.SessionManagerGUI.Properties.Resources.MlInt_InsufficientAccessRights,
                     torneTec.SessionManagerGUI.Properties.Resources.IM_CaptionInstallationManager,
                    MessageBoxButton.OK,
                    MessageBoxImage.Asterisk, true);
            }
        }

        /// <summary>
        /// Opens the precondition check as a modal dialog owned by the application's main window.
        /// </summary>
        private void buttonPrecondiationValidation_Click(object sender, RoutedEventArgs e)
        {
            PreConditionView preConditionView =
                new PreConditionView(
                PreconditionValidator.Instance);

            // set owner
            preConditionView.Owner = System.Windows.Application.Current.MainWindow;

            // set title
            preConditionView.Title = torneTec.SessionManagerGUI.Properties.Resources.IM_CaptionInstallationManager;

            // ShowDialog returns true only when the dialog sets a true DialogResult; null or false
            // leaves the restricted-functionality display as it was.
            bool? result = preConditionView.ShowDialog();

            if (result.HasValue && result.Value == true)
            {
                ViewModel.ShowRestrictedFunctionality();
            }
        }
        #endregion private
    }
}
