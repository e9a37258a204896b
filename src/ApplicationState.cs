/*
 * Holds the process-wide state of the GUI, created lazily through a single shared instance.
 * Creating it loads the program whitelist and records whether this is the only running copy.
 * StartUp turns command-line switches into the first view and the log flags. EvalIMConfig loads
 * the configuration file that the tab-visibility properties read. The session server must be
 * assigned before InitializeModels is called, and that assignment also creates the integration
 * manager. Data, config, license-borrowing and temp folders are created on demand under common
 * application data or the temp path, and the first three are cached once created.
 */
namespace torneTec.SessionManagerGUI
{
    using torneTec.SessionManager;
    using torneTec.SessionManagerGUI.Config;
    using torneTec.SessionManagerGUI.LicenseBorrowing;
    using torneTec.SessionManagerGUI.MainWindowVM;
    using torneTec.SessionManagerGUI.OS;
    using torneTec.SessionManagerGUI.UserMessages;
    using torneTec.SessionManagerInterfaces;
    using torneTec.SessionManagerInterfaces.Exceptions;
    using torneTec.SupportManager;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Windows;
    using System.Xml.Linq;

    public class ApplicationState
    {
        /// <summary>
        /// Backing field for Instance; stays null until the first read of Instance runs the private
        /// constructor.
        /// </summary>
        private static ApplicationState instance = null;
        /// <summary>
        /// Fixed once in the constructor from a process count; it is not refreshed if other copies
        /// start or exit later.
        /// </summary>
        private bool isSingletonApp;
        private PathProvider pathProvider = new PathProvider();
        private MatlabIntegrationManager matlabIntegrationManager;
        private InstallationSetServer sessionManager;
        private RunningProgramsManager runningProgramsManager;
        private LicBorrowingConfiguration licenseBorrowingConfig;
        private ISupportManager supportManager;
        private bool showHelp;
        private bool openDumpInEditor;
        private bool actionTrace;
        private bool verbose;
        private ManagerViews appStartupView;
        private string programFaultFileName;
        /// <summary>
        /// Three states: null means not yet evaluated, so the first call to
        /// IsConfiguredForLicenseBorrowing runs the checks and later calls reuse the stored true or
        /// false.
        /// </summary>
        private bool? isConfiguredForLicenseBorrowing = null;
        /// <summary>
        /// Each of these folder caches is set only after the folder was created and its rights were
        /// granted, so a failed attempt leaves it null and the next call tries again.
        /// </summary>
        private DirectoryInfo appDataConfigFolder = null;
        private DirectoryInfo appDataLicBFolder = null;
        private DirectoryInfo appDataFolder = null;
        /// <summary>
        /// Starts as a default configuration, so the Show* properties have values before
        /// EvalIMConfig runs; a successful load replaces it.
        /// </summary>
        private IMConfiguration config = new IMConfiguration();
        private MainWindowViewModel mainWindowViewModel;

        /// <summary>
        /// Private so that the only way to get an object is the Instance property.
        /// </summary>
        private ApplicationState()
        {
            this.AppStartupView = ManagerViews.Undefined;
            this.RunningProgramsManager = RunningProgramsManager.Instance;
            // The whitelist XML is embedded in the assembly's resources; XDocument.Parse throws on
            // malformed XML, and that would abort the first access to Instance.
            this.RunningProgramsManager.SetWhiteList(XDocument.Parse(Properties.Resources.ExecutableWhiteList));
            this.ProgramFaultFileName = string.Empty;
            this.OpenDumpInEditor = false;
            this.MainWindowViewModel = new MainWindowViewModel();
            string currentProcessName = Process.GetCurrentProcess().ProcessName;
            // Looks up every process sharing this executable's process name, including the current
            // one.
            Process[] processesWindows = Process.GetProcessesByName(currentProcessName);

            // processesWindows should at least contain 1 result of the currently running process.
            this.isSingletonApp = processesWindows.Length == 1;

            // Must run before AppDirBin or AppDirLicUtil are read, because both only forward to
            // the path provider.
            pathProvider.Initialize();
        }

        /// <summary>
        /// Obtains access to the single instance of the singleton.
        /// </summary>
        /// <value>Reference to one and only possible instance of this class.</value>
        public static ApplicationState Instance
        {
            get
            {
                // The first caller builds the object, and every later caller gets that same object
                // back.
                if (instance == null)
                {
                    instance = new ApplicationState();
                }

                return instance;
            }
        }

