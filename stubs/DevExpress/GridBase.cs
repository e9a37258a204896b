// Stand-in for the DevExpress WPF grid (DevExpress.Xpf.Grid): the shared part of GridControl and TreeListControl.
// A data control hosts one WPF DataGrid; its columns come from the DevExpress-style column objects, its cell edits
// raise the DevExpress-style events on the view. The real DevExpress library can't be had here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

namespace DevExpress.Xpf.Grid
{
    public enum BestFitArea
    {
        None,
        Header,
        Rows,
        All
    }

    public enum FixedStyle
    {
        None,
        Left,
        Right
    }

    public class RowData : DependencyObject
    {
        public object Row { get; internal set; }
    }

    /// <summary>
    /// What a column's cell template is given: the cell's row as RowData.Row.
    /// </summary>
    public class GridCellData
    {
        /// <summary>
        /// The cell data carries only RowData.Row in this stub. DevExpress gives a cell template
        /// cell data that also holds the cell's Value, Column and more.
        /// </summary>
        public RowData RowData { get; internal set; }
    }

    public class CellValueChangedEventArgs : RoutedEventArgs
    {
        public object OldValue { get; set; }

        public object Value { get; set; }
    }

    public delegate void CellValueChangedEventHandler(object sender, CellValueChangedEventArgs e);

    public class ShowingEditorEventArgs : RoutedEventArgs
    {
        public bool Cancel { get; set; }
    }

    public delegate void ShowingEditorEventHandler(object sender, ShowingEditorEventArgs e);

    public class FocusedRowChangedEventArgs : RoutedEventArgs
    {
    }

    public delegate void FocusedRowChangedEventHandler(object sender, FocusedRowChangedEventArgs e);

    public class GridColumnDataEventArgs : EventArgs
    {
    }

    /// <summary>
    /// A column: which property of the row it shows and how.
    /// </summary>
    public class ColumnBase : FrameworkContentElement
    {
        private string fieldName;
        private object header;
        private bool readOnly;
        private bool visible = true;
        private double width = double.NaN;
        private int visibleIndex = -1;

        internal DataControlBase Owner { get; set; }

        public string FieldName
        {
            get { return this.fieldName; }
            set { this.fieldName = value; this.Changed(); }
        }

        public object Header
        {
            get { return this.header; }
            set { this.header = value; this.Changed(); }
        }

        public bool ReadOnly
        {
            get { return this.readOnly; }
            set { this.readOnly = value; this.Changed(); }
        }

        public bool Visible
        {
            get { return this.visible; }
            set { this.visible = value; this.Changed(); }
        }

        public double Width
        {
            get { return this.width; }
            set { this.width = value; this.Changed(); }
        }

        public int VisibleIndex
        {
            get { return this.visibleIndex; }
            set { this.visibleIndex = value; this.Changed(); }
        }

        /// <summary>
        /// SortIndex is only stored in this stub and never orders the rows. In DevExpress, a column
        /// with a non-negative SortIndex sorts the grid.
        /// </summary>
        public int SortIndex { get; set; } = -1;

        public DataTemplate HeaderTemplate { get; set; }

        public DataTemplate CellTemplate { get; set; }

        private void Changed()
        {
            if (this.Owner != null)
            {
                this.Owner.RebuildColumns();
            }
        }
    }

    /// <summary>
    /// The view of a data control: its editing events and the focused row.
    /// </summary>
    public class DataViewBase : Control
    {
        public static readonly DependencyProperty AllowEditingProperty = DependencyProperty.Register(
            "AllowEditing", typeof(bool), typeof(DataViewBase), new PropertyMetadata(true, OnLayoutChanged));

        public DataViewBase()
        {
            this.IsEnabledChanged += (s, e) => this.DataControl?.ApplyViewEnabled();
        }

        public DataControlBase DataControl { get; internal set; }

        public bool AllowEditing
        {
            get { return (bool)GetValue(AllowEditingProperty); }
            set { SetValue(AllowEditingProperty, value); }
        }

