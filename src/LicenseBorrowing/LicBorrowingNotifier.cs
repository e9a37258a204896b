/*
 * Handles license borrowing for the session manager GUI: it reads and saves borrowing settings,
 * talks to the borrowing license server, and launches a separate notifier program.
 * LicBorrowingConfiguration wraps a config accessor from LicenseBorrowingConfigManager. It turns
 * stored ARGB strings into WPF colors and writes edited values back through the accessor's Save.
 * LicenseBorrowingServer is a lazily created singleton whose Initialize takes server name and port
 * from such a configuration and writes a license dat file that points at that server. Each later
 * query creates its own LicBorrowLifeAccessor against that file and copies its results into the
 * plain LicenseConfig, LocalLicBInfo and UserConfig classes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Windows.Media;
using torneTec.SessionManagerGUI.LicBServerAccessor;
using torneTec.SessionManagerGUI.FileAccessor;
using torneTec.SessionManagerGUI.Properties;
using torneTec.SessionManagerGUI.LicenseInfoView.LicenseBorrowing.TypeExtensions;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerGUI.LicBConfigManager;

namespace torneTec.SessionManagerGUI.LicenseBorrowing
{
    /// <summary>
    /// Starts the separate borrowing notifier program.
    /// </summary>
    public class LicBorrowingNotifier
    {
        /// <summary>
        /// Does nothing unless the application is configured for license borrowing; a failure to
        /// start the program is logged instead of being passed to the caller.
        /// </summary>
        public static void LaunchLicBorrowingNotifier()
        {
            if (ApplicationState.Instance.IsConfiguredForLicenseBorrowing())
            {
                try
                {
                    // The notifier executable is expected next to the application's own binaries
                    // in AppDirBin.
                    string path = System.IO.Path.Combine(ApplicationState.Instance.AppDirBin, "LicBNotify.exe");
                    SystemService.StartExternalProcess(path, string.Empty);
                }
                catch (Exception ex)
                {
                    MessageHandler.Instance.WriteExceptionToLog("Failed launching LicBNotify.exe.", ex, true);
                }
            }
        }

    }


    /// <summary>
    /// Result of a single license query. Count can still be changed after construction, while the
    /// other values are fixed. GetLicenseInfo returns one with empty strings and -1 for count and
    /// error code when the accessor cannot be initialized.
    /// </summary>
    public class LicenseConfig
    {
        public LicenseConfig(string name, string version, int count, string flexError, int errorCode)
        {
            Name = name;
            Version = version;
            Count = count;
            FlexError = flexError;
            ErrorCode = errorCode;
        }

        public string Name { get; private set; }
        public string Version { get; private set; }
        public int Count { get; set; }
        public string FlexError { get; private set; }
        public int ErrorCode { get; private set; }
    }

    /// <summary>
    /// One license borrowed on this machine, with the start and end of its borrow period.
    /// </summary>
    public class LocalLicBInfo
    {
        public LocalLicBInfo(string licensName, DateTime start, DateTime end)
        {
            LicenseName = licensName;
            StartDate = start;
            EndDate = end;
        }

        public string LicenseName { get; private set; }
        public DateTime StartDate { get; private set; }
        public DateTime EndDate { get; private set; }

    }

    /// <summary>
    /// In-memory view of the borrowing settings. All reads and writes go through configAcc, and
    /// values reach disk only when the accessor's Save is called.
    /// </summary>
    internal class LicBorrowingConfiguration
    {

        /// <summary>
        /// Initialize replaces this field, so an accessor taken earlier from ConfigAccessor still
        /// refers to the old instance.
        /// </summary>
        private ILicBConfigurationAccessor configAcc;

        private LicenseBorrowingConfigManager lbcm = new LicenseBorrowingConfigManager();

        /// <summary>
        /// Creates an accessor but does not load it; IsValid stays false until Initialize succeeds.
        /// </summary>
        internal LicBorrowingConfiguration()
        {
            IsValid = false;
            configAcc = this.lbcm.CreateConfigAccessor();
        }

        /// <summary>
        /// Loads the settings from scratch. IsValid becomes true only when Load reports success and
        /// the loaded accessor also reports itself valid. Any exception is logged and leaves
        /// IsValid false.
        /// </summary>
        internal void Initialize()
        {

            try
            {
                // A fresh accessor is created so that no values from an earlier load remain.
                this.configAcc = this.lbcm.CreateConfigAccessor();

                string failureCause;
                bool success = this.configAcc.Load(out failureCause);
                success = success & this.configAcc.IsValid;
                IsValid = success;
                if (!IsValid)
                {
                    // failureCause is whatever Load wrote, even when Load succeeded and only the
                    // accessor's own validity check failed.
                    MessageHandler.Instance.WriteToLog("License Borrowing Configuration not initialized for the following reason: " + failureCause, false);
                }
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Failed reading license borrowing config.", ex, true);
                IsValid = false;
            }
        }

        internal bool IsValid { get; private set; }

        /// <summary>
        /// Exposes the current accessor, which is the same object the getters and save methods
        /// below use.
        /// </summary>
        public ILicBConfigurationAccessor ConfigAccessor
        {
            get
            {
                return this.configAcc;
            }
        }

        internal string GetServerName()
        {
            return this.configAcc.ServerAddress;
        }

        internal string GetServerPort()
        {
            return this.configAcc.ServerPort;
        }

        /// <summary>
        /// The color getters all go through ArgbToColor, so an unreadable stored channel gives
        /// opaque black instead of an exception.
        /// </summary>
        internal System.Windows.Media.Color GetExpiredFgColor()
        {
            return this.ArgbToColor(configAcc.ExpiredColorAlpha, configAcc.ExpiredColorRed, configAcc.ExpiredColorGreen,
                configAcc.ExpiredColorBlue);
        }

        internal string GetWarningDays()
        {
            return this.configAcc.WarningPeriod;
        }

        internal System.Windows.Media.Color GetWarningFgColor()
        {
            return ArgbToColor(configAcc.WarningColorAlpha, configAcc.WarningColorRed, configAcc.WarningColorGreen,
                configAcc.WarningColorBlue);
        }

        internal System.Windows.Media.Color GetDisplayFgColor()
        {
            return ArgbToColor(configAcc.DisplayColorAlpha, configAcc.DisplayColorRed, configAcc.DisplayColorGreen,
                configAcc.DisplayColorBlue);

        }

        /// <summary>
        /// Uses string.Equals with ordinal, case-sensitive matching; the stored password must not
        /// be null, because the call is made on it.
        /// </summary>
        internal bool IsPasswordIdentical(string oldPassword)
        {
            return configAcc.Password.Equals(oldPassword);
        }

        /// <summary>
        /// Puts the new password into the accessor and then saves. An exception thrown anywhere in
        /// that sequence is logged and makes the method return false.
        /// </summary>
        internal bool SaveNewPassword(string newPassword)
        {
            bool success = false;
            try
            {
                configAcc.Password = newPassword;
                string report;
                if (!configAcc.Save(out report))
                {
                    MessageHandler.Instance.WriteToLog("Failed to save LicB configuration for the following reason: " + report, true);
                }
                MessageHandler.Instance.WriteToLog("License borrowing administrator password changed.", false);
                success = true;
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Failed saving password. Canceled password change.", ex, true);

            }
            return success;
        }

        /// <summary>
        /// Parses each channel as a byte from 0 to 255. If any channel fails, for example "256",
        /// "-1", text or null, the whole color falls back to opaque black. Example: ("255", "0",
        /// "128", "0") gives fully opaque green at half intensity, while ("255", "300", "0", "0")
        /// gives black.
        /// </summary>
        public Color ArgbToColor(string a, string r, string g, string b)
        {
            byte A;
            byte R;
            byte G;
            byte B;
            bool success = true;
            // &= does not short-circuit, so all four strings are parsed; a channel that fails to
            // parse is left at 0, but its value is never used.
            success &= byte.TryParse(a, out A);
            success &= byte.TryParse(r, out R);
            success &= byte.TryParse(g, out G);
            success &= byte.TryParse(b, out B);
            // The default Color is all zero, which is fully transparent black; both branches
            // overwrite every channel.
            Color result = new Color();
            if (success)
            {
                result.A = A;
                result.R = R;
                result.G = G;
                result.B = B;
            }
            else
            {
                result.A = (byte)0xFF;
                result.R = (byte)0x00;
                result.G = (byte)0x00;
                result.B = (byte)0x00;
            }
            return result;

        }

        /// <summary>
        /// Writes each channel as a decimal string, the same form ArgbToColor reads, so saved
        /// colors load back unchanged; for example A=255, R=200 is stored as "255" and "200".
        /// Server address, port, mail and warning period are not touched here. The method returns
        /// the result of Save and logs a failed save.
        /// </summary>
        internal bool SaveSettings(Color displayColor, Color warningColor, Color expiredColor, Color modifiedColor, string notificationText, bool warningDisabled)
        {
            configAcc.DisplayColorRed = displayColor.R.ToString();
            configAcc.DisplayColorGreen = displayColor.G.ToString();
            configAcc.DisplayColorBlue = displayColor.B.ToString();
            configAcc.DisplayColorAlpha = displayColor.A.ToString();

            configAcc.WarningColorRed = warningColor.R.ToString();
            configAcc.WarningColorGreen = warningColor.G.ToString();
            configAcc.WarningColorBlue = warningColor.B.ToString();
            configAcc.WarningColorAlpha = warningColor.A.ToString();

            configAcc.ExpiredColorRed = expiredColor.R.ToString();
            configAcc.ExpiredColorGreen = expiredColor.G.ToString();
            configAcc.ExpiredColorBlue = expiredColor.B.ToString();
            configAcc.ExpiredColorAlpha = expiredColor.A.ToString();

            configAcc.ModifiedColorRed = modifiedColor.R.ToString();
            configAcc.ModifiedColorGreen = modifiedColor.G.ToString();
            configAcc.ModifiedColorBlue = modifiedColor.B.ToString();
            configAcc.ModifiedColorAlpha = modifiedColor.A.ToString();
            configAcc.NotificationText = notificationText;
            configAcc.WarningDisabled = warningDisabled;

            string report;
            bool success = configAcc.Save(out report);
            if (!success)
            {
                MessageHandler.Instance.WriteToLog("Failed to save LicB color configuration for the following reason: " + report, true);
            }
            return success;
        }


        /// <summary>
        /// Compares every new value with the stored one before overwriting it and logs each change.
        /// serverModified is set only when the address or port differs, using an ordinal string
        /// comparison. Changes to mail or warning period are logged but do not set the flag.
        /// </summary>
        internal bool SaveSecureSettings(string serverAddress, string serverPort, string mail, string warningPeriod, out bool serverModified)
        {

            bool success = false;
            serverModified = false;
            if (serverAddress != configAcc.ServerAddress)
            {
                MessageHandler.Instance.WriteToLog("LicB server name modified: old: " + configAcc.ServerAddress + " new: " + serverAddress, false);
                serverModified = true;
            }

            if (serverPort != configAcc.ServerPort)
            {
                MessageHandler.Instance.WriteToLog("LicB server port modified: old: " + configAcc.ServerPort + " new: " + serverPort, false);
                serverModified = true;
            }

            if (mail != configAcc.Mail)
            {
                MessageHandler.Instance.WriteToLog("LicB mail modified: old: " + configAcc.Mail + " new: " + mail, false);
            }

            if (warningPeriod != configAcc.WarningPeriod)
            {
                MessageHandler.Instance.WriteToLog("LicB warning period modified: old: " + configAcc.WarningPeriod + " new: " + warningPeriod, false);
            }

            // The assignments come after the comparisons because the comparisons and the log lines
            // need the old values.
            configAcc.ServerAddress = serverAddress;
            configAcc.ServerPort = serverPort;
            configAcc.Mail = mail;
            configAcc.WarningPeriod = warningPeriod;
            string report;
            success = configAcc.Save(out report);
            if (!success)
            {
                MessageHandler.Instance.WriteToLog("Failed to save LicB color configuration for the following reason: " + report, true);
            }
            return success;
        }

        /// <summary>
        /// Returns true when the given flag differs from the stored one.
        /// </summary>
        internal bool WarningDisableChanged(bool warningDisabled)
        {
            return !(this.configAcc.WarningDisabled == warningDisabled);
        }

        /// <summary>
        /// Uses the == operator, so a null stored password or login gives false instead of an
        /// exception, unlike IsPasswordIdentical.
        /// </summary>
        internal bool IsAdminPassword(string login)
        {
            return configAcc.Password == login;
        }

        internal string GetPassword()
        {
            return this.configAcc.Password;
        }

        internal string GetMail()
        {
            return this.configAcc.Mail;
        }


        internal System.Windows.Media.Color GetModifiedFgColor()
        {
            return ArgbToColor(configAcc.ModifiedColorAlpha, configAcc.ModifiedColorRed, configAcc.ModifiedColorGreen,
               configAcc.ModifiedColorBlue);
        }

        internal bool IsWarningDisabled()
        {
            return configAcc.WarningDisabled;
        }


        internal string GetExpNotification()
        {
            return this.configAcc.NotificationText;
        }

        /// <summary>
        /// The import and export methods pass straight through to the accessor, which fills in
        /// message and decides the result.
        /// </summary>
        internal bool ImportConfigFromIni(String path, out string message)
        {
            return configAcc.ImportIniFile(path, out message);
        }

        internal bool ImportConfigFromXml(String path, out string message)
        {
            return configAcc.ImportXmlFile(path, out message);
        }

        internal bool ExportConfigAsXml(String path, out string message)
        {
            return configAcc.ExportXmlFile(path, out message);
        }

        internal bool ExportConfigAsIni(String path, out string message)
        {
            return configAcc.ExportIniFile(path, out message);
        }

        /// <summary>
        /// Converts the stored warning period to an int. "7" gives 7 and "-3" gives -3, while an
        /// empty or non-numeric value is logged and replaced by 14.
        /// </summary>
        internal int GetWarningDaysAsInt()
        {
            int result;
            if (int.TryParse(configAcc.WarningPeriod, out result))
            {
                return result;
            }
            else
            {
                MessageHandler.Instance.WriteToLog("Failed parsing integer value; using factory default instead: int value: " + configAcc.WarningPeriod, true);
                return 14;
            }
        }
    }

    /// <summary>
    /// Process-wide singleton: the private constructor leaves Instance as the only way to get an
    /// object, and it is created on first access. Before use, Initialize must succeed so that
    /// licBDatFile is set, because the query methods read licBDatFile.FullName.
    /// </summary>
    internal class LicenseBorrowingServer
    {

        /// <summary>
        /// Returned by ReturnLicense when the accessor cannot be initialized.
        /// </summary>
        internal const int DateTimeInvalid = -1;
        private const int LicenseInitFailed = -2;

        public static LicenseBorrowingServer Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new LicenseBorrowingServer();
                }
                return instance;
            }
        }

        private LicenseBorrowingServer()
        {
        }

        /// <summary>
        /// Resets WarningsAlreadyShown and IsValid first. When borrowing is configured, it stores
        /// server and port, places the dat file in the AppData LicB folder (or in a temp file if
        /// that folder is unavailable), and writes a fresh file. IsValid becomes true only after
        /// that write. When borrowing is not configured, licBDatFile keeps its previous value.
        /// </summary>
        internal void Initialize(LicBorrowingConfiguration licBorrowingConfiguration)
        {
            WarningsAlreadyShown = false;
            IsValid = false;

            try
            {
                if (ApplicationState.Instance.IsConfiguredForLicenseBorrowing())
                {
                    fnlBorrowServer = licBorrowingConfiguration.GetServerName();
                    fnlBorrowPort = licBorrowingConfiguration.GetServerPort();

                    System.IO.DirectoryInfo appDataLicBFolder;
                    if (ApplicationState.Instance.TryGetAppDataLicBFolder(out appDataLicBFolder))
                    {
                        licBDatFile = new FileInfo(Path.Combine(appDataLicBFolder.FullName, Properties.Resources.TempLicenseDatFile));
                    }
                    else
                    {
                        MessageHandler.Instance.WriteToLog("Using temp instead appdata as creating LicB folder failed.", true);
                        licBDatFile = new FileInfo(NetLicenseFileAccessor.GetTempLicenseDatFile());
                    }
                    // Any file left from an earlier run is removed before Write creates the
                    // current one.
                    if (File.Exists(licBDatFile.FullName))
                    {
                        File.Delete(licBDatFile.FullName);
                    }
                    NetLicenseFileAccessor.Write(licBDatFile.FullName, fnlBorrowServer, fnlBorrowPort);
                    IsValid = true;
                }
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Could not initialize the license borrowing server instance.", ex, true);
            }
        }

        public bool IsValid { get; private set; }

        public KeyValuePair<string, bool> InvalidationCause { get; private set; }

        /// <summary>
        /// Cleared on every Initialize; callers set it once warnings have been displayed.
        /// </summary>
        public bool WarningsAlreadyShown { get; set; }

        /// <summary>
        /// Copies the accessor's nested LicenseConfig into this namespace's LicenseConfig, so
        /// callers never depend on the accessor type.
        /// </summary>
        internal LicenseConfig GetLicenseInfo(string licenseName, string licenseVersion)
        {
            using (LicBorrowLifeAccessor licAccessor = new LicBorrowLifeAccessor())
            {
                if (licAccessor.Initialize())
                {
                    LicBorrowLifeAccessor.LicenseConfig lblc = licAccessor.GetLicenseInfo(licenseName, licenseVersion, licBDatFile.FullName);
                    return new LicenseConfig(lblc.Name, lblc.Version, lblc.Count, lblc.FlexError, lblc.ErrorCode);
                }
            }
            return new LicenseConfig("", "", -1, "", -1);
        }

        /// <summary>
        /// Keyed by license name. The indexer is used instead of Add, so when a name appears twice
        /// the later entry replaces the earlier one and no exception is thrown.
        /// </summary>
        internal Dictionary<string, LocalLicBInfo> GetLocalBorrowingInfoAsDictionary()
        {
            Dictionary<string, LocalLicBInfo> result = new Dictionary<string, LocalLicBInfo>();
            List<LocalLicBInfo> borrowinfos = GetLocalBorrowingInfo();
            foreach (LocalLicBInfo borrowInfo in borrowinfos)
            {
                result[borrowInfo.LicenseName] = borrowInfo;
            }

            return result;
        }

        /// <summary>
        /// Returns an empty list, and logs the failure, when the accessor cannot be initialized.
        /// </summary>
        internal List<LocalLicBInfo> GetLocalBorrowingInfo()
        {
            List<LocalLicBInfo> result = new List<LocalLicBInfo>();
            using (LicBorrowLifeAccessor licAccessor = new LicBorrowLifeAccessor())
            {
                if (licAccessor.Initialize())
                {
                    List<LicBorrowLifeAccessor.BorrowInfo> borrowinfos = licAccessor.GetLocalBorrowingState();
                    foreach (LicBorrowLifeAccessor.BorrowInfo binfo in borrowinfos)
                    {
                        result.Add(new LocalLicBInfo(binfo.LicenseName, binfo.StartDate, binfo.EndDate));
                    }
                }
                else
                {
                    MessageHandler.Instance.WriteToLog("Failed retrieving local borrowing information.", true);
                }
            }
            return result;

        }

        /// <summary>
        /// isRenewable selects which date is sent: renewUntilDate for a renewal, expirationDate for
        /// a new borrow. The date is formatted by the ShortDate2FlexFormatString extension. Failure
        /// messages collect in sb, and lastErrorCode is taken from the accessor after a failure.
        /// </summary>
        internal bool BorrowLicense(string licenseName, string licenseVersion, bool isRenewable, DateTime? renewUntilDate, DateTime? expirationDate, out String lastErrorMessage, out int lastErrorCode)
        {
            lastErrorMessage = String.Empty;
            lastErrorCode = 0;
            StringBuilder sb = new StringBuilder();
            bool success = true;
            using (LicBorrowLifeAccessor licAccessor = new LicBorrowLifeAccessor())
            {
                if (licAccessor.Initialize())
                {
                    bool? borrowSuccess;
                    if (isRenewable)
                    {
                        if (renewUntilDate.HasValue)
                        {
                            borrowSuccess = licAccessor.BorrowLicenseObject(licenseName, licenseVersion, licBDatFile.FullName, renewUntilDate.Value.ShortDate2FlexFormatString());
                            // A null result counts as failure just as false does, because
                            // GetValueOrDefault returns false for null.
                            if (!borrowSuccess.GetValueOrDefault() || !borrowSuccess.HasValue)
                            {
                                success = false;
                                sb.AppendLine(licAccessor.Error);
                                sb.AppendLine("Failed to renew: " + licenseName + " " + licenseVersion + " " + renewUntilDate.Value.ShortDate2FlexFormatString() + ".");
                                lastErrorCode = licAccessor.LastErrorCode;
                            }
                        }
                    }
                    else
                    {
                        if (expirationDate.HasValue)
                        {
                            borrowSuccess = licAccessor.BorrowLicenseObject(licenseName, licenseVersion, licBDatFile.FullName, expirationDate.Value.ShortDate2FlexFormatString());
                            if (!borrowSuccess.GetValueOrDefault() || !borrowSuccess.HasValue)
                            {
                                success = false;
                                sb.AppendLine(licAccessor.Error);
                                sb.AppendLine("Failed to borrow: " + licenseName + " " + licenseVersion + " " + expirationDate.Value.ShortDate2FlexFormatString() + ".");
                                lastErrorCode = licAccessor.LastErrorCode;
                            }
                        }
                    }
                }
                else
                {
                    success = false;
                    sb.AppendLine(licAccessor.Error);
                    sb.AppendLine("Expiration date was not provided by user or was not valid.");
                    lastErrorCode = licAccessor.LastErrorCode;
                    MessageHandler.Instance.WriteToLog("Failed retrieving local borrowing information.", true);
                }
            }
            // lastErrorMessage is an empty string when nothing was appended.
            lastErrorMessage = sb.ToString();
            return success;
        }

        /// <summary>
        /// Returns the accessor's result code for the return call, passing an empty version string.
        /// If the accessor cannot be initialized, it returns DateTimeInvalid (-1).
        /// </summary>
        internal int ReturnLicense(String licenseName)
        {
            int flexError = LicenseBorrowingServer.DateTimeInvalid;
            using (LicBorrowLifeAccessor licAccessor = new LicBorrowLifeAccessor())
            {
                if (licAccessor.Initialize())
                {
                    return licAccessor.ReturnBorrowedLicense(licenseName, "", licBDatFile.FullName);
                }
                else
                {
                    MessageHandler.Instance.WriteToLog("Failed to initialize LicB life accessor fore license: " + licenseName, true);
                }
            }
            return flexError;
        }

        /// <summary>
        /// Gathers overall server usage through the accessor's lmstat query and maps each entry to
        /// UserConfig; the list is empty when initialization fails.
        /// </summary>
        internal List<UserConfig> GetFNLServerUsage()
        {
            LicBorrowLifeAccessor licAccessor = new LicBorrowLifeAccessor();

            List<UserConfig> result = new List<UserConfig>();

            if (licAccessor.Initialize())
            {
                List<LicBorrowLifeAccessor.UserConfig> fnlConfigs = licAccessor.GetOverallUsageUsingLmstat(licBDatFile.FullName);
                foreach (LicBorrowLifeAccessor.UserConfig fuc in fnlConfigs)
                {
                    result.Add(new UserConfig(fuc.UserName, fuc.Host, fuc.LicenseName, fuc.StartDate, fuc.EndDate, fuc.FlexError));
                }
            }
            return result;
        }

        /// <summary>
        /// Checks reachability by writing a temporary dat file for the given server and port and
        /// running an availability query for the placeholder license "dummyLic" 1.0. Whether the
        /// server is connected is judged only from the accessor's server-down and cannot-connect
        /// flags, not from the availability result. The temporary file is then deleted, and a
        /// failed delete is logged.
        /// </summary>
        internal bool Connected(string server, string port)
        {
            bool connected = false;
            using (LicBorrowLifeAccessor licAccessor = new LicBorrowLifeAccessor())
            {
                if (licAccessor.Initialize())
                {
                    string tempFile = NetLicenseFileAccessor.GetTempLicenseDatFile();
                    NetLicenseFileAccessor.Write(tempFile, server, port);
                    bool? available = licAccessor.IsAvailable("dummyLic", "1.0", tempFile);
                    connected = !licAccessor.IsErrorLicenseServerDown;
                    connected &= !licAccessor.IsErrorCannotConnectLicenseServer;
                    try
                    {
                        File.Delete(tempFile);
                    }
                    catch (Exception ex)
                    {
                        MessageHandler.Instance.WriteExceptionToLog("Failed deleting temp file used for LicB server ping: " + tempFile, ex, true);
                    }
                }
                else
                {
                    connected =false;
                    MessageHandler.Instance.WriteToLog("LicBServer ping failed. Server: " + server + " Port: "  + port, false);
                }
            }
            return connected;
        }

        /// <summary>
        /// Initializes again from the application-wide configuration, so changed server settings
        /// take effect.
        /// </summary>
        internal void ReInitialize()
        {
            this.Initialize(ApplicationState.Instance.LicenseBorrowingConfig);
        }
        
        /// <summary>
        /// Not cached: every read runs a full probe against the server and port stored by the last
        /// Initialize.
        /// </summary>
        public bool IsConnected 
        { 
            get 
            { 
                return this.Connected(this.fnlBorrowServer, this.fnlBorrowPort);
            }
        }

        /// <summary>
        /// Backing field for Instance; stays null until the first access.
        /// </summary>
        private static LicenseBorrowingServer instance = null;
        private FileInfo licBDatFile;
        private string fnlBorrowServer;
        private string fnlBorrowPort;
    }

    /// <summary>
    /// One usage entry reported by the server: which user and host hold which license, for what
    /// period, with the error text given for that entry.
    /// </summary>
    internal class UserConfig
    {
        public UserConfig(string userName, string host, string licenseName, DateTime startDate, DateTime endDate, string flexError)
        {
            UserName = userName;
            Host = host;
            LicenseName = licenseName;
            StartDate = startDate;
            EndDate = endDate;
            FlexError = flexError;
        }

        public string UserName { get; private set; }
        public string Host { get; private set; }
        public string LicenseName { get; private set; }
        public DateTime StartDate { get; private set; }
        public DateTime EndDate { get; private set; }
        public string FlexError { get; private set; }
    }

}