        public enum ManagerViews
        {
            Undefined = 0,

            InstallationSetView,
            DiagnosticsView,
            MatlabView,
            LicenseView,
            ProgramFaultView,
            HelpView,
            AppExtensionView
        }

        internal RunningProgramsManager RunningProgramsManager
        {
            get
            {
                return this.runningProgramsManager;
            }

            private set
            {
                this.runningProgramsManager = value;
            }
        }

        internal LicBorrowingConfiguration LicenseBorrowingConfig
        {
            get
            {
                return this.licenseBorrowingConfig;
            }

            private set
            {
                this.licenseBorrowingConfig = value;
            }
        }

        /// <summary>
        /// Gets a status indication whether the application is configured for license borrowing.
        /// </summary>
        /// <returns>Status indication.true: Configured for license borrowing. false otherwise.</returns>
        internal bool IsConfiguredForLicenseBorrowing()
        {
            bool isConfiguredForLicB = false;

            // Only the first call does the work; from then on the stored result is returned
            // without touching the disk or the log again.
            if (this.isConfiguredForLicenseBorrowing == null)
            {
                // Set to false before the checks, so an exception or a failed step still leaves a
                // cached false rather than null.
                this.isConfiguredForLicenseBorrowing = false;

                try
                {
                    // The config folder must exist or be creatable before the borrowing
                    // configuration is loaded; the folder object itself is not used here.
                    if (this.TryGetAppDataConfigFolder(out var configInfo))
                    {
                        this.LicenseBorrowingConfig = new LicBorrowingConfiguration();
                        this.LicenseBorrowingConfig.Initialize();

                        if (this.LicenseBorrowingConfig.IsValid)
                        {
                            MessageHandler.Instance.WriteToLog("LicB: LicenseBorrowingConfig IsValid success.", false);

                            // Both conditions must hold: a valid borrowing configuration and a
                            // backend DLL at or above the minimum version.
                            if (GetIsRequiredFnlDllVersion())
                            {
                                MessageHandler.Instance.WriteToLog("LicB: isConfiguredForLicenseBorrowing success.", false);
                                isConfiguredForLicB = true;
                                this.isConfiguredForLicenseBorrowing = true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    SessionManagerLogging.WriteExceptionLogEntry(
                        true,
                        "An error occurred in method torneTec.SessionManagerGUI.App.IsConfiguredForLicenseBorrowing: Could not evaluate configuration for license borrowing properly.",
                        ex);
                }

                // Logged once per process, since this block runs only while the cache is still
                // null.
                string infoMessage = this.isConfiguredForLicenseBorrowing.Value ? "License borrowing is initialized." : "License borrowing is not initialized.";
                SessionManagerLogging.WriteInfoLogEntry("Method torneTec.SessionManagerGUI.App.IsConfiguredForLicenseBorrowing: " + infoMessage);
            }
            else
            {
                // The cache is non-null on this path, so this is simply the stored result of the
                // first evaluation.
                isConfiguredForLicB = this.isConfiguredForLicenseBorrowing.Value && this.isConfiguredForLicenseBorrowing.HasValue;
            }

            return isConfiguredForLicB;
        }

        /// <summary>
        /// Returns true only if the backend DLL sits next to the executing assembly and its file
        /// version meets the minimum; a missing file gives false without any log entry.
        /// </summary>
        private bool GetIsRequiredFnlDllVersion()
        {
            bool isFnldllCompatible = false;

            try
            {
                string executePath = Assembly.GetExecutingAssembly().Location;
                string path = Path.GetDirectoryName(executePath);
                path = Path.Combine(path, @"CmnDSNLBackendx86.dll");

                if (File.Exists(path))
                {
                    try
                    {
                        var fileVersion = this.GetDllVersion(path);
                        var compareVersion = new Version(1, 0, 0, 26);

                        isFnldllCompatible = fileVersion >= compareVersion;
                        MessageHandler.Instance.WriteToLog("FileVersion of CmnDSNLBackendx86.dll is : " + fileVersion.ToString(), false);
                    }
                    catch (Exception ex)
                    {
                        // A version read failure is logged and leaves the result false.
                        MessageHandler.Instance.WriteExceptionToLog("Failed evaluating file version of CmnDSNLBackendx86.dll.", ex, true);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Initializing the FlexNetLifeAccessor failed.", ex, true);
            }

            return isFnldllCompatible;
        }

        /// <summary>
        /// Builds the version from the file-version fields of the version resource, not from the
        /// assembly version.
        /// </summary>
        private Version GetDllVersion(string dllPath)
        {
            var fi = FileVersionInfo.GetVersionInfo(dllPath);
            return new Version(fi.FileMajorPart, fi.FileMinorPart, fi.FileBuildPart, fi.FilePrivatePart);
        }

        /// <summary>
        /// Returns the Config subfolder of the data folder, creating it and granting modify rights
        /// to everyone on first success; later calls return the cached folder. When the data folder
        /// cannot be obtained, it returns false with null and caches nothing.
        /// </summary>
        internal bool TryGetAppDataConfigFolder(out DirectoryInfo configFolder)
        {
            bool tryGetConfigFolder = false;
            configFolder = null;

            if (appDataConfigFolder == null)
            {
                if (TryGetAppDataPath(out DirectoryInfo appData))
                {
                    try
                    {
                        DirectoryInfo newFolder = appData.CreateSubdirectory("Config");
                        // If granting rights throws, the catch runs and the folder is not cached
                        // even though it now exists, so the next call creates it again (a no-op)
                        // and retries the grant.
                        SystemService.AddModifyRightForEveryone(newFolder);

                        this.appDataConfigFolder = newFolder;
                        configFolder = newFolder;
                        tryGetConfigFolder = true;
                    }
                    catch (Exception ex)
                    {
                        MessageHandler.Instance.WriteExceptionToLog("Failed to create config folder.", ex, true);
                        configFolder = null;
                        tryGetConfigFolder = false;
                    }
                }
            }
            else
            {
                configFolder = this.appDataConfigFolder;
                tryGetConfigFolder = true;
            }

            return tryGetConfigFolder;
        }

        /// <summary>
        /// Same scheme as TryGetAppDataConfigFolder, but for the LicB subfolder of the data folder.
        /// </summary>
        internal bool TryGetAppDataLicBFolder(out DirectoryInfo licBFolder)
        {
            bool tryGetLicbFolder = false;
            licBFolder = null;

            if (appDataLicBFolder == null)
            {
                if (TryGetAppDataPath(out DirectoryInfo appData))
                {
                    try
                    {
                        DirectoryInfo newFolder = appData.CreateSubdirectory("LicB");
                        SystemService.AddModifyRightForEveryone(newFolder);

                        this.appDataLicBFolder = newFolder;
                        licBFolder = newFolder;
                        tryGetLicbFolder = true;
                    }
                    catch (Exception ex)
                    {
                        MessageHandler.Instance.WriteExceptionToLog("Failed to create LicB folder.", ex, true);
                        licBFolder = null;
                        tryGetLicbFolder = false;
                    }
                }
            }
            else
            {
                licBFolder = this.appDataLicBFolder;
                tryGetLicbFolder = true;
            }

            return tryGetLicbFolder;
        }

        /// <summary>
        /// Creates or reuses the SessionManager folder under a vendor folder in the user's temp
        /// path and grants modify rights on both levels on every call. Nothing is cached or caught,
        /// so creation or permission errors reach the caller.
        /// </summary>
        internal DirectoryInfo DemandSessionManagerTempFolder()
        {
            string tempPath = Path.GetTempPath();
            DirectoryInfo tempDir = new DirectoryInfo(tempPath);

            DirectoryInfo torneTecFolder = tempDir.CreateSubdirectory("torneTec");
            SystemService.AddModifyRightForEveryone(torneTecFolder);

            DirectoryInfo installationManagerFolder = torneTecFolder.CreateSubdirectory("SessionManager");
            SystemService.AddModifyRightForEveryone(installationManagerFolder);

            return installationManagerFolder;
        }

        /// <summary>
        /// Builds the path common application data, then a vendor folder, then InstallationManager,
        /// then Data, creating each level as needed. The result is cached once creation succeeds.
        /// Unlike the Config and LicB folders, no rights are granted here.
        /// </summary>
        public bool TryGetAppDataPath(out DirectoryInfo dataFolder)
        {
            bool tryGetAppDataPath = true;
            dataFolder = null;

            if (this.appDataFolder == null)
            {
                try
                {
                    string commonAppPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    DirectoryInfo commonAppData = new DirectoryInfo(commonAppPath);
                    DirectoryInfo torneTec = commonAppData.CreateSubdirectory("torneTec");
                    DirectoryInfo installationManager = torneTec.CreateSubdirectory("InstallationManager");

                    this.appDataFolder = installationManager.CreateSubdirectory("Data");
                }
                catch (Exception ex)
                {
                    MessageHandler.Instance.WriteExceptionToLog("Failed to create data folder.", ex, true);
                    dataFolder = null;
                    tryGetAppDataPath = false;
                }
            }

            // On failure appDataFolder is still null, so the caller gets null together with false.
            dataFolder = this.appDataFolder;
            return tryGetAppDataPath;
        }

        /// <summary>
        /// Gets a value to identify whether the installation manager is the only running instance or not.
        /// </summary>
        public bool IsSingletonApp
        {
            get
            {
                return this.isSingletonApp;
            }
        }

        /// <summary>
        /// Gets the absolute path of the directory where the license utility files are located.
        /// </summary>
        public string AppDirLicUtil
        {
            get
            {
                return this.pathProvider.AppDirLicUtil;
            }
        }

        /// <summary>
        /// Gets the absolute path of the directory where the binary files are located.
        /// </summary>
        public string AppDirBin
        {
            get
            {
                return this.pathProvider.AppDirBin;
            }
        }

        /// <summary>
        /// Gets the reference to the session manager.
        /// </summary>
        /// <value>
        /// Reference to session manager.
        /// </value>
        public InstallationSetServer SessionManager
        {
            get
            {
                return this.sessionManager;
            }

            // Each assignment replaces the integration manager with a new one bound to the given
            // server, so MatlabIntegrationManager stays null until this setter has run.
            internal set
            {
                this.sessionManager = value;
                this.matlabIntegrationManager = new MatlabIntegrationManager(value);
            }
        }

        internal MatlabIntegrationManager MatlabIntegrationManager
        {
            get
            {
                return this.matlabIntegrationManager;
            }
        }


        /// <summary>
        /// Gets or sets the reference to the support manager.
        /// </summary>
        /// <value>
        /// Reference to the support manager.
        /// </value>
        public ISupportManager SupportManager
        {
            get
            {
                return this.supportManager;
            }

            internal set
            {
                this.supportManager = value;
            }
        }

        /// <summary>
        /// Gets a value indicating if the user asked for help when starting up the installation manager.
        /// </summary>
        /// <value>
        /// If <c>true</c> the help was asked otherwise <c>false</c>.
        /// </value>
        public bool ShowHelp
        {
            get
            {
                return this.showHelp;
            }

            private set
            {
                this.showHelp = value;
            }
        }

        public bool OpenDumpInEditor
        {
            get
            {
                return this.openDumpInEditor;
            }

            set
            {
                this.openDumpInEditor = value;
            }
        }

        /// <summary>
        /// Gets a value indicating if the user wants an action trace when starting up the installation manager.
        /// </summary>
        public bool ActionTrace
        {
            get
            {
                return this.actionTrace;
            }

            private set
            {
                this.actionTrace = value;
            }
        }

        /// <summary>
        /// Gets a value indicating if the user wants a verbose log output when starting up the installation manager.
        /// </summary>
        public bool Verbose
        {
            get
            {
                return this.verbose;
            }

            private set
            {
                this.verbose = value;
            }
        }

        /// <summary>
        /// Gets a value indicating which sub view of the installation manager the user wants to be started.
        /// </summary>
        /// <value>
        /// The start up option.
        /// </value>
        internal ManagerViews AppStartupView
        {
            get
            {
                return this.appStartupView;
            }

            // Has a default of Undefined from the constructor; StartUp overwrites it for each view
            // or program-fault switch it finds.
            set
            {
                this.appStartupView = value;
            }
        }

        /// <summary>
        /// Gets the absolute path of the program fault file which the user wants to be loaded
        /// when starting up the installation manager.
        /// </summary>
        /// <value>
        /// Absolute filename.
        /// </value>
        internal string ProgramFaultFileName
        {
            get
            {
                return this.programFaultFileName;
            }

            private set
            {
                this.programFaultFileName = value;
            }
        }

        /// <summary>
        /// Evaluates the command line arguments which were given when starting the application.
        /// </summary>
        /// <param name="cmdLineArgs">
        /// An array of argument strings. For example: "/OpenView:Diagnostics".
        /// </param>
        internal void StartUp(string[] cmdLineArgs)
        {
            string progFaultOption = "/ProgramFault";

            // Arguments are handled in order and later switches win. For example,
            // "/OpenView:Diagnostics /ProgramFault" ends in ProgramFaultView.
            for (int i = 0; i < cmdLineArgs.Length; i++)
            {
                switch (cmdLineArgs[i])
                {
                    // View and flag switches match only the two spellings listed. A different
                    // casing such as "/OPENVIEW:MATLAB" falls through to default and is logged as
                    // unknown.
                    case "/OpenView:InstallationSets":
                    case @"/openview:installationsets":
                        this.AppStartupView = ManagerViews.InstallationSetView;
                        break;

                    case "/OpenView:Diagnostics":
                    case "/openview:diagnostics":
                        this.AppStartupView = ManagerViews.DiagnosticsView;
                        break;

                    case "/OpenView:Licensing":
                    case "/openview:licensing":
                        this.AppStartupView = ManagerViews.LicenseView;
                        break;

                    case "/OpenView:MATLAB":
                    case "/openview:matlab":
                        this.AppStartupView = ManagerViews.MatlabView;
                        break;

                    case "/ActionTrace":
                    case "/actiontrace":
                        this.ActionTrace = true;
                        break;

                    case "/Verbose":
                    case "/verbose":
                        this.Verbose = true;
                        break;

                    default:
                        // Matched by prefix and ignoring case, so "/programfault" and
                        // "/ProgramFaultX" both select the fault view.
                        if (cmdLineArgs[i].StartsWith(progFaultOption, StringComparison.CurrentCultureIgnoreCase))
                        {
                            this.AppStartupView = ManagerViews.ProgramFaultView;

                            // A file path is taken only when the character right after the option
                            // is a colon. Bare "/ProgramFault" leaves ProgramFaultFileName empty.
                            if (cmdLineArgs[i].Length > progFaultOption.Length && cmdLineArgs[i][progFaultOption.Length] == ':')
                            {
                                string filePath = cmdLineArgs[i];

                                // Use substring beginning with end of command line option and trim all whitespaces and doublequotes at beginning and end.
                                filePath = filePath.Remove(0, progFaultOption.Length + 1).Trim(new char[] { ' ', '"' });
                                // Example: /ProgramFault:"C:\dumps\a.dmp" loses its first 14
                                // characters (13 for the option plus the colon), and trimming the
                                // quotes leaves C:\dumps\a.dmp.
                                this.ProgramFaultFileName = filePath;
                            }
                        }
                        else
                        {
                            MessageHandler.Instance.WriteToLog("Unknown command line option: '" + cmdLineArgs[i] + "'.", false);
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Loads the configuration file into the config field that the Show* properties read.
        /// </summary>
        internal void EvalIMConfig()
        {
            IMConfigFileAccessor configFileAccessor = new IMConfigFileAccessor();

            if (configFileAccessor.TryLoad(out this.config))
            {
                // Overwrites the command-line /Verbose flag, so if this runs after StartUp, a
                // loaded configuration with Verbose false turns off verbose mode.
                this.verbose = this.config.Verbose;
            }
        }

        public bool ShowDevelopTab
        {
            get
            {
                return this.config.ShowDevelopTab;
            }
        }


        public bool ShowLicenseTab
        {
            get
            {
                return this.config.ShowLicenseTab;
            }
        }

        public bool ShowLogFile
        {
            get
            {
                return this.config.ShowLogFile;
            }
        }

        public MainWindowViewModel MainWindowViewModel
        {
            get
            {
                return this.mainWindowViewModel;
            }

            private set
            {
                this.mainWindowViewModel = value;
            }
        }

        /// <summary>
        /// Requires the SessionManager property to be assigned first and throws if it is not; the
        /// view model then gets that server for its own setup.
        /// </summary>
        internal void InitializeModels()
        {
            if (this.SessionManager == null)
            {
                throw new SessionManagerException("Precondition violation. SessionManager not available.");
            }

            this.MainWindowViewModel.Initialize(this.SessionManager);
        }
    }
}
