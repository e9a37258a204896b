/*
 * Backs the license borrowing settings page: each public property raises PropertyChanged for
 * binding, and InitalizeFromConfig fills the properties from the configuration held by
 * ApplicationState. SaveSettings saves the colours, the warning text and the warning switch.
 * Server, port, mail and warning interval first pass VerifyBeforeSaving, which copies the checked
 * input into the properties, and then SaveSecureSettings saves them and reinitializes the
 * borrowing server when server or port changed. Imports refresh the properties and the server on
 * success, exports pass straight through, and the import and export file format is kept in the
 * application settings.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Media;
using torneTec.SessionManagerGUI.LicenseBorrowing;
using torneTec.SessionManagerGUI.LicenseInfoView.LicenseBorrowing.Validator;
using torneTec.SessionManagerGUI.Mail;
using torneTec.SessionManagerGUI.Properties;
using torneTec.SessionManagerGUI.UserMessages;

namespace torneTec.SessionManagerGUI.LicenseInfoView.LicenseBorrowing
{
    /// <summary>
    /// View model of the license borrowing configuration (ApplicationState.LicenseBorrowingConfig):
    /// server, mail, warning interval, colours, warning text, administrator password and the configuration file format.
    /// </summary>
    public class BorrowConfigurationInfoViewModel : INotifyPropertyChanged
    {
        #region Fields

        /// <summary>
        /// Backing fields of the bindable properties; the strings start empty, so bindings see no
        /// null before InitalizeFromConfig runs.
        /// </summary>
        private Color displayColor;
        private Color warningColor;
        private Color expiredColor;
        private bool isWarningDisabled;
        private string serverAddress = string.Empty;
        private string serverPort = string.Empty;
        private string mailAddress = string.Empty;
        private string warningInterval = string.Empty;
        private string warningText = string.Empty;
        private string topicText = string.Empty;

        #endregion

        #region Properties

        public event PropertyChangedEventHandler PropertyChanged;

        public Color DisplayColor
        {
            get { return this.displayColor; }
            // Each setter raises PropertyChanged even when the value is unchanged.
            set { this.displayColor = value; this.OnPropertyChanged("DisplayColor"); }
        }

        public Color WarningColor
        {
            get { return this.warningColor; }
            set { this.warningColor = value; this.OnPropertyChanged("WarningColor"); }
        }

        public Color ExpiredColor
        {
            get { return this.expiredColor; }
            set { this.expiredColor = value; this.OnPropertyChanged("ExpiredColor"); }
        }

        public bool IsWarningDisabled
        {
            get { return this.isWarningDisabled; }
            set { this.isWarningDisabled = value; this.OnPropertyChanged("IsWarningDisabled"); }
        }

        public string ServerAddress
        {
            get { return this.serverAddress; }
            set { this.serverAddress = value; this.OnPropertyChanged("ServerAddress"); }
        }

        public string ServerPort
        {
            get { return this.serverPort; }
            set { this.serverPort = value; this.OnPropertyChanged("ServerPort"); }
        }

        public string MailAddress
        {
            get { return this.mailAddress; }
            set { this.mailAddress = value; this.OnPropertyChanged("MailAddress"); }
        }

        public string WarningInterval
        {
            get { return this.warningInterval; }
            set { this.warningInterval = value; this.OnPropertyChanged("WarningInterval"); }
        }

        /// <summary>
        /// Gets or sets the text of the warning the borrowing notifier shows.
        /// </summary>
        public string WarningText
        {
            get { return this.warningText; }
            set { this.warningText = value; this.OnPropertyChanged("WarningText"); }
        }

        /// <summary>
        /// Gets the description of the selected license borrowing topic.
        /// </summary>
        public string TopicText
        {
            get { return this.topicText; }
            private set { this.topicText = value; this.OnPropertyChanged("TopicText"); }
        }

        /// <summary>
        /// Read from ApplicationState on every access, so each call works on the configuration
        /// instance current at that moment.
        /// </summary>
        private static LicBorrowingConfiguration Config
        {
            get { return ApplicationState.Instance.LicenseBorrowingConfig; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Takes all values from the stored configuration.
        /// </summary>
        public void InitalizeFromConfig()
        {
            // Goes through the property setters, so every bound control is notified of the new
            // values.
            this.DisplayColor = Config.GetDisplayFgColor();
            this.WarningColor = Config.GetWarningFgColor();
            this.ExpiredColor = Config.GetExpiredFgColor();
            this.IsWarningDisabled = Config.IsWarningDisabled();
            this.WarningText = Config.GetExpNotification();
            this.ServerAddress = Config.GetServerName();
            this.ServerPort = Config.GetServerPort();
            this.MailAddress = Config.GetMail();
            this.WarningInterval = Config.GetWarningDays();
        }

        public void ResetColorsToDefault()
        {
            // Only the three colours shown here are reset, and nothing is saved until
            // SaveSettings.
            this.DisplayColor = LicBorDefaultColorProvider.GetDefaultDisplayColor();
            this.WarningColor = LicBorDefaultColorProvider.GetDefaultWarningColor();
            this.ExpiredColor = LicBorDefaultColorProvider.GetDefaultExpiredColor();
        }

        /// <summary>
        /// Saves the colours, the warning text and the warning switch.
        /// </summary>
        public bool SaveSettings()
        {
            // Determined before the save, against the configuration as it stands then.
            bool warningSwitched = Config.WarningDisableChanged(this.IsWarningDisabled);
            // This view model does not edit the modified colour, so the configuration's own value
            // is passed back with the others.
            bool success = Config.SaveSettings(this.DisplayColor, this.WarningColor, this.ExpiredColor, Config.GetModifiedFgColor(), this.WarningText, this.IsWarningDisabled);

            // The notifier is started only when the save succeeded and the warning switch changed.
            if (success && warningSwitched)
            {
                this.EnableShowNotification();
            }

            return success;
        }

        /// <summary>
        /// Checks the server, port and warning interval entered; where they are valid they become the values to save.
        /// </summary>
        public bool VerifyBeforeSaving(string server, string port, string mail, string warningDays)
        {
            // All three checks run, so the message shown lists every invalid field at once; the
            // mail address is not checked.
            StringBuilder errors = new StringBuilder();
            string message;

            if (!LicBorValidator.IsServerIpValid(server, out message))
            {
                errors.AppendLine(message);
            }

            if (!LicBorValidator.IsServerPortValid(port, out message))
            {
                errors.AppendLine(message);
            }

            if (!LicBorValidator.IsNotificationPeriodValid(warningDays, out message))
            {
                errors.AppendLine(message);
            }

            if (errors.Length > 0)
            {
                MessageHandler.Instance.WriteToLogAndDisplay(errors.ToString(), Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Stop);
                return false;
            }

            // Reached only when all checks pass. The trimmed input becomes the values that
            // SaveSecureSettings saves, so this must be called first.
            this.ServerAddress = server.Trim();
            this.ServerPort = port.Trim();
            this.MailAddress = mail.Trim();
            this.WarningInterval = warningDays.Trim();
            return true;
        }

        /// <summary>
        /// Saves the server, port, mail and warning interval.
        /// </summary>
        /// <param name="serverRelevantChange"><c>true</c> if server or port changed.</param>
        public bool SaveSecureSettings(out bool serverRelevantChange)
        {
            bool success = Config.SaveSecureSettings(this.ServerAddress, this.ServerPort, this.MailAddress, this.WarningInterval, out serverRelevantChange);

            // The server is reinitialized only after a successful save that changed server or
            // port; a change of mail or interval alone does not trigger it.
            if (success && serverRelevantChange)
            {
                LicenseBorrowingServer.Instance.ReInitialize();
            }

            return success;
        }

        public bool IsAdminPassword(string text)
        {
            return Config.IsAdminPassword(text);
        }

        /// <summary>
        /// Changes the administrator password if the old one is right and the new one is repeated.
        /// </summary>
        public bool SavePassword(string oldPassword, string newPassword, string repeatedPassword)
        {
            string error = null;

            // The checks run in order and only the first failure is shown. A wrong old password
            // together with an empty new one reports only the old password.
            if (!Config.IsPasswordIdentical(oldPassword))
            {
                error = "The old password is incorrect.";
            }
            else if (string.IsNullOrEmpty(newPassword))
            {
                error = "The new password must not be empty.";
            }
            else if (newPassword != repeatedPassword)
            {
                error = "The repeated password differs from the new password.";
            }

            if (error != null)
            {
                MessageHandler.Instance.WriteToLogAndDisplay(error, Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            // Reached only when all checks pass; the result is that of the configuration's save.
            return Config.SaveNewPassword(newPassword);
        }

        /// <summary>
        /// Tells whether a license is returned before its borrow period ended.
        /// </summary>
        public bool IsEarlyReturn(DateTime? startDate, bool isBorrowPeriodExpired)
        {
            // For example, a start date with a period not yet expired gives true; without a start
            // date the result is false whatever the period.
            return startDate.HasValue && !isBorrowPeriodExpired;
        }

        /// <summary>
        /// Prepares a mail to the license administrator about licenses returned early.
        /// </summary>
        public void PrepareEarlyReturnEmail(string licenses)
        {
            // Any exception from building or showing the mail is logged and not rethrown, so the
            // caller gets no failure signal.
            try
            {
                MapiMailMessage mail = new MapiMailMessage();
                // The recipient is the mail address stored in the configuration, not the value
                // being edited in MailAddress.
                mail.Recipients.Add(Config.GetMail());
                mail.Subject = "Early return of borrowed licenses";
                mail.Body = "The following borrowed licenses were returned before their borrow period ended: " + licenses + Environment.NewLine
                    + "User: " + Environment.UserName + ", host: " + Environment.MachineName;
                mail.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Preparing the early return e-mail failed.", ex, true);
            }
        }

        /// <summary>
        /// Starts the license borrowing notifier.
        /// </summary>
        public void EnableShowNotification()
        {
            LicBorrowingNotifier.LaunchLicBorrowingNotifier();
        }

        public bool ImportConfigFromIni(string fileName, out string errMsg)
        {
            // errMsg comes from the configuration, and the result passes through AfterImport.
            return this.AfterImport(Config.ImportConfigFromIni(fileName, out errMsg));
        }

        public bool ImportConfigFromXml(string fileName, out string errMsg)
        {
            return this.AfterImport(Config.ImportConfigFromXml(fileName, out errMsg));
        }

        public bool ExportConfigAsIni(string fileName, out string errMsg)
        {
            return Config.ExportConfigAsIni(fileName, out errMsg);
        }

        public bool ExportConfigAsXml(string fileName, out string errMsg)
        {
            return Config.ExportConfigAsXml(fileName, out errMsg);
        }

        /// <summary>
        /// Gets the format of the configuration file for import and export: "xml" or "ini".
        /// </summary>
        public string GetDefaultConfigFileFormat()
        {
            // Returns the stored application setting as is; the setters below write only "xml" or
            // "ini".
            return Settings.Default.LicBorrowingConfigurationFileFormat;
        }

        public void SetDefaultConfigFileFormatToXml()
        {
            Settings.Default.LicBorrowingConfigurationFileFormat = "xml";
            // Saved at once, so the choice persists beyond this session.
            Settings.Default.Save();
        }

        public void SetDefaultConfigFileFormatToIni()
        {
            Settings.Default.LicBorrowingConfigurationFileFormat = "ini";
            Settings.Default.Save();
        }

        /// <summary>
        /// Each of these methods sets TopicText for its topic, and the TopicText setter notifies
        /// the view.
        /// </summary>
        public void SetBorrowingText()
        {
            this.TopicText = "Select licenses and borrow them from the license server for the expiration date, or return borrowed licenses. The administrator edits expiration and renewal dates.";
        }

        public void SetBorrowStateText()
        {
            this.TopicText = "The licenses borrowed to this computer and their expiration dates.";
        }

        public void SetServerStateText()
        {
            this.TopicText = "The licenses borrowed from the license server by all users and hosts.";
        }

        public void SetAdministrationText()
        {
            this.TopicText = "Change the administrator password, the license server, the e-mail address and the warning interval; import or export the configuration.";
        }

        private bool AfterImport(bool success)
        {
            // Only after a successful import are the properties reloaded from the imported
            // configuration and the borrowing server reinitialized. On failure the properties are
            // not touched.
            if (success)
            {
                this.InitalizeFromConfig();
                LicenseBorrowingServer.Instance.ReInitialize();
            }

            return success;
        }

        private void OnPropertyChanged(string propertyName)
        {
            // No event is raised when nothing is subscribed.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
