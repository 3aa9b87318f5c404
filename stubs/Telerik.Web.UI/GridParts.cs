// Stand-in for Telerik.Web.UI (commercial, not served by any registry here): RadGrid's columns, items,
// settings and event arguments (the control itself is in Grid.cs). Column settings (all of them, also for
// columns added by code on the first request) are kept in the grid's view state, as are item texts,
// data-key values, selection and expansion. A bound cell with an empty value has the text "&nbsp;".
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Telerik.Web.UI
{
    /// <summary>
    /// Column types keep every setting in a per-column dictionary: Save flattens it, with the
    /// header and item style width and class, into an assembly-qualified type name plus parallel
    /// key and value arrays, and Load refills the dictionary of a given column or, when none is
    /// given, creates one from that type name. Each column type pulls its per-row state with
    /// Extract, draws a cell from that state with Fill and gives the cell's plain text for export
    /// with ExportText. Grid, client and export settings read and write the grid's state bag under
    /// a key prefix. The export structure numbers rows and columns from 1, creates a cell on first
    /// access and grows the row count to the highest row touched.
    /// </summary>
    public enum GridKnownFunction
    {
        NoFilter, Contains, DoesNotContain, StartsWith, EndsWith, EqualTo, NotEqualTo, GreaterThan, LessThan,
        GreaterThanOrEqualTo, LessThanOrEqualTo, IsEmpty, NotIsEmpty, IsNull, NotIsNull
    }

    public enum GridSortOrder { None, Ascending, Descending }

    public abstract class GridColumn
    {
        internal Dictionary<string, object> P = new Dictionary<string, object>();
        protected T G<T>(string k, T d) => P.TryGetValue(k, out object o) && o is T t ? t : d;
        protected void S(string k, object v) { if (v == null) P.Remove(k); else P[k] = v; }

        public GridTableView OwnerTableView { get; internal set; }
        public string UniqueName { get => G("UniqueName", "") is string s && s.Length > 0 ? s : DefaultUniqueName; set => S("UniqueName", value); }
        protected virtual string DefaultUniqueName => DataField;
        public virtual string DataField { get => G("DataField", ""); set => S("DataField", value); }
        public string HeaderText { get => G("HeaderText", ""); set => S("HeaderText", value); }
        public bool Visible { get => G("Visible", true); set => S("Visible", value); }
        public bool Display { get => G("Display", true); set => S("Display", value); }
        public string ColumnType => GetType().Name;
        public string SortExpression { get => G("SortExpression", "") is string s && s.Length > 0 ? s : DataField; set => S("SortExpression", value); }
        public bool AllowSorting { get => G("AllowSorting", true); set => S("AllowSorting", value); }
        public bool AllowFiltering { get => G("AllowFiltering", true); set => S("AllowFiltering", value); }
        public GridKnownFunction CurrentFilterFunction { get => (GridKnownFunction)G("CFF", 0); set => S("CFF", (int)value); }
        public string CurrentFilterValue { get => G("CFV", ""); set => S("CFV", value ?? ""); }
        public bool AutoPostBackOnFilter { get => G("APBF", false); set => S("APBF", value); }
        public int FilterDelay { get => G("FilterDelay", 0); set => S("FilterDelay", value); }
        public Unit FilterControlWidth { get => Unit.Parse(G("FCW", "")); set => S("FCW", value.ToString()); }
        public bool ShowFilterIcon { get => G("ShowFilterIcon", true); set => S("ShowFilterIcon", value); }
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public TableItemStyle HeaderStyle { get; } = new TableItemStyle();
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public TableItemStyle ItemStyle { get; } = new TableItemStyle();

        internal virtual bool Filterable => AllowFiltering && DataField.Length > 0;
        /// <summary>What the column keeps per row (string / object[] / byte[] / null).</summary>
        internal abstract object Extract(object row);
        internal abstract void Fill(TableCell cell, object state);
        internal virtual string ExportText(TableCell cell, object state) => RadGrid.PlainText(state as string);

        internal object Save()
        {
            P["~hw"] = HeaderStyle.Width.ToString(); P["~hc"] = HeaderStyle.CssClass;
            P["~iw"] = ItemStyle.Width.ToString(); P["~ic"] = ItemStyle.CssClass;
            return new object[] { GetType().AssemblyQualifiedName, P.Keys.ToArray(), P.Values.ToArray() };
        }

        internal static GridColumn Load(GridColumn existing, object o)
        {
            var x = (object[])o;
            var c = existing ?? (GridColumn)Activator.CreateInstance(Type.GetType((string)x[0], true));
            var keys = (string[])x[1]; var vals = (object[])x[2];
            c.P = new Dictionary<string, object>();
            for (int i = 0; i < keys.Length; i++) c.P[keys[i]] = vals[i];
            c.HeaderStyle.Width = Unit.Parse(c.G("~hw", "")); c.HeaderStyle.CssClass = c.G("~hc", "");
            c.ItemStyle.Width = Unit.Parse(c.G("~iw", "")); c.ItemStyle.CssClass = c.G("~ic", "");
            return c;
        }
    }

    public class GridBoundColumn : GridColumn
    {
        public string DataFormatString { get => G("DataFormatString", ""); set => S("DataFormatString", value); }
        public bool HtmlEncode { get => G("HtmlEncode", false); set => S("HtmlEncode", value); }
        public string EmptyDataText { get => G("EmptyDataText", ""); set => S("EmptyDataText", value); }

        internal override object Extract(object row)
        {
            object v = Util.Eval(row, DataField);
            string s = v == null || v is DBNull ? EmptyDataText
                     : DataFormatString.Length > 0 ? string.Format(DataFormatString, v) : Util.Str(v);
            return HtmlEncode ? HttpUtility.HtmlEncode(s) : s;
        }

        internal override void Fill(TableCell cell, object state) { string s = state as string; cell.Text = string.IsNullOrEmpty(s) ? "&nbsp;" : s; }
    }

    public class GridHyperLinkColumn : GridColumn
    {
        public string DataTextField { get => G("DataTextField", ""); set => S("DataTextField", value); }
        public override string DataField { get => DataTextField; set => DataTextField = value; }
        public string DataTextFormatString { get => G("DataTextFormatString", ""); set => S("DataTextFormatString", value); }
        public string[] DataNavigateUrlFields
        {
            get => G("DNUF", "") is string s && s.Length > 0 ? s.Split(',') : new string[0];
            set => S("DNUF", value == null ? null : string.Join(",", value));
        }
        public string DataNavigateUrlFormatString { get => G("DNUFS", ""); set => S("DNUFS", value); }
        public string NavigateUrl { get => G("NavigateUrl", ""); set => S("NavigateUrl", value); }
        public string Text { get => G("Text", ""); set => S("Text", value); }
        public string Target { get => G("Target", ""); set => S("Target", value); }

        internal override object Extract(object row)
        {
            string text = DataTextField.Length > 0 ? Util.Str(Util.Eval(row, DataTextField)) : Text;
            if (DataTextFormatString.Length > 0 && text.Length > 0) text = string.Format(DataTextFormatString, text);
            string url = NavigateUrl;
            var f = DataNavigateUrlFields;
            if (f.Length > 0)
            {
                object[] v = f.Select(n => (object)Util.Str(Util.Eval(row, n))).ToArray();
                url = v.All(x => ((string)x).Length == 0) ? "" : string.Format(DataNavigateUrlFormatString.Length > 0 ? DataNavigateUrlFormatString : "{0}", v);
            }
            return new object[] { text, url };
        }

        internal override void Fill(TableCell cell, object state)
        {
            var s = state as object[] ?? new object[] { "", "" };
            var link = new HyperLink { Text = (string)s[0], NavigateUrl = (string)s[1], Target = Target };
            cell.Controls.Add(link);
        }

        internal override string ExportText(TableCell cell, object state) => RadGrid.PlainText((state as object[])?[0] as string);
    }

    public class GridTemplateColumn : GridColumn
    {
        protected override string DefaultUniqueName => "";
        [PersistenceMode(PersistenceMode.InnerProperty), TemplateContainer(typeof(GridDataItem)), Browsable(false)]
        public ITemplate ItemTemplate { get; set; }
        internal override object Extract(object row) => null;
        internal override void Fill(TableCell cell, object state) { ItemTemplate?.InstantiateIn(cell); }
        internal override string ExportText(TableCell cell, object state)
        {
            var sw = new System.IO.StringWriter();
            foreach (Control c in cell.Controls) if (c.Visible) c.RenderControl(new HtmlTextWriter(sw));
            return RadGrid.PlainText(sw.ToString());
        }
    }

    public class GridBinaryImageColumn : GridColumn
    {
        public Unit ImageWidth { get => Unit.Parse(G("IW", "")); set => S("IW", value.ToString()); }
        public Unit ImageHeight { get => Unit.Parse(G("IH", "")); set => S("IH", value.ToString()); }
        public BinaryImageResizeMode ResizeMode { get => (BinaryImageResizeMode)G("RM", 0); set => S("RM", (int)value); }
        public string DefaultImageUrl { get => G("DefaultImageUrl", ""); set => S("DefaultImageUrl", value); }
        public string AlternateText { get => G("AlternateText", ""); set => S("AlternateText", value); }
        internal override bool Filterable => false;
        internal override object Extract(object row) => Util.Eval(row, DataField) as byte[];
        internal override void Fill(TableCell cell, object state) =>
            cell.Controls.Add(new RadBinaryImage { DataValue = state as byte[], ImageUrl = DefaultImageUrl, Width = ImageWidth, Height = ImageHeight, ResizeMode = ResizeMode, AlternateText = AlternateText });
        internal override string ExportText(TableCell cell, object state) => "";
    }

    public class GridColumnCollection : List<GridColumn>
    {
        internal GridTableView Owner;
        public new void Add(GridColumn c) { c.OwnerTableView = Owner; base.Add(c); }
        /// <summary>
        /// Gives null for an unknown name in this stub, whereas Telerik's FindByUniqueName throws
        /// and FindByUniqueNameSafe is the variant that returns null.
        /// </summary>
        public GridColumn FindByUniqueName(string name) => Find(c => c.UniqueName == name);
    }

    public class GridSortExpression
    {
        public string FieldName { get; set; } = "";
        public GridSortOrder SortOrder { get; set; } = GridSortOrder.None;
        public void SetSortOrder(string order) => SortOrder = (GridSortOrder)Enum.Parse(typeof(GridSortOrder), order, true);
        public override string ToString() => FieldName + (SortOrder == GridSortOrder.Descending ? " DESC" : " ASC");
    }

    public class GridSortExpressionCollection : List<GridSortExpression>
    {
        internal GridTableView Owner;
        /// <summary>Replaces an expression on the same field; keeps only one unless multi-column sorting is on.</summary>
        public void AddSortExpression(GridSortExpression e)
        {
            RemoveAll(x => string.Equals(x.FieldName, e.FieldName, StringComparison.OrdinalIgnoreCase));
            if (Owner != null && !Owner.AllowMultiColumnSorting) Clear();
            if (e.SortOrder != GridSortOrder.None) Add(e);
        }
        public GridSortOrder GetSortOrder(string field) =>
            Find(x => string.Equals(x.FieldName, field, StringComparison.OrdinalIgnoreCase))?.SortOrder ?? GridSortOrder.None;
        public string GetSortString() => string.Join(", ", this.Select(x => x.ToString()));
    }

    public class RadMenuItem
    {
        public RadMenuItem() { }
        public RadMenuItem(string text) { Text = text; Value = text; }
        public string Text { get; set; } = "";
        public string Value { get; set; } = "";
    }

    public class RadMenuItemCollection : List<RadMenuItem> { }

    public class GridFilterMenu
    {
        public GridFilterMenu() { foreach (string n in Enum.GetNames(typeof(GridKnownFunction))) Items.Add(new RadMenuItem(n)); }
        public RadMenuItemCollection Items { get; } = new RadMenuItemCollection();
    }

    public abstract class GridStateSettings
    {
        internal StateBag VS; internal string Pre;
        protected T G<T>(string k, T d) => VS.G(Pre + k, d);
        protected void S(string k, object v) => VS[Pre + k] = v;
    }

    public class GridScrolling : GridStateSettings
    {
        public bool AllowScroll { get => G("AllowScroll", false); set => S("AllowScroll", value); }
        public bool UseStaticHeaders { get => G("UseStaticHeaders", false); set => S("UseStaticHeaders", value); }
        public Unit ScrollHeight { get => Unit.Parse(G("ScrollHeight", "300px")); set => S("ScrollHeight", value.ToString()); }
        public string ScrollTop { get => G("ScrollTop", ""); set => S("ScrollTop", value); }
        public bool SaveScrollPosition { get => G("SaveScrollPosition", false); set => S("SaveScrollPosition", value); }
    }

    public class GridSelecting : GridStateSettings
    {
        public bool AllowRowSelect { get => G("AllowRowSelect", false); set => S("AllowRowSelect", value); }
    }

    public class GridClientSettings : GridStateSettings
    {
        internal GridClientSettings(StateBag vs)
        {
            VS = vs; Pre = "cs.";
            Scrolling = new GridScrolling { VS = vs, Pre = "cs.sc." };
            Selecting = new GridSelecting { VS = vs, Pre = "cs.se." };
        }
        [PersistenceMode(PersistenceMode.InnerProperty)] public GridScrolling Scrolling { get; }
        [PersistenceMode(PersistenceMode.InnerProperty)] public GridSelecting Selecting { get; }
        public bool EnablePostBackOnRowClick { get => G("PBRC", false); set => S("PBRC", value); }
        public bool EnableRowHoverStyle { get => G("Hover", false); set => S("Hover", value); }
    }

    public class GridExportSettings : GridStateSettings
    {
        internal GridExportSettings(StateBag vs) { VS = vs; Pre = "ex."; }
        public string FileName { get => G("FileName", "RadGridExport"); set => S("FileName", value); }
        public bool IgnorePaging { get => G("IgnorePaging", false); set => S("IgnorePaging", value); }
        public bool ExportOnlyData { get => G("ExportOnlyData", false); set => S("ExportOnlyData", value); }
        public bool OpenInNewWindow { get => G("OpenInNewWindow", false); set => S("OpenInNewWindow", value); }
        public bool HideStructureColumns { get => G("HideStructureColumns", false); set => S("HideStructureColumns", value); }
    }

    // ---------------- items ----------------

    public abstract class GridItem : TableRow, INamingContainer
    {
        public GridTableView OwnerTableView { get; internal set; }
        public int ItemIndex { get; internal set; } = -1;
        bool _selected;
        public virtual bool Selected
        {
            get => _selected;
            set
            {
                // Unless the grid allows multi-row selection, selecting a row unselects the others.
                var grid = OwnerTableView?.OwnerGrid;
                if (value && grid != null && !grid.AllowMultiRowSelection) foreach (var i in grid.DataItems) i._selected = false;
                _selected = value;
            }
        }

        protected override bool OnBubbleEvent(object source, EventArgs args)
        {
            if (args is CommandEventArgs ce && !(args is GridCommandEventArgs))
            {
                RaiseBubbleEvent(this, new GridCommandEventArgs(this, source, ce));
                return true;
            }
            return false;
        }
    }

    public class GridDataItem : GridItem, IDataItemContainer
    {
        internal object[] Keys = new object[0];
        internal object[] CellStates = new object[0];
        internal int CellOffset;
        public object DataItem { get; set; }
        public int DataSetIndex { get; internal set; }
        public bool Expanded { get; set; }
        public GridNestedViewItem ChildItem { get; internal set; }
        int IDataItemContainer.DataItemIndex => DataSetIndex;
        int IDataItemContainer.DisplayIndex => ItemIndex;

        public TableCell this[string columnUniqueName]
        {
            get
            {
                int i = OwnerTableView.Columns.FindIndex(c => c.UniqueName == columnUniqueName);
                if (i < 0) throw new ArgumentException("Cannot find a cell bound to column name '" + columnUniqueName + "'");
                return Cells[i + CellOffset];
            }
        }

        public TableCell this[GridColumn column] => Cells[OwnerTableView.Columns.IndexOf(column) + CellOffset];

        public object GetDataKeyValue(string keyName)
        {
            int i = Array.FindIndex(OwnerTableView.DataKeyNames, k => string.Equals(k, keyName, StringComparison.OrdinalIgnoreCase));
            return i < 0 || i >= Keys.Length ? null : Keys[i];
        }
    }

    public class GridNestedViewItem : GridItem, IDataItemContainer
    {
        public GridDataItem ParentItem { get; internal set; }
        public TableCell NestedViewCell => Cells[0];
        public object DataItem { get; set; }
        int IDataItemContainer.DataItemIndex => ParentItem?.DataSetIndex ?? -1;
        int IDataItemContainer.DisplayIndex => ItemIndex;
    }

    public class GridFilteringItem : GridItem { }

    public class GridDataItemCollection : List<GridDataItem> { }
    public class GridItemCollection : List<GridItem> { }

    // ---------------- events ----------------

    public class GridCommandEventArgs : CommandEventArgs
    {
        public GridCommandEventArgs(GridItem item, object commandSource, CommandEventArgs e) : base(e) { Item = item; CommandSource = commandSource; }
        public GridItem Item { get; }
        public object CommandSource { get; }
        public bool Canceled { get; set; }
    }
    public delegate void GridCommandEventHandler(object sender, GridCommandEventArgs e);

    public class GridSortCommandEventArgs : GridCommandEventArgs
    {
        public GridSortCommandEventArgs(string sortExpression, GridSortOrder oldOrder, GridSortOrder newOrder, object source)
            : base(null, source, new CommandEventArgs("Sort", sortExpression))
        { SortExpression = sortExpression; OldSortOrder = oldOrder; NewSortOrder = newOrder; }
        public string SortExpression { get; }
        public GridSortOrder OldSortOrder { get; }
        public GridSortOrder NewSortOrder { get; }
    }
    public delegate void GridSortCommandEventHandler(object sender, GridSortCommandEventArgs e);

    public class GridPageChangedEventArgs : GridCommandEventArgs
    {
        public GridPageChangedEventArgs(int newPageIndex, object source) : base(null, source, new CommandEventArgs("Page", newPageIndex.ToString())) { NewPageIndex = newPageIndex; }
        public int NewPageIndex { get; }
    }
    public delegate void GridPageChangedEventHandler(object sender, GridPageChangedEventArgs e);

    public class GridNeedDataSourceEventArgs : EventArgs
    {
        /// <summary>
        /// Always false in this stub; in Telerik's RadGrid it is true when the data is requested
        /// for a detail table of a hierarchical grid.
        /// </summary>
        public bool IsFromDetailTable => false;
    }
    public delegate void GridNeedDataSourceEventHandler(object sender, GridNeedDataSourceEventArgs e);

    public class GridInfrastructureExportingEventArgs : EventArgs
    {
        public GridInfrastructureExportingEventArgs(ExportInfrastructure.ExportStructure s, string exportType) { ExportStructure = s; ExportType = exportType; }
        public ExportInfrastructure.ExportStructure ExportStructure { get; }
        /// <summary>"Excel", "CSV" or "PDF".</summary>
        public string ExportType { get; }
    }
    public delegate void GridInfrastructureExportingEventHandler(object sender, GridInfrastructureExportingEventArgs e);
}

