using System.ComponentModel;

namespace torneTec.SessionManagerGUI.SessionManagerView
{
    /// <summary>
    /// Represents a license file.
    /// </summary>
    public class LicenseFileInfo : INotifyPropertyChanged
    {
        public LicenseFileInfo(string path)
        {
            Path = path;
        }

        /// <summary>
        /// Set only by the constructor. Nothing in this class raises PropertyChanged for it.
        /// </summary>
        public string Path { get; private set; }

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Public so that other code can raise notifications for this object.
        /// </summary>
        public void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
    }
}
