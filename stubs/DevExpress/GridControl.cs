// Stand-in for the DevExpress WPF GridControl (DevExpress.Xpf.Grid): a DataGrid with grouping and sorting through its
// collection view, and DevExpress-style row handles (data rows >= 0 in view order, group rows < 0). The real
// DevExpress library can't be had here.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.Xpf.Core;

namespace DevExpress.Xpf.Grid
{
    public class GridColumn : ColumnBase
    {
        public DefaultBoolean AllowBestFit { get; set; }

        public BestFitArea BestFitArea { get; set; }

        public BestFitMode BestFitMode { get; set; }

        public bool IsGrouped
        {
            get { return this.GroupIndex >= 0; }
        }

        /// <summary>
        /// The group position is read-only in this stub and is worked out from the grid's group
        /// descriptions by field name, giving -1 when the column has no owning grid or is not
        /// grouped. In DevExpress, GroupIndex can also be set, and setting it groups or ungroups
        /// the column.
        /// </summary>
        public int GroupIndex
        {
            get
            {
                GridControl grid = this.Owner as GridControl;
                if (grid == null)
                {
                    return -1;
                }

                List<string> grouped = grid.Grid.Items.GroupDescriptions.OfType<PropertyGroupDescription>().Select(g => g.PropertyName).ToList();
                return grouped.IndexOf(this.FieldName);
            }
        }
    }

    public class GridViewBase : DataViewBase
    {
        public static readonly DependencyProperty ShowGroupPanelProperty = DependencyProperty.Register(
            "ShowGroupPanel", typeof(bool), typeof(GridViewBase), new PropertyMetadata(true));

        public bool ShowGroupPanel
        {
            get { return (bool)GetValue(ShowGroupPanelProperty); }
            set { SetValue(ShowGroupPanelProperty, value); }
        }
    }

    /// <summary>
    /// The table view; filter row, column chooser, auto width and best fit are kept but do nothing here.
    /// </summary>
    public class TableView : GridViewBase
    {
        public static readonly DependencyProperty ShowAutoFilterRowProperty = DependencyProperty.Register(
            "ShowAutoFilterRow", typeof(bool), typeof(TableView));

        public static readonly DependencyProperty IsColumnChooserVisibleProperty = DependencyProperty.Register(
            "IsColumnChooserVisible", typeof(bool), typeof(TableView));

        public event CellValueChangedEventHandler CellValueChanged;

        public event CellValueChangedEventHandler CellValueChanging;

        public event ShowingEditorEventHandler ShowingEditor;

        public bool ShowAutoFilterRow
        {
            get { return (bool)GetValue(ShowAutoFilterRowProperty); }
            set { SetValue(ShowAutoFilterRowProperty, value); }
        }

        public bool IsColumnChooserVisible
        {
            get { return (bool)GetValue(IsColumnChooserVisibleProperty); }
            set { SetValue(IsColumnChooserVisibleProperty, value); }
        }

        public bool AutoWidth { get; set; }

        /// <summary>
        /// Gets or sets the style of the rows; as in DevExpress, its bindings see a RowData whose Row is the row's item
        /// (only setters with a binding are applied).
        /// </summary>
        public Style RowStyle { get; set; }

        public void HideEditor()
        {
            this.DataControl?.Grid.CancelEdit();
        }

        public void BestFitColumns()
        {
        }

        internal override void RaiseShowingEditor(ShowingEditorEventArgs e)
        {
            this.ShowingEditor?.Invoke(this, e);
        }

        internal void ApplyRowStyle(DataGridRow row)
        {
            if (this.RowStyle == null)
            {
                return;
            }

            RowData rowData = new RowData() { Row = row.Item };
            foreach (Setter setter in this.RowStyle.Setters.OfType<Setter>().Where(s => s.Value is Binding))
            {
                BindingOperations.SetBinding(row, setter.Property, new Binding(((Binding)setter.Value).Path.Path) { Source = rowData });
            }
        }

        internal override void RaiseCellValueChanging(object oldValue, object value)
        {
            this.CellValueChanging?.Invoke(this, new CellValueChangedEventArgs() { OldValue = oldValue, Value = value });
        }

