/*
 * Exercises the licence borrowing configuration, its validator and the server usage view model
 * against real files. The constructor asks ApplicationState for the per-user borrowing folder and
 * points at the configuration XML there. It also makes a fresh temp folder for exports. Dispose
 * removes both after every test, so each test starts without a saved configuration. The first test
 * chains save, reload, password change, INI and XML export, an overwrite and two imports, so each
 * step depends on the file the step before it wrote.
 */
using System;
using System.IO;
using System.Reflection;
using torneTec.SessionManagerGUI;
using torneTec.SessionManagerGUI.LicenseBorrowing;
using torneTec.SessionManagerGUI.LicenseInfoView.LicenseBorrowing;
using torneTec.SessionManagerGUI.LicenseInfoView.LicenseBorrowing.Validator;
using Xunit;

namespace InstallationManager.Tests
{
    public class BorrowingTests : IDisposable
    {
        /// <summary>
        /// The configuration file is written by the code under test; deleting it in Dispose keeps a
        /// saved state from reaching the next test, whose first assert expects none.
        /// </summary>
        private readonly string configFile;
        private readonly string exportFolder;

        public BorrowingTests()
        {
            Assert.True(ApplicationState.Instance.TryGetAppDataLicBFolder(out DirectoryInfo licB));
            this.configFile = Path.Combine(licB.FullName, "LicBConfiguration.xml");
            // The "N" format gives the GUID as hex digits without dashes, so every test instance
            // gets its own export folder under imtests.
            this.exportFolder = Path.Combine(Path.GetTempPath(), "imtests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(this.exportFolder);
        }

        public void Dispose()
        {
            // File.Delete does not throw for a missing file, so tests that never save still clean
            // up; the recursive Directory.Delete also removes every exported file.
            File.Delete(this.configFile);
            Directory.Delete(this.exportFolder, true);
        }

        [Fact]
        public void ConfigurationIsSavedLoadedExportedAndImported()
        {
            LicBorrowingConfiguration config = new LicBorrowingConfiguration();
            config.Initialize();
            // Nothing has been saved yet, so a fresh configuration must report itself invalid.
            Assert.False(config.IsValid);

            config.ConfigAccessor.NotificationText = "Return your licences.\nThank you.";
            config.ConfigAccessor.Password = "admin";
            Assert.True(config.SaveSecureSettings("localhost", "27000", "admin@example.com", "14", out bool serverChanged));
            // No server was stored before this save, so the change flag must be set.
            Assert.True(serverChanged);

            // A second instance can only see what the first wrote to disk, so the asserts that
            // follow check the file round trip rather than in-memory state.
            LicBorrowingConfiguration loaded = new LicBorrowingConfiguration();
            loaded.Initialize();
            Assert.True(loaded.IsValid);
            Assert.Equal("27000", loaded.GetServerPort());
            Assert.Equal(14, loaded.GetWarningDaysAsInt());
            Assert.True(loaded.IsPasswordIdentical("admin"));
            Assert.True(loaded.SaveNewPassword("secret"));
            // After the password is changed, the old one must no longer count as the admin
            // password.
            Assert.False(loaded.IsAdminPassword("admin"));

            string ini = Path.Combine(this.exportFolder, "licb.ini");
            string xml = Path.Combine(this.exportFolder, "licb.xml");
            Assert.True(loaded.ExportConfigAsIni(ini, out string message), message);
            Assert.True(loaded.ExportConfigAsXml(xml, out message), message);

            // Overwriting with other values first means the later import must restore the server
            // name from the file rather than leave it untouched.
            Assert.True(loaded.SaveSecureSettings("otherhost", "1", "x@example.com", "3", out serverChanged));
            string bad = Path.Combine(this.exportFolder, "bad.ini");
            File.WriteAllText(bad, "ServerAddress=host\n");
            // An INI without the section header must be refused, and the message must name the
            // expected section.
            Assert.False(loaded.ImportConfigFromIni(bad, out message));
            Assert.Contains("[LicenseBorrowing]", message);
            // Spaces are put around the equals sign and after the value, so the import has to trim
            // keys and values for the name to read back as exactly localhost.
            File.WriteAllText(ini, File.ReadAllText(ini).Replace("ServerAddress=localhost", "ServerAddress = localhost "));
            Assert.True(loaded.ImportConfigFromIni(ini, out message), message);
            Assert.Equal("localhost", loaded.GetServerName());
            // Both sides are brought to the platform line ending, because the multi-line
            // notification may come back from the INI with CRLF.
            Assert.Equal("Return your licences.\nThank you.".Replace("\n", Environment.NewLine), loaded.GetExpNotification().Replace("\r\n", Environment.NewLine));

            Assert.True(loaded.SaveSecureSettings("otherhost", "1", "x@example.com", "3", out serverChanged));
            Assert.True(loaded.ImportConfigFromXml(xml, out message), message);
            // Reading from disk again shows the XML import was saved, including the password that
            // was changed before the export.
            LicBorrowingConfiguration reloaded = new LicBorrowingConfiguration();
            reloaded.Initialize();
            Assert.Equal("localhost", reloaded.GetServerName());
            Assert.True(reloaded.IsAdminPassword("secret"));
        }

        [Fact]
        public void ValidatorChecksServerPortAndNotificationPeriod()
        {
            Assert.True(LicBorValidator.IsServerIpValid("127.0.0.1", out string message));
            Assert.False(LicBorValidator.IsServerIpValid("0.0.0.0", out message));
            // The rejected address must be named in the message.
            Assert.Contains("0.0.0.0 is invalid", message);

            Assert.True(LicBorValidator.IsServerPortValid("27000", out message));
            // Ports are accepted only inside a range that excludes 0 and 64001, and non-numeric
            // text fails.
            Assert.False(LicBorValidator.IsServerPortValid("0", out message));
            Assert.False(LicBorValidator.IsServerPortValid("64001", out message));
            Assert.False(LicBorValidator.IsServerPortValid("port", out message));

            // Zero days is a valid period, while negative or blank input is refused.
            Assert.True(LicBorValidator.IsNotificationPeriodValid("0", out message));
            Assert.False(LicBorValidator.IsNotificationPeriodValid("-1", out message));
            Assert.False(LicBorValidator.IsNotificationPeriodValid(" ", out message));
        }

        // The tab shows only behind the licence borrowing gate (the vendor's FlexNet DLL beside the program), which no
        // test passes; behind it, LicenseBorrowingServer.Initialize names the server's licence file, here the test does.
        [Fact]
        public void ServerUsageRefusedByTheServerIsAFailure()
        {
            Assert.False(ApplicationState.Instance.IsConfiguredForLicenseBorrowing());
            // The field is private, so reflection sets it on the singleton; the test never creates
            // a file at the path it points to.
            FieldInfo datFile = typeof(LicenseBorrowingServer).GetField("licBDatFile", BindingFlags.NonPublic | BindingFlags.Instance);
            datFile.SetValue(LicenseBorrowingServer.Instance, new FileInfo(Path.Combine(this.exportFolder, "licb.dat")));
            try
            {
                // With that licence file set, preparing the refresh must fail and leave the table
                // empty.
                Assert.False(FNLServerUsageInfoViewModel.PrepareRefreshTable());
                Assert.Empty(FNLServerUsageInfoViewModel.Table);
            }
            finally
            {
                // Resetting the field to null in finally keeps it from leaking to other tests even
                // when an assert throws.
                datFile.SetValue(LicenseBorrowingServer.Instance, null);
            }
        }
    }
}
