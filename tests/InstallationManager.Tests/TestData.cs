using System;
using System.IO;
using torneTec.SessionManager;
using torneTec.SessionManagerGUI;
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
            this.Folder = Path.Combine(Path.GetTempPath(), "imtests", Guid.NewGuid().ToString("N"));
            CopyFolder(Path.Combine(RepositoryRoot, "stubs", "SessionManager", "ExampleData"), this.Folder);
            if (connect)
            {
                this.Server = new InstallationSetServer(this.Folder);
                ApplicationState.Instance.SessionManager = this.Server;
                PreconditionValidator.Instance.Initialize(this.Server);
            }
        }

        internal string Folder { get; }

        internal InstallationSetServer Server { get; }

        internal static string RepositoryRoot
        {
            get
            {
                DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "InstallationManager.sln")))
                {
                    dir = dir.Parent;
                }

                return dir.FullName;
            }
        }

        internal string PathOf(string relative)
        {
            return Path.Combine(this.Folder, relative.Replace('/', Path.DirectorySeparatorChar));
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
}
