// Stand-in for the torneTec Session Manager (torneTec.SessionManager.InstallationSetServer and the installation set
// objects it serves), which is not in this repository. It reads the installation sets and the connected dongles from
// InstallationSets.xml in its data folder (SessionManagerData) and writes every change back; the state as delivered
// is kept beside it in InstallationSets.factory.xml. The dongles listed there stand in for the dongle driver.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using torneTec.SessionManagerInterfaces;
using torneTec.SessionManagerInterfaces.Enums;
using torneTec.SessionManagerInterfaces.Exceptions;

namespace torneTec.SessionManager
{
    public class InstallationSetServer : ISessionManager
    {
        public const string DataFileName = "InstallationSets.xml";
        public const string FactoryFileName = "InstallationSets.factory.xml";

        private readonly List<InstallationSet> installationSets = new List<InstallationSet>();
        private List<Dongle> dongles = new List<Dongle>();
        private XDocument document;

        public InstallationSetServer()
            : this(SessionManagerData.DefaultFolder)
        {
        }

        public InstallationSetServer(string dataFolder)
        {
            this.DataFolder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(this.DataFolder);
            string dataFile = Path.Combine(this.DataFolder, DataFileName);
            this.document = File.Exists(dataFile) ? XDocument.Load(dataFile) : new XDocument(new XElement("SessionManagerData"));

            string factoryFile = Path.Combine(this.DataFolder, FactoryFileName);
            if (!File.Exists(factoryFile))
            {
                this.document.Save(factoryFile);
            }

            foreach (XElement element in this.document.Root.Elements("InstallationSet"))
            {
                this.installationSets.Add(new InstallationSet(this, element));
            }

            this.RefreshDongleInformation();
            SessionManagerLogging.WriteInfoLogEntry(string.Format("Session Manager: {0} installation sets read from '{1}'.", this.installationSets.Count, this.DataFolder));
        }

        public string DataFolder { get; private set; }

        public IEnumerable<IInstallationSet> InstallationSets
        {
            get { return this.installationSets.ToList(); }
        }

        public IEnumerable<Dongle> Dongles
        {
            get { return this.dongles; }
        }

        IEnumerable<IDongle> ISessionManager.Dongles
        {
            get { return this.dongles; }
        }

        /// <summary>
        /// Reads the connected dongles again.
        /// </summary>
        public void RefreshDongleInformation()
        {
            XDocument current = this.ReadDataFile();
            this.dongles = current.Root.Elements("Dongle").Select(d => new Dongle(
                (string)d.Attribute("LicenseId"),
                (int?)d.Attribute("SerialHigh") ?? 0,
                (int?)d.Attribute("SerialLow") ?? 0,
                (bool?)d.Attribute("CodeMeter") ?? false)).ToList();
        }

        /// <summary>
        /// Reads the licence files of the installation sets again.
        /// </summary>
        public void RefreshLicenseInformation()
        {
            XDocument current = this.ReadDataFile();
            foreach (InstallationSet set in this.installationSets)
            {
                XElement stored = current.Root.Elements("InstallationSet").FirstOrDefault(e => (string)e.Attribute("RootDirectory") == set.RootKey);
                if (stored != null)
                {
                    set.Element.Elements("LicenseFile").Remove();
                    set.Element.Add(stored.Elements("LicenseFile"));
                }
            }
        }

        internal XElement FactoryStateOf(string rootKey)
        {
            string factoryFile = Path.Combine(this.DataFolder, FactoryFileName);
            XDocument factory = XDocument.Load(factoryFile);
            return factory.Root.Elements("InstallationSet").FirstOrDefault(e => (string)e.Attribute("RootDirectory") == rootKey);
        }

        internal IEnumerable<InstallationSet> SetsOfKind(InstallationSetKind kind)
        {
            return this.installationSets.Where(s => s.Type == kind);
        }

        internal void Drop(InstallationSet set)
        {
            set.Element.Remove();
            this.installationSets.Remove(set);
        }

