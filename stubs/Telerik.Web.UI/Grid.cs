// Stand-in for Telerik.Web.UI (commercial, not served by any registry here): RadGrid and GridTableView.
// Data comes from DataSource + DataBind(), or from the NeedDataSource event (raised by Rebind(), on the
// first request, and after a page / sort / filter command). The grid itself filters (column
// CurrentFilterFunction/CurrentFilterValue, case-insensitive text comparisons), sorts (SortExpressions) and
// pages (AllowPaging, PageSize, CurrentPageIndex) the rows, then renders a plain <table>: header links sort
// (None -> Ascending -> Descending), a filter row (text box plus a function list built from FilterMenu when
// ShowFilterIcon), a pager row, and per row an expand link (when a NestedViewTemplate is set) that raises
// ItemCommand "ExpandCollapse" and then toggles Expanded. Rows post "RowClick" when
// ClientSettings.EnablePostBackOnRowClick (and are selected when Selecting.AllowRowSelect; then
// SelectedIndexChanged). Commands of buttons inside items bubble up as ItemCommand ("Select" selects).
// Unless AllowMultiRowSelection, selecting a row (Selected = true) unselects the others.
// ExportToCSV / ExportToExcel (an HTML table with the .xls content type; Cell.Format becomes
// mso-number-format) / ExportToPdf (a plain text table, Helvetica) rebind (all rows when
// ExportSettings.IgnorePaging), raise InfrastructureExporting with the table (1-based rows and cells, row 1
// = headers) and write the file as the whole response (nothing of the page follows it). Columns exported:
// Visible and Display ones.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using EI = Telerik.Web.UI.ExportInfrastructure;

namespace Telerik.Web.UI
{
    /// <summary>
    /// Imitates RadGrid's server-side behaviour with a plain postback table. Each binding stores,
    /// per shown row, the cell values, data keys, selection, expansion and data-set index in view
    /// state, and later requests rebuild the rows from that state without touching the data. Filter
    /// and sort settings live on the columns and on SortExpressions, and they are applied in memory
    /// on every bind before paging. Commands arrive either as bubbled GridCommandEventArgs or as
    /// postback arguments of the form "Sort:2" or "Page:0".
    /// </summary>
    [ParseChildren(true), PersistChildren(false)]
    public class GridTableView
    {
        readonly RadGrid _g;
        internal GridTableView(RadGrid g)
        {
            _g = g;
            Columns = new GridColumnCollection { Owner = this };
            SortExpressions = new GridSortExpressionCollection { Owner = this };
        }
        StateBag VS => _g.VS;

        public RadGrid OwnerGrid => _g;
        [PersistenceMode(PersistenceMode.InnerProperty), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public GridColumnCollection Columns { get; }
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public GridSortExpressionCollection SortExpressions { get; }
        [PersistenceMode(PersistenceMode.InnerProperty), TemplateContainer(typeof(GridNestedViewItem)), Browsable(false)]
        public ITemplate NestedViewTemplate { get; set; }
        [TypeConverter(typeof(StringArrayConverter))]
        public string[] DataKeyNames
        {
            get => VS["tv.dkn"] is string s && s.Length > 0 ? s.Split(',') : new string[0];
            set => VS["tv.dkn"] = value == null ? "" : string.Join(",", value);
        }
        public bool AllowMultiColumnSorting { get => VS.G("tv.amcs", false); set => VS["tv.amcs"] = value; }
        /// <summary>
        /// Setting FilterExpression in code filters nothing in this stub: rows are filtered only by
        /// each column's CurrentFilterFunction and CurrentFilterValue, and OnPreRender writes only
        /// descriptive text here. RadGrid applies its FilterExpression to the data when it binds.
        /// </summary>
        public string FilterExpression { get => VS.G("tv.fe", ""); set => VS["tv.fe"] = value; }
        public string NoMasterRecordsText { get => VS.G("tv.nmrt", "No records to display."); set => VS["tv.nmrt"] = value; }
        public bool AllowPaging { get => _g.AllowPaging; set => _g.AllowPaging = value; }
        public int PageSize { get => _g.PageSize; set => _g.PageSize = value; }
        public int CurrentPageIndex { get => _g.CurrentPageIndex; set => _g.CurrentPageIndex = value; }
        public bool AllowSorting { get => _g.AllowSorting; set => _g.AllowSorting = value; }
        public bool AllowFilteringByColumn { get => _g.AllowFilteringByColumn; set => _g.AllowFilteringByColumn = value; }
        public string Name { get; set; } = "";
        public GridDataItemCollection Items { get { var c = new GridDataItemCollection(); c.AddRange(_g.DataItems); return c; } }

        /// <summary>
        /// A missing column throws InvalidOperationException in this stub, whereas RadGrid throws
        /// its own GridException.
        /// </summary>
        public GridColumn GetColumn(string uniqueName) =>
            GetColumnSafe(uniqueName) ?? throw new InvalidOperationException("Cannot find a column with UniqueName '" + uniqueName + "'");
        public GridColumn GetColumnSafe(string uniqueName) => Columns.FirstOrDefault(c => c.UniqueName == uniqueName);
        public GridDataItem[] GetSelectedItems() => _g.DataItems.Where(i => i.Selected).ToArray();
        public void Rebind() => _g.Rebind();
        public void ExportToCSV() => _g.Export("CSV");
        public void ExportToExcel() => _g.Export("Excel");
        public void ExportToPdf() => _g.Export("PDF");
    }

