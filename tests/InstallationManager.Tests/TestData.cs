using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using torneTec.SessionManager;
using torneTec.SessionManagerGUI;
using torneTec.SessionManagerGUI.LicenseKeyStore;
using torneTec.SessionManagerGUI.Validator;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InstallationManager.Tests
{
    /// <summary>
    /// A copy of the Session Manager stand-in's example data in a temporary folder, connected to the program as App does.
    /// </summary>
    internal sealed class TestData : IDisposable
    {
        internal TestData(bool connect = true)
        {
            // Each instance gets its own folder, so a test can change its data without affecting
            // another.
            this.Folder = Path.Combine(Path.GetTempPath(), "imtests", Guid.NewGuid().ToString("N"));
            CopyFolder(Path.Combine(RepositoryRoot, "stubs", "SessionManager", "ExampleData"), this.Folder);
            if (connect)
            {
                this.Connect();
            }
        }

        internal string Folder { get; }

        internal InstallationSetServer Server { get; private set; }

        internal static string RepositoryRoot
        {
            get
            {
                DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
                // The test output must lie below the folder that holds InstallationManager.sln.
                while (!File.Exists(Path.Combine(dir.FullName, "InstallationManager.sln")))
                {
                    dir = dir.Parent;
                }

                return dir.FullName;
            }
        }

        /// <summary>
        /// Connects the program to the data as App does; a test that changes the data first connects afterwards.
        /// </summary>
        internal void Connect()
        {
            this.Server = new InstallationSetServer(this.Folder);
            // ApplicationState and PreconditionValidator are single instances shared by all tests.
            // Each Connect points them at this data, which is why the tests run one at a time.
            ApplicationState.Instance.SessionManager = this.Server;
            PreconditionValidator.Instance.Initialize(this.Server);
        }

        internal string PathOf(string relative)
        {
            // Tests write relative paths with '/' on every platform.
            return Path.Combine(this.Folder, relative.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Calls a private step of a job whose own method names WPF types, which can't run here.
        /// </summary>
        internal static object CallPrivate(Type type, object target, string name, params object[] args)
        {
            // The name must match exactly one method of the type; otherwise GetMethod returns null
            // or throws AmbiguousMatchException.
            return type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(target, args);
        }

        public void Dispose()
        {
            Directory.Delete(this.Folder, true);
        }

        private static void CopyFolder(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            }

            foreach (string dir in Directory.GetDirectories(source))
            {
                CopyFolder(dir, Path.Combine(target, Path.GetFileName(dir)));
            }
        }
    }

    /// <summary>
    /// Keeps the tests off this machine's files: the temp folder, the user's data folder and the program's own data
    /// and key store folders point into a folder the tests make; %ProgramData% is left as it is.
    /// </summary>
    internal static class TestEnvironment
    {
#pragma warning disable CA2255
        /// <summary>
        /// This runs before any test, so the shared instances find their folders redirected before
        /// they are used.
        /// </summary>
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Initialize()
        {
            // The folder is made under the real temp folder, before the variables below are
            // changed.
            string temp = Path.Combine(Path.GetTempPath(), "imtests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            // After this, the temp folder read through TMP or TMPDIR, and the Unix user data
            // folder read through XDG_DATA_HOME, are this folder, so TestData copies land inside
            // it.
            foreach (string variable in new[] { "TMPDIR", "TMP", "XDG_DATA_HOME" })
            {
                Environment.SetEnvironmentVariable(variable, temp);
            }

            // This is a private field of the single ApplicationState instance, so it is set by
            // reflection.
            typeof(ApplicationState).GetField("appDataFolder", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(ApplicationState.Instance, Directory.CreateDirectory(Path.Combine(temp, "Data")));
            typeof(KeyStore).GetProperty("KeyStoreRoot").SetValue(KeyStore.Instance, Directory.CreateDirectory(Path.Combine(temp, "LicenseKeyStore")));
            // Removing the whole folder at exit also takes anything a test didn't delete.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(temp, true);
        }
    }
}
