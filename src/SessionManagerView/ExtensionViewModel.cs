/*
 * Wraps a product extension for display, turning its kind into a readable label and its version
 * plus sub-build number into one string. The constructor stores the product view model and the
 * extension, and each property reads the extension again on every access, so nothing is cached.
 */
namespace torneTec.SessionManagerGUI.SessionManagerView
{
  using torneTec.SessionManagerInterfaces;
  using torneTec.SessionManagerInterfaces.Enums;
  using System.Globalization;

  /// <summary>
  /// The view model of a product extension
  /// </summary>
  public class ExtensionViewModel
  {

    #region Private Fields

    private ProductViewModel pvModel = null;
    private IProductExtension productExtension = null;

    #endregion

    #region Constructor

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="pvModel">The view model of the product</param>
    /// <param name="extension">The product extension</param>
    public ExtensionViewModel(ProductViewModel pvModel, IProductExtension extension)
    {
      this.pvModel = pvModel;
      this.productExtension = extension;
    }
    #endregion

    #region Public Properties

    public string IssueId
    {
      get
      {
        return this.productExtension.IssueId;
      }
    }

    public string Kind
    {
      get
      {
        switch (this.productExtension.Kind)
        {
          case ExtensionKind.Hotfix:
            return "Hotfix";
          case ExtensionKind.Patch:
            return "Patch";
          case ExtensionKind.ServicePack:
            return "Service Pack";
          // ProductExtension and any kind not listed above fall through to the shared "Product
          // Extension" label below.
          case ExtensionKind.ProductExtension:
          default:
            break;
        }
        return "Product Extension";
      }
    }

    public string Version
    {
      get
      {
        string version = this.productExtension.Version;

        // Format the version string to show Build information
        if (this.productExtension.SubBuildVersion > 0)
        {
          // For example, version "2.1" with SubBuildVersion 3 yields "2.1 (Build 3)"; a sub-build
          // of zero or less leaves the version as given.
          version += " (Build " + this.productExtension.SubBuildVersion.ToString(CultureInfo.InvariantCulture) + ")";
        }

        return version;
      }
    }
    #endregion
  }
}
