namespace torneTec.SessionManagerGUI.SessionManagerView
{
  using System;
  using System.ComponentModel;
  using torneTec.Common.Matlab;
  using torneTec.SessionManagerGUI.SessionManagerView.InstallationSets;
  using torneTec.SessionManagerInterfaces;
  using torneTec.SessionManagerInterfaces.Enums;

  /// <summary>
  /// This class represents the associated matlab version and the tornetec classic installation details.
  /// </summary>
  public class TornetecClassicInfo : INotifyPropertyChanged
  {
    /// <summary>
    /// Classic DS integration responsible
    /// </summary>
    private ITornetecClassicIntegrator integrator;

    /// <summary>
    /// Holds the current integration status
    /// </summary>
    private bool isChecked = false;

    /// <summary>
    /// Represents current message. Maybe user error message or exception message.
    /// </summary>
    private string userMessage;

    /// <summary>
    /// Backing store for the installation set
    /// </summary>
    private IInstallationSet iset;

    /// <summary>
    /// Initializes a new instance of the <see cref="TornetecClassicInfo" /> class.
    /// </summary>
    /// <param name="installationSet">The classic tornetec installation set.</param>
    /// <param name="currentInstSet">The installation set that is integrated into the classic tornetec installation.</param>
    internal TornetecClassicInfo(IInstallationSet installationSet, InstallationSetInfo currentInstSet)
    {
      // The installation set is stored before the type check, so it is set even when the
      // constructor then throws.
      this.InstallationSet = installationSet;

      // TraceLogger and TraceFileConverter share one integrator and MotionDesk uses another. Any
      // other kind throws, so a constructed instance always has a non-null integrator.
      if (currentInstSet.Type == InstallationSetKind.TraceLogger || currentInstSet.Type == InstallationSetKind.TraceFileConverter)
      {
        this.integrator = new TlTornetecClassicIntegrator(installationSet, currentInstSet);
      }
      else if (currentInstSet.Type == InstallationSetKind.MotionDesk)
      {
        this.integrator = new MocTornetecClassicIntegrator(installationSet, currentInstSet);
      }
      else
      {
        throw new ArgumentException("Internal: invalid installation set type for tornetec classic integration", "currentInstSet");
      }
    }

    /// <summary>
    /// Initializes the check state from the current integration status.
    /// </summary>
    internal void Initialize()
    {
      // This goes through the setter rather than the field so PropertyChanged fires and a bound
      // check box shows the installed state.
      this.IsChecked = this.integrator.IsIntegrated();
    }

    /// <summary>
    /// Integrate and Disintegrate only delegate. They never change IsChecked, so the caller keeps
    /// the check state in line.
    /// </summary>
    internal void Integrate()
    {
      this.integrator.Integrate();
    }

    internal void Disintegrate()
    {
      this.integrator.Disintegrate();
    }

    // The tornetec classic installation set object
    internal IInstallationSet InstallationSet
    {
      get
      {
        return this.iset;
      }

      private set
      {
        this.iset = value;
      }
    }

    /// <summary>
    /// Gets the display name of the classic installation set.
    /// </summary>
    public string DisplayName
    {
      get { return this.InstallationSet.DisplayName; }
    }

    /// <summary>
    /// Gets the root directory of the classic installation set.
    /// </summary>
    public string RootDirectory
    {
      get { return this.InstallationSet.RootDirectory; }
    }

    /// <summary>
    /// Gets a value indicating whether this instance the check box is enabled for editing.
    /// </summary>
    public bool IsCheckBoxEnabled
    {
      get
      {
        // This is recomputed on every read, including a new MATLAB query. This class never raises
        // a change notification for this property.
        bool retVal = this.integrator.CanModifyTornetecClassicAccordingly();

        // Check the associated matlab version
        retVal &= IsAssociatedMatlabVersionLessR2007b();

        // Enabled only when the integrator allows the change and the associated MATLAB is below
        // the threshold.
        return retVal;
      }
    }

    /// <summary>
    /// Returns false for any set that is not ClassicTornetec, when no MATLAB installation is found,
    /// when the service is null or fails verification, when the version is invalid, or when any
    /// step throws.
    /// </summary>
    private bool IsAssociatedMatlabVersionLessR2007b()
    {
      bool retVal = false;
      IMatlabQuery matlabQuery = ApplicationState.Instance.MatlabIntegrationManager.CreateMatlabQuery();
      if (this.InstallationSet.Type == InstallationSetKind.ClassicTornetec)
      {
        // classic integration is only available for MATLAB versions below 7.5
        try
        {
          string installationPath;
          if (matlabQuery.GetMatlabInstallationForClassicTornetecInstallation(
            this.InstallationSet.RootDirectory, out installationPath))
          {
            IInstallService matlabISetService = ApplicationState.Instance.MatlabIntegrationManager.CreateInstallService(installationPath);
            if ((matlabISetService != null) && (matlabISetService.VerifyMatlabInstallation() == true))
            {
              string currentMatlabVersion = matlabISetService.MatlabVersionShort;
              if (matlabQuery.IsValidVersion(currentMatlabVersion))
              {
                // Strictly below this version: by the query's comparison, "7.4" yields true, while
                // "7.5" and "7.6" yield false.
                string csVersion = "7.5";
                if (!matlabQuery.IsSourceVersionGreaterDestinationVersion(currentMatlabVersion, csVersion))
                {
                  if (!matlabQuery.AreVersionsEqual(currentMatlabVersion, csVersion))
                  {
                    retVal = true;
                  }
                }
              }
            }
          }
        }
        catch 
        {
          // nothing to do 
        }
      }

      return retVal;
    }

    /// <summary>
    /// Gets or sets a value indicating whether the tornetec classic integration with the associated matlab 
    /// is checked or unchecked.
    /// </summary>
    public bool IsChecked
    {
      get
      {
        return this.isChecked;
      }

      set
      {
        // The notification is raised even when the value is unchanged.
        this.isChecked = value;

        this.OnPropertyChanged("IsChecked");
      }
    }

    /// <summary>
    /// Gets a message that informs the user 
    /// </summary>
    public string UserMessage
    {
      get { return this.userMessage; }
      // No change notification is raised here, so a binding only sees the value present when it
      // reads.
      internal set { this.userMessage = value; }
    }

    /// <summary>
    /// Occurs when a property value changes.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Gets triggered when any of its properties changes
    /// </summary>
    /// <param name="property">
    /// The name of the property which has changed.
    /// </param>
    public void OnPropertyChanged(string property)
    {
      // Nothing is raised while there are no subscribers.
      if (this.PropertyChanged != null)
      {
        this.PropertyChanged(this, new PropertyChangedEventArgs(property));
      }
    }
  }
}
