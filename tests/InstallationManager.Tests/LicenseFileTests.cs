/*
 * Checks how runtime licence files are read and written through RuntimeLicenseFileAccessor, and
 * how delivered licences are merged into an installed file through RuntimeLicenseViewModel. Each
 * test works on files inside its own TestData folder, so they can be rewritten freely.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using torneTec.SessionManagerGUI.FileAccessor;
using torneTec.SessionManagerGUI.LicenseInfoView;
using torneTec.SessionManagerInterfaces;
using Xunit;

namespace InstallationManager.Tests
{
    public class LicenseFileTests
    {
        [Fact]
        public void LicenseDspIsReadAndSavedSorted()
        {
            using (TestData data = new TestData(false))
            {
                string file = data.PathOf("Sets/TargetLink_5.2/Licenses/license.dsp");
                RuntimeLicenseFileAccessor accessor = new RuntimeLicenseFileAccessor();

                // TryLoad parses each line into an item; the demo entry must be expired and must
                // carry its dongle number without the #W prefix that the file line has.
                Assert.True(accessor.TryLoad(file));
                RuntimeLicenseItem demo = accessor.RuntimeLicenseItems.Single(i => i.Name == "TL_Demo");
                Assert.True(demo.IsExpired);
                Assert.Equal("123456", demo.DongleNumber);
                Assert.True(accessor.RuntimeLicenseItems.Single(i => i.Name == "TL_Network").IsNetworkLicense);

                // A deactivated item is saved as a line commented out with "# ", and the saved
                // file puts it after the active lines, at index 4 behind the network licence at
                // index 3.
                demo.IsActive = false;
                Assert.True(accessor.Save());

                string[] lines = File.ReadAllLines(file);
                Assert.StartsWith("TL_Free:", lines[0]);
                Assert.StartsWith("TL_Network:", lines[3]);
                Assert.Equal("# TL_Demo: DEMO, 01/31/2020, , Expired evaluation, #W123456, 5.2", lines[4]);
            }
        }

        [Fact]
        public void LineWithoutSixFieldsIsRefused()
        {
            using (TestData data = new TestData(false))
            {
                string file = data.PathOf("bad.dsp");
                // This line has four comma-separated fields instead of six, so loading the whole
                // file must fail.
                File.WriteAllText(file, "TargetLink: FULL, , #W1, 5.2\n");
                Assert.False(new RuntimeLicenseFileAccessor().TryLoad(file));
            }
        }

        [Fact]
        public void RenewAndAddAddsOnlyMissingLicensesOfInstalledNames()
        {
            using (TestData data = new TestData())
            {
                // The table is filled from the test's sets before licences are promoted.
                RuntimeLicenseViewModel.RefreshForRestore();
                IInstallationSet set = data.Server.InstallationSets.Single(s => s.DisplayName == "TargetLink 5.2");
                string installed = set.LicenseFilePaths.Single();
                Directory.CreateDirectory(data.PathOf("delivered"));
                string delivered = data.PathOf("delivered/license.dsp");
                File.WriteAllLines(delivered, new[]
                {
                    "TargetLink: FULL, , , Node-locked TargetLink, #W123456, 5.2",
                    "TargetLink: FULL, , , Second dongle, #W777, 5.2",
                    "Unknown_Module: FULL, , , New module, #W777, 5.2",
                    "TargetLink: FULL, , , Not chosen, #W888, 5.2",
                });

                // Only the listed dongles are considered, and only names already installed are
                // added. The 777 line is added, the node-locked line already present is not
                // duplicated, the unknown module is skipped and dongle 888 is ignored.
                Assert.True(RuntimeLicenseViewModel.PromoteAndAddLicenses(
                    new List<string> { "123456", "777" }, new List<IInstallationSet> { set }, new List<string> { delivered },
                    RuntimeLicenseViewModel.RenewAndAddStrategy.AddAccordingInstalledLicense));

                string[] lines = File.ReadAllLines(installed);
                Assert.Contains("TargetLink: FULL, , , Second dongle, #W777, 5.2", lines);
                Assert.Single(lines, l => l.StartsWith("TargetLink: FULL, , , Node-locked"));
                Assert.DoesNotContain(lines, l => l.StartsWith("Unknown_Module"));
                Assert.DoesNotContain(lines, l => l.Contains("#W888"));

                // With ForceAddAll the unknown module is added too, so this strategy skips the
                // installed-name check.
                Assert.True(RuntimeLicenseViewModel.PromoteAndAddLicenses(
                    new List<string> { "777" }, new List<IInstallationSet> { set }, new List<string> { delivered },
                    RuntimeLicenseViewModel.RenewAndAddStrategy.ForceAddAll));
                Assert.Contains("Unknown_Module: FULL, , , New module, #W777, 5.2", File.ReadAllLines(installed));
            }
        }
    }
}
