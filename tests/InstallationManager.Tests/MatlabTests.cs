/*
 * Runs the Matlab view models and MatlabInstallationInfo objects against a temporary copy of the
 * example data, which TestData connects to the shared ApplicationState. The tests list, validate,
 * add and remove installations, and switch a Matlab's hook and integrations. They also prefer one
 * Matlab for a set and keep recent paths in the user settings. Steps whose own methods name WPF
 * types are reached through TestData.CallPrivate. The settings test writes back the value it
 * changes.
 */
using System.IO;
using System.Linq;
using torneTec.SessionManagerGUI;
using torneTec.SessionManagerGUI.InstallationsVM;
using torneTec.SessionManagerGUI.MatlabInstallationsView;
using torneTec.SessionManagerGUI.MatlabInstallationsVM;
using torneTec.SessionManagerGUI.SessionManagerView;
using torneTec.SessionManagerInterfaces;
using Xunit;

namespace InstallationManager.Tests
{
    public class MatlabTests
    {
        [Fact]
        public void MatlabTabListsAddsAndRemovesInstallations()
        {
            // Disposing deletes the copied folder; the constructor also connects, so Initialize
            // below sees this copy's server.
            using (TestData data = new TestData())
            {
                MatlabInstallationsViewModel viewModel = new MatlabInstallationsViewModel();
                viewModel.Initialize(data.Server);
                Assert.Equal(2, viewModel.MlInstallations.Count);
                MatlabInstallationInfo r2023a = viewModel.MlInstallations.Single(m => m.Release == "R2023a");
                Assert.Equal("9.14.0.2206163", r2023a.MatlabVersion);
                Assert.Equal("64 Bit", r2023a.BitVersion);
                Assert.Equal("integrated", r2023a.IntegrationStatus);
                Assert.Equal("Remove", r2023a.ActionText);

                string copy = data.PathOf("Matlab/R2024b");
                // CreateDirectory makes the R2024b folder and its bin subfolder but no files, so
                // the path passes through both invalid states before it becomes valid.
                Directory.CreateDirectory(Path.Combine(copy, "bin"));
                // A folder that does not exist gives the first message, and the existing folder
                // without matlab.exe and VersionInfo.xml gives the second, so the two checks are
                // told apart.
                viewModel.CurrentMatlabPath = Path.Combine(copy, "missing");
                Assert.Equal(torneTec.SessionManagerGUI.Properties.Resources.Info_InvalidMatlabInstallationPath, viewModel.CurrentMatlabPathValidationStatusMessage);
                viewModel.CurrentMatlabPath = copy;
                Assert.Equal(torneTec.SessionManagerGUI.Properties.Resources.Info_InvalidMatlabInstallationPath_1, viewModel.CurrentMatlabPathValidationStatusMessage);

                File.WriteAllText(Path.Combine(copy, "bin", "matlab.exe"), string.Empty);
                File.WriteAllText(Path.Combine(copy, "VersionInfo.xml"), "<MathWorks_version_info><version>24.2.0.1</version><release>R2024b</release></MathWorks_version_info>");
                // The same path is assigned again, and the message only turns empty because the
                // setter validates once more after the two files were written.
                viewModel.CurrentMatlabPath = copy;
                Assert.Equal(copy, viewModel.CurrentMatlabPath);
                Assert.Equal(string.Empty, viewModel.CurrentMatlabPathValidationStatusMessage);

                // AddMatlabInstallationByPath and the removal handler name WPF types; these are their steps on a valid path.
                // The same path added again is not listed twice, but selected.
                for (int i = 0; i < 2; i++)
                {
                    // Two calls on one path: Single below proves the second adds no entry.
                    TestData.CallPrivate(typeof(MatlabInstallationsViewModel), viewModel, "CreateMatlabInstallationInfo", copy);
                }

                MatlabInstallationInfo added = viewModel.MlInstallations.Single(m => m.MatlabRootDirectory == copy);
                Assert.Same(added, viewModel.SelectedMlInstallation);
                Assert.Equal("R2024b", added.Release);
                // The release comes from VersionInfo.xml; the bit version derived for this folder
                // is 32 Bit, unlike the example R2023a.
                Assert.Equal("32 Bit", added.BitVersion);
                // A second view model reading the server lists three entries, so the addition
                // reached the server's data and not only this view model's list.
                MatlabInstallationsViewModel reopened = new MatlabInstallationsViewModel();
                reopened.Initialize(data.Server);
                Assert.Equal(3, reopened.MlInstallations.Count);

                TestData.CallPrivate(typeof(MatlabInstallationsViewModel), viewModel, "PerformUserRequestToDeleteMatlabIntegrationEntry", added);
                // The removal went through the first view model, and Update makes the second
                // re-read the server, which lists two again.
                reopened.Update();
                Assert.Equal(2, reopened.MlInstallations.Count);
            }
        }

