// Stand-in for Telerik.Web.UI (commercial, not served by any registry here): RadToolBar.
// Renders a <ul> of links; a click posts back to the tool bar, which (for CheckOnClick buttons) checks the
// button - unchecking the others of its Group - and raises ButtonClick with the item. A drop-down is a
// <details> element holding its Buttons. Items are controls (naming containers), so an item's
// ItemTemplate is instantiated inside it and item.FindControl finds the template's controls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Telerik.Web.UI
{
    /// <summary>A list of controls that are also the children of their owner.</summary>
    public class OwnedControlCollection<T> : Collection<T> where T : Control
    {
        readonly Control _owner;
        internal OwnedControlCollection(Control owner) { _owner = owner; }
        protected override void InsertItem(int index, T item) { base.InsertItem(index, item); _owner.Controls.Add(item); }
        protected override void RemoveItem(int index) { _owner.Controls.Remove(this[index]); base.RemoveItem(index); }
        protected override void ClearItems() { foreach (var c in this) _owner.Controls.Remove(c); base.ClearItems(); }
        protected override void SetItem(int index, T item) { RemoveItem(index); InsertItem(index, item); }
    }

    public class RadToolBarItemCollection : OwnedControlCollection<RadToolBarItem>
    {
        internal RadToolBarItemCollection(Control owner) : base(owner) { }
    }

    public class RadToolBarButtonCollection : OwnedControlCollection<RadToolBarButton>
    {
        internal RadToolBarButtonCollection(Control owner) : base(owner) { }
    }

    [ParseChildren(true), PersistChildren(false)]
    public abstract class RadToolBarItem : WebControl, INamingContainer
    {
        public string Text { get => ViewState.G("Text", ""); set => ViewState["Text"] = value; }
        public string Value { get => ViewState.G("Value", ""); set => ViewState["Value"] = value; }
        public string ImageUrl { get => ViewState.G("ImageUrl", ""); set => ViewState["ImageUrl"] = value; }
        [PersistenceMode(PersistenceMode.InnerProperty), TemplateContainer(typeof(RadToolBarItem)), Browsable(false)]
        public ITemplate ItemTemplate { get; set; }
        public RadToolBar ToolBar { get { Control c = Parent; while (c != null && !(c is RadToolBar)) c = c.Parent; return (RadToolBar)c; } }

        protected override void CreateChildControls()
        {
            if (ItemTemplate != null) ItemTemplate.InstantiateIn(this);
        }

        internal void RenderTemplate(HtmlTextWriter w)
        {
            EnsureChildControls();
            foreach (Control c in Controls) if (!(c is RadToolBarItem)) c.RenderControl(w);
        }

        internal abstract void RenderItem(HtmlTextWriter w, string path);
        protected override void Render(HtmlTextWriter w) { } // drawn by the tool bar
    }

    public class RadToolBarButton : RadToolBarItem
    {
        public RadToolBarButton() { }
        public RadToolBarButton(string text) { Text = text; }
        public string CommandName { get => ViewState.G("CommandName", ""); set => ViewState["CommandName"] = value; }
        public string CommandArgument { get => ViewState.G("CommandArgument", ""); set => ViewState["CommandArgument"] = value; }
        public string Group { get => ViewState.G("Group", ""); set => ViewState["Group"] = value; }
        public bool CheckOnClick { get => ViewState.G("CheckOnClick", false); set => ViewState["CheckOnClick"] = value; }
        public bool Checked { get => ViewState.G("Checked", false); set => ViewState["Checked"] = value; }
        public bool AllowSelfUnCheck { get => ViewState.G("AllowSelfUnCheck", false); set => ViewState["AllowSelfUnCheck"] = value; }
        public bool IsSeparator { get => ViewState.G("IsSeparator", false); set => ViewState["IsSeparator"] = value; }
        public bool PostBack { get => ViewState.G("PostBack", true); set => ViewState["PostBack"] = value; }
        public string NavigateUrl { get => ViewState.G("NavigateUrl", ""); set => ViewState["NavigateUrl"] = value; }

        internal override void RenderItem(HtmlTextWriter w, string path)
        {
            w.AddAttribute(HtmlTextWriterAttribute.Class, ("rtbItem" + (Checked ? " rtbChecked" : "") + " " + CssClass).Trim());
            if (ID != null) w.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            w.RenderBeginTag(HtmlTextWriterTag.Li);
            if (IsSeparator) w.Write("|");
            else if (ItemTemplate != null) RenderTemplate(w);
            else
            {
                if (!Enabled) { }
                else if (NavigateUrl.Length > 0) w.AddAttribute(HtmlTextWriterAttribute.Href, ResolveClientUrl(NavigateUrl));
                else if (PostBack) w.AddAttribute(HtmlTextWriterAttribute.Href, "javascript:" + Util.PostBack(ToolBar, path));
                if (Checked) w.AddStyleAttribute(HtmlTextWriterStyle.FontWeight, "bold");
                if (ToolTip.Length > 0) w.AddAttribute(HtmlTextWriterAttribute.Title, ToolTip);
                w.RenderBeginTag(HtmlTextWriterTag.A);
                if (ImageUrl.Length > 0)
                {
                    w.AddAttribute(HtmlTextWriterAttribute.Src, ResolveClientUrl(ImageUrl));
                    w.AddAttribute(HtmlTextWriterAttribute.Alt, "");
                    w.RenderBeginTag(HtmlTextWriterTag.Img);
                    w.RenderEndTag();
                }
                w.WriteEncodedText(Text);
                w.RenderEndTag();
            }
            w.RenderEndTag();
        }
    }

    public class RadToolBarDropDown : RadToolBarItem
    {
        RadToolBarButtonCollection _buttons;
        public RadToolBarDropDown() { }
        public RadToolBarDropDown(string text) { Text = text; }
        [PersistenceMode(PersistenceMode.InnerProperty), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public RadToolBarButtonCollection Buttons => _buttons ?? (_buttons = new RadToolBarButtonCollection(this));

        internal override void RenderItem(HtmlTextWriter w, string path)
        {
            w.AddAttribute(HtmlTextWriterAttribute.Class, ("rtbItem rtbDropDown " + CssClass).Trim());
            if (ID != null) w.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            w.RenderBeginTag(HtmlTextWriterTag.Li);
            w.RenderBeginTag("details");
            w.RenderBeginTag("summary");
            w.WriteEncodedText(Text);
            w.RenderEndTag();
            w.RenderBeginTag(HtmlTextWriterTag.Ul);
            for (int i = 0; i < Buttons.Count; i++)
                if (Buttons[i].Visible) Buttons[i].RenderItem(w, path + ":" + i);
            w.RenderEndTag();
            w.RenderEndTag();
            w.RenderEndTag();
        }
    }

    public class RadToolBarEventArgs : EventArgs
    {
        public RadToolBarEventArgs(RadToolBarItem item) { Item = item; }
        public RadToolBarItem Item { get; }
    }
    public delegate void RadToolBarEventHandler(object sender, RadToolBarEventArgs e);

    [ParseChildren(true), PersistChildren(false)]
    public class RadToolBar : WebControl, INamingContainer, IPostBackEventHandler
    {
        RadToolBarItemCollection _items;
        [PersistenceMode(PersistenceMode.InnerProperty), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public RadToolBarItemCollection Items => _items ?? (_items = new RadToolBarItemCollection(this));
        public event RadToolBarEventHandler ButtonClick;

        IEnumerable<RadToolBarItem> AllItems()
        {
            foreach (var i in Items)
            {
                yield return i;
                if (i is RadToolBarDropDown d) foreach (var b in d.Buttons) yield return b;
            }
        }

        public RadToolBarButton[] GetGroupButtons(string group) =>
            AllItems().OfType<RadToolBarButton>().Where(b => b.Group == group).ToArray();
        public RadToolBarItem FindItemByValue(string value) => AllItems().FirstOrDefault(i => i.Value == value);
        public RadToolBarItem FindItemByText(string text) => AllItems().FirstOrDefault(i => i.Text == text);

        public void RaisePostBackEvent(string eventArgument)
        {
            string[] p = (eventArgument ?? "").Split(':');
            if (!int.TryParse(p[0], out int i) || i < 0 || i >= Items.Count) return;
            RadToolBarItem item = Items[i];
            if (p.Length > 1 && item is RadToolBarDropDown d && int.TryParse(p[1], out int j) && j >= 0 && j < d.Buttons.Count) item = d.Buttons[j];
            if (item is RadToolBarButton b && b.CheckOnClick)
            {
                if (b.Group.Length == 0) b.Checked = !b.Checked;
                else if (!b.Checked || b.AllowSelfUnCheck)
                {
                    bool check = !b.Checked;
                    foreach (var o in GetGroupButtons(b.Group)) o.Checked = false;
                    b.Checked = check;
                }
            }
            ButtonClick?.Invoke(this, new RadToolBarEventArgs(item));
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            Page?.ClientScript.GetPostBackEventReference(this, "");
        }

        protected override void Render(HtmlTextWriter w)
        {
            w.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            w.AddAttribute(HtmlTextWriterAttribute.Class, ("RadToolBar " + CssClass).Trim());
            if (!Width.IsEmpty) w.AddStyleAttribute(HtmlTextWriterStyle.Width, Width.ToString());
            w.RenderBeginTag(HtmlTextWriterTag.Div);
            w.RenderBeginTag(HtmlTextWriterTag.Ul);
            for (int i = 0; i < Items.Count; i++)
                if (Items[i].Visible) Items[i].RenderItem(w, i.ToString());
            w.RenderEndTag();
            w.RenderEndTag();
        }
    }
}
