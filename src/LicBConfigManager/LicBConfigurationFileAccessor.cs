/*
 * Holds the license borrowing settings as name-value strings in one dictionary and moves them
 * between that dictionary and files. Load reads the configuration file of the LicB folder, and
 * Save writes it back. The import methods parse an XML or INI file into a separate dictionary, and
 * Take merges it over the current values and saves, restoring the old values if the save fails.
 * The export methods write all settings to any given path. The typed properties read and write the
 * same dictionary through Get.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace torneTec.SessionManagerGUI.LicBConfigManager
{
    /// <summary>
    /// The license borrowing configuration in LicBConfiguration.xml of the LicB folder:
    /// &lt;LicBConfiguration&gt;&lt;ServerAddress&gt;...&lt;/ServerAddress&gt;...&lt;/LicBConfiguration&gt;, one element a setting.
    /// The same settings are exported and imported as XML of that form, or as an INI file with the section
    /// [LicenseBorrowing] and one Name=Value line a setting (line breaks in values written as \n).
    /// </summary>
    internal class LicBConfigurationFileAccessor : ILicBConfigurationAccessor
    {
        #region Fields

        internal const string FileName = "LicBConfiguration.xml";

        private const string RootName = "LicBConfiguration";

        /// <summary>
        /// Must be the first line of an INI import once blank and ';' lines are dropped; it is
        /// compared ignoring case.
        /// </summary>
        private const string IniSection = "[LicenseBorrowing]";

        /// <summary>
        /// The names of the settings, in the order they are written.
        /// </summary>
        private static readonly string[] Names =
        {
            "ServerAddress", "ServerPort", "Mail", "WarningPeriod", "WarningDisabled", "NotificationText", "Password",
            "DisplayColorAlpha", "DisplayColorRed", "DisplayColorGreen", "DisplayColorBlue",
            "WarningColorAlpha", "WarningColorRed", "WarningColorGreen", "WarningColorBlue",
            "ExpiredColorAlpha", "ExpiredColorRed", "ExpiredColorGreen", "ExpiredColorBlue",
            "ModifiedColorAlpha", "ModifiedColorRed", "ModifiedColorGreen", "ModifiedColorBlue"
        };

        /// <summary>
        /// Holds only settings that were read or set, so a setting absent from the file has no key.
        /// Get turns a missing or null entry into an empty string, so the string properties never
        /// return null.
        /// </summary>
        private Dictionary<string, string> values = new Dictionary<string, string>();

        #endregion

        #region Properties

        /// <summary>
        /// Both address and port must hold more than white space; no other setting is checked.
        /// </summary>
        public bool IsValid
        {
            get { return !string.IsNullOrWhiteSpace(this.ServerAddress) && !string.IsNullOrWhiteSpace(this.ServerPort); }
        }

        public string ServerAddress { get { return this.Get("ServerAddress"); } set { this.values["ServerAddress"] = value; } }

        public string ServerPort { get { return this.Get("ServerPort"); } set { this.values["ServerPort"] = value; } }

        public string Mail { get { return this.Get("Mail"); } set { this.values["Mail"] = value; } }

        public string WarningPeriod { get { return this.Get("WarningPeriod"); } set { this.values["WarningPeriod"] = value; } }

        /// <summary>
        /// Stored as text: the setter writes bool.ToString(), that is "True" or "False". The getter
        /// is true only for "true" in any letter case, so a missing or unreadable value counts as
        /// false.
        /// </summary>
        public bool WarningDisabled
        {
            get { return string.Equals(this.Get("WarningDisabled"), bool.TrueString, StringComparison.OrdinalIgnoreCase); }
            set { this.values["WarningDisabled"] = value.ToString(); }
        }

        public string NotificationText { get { return this.Get("NotificationText"); } set { this.values["NotificationText"] = value; } }

        public string Password { get { return this.Get("Password"); } set { this.values["Password"] = value; } }

        public string DisplayColorAlpha { get { return this.Get("DisplayColorAlpha"); } set { this.values["DisplayColorAlpha"] = value; } }

        public string DisplayColorRed { get { return this.Get("DisplayColorRed"); } set { this.values["DisplayColorRed"] = value; } }

        public string DisplayColorGreen { get { return this.Get("DisplayColorGreen"); } set { this.values["DisplayColorGreen"] = value; } }

        public string DisplayColorBlue { get { return this.Get("DisplayColorBlue"); } set { this.values["DisplayColorBlue"] = value; } }

        public string WarningColorAlpha { get { return this.Get("WarningColorAlpha"); } set { this.values["WarningColorAlpha"] = value; } }

        public string WarningColorRed { get { return this.Get("WarningColorRed"); } set { this.values["WarningColorRed"] = value; } }

        public string WarningColorGreen { get { return this.Get("WarningColorGreen"); } set { this.values["WarningColorGreen"] = value; } }

        public string WarningColorBlue { get { return this.Get("WarningColorBlue"); } set { this.values["WarningColorBlue"] = value; } }

        public string ExpiredColorAlpha { get { return this.Get("ExpiredColorAlpha"); } set { this.values["ExpiredColorAlpha"] = value; } }

        public string ExpiredColorRed { get { return this.Get("ExpiredColorRed"); } set { this.values["ExpiredColorRed"] = value; } }

        public string ExpiredColorGreen { get { return this.Get("ExpiredColorGreen"); } set { this.values["ExpiredColorGreen"] = value; } }

        public string ExpiredColorBlue { get { return this.Get("ExpiredColorBlue"); } set { this.values["ExpiredColorBlue"] = value; } }

        public string ModifiedColorAlpha { get { return this.Get("ModifiedColorAlpha"); } set { this.values["ModifiedColorAlpha"] = value; } }

        public string ModifiedColorRed { get { return this.Get("ModifiedColorRed"); } set { this.values["ModifiedColorRed"] = value; } }

        public string ModifiedColorGreen { get { return this.Get("ModifiedColorGreen"); } set { this.values["ModifiedColorGreen"] = value; } }

        public string ModifiedColorBlue { get { return this.Get("ModifiedColorBlue"); } set { this.values["ModifiedColorBlue"] = value; } }

        #endregion

        #region Methods

        /// <summary>
        /// Fails with a message when the LicB folder cannot be had or the file does not exist.
        /// Otherwise the result and message come from ReadXml, which replaces all values with those
        /// in the file.
        /// </summary>
        public bool Load(out string failureCause)
        {
            string file;
            if (!TryGetFile(out file, out failureCause))
            {
                return false;
            }

            if (!File.Exists(file))
            {
                failureCause = "The license borrowing configuration file '" + file + "' does not exist.";
                return false;
            }

            return this.ReadXml(file, out failureCause);
        }

        /// <summary>
        /// The &amp;&amp; stops at a missing folder, so report then holds the folder failure;
        /// otherwise WriteXml sets it.
        /// </summary>
        public bool Save(out string report)
        {
            string file;
            return TryGetFile(out file, out report) && this.WriteXml(file, out report);
        }

        public bool ImportIniFile(string path, out string message)
        {
            try
            {
                // Lines are trimmed, and empty lines and lines starting with ';' are dropped
                // before the section check, so comments may come before the header.
                List<string> lines = File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith(";")).ToList();
                if (lines.Count == 0 || !string.Equals(lines[0], IniSection, StringComparison.OrdinalIgnoreCase))
                {
                    message = "The file '" + path + "' is no license borrowing configuration: the section " + IniSection + " is missing.";
                    return false;
                }

                Dictionary<string, string> read = new Dictionary<string, string>();
                // Any malformed line aborts the whole import before a value changes. The key is
                // the text before the first '=', so 'Password=a=b' gives Password the value 'a=b'.
                // A key must match a name of Names exactly, letter case included, and a repeated
                // key keeps its last value.
                foreach (string line in lines.Skip(1))
                {
                    int separator = line.IndexOf('=');
                    if (separator <= 0 || !Names.Contains(line.Substring(0, separator).Trim()))
                    {
                        message = "The file '" + path + "' holds an invalid line: '" + line + "'.";
                        return false;
                    }

                    // Turns the literal \n sequences written by ExportIniFile back into line
                    // breaks.
                    read[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim().Replace("\\n", Environment.NewLine);
                }

                return this.Take(read, path, out message);
            }
            catch (Exception ex)
            {
                message = "Importing '" + path + "' failed: " + ex.Message;
                return false;
            }
        }

        public bool ImportXmlFile(string path, out string message)
        {
            // Reading into a fresh accessor keeps this one's values intact when the file cannot be
            // read or has another root, since ReadXml clears the values it fills.
            LicBConfigurationFileAccessor imported = new LicBConfigurationFileAccessor();
            return imported.ReadXml(path, out message) && this.Take(imported.values, path, out message);
        }

        public bool ExportIniFile(string path, out string message)
        {
            try
            {
                StringBuilder ini = new StringBuilder();
                ini.AppendLine(IniSection);
                foreach (string name in Names)
                {
                    // Every name is written, a missing one as 'Name='. Windows line breaks are
                    // replaced before single ones, so a CRLF becomes one \n with no carriage
                    // return left in front of it.
                    ini.AppendLine(name + "=" + this.Get(name).Replace("\r\n", "\\n").Replace("\n", "\\n"));
                }

                File.WriteAllText(path, ini.ToString());
                message = "The license borrowing configuration was exported to '" + path + "'.";
                return true;
            }
            catch (Exception ex)
            {
                message = "Exporting to '" + path + "' failed: " + ex.Message;
                return false;
            }
        }

        public bool ExportXmlFile(string path, out string message)
        {
            return this.WriteXml(path, out message);
        }

        /// <summary>
        /// Both outputs are always assigned; failureCause is empty on success.
        /// </summary>
        private static bool TryGetFile(out string file, out string failureCause)
        {
            DirectoryInfo licBFolder;
            file = null;
            failureCause = string.Empty;

            if (!ApplicationState.Instance.TryGetAppDataLicBFolder(out licBFolder))
            {
                failureCause = "The LicB folder could not be created.";
                return false;
            }

            file = Path.Combine(licBFolder.FullName, FileName);
            return true;
        }

        private string Get(string name)
        {
            string value;
            return this.values.TryGetValue(name, out value) && value != null ? value : string.Empty;
        }

        /// <summary>
        /// Takes imported settings; they must name a license server. The configuration is saved.
        /// </summary>
        private bool Take(Dictionary<string, string> read, string path, out string message)
        {
            // Both server address and port must be present in the imported settings with more than
            // white space, even if the current configuration already has them.
            string server;
            string port;
            if (!read.TryGetValue("ServerAddress", out server) || string.IsNullOrWhiteSpace(server)
                || !read.TryGetValue("ServerPort", out port) || string.IsNullOrWhiteSpace(port))
            {
                message = "The file '" + path + "' names no license server and port.";
                return false;
            }

            // Imported settings overwrite current ones, and a setting the file lacks keeps its
            // current value. The copy lets a failed save restore the values, so memory and file
            // stay in agreement.
            Dictionary<string, string> previous = new Dictionary<string, string>(this.values);
            foreach (KeyValuePair<string, string> entry in read)
            {
                this.values[entry.Key] = entry.Value;
            }

            string report;
            if (!this.Save(out report))
            {
                this.values = previous;
                message = report;
                return false;
            }

            message = "The license borrowing configuration was imported from '" + path + "'.";
            return true;
        }

        private bool ReadXml(string file, out string failureCause)
        {
            try
            {
                XElement root = XDocument.Load(file).Root;
                // Checked before Clear, so a file with a different root leaves the values
                // unchanged.
                if (root.Name != RootName)
                {
                    failureCause = "The file '" + file + "' is no license borrowing configuration.";
                    return false;
                }

                // Values are replaced, not merged: a setting without an element is removed and
                // then reads as empty.
                this.values.Clear();
                foreach (string name in Names)
                {
                    XElement element = root.Element(name);
                    if (element != null)
                    {
                        this.values[name] = element.Value;
                    }
                }

                failureCause = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                failureCause = "Reading '" + file + "' failed: " + ex.Message;
                return false;
            }
        }

        private bool WriteXml(string file, out string report)
        {
            try
            {
                // Every setting is written as an element in the order of Names, empty where it has
                // no value.
                new XDocument(new XElement(RootName, Names.Select(n => new XElement(n, this.Get(n))))).Save(file);
                report = "The license borrowing configuration was written to '" + file + "'.";
                return true;
            }
            catch (Exception ex)
            {
                report = "Writing '" + file + "' failed: " + ex.Message;
                return false;
            }
        }

        #endregion
    }
}