        internal void Save()
        {
            this.document.Save(Path.Combine(this.DataFolder, DataFileName));
        }

        private XDocument ReadDataFile()
        {
            string dataFile = Path.Combine(this.DataFolder, DataFileName);
            return File.Exists(dataFile) ? XDocument.Load(dataFile) : new XDocument(new XElement("SessionManagerData"));
        }
    }

    /// <summary>
    /// One installation set, kept as its element of the data file.
    /// </summary>
    public class InstallationSet : IInstallationSet, INotifyPropertyChanged
    {
        private readonly InstallationSetServer server;

        internal InstallationSet(InstallationSetServer server, XElement element)
        {
            this.server = server;
            this.Element = element;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        internal XElement Element { get; private set; }

        internal string RootKey
        {
            get { return (string)this.Element.Attribute("RootDirectory"); }
        }

        public string RootDirectory
        {
            get { return SessionManagerData.Resolve(this.server.DataFolder, this.RootKey); }
        }

        public string DisplayName
        {
            get { return (string)this.Element.Attribute("DisplayName") ?? Path.GetFileName(this.RootDirectory); }
        }

        public InstallationSetKind Type
        {
            get
            {
                InstallationSetKind kind;
                return Enum.TryParse((string)this.Element.Attribute("Kind"), out kind) ? kind : InstallationSetKind.Unknown;
            }
        }

        public string Version
        {
            get { return (string)this.Element.Attribute("Version") ?? string.Empty; }
        }

        public bool IsPreRelease
        {
            get { return (bool?)this.Element.Attribute("PreRelease") ?? false; }
        }

        public PlatformType PlatformType
        {
            get
            {
                switch ((string)this.Element.Attribute("Platform"))
                {
                    case "32":
                        return PlatformType.PlatformType32Bit;
                    case "64":
                        return PlatformType.PlatformType64Bit;
                    default:
                        return PlatformType.PlatformTypeUnknown;
                }
            }
        }

        public IEnumerable<IProduct> Products
        {
            get { return this.Element.Elements("Product").Select(p => new Product(p, this.RootDirectory)).ToList(); }
        }

        public IEnumerable<IAppExtension> AppExtensions
        {
            get { return this.Element.Elements("AppExtension").Select(a => new AppExtension(a, this.RootDirectory)).ToList(); }
        }

        public IEnumerable<string> LicenseFilePaths
        {
            get { return this.Element.Elements("LicenseFile").Select(l => SessionManagerData.Resolve(this.RootDirectory, (string)l.Attribute("Path"))).ToList(); }
        }

        public bool IsActive
        {
            get { return this.IsAlwaysActive || ((bool?)this.Element.Attribute("Active") ?? false); }
        }

        public bool CanActivate
        {
            get { return !this.IsActive; }
        }

        public bool CanUserDeactivate
        {
            get { return this.IsActive && !this.IsAlwaysActive && ((bool?)this.Element.Attribute("UserDeactivatable") ?? true); }
        }

        public bool CanRestoreToFactorySettings
        {
            get { return this.server.FactoryStateOf(this.RootKey) != null; }
        }

        public bool CanRemove
        {
            get { return (!this.IsActive || this.IsAlwaysActive) && ((bool?)this.Element.Attribute("Removable") ?? true); }
        }

        /// <summary>
        /// Gets a value indicating whether the set is of a kind that is always active: TargetLink, ModelObjects and
        /// DsRTLinuxTl sets can't be activated or deactivated.
        /// </summary>
        private bool IsAlwaysActive
        {
            get { return this.Type == InstallationSetKind.TargetLink || this.Type == InstallationSetKind.ModelObjects || this.Type == InstallationSetKind.DsRTLinuxTl; }
        }

        /// <summary>
        /// Makes this set the active one of its kind.
        /// </summary>
        public void Activate()
        {
            if (!this.CanActivate)
            {
                throw new SessionManagerException(string.Format("The installation set '{0}' can't be activated.", this.DisplayName));
            }

            List<InstallationSet> changed = this.server.SetsOfKind(this.Type).Where(s => s.IsActive).ToList();
            foreach (InstallationSet other in changed)
            {
                other.Element.SetAttributeValue("Active", false);
            }

            this.Element.SetAttributeValue("Active", true);
            this.server.Save();
            changed.Add(this);
            changed.ForEach(s => s.OnPropertyChanged(string.Empty));
        }

        public void Deactivate()
        {
            if (!this.CanUserDeactivate)
            {
                throw new SessionManagerException(string.Format("The installation set '{0}' can't be deactivated.", this.DisplayName));
            }

            this.Element.SetAttributeValue("Active", false);
            this.server.Save();
            this.OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Puts the set back to the state recorded as delivered.
        /// </summary>
        public void RestoreToFactorySettings()
        {
            XElement factory = this.server.FactoryStateOf(this.RootKey);
            if (factory == null)
            {
                throw new SessionManagerException(string.Format("No factory settings are recorded for the installation set '{0}'.", this.DisplayName));
            }

            if ((bool?)factory.Attribute("Active") ?? false)
            {
                foreach (InstallationSet other in this.server.SetsOfKind(this.Type).Where(s => s != this))
                {
                    other.Element.SetAttributeValue("Active", false);
                }
            }

            this.Element.ReplaceAll(factory.Attributes(), factory.Elements());
            this.server.Save();
            foreach (InstallationSet set in this.server.SetsOfKind(this.Type).ToList())
            {
                set.OnPropertyChanged(string.Empty);
            }
        }

        public void Remove()
        {
            if (!this.CanRemove)
            {
                throw new SessionManagerException(string.Format("The installation set '{0}' can't be removed.", this.DisplayName));
            }

            this.server.Drop(this);
            this.server.Save();
        }

        public bool ContainsTargetLink()
        {
            return this.FindProduct("TargetLink") != null;
        }

        public bool ContainsTargetLinkBS()
        {
            return this.FindProduct("TargetLinkBS") != null;
        }

        public bool ContainsModelCompare()
        {
            return this.FindProduct("ModelCompare") != null;
        }

        public bool IsTLLess33()
        {
            return this.IsLess("TargetLink", InstallationSetKind.TargetLink, "3.3");
        }

        public bool IsMOCLess22()
        {
            return this.IsLess("ModelCompare", InstallationSetKind.ModelObjects, "2.2");
        }

        public bool IsRCPAndHILLess72()
        {
            return this.IsLess("RCPHIL", InstallationSetKind.RcpAndHil, "7.2");
        }

        public bool IsRCPAndHILGreaterEqual72()
        {
            return this.VersionOf("RCPHIL", InstallationSetKind.RcpAndHil) != null && !this.IsRCPAndHILLess72();
        }

        public bool IsPyExtLess12()
        {
            return this.IsLess("PythonExtensions", InstallationSetKind.PythonExtensions, "1.2");
        }

        public bool IsAUDLess35()
        {
            return this.IsLess("AutomationDesk", InstallationSetKind.AutomationDesk, "3.5");
        }

        public bool IsSynectLess13()
        {
            return this.IsLess("SYNECT", InstallationSetKind.Synect, "1.3");
        }

        private void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private IProduct FindProduct(string uniqueName)
        {
            return this.Products.FirstOrDefault(p => string.Equals(p.UniqueName, uniqueName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The version of the named product in the set, else the set's own version if it is of the given kind.
        /// </summary>
        private System.Version VersionOf(string productName, InstallationSetKind kind)
        {
            IProduct product = this.FindProduct(productName);
            string version = product != null ? product.Version : (this.Type == kind ? this.Version : null);
            System.Version parsed;
            return version != null && System.Version.TryParse(version.Split(' ')[0], out parsed) ? parsed : null;
        }

        private bool IsLess(string productName, InstallationSetKind kind, string limit)
        {
            System.Version version = this.VersionOf(productName, kind);
            return version != null && version < System.Version.Parse(limit);
        }
    }

    /// <summary>
    /// An element of the data file with a unique and a display name.
    /// </summary>
    internal abstract class DataElement
    {
        protected DataElement(XElement element, string root)
        {
            this.Element = element;
            this.Root = root;
        }

        public string UniqueName
        {
            get { return (string)this.Element.Attribute("UniqueName"); }
        }

        public string DisplayName
        {
            get { return (string)this.Element.Attribute("DisplayName") ?? this.UniqueName; }
        }

        protected XElement Element { get; private set; }

        protected string Root { get; private set; }

        protected string Text(string attribute)
        {
            return (string)this.Element.Attribute(attribute) ?? string.Empty;
        }
    }

    internal class Product : DataElement, IProduct
    {
        internal Product(XElement element, string root)
            : base(element, root)
        {
        }

        public string Version
        {
            get { return this.Text("Version"); }
        }

        public bool DependsOnMatlab
        {
            get { return (bool?)this.Element.Attribute("DependsOnMatlab") ?? false; }
        }

        public IEnumerable<IProductExtension> ProductExtensions
        {
            get { return this.Element.Elements("Extension").Select(e => new ProductExtension(e)).ToList(); }
        }

        public string GetProductMatlabIntegrationFolder()
        {
            return SessionManagerData.Resolve(this.Root, (string)this.Element.Attribute("MatlabIntegrationFolder")) ?? string.Empty;
        }
    }

    internal class ProductExtension : DataElement, IProductExtension
    {
        internal ProductExtension(XElement element)
            : base(element, null)
        {
        }

        public ExtensionKind Kind
        {
            get
            {
                ExtensionKind kind;
                return Enum.TryParse(this.Text("Kind"), out kind) ? kind : ExtensionKind.ProductExtension;
            }
        }

        public string Version
        {
            get { return this.Text("Version"); }
        }

        public int SubBuildVersion
        {
            get { return (int?)this.Element.Attribute("SubBuild") ?? 0; }
        }

        public string IssueId
        {
            get { return this.Text("IssueId"); }
        }
    }

    internal class AppExtension : DataElement, IAppExtension
    {
        internal AppExtension(XElement element, string root)
            : base(element, root)
        {
        }

        public string Description
        {
            get { return this.Text("Description"); }
        }

        public string RootPath
        {
            get { return SessionManagerData.Resolve(this.Root, (string)this.Element.Attribute("RootPath")); }
        }

        public Version Version
        {
            get
            {
                Version version;
                return System.Version.TryParse(this.Text("Version"), out version) ? version : new Version(0, 0);
            }
        }

        public IEnumerable<IAppExtensionApplication> Applications
        {
            get { return this.Element.Elements("Application").Select(a => (IAppExtensionApplication)new AppExtensionApplication((string)a.Attribute("DisplayName"))).ToList(); }
        }

        private class AppExtensionApplication : IAppExtensionApplication
        {
            internal AppExtensionApplication(string displayName)
            {
                this.DisplayName = displayName;
            }

            public string DisplayName { get; private set; }
        }
    }

    /// <summary>
    /// A connected dongle, as the data folder lists it.
    /// </summary>
    public class Dongle : IDongle
    {
        internal Dongle(string licenseIdentificationNumber, int serialHigh, int serialLow, bool isCodeMeterDongle)
        {
            this.LicenseIdentificationNumber = licenseIdentificationNumber;
            this.SerialHigh = serialHigh;
            this.SerialLow = serialLow;
            this.IsCodeMeterDongle = isCodeMeterDongle;
        }

        public string LicenseIdentificationNumber { get; private set; }

        public int SerialHigh { get; private set; }

        public int SerialLow { get; private set; }

        public bool IsCodeMeterDongle { get; private set; }
    }
}
