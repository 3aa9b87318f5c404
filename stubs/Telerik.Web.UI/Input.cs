// Stand-in for Telerik.Web.UI (commercial, not served by any registry here): input controls.
// RadTextBox renders an <input>/<textarea> (InputMode SingleLine/MultiLine/Password; a password is never
// written back to the page nor kept in view state); PasswordStrengthSettings drives a small inline
// strength indicator (a count of the met rules: preferred length, lower, upper, digits, symbols, mapped
// onto the ';'-separated TextStrengthDescriptions). RadMaskedTextBox keeps Text = the typed characters
// without the mask's literals and TextWithLiterals = the characters merged into the mask (unfilled
// places show '_'). Mask characters understood here: '#','9','0' digit; 'L','l','?' letter; 'a','A'
// letter or digit; '&','C' any character; '\' makes the next character a literal; anything else is a
// literal. RadDatePicker renders <input type="date"> (yyyy-MM-dd). No client-side behaviour beyond that.
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Telerik.Web.UI
{
    public enum InputMode { SingleLine, MultiLine, Password }

    [ValidationProperty("Text"), ControlValueProperty("Text"), DefaultProperty("Text")]
    public abstract class RadInputControl : WebControl, IPostBackDataHandler, IEditableTextControl
    {
        bool _loaded;
        public virtual string Text { get => ViewState.G("Text", ""); set => ViewState["Text"] = value ?? ""; }
        public bool ReadOnly { get => ViewState.G("ReadOnly", false); set => ViewState["ReadOnly"] = value; }
        public int MaxLength { get => ViewState.G("MaxLength", 0); set => ViewState["MaxLength"] = value; }
        public bool AutoPostBack { get => ViewState.G("AutoPostBack", false); set => ViewState["AutoPostBack"] = value; }
        public string EmptyMessage { get => ViewState.G("EmptyMessage", ""); set => ViewState["EmptyMessage"] = value; }
        public event EventHandler TextChanged;

        protected virtual string DisplayValue => Text;
        protected virtual void SetPosted(string posted) => Text = posted;

        public virtual bool LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            if (_loaded) return false;
            _loaded = true;
            string posted = postCollection[postDataKey];
            if (posted == null || ReadOnly || !Enabled) return false;
            string old = Text;
            SetPosted(posted);
            return old != Text;
        }

        public virtual void RaisePostDataChangedEvent() => TextChanged?.Invoke(this, EventArgs.Empty);

        protected void AddInputAttributes(HtmlTextWriter w)
        {
            w.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            w.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID);
            if (ReadOnly) w.AddAttribute(HtmlTextWriterAttribute.ReadOnly, "readonly");
            if (!Enabled) w.AddAttribute(HtmlTextWriterAttribute.Disabled, "disabled");
            if (EmptyMessage.Length > 0) w.AddAttribute("placeholder", EmptyMessage);
            if (TabIndex != 0) w.AddAttribute(HtmlTextWriterAttribute.Tabindex, TabIndex.ToString());
            if (ToolTip.Length > 0) w.AddAttribute(HtmlTextWriterAttribute.Title, ToolTip);
            if (AutoPostBack) w.AddAttribute(HtmlTextWriterAttribute.Onchange, Util.PostBack(this, "") + ";");
            if (ControlStyleCreated) ControlStyle.AddAttributesToRender(w, this);
            foreach (string k in Attributes.Keys) w.AddAttribute(k, Attributes[k]);
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            if (Page != null && AutoPostBack) Page.ClientScript.GetPostBackEventReference(this, "");
        }

        protected override void Render(HtmlTextWriter w)
        {
            AddInputAttributes(w);
            w.AddAttribute(HtmlTextWriterAttribute.Type, "text");
            w.AddAttribute(HtmlTextWriterAttribute.Value, DisplayValue);
            if (MaxLength > 0) w.AddAttribute(HtmlTextWriterAttribute.Maxlength, MaxLength.ToString());
            w.RenderBeginTag(HtmlTextWriterTag.Input);
            w.RenderEndTag();
        }
    }

    public class RadTextBox : RadInputControl
    {
        string _password = "";
        PasswordStrengthSettings _pss;

        public InputMode TextMode { get => ViewState.G("TextMode", InputMode.SingleLine); set => ViewState["TextMode"] = value; }
        public int Rows { get => ViewState.G("Rows", 0); set => ViewState["Rows"] = value; }
        public int Columns { get => ViewState.G("Columns", 0); set => ViewState["Columns"] = value; }

        public override string Text
        {
            get => TextMode == InputMode.Password ? _password : base.Text;
            set { if (TextMode == InputMode.Password) _password = value ?? ""; else base.Text = value; }
        }

        [PersistenceMode(PersistenceMode.InnerProperty), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public PasswordStrengthSettings PasswordStrengthSettings => _pss ?? (_pss = new PasswordStrengthSettings(ViewState));

        protected override void Render(HtmlTextWriter w)
        {
            AddInputAttributes(w);
            if (TextMode == InputMode.MultiLine)
            {
                if (Rows > 0) w.AddAttribute(HtmlTextWriterAttribute.Rows, Rows.ToString());
                if (Columns > 0) w.AddAttribute(HtmlTextWriterAttribute.Cols, Columns.ToString());
                if (MaxLength > 0) w.AddAttribute(HtmlTextWriterAttribute.Maxlength, MaxLength.ToString());
                w.RenderBeginTag(HtmlTextWriterTag.Textarea);
                w.WriteEncodedText("\r\n" + Text);
                w.RenderEndTag();
                return;
            }
            bool pw = TextMode == InputMode.Password;
            w.AddAttribute(HtmlTextWriterAttribute.Type, pw ? "password" : "text");
            if (!pw) w.AddAttribute(HtmlTextWriterAttribute.Value, Text);
            if (MaxLength > 0) w.AddAttribute(HtmlTextWriterAttribute.Maxlength, MaxLength.ToString());
            var s = PasswordStrengthSettings;
            if (pw && s.ShowIndicator) w.AddAttribute("oninput", s.Script(ClientID + "_strength"));
            if (Columns > 0) w.AddAttribute(HtmlTextWriterAttribute.Size, Columns.ToString());
            w.RenderBeginTag(HtmlTextWriterTag.Input);
            w.RenderEndTag();
            if (pw && s.ShowIndicator)
            {
                w.AddAttribute(HtmlTextWriterAttribute.Id, ClientID + "_strength");
                w.AddAttribute(HtmlTextWriterAttribute.Class, "riStrengthBar");
                w.RenderBeginTag(HtmlTextWriterTag.Span);
                w.RenderEndTag();
            }
        }
    }

    /// <summary>Password strength rules; values live in the owning text box's view state.</summary>
    public class PasswordStrengthSettings
    {
        readonly StateBag _vs;
        internal PasswordStrengthSettings(StateBag vs) { _vs = vs; }
        int I(string k, int d) => _vs.G("pss" + k, d);
        public bool ShowIndicator { get => _vs.G("pssShow", false); set => _vs["pssShow"] = value; }
        public string TextStrengthDescriptions { get => _vs.G("pssText", "Very Weak;Weak;Medium;Strong;Very Strong"); set => _vs["pssText"] = value; }
        public int PreferredPasswordLength { get => I("Len", 10); set => _vs["pssLen"] = value; }
        public int MinimumLowerCaseCharacters { get => I("Lower", 2); set => _vs["pssLower"] = value; }
        public int MinimumUpperCaseCharacters { get => I("Upper", 2); set => _vs["pssUpper"] = value; }
        public int MinimumNumericCharacters { get => I("Num", 2); set => _vs["pssNum"] = value; }
        public int MinimumSymbolCharacters { get => I("Sym", 2); set => _vs["pssSym"] = value; }

        /// <summary>Index into the descriptions for a password (same rule as the client script).</summary>
        public string Describe(string password)
        {
            string p = password ?? "";
            int met = (p.Length >= PreferredPasswordLength ? 1 : 0)
                + (p.Count(char.IsLower) >= MinimumLowerCaseCharacters ? 1 : 0)
                + (p.Count(char.IsUpper) >= MinimumUpperCaseCharacters ? 1 : 0)
                + (p.Count(char.IsDigit) >= MinimumNumericCharacters ? 1 : 0)
                + (p.Count(c => !char.IsLetterOrDigit(c)) >= MinimumSymbolCharacters ? 1 : 0);
            string[] d = TextStrengthDescriptions.Split(';');
            return p.Length == 0 ? "" : d[(int)Math.Round(met * (d.Length - 1) / 5.0)];
        }

        internal string Script(string targetId)
        {
            return "var p=this.value,d='" + Util.Js(TextStrengthDescriptions) + "'.split(';'),c=function(r){return (p.match(r)||[]).length;};" +
                   "var m=(p.length>=" + PreferredPasswordLength + ")+(c(/[a-z]/g)>=" + MinimumLowerCaseCharacters + ")+(c(/[A-Z]/g)>=" + MinimumUpperCaseCharacters +
                   ")+(c(/[0-9]/g)>=" + MinimumNumericCharacters + ")+(c(/[^a-zA-Z0-9]/g)>=" + MinimumSymbolCharacters + ");" +
                   "document.getElementById('" + targetId + "').innerHTML=p.length?d[Math.round(m*(d.length-1)/5)]:'';";
        }
    }

    public class RadMaskedTextBox : RadInputControl
    {
        public string Mask { get => ViewState.G("Mask", ""); set => ViewState["Mask"] = value ?? ""; }
        public char PromptChar { get => ViewState.G("PromptChar", '_'); set => ViewState["PromptChar"] = value; }

        // (isLiteral, char) per mask position
        System.Collections.Generic.List<Tuple<bool, char>> Parse()
        {
            var list = new System.Collections.Generic.List<Tuple<bool, char>>();
            string m = Mask;
            for (int i = 0; i < m.Length; i++)
            {
                char c = m[i];
                if (c == '\\' && i + 1 < m.Length) list.Add(Tuple.Create(true, m[++i]));
                else list.Add(Tuple.Create("#90Ll?aA&C".IndexOf(c) < 0, c));
            }
            return list;
        }

        static bool Fits(char slot, char c)
        {
            switch (slot)
            {
                case '#': case '9': case '0': return char.IsDigit(c);
                case 'L': case 'l': case '?': return char.IsLetter(c);
                case 'a': case 'A': return char.IsLetterOrDigit(c);
                default: return !char.IsControl(c);
            }
        }

        /// <summary>Text without literals. Setting it accepts the value with or without the literals.</summary>
        public override string Text
        {
            get => base.Text;
            set
            {
                string v = value ?? "";
                var mask = Parse();
                if (mask.Count == 0) { base.Text = v; return; }
                var sb = new StringBuilder();
                int p = 0;
                foreach (var slot in mask)
                {
                    if (slot.Item1) { if (p < v.Length && v[p] == slot.Item2) p++; continue; }
                    while (p < v.Length && !Fits(slot.Item2, v[p])) p++;
                    if (p >= v.Length) break;
                    sb.Append(v[p++]);
                }
                base.Text = sb.ToString();
            }
        }

        public string TextWithLiterals
        {
            get
            {
                var mask = Parse();
                if (mask.Count == 0) return Text;
                var sb = new StringBuilder();
                int p = 0;
                string t = Text;
                foreach (var slot in mask)
                    sb.Append(slot.Item1 ? slot.Item2 : (p < t.Length ? t[p++] : PromptChar));
                return sb.ToString();
            }
        }

        protected override string DisplayValue => Text.Length > 0 ? TextWithLiterals : "";

        protected override void Render(HtmlTextWriter w)
        {
            if (Mask.Length > 0 && EmptyMessage.Length == 0)
                w.AddAttribute("placeholder", string.Concat(Parse().Select(s => s.Item1 ? s.Item2 : PromptChar)));
            base.Render(w);
        }
    }

    [ValidationProperty("ValidationDate")]
    public class RadDatePicker : WebControl, IPostBackDataHandler
    {
        bool _loaded;
        public DateTime? SelectedDate { get => ViewState["SelectedDate"] as DateTime?; set => ViewState["SelectedDate"] = value; }
        public DateTime MinDate { get => ViewState.G("MinDate", new DateTime(1980, 1, 1)); set => ViewState["MinDate"] = value; }
        public DateTime MaxDate { get => ViewState.G("MaxDate", new DateTime(2099, 12, 31)); set => ViewState["MaxDate"] = value; }
        public bool AutoPostBack { get => ViewState.G("AutoPostBack", false); set => ViewState["AutoPostBack"] = value; }
        /// <summary>yyyy-MM-dd or "" (what validators see).</summary>
        public string ValidationDate => SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
        public event EventHandler SelectedDateChanged;

        public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            if (_loaded) return false;
            _loaded = true;
            string s = postCollection[postDataKey];
            if (s == null || !Enabled) return false;
            DateTime? d = null;
            if (DateTime.TryParseExact(s.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime x) ||
                DateTime.TryParse(s.Trim(), out x)) d = x;
            if (d == SelectedDate) return false;
            SelectedDate = d;
            return true;
        }

        public void RaisePostDataChangedEvent() => SelectedDateChanged?.Invoke(this, EventArgs.Empty);

        protected override void Render(HtmlTextWriter w)
        {
            w.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            w.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID);
            w.AddAttribute(HtmlTextWriterAttribute.Type, "date");
            w.AddAttribute(HtmlTextWriterAttribute.Value, ValidationDate);
            w.AddAttribute("min", MinDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            w.AddAttribute("max", MaxDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            if (!Enabled) w.AddAttribute(HtmlTextWriterAttribute.Disabled, "disabled");
            if (AutoPostBack) w.AddAttribute(HtmlTextWriterAttribute.Onchange, Util.PostBack(this, "") + ";");
            if (ControlStyleCreated) ControlStyle.AddAttributesToRender(w, this);
            w.RenderBeginTag(HtmlTextWriterTag.Input);
            w.RenderEndTag();
        }
    }
}
