// Stand-in for Telerik.Web.UI (commercial, not served by any registry here): RadListView, RadOrgChart.
// RadListView: LayoutTemplate is instantiated into the list view itself (so FindControl finds its controls,
// before and after binding); DataBind instantiates ItemTemplate once per row in a RadListViewDataItem
// (a naming container and IDataItemContainer whose DataItem is the row, e.g. a DataRowView) and data-binds
// it. The items go inside the control named ItemPlaceholderID (into a new cell when it is a TableRow);
// with no placeholder they follow the layout. The item count is kept in view state and the items are
// recreated (without data; their controls restore their own view state) when an ItemTemplate is set.
// RadOrgChart: nodes (OrgChartNode) are rendered as nested <ul>; a node shows its RenderedFields' text and
// its GroupItems (each an OrgChartGroupItem container, in ColumnCount columns), whose Template is
// instantiated and data-bound before rendering. Nodes are not kept between requests (set them each time).
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Telerik.Web.UI
{
    public class RadListViewItem : Control, INamingContainer { }

    public class RadListViewDataItem : RadListViewItem, IDataItemContainer
    {
        public RadListViewDataItem(int index) { DataItemIndex = index; DisplayIndex = index; }
        public object DataItem { get; set; }
        public int DataItemIndex { get; }
        public int DisplayIndex { get; }
    }

    [ParseChildren(true), PersistChildren(false)]
    public class RadListView : DataBoundControl, INamingContainer
    {
        readonly List<RadListViewDataItem> _items = new List<RadListViewDataItem>();

        [PersistenceMode(PersistenceMode.InnerProperty), TemplateContainer(typeof(RadListViewDataItem)), Browsable(false)]
        public ITemplate ItemTemplate { get; set; }
        [PersistenceMode(PersistenceMode.InnerProperty), TemplateContainer(typeof(RadListView)), Browsable(false)]
        public ITemplate LayoutTemplate { get; set; }
        [PersistenceMode(PersistenceMode.InnerProperty), TemplateContainer(typeof(RadListViewItem)), Browsable(false)]
        public ITemplate EmptyDataTemplate { get; set; }
        public string ItemPlaceholderID { get => ViewState.G("ItemPlaceholderID", "itemPlaceholder"); set => ViewState["ItemPlaceholderID"] = value; }
        public IList<RadListViewDataItem> Items => _items;

        protected override void EnsureDataBound() { if (RequiresDataBinding && DataSourceID.Length > 0) DataBind(); }

        protected override void CreateChildControls()
        {
            Controls.Clear();
            _items.Clear();
            LayoutTemplate?.InstantiateIn(this);
            int n = ViewState.G("_count", 0);
            if (ItemTemplate != null) for (int i = 0; i < n; i++) AddItem(i, null);
        }

        Control ItemParent()
        {
            Control ph = FindControl(ItemPlaceholderID);
            if (ph == null) return this;
            if (ph is TableRow row)
            {
                if (row.Cells.Count == 0) row.Cells.Add(new TableCell());
                return row.Cells[0];
            }
            return ph;
        }

        RadListViewDataItem AddItem(int index, object data)
        {
            var item = new RadListViewDataItem(index) { ID = "i" + index, DataItem = data };
            ItemTemplate.InstantiateIn(item);
            ItemParent().Controls.Add(item);
            _items.Add(item);
            return item;
        }

        protected override void PerformDataBinding(IEnumerable data)
        {
            EnsureChildControls();
            foreach (var i in _items) i.Parent?.Controls.Remove(i);
            _items.Clear();
            int n = 0;
            if (data != null && ItemTemplate != null)
                foreach (object row in data)
                {
                    var item = AddItem(n++, row);
                    item.DataBind();
                    item.DataItem = null;
                }
            if (n == 0 && EmptyDataTemplate != null)
            {
                var empty = new RadListViewItem { ID = "empty" };
                EmptyDataTemplate.InstantiateIn(empty);
                ItemParent().Controls.Add(empty);
            }
            ViewState["_count"] = n;
        }

        protected override void Render(HtmlTextWriter w)
        {
            EnsureChildControls();
            w.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            if (CssClass.Length > 0) w.AddAttribute(HtmlTextWriterAttribute.Class, CssClass);
            w.RenderBeginTag(HtmlTextWriterTag.Div);
            RenderChildren(w);
            w.RenderEndTag();
        }
    }

    // ---------------- RadOrgChart ----------------

    public class OrgChartRenderedField
    {
        public string Text { get; set; } = "";
        public string Label { get; set; } = "";
    }

    public class OrgChartRenderedFieldCollection : List<OrgChartRenderedField> { }

    public class OrgChartGroupItem : Control, INamingContainer
    {
        [PersistenceMode(PersistenceMode.InnerProperty), TemplateContainer(typeof(OrgChartGroupItem)), Browsable(false)]
        public ITemplate Template { get; set; }
        public OrgChartNode Node { get; internal set; }
        public OrgChartRenderedFieldCollection RenderedFields { get; } = new OrgChartRenderedFieldCollection();
    }

    public class OrgChartGroupItemCollection : List<OrgChartGroupItem> { }
    public class OrgChartNodeCollection : List<OrgChartNode> { }

    public class OrgChartNode
    {
        public OrgChartNodeCollection Nodes { get; } = new OrgChartNodeCollection();
        public OrgChartGroupItemCollection GroupItems { get; } = new OrgChartGroupItemCollection();
        public OrgChartRenderedFieldCollection RenderedFields { get; } = new OrgChartRenderedFieldCollection();
        public int ColumnCount { get; set; } = 1;
        public bool Collapsed { get; set; }
    }

    [ParseChildren(true), PersistChildren(false)]
    public class RadOrgChart : WebControl, INamingContainer
    {
        int _n;
        public OrgChartNodeCollection Nodes { get; } = new OrgChartNodeCollection();

        protected override void OnPreRender(EventArgs e)
        {
            Controls.Clear();
            _n = 0;
            foreach (var node in Nodes) Build(node);
            base.OnPreRender(e);
        }

        void Build(OrgChartNode node)
        {
            foreach (var g in node.GroupItems)
            {
                g.Node = node;
                g.ID = "g" + _n++;
                g.Controls.Clear();
                Controls.Add(g);
                g.Template?.InstantiateIn(g);
                g.DataBind();
            }
            foreach (var child in node.Nodes) Build(child);
        }

        protected override void Render(HtmlTextWriter w)
        {
            w.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            w.AddAttribute(HtmlTextWriterAttribute.Class, ("RadOrgChart " + CssClass).Trim());
            w.RenderBeginTag(HtmlTextWriterTag.Div);
            RenderNodes(w, Nodes);
            w.RenderEndTag();
        }

        void RenderNodes(HtmlTextWriter w, OrgChartNodeCollection nodes)
        {
            if (nodes.Count == 0) return;
            w.AddAttribute(HtmlTextWriterAttribute.Class, "rocGroup");
            w.RenderBeginTag(HtmlTextWriterTag.Ul);
            foreach (var node in nodes)
            {
                w.AddAttribute(HtmlTextWriterAttribute.Class, "rocNode");
                w.RenderBeginTag(HtmlTextWriterTag.Li);
                foreach (var f in node.RenderedFields)
                {
                    w.AddAttribute(HtmlTextWriterAttribute.Class, "rocHeader");
                    w.RenderBeginTag(HtmlTextWriterTag.Div);
                    w.WriteEncodedText((f.Label.Length > 0 ? f.Label + " " : "") + f.Text);
                    w.RenderEndTag();
                }
                int cols = Math.Max(1, node.ColumnCount);
                w.AddAttribute(HtmlTextWriterAttribute.Class, "rocItems");
                w.AddStyleAttribute(HtmlTextWriterStyle.Display, "grid");
                w.AddStyleAttribute("grid-template-columns", "repeat(" + cols + ", 1fr)");
                w.RenderBeginTag(HtmlTextWriterTag.Div);
                foreach (var g in node.GroupItems)
                {
                    w.AddAttribute(HtmlTextWriterAttribute.Class, "rocItem");
                    w.RenderBeginTag(HtmlTextWriterTag.Div);
                    g.RenderControl(w);
                    w.RenderEndTag();
                }
                w.RenderEndTag();
                if (!node.Collapsed) RenderNodes(w, node.Nodes);
                w.RenderEndTag();
            }
            w.RenderEndTag();
        }
    }
}
