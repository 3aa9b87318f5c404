// Stand-in for Telerik.Web.UI (commercial, not served by any registry here): RadComboBox, RadListBox.
// RadComboBox renders a <select> (items posted by index), and with AllowCustomText or EnableLoadOnDemand
// also a text input in front of it: the typed text is Text; when it changes on a postback and
// EnableLoadOnDemand is on, ItemsRequested is raised with that text and the items it binds are shown in
// the select (no client-side callback). Picking an item selects it and sets Text to the item's text;
// SelectedIndexChanged(Text, OldText, Value, OldValue) is raised when the selected item changes.
// Without custom text or an EmptyMessage, a combo with nothing chosen shows and posts its first item.
// Items (text, value, attributes, selection) are kept in view state.
// RadListBox renders a <select size=..> (multiple when SelectionMode=Multiple); with AllowTransfer and
// TransferToID it adds two submit buttons (Localization.ToRight / ToLeft) that move the selected items
// to / from the other list box on the postback. Sort + SortItems() order the items by text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using AttributeCollection = System.Web.UI.AttributeCollection;

namespace Telerik.Web.UI
{
    public class RadComboBoxItem
    {
        AttributeCollection _attrs;
        public RadComboBoxItem() { }
        public RadComboBoxItem(string text) { Text = text; }
        public RadComboBoxItem(string text, string value) { Text = text; Value = value; }
        public string Text { get; set; } = "";
        public string Value { get; set; } = "";
        public bool Selected { get; set; }
        public bool Enabled { get; set; } = true;
        /// <summary>The bound row while ItemDataBound runs (null afterwards / after a postback).</summary>
        public object DataItem { get; set; }
        public AttributeCollection Attributes => _attrs ?? (_attrs = new AttributeCollection(new StateBag(true)));

        internal object Save()
        {
            var a = new List<string>();
            if (_attrs != null) foreach (string k in _attrs.Keys) { a.Add(k); a.Add(_attrs[k]); }
            return new object[] { Text, Value, Selected, a.ToArray(), Enabled };
        }

        internal static RadComboBoxItem Load(object o)
        {
            var x = (object[])o;
            var it = new RadComboBoxItem((string)x[0], (string)x[1]) { Selected = (bool)x[2], Enabled = (bool)x[4] };
            var a = (string[])x[3];
            for (int i = 0; i + 1 < a.Length; i += 2) it.Attributes[a[i]] = a[i + 1];
            return it;
        }
    }

    public class RadComboBoxItemCollection : List<RadComboBoxItem>
    {
        public RadComboBoxItem FindItemByValue(string value) => Find(i => i.Value == value);
        public RadComboBoxItem FindItemByText(string text) => Find(i => i.Text == text);
    }

    public class RadComboBoxItemEventArgs : EventArgs
    {
        public RadComboBoxItemEventArgs(RadComboBoxItem item) { Item = item; }
        public RadComboBoxItem Item { get; }
    }
    public delegate void RadComboBoxItemEventHandler(object sender, RadComboBoxItemEventArgs e);

    public class RadComboBoxSelectedIndexChangedEventArgs : EventArgs
    {
        public RadComboBoxSelectedIndexChangedEventArgs(string text, string oldText, string value, string oldValue)
        { Text = text; OldText = oldText; Value = value; OldValue = oldValue; }
        public string Text { get; }
        public string OldText { get; }
        public string Value { get; }
        public string OldValue { get; }
    }
    public delegate void RadComboBoxSelectedIndexChangedEventHandler(object sender, RadComboBoxSelectedIndexChangedEventArgs e);

    public class RadComboBoxItemsRequestedEventArgs : EventArgs
    {
        public RadComboBoxItemsRequestedEventArgs(string text) { Text = text; }
        public string Text { get; }
        /// <summary>
        /// Context stays empty in this stub, because nothing fills it before ItemsRequested is
        /// raised; in Telerik it carries the values that client script adds before it requests
        /// items.
        /// </summary>
        public IDictionary<string, object> Context { get; } = new Dictionary<string, object>();
        public string Message { get; set; }
        /// <summary>
        /// Handlers may set EndOfItems and NumberOfItems, but this stub never reads them; in
        /// Telerik they feed the more-results paging of load on demand.
        /// </summary>
        public bool EndOfItems { get; set; }
        public int NumberOfItems { get; set; }
    }
    public delegate void RadComboBoxItemsRequestedEventHandler(object sender, RadComboBoxItemsRequestedEventArgs e);

