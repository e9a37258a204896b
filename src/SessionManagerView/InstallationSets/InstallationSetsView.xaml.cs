namespace torneTec.SessionManagerGUI.SessionManagerView.InstallationSets
{
  using System.ComponentModel;
  using System.Diagnostics.CodeAnalysis;
  using System.IO;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Input;
  using System.Windows.Media;
  using Microsoft.Win32;
  using torneTec.SessionManagerGUI.InstallationsVM;
  using torneTec.SessionManagerGUI.SessionManagerView;
  using torneTec.SessionManagerGUI.UserMessages;
  using System.Windows.Data;
  using torneTec.SessionManagerInterfaces;

  /// <summary>
  /// Interaction logic for InstallationSetView.xaml
  /// </summary>
  public partial class InstallationSetsView : UserControl
  {
    /// <summary>
    /// The view model is taken from the main window view model in ApplicationState, so this control
    /// and the rest of the window share the same installation data.
    /// </summary>
    private InstallationsViewModel viewModel;

    public InstallationSetsView()
    {
      this.InitializeComponent();

      this.viewModel = ApplicationState.Instance.MainWindowViewModel.InstallationsVM;
      // Sets marked Hide are dropped by InstallationSetFilter, and grouping builds one expander
      // group per CategoryDisplayName from the sets that remain.
      this.listBoxInstallationSets.Items.Filter = this.InstallationSetFilter;
      this.listBoxInstallationSets.Items.GroupDescriptions.Add(new PropertyGroupDescription("CategoryDisplayName"));
      // since there may be pending edits on a textbox, we can not use a binding
      //  (see https://connect.microsoft.com/VisualStudio/feedback/details/619630/updatesourcetrigger-textchanged-causes-error-when-window-is-closed-with-alt-f4
      //   for details)
      Application.Current.Exit += this.Current_Exit;

      // Annotations are also saved when an unhandled UI exception occurs. Handled is not set here,
      // so the exception still goes on to its normal handling.
      Application.Current.DispatcherUnhandledException += this.Current_DispatcherUnhandledException;
    }

    private void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
      this.viewModel.SaveUserAnnotations();
    }

    private void Current_Exit(object sender, ExitEventArgs e)
    {
      this.viewModel.SaveUserAnnotations();
    }

    /// <summary>
    /// Sets default sorting arrangement.
    /// This is not enough for automatically updating, but we need update functionality 
    /// in addition (else by checks, remove, activate or deactivate -> manual sorting needed).
    /// </summary>
    internal void SetSortDescriptions()
    {
      // Cleared first so that a repeated call does not stack duplicate sort keys.
      this.listBoxInstallationSets.Items.SortDescriptions.Clear();
      // Category sorts first so groups appear in category order. Within a group, sets sort by
      // display name, and the root directory orders sets that share a name.
      this.listBoxInstallationSets.Items.SortDescriptions.Add(new SortDescription("CategoryDisplayName", ListSortDirection.Ascending));
      this.listBoxInstallationSets.Items.SortDescriptions.Add(new SortDescription("DisplayName", ListSortDirection.Ascending));
      this.listBoxInstallationSets.Items.SortDescriptions.Add(new SortDescription("RootDirectory", ListSortDirection.Ascending));
    }

    /// <summary>
    /// A collapsed category that holds the selected set turns grey, so the selection stays visible
    /// while its item is hidden.
    /// </summary>
    private void categoryExpander_Collapsed(object sender, RoutedEventArgs e)
    {
      Expander expander = sender as Expander;
      if (expander == null)
      {
        return;
      }

      SetExpanderBackgroundAccordingSelection(expander, Colors.LightGray);
    }

    /// <summary>
    /// An expanded category shows the selected item itself, so no group highlight is needed.
    /// </summary>
    private void categoryExpander_Expanded(object sender, RoutedEventArgs e)
    {
      Expander expander = sender as Expander;
      if (expander == null)
      {
        return;
      }

      SetExpanderBackgroundAccordingSelection(expander, Colors.Transparent);
    }

    private void SetExpanderBackgroundAccordingSelection(Expander expander, Color newColor)
    {
      // when nothing is selected we must set to default as new color is only applied if previous color was different
      SetExpanderBackGround(expander, Colors.Transparent);

      // Only a CollectionViewGroup header can identify the group's items; any other header leaves
      // the background transparent.
      if (expander.HasHeader)
      {
        CollectionViewGroup headerView = expander.Header as CollectionViewGroup;

        if (headerView != null)
        {
          if (headerView.Items != null)
          {
            foreach (object currentItem in headerView.Items)
            {
              InstallationSetInfo installationSet = currentItem as InstallationSetInfo;

              if (installationSet != null)
              {
                // Reference comparison means only the group holding the current selection gets the
                // new colour.
                if (this.listBoxInstallationSets.SelectedItem == installationSet)
                {
                  SetExpanderBackGround(expander, newColor);
                }
              }
            }
          }
        }
      }
    }

    private static void SetExpanderBackGround(Expander expander, Color newColor)
    {
      SolidColorBrush brush = new SolidColorBrush();

      brush.Color = newColor;

      expander.Background = brush;
    }


    private void categoryExpander_Unselected(object sender, RoutedEventArgs e)
    {
      // on unselect only reset the background of a collapsed category, because other items may be selected in other categories
      FrameworkElement itemContent = e.Source as FrameworkElement;
      if (itemContent != null)
      {
        // The unselected element is expected to sit directly inside the expander. With any other
        // parent, nothing is reset.
        Expander expander = itemContent.Parent as Expander;
        if (expander != null)
        {
          if (!expander.IsExpanded)
          {
            SetExpanderBackGround(expander, Colors.Transparent);
          }
        }
      }
    }

    private void menuItemInstSetRoot_Click(object sender, RoutedEventArgs e)
    {
      InstallationSetInfo installationSet = this.listBoxInstallationSets.SelectedItem as InstallationSetInfo;

      if (installationSet == null)
      {
        return; // ignore request silently
      }

      // A missing root folder ends the request without a log entry or message.
      DirectoryInfo insaRootDir = new DirectoryInfo(installationSet.RootDirectory);

      if (!insaRootDir.Exists)
      {
        return;
      }

      // The /root switch makes the folder the top of the Explorer view. A failure to start is only
      // logged, not shown.
      if(!SystemService.StartExternalProcess("explorer.exe", "/root," + insaRootDir.FullName, null))
      {
        MessageHandler.Instance.WriteToLog("Failed starting explorer: " + insaRootDir.FullName, true);
      }
    }

    private void listBoxInstallationSets_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // The tab contents are reassembled for the new selection before license file visibility is
      // refreshed.
      SessionManagerViewController.Instance.TriggerInstallationSetViewUpdate();
      this.viewModel.RefreshLicenseFileVisibility();
    }

    /// <summary>
    /// Selects the item that receives the keyboard focus in order to speed up user friendly item selection
    /// </summary>
    protected void SelectCurrentItem(object sender, KeyboardFocusChangedEventArgs e)
    {
      // This is a direct cast, so the handler may only be attached to ListBoxItem focus events;
      // any other sender throws.
      ListBoxItem listBoxItem = (ListBoxItem)sender;
      listBoxItem.IsSelected = true;
    }

    protected void SaveAnnotations(object sender, KeyboardFocusChangedEventArgs e)
    {
      // Annotation edits are committed once focus leaves a TextBox. Focus moving between other
      // controls saves nothing.
      if (e.OldFocus is TextBox)
      {
        this.viewModel.SaveUserAnnotations();
      }
    }

    private void buttonRemoveInstallationSet_Click(object sender, RoutedEventArgs e)
    {
      InstallationSetInfo installationSet = this.listBoxInstallationSets.SelectedItem as InstallationSetInfo;
      if (null == installationSet)
      {
        MessageHandler.Instance.WriteToLog("Internal: Cannot remove Installation Set: not selected.", true);
        return; // ignore request silently
      }

      this.viewModel.RemoveInstallationSet(installationSet);

      // when item was deleted remaining items are out of view, make sure the selected item is visible for the user
      if (this.listBoxInstallationSets.SelectedItem != null)
      {
        this.listBoxInstallationSets.ScrollIntoView(this.listBoxInstallationSets.SelectedItem);
      }
    }

    private void buttonInstallationSetDeActivate_Click(object sender, RoutedEventArgs e)
    {
      InstallationSetInfo installationSet = this.listBoxInstallationSets.SelectedItem as InstallationSetInfo;
      if (null == installationSet)
      {
        MessageHandler.Instance.WriteToLog("Internal: Cannot deactivate Installation Set: not selected.", true);
        return; // ignore request silently
      }

      this.viewModel.DeActivateInstallationSet(installationSet);
    }
    /// <summary>
    /// This method is the filter of the listBoxInstallationSets.Items. It is required for hiding installation sets that are marked as hide=true (DependentInstallationSets)
    /// </summary>
    /// <param name="item"> the item in Items (it's a InstallationSetInfo) </param>
    /// <returns>true if the item is shown, otherwise false</returns>
    public bool InstallationSetFilter(object item)
    {
      InstallationSetInfo isetInfo = item as InstallationSetInfo;
      if (isetInfo != null)
      {
        // Hidden sets stay in the collection but are not shown. Anything that is not an
        // InstallationSetInfo is hidden too.
        return !isetInfo.Hide;
      }
      else
      {
        return false;
      }

    }

    private void buttonResetToFactoryDefaults_Click(object sender, RoutedEventArgs e)
    {
      InstallationSetInfo installationSet = this.listBoxInstallationSets.SelectedItem as InstallationSetInfo;
      if (null == installationSet)
      {
        MessageHandler.Instance.WriteToLog("Internal: Cannot deactivate Installation Set: not selected.", true);
        return; // ignore request silently
      }

      this.viewModel.ResetToFactoryDefaults(installationSet);
    }

    private void buttonInstallationSetActivate_Click(object sender, RoutedEventArgs e)
    {
      InstallationSetInfo installationSet = this.listBoxInstallationSets.SelectedItem as InstallationSetInfo;
      if (null == installationSet)
      {
        MessageHandler.Instance.WriteToLog("Internal: Cannot activate Installation Set: not selected.", true);
        return; // ignore request silently
      }

      this.viewModel.ActivateInstallationSet(installationSet);
    }
  }
}
