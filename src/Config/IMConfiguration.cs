namespace torneTec.SessionManagerGUI.Config
{
    /// <summary>
    /// The settings of the Installation Manager's configuration file; all off without a file.
    /// </summary>
    public class IMConfiguration
    {
        /// <summary>
        /// Gets or sets a value indicating whether the log is verbose.
        /// </summary>
        public bool Verbose { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the develop tab is shown.
        /// </summary>
        public bool ShowDevelopTab { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the licence tab is shown.
        /// </summary>
        public bool ShowLicenseTab { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the log file is shown.
        /// </summary>
        public bool ShowLogFile { get; set; }
    }
}
