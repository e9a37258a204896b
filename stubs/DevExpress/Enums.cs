// Stand-in for the DevExpress WPF controls (DevExpress.Data, DevExpress.Utils, DevExpress.Xpf.Core): the enums the
// Installation Manager names. The real DevExpress library can't be had here.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/grid", "DevExpress.Xpf.Grid")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/editors", "DevExpress.Xpf.Editors")]

namespace DevExpress.Data
{
    public enum ColumnSortOrder
    {
        None,
        Ascending,
        Descending
    }
}

namespace DevExpress.Utils
{
    public enum DefaultBoolean
    {
        Default,
        True,
        False
    }
}

namespace DevExpress.Xpf.Core
{
    public enum BestFitMode
    {
        Default,
        Smart
    }
}