    [ParseChildren(true), PersistChildren(false)]
    public class RadGrid : DataBoundControl, INamingContainer, IPostBackEventHandler
    {
        internal readonly List<GridDataItem> DataItems = new List<GridDataItem>();
        object[] _state;             // per row: { cellStates object[], keys object[], selected, expanded, dataSetIndex }
        GridFilteringItem _filterItem;
        bool _boundThisRequest, _filterChanged, _exportAll;

        public RadGrid()
        {
            MasterTableView = new GridTableView(this);
            ClientSettings = new GridClientSettings(ViewState);
            ExportSettings = new GridExportSettings(ViewState);
        }

        internal StateBag VS => ViewState;

        [PersistenceMode(PersistenceMode.InnerProperty)] public GridTableView MasterTableView { get; }
        [PersistenceMode(PersistenceMode.InnerProperty)] public GridClientSettings ClientSettings { get; }
        [PersistenceMode(PersistenceMode.InnerProperty)] public GridExportSettings ExportSettings { get; }
        [PersistenceMode(PersistenceMode.InnerProperty)] public GridFilterMenu FilterMenu { get; } = new GridFilterMenu();
        public GridColumnCollection Columns => MasterTableView.Columns;
        public bool AllowPaging { get => ViewState.G("AllowPaging", false); set => ViewState["AllowPaging"] = value; }
        public int PageSize { get => ViewState.G("PageSize", 10); set => ViewState["PageSize"] = value; }
        public int CurrentPageIndex { get => ViewState.G("CurrentPageIndex", 0); set => ViewState["CurrentPageIndex"] = value; }
        public bool AllowSorting { get => ViewState.G("AllowSorting", false); set => ViewState["AllowSorting"] = value; }
        public bool AllowFilteringByColumn { get => ViewState.G("AllowFilteringByColumn", false); set => ViewState["AllowFilteringByColumn"] = value; }
        public bool AllowMultiRowSelection { get => ViewState.G("AllowMultiRowSelection", false); set => ViewState["AllowMultiRowSelection"] = value; }
        public int PageCount => AllowPaging ? Math.Max(1, (ViewState.G("_total", 0) + PageSize - 1) / Math.Max(1, PageSize)) : 1;
        public int TotalItemCount => ViewState.G("_total", 0);
        public GridDataItemCollection Items => MasterTableView.Items;
        public GridItemCollection SelectedItems { get { EnsureChildControls(); var c = new GridItemCollection(); c.AddRange(DataItems.Where(i => i.Selected)); return c; } }

        public event GridNeedDataSourceEventHandler NeedDataSource;
        public event GridCommandEventHandler ItemCommand;
        public event GridSortCommandEventHandler SortCommand;
        public event GridPageChangedEventHandler PageIndexChanged;
        public event EventHandler SelectedIndexChanged;
        public event GridInfrastructureExportingEventHandler InfrastructureExporting;

        // ---------- binding ----------

        public void Rebind()
        {
            NeedDataSource?.Invoke(this, new GridNeedDataSourceEventArgs());
            DataBind();
        }

        protected override void EnsureDataBound() { if (RequiresDataBinding && DataSourceID.Length > 0) DataBind(); }

