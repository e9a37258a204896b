
namespace torneTec.SessionManagerGUI.SessionManagerView
{
    /// <summary>
    /// Edits tornetec.ini to add or remove ProductX entries. Disintegrate leaves the license
    /// management integration active, and Integrate depends on that integration's status.
    /// </summary>
    internal interface ITornetecClassicIntegrator
    {
        //
        // Summary:
        //     Returns true, if all necessary preconditions are met, for modify entries in
        //     tornetec.ini to integrate ProductX. Otherwise false.
        bool CanModifyTornetecClassicAccordingly();

        //
        // Summary:
        //     Removes all necessary entries in tornetec.ini file to disintegrate ProductX.
        //     Nevertheless license management integration stays active.
        void Disintegrate();

        //
        // Summary:
        //     Adds all necessary entries in tornetec.ini file to integrate ProductX. It depends
        //     on the license management integration status.
        void Integrate();

        //
        // Summary:
        //     Returns true, if ProductX entries are made in tornetec.ini file. Otherwise false.
        bool IsIntegrated();
    }
}
