using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using torneTec.SessionManager;

namespace torneTec.SessionManagerGUI.UserMessages
{
    /// <summary>
    /// Writes the program's log and shows its messages to the user.
    /// The log is one file in the temp folder of the Installation Manager; the Session Manager writes to it too.
    /// Lines that are not important are written only when the verbose or action trace option is set.
    /// </summary>
    public class MessageHandler
    {
        #region Fields

        private const string LogFileName = "InstallationManager.log";

        private static MessageHandler instance;

        private string logFile;

        private bool resolvingLogFile;

        #endregion

        #region Singleton

        private MessageHandler()
        {
        }

        /// <summary>
        /// Gets the one instance of the message handler.
        /// </summary>
        public static MessageHandler Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new MessageHandler();
                }

                return instance;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the full path of the log file.
        /// </summary>
        public string LogFile
        {
            get
            {
                if (this.logFile == null && !this.resolvingLogFile)
                {
                    this.resolvingLogFile = true;
                    try
                    {
                        this.logFile = Path.Combine(ApplicationState.Instance.DemandSessionManagerTempFolder().FullName, LogFileName);
                        SessionManagerLogging.LogFilePath = this.logFile;
                    }
                    catch (Exception)
                    {
                        this.logFile = SessionManagerLogging.LogFilePath;
                    }
                    finally
                    {
                        this.resolvingLogFile = false;
                    }
                }

                return this.logFile ?? SessionManagerLogging.LogFilePath;
            }
        }

        /// <summary>
        /// Gets a value indicating whether lines that are not important are written.
        /// </summary>
        private bool IsTracing
        {
            get
            {
                return !this.resolvingLogFile && (ApplicationState.Instance.Verbose || ApplicationState.Instance.ActionTrace);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Writes a message to the log.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="isImportant">If <c>true</c> the message is always written, otherwise only when tracing.</param>
        public void WriteToLog(string message, bool isImportant = false)
        {
            if (isImportant || this.IsTracing)
            {
                this.Write(isImportant ? "Error" : "Info", message);
            }
        }

        /// <summary>
        /// Writes a message and an exception to the log.
        /// </summary>
        public void WriteExceptionToLog(string message, Exception exception, bool isImportant = true)
        {
            this.WriteToLog(message + Environment.NewLine + exception, isImportant);
        }

        /// <summary>
        /// Writes a message to the log and shows it in a message box.
        /// </summary>
        /// <returns>The button the user chose.</returns>
        public MessageBoxResult WriteToLogAndDisplay(string message, string caption, MessageBoxButton button, MessageBoxImage image, bool isImportant = false)
        {
            this.WriteToLog(message, isImportant);

            Application application = Application.Current;
            if (application != null && !application.Dispatcher.CheckAccess())
            {
                return application.Dispatcher.Invoke(() => MessageBox.Show(message, caption, button, image));
            }

            return MessageBox.Show(message, caption, button, image);
        }

        /// <summary>
        /// Opens the log file in the program the user has for it.
        /// </summary>
        public void ShowTrace()
        {
            string file = this.LogFile;
            if (!File.Exists(file))
            {
                File.WriteAllText(file, string.Empty);
            }

            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        }

        /// <summary>
        /// Empties the log file.
        /// </summary>
        public void ClearTrace()
        {
            File.WriteAllText(this.LogFile, string.Empty);
        }

        private void Write(string kind, string message)
        {
            SessionManagerLogging.LogFilePath = this.LogFile;
            SessionManagerLogging.Append(kind, message);
        }

        #endregion
    }
}
