// Stand-in for the torneTec Session Manager's store on this machine: the folder the stand-ins keep their data in.
using System;
using System.IO;

namespace torneTec.SessionManager
{
    /// <summary>
    /// The data folder of the Session Manager stand-in: the environment variable TORNETEC_SESSIONMANAGER_DATA, else
    /// %ProgramData%\torneTec\SessionManager.
    /// </summary>
    public static class SessionManagerData
    {
        public const string FolderVariable = "TORNETEC_SESSIONMANAGER_DATA";

        public static string DefaultFolder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable(FolderVariable);
                if (string.IsNullOrWhiteSpace(folder))
                {
                    folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "torneTec", "SessionManager");
                }

                return Path.GetFullPath(folder);
            }
        }

        /// <summary>
        /// Resolves a path given in the data relative to a base folder.
        /// </summary>
        internal static string Resolve(string baseFolder, string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            path = path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
            return Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(baseFolder, path));
        }
    }
}