        [Fact]
        public void HookIsAddedAndRemovedWithTheIntegrationsOfTheMatlab()
        {
            using (TestData data = new TestData())
            {
                MatlabInstallationInfo r2023a = new MatlabInstallationInfo(data.PathOf("Matlab/R2023a"));
                string hook = data.PathOf("Matlab/R2023a/toolbox/local/tornetec_startup.m");
                string targetLink = data.PathOf("Sets/TargetLink_5.2");
                Assert.True(r2023a.IsActionEnabled);
                Assert.True(r2023a.CanRemoveDsMatlabHook);

                // Removing the hook deletes the startup file and turns the action into Add. It
                // also ends the TargetLink set's integration with this Matlab, as the integration
                // manager reports.
                r2023a.RemoveDsMatlabHook();
                Assert.False(File.Exists(hook));
                Assert.Equal("Add", r2023a.ActionText);
                Assert.False(ApplicationState.Instance.MatlabIntegrationManager.IsIntegrated(targetLink, r2023a.MatlabRootDirectory));

                r2023a.AddDsMatlabHook();
                Assert.True(File.Exists(hook));
                Assert.Equal("integrated", r2023a.IntegrationStatus);

                // A release before R2007b cannot be acted on, and its status message says why.
                MatlabInstallationInfo r2007a = new MatlabInstallationInfo(data.PathOf("Matlab/R2007a"));
                Assert.False(r2007a.IsActionEnabled);
                Assert.Contains(torneTec.SessionManagerGUI.Properties.Resources.MlInt_MatlabBefore2007b, r2007a.IntegrationStatusMessage);
            }
        }

        [Fact]
        public void SetsAreIntegratedWithAMatlabAndPreferIt()
        {
            // Not connected yet: the server reads MatlabIntegration.xml when Connect creates it,
            // so the file is edited first.
            using (TestData data = new TestData(false))
            {
                // Checking an integration box asks about the MATLAB's support in a message box, which can't run here:
                // the RCP set is integrated with both MATLABs in its data.
                string integrations = data.PathOf("MatlabIntegration.xml");
                // Replace puts two Integration elements in front of the closing tag of the copied
                // file.
                File.WriteAllText(integrations, File.ReadAllText(integrations).Replace("</MatlabIntegration>",
                    "<Integration Set=\"Sets/RCP_HIL_2024-B\" Matlab=\"Matlab/R2023a\" /><Integration Set=\"Sets/RCP_HIL_2024-B\" Matlab=\"Matlab/R2007a\" /></MatlabIntegration>"));
                data.Connect();
                InstallationSetInfo rcp = new InstallationSetInfo(data.Server.InstallationSets.Single(s => s.DisplayName == "RCP and HIL 2024-B"));
                InstallationsViewModel viewModel = new InstallationsViewModel();

                // With the default filter only R2023a is listed, so Single succeeds. Clearing
                // ShowAvailableMatlabInstallationsOnly brings in R2007a, which cannot be
                // connected.
                viewModel.AssembleMatlabIntegrationInfos(rcp);
                MatlabIntegrationInfo info = viewModel.MatlabIntegrationInfos.Single();
                Assert.Equal("R2023a (64 Bit)", info.Release);
                Assert.True(info.IsIntegrated);
                viewModel.ShowAvailableMatlabInstallationsOnly = false;
                MatlabIntegrationInfo second = viewModel.MatlabIntegrationInfos.Single(m => m.MatlabRootDirectory == data.PathOf("Matlab/R2007a"));
                Assert.False(second.IsMatlabInstallationConnectable);

                // Preferring R2007a takes the preference away from R2023a rather than sharing it,
                // and ending the integration clears it again.
                second.IsPreferred = true;
                Assert.True(second.IsPreferred);
                Assert.False(info.IsPreferred);
                second.IsIntegrated = false;
                Assert.False(second.IsIntegrated);
                Assert.False(second.IsPreferred);
            }
        }

        [Fact]
        public void RecentlyUsedPathsKeepTheLastFourWithoutDuplicates()
        {
            // The settings are saved to the user's profile, so the old value is kept and written
            // back in finally.
            string saved = torneTec.SessionManagerGUI.Properties.Settings.Default.MruMatlabPath;
            try
            {
                MruMatlabPathManager mru = new MruMatlabPathManager();
                // Worked sequence: a and b give a, b. Adding a again moves it behind b, giving b,
                // a. Then c and d make four, and e pushes out the oldest, b, leaving a, c, d, e.
                foreach (string path in new[] { "a", "b", "a", "c", "d", "e" })
                {
                    mru.MRUHandler(path);
                }

                Assert.Equal(new[] { "a", "c", "d", "e" }, mru.MruMatlabPaths);
                // Saving joins the list with semicolons, and LoadSettingsToMRU splits that string
                // back into the same order.
                mru.SaveMRUToSettings();
                Assert.Equal("a;c;d;e", torneTec.SessionManagerGUI.Properties.Settings.Default.MruMatlabPath);

                MruMatlabPathManager loaded = new MruMatlabPathManager();
                loaded.LoadSettingsToMRU();
                Assert.Equal(mru.MruMatlabPaths, loaded.MruMatlabPaths);
            }
            finally
            {
                torneTec.SessionManagerGUI.Properties.Settings.Default.MruMatlabPath = saved;
                torneTec.SessionManagerGUI.Properties.Settings.Default.Save();
            }
        }
    }
}
