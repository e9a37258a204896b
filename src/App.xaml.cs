/*
 * Starts the program. ApplicationState evaluates the arguments and IMConfig. A second instance
 * only forwards its requested view and program fault file to the running instance's window, then
 * exits. The first instance creates the Session Manager server and keeps it in ApplicationState.
 * It initializes the validator, licence backup, releases, licence file normalizing and key store
 * singletons, then the models, and shows the main window. An exception during startup, or one
 * reaching the dispatcher later, is logged and shown, and ends the program with exit code 1.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using torneTec.SessionManager;
using torneTec.SessionManagerGUI.FileAccessor;
using torneTec.SessionManagerGUI.LicenseKeyStore;
using torneTec.SessionManagerGUI.OS;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerGUI.Utils;
using torneTec.SessionManagerGUI.Validator;

namespace torneTec.SessionManagerGUI
{
    /// <summary>
    /// Starts the Installation Manager.
    /// </summary>
    public partial class App : Application
    {
        #region Startup

        /// <summary>
        /// Evaluates the command line, hands a second instance's request to the running instance,
        /// connects the Session Manager and shows the main window.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Attached before the try, so exceptions thrown on the UI thread after OnStartup
            // returns, e.g. from the main window, are reported too.
            this.DispatcherUnhandledException += this.App_DispatcherUnhandledException;

            try
            {
                ApplicationState state = ApplicationState.Instance;
                state.StartUp(e.Args);
                state.EvalIMConfig();

                if (!state.IsSingletonApp)
                {
                    SessionManagerLogging.WriteInfoLogEntry("Method torneTec.SessionManagerGUI.App.OnStartup: another instance is running; the request is handed to it.");
                    HandOverToRunningInstance(state.AppStartupView, state.ProgramFaultFileName);
                    // Shutdown without an argument exits with code 0, unlike the failure path
                    // below.
                    this.Shutdown();
                    return;
                }

                InstallationSetServer sessionManager = new InstallationSetServer();
                state.SessionManager = sessionManager;
                // The support manager, the validator and the licence file normalizer all receive
                // this one server instance, which ApplicationState also holds.
                state.SupportManager = new torneTec.SupportManager.SupportManager(sessionManager, state.DemandSessionManagerTempFolder().FullName);

                PreconditionValidator.Instance.Initialize(sessionManager);
                LicenseBackupManager.Instance.Initialize();
                ReleasesAccessor.Instance.Initialize();
                new RuntimeLicenseFileNormalizer().NormalizeAllRuntimeLicenseFiles(sessionManager);
                KeyStore.Instance.Initialize();
                state.InitializeModels();

                global::SessionManagerGUI.MainWindow mainWindow = new global::SessionManagerGUI.MainWindow();
                this.MainWindow = mainWindow;
                mainWindow.Show();
            }
            catch (Exception ex)
            {
                this.ReportUnrecoverableError(ex);
                this.Shutdown(1);
            }
        }

        /// <summary>
        /// Sends the requested view and the program fault path to the main window of the running instance (WM_COPYDATA).
        /// </summary>
        private static void HandOverToRunningInstance(ApplicationState.ManagerViews view, string programFaultFileName)
        {
            Process current = Process.GetCurrentProcess();

            // Only processes with the same name count. The current process and any without a main
            // window are skipped, and only the first match is sent the request, because of the
            // break below.
            foreach (Process process in Process.GetProcessesByName(current.ProcessName))
            {
                if (process.Id == current.Id || process.MainWindowHandle == IntPtr.Zero)
                {
                    continue;
                }

                string data = programFaultFileName ?? string.Empty;
                IntPtr text = Marshal.StringToHGlobalUni(data);
                try
                {
                    Win32.COPYDATASTRUCT cds = new Win32.COPYDATASTRUCT();
                    cds.dwData = new IntPtr((int)view);
                    // cbData is the byte count of the UTF-16 text without its terminator, so a
                    // 3-character path gives 6. An empty path sends no buffer, but the view still
                    // travels in dwData.
                    cds.cbData = data.Length * 2;
                    cds.lpData = data.Length > 0 ? text : IntPtr.Zero;
                    // SendMessage returns only after the receiver has handled WM_COPYDATA, so
                    // freeing the buffer in finally does not pull the data from under it.
                    Win32.SendMessage(process.MainWindowHandle, Win32.WM_COPYDATA, IntPtr.Zero, ref cds);
                    Win32.SetForegroundWindow(process.MainWindowHandle);
                }
                finally
                {
                    Marshal.FreeHGlobal(text);
                }

                break;
            }
        }

        #endregion

        #region Error handling

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            this.ReportUnrecoverableError(e.Exception);
            // Marking the exception handled keeps WPF from ending the process itself. The exit
            // then happens through Shutdown(1) once the modal message box is closed.
            e.Handled = true;
            this.Shutdown(1);
        }

        private void ReportUnrecoverableError(Exception ex)
        {
            // SessionManagerLogging logs the whole exception. MessageHandler then logs only the
            // formatted message, as important, and shows it.
            SessionManagerLogging.WriteExceptionLogEntry(true, "An unhandled exception occurred in torneTec.SessionManagerGUI.App.", ex);
            MessageHandler.Instance.WriteToLogAndDisplay(
                string.Format(torneTec.SessionManagerGUI.Properties.Resources.IM_Msg_UnrecoverableError, ex.Message),
                torneTec.SessionManagerGUI.Properties.Resources.IM_CaptionInstallationManager,
                MessageBoxButton.OK,
                MessageBoxImage.Error,
                true);
        }

        #endregion
    }
}
