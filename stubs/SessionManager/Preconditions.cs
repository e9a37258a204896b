// Stand-in for the torneTec Session Manager's precondition check (torneTec.SessionManager.PreconditionRequest and
// RestrictionItem), which is not in this repository. It computes each flag on this machine: administrator rights, the
// single-writer lock (a lock file in the data folder held while the program runs), the pending reboot key, and write
// access to the data, licence and MATLAB integration files.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using torneTec.Common.Matlab;
using torneTec.SessionManagerInterfaces;

namespace torneTec.SessionManager
{
    /// <summary>
    /// One restriction of the program's functions: what, why, and what to do.
    /// </summary>
    public class RestrictionItem
    {
        public string Restriction { get; private set; }

        public string Reason { get; private set; }

        public string Remedy { get; private set; }

        public void Initialize(string restriction, string reason, string remedy)
        {
            this.Restriction = restriction;
            this.Reason = reason;
            this.Remedy = remedy;
        }
    }

    public class PreconditionRequest
    {
        /// <summary>
        /// The registry key (under HKLM) whose presence marks a pending reboot.
        /// </summary>
        public const string PendingRebootKey = @"SOFTWARE\torneTec\_PendingReboot";

        public const string LockFileName = "SessionManager.lock";

        private static PreconditionRequest instance;
        private ISessionManager sessionManager;
        private FileStream writerLock;

        private PreconditionRequest()
        {
            this.Restrictions = new ObservableCollection<RestrictionItem>();
        }

        public static PreconditionRequest Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new PreconditionRequest();
                }

                return instance;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this process runs with administrator rights; computed when read, as the program
        /// asks for it before the first Refresh.
        /// </summary>
        public bool HasUserAdminRights
        {
            get { return IsAdministrator(); }
        }

        public bool HasGeneralWriteAccessRight { get; private set; }

        public bool HasCurrentInstallationWriteAccess { get; private set; }

        public bool HasCurrentMatlabIntegrationWriteAccess { get; private set; }

        public bool CanModifyRuntimeLicenseFiles { get; private set; }

        public bool CanModifyNetworkLicenseConfigFiles { get; private set; }

        public bool IsSystemRebootRequired { get; private set; }

        public bool IsTornetecMatlabIntegrationRequired { get; private set; }

        public bool IsTornetecMatlabIntegrationInstalled { get; private set; }

        public bool IsMatlabIntegrationWorkingProperly
        {
            get { return this.HasCurrentMatlabIntegrationWriteAccess; }
        }

        public ObservableCollection<RestrictionItem> Restrictions { get; private set; }

        /// <summary>
        /// Takes the session manager to check; with requestWriteAccess the single-writer lock is taken for this process.
        /// </summary>
        public void Initialize(ISessionManager sessionManager, bool requestWriteAccess)
        {
            this.sessionManager = sessionManager;
            string lockFile = Path.Combine(this.DataFolder, LockFileName);
            if (this.writerLock != null && this.writerLock.Name != lockFile)
            {
                this.writerLock.Dispose();
                this.writerLock = null;
            }

            if (requestWriteAccess && this.writerLock == null)
            {
                try
                {
                    this.writerLock = new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException)
                {
                    this.writerLock = null;
                }
                catch (UnauthorizedAccessException)
                {
                    this.writerLock = null;
                }
            }
        }

