namespace torneTec.SessionManagerGUI.LicenseKeyStore
{
    //
    // Summary:
    //     Identifiers used to pass file kind through command line argument /FILEKINDDND.
    public enum FileKind
    {
        //
        // Summary:
        //     File kind identifier used to add a run-time license file (dsl) by drag and drop.
        RuntimeFile = 0,
        //
        // Summary:
        //     File kind identifier used to add a license key file (dse/dsv) by drag and drop.
        KeyFile = 1,
        //
        // Summary:
        //     File kind identifier used to add a license zip file (zip) by drag and drop.
        ZipFile = 2,
        //
        // Summary:
        //     File kind identifier used to add a license package file (piz) by drag and drop.
        PizFile = 3,
        //
        // Summary:
        //     File kind identifier used when idenditfication fails.
        Unknown = 4
    }
}
