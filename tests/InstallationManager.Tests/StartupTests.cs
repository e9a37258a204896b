/*
 * Checks how the shared ApplicationState reads command-line switches and the configuration file in
 * its redirected app data config folder.
 */
using System.IO;
using torneTec.SessionManagerGUI;
using torneTec.SessionManagerGUI.Config;
using Xunit;

namespace InstallationManager.Tests
{
    public class StartupTests
    {
        [Fact]
        public void StartUpReadsTheCommandLineSwitches()
        {
            ApplicationState state = ApplicationState.Instance;

            // An unknown switch is passed over without an error, and the view name after the colon
            // selects the Matlab view.
            state.StartUp(new[] { "/OpenView:MATLAB", "/ActionTrace", "/unknown" });
            Assert.Equal(ApplicationState.ManagerViews.MatlabView, state.AppStartupView);
            Assert.True(state.ActionTrace);

            // Calling StartUp again on the same instance switches the view, and the quotes around
            // the file name are stripped.
            state.StartUp(new[] { "/programfault:\"C:\\Temp\\fault.log\"" });
            Assert.Equal(ApplicationState.ManagerViews.ProgramFaultView, state.AppStartupView);
            Assert.Equal("C:\\Temp\\fault.log", state.ProgramFaultFileName);
        }

        [Fact]
        public void ConfigurationFileSwitchesTheDevelopTab()
        {
            Assert.True(ApplicationState.Instance.TryGetAppDataConfigFolder(out DirectoryInfo folder));
            string file = Path.Combine(folder.FullName, IMConfigFileAccessor.FileName);
            try
            {
                // Without the file the develop tab stays hidden, and ShowLicenseTab, left out of
                // the file, reads as false.
                ApplicationState.Instance.EvalIMConfig();
                Assert.False(ApplicationState.Instance.ShowDevelopTab);

                File.WriteAllText(file, "<IMConfiguration ShowDevelopTab=\"true\" ShowLogFile=\"true\" />");
                ApplicationState.Instance.EvalIMConfig();
                Assert.True(ApplicationState.Instance.ShowDevelopTab);
                Assert.True(ApplicationState.Instance.ShowLogFile);
                Assert.False(ApplicationState.Instance.ShowLicenseTab);
            }
            finally
            {
                // The file is deleted and read again so later tests see the defaults.
                File.Delete(file);
                ApplicationState.Instance.EvalIMConfig();
            }
        }
    }
}
