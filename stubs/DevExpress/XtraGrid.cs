// Stand-in for the DevExpress WinForms library (not the vendor's code): a read-only grid that
// shows its data source's rows in the view's columns, built on a DataGridView.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;

namespace DevExpress.XtraGrid
{
    /// <summary>
    /// Shows the rows of <see cref="DataSource"/> in the visible columns of <see cref="MainView"/>
    /// (ordered by VisibleIndex, bound by FieldName), applying the view's CustomColumnDisplayText
    /// and RowStyle events while the cells are drawn.
    /// </summary>
    public class GridControl : Control, ISupportInitialize
    {
        private readonly DataGridView grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            AutoGenerateColumns = false,
            MultiSelect = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = SystemColors.Window,
            BorderStyle = BorderStyle.FixedSingle
        };

        private BaseView mainView;
        private object dataSource;

        public GridControl()
        {
            grid.CellFormatting += OnCellFormatting;
            Controls.Add(grid);
        }

        public BaseView MainView
        {
            get => mainView;
            set { mainView = value; Rebuild(); }
        }

        public ViewRepositoryCollection ViewCollection { get; } = new ViewRepositoryCollection();

        public object DataSource
        {
            get => dataSource;
            set { dataSource = value; Rebuild(); }
        }

        void ISupportInitialize.BeginInit() { }

        void ISupportInitialize.EndInit() => Rebuild();

        /// <summary>The data object behind a row, or null when there is no such row.</summary>
        internal object GetRowObject(int rowHandle)
        {
            if (rowHandle < 0 || rowHandle >= grid.Rows.Count) return null;
            return grid.Rows[rowHandle].DataBoundItem;
        }

        /// <summary>Recreates the grid columns from the main view and binds the data source.</summary>
        private void Rebuild()
        {
            grid.DataSource = null;
            grid.Columns.Clear();
            if (!(mainView is GridView view)) return;

            grid.ReadOnly = view.OptionsBehavior.ReadOnly || !view.OptionsBehavior.Editable;
            grid.RowHeadersVisible = view.OptionsView.ShowIndicator;
            grid.AllowUserToOrderColumns = view.OptionsCustomization.AllowColumnMoving;
            grid.SelectionMode = view.FocusRectStyle == DrawFocusRectStyle.RowFocus
                ? DataGridViewSelectionMode.FullRowSelect
                : DataGridViewSelectionMode.CellSelect;

            PropertyDescriptorCollection fields = dataSource == null ? null : ListBindingHelper.GetListItemProperties(dataSource);
            var shown = new List<GridColumn>();
            foreach (GridColumn column in view.Columns.All)
                if (column.Visible && column.VisibleIndex >= 0) shown.Add(column);
            shown.Sort((a, b) => a.VisibleIndex.CompareTo(b.VisibleIndex));

            foreach (GridColumn column in shown)
            {
                PropertyDescriptor field = fields?.Find(column.FieldName ?? string.Empty, true);
                DataGridViewColumn gridColumn = field != null && field.PropertyType == typeof(bool)
                    ? new DataGridViewCheckBoxColumn()
                    : new DataGridViewTextBoxColumn();
                gridColumn.Name = column.Name ?? column.FieldName;
                gridColumn.HeaderText = column.Caption ?? column.FieldName;
                gridColumn.DataPropertyName = column.FieldName;
                gridColumn.FillWeight = Math.Max(1, column.Width);
                gridColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
                gridColumn.Tag = column;
                grid.Columns.Add(gridColumn);
            }
            grid.DataSource = dataSource;
        }

        private void OnCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (!(mainView is GridView view) || e.RowIndex < 0 || e.ColumnIndex < 0) return;

            DataGridViewColumn gridColumn = grid.Columns[e.ColumnIndex];
            if (gridColumn.Tag is GridColumn column && !(gridColumn is DataGridViewCheckBoxColumn))
            {
                string text = e.Value == null ? string.Empty : Convert.ToString(e.Value, CultureInfo.CurrentCulture);
                var args = new CustomColumnDisplayTextEventArgs(column, e.Value, text);
                view.RaiseCustomColumnDisplayText(args);
                e.Value = args.DisplayText;
                e.FormattingApplied = true;
            }