        static bool Match(object v, GridKnownFunction f, string val)
        {
            string s = Util.Str(v);
            var ic = StringComparison.CurrentCultureIgnoreCase;
            switch (f)
            {
                case GridKnownFunction.Contains: return s.IndexOf(val, ic) >= 0;
                case GridKnownFunction.DoesNotContain: return s.IndexOf(val, ic) < 0;
                case GridKnownFunction.StartsWith: return s.StartsWith(val, ic);
                case GridKnownFunction.EndsWith: return s.EndsWith(val, ic);
                case GridKnownFunction.EqualTo: return string.Equals(s, val, ic);
                case GridKnownFunction.NotEqualTo: return !string.Equals(s, val, ic);
                case GridKnownFunction.GreaterThan: return Cmp(v, val) > 0;
                case GridKnownFunction.LessThan: return Cmp(v, val) < 0;
                case GridKnownFunction.GreaterThanOrEqualTo: return Cmp(v, val) >= 0;
                case GridKnownFunction.LessThanOrEqualTo: return Cmp(v, val) <= 0;
                case GridKnownFunction.IsEmpty: return s.Length == 0;
                case GridKnownFunction.NotIsEmpty: return s.Length > 0;
                case GridKnownFunction.IsNull: return v == null || v is DBNull;
                case GridKnownFunction.NotIsNull: return !(v == null || v is DBNull);
                default: return true;
            }
        }

        static int Cmp(object a, object b)
        {
            bool an = a == null || a is DBNull, bn = b == null || b is DBNull;
            if (an || bn) return an && bn ? 0 : an ? -1 : 1;
            if (b is string bs && !(a is string))
                try { b = Convert.ChangeType(bs, a.GetType(), CultureInfo.CurrentCulture); } catch { return string.Compare(Util.Str(a), bs, StringComparison.CurrentCultureIgnoreCase); }
            if (a.GetType() == b.GetType() && a is IComparable c) return c.CompareTo(b);
            return string.Compare(Util.Str(a), Util.Str(b), StringComparison.CurrentCultureIgnoreCase);
        }

        sealed class ObjComparer : IComparer<object> { public int Compare(object x, object y) => Cmp(x, y); }

        static bool NeedsNoValue(GridKnownFunction f) =>
            f == GridKnownFunction.IsEmpty || f == GridKnownFunction.NotIsEmpty || f == GridKnownFunction.IsNull || f == GridKnownFunction.NotIsNull;

        protected override void PerformDataBinding(IEnumerable data)
        {
            _boundThisRequest = true;
            var rows = data == null ? new List<object>() : data.Cast<object>().ToList();
            foreach (var col in Columns.Where(c => c.Filterable && c.CurrentFilterFunction != GridKnownFunction.NoFilter))
            {
                string val = col.CurrentFilterValue;
                if (val.Length == 0 && !NeedsNoValue(col.CurrentFilterFunction)) continue;
                rows = rows.Where(r => Match(Util.Eval(r, col.DataField), col.CurrentFilterFunction, val)).ToList();
            }
            IOrderedEnumerable<object> sorted = null;
            foreach (var s in MasterTableView.SortExpressions.Where(x => x.SortOrder != GridSortOrder.None && x.FieldName.Length > 0))
            {
                Func<object, object> key = r => Util.Eval(r, s.FieldName);
                bool desc = s.SortOrder == GridSortOrder.Descending;
                sorted = sorted == null
                    ? (desc ? rows.OrderByDescending(key, new ObjComparer()) : rows.OrderBy(key, new ObjComparer()))
                    : (desc ? sorted.ThenByDescending(key, new ObjComparer()) : sorted.ThenBy(key, new ObjComparer()));
            }
            if (sorted != null) rows = sorted.ToList();
            ViewState["_total"] = rows.Count;
            int first = 0;
            if (AllowPaging && !_exportAll)
            {
                CurrentPageIndex = Math.Max(0, Math.Min(CurrentPageIndex, PageCount - 1));
                first = CurrentPageIndex * PageSize;
                rows = rows.Skip(first).Take(PageSize).ToList();
            }
            string[] keys = MasterTableView.DataKeyNames;
            _state = rows.Select((r, i) => (object)new object[]
            {
                Columns.Select(c => c.Extract(r)).ToArray(),
                keys.Select(k => Util.KeepableValue(Util.Eval(r, k))).ToArray(),
                false, false, first + i
            }).ToArray();
            Build(rows);
        }