        internal override void RaiseCellValueChanged(object oldValue, object value)
        {
            this.CellValueChanged?.Invoke(this, new CellValueChangedEventArgs() { OldValue = oldValue, Value = value });
        }
    }

    public class GridControl : DataControlBase
    {
        private readonly HashSet<object> collapsedGroups = new HashSet<object>();
        private CollectionViewGroup focusedGroup;

        public GridControl()
        {
            this.Columns = new ObservableCollection<GridColumn>();
            this.Columns.CollectionChanged += this.ColumnsChanged;
            this.Grid.GroupStyle.Add(this.CreateGroupStyle());
            this.Grid.SelectionChanged += (s, e) => this.focusedGroup = null;
            this.Grid.LoadingRow += (s, e) => (this.View as TableView)?.ApplyRowStyle(e.Row);
        }

        public ObservableCollection<GridColumn> Columns { get; }

        public int VisibleRowCount
        {
            get { return this.VisibleRowHandles().Count; }
        }

        protected override IEnumerable<ColumnBase> ColumnObjects
        {
            get { return this.Columns; }
        }

        public void GroupBy(GridColumn column, ColumnSortOrder sortOrder)
        {
            this.Grid.Items.SortDescriptions.Insert(
                this.Grid.Items.GroupDescriptions.Count,
                new SortDescription(column.FieldName, sortOrder == ColumnSortOrder.Descending ? ListSortDirection.Descending : ListSortDirection.Ascending));
            this.Grid.Items.GroupDescriptions.Add(new PropertyGroupDescription(column.FieldName));
        }

        /// <summary>
        /// The column argument is ignored, and the whole collection-view filter is removed.
        /// DevExpress clears only the filter of the given column.
        /// </summary>
        public void ClearColumnFilter(GridColumn column)
        {
            this.Grid.Items.Filter = null;
        }

        public void ClearGrouping()
        {
            this.Grid.Items.GroupDescriptions.Clear();
            this.collapsedGroups.Clear();
        }

        public void ClearSorting()
        {
            this.Grid.Items.SortDescriptions.Clear();
        }

        public void ExpandAllGroups()
        {
            this.collapsedGroups.Clear();
            this.Grid.Items.Refresh();
        }

        public void CollapseAllGroups()
        {
            foreach (CollectionViewGroup group in this.AllGroups())
            {
                this.collapsedGroups.Add(group.Name);
            }

            this.Grid.Items.Refresh();
        }

        public bool IsGroupRowHandle(int rowHandle)
        {
            return rowHandle < 0 && rowHandle != int.MinValue;
        }

        public bool IsGroupRowExpanded(int rowHandle)
        {
            CollectionViewGroup group = this.GroupOf(rowHandle);
            return group != null && !this.collapsedGroups.Contains(group.Name);
        }

        public int GetRowHandleByVisibleIndex(int i)
        {
            List<int> handles = this.VisibleRowHandles();
            return i >= 0 && i < handles.Count ? handles[i] : int.MinValue;
        }

        public int GetChildRowCount(int groupRowHandle)
        {
            CollectionViewGroup group = this.GroupOf(groupRowHandle);
            return group == null ? 0 : group.Items.Count;
        }

        public int GetChildRowHandle(int groupRowHandle, int i)
        {
            CollectionViewGroup group = this.GroupOf(groupRowHandle);
            return group == null ? int.MinValue : this.HandleOf(group.Items[i]);
        }

        public int GetRowLevelByRowHandle(int rowHandle)
        {
            CollectionViewGroup group = this.GroupOf(rowHandle);
            if (group != null)
            {
                return this.LevelOf(group, this.Grid.Items.Groups, 0);
            }

            return this.Grid.Items.GroupDescriptions.Count;
        }

        public object GetRow(int rowHandle)
        {
            return rowHandle >= 0 && rowHandle < this.Grid.Items.Count ? this.Grid.Items[rowHandle] : null;
        }

        internal override int GetFocusedRowHandle()
        {
            return this.focusedGroup != null ? this.HandleOf(this.focusedGroup) : base.GetFocusedRowHandle();
        }