namespace Telerik.Web.UI.ExportInfrastructure
{
    public class ExportStructure
    {
        public TableCollection Tables { get; } = new TableCollection();
    }

    public class TableCollection : List<Table> { }

    /// <summary>Rows and columns are numbered from 1.</summary>
    public class Table
    {
        internal readonly Dictionary<long, Cell> Map = new Dictionary<long, Cell>();
        public Table() : this("") { }
        public Table(string title) { Title = title; Rows = new RowCollection(this); Cells = new CellCollection(this); }
        public string Title { get; set; }
        public RowCollection Rows { get; }
        public CellCollection Cells { get; }
        public int ColumnCount { get; internal set; }
        internal int RowCount;
    }

    public class Row
    {
        internal Row(Table t, int index) { Table = t; Index = index; }
        public Table Table { get; }
        public int Index { get; }
        public CellCollection Cells => Table.Cells;
    }

    public class RowCollection
    {
        readonly Table _t;
        internal RowCollection(Table t) { _t = t; }
        public int Count => _t.RowCount;
        public Row this[int index] { get { if (index > _t.RowCount) _t.RowCount = index; return new Row(_t, index); } }
    }

    public class CellCollection
    {
        readonly Table _t;
        internal CellCollection(Table t) { _t = t; }
        public Cell this[int colIndex, int rowIndex]
        {
            get
            {
                if (colIndex < 1 || rowIndex < 1) throw new ArgumentOutOfRangeException(nameof(colIndex), "Export structure indexes start at 1.");
                long k = ((long)rowIndex << 32) | (uint)colIndex;
                if (!_t.Map.TryGetValue(k, out Cell c)) _t.Map[k] = c = new Cell(colIndex, rowIndex);
                if (rowIndex > _t.RowCount) _t.RowCount = rowIndex;
                return c;
            }
        }
    }

    public class Cell
    {
        internal Cell(int col, int row) { ColIndex = col; RowIndex = row; }
        public int ColIndex { get; }
        public int RowIndex { get; }
        public object Value { get; set; }
        public string Text { get => Value?.ToString() ?? ""; set => Value = value; }
        /// <summary>Excel number format, e.g. "@" for text.</summary>
        public string Format { get; set; }
    }
}
