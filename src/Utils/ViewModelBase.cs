/*
 * Base for view models that tell bindings about property changes through RaisePropertyChanged.
 */
using System.ComponentModel;

namespace torneTec.SessionManagerGUI.Utils
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
	    protected void RaisePropertyChanged(string propertyName)
	    {
            // Copying the handler first avoids invoking null if the last subscriber detaches after
            // the check.
            PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if (propertyChanged != null)
            {
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
	    }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
