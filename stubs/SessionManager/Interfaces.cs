// Stand-in for the torneTec Session Manager interfaces (torneTec.SessionManagerInterfaces and its .Enums, .Exceptions
// and .Plugins namespaces), which are not in this repository: the types and members the Installation Manager calls.
using System;
using System.Collections.Generic;
using torneTec.SessionManagerInterfaces.Enums;

namespace torneTec.SessionManagerInterfaces.Enums
{
    /// <summary>
    /// Kind of an installation set. Names the program treats as one kind share a value.
    /// </summary>
    public enum InstallationSetKind
    {
        Unknown = 0,
        TornetecMl,
        TraceLogger = TornetecMl,
        TornetecBs,
        TraceFileConverter = TornetecBs,
        TornetecMc,
        MotionDesk = TornetecMc,
        Matlab,
        ClassicTornetec = Matlab,
        torneTecClassic = Matlab,
        RcpAndHil,
        RcpAndHilInstallationSet = RcpAndHil,
        TargetLink,
        TargetLinkInstallationSet = TargetLink,
        AutomationDesk,
        AutomationDeskInstallationSet = AutomationDesk,
        Synect,
        SynectInstallationSet = Synect,
        ModelObjects,
        PythonExtensions,
        DsRTLinuxTl,
        TornetecDevelopmentInstallationSet,
        TornetecApplicationInstallationSet,
        TornetecReleaseInstallationSet,
        Ds1306CompareInstallationSet,
        SystemDeskInstallationSet,
        TlBlocksetStandAloneInstallationSet,
        ControlDeskInstallationSet,
        RtiStandardInstallationSet,
        RtTestingInstallationSet,
        RealTimeTestingInstallationSet,
        TornetecCommonRteInstallationSet,
        TornetecCommonActiveInstallationSet,
        VeosInstallationSet,
        VeosCheckedOutInstallationSet,
        AutomationDeskCheckedInInstallationSet,
        AuddeskPyInstallationSet,
        HilAPIInstallationSet,
        SynectCheckedInInstallationSet,
        HilAPICheckedInInstallationSet,
        PythonInterpreterInstallationSet,
        IdePythonInstallationSet,
        XilApiDotNetInstallationSet,
        RdiUiServerInstallationSet,
        RdiUiBackendInstallationSet,
        FileSystemSDInstallationSet,
        FirmwareUpdateInstallationSet,
        ProfilerInstallationSet
    }

    public enum PlatformType
    {
        PlatformTypeUnknown,
        PlatformType32Bit,
        PlatformType64Bit
    }

    public enum ExtensionKind
    {
        ProductExtension,
        Hotfix,
        Patch,
        ServicePack
    }
}

namespace torneTec.SessionManagerInterfaces.Exceptions
{
    /// <summary>
    /// Thrown when the Session Manager can't do what it was asked.
    /// </summary>
    public class SessionManagerException : Exception
    {
        public SessionManagerException(string message)
            : base(message)
        {
        }
    }
}

namespace torneTec.SessionManagerInterfaces.Plugins
{
    /// <summary>
    /// A product's own configuration view (a UserControl) for its installation set.
    /// </summary>
    public interface ICustomConfigurator
    {
        string DisplayName { get; }
    }

    /// <summary>
    /// Implemented by installation sets whose products bring custom configuration views; the sets of the stand-in
    /// bring none.
    /// </summary>
    public interface ISessionManagerUI
    {
        IEnumerable<ICustomConfigurator> CustomConfigurations { get; }
    }
}

namespace torneTec.SessionManagerInterfaces
{
    public interface ISessionManager
    {
        IEnumerable<IInstallationSet> InstallationSets { get; }

        IEnumerable<IDongle> Dongles { get; }

        void RefreshDongleInformation();
    }

    public interface IInstallationSet
    {
        string RootDirectory { get; }

        string DisplayName { get; }

        InstallationSetKind Type { get; }

        string Version { get; }

        bool IsPreRelease { get; }

        PlatformType PlatformType { get; }

        IEnumerable<IProduct> Products { get; }

        IEnumerable<IAppExtension> AppExtensions { get; }

        IEnumerable<string> LicenseFilePaths { get; }

        bool IsActive { get; }

        bool CanActivate { get; }

        bool CanUserDeactivate { get; }

        bool CanRestoreToFactorySettings { get; }

        bool CanRemove { get; }

        void Activate();

        void Deactivate();

        void RestoreToFactorySettings();

        void Remove();

        bool ContainsTargetLink();

        bool ContainsTargetLinkBS();

        bool ContainsModelCompare();

        bool IsTLLess33();

        bool IsMOCLess22();

        bool IsRCPAndHILLess72();

        bool IsRCPAndHILGreaterEqual72();

        bool IsPyExtLess12();

        bool IsAUDLess35();

        bool IsSynectLess13();
    }

    public interface IProduct
    {
        string UniqueName { get; }

        string DisplayName { get; }

        string Version { get; }

        bool DependsOnMatlab { get; }

        IEnumerable<IProductExtension> ProductExtensions { get; }

        string GetProductMatlabIntegrationFolder();
    }

    public interface IProductExtension
    {
        ExtensionKind Kind { get; }

        string Version { get; }

        int SubBuildVersion { get; }

        string IssueId { get; }
    }

    public interface IAppExtensionApplication
    {
        string DisplayName { get; }
    }

    public interface IAppExtension
    {
        string UniqueName { get; }

        string DisplayName { get; }

        string Description { get; }

        string RootPath { get; }

        Version Version { get; }

        IEnumerable<IAppExtensionApplication> Applications { get; }
    }

    public interface IDongle
    {
        string LicenseIdentificationNumber { get; }

        int SerialHigh { get; }

        int SerialLow { get; }
    }
}