        public void Refresh()
        {
            this.Restrictions.Clear();
            string dataFolder = this.DataFolder;
            List<IInstallationSet> sets = this.sessionManager == null ? new List<IInstallationSet>() : this.sessionManager.InstallationSets.ToList();
            List<string> licenseFiles = sets.SelectMany(s => s.LicenseFilePaths).ToList();

            this.HasGeneralWriteAccessRight = this.writerLock != null;
            this.HasCurrentInstallationWriteAccess = IsWritable(Path.Combine(dataFolder, InstallationSetServer.DataFileName));
            this.HasCurrentMatlabIntegrationWriteAccess = IsWritable(Path.Combine(dataFolder, MatlabIntegrationManager.DataFileName));
            this.CanModifyRuntimeLicenseFiles = licenseFiles.All(IsWritable);
            this.CanModifyNetworkLicenseConfigFiles = licenseFiles.Select(f => Path.Combine(Path.GetDirectoryName(f), "license.dat")).All(IsWritable);
            this.IsSystemRebootRequired = IsRebootPending();
            this.IsTornetecMatlabIntegrationRequired = sets.Any(s => s.Products.Any(p => p.DependsOnMatlab));
            MatlabIntegrationManager matlab = new MatlabIntegrationManager(this.sessionManager as InstallationSetServer);
            this.IsTornetecMatlabIntegrationInstalled = matlab.GetMatlabInstallations(MatlabPlatformFilter.AllPlatforms)
                .Any(r => matlab.CreateInstallService(r).IsDSMatlabHookInstalled);

            this.Add(!this.HasGeneralWriteAccessRight, "Installation sets, licences and the MATLAB integration can't be modified.", "Another process currently has the right to modify installations.", "Close the other instance of the Installation Manager and restart it.");
            this.Add(!this.HasUserAdminRights, "Functions that need administrator rights are disabled.", "The current user has no administrator rights.", "Start the Installation Manager as administrator.");
            this.Add(this.IsSystemRebootRequired, "Installation sets can't be activated or deactivated.", "A system reboot is pending.", "Reboot the computer.");
            this.Add(!this.HasCurrentInstallationWriteAccess, "Installation sets can't be modified.", "The installation set data can't be written.", "Please contact torneTec support.");
            this.Add(!this.HasCurrentMatlabIntegrationWriteAccess, "The MATLAB integration can't be modified.", "The MATLAB integration data can't be written.", "Please contact torneTec support.");
            this.Add(!this.CanModifyRuntimeLicenseFiles, "Runtime licences can't be modified.", "A runtime licence file can't be written.", "Start the Installation Manager as administrator.");
            this.Add(!this.CanModifyNetworkLicenseConfigFiles, "Network licences can't be configured.", "A network licence file can't be written.", "Start the Installation Manager as administrator.");
            this.Add(this.IsTornetecMatlabIntegrationRequired && !this.IsTornetecMatlabIntegrationInstalled, "Installation sets that depend on MATLAB can't be started from MATLAB.", "No MATLAB installation has the torneTec hook.", "Add the torneTec hook to a MATLAB installation on the MATLAB tab.");
        }

        private string DataFolder
        {
            get
            {
                InstallationSetServer server = this.sessionManager as InstallationSetServer;
                string folder = server == null ? SessionManagerData.DefaultFolder : server.DataFolder;
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        private void Add(bool failed, string restriction, string reason, string remedy)
        {
            if (failed)
            {
                RestrictionItem item = new RestrictionItem();
                item.Initialize(restriction, reason, remedy);
                this.Restrictions.Add(item);
            }
        }

        private static bool IsAdministrator()
        {
            if (OperatingSystem.IsWindows())
            {
                using (System.Security.Principal.WindowsIdentity identity = System.Security.Principal.WindowsIdentity.GetCurrent())
                {
                    return new System.Security.Principal.WindowsPrincipal(identity).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
                }
            }

            return Environment.IsPrivilegedProcess;
        }

        private static bool IsRebootPending()
        {
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }

            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(PendingRebootKey))
            {
                return key != null;
            }
        }

        /// <summary>
        /// A file is writable when it can be opened for writing, or, where it does not exist, created in its folder.
        /// </summary>
        private static bool IsWritable(string file)
        {
            try
            {
                if (File.Exists(file))
                {
                    using (new FileStream(file, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                    {
                    }

                    return true;
                }

                string folder = Path.GetDirectoryName(file);
                if (!Directory.Exists(folder))
                {
                    return false;
                }

                string probe = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(probe, string.Empty);
                File.Delete(probe);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
