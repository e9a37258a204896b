namespace torneTec.SessionManagerGUI.LicBConfigManager
{
    /// <summary>
    /// Creates the accessor of the license borrowing configuration.
    /// </summary>
    public class LicenseBorrowingConfigManager
    {
        /// <summary>
        /// Creates an accessor of the configuration file in the LicB folder.
        /// </summary>
        public ILicBConfigurationAccessor CreateConfigAccessor()
        {
            return new LicBConfigurationFileAccessor();
        }
    }
}
