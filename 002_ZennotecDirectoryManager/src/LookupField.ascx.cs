/*
 * Implements a directory user lookup. In edit mode, typing in the combo box fires
 * InputComboBox_ItemsRequested, which adds a displayName prefix clause to InitialFilter, queries
 * through ADUserList using the session domain and MaxResults, and binds the results by
 * distinguishedName. In read-only mode only inputLabel is shown. The lookup settings live in
 * ViewState because items requests arrive on later requests. MaxResults and UseGlobalCatalog must
 * be set before any lookup, since both are unboxed.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Telerik.Web.UI;
using System.DirectoryServices.AccountManagement;
using Zennotec.Common;

namespace Zennotec.DirectoryManager
{
	public partial class LookupField : System.Web.UI.UserControl
	{
		#region Fields
		/// <summary>
		/// Passed to ADUserList on each lookup.
		/// </summary>
		private readonly Zennotec.Common.Utility.Application _application = Zennotec.Common.Utility.Application.DirectoryManager;
		/// <summary>
		/// Read by HorizontalForm, so DoubleWide must be set first.
		/// </summary>
		private bool _doubleWide = false;
		#endregion

		public event System.EventHandler EventHandler;

		#region Properties
		public string ValidationGroup
		{
			set
			{
				this.reqValidator.ValidationGroup = value;
			}
		}

		public bool DoubleWide
		{
			set
			{
				if (value)
				{
					_doubleWide = true;
					this.controlPanel.CssClass = "col-sm-12 form-group";
				}
			}
		}

		public bool HorizontalForm
		{
			set
			{
				if (value)
				{
					this.formPanel.CssClass += " row";
					this.labelPanel.CssClass = "col-sm-4";
					this.inputPanel.CssClass = "col-sm-8";
					this.examplePanel.CssClass += " col-sm-12";

					if (_doubleWide)
					{
						this.labelPanel.CssClass = "col-sm-2";
						this.inputPanel.CssClass = "col-sm-10";
					}
				}
			}
		}

		public string Label
		{
			get
			{
				return this.lblLabel.InnerText;
			}

			set
			{
				this.lblLabel.InnerText = value;
			}
		}

		public bool Required
		{
			set
			{
				this.lblAsterisk.Visible = value;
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

		/// <summary>
		/// Only shows the input for its mode; it does not hide the other one.
		/// </summary>
		public bool Editable
		{
			set
			{
				if (value)  // Edit, Add or Search
				{
					this.inputComboBox.Visible = true;
				}
				else  // Read-Only mode
				{
					this.inputLabel.Visible = true;
					this.reqValidator.Enabled = false;
					this.reqValidator.Visible = false;
				}
			}
		}

		/// <summary>
		/// The getter reads the combo box even in read-only mode. The setter writes both controls,
		/// so the text shows in either mode.
		/// </summary>
		public string Text
		{
			get
			{
				return this.inputComboBox.Text.Trim();
			}
			set
			{
				this.inputComboBox.Text = value;
				this.inputLabel.Text = value;
			}
		}
		
		/// <summary>
		/// Holds the selected user's distinguishedName, because that column is bound as the item
		/// value.
		/// </summary>
		public string Value
		{
			get
			{
				return this.inputComboBox.SelectedValue;
			}
			set
			{
				this.inputComboBox.SelectedValue = value;
			}
		}
		
		public int MaxResults
		{
			set
			{
				this.ViewState["maxResults"] = value;
			}
		}

		public bool UseGlobalCatalog
		{
			get
			{
				return (bool)this.ViewState["useGlobalCatalog"];
			}
			set
			{
				this.ViewState["useGlobalCatalog"] = value;
			}
		}
		
		public string InitialFilter
		{
			set
			{
				this.ViewState["initialFilter"] = value;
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
			get
			{
				return (bool)this.ViewState["setAssistantPhone"];
			}
			set
			{
				this.ViewState["setAssistantPhone"] = value;
			}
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
		#endregion

		#region Methods
		protected void InputComboBox_SelectedIndexChanged(object sender, Telerik.Web.UI.RadComboBoxSelectedIndexChangedEventArgs e)
		{
			EventHandler?.Invoke(sender, e);
		}

		protected void InputComboBox_ItemsRequested(object o, RadComboBoxItemsRequestedEventArgs e)
		{
			// Empty text and a bare "*" skip the query and leave the list unbound.
			if (e.Text.Length > 0 && e.Text != "*")
			{
				string filter = (string)this.ViewState["initialFilter"];
				// Typed text is escaped so it cannot change the filter's structure, and only the
				// trailing "*" acts as a wildcard. For example, "O(B" gives "(displayName=O\28B*)"
				// after the initial filter. A null initial filter adds nothing.
				filter += "(displayName=" + EscapeLdapFilterValue(e.Text) + "*)";

				// Session["domainName"] must be set before this runs.
				ADUserList userList = new ADUserList(_application, (string)Session["domainName"], (int)this.ViewState["maxResults"]);

				this.inputComboBox.DataSource = userList.GetLookupFieldDataSource(filter, (bool)this.ViewState["useGlobalCatalog"]);
				this.inputComboBox.DataValueField = "distinguishedName";
				this.inputComboBox.DataBind();	
			}			
		}

		/// <summary>
		/// Each of backslash, asterisk, both parentheses and NUL becomes a backslash plus two hex
		/// digits; other characters pass through. Every input character is handled exactly once, so
		/// nothing is escaped twice. For example, "a*b" gives "a\2ab". Empty input returns empty.
		/// </summary>
		private static string EscapeLdapFilterValue(string value)
		{
			StringBuilder escaped = new StringBuilder();

			foreach (char c in value)
			{
				switch (c)
				{
					case '\\':
						escaped.Append("\\5c");
						break;
					case '*':
						escaped.Append("\\2a");
						break;
					case '(':
						escaped.Append("\\28");
						break;
					case ')':
						escaped.Append("\\29");
						break;
					case '\0':
						escaped.Append("\\00");
						break;
					default:
						escaped.Append(c);
						break;
				}
			}

			return escaped.ToString();
		}
		#endregion
	}
}
