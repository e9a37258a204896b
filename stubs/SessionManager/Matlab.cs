// Stand-in for the torneTec MATLAB library (torneTec.Common.Matlab) and the Session Manager's MATLAB integration
// (torneTec.SessionManager.MatlabIntegrationManager), which are not in this repository; MATLAB itself is not here either.
// The known MATLAB roots, which installation set is integrated with which MATLAB and the preferred MATLAB of each set
// are kept in MatlabIntegration.xml in the Session Manager stand-in's data folder. A MATLAB root is read from its
// folder: bin/matlab(.exe), VersionInfo.xml, bin/win64, and the torneTec hook file in toolbox/local.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using torneTec.Common.Matlab;
using torneTec.SessionManager.EventArgs;
using torneTec.SessionManagerInterfaces;

namespace torneTec.Common.Matlab
{
    public enum MatlabPlatformFilter
    {
        AllPlatforms,
        ClassicAndDesktop
    }

    public enum MatlabVersionSupport
    {
        NotSupported,
        Unofficial,
        Supported
    }

    /// <summary>
    /// The MATLAB integration data of this machine.
    /// </summary>
    public interface IMatlabIntegrationInfo
    {
    }

    /// <summary>
    /// Looks at one MATLAB root folder.
    /// </summary>
    public interface IInstallService
    {
        string MatlabRootFullPath { get; }

        string MatlabVersionShort { get; }

        string MatlabVersionNormal { get; }

        string MatlabRelease { get; }

        bool IsNative64Bit { get; }

        bool IsLocalInstallation { get; }

        bool IsDSMatlabHookInstalled { get; }

        bool CanAddDsMatlabHook { get; }

        bool CanRemoveDsMatlabHook { get; }

        bool VerifyMatlabInstallation();

        void AddDsMatlabHook();

        void RemoveDsMatlabHook();
    }

    public interface IMatlabQuery
    {
        bool IsValidVersion(string version);

        bool AreVersionsEqual(string sourceVersion, string destinationVersion);

        bool IsSourceVersionGreaterDestinationVersion(string sourceVersion, string destinationVersion);

        bool GetMatlabInstallationForClassicTornetecInstallation(string rootDirectory, out string installationPath);
    }

    internal class InstallService : IInstallService
    {
        internal const string HookFileName = "tornetec_startup.m";

        private readonly string root;

