/*
 * Tests the support wizard, the log dumper, the precondition validator and the app extension view
 * model against the installation sets that TestData provides. Each test creates its own TestData
 * in a using block, so the data is disposed at the end. Most of the code under test is reached
 * through singletons such as ApplicationState, MessageHandler and PreconditionValidator, and the
 * tests set or reset their state explicitly.
 */
using System.IO;
using System.Linq;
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
                // The support manager is replaced with one bound to the test server and its temp
                // folder, so collection only sees the test's installation sets.
                ApplicationState.Instance.SupportManager = new torneTec.SupportManager.SupportManager(data.Server, ApplicationState.Instance.DemandSessionManagerTempFolder().FullName);
                SupportWizardViewModel viewModel = new SupportWizardViewModel();
                Assert.True(viewModel.Initialize());
                // A log line is written first so the log file exists with content before it is
                // collected.
                MessageHandler.Instance.WriteToLog("Support information test.", true);
                string faultLog = data.PathOf("fault.log");
                File.WriteAllText(faultLog, "access violation");

                // The fault log is passed in as an extra file. The result must start with general
                // information, hold six installation set groups and end with a general group whose
                // single category lists the fault log.
                var information = viewModel.CollectSupportInformation(faultLog);
                Assert.IsAssignableFrom<IGeneralSupportInformation>(information[0]);
                Assert.Equal(6, information.OfType<IInstallationSetSupportInformation>().Count());
                ISupportInformationGroup logFiles = information.Last();
                Assert.IsAssignableFrom<IGeneralSupportInformation>(logFiles);
                Assert.Contains(logFiles.Categories.Single().Items, i => i.FilePath == faultLog);
                string zipFile = data.PathOf("support.zip");
                viewModel.SaveSupportInformation(information, zipFile);

                // Entries are checked by name: collected files go under Files/, and each
                // installation set gets a text entry whose name ends with its display name.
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
                // StartUp runs with the /Verbose argument before the dump, and the test then reads
                // the log file that MessageHandler reports.
                ApplicationState.Instance.StartUp(new[] { "/Verbose" });
                new LogDumper(data.Server).WriteToLogFile();

                string log = File.ReadAllText(MessageHandler.Instance.LogFile);
                // The expected entry joins the set's display name, a component name and a path
                // under the set's folder with ##; no entry may start with the other set's name.
                Assert.Contains("MlConfigPath:'TargetLink 5.2' ## 'TargetLink Blockset' ## '" + Path.Combine(data.PathOf("Sets/TargetLink_5.2"), "Matlab", "TlBs") + "'", log);
                Assert.DoesNotContain("MlConfigPath:'ControlDesk", log);
            }
        }

        [Fact]
        public void RestrictionsListTheValidatorsOwnRestriction()
        {
            using (TestData data = new TestData())
            {
                const string annotations = "The modification of an installation set's user annotation is disabled.";
                Assert.True(ApplicationState.Instance.TryGetAppDataPath(out DirectoryInfo appData));
                string moved = appData.FullName + ".moved";
                // Moving the app data folder away makes it unavailable while Initialize runs, and
                // the validator must then list the annotation restriction.
                Directory.Move(appData.FullName, moved);
                try
                {
                    PreconditionValidator.Instance.Initialize(data.Server);
                    Assert.True(PreconditionValidator.Instance.HasRestrictions);
                    Assert.Contains(PreconditionValidator.Instance.Restrictions, r => r.Restriction == annotations);
                    Assert.False(PreconditionValidator.Instance.AreUserAnnotationsModifyable);
                }
                finally
                {
                    // Moving it back in finally restores the folder even if an assert fails; the
                    // second Initialize then shows that the restriction goes away.
                    Directory.Move(moved, appData.FullName);
                }

                PreconditionValidator.Instance.Initialize(data.Server);
                Assert.DoesNotContain(PreconditionValidator.Instance.Restrictions, r => r.Restriction == annotations);
            }
        }

        [Fact]
        public void AppExtensionsOfAllSetsAreListed()
        {
            using (TestData data = new TestData())
            {
                AppExtViewModel viewModel = new AppExtViewModel(data.Server);
                // ReInit fills AppExtensions, which must list exactly these two display names in
                // this order, and the first must name these two applications in order.
                viewModel.ReInit();

                Assert.Equal(new[] { "Bus Manager", "Sensor Simulation" }, viewModel.AppExtensions.Select(a => a.DisplayName));
                Assert.Equal(new[] { "ConfigurationDesk", "ControlDesk" }, viewModel.AppExtensions[0].Applications);
            }
        }
    }
}
