// Stand-in for the DevExpress WPF TreeListControl (DevExpress.Xpf.Grid): the rows form a tree through
// KeyFieldName/ParentFieldName (roots have no parent among the rows, e.g. -1); they are shown as flat rows in tree order,
// each parent followed by its children, which are hidden while it is collapsed (a double click that begins no cell
// edit toggles it). The real DevExpress library can't be had here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DevExpress.Data;

namespace DevExpress.Xpf.Grid
{
    /// <summary>
    /// The node exposes only its Content here. A DevExpress TreeListNode also carries its tree
    /// position and expanded state.
    /// </summary>
    public class TreeListNode : DependencyObject
    {
        public object Content { get; internal set; }
    }

    public class TreeListCellValueChangedEventArgs : CellValueChangedEventArgs
    {
    }

    public delegate void TreeListCellValueChangedEventHandler(object sender, TreeListCellValueChangedEventArgs e);

    public class TreeListShowingEditorEventArgs : ShowingEditorEventArgs
    {
    }

    public delegate void TreeListShowingEditorEventHandler(object sender, TreeListShowingEditorEventArgs e);

    public class TreeListColumn : ColumnBase
    {
        /// <summary>
        /// Setting this has no effect in the stub; sorting happens only through
        /// TreeListControl.SortBy. In DevExpress, setting a column's SortOrder sorts the tree by
        /// that column.
        /// </summary>
        public ColumnSortOrder SortOrder { get; set; }

        /// <summary>
        /// The value is only stored here and no column is pinned. In DevExpress it fixes the column
        /// to the left or right edge.
        /// </summary>
        public FixedStyle Fixed { get; set; }
    }

    public class TreeListView : DataViewBase
    {
        public event TreeListCellValueChangedEventHandler CellValueChanged;

        public event TreeListCellValueChangedEventHandler CellValueChanging;

        public event TreeListShowingEditorEventHandler ShowingEditor;

        public event FocusedRowChangedEventHandler FocusedRowChanged;

        public string KeyFieldName { get; set; }

        public string ParentFieldName { get; set; }

        public TreeListNode FocusedNode
        {
            get
            {
                object row = this.DataControl == null ? null : this.DataControl.CurrentItem;
                // A new node is built on every read, so two reads for the same focused row give
                // different instances. DevExpress returns the existing node object for the row.
                return row == null ? null : new TreeListNode() { Content = row };
            }
        }

        public void CollapseAllNodes()
        {
            (this.DataControl as TreeListControl)?.SetAllExpanded(false);
        }

        public void ExpandAllNodes()
        {
            (this.DataControl as TreeListControl)?.SetAllExpanded(true);
        }

        internal override void RaiseShowingEditor(ShowingEditorEventArgs e)
        {
            TreeListShowingEditorEventArgs args = (TreeListShowingEditorEventArgs)e;
            this.ShowingEditor?.Invoke(this, args);
        }

        internal override void RaiseCellValueChanging(object oldValue, object value)
        {
            this.CellValueChanging?.Invoke(this, new TreeListCellValueChangedEventArgs() { OldValue = oldValue, Value = value });
        }

        internal override void RaiseCellValueChanged(object oldValue, object value)
        {
            this.CellValueChanged?.Invoke(this, new TreeListCellValueChangedEventArgs() { OldValue = oldValue, Value = value });
        }

        internal override void RaiseFocusedRowChanged()
        {
            this.FocusedRowChanged?.Invoke(this, new FocusedRowChangedEventArgs());
        }
    }

    public class TreeListControl : DataControlBase
    {
        private readonly HashSet<object> collapsed = new HashSet<object>();
        private string sortField;

        public TreeListControl()
        {
            this.Columns = new ObservableCollection<TreeListColumn>();
            this.Columns.CollectionChanged += this.ColumnsChanged;
            this.Grid.RowHeaderWidth = 0;
            this.Grid.MouseDoubleClick += this.Grid_MouseDoubleClick;
        }

        public ObservableCollection<TreeListColumn> Columns { get; }

        protected override IEnumerable<ColumnBase> ColumnObjects
        {
            get { return this.Columns; }
        }

        protected override bool RowsAreDerived
        {
            get { return true; }
        }

        public void RefreshData()
        {
            object current = this.CurrentItem;
            this.ShowRows();
            this.CurrentItem = current;
        }

        public void SortBy(string fieldName)
        {
            this.sortField = fieldName;
            this.ShowRows();
        }

        internal void SetAllExpanded(bool expanded)
        {
            this.collapsed.Clear();
            if (!expanded && this.ItemsSource is IEnumerable items)
            {
                foreach (object item in items)
                {
                    this.collapsed.Add(item);
                }
            }

            this.ShowRows();
        }

        protected override ShowingEditorEventArgs CreateShowingEditorArgs()
        {
            return new TreeListShowingEditorEventArgs();
        }

        /// <summary>
        /// Orders the rows as a tree: each row followed by its children, unless it is collapsed.
        /// </summary>
        protected override IEnumerable RowsOf(object itemsSource)
        {
            TreeListView view = this.View as TreeListView;
            List<object> items = (itemsSource as IEnumerable)?.Cast<object>().ToList() ?? new List<object>();
            if (view == null || string.IsNullOrEmpty(view.KeyFieldName) || string.IsNullOrEmpty(view.ParentFieldName))
            {
                return items;
            }

            HashSet<object> keys = new HashSet<object>(items.Select(i => GetFieldValue(i, view.KeyFieldName)));
            ILookup<object, object> children = items.ToLookup(i => keys.Contains(GetFieldValue(i, view.ParentFieldName)) ? GetFieldValue(i, view.ParentFieldName) : RootKey);
            List<object> rows = new List<object>();
            this.AddSubtree(RootKey, children, view.KeyFieldName, rows, new HashSet<object>());
            return rows;
        }

        private static readonly object RootKey = new object();

        private void AddSubtree(object parentKey, ILookup<object, object> children, string keyField, List<object> rows, HashSet<object> seen)
        {
            IEnumerable<object> level = children[parentKey];
            if (!string.IsNullOrEmpty(this.sortField))
            {
                level = level.OrderBy(i => Convert.ToString(GetFieldValue(i, this.sortField)), StringComparer.CurrentCultureIgnoreCase);
            }

            foreach (object item in level)
            {
                object key = GetFieldValue(item, keyField);
                if (!seen.Add(item))
                {
                    continue;
                }

                rows.Add(item);
                if (key != null && !this.collapsed.Contains(item))
                {
                    this.AddSubtree(key, children, keyField, rows, seen);
                }
            }
        }

        /// <summary>
        /// Expands or collapses the row, unless the double click began a cell edit: that edit ends as usual.
        /// </summary>
        private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DataGridCell cell = this.Grid.CurrentColumn?.GetCellContent(this.CurrentItem)?.Parent as DataGridCell;
            if (cell == null || !cell.IsEditing)
            {
                this.Toggle(this.CurrentItem);
            }
        }

        private void Toggle(object item)
        {
            if (item == null)
            {
                return;
            }

            if (!this.collapsed.Remove(item))
            {
                this.collapsed.Add(item);
            }

            this.RefreshData();
        }
    }
}
