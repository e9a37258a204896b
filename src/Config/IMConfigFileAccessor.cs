using System;
using System.IO;
using System.Xml.Linq;
using torneTec.SessionManagerGUI.UserMessages;

namespace torneTec.SessionManagerGUI.Config
{
    /// <summary>
    /// Reads the configuration file IMConfig.xml of the config folder, e.g.
    /// &lt;IMConfiguration Verbose="true" ShowDevelopTab="true" ShowLicenseTab="false" ShowLogFile="false" /&gt;.
    /// </summary>
    public class IMConfigFileAccessor
    {
        public const string FileName = "IMConfig.xml";

        /// <summary>
        /// Reads the configuration file.
        /// </summary>
        /// <param name="config">The configuration read; all settings off where there is no file.</param>
        /// <returns><c>true</c> if the file was read.</returns>
        public bool TryLoad(out IMConfiguration config)
        {
            config = new IMConfiguration();

            try
            {
                DirectoryInfo configFolder;
                if (!ApplicationState.Instance.TryGetAppDataConfigFolder(out configFolder))
                {
                    return false;
                }

                string file = Path.Combine(configFolder.FullName, FileName);
                if (!File.Exists(file))
                {
                    return false;
                }

                XElement root = XDocument.Load(file).Root;
                config.Verbose = (bool?)root.Attribute("Verbose") ?? false;
                config.ShowDevelopTab = (bool?)root.Attribute("ShowDevelopTab") ?? false;
                config.ShowLicenseTab = (bool?)root.Attribute("ShowLicenseTab") ?? false;
                config.ShowLogFile = (bool?)root.Attribute("ShowLogFile") ?? false;
                return true;
            }
            catch (Exception ex)
            {
                config = new IMConfiguration();
                MessageHandler.Instance.WriteExceptionToLog("Failed reading the configuration file.", ex, true);
                return false;
            }
        }
    }
}
