namespace torneTec.SessionManagerGUI.SessionManagerView.Extensions
{
  using System.Windows.Controls;
  /// <summary>
  /// Interaction logic for ExtensionsView.xaml
  /// </summary>
  public partial class ExtensionsView : UserControl
  {
    public ExtensionsView()
    {
      // This view has no logic besides loading its markup.
      this.InitializeComponent();
    }
  }
}
