namespace torneTec.SessionManagerGUI.SessionManagerView
{
  using System.Collections.Generic;
  using System.Linq;
  using System.Windows.Controls;
  using torneTec.SessionManagerInterfaces;
  using torneTec.SessionManagerInterfaces.Plugins;
  using torneTec.SessionManagerGUI.UserMessages;

  /// <summary>
  /// This is the manager class for  custom configuration mechanisms.
  /// </summary>
  class CustomViewManager
  {
    /// <summary>
    /// List of tab items that are associated with custom configurators.
    /// Update this list every time the selection changes.
    /// </summary>
    private List<TabItem> customTabItems = new List<TabItem>();

    /// <summary>
    /// Adapts the custom configurators and their views for the currently selected installation set 
    /// from the given list of installation sets.
    /// </summary>
    /// <param name="instSet">Selected Installation Set</param>
    /// <param name="tabControl">Tab window in which the custom views should be displayed</param>
    internal void AdaptCustomViewsForInstallationSet(IInstallationSet instSet, TabControl tabControl)
    {
      // First clear the existing custom views
      foreach (TabItem tb in this.customTabItems)
      {
        // To ensure that no memory leaks, set the contents to null.
        tabControl.Items.Remove(tb);
        // A WPF element can have only one logical parent. Detaching the user control here lets a
        // later call host the same configurator in a new tab item.
        tb.Content = null;
      }

      // Clear the list
      this.customTabItems.Clear();

      // If the set has no UI extensions, only the old tabs are removed and no new ones are added.
      ISessionManagerUI sessionManagerUiExtensionsProvider = instSet as ISessionManagerUI;
      if (null != sessionManagerUiExtensionsProvider)
      {
        if (null != sessionManagerUiExtensionsProvider.CustomConfigurations)
        {
          // Create a copy of custom configurations list to avoid manipulating 
          // the list over which we are iterating in the loop
          var customConfigurationsList = new List<ICustomConfigurator>(sessionManagerUiExtensionsProvider.CustomConfigurations);

          // The loop runs over the copy, so changes to the provider's list during the loop do not
          // affect it.
          foreach (ICustomConfigurator customConfigurator in customConfigurationsList)
          {
            // Get the custom view	
            UserControl userControl = customConfigurator as UserControl;
            // Entries that cannot be shown are logged and skipped, and the remaining configurators
            // are still added.
            if (null != userControl)
            {
              // A tab without a display name would have an empty header, so it is not shown.
              if (!string.IsNullOrEmpty(customConfigurator.DisplayName))
              {
                // Create the tab item
                TabItem customTabItem = new TabItem();
                customTabItem.Content = userControl;
                customTabItem.Header = customConfigurator.DisplayName;

                // Add the tab item to tab control
                tabControl.Items.Add(customTabItem);

                // Also add the tab item to the list of custom tab items.
                this.customTabItems.Add(customTabItem);
              }
              else
              {
                MessageHandler.Instance.WriteToLog(instSet.DisplayName + ": Custom Editor is not presented as the display name is null or empty.", true);
              }
            }
            else
            {
              MessageHandler.Instance.WriteToLog(instSet.DisplayName + ": Custom Editor is not presented as the custom configurator is not a user control.", true);
            }
          }
        }
      }
    }
  }
}
