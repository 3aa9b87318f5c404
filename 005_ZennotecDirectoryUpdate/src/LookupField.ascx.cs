/*
 * Renders a labelled people-lookup field. As the user types, its combo box queries the directory
 * for display names that start with the typed text, and it binds the matches with their
 * distinguished names as item values. Layout, validation and editability are set on the child
 * controls through property setters. The lookup settings live in ViewState so the item-request
 * callback can read them on a later request, and selection changes are passed on to subscribers of
 * the EventHandler event.
 */
using Zennotec.Common;
using System;
using System.Web;
using System.Web.UI;

namespace Zennotec.DirectoryUpdate
{
    public partial class LookupField : UserControl
    {
        public event EventHandler EventHandler;
        /// <summary>
        /// Read by the HorizontalForm setter, so DoubleWide must be assigned first for the 2 and 10
        /// column split to apply instead of 4 and 8.
        /// </summary>
        bool _doubleWide = false;

        public string DomainName
        {
            set
            {
                ViewState["domainName"] = value;
            }
        }

        public bool DoubleWide
        {
            set
            {
                if (value)
                {
                    this._doubleWide = true;
                    controlPanel.CssClass = "col-sm-12 form-group";
                }
            }
        }

        public bool HorizontalForm
        {
            set
            {
                if (value)
                {
                    this.formPanel.CssClass = this.formPanel.CssClass + " row";
                    this.labelPanel.CssClass = "col-sm-4";
                    this.inputPanel.CssClass = "col-sm-8";
                    this.examplePanel.CssClass = this.examplePanel.CssClass + " col-sm-12";

                    if (this._doubleWide)
                    {
                        this.labelPanel.CssClass = "col-sm-2";
                        this.inputPanel.CssClass = "col-sm-10";
                    }
                }
            }
        }

        public string Label
        {
            get { return this.lblLabel.InnerText; }
            set { this.lblLabel.InnerText = value; }
        }

        public bool Required
        {
            set
            {
                this.lblAsterisk.Visible = value;
                // Setting Required after Editable(false) turns on again the validator that the
                // read-only branch switches off.
                this.reqValidator.Enabled = value;
                this.reqValidator.Visible = value;
            }
        }

        public string ReqErrorMessage
        {
            set
            {
                this.reqValidator.ErrorMessage = value;
            }
        }

        public bool Editable
        {
            set
            {
                if (value)
                {
                    this.inputComboBox.Visible = true;
                }
                else
                {
                    // Read-only mode shows the plain label and turns off required validation,
                    // because there is no input to check.
                    this.inputLabel.Visible = true;
                    this.reqValidator.Enabled = false;
                    this.reqValidator.Visible = false;
                }
            }
        }

        public string Text
        {
            get 
            {
                // While editable, returns the trimmed combo text. Otherwise it decodes the label,
                // which the setter stores HTML-encoded, so a value like "A & B" comes back
                // unchanged.
                if (this.inputComboBox.Visible)
                {
                    return this.inputComboBox.Text.Trim(); 
                }
                else
                {
                    return HttpUtility.HtmlDecode(this.inputLabel.Text);
                }
            }
            set
            {
                this.inputComboBox.Text = value;
                this.inputLabel.Text = HttpUtility.HtmlEncode(value);
            }
        }

        public string Value
        {
            get { return this.inputComboBox.SelectedValue; }
            set { this.inputComboBox.SelectedValue = value; }
        }

        public int MaxResults
        {
            set
            {
                ViewState["maxResults"] = value;
            }
        }

        public bool UseGlobalCatalog
        {
            // The cast needs the value to have been assigned earlier, because a missing ViewState
            // entry cannot be unboxed to bool.
            get { return (bool)ViewState["useGlobalCatalog"]; }
            set { ViewState["useGlobalCatalog"] = value; }
        }

        public string InitialFilter
        {
            set
            {
                ViewState["initialFilter"] = value;
            }
        }

        public bool AutoPostBack
        {
            set
            {
                this.inputComboBox.AutoPostBack = value;
            }
        }

        public bool SetAssistantPhone
        {
            get { return (bool)ViewState["setAssistantPhone"]; }
            set { ViewState["setAssistantPhone"] = value; }
        }

        public string Example
        {
            set
            {
                if (value.Length > 0)
                {
                    this.lblExample.Text = value;
                    this.examplePanel.Visible = true;
                }
            }
        }

        //  INPUT COMBO BOX
        protected void InputComboBox_SelectedIndexChanged(object sender, Telerik.Web.UI.RadComboBoxSelectedIndexChangedEventArgs e)
        {
            // Passes the combo box as sender, with the Telerik event arguments, on to any
            // subscribers.
            if (EventHandler != null)
            {
                EventHandler(sender, e);
            }
        }

        protected void InputComboBox_ItemsRequested(object o, Telerik.Web.UI.RadComboBoxItemsRequestedEventArgs e)
        {
            // Empty text and a lone "*" run no query and leave the item list unbound.
            if (e.Text.Length > 0 && e.Text != "*")
            {
                // The initial filter is put in front as it is. If none was set, the concatenation
                // starts from null and yields just the display-name clause.
                string filter = (string)ViewState["initialFilter"];
                // For typed text "Smi(th" this appends "(displayName=Smi\28th*)", a prefix match
                // on the escaped input.
                filter += "(displayName=" + EscapeLdapFilterValue(e.Text) + "*)";
                // Domain name and maximum result count must already be in ViewState, and the int
                // cast fails if MaxResults was never set.
                ADUserList adUserList = new ADUserList(Utility.Application.DirectoryUpdate, (string)ViewState["domainName"], (int)ViewState["maxResults"]);
                this.inputComboBox.DataSource = adUserList.GetLookupFieldDataSource(filter, (bool)ViewState["useGlobalCatalog"]);
                this.inputComboBox.DataValueField = "distinguishedName";
                this.inputComboBox.DataBind();
            }
        }

        /// <summary>
        /// Applies the LDAP filter escapes for backslash, asterisk, parentheses and NUL. The
        /// backslash is replaced first so the backslashes added by later replacements are not
        /// escaped again; for example, "a*b" becomes "a\2ab".
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }
    }
}