        void Build(IList<object> rows)
        {
            Controls.Clear();
            DataItems.Clear();
            bool nested = MasterTableView.NestedViewTemplate != null;
            int off = nested ? 1 : 0;

            _filterItem = new GridFilteringItem { ID = "f", OwnerTableView = MasterTableView };
            if (nested) _filterItem.Cells.Add(new TableCell());
            for (int c = 0; c < Columns.Count; c++)
            {
                var col = Columns[c];
                var cell = new TableCell();
                _filterItem.Cells.Add(cell);
                if (!col.Filterable) continue;
                var tb = new TextBox { ID = "fv" + c, Text = col.CurrentFilterValue, AutoPostBack = col.AutoPostBackOnFilter, Width = col.FilterControlWidth };
                tb.TextChanged += (s, e) =>
                {
                    col.CurrentFilterValue = ((TextBox)s).Text.Trim();
                    // Typing into a column whose filter was reset to NoFilter filters with Contains, as Telerik's does.
                    if (col.CurrentFilterFunction == GridKnownFunction.NoFilter) col.CurrentFilterFunction = GridKnownFunction.Contains;
                    _filterChanged = true;
                };
                cell.Controls.Add(tb);
                if (col.ShowFilterIcon)
                {
                    var dd = new DropDownList { ID = "ff" + c, AutoPostBack = true };
                    foreach (var m in FilterMenu.Items) dd.Items.Add(new ListItem(m.Text, m.Value));
                    var li = dd.Items.FindByValue(col.CurrentFilterFunction.ToString());
                    if (li != null) li.Selected = true;
                    dd.SelectedIndexChanged += (s, e) =>
                    {
                        if (Enum.TryParse(((DropDownList)s).SelectedValue, out GridKnownFunction f)) { col.CurrentFilterFunction = f; _filterChanged = true; }
                    };
                    cell.Controls.Add(dd);
                }
            }
            Controls.Add(_filterItem);

            if (_state == null) return;
            for (int i = 0; i < _state.Length; i++)
            {
                var st = (object[])_state[i];
                var item = new GridDataItem
                {
                    ID = "i" + i, OwnerTableView = MasterTableView, ItemIndex = i, CellOffset = off,
                    CellStates = (object[])st[0], Keys = (object[])st[1], Selected = (bool)st[2], Expanded = (bool)st[3], DataSetIndex = (int)st[4]
                };
                if (nested) item.Cells.Add(new TableCell { CssClass = "rgExpandCol" });
                for (int c = 0; c < Columns.Count; c++)
                {
                    var cell = new TableCell();
                    item.Cells.Add(cell);
                    Columns[c].Fill(cell, c < item.CellStates.Length ? item.CellStates[c] : null);
                }
                Controls.Add(item);
                DataItems.Add(item);
                if (nested)
                {
                    var ni = new GridNestedViewItem { ID = "n" + i, OwnerTableView = MasterTableView, ItemIndex = i, ParentItem = item };
                    var cell = new TableCell { ColumnSpan = Columns.Count + 1 };
                    ni.Cells.Add(cell);
                    MasterTableView.NestedViewTemplate.InstantiateIn(cell);
                    Controls.Add(ni);
                    item.ChildItem = ni;
                }
                if (rows != null)
                {
                    item.DataItem = rows[i];
                    item.DataBind();
                    if (item.ChildItem != null) { item.ChildItem.DataItem = rows[i]; item.ChildItem.DataBind(); item.ChildItem.DataItem = null; }
                    item.DataItem = null;
                }
            }
            ChildControlsCreated = true;
        }

        protected override void CreateChildControls() => Build(null);

        // ---------- state ----------

        protected override object SaveViewState()
        {
            if (_state != null)
                for (int i = 0; i < DataItems.Count && i < _state.Length; i++)
                {
                    var st = (object[])_state[i];
                    st[2] = DataItems[i].Selected;
                    st[3] = DataItems[i].Expanded;
                }
            return new object[]
            {
                base.SaveViewState(),
                Columns.Select(c => c.Save()).ToArray(),
                _state,
                MasterTableView.SortExpressions.SelectMany(s => new[] { s.FieldName, s.SortOrder.ToString() }).ToArray(),
                FilterMenu.Items.SelectMany(m => new[] { m.Text, m.Value }).ToArray()
            };
        }

        protected override void LoadViewState(object savedState)
        {
            var a = savedState as object[];
            if (a == null || a.Length != 5) { base.LoadViewState(savedState); return; }
            base.LoadViewState(a[0]);
            var cols = (object[])a[1];
            for (int i = 0; i < cols.Length; i++)
            {
                var c = GridColumn.Load(i < Columns.Count ? Columns[i] : null, cols[i]);
                if (i >= Columns.Count) Columns.Add(c);
            }
            _state = a[2] as object[];
            var se = (string[])a[3];
            MasterTableView.SortExpressions.Clear();
            for (int i = 0; i + 1 < se.Length; i += 2)
            {
                var s = new GridSortExpression { FieldName = se[i] };
                s.SetSortOrder(se[i + 1]);
                MasterTableView.SortExpressions.Add(s);
            }
            var fm = (string[])a[4];
            FilterMenu.Items.Clear();
            for (int i = 0; i + 1 < fm.Length; i += 2) FilterMenu.Items.Add(new RadMenuItem { Text = fm[i], Value = fm[i + 1] });
            ChildControlsCreated = false;
        }