        private int HandleOf(object row)
        {
            if (row is CollectionViewGroup group)
            {
                return -(this.AllGroups().IndexOf(group) + 1);
            }

            return this.Grid.Items.IndexOf(row);
        }

        private CollectionViewGroup GroupOf(int rowHandle)
        {
            List<CollectionViewGroup> groups = this.AllGroups();
            int index = -rowHandle - 1;
            return rowHandle < 0 && index < groups.Count ? groups[index] : null;
        }

        private List<CollectionViewGroup> AllGroups()
        {
            List<CollectionViewGroup> groups = new List<CollectionViewGroup>();
            this.CollectGroups(this.Grid.Items.Groups, groups);
            return groups;
        }

        private void CollectGroups(IEnumerable<object> items, List<CollectionViewGroup> groups)
        {
            if (items == null)
            {
                return;
            }

            foreach (CollectionViewGroup group in items.OfType<CollectionViewGroup>())
            {
                groups.Add(group);
                this.CollectGroups(group.Items, groups);
            }
        }

        private int LevelOf(CollectionViewGroup wanted, IEnumerable<object> items, int level)
        {
            foreach (CollectionViewGroup group in items.OfType<CollectionViewGroup>())
            {
                if (group == wanted)
                {
                    return level;
                }

                int found = this.LevelOf(wanted, group.Items, level + 1);
                if (found >= 0)
                {
                    return found;
                }
            }

            return -1;
        }

        private List<int> VisibleRowHandles()
        {
            List<int> handles = new List<int>();
            if (this.Grid.Items.Groups == null || this.Grid.Items.GroupDescriptions.Count == 0)
            {
                for (int i = 0; i < this.Grid.Items.Count; i++)
                {
                    handles.Add(i);
                }
            }
            else
            {
                this.AddVisible(this.Grid.Items.Groups, handles);
            }

            return handles;
        }

        private void AddVisible(IEnumerable<object> items, List<int> handles)
        {
            foreach (object item in items)
            {
                handles.Add(this.HandleOf(item));
                if (item is CollectionViewGroup group && !this.collapsedGroups.Contains(group.Name))
                {
                    this.AddVisible(group.Items, handles);
                }
            }
        }

        /// <summary>
        /// Shows each group as an expander; clicking its header focuses the group row.
        /// </summary>
        private GroupStyle CreateGroupStyle()
        {
            FrameworkElementFactory expander = new FrameworkElementFactory(typeof(Expander));
            expander.SetBinding(Expander.HeaderProperty, new Binding("Name"));
            expander.SetBinding(Expander.IsExpandedProperty, new Binding() { Converter = new GroupExpandedConverter(this), Mode = BindingMode.OneTime });
            expander.AddHandler(Expander.ExpandedEvent, new RoutedEventHandler((s, e) => this.collapsedGroups.Remove(((CollectionViewGroup)((FrameworkElement)e.OriginalSource).DataContext).Name)));
            expander.AddHandler(Expander.CollapsedEvent, new RoutedEventHandler((s, e) => this.collapsedGroups.Add(((CollectionViewGroup)((FrameworkElement)e.OriginalSource).DataContext).Name)));
            expander.AddHandler(UIElement.PreviewMouseDownEvent, new MouseButtonEventHandler((s, e) =>
            {
                CollectionViewGroup group = ((FrameworkElement)s).DataContext as CollectionViewGroup;
                if (group != null && group.ItemCount > 0)
                {
                    object first = group.Items[0];
                    while (first is CollectionViewGroup inner)
                    {
                        first = inner.Items[0];
                    }

                    this.CurrentItem = first;
                    this.focusedGroup = group;
                }
            }));
            expander.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));

            Style containerStyle = new Style(typeof(GroupItem));
            containerStyle.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(GroupItem)) { VisualTree = expander }));
            return new GroupStyle() { ContainerStyle = containerStyle };
        }

        private class GroupExpandedConverter : IValueConverter
        {
            private readonly GridControl owner;

            public GroupExpandedConverter(GridControl owner)
            {
                this.owner = owner;
            }

            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return !(value is CollectionViewGroup group && this.owner.collapsedGroups.Contains(group.Name));
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return Binding.DoNothing;
            }
        }
    }
}