            var style = new RowStyleEventArgs(e.RowIndex);
            view.RaiseRowStyle(style);
            AppearanceObject look = style.Appearance;
            if (look.Options.UseForeColor) e.CellStyle.ForeColor = look.ForeColor;
            if (look.Options.UseBackColor) e.CellStyle.BackColor = look.BackColor;
            if (look.Options.UseFont && look.Font != null) e.CellStyle.Font = look.Font;
        }
    }

    public class ViewRepositoryCollection
    {
        private readonly List<BaseView> views = new List<BaseView>();

        internal ViewRepositoryCollection() { }

        public void AddRange(BaseView[] views) => this.views.AddRange(views);
    }
}

namespace DevExpress.XtraGrid.Columns
{
    public class GridColumn
    {
        public string Caption { get; set; }

        public string FieldName { get; set; }

        public string Name { get; set; }

        public bool Visible { get; set; }

        public int VisibleIndex { get; set; } = -1;

        public int Width { get; set; } = 75;

        public FormatInfo DisplayFormat { get; } = new FormatInfo();
    }

    public class GridColumnCollection
    {
        private readonly List<GridColumn> columns = new List<GridColumn>();

        internal GridColumnCollection() { }

        public void AddRange(GridColumn[] columns) => this.columns.AddRange(columns);

        internal IReadOnlyList<GridColumn> All => columns;
    }
}

namespace DevExpress.XtraGrid.Views.Base
{
    public abstract class BaseView : Component, ISupportInitialize
    {
        public GridControl GridControl { get; set; }

        public string Name { get; set; }

        void ISupportInitialize.BeginInit() { }

        void ISupportInitialize.EndInit() { }
    }

    public delegate void CustomColumnDisplayTextEventHandler(object sender, CustomColumnDisplayTextEventArgs e);

    public class CustomColumnDisplayTextEventArgs : EventArgs
    {
        internal CustomColumnDisplayTextEventArgs(GridColumn column, object value, string displayText)
        {
            Column = column;
            Value = value;
            DisplayText = displayText;
        }

        public GridColumn Column { get; }

        public object Value { get; }

        public string DisplayText { get; set; }
    }
}

namespace DevExpress.XtraGrid.Views.Grid
{
    public enum DrawFocusRectStyle
    {
        CellFocus,
        RowFocus
    }

    public class GridOptionsBehavior
    {
        internal GridOptionsBehavior() { }

        public bool Editable { get; set; } = true;

        public bool ReadOnly { get; set; }
    }

    public class GridOptionsCustomization
    {
        internal GridOptionsCustomization() { }

        public bool AllowColumnMoving { get; set; } = true;

        public bool AllowGroup { get; set; } = true;
    }

    public class GridOptionsMenu
    {
        internal GridOptionsMenu() { }

        public bool EnableColumnMenu { get; set; } = true;
    }

    public class GridOptionsSelection
    {
        internal GridOptionsSelection() { }

        public bool EnableAppearanceFocusedCell { get; set; } = true;
    }

    public class GridOptionsView
    {
        internal GridOptionsView() { }

        public bool ShowGroupPanel { get; set; } = true;

        public bool ShowIndicator { get; set; } = true;
    }

    public delegate void RowStyleEventHandler(object sender, RowStyleEventArgs e);

    public class RowStyleEventArgs : EventArgs
    {
        internal RowStyleEventArgs(int rowHandle)
        {
            RowHandle = rowHandle;
        }

        public int RowHandle { get; }

        public AppearanceObject Appearance { get; } = new AppearanceObject();
    }

    /// <summary>Column layout and row events of a grid; the grid control draws it.</summary>
    public class GridView : BaseView
    {
        public GridColumnCollection Columns { get; } = new GridColumnCollection();

        public DrawFocusRectStyle FocusRectStyle { get; set; }

        public GridOptionsBehavior OptionsBehavior { get; } = new GridOptionsBehavior();

        public GridOptionsCustomization OptionsCustomization { get; } = new GridOptionsCustomization();

        public GridOptionsMenu OptionsMenu { get; } = new GridOptionsMenu();

        public GridOptionsSelection OptionsSelection { get; } = new GridOptionsSelection();

        public GridOptionsView OptionsView { get; } = new GridOptionsView();

        public event CustomColumnDisplayTextEventHandler CustomColumnDisplayText;

        public event RowStyleEventHandler RowStyle;

        /// <summary>The data object shown in the row, or null.</summary>
        public object GetRow(int rowHandle) => GridControl?.GetRowObject(rowHandle);

        internal void RaiseCustomColumnDisplayText(CustomColumnDisplayTextEventArgs e) => CustomColumnDisplayText?.Invoke(this, e);

        internal void RaiseRowStyle(RowStyleEventArgs e) => RowStyle?.Invoke(this, e);
    }
}