        // ---------- commands ----------

        protected override bool OnBubbleEvent(object source, EventArgs args)
        {
            if (args is GridCommandEventArgs g) { HandleCommand(g); return true; }
            return false;
        }

        void HandleCommand(GridCommandEventArgs e)
        {
            ItemCommand?.Invoke(this, e);
            if (e.Canceled) return;
            var item = e.Item as GridDataItem;
            switch (e.CommandName)
            {
                case "ExpandCollapse": if (item != null) item.Expanded = !item.Expanded; break;
                case "Select": if (item != null) Select(item); break;
                case "Deselect": if (item != null) { item.Selected = false; SelectedIndexChanged?.Invoke(this, EventArgs.Empty); } break;
                case "RowClick": if (item != null && ClientSettings.Selecting.AllowRowSelect) Select(item); break;
                case "RebindGrid": Rebind(); break;
            }
        }

        void Select(GridDataItem item)
        {
            item.Selected = true;
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }

        public void RaisePostBackEvent(string eventArgument)
        {
            EnsureChildControls();
            string[] p = (eventArgument ?? "").Split(new[] { ':' }, 2);
            int.TryParse(p.Length > 1 ? p[1] : "", out int n);
            switch (p[0])
            {
                case "RowClick":
                case "ExpandCollapse":
                case "Select":
                    if (n >= 0 && n < DataItems.Count)
                        HandleCommand(new GridCommandEventArgs(DataItems[n], this, new CommandEventArgs(p[0], n.ToString())));
                    break;
                case "Sort":
                    if (n < 0 || n >= Columns.Count) break;
                    var col = Columns[n];
                    var tv = MasterTableView;
                    // The sort expression is changed before ItemCommand and SortCommand run, and
                    // their Canceled flag is never read, so a handler cannot stop the sort here;
                    // RadGrid skips its own sorting when a handler cancels. The "Page" case below
                    // has the same difference.
                    GridSortOrder old = tv.SortExpressions.GetSortOrder(col.SortExpression);
                    GridSortOrder nw = old == GridSortOrder.None ? GridSortOrder.Ascending : old == GridSortOrder.Ascending ? GridSortOrder.Descending : GridSortOrder.None;
                    tv.SortExpressions.AddSortExpression(new GridSortExpression { FieldName = col.SortExpression, SortOrder = nw });
                    var se = new GridSortCommandEventArgs(col.SortExpression, old, nw, this);
                    ItemCommand?.Invoke(this, se);
                    SortCommand?.Invoke(this, se);
                    if (NeedDataSource != null) Rebind();
                    break;
                case "Page":
                    CurrentPageIndex = Math.Max(0, Math.Min(n, PageCount - 1));
                    var pe = new GridPageChangedEventArgs(CurrentPageIndex, this);
                    ItemCommand?.Invoke(this, pe);
                    PageIndexChanged?.Invoke(this, pe);
                    if (NeedDataSource != null) Rebind();
                    break;
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            EnsureChildControls();
            if (_filterChanged)
            {
                _filterChanged = false;
                CurrentPageIndex = 0;
                MasterTableView.FilterExpression = string.Join(" AND ", Columns.Where(c => c.Filterable && c.CurrentFilterFunction != GridKnownFunction.NoFilter && c.CurrentFilterValue.Length > 0)
                    .Select(c => "(" + c.DataField + " " + c.CurrentFilterFunction + " '" + c.CurrentFilterValue + "')"));
                // This Filter command carries an empty argument, and its Canceled flag is not
                // read, so the filter always applies. RadGrid passes a Pair holding the filter
                // function name and the column's UniqueName, and it skips filtering when a handler
                // cancels.
                ItemCommand?.Invoke(this, new GridCommandEventArgs(_filterItem, this, new CommandEventArgs("Filter", "")));
                Rebind();
            }
            else if (!_boundThisRequest && _state == null && NeedDataSource != null) Rebind();
            base.OnPreRender(e);
            Page?.ClientScript.GetPostBackEventReference(this, "");
        }

        // ---------- rendering ----------

        protected override void Render(HtmlTextWriter w)
        {
            EnsureChildControls();
            bool nested = MasterTableView.NestedViewTemplate != null;
            var cols = Columns;
            int visibleCols = cols.Count(c => c.Visible) + (nested ? 1 : 0);
            w.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            w.AddAttribute(HtmlTextWriterAttribute.Class, ("RadGrid " + CssClass).Trim());
            if (!Width.IsEmpty) w.AddStyleAttribute(HtmlTextWriterStyle.Width, Width.ToString());
            w.RenderBeginTag(HtmlTextWriterTag.Div);
            var sc = ClientSettings.Scrolling;
            if (sc.AllowScroll)
            {
                w.AddStyleAttribute(HtmlTextWriterStyle.Overflow, "auto");
                w.AddStyleAttribute(HtmlTextWriterStyle.Height, sc.ScrollHeight.ToString());
                w.AddAttribute(HtmlTextWriterAttribute.Id, ClientID + "_GridData");
                w.RenderBeginTag(HtmlTextWriterTag.Div);
            }
            w.AddAttribute(HtmlTextWriterAttribute.Class, "rgMasterTable");
            w.AddStyleAttribute(HtmlTextWriterStyle.Width, "100%");
            w.RenderBeginTag(HtmlTextWriterTag.Table);

            w.RenderBeginTag(HtmlTextWriterTag.Thead);
            w.AddAttribute(HtmlTextWriterAttribute.Class, "rgHeaderRow");
            w.RenderBeginTag(HtmlTextWriterTag.Tr);
            if (nested) { w.RenderBeginTag(HtmlTextWriterTag.Th); w.RenderEndTag(); }
            for (int c = 0; c < cols.Count; c++)
            {
                var col = cols[c];
                if (!col.Visible) continue;
                if (!col.Display) w.AddStyleAttribute(HtmlTextWriterStyle.Display, "none");
                if (!col.HeaderStyle.Width.IsEmpty) w.AddStyleAttribute(HtmlTextWriterStyle.Width, col.HeaderStyle.Width.ToString());
                if (col.HeaderStyle.CssClass.Length > 0) w.AddAttribute(HtmlTextWriterAttribute.Class, col.HeaderStyle.CssClass);
                w.RenderBeginTag(HtmlTextWriterTag.Th);
                if (AllowSorting && col.AllowSorting && col.SortExpression.Length > 0)
                {
                    var order = MasterTableView.SortExpressions.GetSortOrder(col.SortExpression);
                    w.AddAttribute(HtmlTextWriterAttribute.Href, "javascript:" + Util.PostBack(this, "Sort:" + c));
                    w.RenderBeginTag(HtmlTextWriterTag.A);
                    w.Write(col.HeaderText);
                    w.RenderEndTag();
                    if (order != GridSortOrder.None) w.Write(order == GridSortOrder.Ascending ? " &#9650;" : " &#9660;");
                }
                else w.Write(col.HeaderText);
                w.RenderEndTag();
            }
            w.RenderEndTag();
            if (AllowFilteringByColumn && _filterItem != null)
            {
                _filterItem.CssClass = "rgFilterRow";
                ApplyColumnLayout(_filterItem, nested ? 1 : 0);
                _filterItem.RenderControl(w);
            }
            w.RenderEndTag(); // thead

            w.RenderBeginTag(HtmlTextWriterTag.Tbody);
            if (DataItems.Count == 0)
            {
                w.RenderBeginTag(HtmlTextWriterTag.Tr);
                w.AddAttribute(HtmlTextWriterAttribute.Colspan, visibleCols.ToString());
                w.RenderBeginTag(HtmlTextWriterTag.Td);
                w.WriteEncodedText(MasterTableView.NoMasterRecordsText);
                w.RenderEndTag();
                w.RenderEndTag();
            }
            foreach (var item in DataItems)
            {
                item.CssClass = item.Selected ? "rgSelectedRow" : item.ItemIndex % 2 == 0 ? "rgRow" : "rgAltRow";
                if (ClientSettings.EnablePostBackOnRowClick)
                {
                    item.Attributes["onclick"] = "if(event.target.closest&&event.target.closest('a,input,select,textarea,button'))return;" + Util.PostBack(this, "RowClick:" + item.ItemIndex);
                    item.Style[HtmlTextWriterStyle.Cursor] = "pointer";
                }
                if (nested)
                    item.Cells[0].Text = "<a href=\"javascript:" + HttpUtility.HtmlAttributeEncode(Util.PostBack(this, "ExpandCollapse:" + item.ItemIndex)) +
                                         "\" title=\"Expand/Collapse\">" + (item.Expanded ? "&#8722;" : "+") + "</a>";
                ApplyColumnLayout(item, nested ? 1 : 0);
                item.RenderControl(w);
                if (item.ChildItem != null && item.Expanded) item.ChildItem.RenderControl(w);
            }
            w.RenderEndTag(); // tbody

            if (AllowPaging && PageCount > 1)
            {
                w.RenderBeginTag(HtmlTextWriterTag.Tfoot);
                w.AddAttribute(HtmlTextWriterAttribute.Class, "rgPager");
                w.RenderBeginTag(HtmlTextWriterTag.Tr);
                w.AddAttribute(HtmlTextWriterAttribute.Colspan, visibleCols.ToString());
                w.RenderBeginTag(HtmlTextWriterTag.Td);
                for (int pg = 0; pg < PageCount; pg++)
                {
                    if (pg == CurrentPageIndex) { w.Write("<span class=\"rgCurrentPage\">" + (pg + 1) + "</span> "); continue; }
                    w.AddAttribute(HtmlTextWriterAttribute.Href, "javascript:" + Util.PostBack(this, "Page:" + pg));
                    w.RenderBeginTag(HtmlTextWriterTag.A);
                    w.Write(pg + 1);
                    w.RenderEndTag();
                    w.Write(" ");
                }
                w.Write("<span class=\"rgInfo\">" + TotalItemCount + "</span>");
                w.RenderEndTag();
                w.RenderEndTag();
                w.RenderEndTag();
            }
            w.RenderEndTag(); // table
            if (sc.AllowScroll)
            {
                w.RenderEndTag();
                if (sc.ScrollTop.Length > 0)
                    w.Write("<script type=\"text/javascript\">document.getElementById('" + ClientID + "_GridData').scrollTop=" + (int.TryParse(sc.ScrollTop, out int t) ? t : 0) + ";</script>");
            }
            w.RenderEndTag();
        }

        void ApplyColumnLayout(GridItem row, int off)
        {
            for (int c = 0; c < Columns.Count && c + off < row.Cells.Count; c++)
            {
                var cell = row.Cells[c + off];
                cell.Visible = Columns[c].Visible;
                if (!Columns[c].Display) cell.Style[HtmlTextWriterStyle.Display] = "none"; else cell.Style.Remove(HtmlTextWriterStyle.Display);
                if (!Columns[c].ItemStyle.Width.IsEmpty) cell.Width = Columns[c].ItemStyle.Width;
                if (Columns[c].ItemStyle.CssClass.Length > 0) cell.CssClass = Columns[c].ItemStyle.CssClass;
            }
        }

        // ---------- export ----------

        internal static string PlainText(string html) =>
            HttpUtility.HtmlDecode(Regex.Replace(html ?? "", "<[^>]*>", "")).Replace('\u00A0', ' ').Trim();

        internal EI.ExportStructure BuildExportStructure()
        {
            var cols = Columns.Where(c => c.Visible && c.Display).ToList();
            var t = new EI.Table("") { ColumnCount = cols.Count };
            for (int c = 0; c < cols.Count; c++) t.Cells[c + 1, 1].Value = PlainText(cols[c].HeaderText);
            int r = 2;
            foreach (var item in DataItems)
            {
                for (int c = 0; c < cols.Count; c++)
                {
                    int ci = Columns.IndexOf(cols[c]);
                    t.Cells[c + 1, r].Value = cols[c].ExportText(item.Cells[ci + item.CellOffset], ci < item.CellStates.Length ? item.CellStates[ci] : null);
                }
                r++;
            }
            var s = new EI.ExportStructure();
            s.Tables.Add(t);
            return s;
        }

        internal void Export(string kind)
        {
            EnsureChildControls();
            if (NeedDataSource != null || DataSource != null)
            {
                _exportAll = ExportSettings.IgnorePaging;
                try { Rebind(); } finally { _exportAll = false; }
            }
            var structure = BuildExportStructure();
            InfrastructureExporting?.Invoke(this, new GridInfrastructureExportingEventArgs(structure, kind));
            var t = structure.Tables[0];
            byte[] bytes; string type, ext;
            switch (kind)
            {
                case "CSV": bytes = GridExport.Csv(t); type = "text/csv"; ext = ".csv"; break;
                case "PDF": bytes = GridExport.Pdf(t); type = "application/pdf"; ext = ".pdf"; break;
                default: bytes = GridExport.ExcelHtml(t); type = "application/vnd.ms-excel"; ext = ".xls"; break;
            }
            var resp = HttpContext.Current.Response;
            resp.Clear();
            resp.ContentType = type;
            resp.AddHeader("Content-Disposition", (ExportSettings.OpenInNewWindow ? "attachment" : "inline") + "; filename=\"" + ExportSettings.FileName + ext + "\"");
            resp.BinaryWrite(bytes);
            // The file alone: Response.End's abort can be caught by the caller, which renders on.
            resp.Flush();
            resp.SuppressContent = true;
            HttpContext.Current.ApplicationInstance.CompleteRequest();
        }
    }