    [ValidationProperty("Text"), ControlValueProperty("SelectedValue"), ParseChildren(true), PersistChildren(false)]
    public class RadComboBox : DataBoundControl, IPostBackDataHandler
    {
        readonly RadComboBoxItemCollection _items = new RadComboBoxItemCollection();
        bool _loaded, _selChanged, _textChanged;
        string _oldText, _oldValue, _message;

        [PersistenceMode(PersistenceMode.InnerProperty), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public RadComboBoxItemCollection Items => _items;
        public string DataTextField { get => ViewState.G("DataTextField", ""); set => ViewState["DataTextField"] = value; }
        public string DataValueField { get => ViewState.G("DataValueField", ""); set => ViewState["DataValueField"] = value; }
        public bool AutoPostBack { get => ViewState.G("AutoPostBack", false); set => ViewState["AutoPostBack"] = value; }
        public bool AllowCustomText { get => ViewState.G("AllowCustomText", false); set => ViewState["AllowCustomText"] = value; }
        public bool EnableLoadOnDemand { get => ViewState.G("EnableLoadOnDemand", false); set => ViewState["EnableLoadOnDemand"] = value; }
        /// <summary>
        /// ItemsPerRequest and MarkFirstMatch are stored in view state but read nowhere in this
        /// stub; in Telerik, ItemsPerRequest limits how many items each load-on-demand request
        /// brings, and MarkFirstMatch highlights the first matching item as the user types.
        /// </summary>
        public int ItemsPerRequest { get => ViewState.G("ItemsPerRequest", -1); set => ViewState["ItemsPerRequest"] = value; }
        public bool MarkFirstMatch { get => ViewState.G("MarkFirstMatch", false); set => ViewState["MarkFirstMatch"] = value; }
        public string EmptyMessage { get => ViewState.G("EmptyMessage", ""); set => ViewState["EmptyMessage"] = value; }
        public bool AppendDataBoundItems { get => ViewState.G("AppendDataBoundItems", false); set => ViewState["AppendDataBoundItems"] = value; }

        public event RadComboBoxSelectedIndexChangedEventHandler SelectedIndexChanged;
        public event RadComboBoxItemEventHandler ItemDataBound;
        public event RadComboBoxItemsRequestedEventHandler ItemsRequested;

        bool HasTextInput => AllowCustomText || EnableLoadOnDemand;

        public int SelectedIndex
        {
            get => _items.FindIndex(i => i.Selected);
            set
            {
                for (int i = 0; i < _items.Count; i++) _items[i].Selected = i == value;
                ViewState["Text"] = value >= 0 && value < _items.Count ? _items[value].Text : "";
                ViewState.Remove("SelectedValue");
            }
        }

        public RadComboBoxItem SelectedItem { get { int i = SelectedIndex; return i < 0 ? null : _items[i]; } }

        public string SelectedValue
        {
            // With a text input (load on demand) a value with no item of its own is kept, as the
            // real control keeps a preselected Text + SelectedValue, until the selection or the
            // typed text changes.
            get => SelectedItem?.Value ?? ViewState.G("SelectedValue", "");
            set { int i = _items.FindIndex(x => x.Value == value); if (i >= 0) SelectedIndex = i; else if (HasTextInput) ViewState["SelectedValue"] = value ?? ""; }
        }

        /// <summary>The typed text (custom text), or the selected item's text.</summary>
        public string Text
        {
            get => ViewState["Text"] as string ?? SelectedItem?.Text ?? "";
            set
            {
                ViewState["Text"] = value ?? "";
                var s = SelectedItem;
                if (s != null && s.Text != value) s.Selected = false;
            }
        }

        public void ClearSelection() { foreach (var i in _items) i.Selected = false; ViewState["Text"] = ""; ViewState.Remove("SelectedValue"); }

        protected override void EnsureDataBound() { if (RequiresDataBinding && DataSourceID.Length > 0) DataBind(); }

        protected override void PerformDataBinding(IEnumerable data)
        {
            if (!AppendDataBoundItems) _items.Clear();
            if (data == null) return;
            foreach (object row in data)
            {
                Util.TextValue(row, DataTextField, DataValueField, out string t, out string v);
                var item = new RadComboBoxItem(t, v) { DataItem = row };
                _items.Add(item);
                ItemDataBound?.Invoke(this, new RadComboBoxItemEventArgs(item));
                item.DataItem = null;
            }
        }

        protected override object SaveViewState()
        {
            return new Pair(base.SaveViewState(), _items.Select(i => i.Save()).ToArray());
        }

        protected override void LoadViewState(object state)
        {
            var p = state as Pair;
            if (p == null) { base.LoadViewState(state); return; }
            base.LoadViewState(p.First);
            if (p.Second is object[] items) { _items.Clear(); _items.AddRange(items.Select(RadComboBoxItem.Load)); }
        }

        public bool LoadPostData(string postDataKey, NameValueCollection post)
        {
            if (_loaded || !Enabled) return false;
            _loaded = true;
            _oldText = Text; _oldValue = SelectedValue;
            int oldIdx = SelectedIndex;
            string sel = HasTextInput ? post[UniqueID + "$s"] : post[UniqueID], txt = HasTextInput ? post[UniqueID] : null;
            int newIdx = sel == null ? oldIdx : (int.TryParse(sel, out int n) && n >= 0 && n < _items.Count ? n : -1);
            if (newIdx != oldIdx && (sel != null))
            {
                if (newIdx >= 0) SelectedIndex = newIdx; else ClearSelection();
                if (txt != null && newIdx < 0 && txt != _oldText) { ViewState["Text"] = txt; _textChanged = true; }
                _selChanged = true;
            }
            else if (txt != null && txt != _oldText)
            {
                int m = _items.FindIndex(i => i.Text == txt);
                if (m >= 0 && !EnableLoadOnDemand) { SelectedIndex = m; _selChanged = m != oldIdx; }
                else { if (oldIdx >= 0) _items[oldIdx].Selected = false; ViewState["Text"] = txt; ViewState.Remove("SelectedValue"); _selChanged = oldIdx >= 0; }
                _textChanged = true;
            }
            return _selChanged || _textChanged;
        }

        public void RaisePostDataChangedEvent()
        {
            if (_textChanged && EnableLoadOnDemand && ItemsRequested != null)
            {
                string text = Text;
                var e = new RadComboBoxItemsRequestedEventArgs(text);
                ItemsRequested(this, e);
                _message = e.Message;
                ViewState["Text"] = text;
            }
            if (_selChanged)
                SelectedIndexChanged?.Invoke(this, new RadComboBoxSelectedIndexChangedEventArgs(Text, _oldText, SelectedValue, _oldValue));
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // A read-only combo with nothing chosen shows (and so posts) its first item.
            if (SelectedIndex < 0 && !HasTextInput && EmptyMessage.Length == 0 && _items.Count > 0) SelectedIndex = 0;
            if (Page != null)
            {
                Page.RegisterRequiresPostBack(this);
                Page.ClientScript.GetPostBackEventReference(this, "");
            }
        }

        protected override void Render(HtmlTextWriter w)
        {
            w.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            w.AddAttribute(HtmlTextWriterAttribute.Class, ("RadComboBox " + CssClass).Trim());
            if (!Width.IsEmpty) w.AddStyleAttribute(HtmlTextWriterStyle.Width, Width.ToString());
            w.RenderBeginTag(HtmlTextWriterTag.Span);
            string post = Util.PostBack(this, "") + ";";
            if (HasTextInput)
            {
                w.AddAttribute(HtmlTextWriterAttribute.Type, "text");
                w.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID);
                w.AddAttribute(HtmlTextWriterAttribute.Id, ClientID + "_Input");
                w.AddAttribute(HtmlTextWriterAttribute.Value, Text);
                w.AddAttribute("autocomplete", "off");
                if (EmptyMessage.Length > 0) w.AddAttribute("placeholder", EmptyMessage);
                if (!Enabled) w.AddAttribute(HtmlTextWriterAttribute.Disabled, "disabled");
                if (AutoPostBack || EnableLoadOnDemand) w.AddAttribute(HtmlTextWriterAttribute.Onchange, post);
                w.RenderBeginTag(HtmlTextWriterTag.Input);
                w.RenderEndTag();
            }
            if (!HasTextInput || _items.Count > 0)
            {
                w.AddAttribute(HtmlTextWriterAttribute.Name, HasTextInput ? UniqueID + "$s" : UniqueID);
                w.AddAttribute(HtmlTextWriterAttribute.Id, ClientID + (HasTextInput ? "_List" : "_Select"));
                if (!Enabled) w.AddAttribute(HtmlTextWriterAttribute.Disabled, "disabled");
                if (AutoPostBack) w.AddAttribute(HtmlTextWriterAttribute.Onchange, post);
                w.RenderBeginTag(HtmlTextWriterTag.Select);
                int sel = SelectedIndex;
                if (sel < 0 || HasTextInput) Option(w, "", "", sel < 0, true);
                for (int i = 0; i < _items.Count; i++) Option(w, i.ToString(), _items[i].Text, i == sel, _items[i].Enabled, _items[i].Attributes);
                w.RenderEndTag();
            }
            // Any non-empty Message set by an ItemsRequested handler is shown here; Telerik shows
            // it in the more-results box, and only when ShowMoreResultsBox is on.
            if (!string.IsNullOrEmpty(_message))
            {
                w.AddAttribute(HtmlTextWriterAttribute.Class, "rcbMoreResults");
                w.RenderBeginTag(HtmlTextWriterTag.Span);
                w.WriteEncodedText(_message);
                w.RenderEndTag();
            }
            w.RenderEndTag();
        }

