/*
 * Holds one license ID, fixed at construction, together with a freely settable selection flag that
 * a user can tick.
 */
namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    public class PromoteAndAddDongles
    {
        internal PromoteAndAddDongles(string licenseID)
         { this.LicenseID = licenseID; }

        public bool IsSelected 
        {
                get; 
                set; 
        }
        
        public string LicenseID 
        {
                get;
                private set; 
        }
    }
}
