using System;
using System.IO;

namespace torneTec.SessionManagerGUI.Config
{
    /// <summary>
    /// Provides the folders of the program's installation.
    /// </summary>
    public class PathProvider
    {
        /// <summary>
        /// Gets the folder of the program's binaries.
        /// </summary>
        public string AppDirBin { get; private set; }

        /// <summary>
        /// Gets the folder of the licence utilities and documents, beside the program.
        /// </summary>
        public string AppDirLicUtil { get; private set; }

        /// <summary>
        /// Determines the folders from the location of the program.
        /// </summary>
        public void Initialize()
        {
            this.AppDirBin = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            this.AppDirLicUtil = Path.Combine(this.AppDirBin, "LicUtil");
        }
    }
}