        internal static void Option(HtmlTextWriter w, string value, string text, bool selected, bool enabled, AttributeCollection attrs = null)
        {
            w.Write("<option value=\"" + HttpUtility.HtmlAttributeEncode(value) + "\"" + (selected ? " selected=\"selected\"" : "") + (enabled ? "" : " disabled=\"disabled\""));
            if (attrs != null) foreach (string k in attrs.Keys) w.Write(" data-" + k + "=\"" + HttpUtility.HtmlAttributeEncode(attrs[k]) + "\"");
            w.Write(">" + HttpUtility.HtmlEncode(text) + "</option>");
        }
    }

    // ---------------- RadListBox ----------------

    public enum RadListBoxSort { None, Ascending, Descending }

    public class RadListBoxItem
    {
        public RadListBoxItem() { }
        public RadListBoxItem(string text, string value) { Text = text; Value = value; }
        public string Text { get; set; } = "";
        public string Value { get; set; } = "";
        public bool Selected { get; set; }
        public object DataItem { get; set; }
    }

    public class RadListBoxItemCollection : List<RadListBoxItem>
    {
        public RadListBoxItem FindItemByValue(string value) => Find(i => i.Value == value);
    }

    public class RadListBoxLocalization
    {
        readonly StateBag _vs;
        internal RadListBoxLocalization(StateBag vs) { _vs = vs; }
        public string ToRight { get => _vs.G("locR", "To Right"); set => _vs["locR"] = value; }
        public string ToLeft { get => _vs.G("locL", "To Left"); set => _vs["locL"] = value; }
    }

