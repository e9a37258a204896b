/*
 * Maps each InstallationSetKind to the product-family text shown in the interface. Several kinds
 * share one label, and any value without its own case falls through to the default general label.
 */
using torneTec.SessionManagerInterfaces.Enums;

namespace torneTec.SessionManagerGUI.Utils
{
    internal static class ExtensionMethods
    {
        internal static string ToDisplayString(this InstallationSetKind value)
        {
            switch (value)
            {
                case InstallationSetKind.TornetecDevelopmentInstallationSet:
                    return "torneTec Development";
                case InstallationSetKind.TornetecApplicationInstallationSet:
                    return "torneTec Application";
                case InstallationSetKind.TornetecReleaseInstallationSet:
                    return "torneTec Release";
                case InstallationSetKind.RcpAndHilInstallationSet:
                    return "RCP and HIL";
                case InstallationSetKind.TargetLinkInstallationSet:
                    return "TargetLink";
                case InstallationSetKind.Ds1306CompareInstallationSet:
                    return "Model Compare";
                case InstallationSetKind.SystemDeskInstallationSet:
                    return "SystemDesk";
                case InstallationSetKind.TlBlocksetStandAloneInstallationSet:
                    return "TargetLink Blockset Standalone";
                // Three kinds share this label: ControlDeskInstallationSet,
                // RtiStandardInstallationSet and RtTestingInstallationSet.
                // RealTimeTestingInstallationSet below has its own label.
                case InstallationSetKind.ControlDeskInstallationSet:
                case InstallationSetKind.RtiStandardInstallationSet:
                case InstallationSetKind.RtTestingInstallationSet:
                    return "ControlDesk Next Generation";
                case InstallationSetKind.RealTimeTestingInstallationSet:
                    return "Real-Time Testing";
                // The group starting at PythonInterpreterInstallationSet returns the same common
                // label, so seven kinds in two separate groups yield identical text.
                case InstallationSetKind.TornetecCommonRteInstallationSet:
                case InstallationSetKind.TornetecCommonActiveInstallationSet:
                    return "torneTec Common";
                case InstallationSetKind.VeosInstallationSet:
                case InstallationSetKind.VeosCheckedOutInstallationSet:
                    return "VEOS";
                // Checked-in and regular kinds share one label here, as the Veos and Synect pairs
                // do.
                case InstallationSetKind.AutomationDeskCheckedInInstallationSet:
                case InstallationSetKind.AutomationDeskInstallationSet:
                    return "AutomationDesk";
                case InstallationSetKind.AuddeskPyInstallationSet:
                    return "torneTec Python Extensions";
                case InstallationSetKind.HilAPIInstallationSet:
                    return "torneTec HIL API .NET and XIL API .NET";
                // HilAPICheckedInInstallationSet is grouped here, so it does not share the label
                // of HilAPIInstallationSet above.
                case InstallationSetKind.SynectInstallationSet:
                case InstallationSetKind.SynectCheckedInInstallationSet:
                case InstallationSetKind.HilAPICheckedInInstallationSet:
                    return "SYNECT";
                case InstallationSetKind.PythonInterpreterInstallationSet:
                case InstallationSetKind.IdePythonInstallationSet:
                case InstallationSetKind.XilApiDotNetInstallationSet:
                case InstallationSetKind.RdiUiServerInstallationSet:
                case InstallationSetKind.RdiUiBackendInstallationSet:
                    return "torneTec Common";
                // FileSystemSDInstallationSet and FirmwareUpdateInstallationSet share one label.
                case InstallationSetKind.FileSystemSDInstallationSet:
                case InstallationSetKind.FirmwareUpdateInstallationSet:
                    return "torneTec Firmware Manager";
                case InstallationSetKind.ProfilerInstallationSet:
                    return "Profiler";
                // Reached for every kind not named above, so no input throws.
                default:
                    return "torneTec General";
            }
        }
    }
}
