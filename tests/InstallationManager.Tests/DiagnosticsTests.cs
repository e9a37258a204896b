using System.IO;
using System.Linq;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.Zip;
using torneTec.SessionManagerGUI;
using torneTec.SessionManagerGUI.AppExtensionGUI;
using torneTec.SessionManagerGUI.SupportWizardVM;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerGUI.Utils;
using torneTec.SessionManagerGUI.Validator;
using torneTec.SupportManager.Interfaces;
using Xunit;

namespace InstallationManager.Tests
{
    public class DiagnosticsTests
    {
        [Fact]
        public void SupportInformationIsCollectedAndSavedAsZipWithTheLogFiles()
        {
            using (TestData data = new TestData())
            {
                ApplicationState.Instance.SupportManager = new torneTec.SupportManager.SupportManager(data.Server, ApplicationState.Instance.DemandSessionManagerTempFolder().FullName);
                SupportWizardViewModel viewModel = new SupportWizardViewModel();
                Assert.True(viewModel.Initialize());
                MessageHandler.Instance.WriteToLog("Support information test.", true);
                string faultLog = data.PathOf("fault.log");
                File.WriteAllText(faultLog, "access violation");

                var information = viewModel.CollectSupportInformation(faultLog);
                Assert.IsAssignableFrom<IGeneralSupportInformation>(information[0]);
                Assert.Equal(6, information.OfType<IInstallationSetSupportInformation>().Count());
                string zipFile = data.PathOf("support.zip");
                viewModel.SaveSupportInformation(information, zipFile);

                using (ZipFile zip = new ZipFile(zipFile))
                {
                    string[] names = zip.Cast<ZipEntry>().Select(e => e.Name).ToArray();
                    Assert.Contains("Files/InstallationManager.log", names);
                    Assert.Contains("Files/fault.log", names);
                    Assert.Contains(names, n => n.EndsWith("_TargetLink 5.2.txt"));
                }
            }
        }

        [Fact]
        public void LogDumperWritesTheMatlabConfigurationPaths()
        {
            using (TestData data = new TestData())
            {
                ApplicationState.Instance.StartUp(new[] { "/Verbose" });
                new LogDumper(data.Server).WriteToLogFile();

                string log = File.ReadAllText(MessageHandler.Instance.LogFile);
                Assert.Contains("MlConfigPath:'TargetLink 5.2' ## 'TargetLink Blockset' ## '" + Path.Combine(data.PathOf("Sets/TargetLink_5.2"), "Matlab", "TlBs") + "'", log);
                Assert.DoesNotContain("MlConfigPath:'ControlDesk", log);
            }
        }

        [Fact]
        public void RestrictionsListTheLicenceFilesThatCannotBeWritten()
        {
            using (TestData data = new TestData(false))
            {
                string sets = data.PathOf(torneTec.SessionManager.InstallationSetServer.DataFileName);
                XDocument document = XDocument.Load(sets);
                document.Root.Elements("InstallationSet").Last().Element("LicenseFile").SetAttributeValue("Path", "Missing/license.dsp");
                document.Save(sets);
                torneTec.SessionManager.InstallationSetServer server = new torneTec.SessionManager.InstallationSetServer(data.Folder);
                ApplicationState.Instance.SessionManager = server;

                PreconditionValidator.Instance.Initialize(server);

                Assert.True(PreconditionValidator.Instance.HasRestrictions);
                Assert.Contains(PreconditionValidator.Instance.Restrictions, r => r.Restriction == "Runtime licences can't be modified.");
                Assert.True(PreconditionValidator.Instance.AreUserAnnotationsModifyable);

                File.WriteAllText(sets, File.ReadAllText(sets).Replace("Missing/license.dsp", "Licenses/license.dsp"));
                PreconditionValidator.Instance.Initialize(new torneTec.SessionManager.InstallationSetServer(data.Folder));
                Assert.DoesNotContain(PreconditionValidator.Instance.Restrictions, r => r.Restriction == "Runtime licences can't be modified.");
            }
        }

        [Fact]
        public void AppExtensionsOfAllSetsAreListed()
        {
            using (TestData data = new TestData())
            {
                AppExtViewModel viewModel = new AppExtViewModel(data.Server);
                viewModel.ReInit();

                Assert.Equal(new[] { "Bus Manager", "Sensor Simulation" }, viewModel.AppExtensions.Select(a => a.DisplayName));
                Assert.Equal(new[] { "ConfigurationDesk", "ControlDesk" }, viewModel.AppExtensions[0].Applications);
            }
        }
    }
}