    [ParseChildren(true), PersistChildren(false)]
    public class RadListBox : DataBoundControl, IPostBackDataHandler
    {
        readonly RadListBoxItemCollection _items = new RadListBoxItemCollection();
        RadListBoxLocalization _loc;
        bool _loaded;
        int _transfer; // 1 = to right (this -> target), -1 = to left

        [PersistenceMode(PersistenceMode.InnerProperty), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public RadListBoxItemCollection Items => _items;
        public string DataTextField { get => ViewState.G("DataTextField", ""); set => ViewState["DataTextField"] = value; }
        public string DataValueField { get => ViewState.G("DataValueField", ""); set => ViewState["DataValueField"] = value; }
        public ListSelectionMode SelectionMode { get => ViewState.G("SelectionMode", ListSelectionMode.Single); set => ViewState["SelectionMode"] = value; }
        public bool AllowTransfer { get => ViewState.G("AllowTransfer", false); set => ViewState["AllowTransfer"] = value; }
        public string TransferToID { get => ViewState.G("TransferToID", ""); set => ViewState["TransferToID"] = value; }
        public RadListBoxSort Sort { get => ViewState.G("Sort", RadListBoxSort.None); set => ViewState["Sort"] = value; }
        public int Rows { get => ViewState.G("Rows", 10); set => ViewState["Rows"] = value; }
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public RadListBoxLocalization Localization => _loc ?? (_loc = new RadListBoxLocalization(ViewState));
        public event EventHandler SelectedIndexChanged;
        public event EventHandler Transferred;

        public int SelectedIndex
        {
            get => _items.FindIndex(i => i.Selected);
            set { for (int i = 0; i < _items.Count; i++) _items[i].Selected = i == value; }
        }
        public RadListBoxItem SelectedItem { get { int i = SelectedIndex; return i < 0 ? null : _items[i]; } }
        public string SelectedValue => SelectedItem?.Value ?? "";
        public IList<RadListBoxItem> SelectedItems => _items.Where(i => i.Selected).ToList();

        public void SortItems()
        {
            if (Sort == RadListBoxSort.None) return;
            var sorted = _items.OrderBy(i => i.Text, StringComparer.CurrentCultureIgnoreCase).ToList();
            if (Sort == RadListBoxSort.Descending) sorted.Reverse();
            _items.Clear(); _items.AddRange(sorted);
        }

        protected override void EnsureDataBound() { if (RequiresDataBinding && DataSourceID.Length > 0) DataBind(); }

        protected override void PerformDataBinding(IEnumerable data)
        {
            _items.Clear();
            if (data == null) return;
            foreach (object row in data)
            {
                Util.TextValue(row, DataTextField, DataValueField, out string t, out string v);
                // Bound items get no DataItem and no ItemDataBound is raised, unlike Telerik's
                // RadListBox, which raises ItemDataBound for each bound item with its DataItem
                // set.
                _items.Add(new RadListBoxItem(t, v));
            }
        }

        protected override object SaveViewState() =>
            new Pair(base.SaveViewState(), _items.Select(i => (object)new object[] { i.Text, i.Value, i.Selected }).ToArray());

        protected override void LoadViewState(object state)
        {
            var p = state as Pair;
            if (p == null) { base.LoadViewState(state); return; }
            base.LoadViewState(p.First);
            if (p.Second is object[] items)
            {
                _items.Clear();
                foreach (object[] x in items) _items.Add(new RadListBoxItem((string)x[0], (string)x[1]) { Selected = (bool)x[2] });
            }
        }

        public bool LoadPostData(string postDataKey, NameValueCollection post)
        {
            if (_loaded || !Enabled) return false;
            _loaded = true;
            int old = SelectedIndex;
            var chosen = new HashSet<int>((post.GetValues(UniqueID) ?? new string[0]).Select(s => int.TryParse(s, out int n) ? n : -1));
            for (int i = 0; i < _items.Count; i++) _items[i].Selected = chosen.Contains(i);
            if (post[UniqueID + "$ToRight"] != null) _transfer = 1;
            if (post[UniqueID + "$ToLeft"] != null) _transfer = -1;
            return _transfer != 0 || old != SelectedIndex;
        }

        public void RaisePostDataChangedEvent()
        {
            var target = _transfer == 0 ? null : NamingContainer?.FindControl(TransferToID) as RadListBox;
            if (target != null)
            {
                RadListBox from = _transfer > 0 ? this : target, to = _transfer > 0 ? target : this;
                var moving = from._items.Where(i => i.Selected).ToList();
                foreach (var i in to._items) i.Selected = false;
                foreach (var i in moving) { from._items.Remove(i); i.Selected = false; to._items.Add(i); }
                // Handlers get EventArgs.Empty; Telerik's Transferred passes event args that name
                // the moved items and the source and destination list boxes.
                Transferred?.Invoke(this, EventArgs.Empty);
            }
            else SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            Page?.RegisterRequiresPostBack(this);
        }

        protected override void Render(HtmlTextWriter w)
        {
            w.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            w.AddAttribute(HtmlTextWriterAttribute.Class, ("RadListBox " + CssClass).Trim());
            w.RenderBeginTag(HtmlTextWriterTag.Div);
            w.Write("<input type=\"hidden\" name=\"" + UniqueID + "\" value=\"\" />");
            w.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID);
            w.AddAttribute(HtmlTextWriterAttribute.Id, ClientID + "_List");
            w.AddAttribute(HtmlTextWriterAttribute.Size, Rows.ToString());
            if (SelectionMode == ListSelectionMode.Multiple) w.AddAttribute(HtmlTextWriterAttribute.Multiple, "multiple");
            if (!Enabled) w.AddAttribute(HtmlTextWriterAttribute.Disabled, "disabled");
            if (!Width.IsEmpty) w.AddStyleAttribute(HtmlTextWriterStyle.Width, Width.ToString());
            if (!Height.IsEmpty) w.AddStyleAttribute(HtmlTextWriterStyle.Height, Height.ToString());
            w.RenderBeginTag(HtmlTextWriterTag.Select);
            for (int i = 0; i < _items.Count; i++) RadComboBox.Option(w, i.ToString(), _items[i].Text, _items[i].Selected, true);
            w.RenderEndTag();
            if (AllowTransfer && TransferToID.Length > 0)
            {
                w.RenderBeginTag(HtmlTextWriterTag.Span);
                foreach (var b in new[] { Tuple.Create("$ToRight", Localization.ToRight), Tuple.Create("$ToLeft", Localization.ToLeft) })
                {
                    w.AddAttribute(HtmlTextWriterAttribute.Type, "submit");
                    w.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID + b.Item1);
                    w.AddAttribute(HtmlTextWriterAttribute.Value, b.Item2);
                    w.RenderBeginTag(HtmlTextWriterTag.Input);
                    w.RenderEndTag();
                }
                w.RenderEndTag();
            }
            w.RenderEndTag();
        }
    }
}
