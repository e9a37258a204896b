using System;
using System.IO;
using torneTec.SessionManagerGUI;
using torneTec.SessionManagerGUI.LicenseBorrowing;
using torneTec.SessionManagerGUI.LicenseInfoView.LicenseBorrowing.Validator;
using Xunit;

namespace InstallationManager.Tests
{
    public class BorrowingTests : IDisposable
    {
        private readonly string configFile;
        private readonly string exportFolder;

        public BorrowingTests()
        {
            Assert.True(ApplicationState.Instance.TryGetAppDataLicBFolder(out DirectoryInfo licB));
            this.configFile = Path.Combine(licB.FullName, "LicBConfiguration.xml");
            File.Delete(this.configFile);
            this.exportFolder = Path.Combine(Path.GetTempPath(), "imtests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(this.exportFolder);
        }

        public void Dispose()
        {
            File.Delete(this.configFile);
            Directory.Delete(this.exportFolder, true);
        }

        [Fact]
        public void ConfigurationIsSavedLoadedExportedAndImported()
        {
            LicBorrowingConfiguration config = new LicBorrowingConfiguration();
            config.Initialize();
            Assert.False(config.IsValid);

            config.ConfigAccessor.NotificationText = "Return your licences.\nThank you.";
            config.ConfigAccessor.Password = "admin";
            Assert.True(config.SaveSecureSettings("localhost", "27000", "admin@example.com", "14", out bool serverChanged));
            Assert.True(serverChanged);

            LicBorrowingConfiguration loaded = new LicBorrowingConfiguration();
            loaded.Initialize();
            Assert.True(loaded.IsValid);
            Assert.Equal("27000", loaded.GetServerPort());
            Assert.Equal(14, loaded.GetWarningDaysAsInt());
            Assert.True(loaded.IsPasswordIdentical("admin"));
            Assert.True(loaded.SaveNewPassword("secret"));
            Assert.False(loaded.IsAdminPassword("admin"));

            string ini = Path.Combine(this.exportFolder, "licb.ini");
            string xml = Path.Combine(this.exportFolder, "licb.xml");
            Assert.True(loaded.ExportConfigAsIni(ini, out string message), message);
            Assert.True(loaded.ExportConfigAsXml(xml, out message), message);

            Assert.True(loaded.SaveSecureSettings("otherhost", "1", "x@example.com", "3", out serverChanged));
            Assert.True(loaded.ImportConfigFromIni(ini, out message), message);
            Assert.Equal("localhost", loaded.GetServerName());
            Assert.Equal("Return your licences.\nThank you.".Replace("\n", Environment.NewLine), loaded.GetExpNotification().Replace("\r\n", Environment.NewLine));

            Assert.True(loaded.SaveSecureSettings("otherhost", "1", "x@example.com", "3", out serverChanged));
            Assert.True(loaded.ImportConfigFromXml(xml, out message), message);
            LicBorrowingConfiguration reloaded = new LicBorrowingConfiguration();
            reloaded.Initialize();
            Assert.Equal("localhost", reloaded.GetServerName());
            Assert.True(reloaded.IsAdminPassword("secret"));
        }

        [Fact]
        public void FilesThatAreNoConfigurationAreRefused()
        {
            LicBorrowingConfiguration config = new LicBorrowingConfiguration();
            config.Initialize();
            string ini = Path.Combine(this.exportFolder, "bad.ini");
            string xml = Path.Combine(this.exportFolder, "bad.xml");
            File.WriteAllText(ini, "ServerAddress=host\n");
            File.WriteAllText(xml, "<Other />");

            Assert.False(config.ImportConfigFromIni(ini, out string message));
            Assert.Contains("[LicenseBorrowing]", message);
            Assert.False(config.ImportConfigFromXml(xml, out message));
            File.WriteAllText(ini, "[LicenseBorrowing]\nMail=a@example.com\n");
            Assert.False(config.ImportConfigFromIni(ini, out message));
            Assert.False(File.Exists(this.configFile));
        }
    
        [Fact]
        public void ValidatorChecksServerPortAndNotificationPeriod()
        {
            Assert.True(LicBorValidator.IsServerIpValid("127.0.0.1", out string message));
            Assert.False(LicBorValidator.IsServerIpValid("0.0.0.0", out message));
            Assert.Contains("0.0.0.0 is invalid", message);

            Assert.True(LicBorValidator.IsServerPortValid("27000", out message));
            Assert.False(LicBorValidator.IsServerPortValid("0", out message));
            Assert.False(LicBorValidator.IsServerPortValid("64001", out message));
            Assert.False(LicBorValidator.IsServerPortValid("port", out message));

            Assert.True(LicBorValidator.IsNotificationPeriodValid("0", out message));
            Assert.False(LicBorValidator.IsNotificationPeriodValid("-1", out message));
            Assert.False(LicBorValidator.IsNotificationPeriodValid(" ", out message));
        }

        // Borrowing, returning and reading the borrowable licences are reached only behind the licence borrowing gate
        // (the vendor's FlexNet DLL beside the program), which no test passes; the server ping and the local borrow
        // state are reached before it.
        [Fact]
        public void ServerStandInRefusesTheConnection()
        {
            Assert.False(ApplicationState.Instance.IsConfiguredForLicenseBorrowing());
            Assert.False(LicenseBorrowingServer.Instance.Connected("127.0.0.1", "27000"));
            Assert.Empty(LicenseBorrowingServer.Instance.GetLocalBorrowingInfo());
        }
}
}
