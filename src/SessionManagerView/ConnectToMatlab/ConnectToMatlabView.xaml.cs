namespace torneTec.SessionManagerGUI.SessionManagerView.ConnectToMatlab
{
  using System;
  using System.ComponentModel;
  using System.IO;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Controls.Primitives;
  using System.Windows.Data;
  using torneTec.SessionManagerGUI.InstallationsVM;
  using torneTec.SessionManagerGUI.OS;
  using torneTec.SessionManagerGUI.SessionManagerView.InstallationSets;
  using torneTec.SessionManagerGUI.UserMessages;

  /// <summary>
  /// Interaction logic for ConnectToMatlabView.xaml
  /// </summary>
  public partial class ConnectToMatlabView : UserControl
  {
    private InstallationsViewModel viewModel;

    public ConnectToMatlabView()
    {
      this.viewModel = ApplicationState.Instance.MainWindowViewModel.InstallationsVM;
      this.InitializeComponent();
    }

    /// <summary>
    /// Clicking the check box inside a row does not select that row, so the row is selected through
    /// the bound data item. If the data item is not a MatlabIntegrationInfo, this clears the
    /// selection.
    /// </summary>
    private void radioButtonPreferredMatlab_Unchecked(object sender, RoutedEventArgs e)
    {
      ToggleButton clickedButton = sender as ToggleButton;
      if (clickedButton == null)
      {
        return;
      }

      // Without an IsChecked binding, the selection is left as it is.
      BindingExpression radioButtonsBinding = clickedButton.GetBindingExpression(ToggleButton.IsCheckedProperty);
      if (radioButtonsBinding != null)
      {
        MatlabIntegrationInfo mlInfo = radioButtonsBinding.DataItem as MatlabIntegrationInfo;

        // select the corresponding (unchecked) list item, otherwise changes cannot be made 
        this.listBox_MlIntegration.SelectedItem = mlInfo;
      }
    }

    private void radioButtonPreferredMatlab_Checked(object sender, RoutedEventArgs e)
    {
      ToggleButton clickedButton = sender as ToggleButton;
      if (clickedButton == null)
      {
        return;
      }

      BindingExpression radioButtonsBinding = clickedButton.GetBindingExpression(ToggleButton.IsCheckedProperty);
      if (radioButtonsBinding != null)
      {
        MatlabIntegrationInfo mlInfo = radioButtonsBinding.DataItem as MatlabIntegrationInfo;

        // select the corresponding (checked) list item, otherwise changes cannot be made 
        this.listBox_MlIntegration.SelectedItem = mlInfo;
      }
    }


    /// <summary>
    /// Same selection rule as the radio button handlers, for the start-with-MATLAB check box.
    /// </summary>
    private void checkBoxStartProductsWithMatlab_Checked(object sender, RoutedEventArgs e)
    {
      ToggleButton clickedButton = sender as ToggleButton;
      if (clickedButton == null)
      {
        return;
      }

      BindingExpression radioButtonsBinding = clickedButton.GetBindingExpression(ToggleButton.IsCheckedProperty);
      if (radioButtonsBinding != null)
      {
        MatlabIntegrationInfo mlInfo = radioButtonsBinding.DataItem as MatlabIntegrationInfo;

        // select the corresponding (checked) list item, otherwise changes cannot be made 
        this.listBox_MlIntegration.SelectedItem = mlInfo;
      }
    }

    private void checkBoxStartProductsWithMatlab_Unchecked(object sender, RoutedEventArgs e)
    {
      ToggleButton clickedButton = sender as ToggleButton;
      if (clickedButton == null)
      {
        return;
      }

      BindingExpression radioButtonsBinding = clickedButton.GetBindingExpression(ToggleButton.IsCheckedProperty);
      if (radioButtonsBinding != null)
      {
        MatlabIntegrationInfo mlInfo = radioButtonsBinding.DataItem as MatlabIntegrationInfo;

        // select the corresponding (unchecked) list item, otherwise changes cannot be made 
        this.listBox_MlIntegration.SelectedItem = mlInfo;
      }
    }


    private void menuItemMatlabRootFolder_Click(object sender, RoutedEventArgs e)
    {
      MatlabIntegrationInfo mlInfo = this.listBox_MlIntegration.SelectedItem as MatlabIntegrationInfo;
      if (mlInfo == null)
      {
        return; // ignore request silently
      }

      // This acts on the selected row, which the check box handlers keep in step with the last row
      // clicked.
      DirectoryInfo mtlbRootDir = new DirectoryInfo(mlInfo.MatlabRootDirectory);

      // A missing root is only logged. Explorer is still launched with the path.
      if (!mtlbRootDir.Exists)
      {
        MessageHandler.Instance.WriteToLog("Internal: MATLAB root does not exist: '" + mtlbRootDir.FullName + "'.", true);
      }

      // The /root switch makes the folder the top of the Explorer tree. A failed launch is only
      // logged.
      if (!SystemService.StartExternalProcess("explorer.exe", "/root," + mtlbRootDir.FullName, null))
      {
        MessageHandler.Instance.WriteToLog("Internal: Launching explorer.exe failed.", true);
      }
    }

    private void menuItemOpenMatlab_Click(object sender, RoutedEventArgs e)
    {
      MatlabIntegrationInfo mlInfo = this.listBox_MlIntegration.SelectedItem as MatlabIntegrationInfo;
      if (mlInfo == null)
      {
        return; // ignore request silently
      }

      // As with the root folder item, a missing root only leads to a log entry, and the launch is
      // still tried.
      DirectoryInfo mtlbRootDir = new DirectoryInfo(mlInfo.MatlabRootDirectory);

      if (!mtlbRootDir.Exists)
      {
        MessageHandler.Instance.WriteToLog("Internal: MATLAB root does not exist: '" + mtlbRootDir.FullName + "'.", true);
      }

      // MATLAB's behavior depends on the current directory, so it is started with the
      // user's documents folder as working directory instead of its bin folder.
      if (!SystemService.StartExternalProcess(mlInfo.MatlabRootDirectory + "\\bin\\matlab.exe", string.Empty, System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal)))
      {
        MessageHandler.Instance.WriteToLog("Internal: Launching matlab.exe failed.", true);
      }
    }

    /// <summary>
    /// Sets default sorting arrangement.
    /// This is not enough for automatically updating, but we need update functionality 
    /// in addition (else by checks "checked" or "unchecked" -> manual sorting needed).
    /// </summary>
    internal void SetSortDescriptions()
    {
      // Clearing first lets repeated calls replace the sort order instead of stacking duplicates.
      // Later descriptions only break ties of earlier ones: Release, then BitVersion, then root
      // folder. The strings must match property names of the listed items.
      this.listBox_MlIntegration.Items.SortDescriptions.Clear();
      this.listBox_MlIntegration.Items.SortDescriptions.Add(new SortDescription("Release", ListSortDirection.Ascending));
      this.listBox_MlIntegration.Items.SortDescriptions.Add(new SortDescription("BitVersion", ListSortDirection.Ascending));
      this.listBox_MlIntegration.Items.SortDescriptions.Add(new SortDescription("MatlabRootDirectory", ListSortDirection.Ascending));
    }
  }
}