        internal InstallService(string matlabRoot)
        {
            this.root = Path.GetFullPath(matlabRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        public string MatlabRootFullPath
        {
            get { return this.root; }
        }

        public string MatlabVersionShort
        {
            get
            {
                Version version;
                return Version.TryParse(this.MatlabVersionNormal, out version) ? version.Major + "." + version.Minor : string.Empty;
            }
        }

        public string MatlabVersionNormal
        {
            get { return this.ReadVersionInfo("version"); }
        }

        public string MatlabRelease
        {
            get { return this.ReadVersionInfo("release"); }
        }

        public bool IsNative64Bit
        {
            get { return Directory.Exists(Path.Combine(this.root, "bin", "win64")); }
        }

        public bool IsLocalInstallation
        {
            get { return !this.root.StartsWith(@"\\", StringComparison.Ordinal); }
        }

        public bool IsDSMatlabHookInstalled
        {
            get { return File.Exists(this.HookFile); }
        }

        public bool CanAddDsMatlabHook
        {
            get { return !this.IsDSMatlabHookInstalled && this.IsHookFolderWritable(); }
        }

        public bool CanRemoveDsMatlabHook
        {
            get { return this.IsDSMatlabHookInstalled && this.IsHookFolderWritable(); }
        }

        private string HookFolder
        {
            get { return Path.Combine(this.root, "toolbox", "local"); }
        }

        private string HookFile
        {
            get { return Path.Combine(this.HookFolder, HookFileName); }
        }

        public bool VerifyMatlabInstallation()
        {
            return Directory.Exists(this.root)
                && (File.Exists(Path.Combine(this.root, "bin", "matlab.exe")) || File.Exists(Path.Combine(this.root, "bin", "matlab")));
        }

        public void AddDsMatlabHook()
        {
            if (!this.CanAddDsMatlabHook)
            {
                throw new UnauthorizedAccessException(string.Format("The torneTec hook can't be added to '{0}'.", this.HookFolder));
            }

            File.WriteAllText(this.HookFile, "% torneTec MATLAB integration: runs the startup of the integrated torneTec installation sets.\n");
        }

        public void RemoveDsMatlabHook()
        {
            if (!this.CanRemoveDsMatlabHook)
            {
                throw new UnauthorizedAccessException(string.Format("The torneTec hook can't be removed from '{0}'.", this.HookFolder));
            }

            File.Delete(this.HookFile);
        }

        private string ReadVersionInfo(string elementName)
        {
            try
            {
                XDocument info = XDocument.Load(Path.Combine(this.root, "VersionInfo.xml"));
                return ((string)info.Root.Element(elementName) ?? string.Empty).Trim();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private bool IsHookFolderWritable()
        {
            if (!Directory.Exists(this.HookFolder))
            {
                return false;
            }

            try
            {
                string probe = Path.Combine(this.HookFolder, Guid.NewGuid().ToString("N") + ".tmp");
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

    internal class MatlabQuery : IMatlabQuery
    {
        private readonly torneTec.SessionManager.MatlabIntegrationManager manager;

        internal MatlabQuery(torneTec.SessionManager.MatlabIntegrationManager manager)
        {
            this.manager = manager;
        }

        public bool IsValidVersion(string version)
        {
            return Parse(version) != null;
        }

        public bool AreVersionsEqual(string sourceVersion, string destinationVersion)
        {
            return Compare(sourceVersion, destinationVersion) == 0;
        }

        public bool IsSourceVersionGreaterDestinationVersion(string sourceVersion, string destinationVersion)
        {
            return Compare(sourceVersion, destinationVersion) > 0;
        }

        /// <summary>
        /// Finds the MATLAB a classic installation set is integrated with.
        /// </summary>
        public bool GetMatlabInstallationForClassicTornetecInstallation(string rootDirectory, out string installationPath)
        {
            installationPath = this.manager.GetAssociatedMatlabInstallations(rootDirectory).FirstOrDefault();
            return installationPath != null;
        }

        private static Version Parse(string version)
        {
            Version parsed;
            if (string.IsNullOrWhiteSpace(version) || !Version.TryParse(version.Trim(), out parsed))
            {
                return null;
            }

            return new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0));
        }

        private static int Compare(string sourceVersion, string destinationVersion)
        {
            Version source = Parse(sourceVersion);
            Version destination = Parse(destinationVersion);
            if (source == null || destination == null)
            {
                throw new ArgumentException(string.Format("Invalid MATLAB version '{0}' or '{1}'.", sourceVersion, destinationVersion));
            }

            return source.CompareTo(destination);
        }
    }
}

namespace torneTec.SessionManager.EventArgs
{
    /// <summary>
    /// Says what a change of the MATLAB integration changed.
    /// </summary>
    public class MatlabIntegrationChangedEventArgs : PropertyChangedEventArgs
    {
        public MatlabIntegrationChangedEventArgs(string propertyName)
            : base(propertyName)
        {
        }

        public bool IntegrationAdded { get; internal set; }

        public bool IntegrationRemoved { get; internal set; }

        public bool PreferredAdded { get; internal set; }

        public bool PreferredRemoved { get; internal set; }
    }
}

namespace torneTec.SessionManager
{
    /// <summary>
    /// Keeps the MATLAB integration of the installation sets in MatlabIntegration.xml in the data folder.
    /// </summary>
    public class MatlabIntegrationManager : INotifyPropertyChanged, IMatlabIntegrationInfo
    {
        public const string DataFileName = "MatlabIntegration.xml";

        /// <summary>
        /// The first MATLAB version the torneTec integration supports (R2007b).
        /// </summary>
        private const string FirstSupportedVersion = "7.5";

        private readonly InstallationSetServer server;
        private readonly string dataFile;
        private readonly string dataFolder;
        private XDocument document;

        public MatlabIntegrationManager(InstallationSetServer sessionManager)
        {
            this.server = sessionManager;
            this.dataFolder = sessionManager == null ? SessionManagerData.DefaultFolder : sessionManager.DataFolder;
            this.dataFile = Path.Combine(this.dataFolder, DataFileName);
            this.document = File.Exists(this.dataFile) ? XDocument.Load(this.dataFile) : new XDocument(new XElement("MatlabIntegration"));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public IMatlabIntegrationInfo MatlabIntegrationInfo
        {
            get { return this; }
        }

        public IInstallService CreateInstallService(string installationPath)
        {
            return string.IsNullOrWhiteSpace(installationPath) ? null : new InstallService(this.Resolve(installationPath));
        }

        public IMatlabQuery CreateMatlabQuery()
        {
            return new MatlabQuery(this);
        }

        /// <summary>
        /// The known MATLAB roots; ClassicAndDesktop keeps those that are MATLAB installations.
        /// </summary>
        public IList<string> GetMatlabInstallations(MatlabPlatformFilter filter)
        {
            List<string> roots = this.Entries("Matlab").Select(e => this.Resolve((string)e.Attribute("Root"))).ToList();
            if (filter == MatlabPlatformFilter.ClassicAndDesktop)
            {
                roots = roots.Where(r => this.CreateInstallService(r).VerifyMatlabInstallation()).ToList();
            }

            return roots;
        }

        public void AddMatlabInstallationAndSave(string matlabRootFullPath)
        {
            if (!this.GetMatlabInstallations(MatlabPlatformFilter.AllPlatforms).Any(r => this.Same(r, matlabRootFullPath)))
            {
                this.document.Root.Add(new XElement("Matlab", new XAttribute("Root", this.Resolve(matlabRootFullPath))));
                this.SaveAndNotify(new MatlabIntegrationChangedEventArgs("MatlabInstallations"));
            }
        }

        public void RemoveMatlabInstallationAndSave(string matlabRootFullPath)
        {
            MatlabIntegrationChangedEventArgs args = new MatlabIntegrationChangedEventArgs("MatlabInstallations")
            {
                IntegrationRemoved = this.RemoveEntries("Integration", null, matlabRootFullPath),
                PreferredRemoved = this.RemoveEntries("Preferred", null, matlabRootFullPath)
            };
            this.RemoveEntries("Matlab", null, matlabRootFullPath);
            this.SaveAndNotify(args);
        }

        public IList<string> GetAssociatedInstallationsSets(string matlabPath)
        {
            return this.Entries("Integration").Where(e => this.Same((string)e.Attribute("Matlab"), matlabPath))
                .Select(e => this.Resolve((string)e.Attribute("Set"))).ToList();
        }

        public IList<string> GetAssociatedMatlabInstallations(string rootDirectory)
        {
            return this.Entries("Integration").Where(e => this.Same((string)e.Attribute("Set"), rootDirectory))
                .Select(e => this.Resolve((string)e.Attribute("Matlab"))).ToList();
        }

        public bool IsIntegrated(string rootDirectory, string matlabRootFullPath)
        {
            return this.Find("Integration", rootDirectory, matlabRootFullPath) != null;
        }

        public bool IsPreferredMatlabInstallation(string rootDirectory, string matlabRootFullPath)
        {
            return this.Find("Preferred", rootDirectory, matlabRootFullPath) != null;
        }

        /// <summary>
        /// Integrates the set with the MATLAB; the first MATLAB a set is integrated with becomes its preferred one.
        /// </summary>
        public void AddIntegratedAndSave(string rootDirectory, string matlabRootFullPath)
        {
            MatlabIntegrationChangedEventArgs args = new MatlabIntegrationChangedEventArgs("Integration");
            if (!this.IsIntegrated(rootDirectory, matlabRootFullPath))
            {
                this.document.Root.Add(Entry("Integration", this.Resolve(rootDirectory), this.Resolve(matlabRootFullPath)));
                args.IntegrationAdded = true;
            }

            if (!this.Entries("Preferred").Any(e => this.Same((string)e.Attribute("Set"), rootDirectory)))
            {
                this.document.Root.Add(Entry("Preferred", this.Resolve(rootDirectory), this.Resolve(matlabRootFullPath)));
                args.PreferredAdded = true;
            }

            this.SaveAndNotify(args);
        }

        public void ClearIntegratedAndSave(string rootDirectory, string matlabRootFullPath)
        {
            MatlabIntegrationChangedEventArgs args = new MatlabIntegrationChangedEventArgs("Integration")
            {
                IntegrationRemoved = this.RemoveEntries("Integration", rootDirectory, matlabRootFullPath),
                PreferredRemoved = this.RemoveEntries("Preferred", rootDirectory, matlabRootFullPath)
            };
            this.SaveAndNotify(args);
        }

        /// <summary>
        /// Makes the MATLAB the preferred one of the set, integrating it where it is not.
        /// </summary>
        public void SetPreferredMatlabInstallationAndSave(string rootDirectory, string matlabRootFullPath)
        {
            MatlabIntegrationChangedEventArgs args = new MatlabIntegrationChangedEventArgs("Preferred")
            {
                PreferredRemoved = this.RemoveEntries("Preferred", rootDirectory, null),
                PreferredAdded = true
            };
            if (!this.IsIntegrated(rootDirectory, matlabRootFullPath))
            {
                this.document.Root.Add(Entry("Integration", this.Resolve(rootDirectory), this.Resolve(matlabRootFullPath)));
                args.IntegrationAdded = true;
            }

            this.document.Root.Add(Entry("Preferred", this.Resolve(rootDirectory), this.Resolve(matlabRootFullPath)));
            this.SaveAndNotify(args);
        }

        /// <summary>
        /// Drops preferred entries whose MATLAB is no longer integrated and gives each integrated set without one its
        /// first integrated MATLAB.
        /// </summary>
        public void ReInitializePreferredMatlab()
        {
            MatlabIntegrationChangedEventArgs args = new MatlabIntegrationChangedEventArgs("Preferred");
            foreach (XElement preferred in this.Entries("Preferred").ToList())
            {
                if (!this.IsIntegrated((string)preferred.Attribute("Set"), (string)preferred.Attribute("Matlab")))
                {
                    preferred.Remove();
                    args.PreferredRemoved = true;
                }
            }

            foreach (IGrouping<string, XElement> set in this.Entries("Integration").GroupBy(e => this.Resolve((string)e.Attribute("Set")), StringComparer.OrdinalIgnoreCase))
            {
                if (!this.Entries("Preferred").Any(e => this.Same((string)e.Attribute("Set"), set.Key)))
                {
                    this.document.Root.Add(Entry("Preferred", set.Key, this.Resolve((string)set.First().Attribute("Matlab"))));
                    args.PreferredAdded = true;
                }
            }

            this.SaveAndNotify(args);
        }

        /// <summary>
        /// A set can be integrated with a MATLAB when one of its products depends on MATLAB and the MATLAB is R2007b
        /// or later.
        /// </summary>
        public bool MatlabCanBeIntegrated(string rootDirectory, string matlabRootDirectory)
        {
            IInstallationSet set = this.FindSet(rootDirectory);
            IInstallService service = this.CreateInstallService(matlabRootDirectory);
            return set != null && service != null && set.Products.Any(p => p.DependsOnMatlab)
                && this.GetMatlabVersionSupport(set, service) != MatlabVersionSupport.NotSupported;
        }

        /// <summary>
        /// Beyond MatlabCanBeIntegrated, the MATLAB must have the torneTec hook now.
        /// </summary>
        public bool MatlabCanCurrentlyBeIntegrated(string rootDirectory, string matlabRootDirectory)
        {
            return this.MatlabCanBeIntegrated(rootDirectory, matlabRootDirectory)
                && this.CreateInstallService(matlabRootDirectory).IsDSMatlabHookInstalled;
        }

        /// <summary>
        /// NotSupported below R2007b or for no valid MATLAB; Unofficial where a product of the set lists the MATLAB
        /// releases it supports (attribute MatlabReleases) without this one; Supported otherwise.
        /// </summary>
        public MatlabVersionSupport GetMatlabVersionSupport(IInstallationSet installationSet, IInstallService installService)
        {
            IMatlabQuery query = this.CreateMatlabQuery();
            string version = installService.MatlabVersionShort;
            if (!installService.VerifyMatlabInstallation() || !query.IsValidVersion(version)
                || (!query.IsSourceVersionGreaterDestinationVersion(version, FirstSupportedVersion) && !query.AreVersionsEqual(version, FirstSupportedVersion)))
            {
                return MatlabVersionSupport.NotSupported;
            }

            InstallationSet set = installationSet as InstallationSet;
            IEnumerable<string> listed = set == null ? Enumerable.Empty<string>() : set.Element.Elements("Product")
                .Select(p => (string)p.Attribute("MatlabReleases")).Where(r => !string.IsNullOrEmpty(r));
            foreach (string releases in listed)
            {
                if (!releases.Split(';').Any(r => string.Equals(r.Trim(), installService.MatlabRelease, StringComparison.OrdinalIgnoreCase)))
                {
                    return MatlabVersionSupport.Unofficial;
                }
            }

            return MatlabVersionSupport.Supported;
        }

        private static XElement Entry(string name, string set, string matlab)
        {
            return new XElement(name, new XAttribute("Set", set), new XAttribute("Matlab", matlab));
        }

        private IEnumerable<XElement> Entries(string name)
        {
            return this.document.Root.Elements(name);
        }

        private XElement Find(string name, string rootDirectory, string matlabRoot)
        {
            return this.Entries(name).FirstOrDefault(e => this.Same((string)e.Attribute("Set"), rootDirectory) && this.Same((string)e.Attribute("Matlab"), matlabRoot));
        }

        /// <summary>
        /// Removes the entries of the set and/or MATLAB (null matches any); tells whether one was removed.
        /// </summary>
        private bool RemoveEntries(string name, string rootDirectory, string matlabRoot)
        {
            List<XElement> found = this.Entries(name).Where(e =>
                (rootDirectory == null || this.Same((string)e.Attribute("Set"), rootDirectory))
                && (matlabRoot == null || this.Same((string)(e.Attribute("Matlab") ?? e.Attribute("Root")), matlabRoot))).ToList();
            found.ForEach(e => e.Remove());
            return found.Count > 0;
        }

        private IInstallationSet FindSet(string rootDirectory)
        {
            return this.server == null ? null : this.server.InstallationSets.FirstOrDefault(s => this.Same(s.RootDirectory, rootDirectory));
        }

        private string Resolve(string path)
        {
            return SessionManagerData.Resolve(this.dataFolder, path).TrimEnd(Path.DirectorySeparatorChar);
        }

        private bool Same(string first, string second)
        {
            return first != null && second != null && string.Equals(this.Resolve(first), this.Resolve(second), StringComparison.OrdinalIgnoreCase);
        }

        private void SaveAndNotify(MatlabIntegrationChangedEventArgs args)
        {
            this.document.Save(this.dataFile);
            this.PropertyChanged?.Invoke(this, args);
        }
    }
}
