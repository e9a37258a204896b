/*
 * Checks the set list that the Session Manager view shows, working on InstallationSetInfo wrappers
 * over the sets of a temporary, connected copy of the example data. The tests read the listed
 * columns and follow how the enabled actions change when a set is activated, deactivated or
 * removed. They also save and reload user annotations through a file in the redirected app data
 * folder. Finally they check that the classic integration state is read from configuration files
 * the test writes into the classic set's Matlab\Local folder.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using torneTec.SessionManager;
using torneTec.SessionManagerGUI;
using torneTec.SessionManagerGUI.InstallationsVM;
using torneTec.SessionManagerGUI.SessionManagerView;
using torneTec.SessionManagerInterfaces;
using torneTec.SessionManagerInterfaces.Enums;
using torneTec.SessionManagerInterfaces.Exceptions;
using Xunit;

namespace InstallationManager.Tests
{
    public class SessionManagerTests
    {
        // InstallationsViewModel.Initialize and its actions name WPF's MessageBox types, so they can't run here:
        // the tests go through the InstallationSetInfo objects it builds, one for each set of the Session Manager.
        private static ObservableCollection<InstallationSetInfo> InfosOf(InstallationSetServer server)
        {
            // Each call makes new wrappers, so a value set on one collection reaches another only
            // through the annotation file.
            return new ObservableCollection<InstallationSetInfo>(server.InstallationSets.Select(s => new InstallationSetInfo(s)));
        }

        [Fact]
        public void SetsAreListedWithCategoryVersionPlatformAndActiveState()
        {
            using (TestData data = new TestData())
            {
                ObservableCollection<InstallationSetInfo> infos = InfosOf(data.Server);

                // The example data holds six sets.
                Assert.Equal(6, infos.Count);
                InstallationSetInfo targetLink = infos.Single(i => i.DisplayName == "TargetLink 5.2");
                Assert.Equal("TargetLink", targetLink.CategoryDisplayName);
                Assert.Equal("64 Bit", targetLink.Platform);
                Assert.True(targetLink.DependsOnMatlab);
                // The TargetLink set reads as active, with a note on the Matlab release tied to
                // the classic set.
                Assert.Equal("yes (Note: MATLAB R2007a is associated with torneTec classic 2007)", targetLink.Active);
                Assert.Equal("7.9 pre-release", infos.Single(i => i.Type == InstallationSetKind.ControlDeskInstallationSet).Version);
                Assert.Equal("ControlDesk Next Generation", infos.Single(i => i.Type == InstallationSetKind.ControlDeskInstallationSet).CategoryDisplayName);
                // In the example data the RcpAndHil set has a preferred Matlab and the TornetecMl
                // set has none.
                Assert.True(infos.Single(i => i.Type == InstallationSetKind.RcpAndHil).HasPreferredMatlab);
                Assert.False(infos.Single(i => i.Type == InstallationSetKind.TornetecMl).HasPreferredMatlab);
            }
        }

        [Fact]
        public void ActionsFollowTheSetsStateAndRemoveDropsTheSet()
        {
            using (TestData data = new TestData())
            {
                ObservableCollection<InstallationSetInfo> infos = InfosOf(data.Server);
                InstallationSetInfo controlDesk = infos.Single(i => i.DisplayName == "ControlDesk 2023-A");
                InstallationSetInfo classic = infos.Single(i => i.Type == InstallationSetKind.torneTecClassic);
                // The counter shows that the wrapper raises PropertyChanged when the set
                // underneath changes, though Activate is called on the set and not on the wrapper.
                int changes = 0;
                controlDesk.PropertyChanged += (s, e) => changes++;
                Assert.Equal("no", controlDesk.Active);
                Assert.True(controlDesk.IsActivateEnabled);
                Assert.False(controlDesk.IsDeactivateEnabled);

                // InstallationsViewModel.ActivateInstallationSet confirms in a message box, then runs this in the background.
                controlDesk.InstallationSet.Activate();
                Assert.True(changes > 0);
                Assert.Equal("yes", controlDesk.Active);
                Assert.True(controlDesk.IsDeactivateEnabled);
                // AllActionsDisabled overrides the four enabled flags; it is reset so the checks
                // below see the set's own state.
                controlDesk.AllActionsDisabled = true;
                Assert.False(controlDesk.IsDeactivateEnabled || controlDesk.IsActivateEnabled || controlDesk.IsResetToFactoryDefaultsEnabled || controlDesk.IsRemoveEnabled);
                controlDesk.AllActionsDisabled = false;

                // A TargetLink set is always active, as its Active text shows: it is removed without being deactivated.
                InstallationSetInfo targetLink = infos.Single(i => i.Type == InstallationSetKind.TargetLink);
                Assert.False(targetLink.IsActivateEnabled || targetLink.IsDeactivateEnabled);
                Assert.True(targetLink.IsRemoveEnabled);

                // The classic set can be neither deactivated nor removed, and Remove still throws
                // a SessionManagerException when called directly.
                Assert.False(classic.IsDeactivateEnabled);
                Assert.False(classic.IsRemoveEnabled);
                Assert.Throws<SessionManagerException>(() => classic.Remove());
                // Once deactivated, the ControlDesk set can be removed, and the server then no
                // longer lists it.
                controlDesk.InstallationSet.Deactivate();
                Assert.True(controlDesk.IsRemoveEnabled);
                controlDesk.Remove();
                Assert.DoesNotContain(data.Server.InstallationSets, s => s.DisplayName == "ControlDesk 2023-A");
            }
        }

        [Fact]
        public void UserAnnotationsAreSavedAndLoaded()
        {
            using (TestData data = new TestData())
            {
                // TestEnvironment points the app data folder into the tests' temporary folder, so
                // the annotation file lands there; finally deletes it so later tests start without
                // annotations.
                Assert.True(ApplicationState.Instance.TryGetAppDataPath(out DirectoryInfo appData));
                string file = Path.Combine(appData.FullName, "InstallationSetUserAnnotation.xml");
                try
                {
                    ObservableCollection<InstallationSetInfo> infos = InfosOf(data.Server);
                    infos.Single(i => i.DisplayName == "TargetLink 5.2").Annotation = "used by project X";
                    InstallationSetUserAnnotation.SaveUserAnnotations(infos);

                    ObservableCollection<InstallationSetInfo> reloaded = InfosOf(data.Server);
                    InstallationSetUserAnnotation.LoadUserAnnotations(reloaded);
                    Assert.Equal("used by project X", reloaded.Single(i => i.DisplayName == "TargetLink 5.2").Annotation);
                    // A set without an annotation loads as null, and the annotated one stays
                    // editable.
                    Assert.Null(reloaded.Single(i => i.DisplayName == "ControlDesk 2023-A").Annotation);
                    Assert.False(reloaded.Single(i => i.DisplayName == "TargetLink 5.2").IsAnnotationReadOnly);
                }
                finally
                {
                    File.Delete(file);
                }
            }
        }

        [Fact]
        public void ClassicIntegrationStateFollowsTheConfigurationFiles()
        {
            using (TestData data = new TestData())
            {
                IInstallationSet classic = data.Server.InstallationSets.Single(s => s.Type == InstallationSetKind.torneTecClassic);
                InstallationsViewModel viewModel = new InstallationsViewModel() { SessionManager = data.Server };
                // The program builds Windows paths: <classic root>\Matlab\Local. Integrate() itself shows WPF messages
                // and can't run here; the files it writes are written by the test.
                string local = classic.RootDirectory + "\\Matlab\\Local";
                // CreateDirectory also makes the Matlab folder above Local if the classic root
                // lacks it.
                Directory.CreateDirectory(local);

                IInstallationSet tornetecMl = data.Server.InstallationSets.Single(s => s.Type == InstallationSetKind.TornetecMl);
                // For the TornetecMl set the integration section is visible with one entry,
                // unchecked and enabled while none of its configuration files exist.
                viewModel.AssembleTornetecClassicInfos(new InstallationSetInfo(tornetecMl));
                Assert.True(viewModel.IsTornetecIntegrationVisible);
                TornetecClassicInfo info = viewModel.TornetecClassicInfos.Single();
                Assert.False(info.IsChecked);
                Assert.True(info.IsCheckBoxEnabled);
                // The two versioned config files, plus a root file naming this set's root
                // directory, mark it as integrated once Initialize re-reads them.
                File.WriteAllText(local + "\\tl_3_2_config.m", "tl");
                File.WriteAllText(local + "\\dsdd_3_2_config.m", "dsdd");
                File.WriteAllText(local + "\\tl_3_2_InstallationSetRoot.txt", tornetecMl.RootDirectory);
                info.Initialize();
                Assert.True(info.IsChecked);
                // An unversioned tl_config.m disables the check box, and the flag is read without
                // calling Initialize, so it follows the files on each read.
                File.WriteAllText(local + "\\tl_config.m", "older TargetLink");
                Assert.False(info.IsCheckBoxEnabled);

                // For the TornetecMc set the files are mdlcomp_2_1_config.m and ml_2_2_config.m,
                // and no root file is written before Initialize reports it as integrated.
                viewModel.AssembleTornetecClassicInfos(new InstallationSetInfo(data.Server.InstallationSets.Single(s => s.Type == InstallationSetKind.TornetecMc)));
                Assert.True(viewModel.IsTornetecIntegrationVisible);
                TornetecClassicInfo modelCompare = viewModel.TornetecClassicInfos.Single();
                Assert.False(modelCompare.IsChecked);
                Assert.True(modelCompare.IsCheckBoxEnabled);
                File.WriteAllText(local + "\\mdlcomp_2_1_config.m", "mdlcomp");
                File.WriteAllText(local + "\\ml_2_2_config.m", "ml");
                modelCompare.Initialize();
                Assert.True(modelCompare.IsChecked);
            }
        }
    }
}