    /// <summary>Writers for the export formats (work on the export structure).</summary>
    public static class GridExport
    {
        static IEnumerable<string[]> RowsOf(EI.Table t)
        {
            int cols = Math.Max(t.ColumnCount, 0);
            for (int r = 1; r <= t.Rows.Count; r++)
                yield return Enumerable.Range(1, cols).Select(c => t.Cells[c, r].Text).ToArray();
        }

        public static byte[] Csv(EI.Table t)
        {
            var sb = new StringBuilder();
            foreach (var row in RowsOf(t))
                sb.Append(string.Join(",", row.Select(v => v.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v))).Append("\r\n");
            return new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes(sb.ToString())).ToArray();
        }

        public static byte[] ExcelHtml(EI.Table t)
        {
            var sb = new StringBuilder("<html xmlns:o=\"urn:schemas-microsoft-com:office:office\" xmlns:x=\"urn:schemas-microsoft-com:office:excel\">" +
                "<head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"></head><body><table border=\"1\">");
            for (int r = 1; r <= t.Rows.Count; r++)
            {
                sb.Append("<tr>");
                for (int c = 1; c <= t.ColumnCount; c++)
                {
                    var cell = t.Cells[c, r];
                    string fmt = cell.Format == "@" ? "\\@" : cell.Format;
                    sb.Append(r == 1 ? "<th" : "<td");
                    if (!string.IsNullOrEmpty(fmt)) sb.Append(" style=\"mso-number-format:'" + HttpUtility.HtmlAttributeEncode(fmt) + "'\"");
                    sb.Append('>').Append(HttpUtility.HtmlEncode(cell.Text)).Append(r == 1 ? "</th>" : "</td>");
                }
                sb.Append("</tr>");
            }
            sb.Append("</table></body></html>");
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        /// <summary>A text table on A4 landscape pages (Helvetica, WinAnsi; other characters become '?').</summary>
        public static byte[] Pdf(EI.Table t)
        {
            var rows = RowsOf(t).ToList();
            int cols = Math.Max(1, t.ColumnCount);
            const float W = 842, H = 595, M = 30, Size = 8, Lead = 11;
            float colW = (W - 2 * M) / cols;
            int maxChars = Math.Max(1, (int)(colW / (Size * 0.5f)) - 1);
            int perPage = (int)((H - 2 * M) / Lead) - 1;
            var pages = new List<string>();
            for (int start = 1; start < Math.Max(rows.Count, 2) || pages.Count == 0; start += perPage)
            {
                var cs = new StringBuilder();
                var block = new List<string[]>();
                if (rows.Count > 0) block.Add(rows[0]);
                block.AddRange(rows.Skip(start).Take(perPage));
                for (int i = 0; i < block.Count; i++)
                    for (int c = 0; c < cols && c < block[i].Length; c++)
                    {
                        string v = block[i][c].Replace("\r", " ").Replace("\n", " ");
                        if (v.Length > maxChars) v = v.Substring(0, maxChars - 1) + "~";
                        cs.AppendFormat(CultureInfo.InvariantCulture, "BT /{0} {1} Tf {2:0.##} {3:0.##} Td ({4}) Tj ET\n",
                            i == 0 ? "F2" : "F1", Size, M + c * colW, H - M - (i + 1) * Lead, PdfEscape(v));
                    }
                pages.Add(cs.ToString());
                if (rows.Count <= 1) break;
            }
            var objs = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((p, i) => (5 + 2 * i) + " 0 R")) + "] /Count " + pages.Count + " >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>"
            };
            for (int i = 0; i < pages.Count; i++)
            {
                objs.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 842 595] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents " + (6 + 2 * i) + " 0 R >>");
                objs.Add("<< /Length " + Latin1(pages[i]).Length + " >>\nstream\n" + pages[i] + "endstream");
            }
            var ms = new MemoryStream();
            void Put(string s) { var b = Latin1(s); ms.Write(b, 0, b.Length); }
            Put("%PDF-1.4\n");
            var offs = new List<long>();
            for (int i = 0; i < objs.Count; i++) { offs.Add(ms.Position); Put((i + 1) + " 0 obj\n" + objs[i] + "\nendobj\n"); }
            long xref = ms.Position;
            Put("xref\n0 " + (objs.Count + 1) + "\n0000000000 65535 f \n");
            foreach (long o in offs) Put(o.ToString("D10") + " 00000 n \n");
            Put("trailer\n<< /Size " + (objs.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            return ms.ToArray();
        }

        static string PdfEscape(string s) => s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");

        static byte[] Latin1(string s) => s.Select(ch => ch < 256 ? (byte)ch : (byte)'?').ToArray();
    }
}
