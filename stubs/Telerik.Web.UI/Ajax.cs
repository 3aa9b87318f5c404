// Stand-in for Telerik.Web.UI (commercial, not served by any registry here): the AJAX family and windows.
// There is no partial-page update: AjaxSettings are only kept (AddAjaxSetting records them), every request is
// a full postback. RadAjaxManager.AjaxRequest is raised by a postback to the manager with its argument; the
// manager renders a script so page scripts can call $find('<ClientID>').ajaxRequest(arg) or the global
// __radAjaxRequest(arg) (both -> __doPostBack(UniqueID, arg)). ResponseScripts are emitted as startup
// scripts. GetCurrent(page) returns the page's (or its master's) manager, creating one in the form if none.
// RadAjaxLoadingPanel renders nothing; RadAjaxPanel renders a <div>; RadCodeBlock is a plain container.
// RadWindow renders a hidden <div> (data-navigateurl, data-title) holding its content, or an <iframe> of
// NavigateUrl when VisibleOnPageLoad; opening windows from script is left to the page's own JavaScript.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Telerik.Web.UI
{
    public class AjaxRequestEventArgs : EventArgs
    {
        public AjaxRequestEventArgs(string argument) { Argument = argument; }
        public string Argument { get; }
    }

    public class AjaxUpdatedControl
    {
        public AjaxUpdatedControl() { }
        public AjaxUpdatedControl(string controlId, string loadingPanelId) { ControlID = controlId; LoadingPanelID = loadingPanelId; }
        public string ControlID { get; set; } = "";
        public string LoadingPanelID { get; set; } = "";
    }

    public class AjaxUpdatedControlsCollection : List<AjaxUpdatedControl> { }

    [ParseChildren(true), PersistChildren(false)]
    public class AjaxSetting
    {
        public AjaxSetting() { }
        public AjaxSetting(string ajaxControlId) { AjaxControlID = ajaxControlId; }
        public string AjaxControlID { get; set; } = "";
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public AjaxUpdatedControlsCollection UpdatedControls { get; } = new AjaxUpdatedControlsCollection();
    }

    /// <summary>Kept for reference only: updates are full postbacks here.</summary>
    public class AjaxSettingsCollection : List<AjaxSetting>
    {
        public void AddAjaxSetting(Control ajaxifiedControl, Control updatedControl) => AddAjaxSetting(ajaxifiedControl, updatedControl, null);

        public void AddAjaxSetting(Control ajaxifiedControl, Control updatedControl, RadAjaxLoadingPanel loadingPanel)
        {
            var s = Find(x => x.AjaxControlID == ajaxifiedControl.ID);
            if (s == null) Add(s = new AjaxSetting(ajaxifiedControl.ID));
            s.UpdatedControls.Add(new AjaxUpdatedControl(updatedControl.ID, loadingPanel?.ID ?? ""));
        }
    }

    [ParseChildren(true), PersistChildren(false)]
    public abstract class RadAjaxControl : WebControl, IPostBackEventHandler
    {
        public delegate void AjaxRequestDelegate(object sender, AjaxRequestEventArgs e);

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public AjaxSettingsCollection AjaxSettings { get; } = new AjaxSettingsCollection();
        public List<string> ResponseScripts { get; } = new List<string>();
        /// <summary>
        /// EnableAJAX and DefaultLoadingPanelID are stored but never read here. In Telerik, setting
        /// EnableAJAX to false turns the control's requests into ordinary postbacks, and
        /// DefaultLoadingPanelID names the loading panel shown during updates.
        /// </summary>
        public bool EnableAJAX { get; set; } = true;
        public string DefaultLoadingPanelID { get; set; } = "";
        public event AjaxRequestDelegate AjaxRequest;

        public void RaisePostBackEvent(string eventArgument) => AjaxRequest?.Invoke(this, new AjaxRequestEventArgs(eventArgument));

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            if (Page == null) return;
            Page.ClientScript.GetPostBackEventReference(this, "");
            int n = 0;
            foreach (string s in ResponseScripts)
                Page.ClientScript.RegisterStartupScript(typeof(RadAjaxControl), ClientID + "_rs" + n++, s, true);
        }

        protected void RenderScript(HtmlTextWriter w, bool global)
        {
            string post = "function(a){" + Util.PostBack(this, "x").Replace("'x'", "a") + ";}";
            w.Write("<script type=\"text/javascript\">(function(){var r=" + post + ",o={ajaxRequest:r,ajaxRequestWithTarget:function(t,a){__doPostBack(t,a);}};" +
                    (global ? "window.__radAjaxRequest=r;" : "") +
                    "var f=window.$find;window.$find=function(id){if(id=='" + ClientID + "')return o;return f?f.apply(this,arguments):null;};})();</script>");
        }
    }

    public class RadAjaxManager : RadAjaxControl
    {
        static readonly object Key = new object();

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            if (Page != null && !Page.Items.Contains(Key)) Page.Items[Key] = this;
        }

        public static RadAjaxManager GetCurrent(Page page)
        {
            if (page == null) return null;
            if (page.Items[Key] is RadAjaxManager m) return m;
            m = Find(page);
            if (m == null)
            {
                m = new RadAjaxManager { ID = "RadAjaxManager" };
                (page.Form ?? (Control)page).Controls.Add(m);
            }
            page.Items[Key] = m;
            return m;
        }

        static RadAjaxManager Find(Control c)
        {
            foreach (Control x in c.Controls)
            {
                if (x is RadAjaxManager m) return m;
                var f = Find(x);
                if (f != null) return f;
            }
            return null;
        }

        protected override void Render(HtmlTextWriter w) => RenderScript(w, true);
    }

    /// <summary>
    /// The proxy's AjaxSettings are only held, and nothing here reads them. Telerik's proxy hands
    /// its settings to the page's RadAjaxManager.
    /// </summary>
    [ParseChildren(true), PersistChildren(false)]
    public class RadAjaxManagerProxy : Control
    {
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public AjaxSettingsCollection AjaxSettings { get; } = new AjaxSettingsCollection();
    }

    [ParseChildren(false), PersistChildren(true)]
    public class RadAjaxPanel : RadAjaxControl
    {
        protected override HtmlTextWriterTag TagKey => HtmlTextWriterTag.Div;
        protected override void Render(HtmlTextWriter w) { base.Render(w); RenderScript(w, false); }
    }

    [ParseChildren(false), PersistChildren(true)]
    public class RadAjaxLoadingPanel : Panel
    {
        /// <summary>
        /// Skin and Transparency are ignored because the panel renders nothing. In Telerik they
        /// style the overlay shown over the controls being updated.
        /// </summary>
        public string Skin { get; set; } = "";
        public bool Transparency { get; set; }
        protected override void Render(HtmlTextWriter w) { }
    }

    /// <summary>A plain container (code blocks inside are fine: nothing adds controls to it).</summary>
    public class RadCodeBlock : Control { }

    [ParseChildren(true), PersistChildren(false)]
    public class RadWindow : WebControl
    {
        public string NavigateUrl { get => ViewState.G("NavigateUrl", ""); set => ViewState["NavigateUrl"] = value; }
        public string Title { get => ViewState.G("Title", ""); set => ViewState["Title"] = value; }
        /// <summary>
        /// Modal, ReloadOnShow, ShowContentDuringLoad, DestroyOnClose, Behaviors and OnClientClose
        /// are stored but never read here. In Telerik they put an overlay over the page, reload the
        /// window's page on each show, set its title-bar buttons and name a client handler run on
        /// close.
        /// </summary>
        public bool Modal { get; set; }
        public bool VisibleOnPageLoad { get => ViewState.G("VisibleOnPageLoad", false); set => ViewState["VisibleOnPageLoad"] = value; }
        public bool ReloadOnShow { get; set; }
        public bool ShowContentDuringLoad { get; set; }
        public bool DestroyOnClose { get; set; }
        public string Behaviors { get; set; } = "";
        public string OnClientClose { get; set; } = "";
        [PersistenceMode(PersistenceMode.InnerProperty), TemplateInstance(TemplateInstance.Single), Browsable(false)]
        public ITemplate ContentTemplate { get; set; }

        protected override void CreateChildControls() { ContentTemplate?.InstantiateIn(this); }

        protected override void Render(HtmlTextWriter w)
        {
            EnsureChildControls();
            w.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            w.AddAttribute(HtmlTextWriterAttribute.Class, ("RadWindow " + CssClass).Trim());
            w.AddAttribute("data-navigateurl", NavigateUrl.Length > 0 ? ResolveClientUrl(NavigateUrl) : "");
            w.AddAttribute("data-title", Title);
            if (!VisibleOnPageLoad) w.AddStyleAttribute(HtmlTextWriterStyle.Display, "none");
            if (!Width.IsEmpty) w.AddStyleAttribute(HtmlTextWriterStyle.Width, Width.ToString());
            if (!Height.IsEmpty) w.AddStyleAttribute(HtmlTextWriterStyle.Height, Height.ToString());
            w.RenderBeginTag(HtmlTextWriterTag.Div);
            if (VisibleOnPageLoad && NavigateUrl.Length > 0)
            {
                w.AddAttribute(HtmlTextWriterAttribute.Src, ResolveClientUrl(NavigateUrl));
                w.AddAttribute(HtmlTextWriterAttribute.Name, ClientID);
                w.AddStyleAttribute(HtmlTextWriterStyle.Width, "100%");
                w.AddStyleAttribute(HtmlTextWriterStyle.Height, "100%");
                w.RenderBeginTag(HtmlTextWriterTag.Iframe);
                w.RenderEndTag();
            }
            RenderChildren(w);
            w.RenderEndTag();
        }
    }

    public class RadWindowCollection : OwnedControlCollection<RadWindow>
    {
        internal RadWindowCollection(Control owner) : base(owner) { }
    }

    [ParseChildren(true), PersistChildren(false)]
    public class RadWindowManager : WebControl
    {
        RadWindowCollection _windows;
        [PersistenceMode(PersistenceMode.InnerProperty), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public RadWindowCollection Windows => _windows ?? (_windows = new RadWindowCollection(this));
        /// <summary>
        /// Modal and Behaviors are never read here and are not passed on to Windows. In Telerik
        /// they act as defaults for the manager's windows.
        /// </summary>
        public bool Modal { get; set; }
        public string Behaviors { get; set; } = "";
        protected override void Render(HtmlTextWriter w) => RenderChildren(w);
    }
}