        public RowData FocusedRowData
        {
            get { return new RowData() { Row = this.DataControl == null ? null : this.DataControl.EditRow ?? this.DataControl.CurrentItem }; }
        }

        public int FocusedRowHandle
        {
            // With a control but no current item this gives -1. DevExpress uses int.MinValue as
            // its invalid row handle and gives negative handles such as -1 to group rows.
            get { return this.DataControl == null ? int.MinValue : this.DataControl.GetFocusedRowHandle(); }
        }

        internal virtual void RaiseShowingEditor(ShowingEditorEventArgs e)
        {
        }

        internal virtual void RaiseCellValueChanging(object oldValue, object value)
        {
        }

        internal virtual void RaiseCellValueChanged(object oldValue, object value)
        {
        }

        internal virtual void RaiseFocusedRowChanged()
        {
        }

        private static void OnLayoutChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((DataViewBase)d).DataControl?.RebuildColumns();
        }
    }

    /// <summary>
    /// A control that shows its rows in a hosted DataGrid.
    /// </summary>
    public abstract class DataControlBase : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            "ItemsSource", typeof(object), typeof(DataControlBase), new PropertyMetadata(null, OnItemsSourceChanged));

        public static readonly DependencyProperty ViewProperty = DependencyProperty.Register(
            "View", typeof(DataViewBase), typeof(DataControlBase), new PropertyMetadata(null, OnViewChanged));

        private object editOldValue;
        private bool columnsBuiltWithoutRows;

        protected DataControlBase()
        {
            this.Grid = new DataGrid()
            {
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                SelectionMode = DataGridSelectionMode.Single,
                HeadersVisibility = DataGridHeadersVisibility.Column
            };
            this.AddVisualChild(this.Grid);
            this.Grid.BeginningEdit += this.Grid_BeginningEdit;
            this.Grid.CellEditEnding += this.Grid_CellEditEnding;
            this.Grid.CurrentCellChanged += this.Grid_CurrentCellChanged;
        }

        public object ItemsSource
        {
            get { return GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public DataViewBase View
        {
            get { return (DataViewBase)GetValue(ViewProperty); }
            set { SetValue(ViewProperty, value); }
        }

        public object CurrentItem
        {
            get { return this.Grid.CurrentItem; }
            set { this.Grid.CurrentItem = value; this.Grid.SelectedItem = value; }
        }

        /// <summary>
        /// Setting CurrentColumn here only stores the value and does not move focus in the grid. In
        /// DevExpress, setting it focuses that column's cell.
        /// </summary>
        public ColumnBase CurrentColumn { get; set; }

        internal DataGrid Grid { get; private set; }

        /// <summary>
        /// Gets the row being edited while its editing events are raised.
        /// </summary>
        internal object EditRow { get; private set; }

        protected abstract IEnumerable<ColumnBase> ColumnObjects { get; }

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        protected override Visual GetVisualChild(int index)
        {
            return this.Grid;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            this.Grid.Measure(constraint);
            return this.Grid.DesiredSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            this.Grid.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }

        internal virtual int GetFocusedRowHandle()
        {
            return this.Grid.Items.IndexOf(this.Grid.CurrentItem);
        }

        /// <summary>
        /// Gets a value indicating whether the shown rows are a list made from the items source.
        /// </summary>
        protected virtual bool RowsAreDerived
        {
            get { return false; }
        }

        /// <summary>
        /// Gives the rows to show; the tree list shows them in tree order.
        /// </summary>
        protected virtual IEnumerable RowsOf(object itemsSource)
        {
            return itemsSource as IEnumerable;
        }

        protected void ColumnsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (ColumnBase column in this.ColumnObjects)
            {
                column.Owner = this;
                this.AddLogicalChild(column);
            }

            this.RebuildColumns();
        }

        internal void ApplyViewEnabled()
        {
            this.Grid.IsEnabled = this.View == null || this.View.IsEnabled;
        }

        internal void RebuildColumns()
        {
            object firstRow = this.FirstRow();
            this.columnsBuiltWithoutRows = firstRow == null;
            bool allowEditing = this.View == null || this.View.AllowEditing;

            this.Grid.Columns.Clear();
            var ordered = this.ColumnObjects
                .Select((column, i) => new { column, order = column.VisibleIndex < 0 ? int.MaxValue : column.VisibleIndex, i })
                .Where(c => c.column.Visible)
                .OrderBy(c => c.order).ThenBy(c => c.i);

            foreach (var entry in ordered)
            {
                ColumnBase column = entry.column;
                DataGridColumn gridColumn;
                PropertyInfo property = PropertyOf(firstRow, column.FieldName);
                Type type = property == null ? null : property.PropertyType;
                bool readOnly = column.ReadOnly || !allowEditing || string.IsNullOrEmpty(column.FieldName) || (property != null && property.GetSetMethod() == null);

                if (column.CellTemplate != null)
                {
                    gridColumn = new DataGridTemplateColumn() { CellTemplate = CellDataTemplate(column.CellTemplate) };
                }
                else if (type == typeof(bool) || type == typeof(bool?))
                {
                    gridColumn = new DataGridCheckBoxColumn() { Binding = CellBinding(column.FieldName, readOnly), IsThreeState = type == typeof(bool?) };
                }
                else
                {
                    gridColumn = new DataGridTextColumn() { Binding = CellBinding(column.FieldName, readOnly) };
                }

                gridColumn.Header = column.Header ?? column.FieldName;
                gridColumn.HeaderTemplate = column.HeaderTemplate;
                gridColumn.IsReadOnly = readOnly;
                gridColumn.Width = double.IsNaN(column.Width) ? DataGridLength.Auto : new DataGridLength(column.Width);
                gridColumn.SortMemberPath = column.FieldName;
                DataGridColumnTag.Set(gridColumn, column);
                this.Grid.Columns.Add(gridColumn);
            }
        }

        internal void ShowRows()
        {
            this.Grid.ItemsSource = this.RowsOf(this.ItemsSource);
            if (this.columnsBuiltWithoutRows && this.FirstRow() != null)
            {
                this.RebuildColumns();
            }
        }

        internal static object GetFieldValue(object row, string fieldName)
        {
            PropertyInfo property = PropertyOf(row, fieldName);
            return property == null ? null : property.GetValue(row);
        }

        private static PropertyInfo PropertyOf(object row, string fieldName)
        {
            return row == null || fieldName == null ? null : row.GetType().GetProperty(fieldName);
        }

        /// <summary>
        /// Binds a cell to its field; a column that can't be edited binds one way, as WPF refuses a two-way binding
        /// to a property without a public setter.
        /// </summary>
        private static Binding CellBinding(string fieldName, bool readOnly)
        {
            // With PropertyChanged as the trigger, each keystroke is written into the row while
            // the editor is open. DevExpress posts the edited value to the row only when the
            // editor closes, by default. CellEditEnding undoes a cancelled edit.
            return new Binding(fieldName ?? string.Empty)
            {
                Mode = readOnly ? BindingMode.OneWay : BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            };
        }

        /// <summary>
        /// Shows a column's cell template with the cell data DevExpress gives it, whose RowData.Row is the row.
        /// </summary>
        private static DataTemplate CellDataTemplate(DataTemplate cellTemplate)
        {
            FrameworkElementFactory presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(ContentPresenter.ContentTemplateProperty, cellTemplate);
            presenter.SetBinding(ContentPresenter.ContentProperty, new Binding() { Converter = new CellDataConverter() });
            return new DataTemplate() { VisualTree = presenter };
        }

        private object FirstRow()
        {
            return (this.ItemsSource as IEnumerable)?.Cast<object>().FirstOrDefault();
        }

        private void RaiseEditEvent(object row, ColumnBase column, Action raise)
        {
            this.EditRow = row;
            this.CurrentColumn = column;
            try
            {
                raise();
            }
            finally
            {
                this.EditRow = null;
                this.CurrentColumn = this.Grid.CurrentColumn == null ? null : DataGridColumnTag.Get(this.Grid.CurrentColumn);
            }
        }

        private void Grid_CurrentCellChanged(object sender, EventArgs e)
        {
            this.CurrentColumn = this.Grid.CurrentColumn == null ? null : DataGridColumnTag.Get(this.Grid.CurrentColumn);
            this.View?.RaiseFocusedRowChanged();
        }

        private void Grid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            ColumnBase column = DataGridColumnTag.Get(e.Column);
            ShowingEditorEventArgs args = this.CreateShowingEditorArgs();
            this.RaiseEditEvent(e.Row.Item, column, () => this.View?.RaiseShowingEditor(args));
            e.Cancel = args.Cancel;
            this.editOldValue = GetFieldValue(e.Row.Item, column == null ? null : column.FieldName);
        }

        private void Grid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit)
            {
                // The cell binding wrote each keystroke into the row; a cancelled edit leaves the row as the edit found it.
                if (e.Column is DataGridBoundColumn)
                {
                    PropertyOf(e.Row.Item, DataGridColumnTag.Get(e.Column)?.FieldName)?.SetValue(e.Row.Item, this.editOldValue);
                }

                return;
            }

            object newValue = null;
            if (e.EditingElement is CheckBox checkBox)
            {
                newValue = checkBox.IsChecked;
            }
            else if (e.EditingElement is TextBox textBox)
            {
                newValue = textBox.Text;
            }

            object oldValue = this.editOldValue;
            object row = e.Row.Item;
            ColumnBase column = DataGridColumnTag.Get(e.Column);
            // CellValueChanging is raised once here, at commit. DevExpress raises it as the
            // editor's value changes during editing.
            this.RaiseEditEvent(row, column, () => this.View?.RaiseCellValueChanging(oldValue, newValue));
            // CellValueChanged is deferred to a later dispatcher pass at background priority.
            // DevExpress raises it right after posting the value.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(
                () => this.RaiseEditEvent(row, column, () => this.View?.RaiseCellValueChanged(oldValue, newValue))));
        }

        protected virtual ShowingEditorEventArgs CreateShowingEditorArgs()
        {
            return new ShowingEditorEventArgs();
        }

        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DataControlBase control = (DataControlBase)d;
            if (e.OldValue is INotifyCollectionChanged oldCollection)
            {
                oldCollection.CollectionChanged -= control.Source_CollectionChanged;
            }

            if (e.NewValue is INotifyCollectionChanged newCollection)
            {
                newCollection.CollectionChanged += control.Source_CollectionChanged;
            }

            control.ShowRows();
        }

        private void Source_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (this.columnsBuiltWithoutRows || this.RowsAreDerived)
            {
                this.ShowRows();
            }
        }

        private static void OnViewChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DataControlBase control = (DataControlBase)d;
            if (e.OldValue is DataViewBase oldView)
            {
                control.RemoveLogicalChild(oldView);
                oldView.DataControl = null;
            }

            if (e.NewValue is DataViewBase newView)
            {
                newView.DataControl = control;
                control.AddLogicalChild(newView);
            }

            control.ApplyViewEnabled();
            control.RebuildColumns();
        }

        private class CellDataConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return new GridCellData() { RowData = new RowData() { Row = value } };
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return Binding.DoNothing;
            }
        }

        /// <summary>
        /// Links a DataGrid column to the column object it was made from.
        /// </summary>
        private static class DataGridColumnTag
        {
            private static readonly DependencyProperty TagProperty = DependencyProperty.RegisterAttached(
                "SourceColumn", typeof(ColumnBase), typeof(DataGridColumnTag));

            internal static void Set(DataGridColumn column, ColumnBase source)
            {
                column.SetValue(TagProperty, source);
            }

            internal static ColumnBase Get(DataGridColumn column)
            {
                return (ColumnBase)column.GetValue(TagProperty);
            }
        }
    }
}
