/*
 * Code-behind for a control listing product view models. The list is sorted by display name, then
 * version, and filtered by a case-insensitive substring typed into a text box.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace torneTec.SessionManagerGUI.SessionManagerView.Products
{
    /// <summary>
    /// Interaction logic for ProductsView.xaml
    /// </summary>
    public partial class ProductsView : UserControl
    {
        public ProductsView()
        {
            this.InitializeComponent();            
        }

        internal void SetSortDescriptions()
        {
            this.listBox_Products.Items.SortDescriptions.Clear();
            this.listBox_Products.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("DisplayName", System.ComponentModel.ListSortDirection.Ascending));
            // Version is only a tie-breaker for equal DisplayNames and is compared as a string.
            // For example, "10.0" sorts before "9.0".
            this.listBox_Products.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Version", System.ComponentModel.ListSortDirection.Ascending));
        }

        private void textBoxProductFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Reassigning Filter makes the view re-evaluate every item against the current text.
            this.listBox_Products.Items.Filter = this.NameFilter;
        }

        public bool NameFilter(object item)
        {
            bool retValue = true;

            ProductViewModel pv = item as ProductViewModel;
            // Blank filter text, a non-product item or a product with a blank name all pass. For
            // example, filter "ab" keeps "Fabric".
            if (pv != null && !string.IsNullOrWhiteSpace(this.textBoxProductFilter.Text) && !string.IsNullOrWhiteSpace(pv.DisplayName))
            {
                retValue = pv.DisplayName.ToLower().Contains(this.textBoxProductFilter.Text.ToLower());
            }

            return retValue;
        }
    }
}
