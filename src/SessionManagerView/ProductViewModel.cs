/*
 * Wraps each product of an installation set in a view model for binding, together with a
 * collection of extension view models. All instances live in the static collection Table, which
 * ReInit rebuilds from an installation set and Clear empties. The constructor is private, so
 * ReInit is the only place entries are created. DisplayName and Version read through to the
 * wrapped product on every access.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using torneTec.SessionManagerInterfaces;
using torneTec.SessionManagerGUI.UserMessages;

namespace torneTec.SessionManagerGUI.SessionManagerView
{
    public class ProductViewModel
    {
        private ProductViewModel(IProduct product)
        {
            this.Extensions = new ObservableCollection<ExtensionViewModel>();
            this.product = product;
            // A null ProductExtensions leaves Extensions empty, so HasExtensions is false and
            // ShowExtensions is Collapsed.
            if (product.ProductExtensions != null)
            {
                foreach (IProductExtension ext in product.ProductExtensions)
                {
                    ExtensionViewModel extvm = new ExtensionViewModel(this, ext);
                    this.Extensions.Add(extvm);
                }
            }
        }

        /// <summary>
        /// Every caller shares this one instance. Because it is emptied and refilled in place,
        /// bound views follow changes through collection notifications and never need a new
        /// reference.
        /// </summary>
        static private ObservableCollection<ProductViewModel> table = new ObservableCollection<ProductViewModel>();
        static public ObservableCollection<ProductViewModel> Table
        {
            get { return table; }
        }

        /// <summary>
        /// Just update the products in the ViewModel with the new data
        /// </summary>
        /// <param name="instSet">New installation set info.</param>
        static public void ReInit(InstallationSetInfo instSet)
        {
            // Clearing and then adding raises one reset notification followed by one add
            // notification per product. For example, three products give four notifications.
            table.Clear();
            foreach (IProduct p in instSet.Products)
            {
                table.Add(new ProductViewModel(p));
            }
        }

        static public void Clear()
        {
            table.Clear();
        }

        static public bool IsEmpty
        {
            get
            {
                return table.Count == 0;
            }
        }

        IProduct product = null;

        public string DisplayName
        {
            get { return this.product.DisplayName; }
        }

		public string Version
		{
			get { return this.product.Version; }
		}

        private ObservableCollection<ExtensionViewModel> extensions;
        public ObservableCollection<ExtensionViewModel> Extensions
        {
            get => this.extensions;
            private set => this.extensions = value;
        }

        public bool HasExtensions
        {
            get
            {
                return this.Extensions.Count > 0;
            }
        }

        public Visibility ShowExtensions
        {
            get
            {
                return this.Extensions.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}
