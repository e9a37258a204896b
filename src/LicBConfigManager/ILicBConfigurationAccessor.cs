/*
 * Declares the licence borrowing settings, nearly all as strings: server, port, mail, warning
 * period, notification text, password and colour components. It also declares loading and saving,
 * and import and export in INI and XML form. Each of these operations returns success as a bool
 * and hands back a failure cause, report or message through its out parameter.
 */
namespace torneTec.SessionManagerGUI.LicBConfigManager
{
    /// <summary>
    /// Reads and writes the license borrowing configuration.
    /// </summary>
    public interface ILicBConfigurationAccessor
    {
        /// <summary>
        /// Gets a value indicating whether the loaded configuration names a license server.
        /// </summary>
        bool IsValid { get; }

        string ServerAddress { get; set; }

        string ServerPort { get; set; }

        string Mail { get; set; }

        string WarningPeriod { get; set; }

        bool WarningDisabled { get; set; }

        string NotificationText { get; set; }

        string Password { get; set; }

        /// <summary>
        /// Each of the four colours (display, warning, expired, modified) is split into alpha, red,
        /// green and blue, one string per channel.
        /// </summary>
        string DisplayColorAlpha { get; set; }

        string DisplayColorRed { get; set; }

        string DisplayColorGreen { get; set; }

        string DisplayColorBlue { get; set; }

        string WarningColorAlpha { get; set; }

        string WarningColorRed { get; set; }

        string WarningColorGreen { get; set; }

        string WarningColorBlue { get; set; }

        string ExpiredColorAlpha { get; set; }

        string ExpiredColorRed { get; set; }

        string ExpiredColorGreen { get; set; }

        string ExpiredColorBlue { get; set; }

        string ModifiedColorAlpha { get; set; }

        string ModifiedColorRed { get; set; }

        string ModifiedColorGreen { get; set; }

        string ModifiedColorBlue { get; set; }

        bool Load(out string failureCause);

        bool Save(out string report);

        bool ImportIniFile(string path, out string message);

        bool ImportXmlFile(string path, out string message);

        bool ExportIniFile(string path, out string message);

        bool ExportXmlFile(string path, out string message);
    }
}
