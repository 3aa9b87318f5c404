/*
 * Renders one form field whose input kind is chosen at run time: a text box, masked text box,
 * combo box, check box, date picker, or a read-only label. The Type setter picks the kind, shows
 * that input and records the kind in ViewState["type"], so later requests know which input the
 * Value getter and setter should use. The Value setter also keeps the raw string for SubsetValue,
 * and uses DefaultValue when the value is blank. Editable must be set before Type, DoubleWide
 * before HorizontalForm, and DataSource before Value for combo types. Combo selection changes are
 * passed on through EventHandler.
 */
using System;
using System.Data;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Telerik.Web.UI;
using Zennotec.Common;

namespace Zennotec.DirectoryManager
{
	public partial class CommonField : System.Web.UI.UserControl
	{
		/// <summary>
		/// Set only by DoubleWide. HorizontalForm reads it to choose 2/10 label/input columns
		/// instead of 4/8, so DoubleWide has to be set first.
		/// </summary>
		private bool _doubleWide = false;

		/// <summary>
		/// Raised with the combo box's own sender and arguments when its selection changes; with no
		/// subscriber the invoke is skipped.
		/// </summary>
		public event System.EventHandler EventHandler;

		#region Properties
		public bool OverWriteCssClass
		{
			set
			{
				// Only true has an effect; false leaves whatever class the panel already has.
				if (value)
					this.controlPanel.CssClass = "col-sm-12";
			}
		}

		public bool DoubleWide
		{
			set
			{
				if (value)
				{
					_doubleWide = true;
					this.controlPanel.CssClass = "col-sm-12";
				}
			}
		}

		/// <summary>
		/// For example, 6 gives "col-sm-6 form-group". It replaces the whole class, so whichever of
		/// OverWriteCssClass, DoubleWide or ColumnWidth is set last wins.
		/// </summary>
		public int ColumnWidth
		{
			set
			{
				this.controlPanel.CssClass = "col-sm-" + value.ToString() + " form-group";
			}
		}

		public bool HorizontalForm
		{
			set
			{
				if (value)
				{
					// Appends rather than assigns, so classes from the markup stay on formPanel
					// and examplePanel.
					this.formPanel.CssClass += " row";
					this.labelColumn.CssClass = "col-sm-4";
					this.inputColumn.CssClass = "col-sm-8";
					this.examplePanel.CssClass += " col-sm-12";

					if (_doubleWide)
					{
						this.labelColumn.CssClass = "col-sm-2";
						this.inputColumn.CssClass = "col-sm-10";
					}
				}
			}
		}

		/// <summary>
		/// Both validators join the same group, so they fire on the same submit.
		/// </summary>
		public string ValidationGroup
		{
			set
			{
				this.reqValidator.ValidationGroup = value;
				this.regexValidator.ValidationGroup = value;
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

		/// <summary>
		/// Applies to both text inputs whatever Type is chosen.
		/// </summary>
		public int MaxLength
		{
			set
			{
				this.inputTextBox.MaxLength = value;
				this.inputMaskedTextBox.MaxLength = value;
			}
		}

		/// <summary>
		/// Type's CheckBox and read-only branches turn the required validator off again, so the
		/// order of these two setters decides the outcome.
		/// </summary>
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
		/// Defaults to false, which sends Type down its read-only branch. Set it before Type.
		/// </summary>
		public bool Editable { get; set; }

		/// <summary>
		/// Only the chosen input is made visible; the others keep their markup visibility. For
		/// TextBox, ControlToValidate is not reassigned, so the markup's target stays in force.
		/// </summary>
		public Zennotec.Common.Field.Type Type
		{
			set
			{
				if (this.Editable)
				{
					this.ViewState["type"] = value;

					switch (value)
					{
						case Zennotec.Common.Field.Type.TextBox:
							this.inputTextBox.Visible = true;
							break;
						case Zennotec.Common.Field.Type.Choice:
							this.inputComboBox.Visible = true;
							this.reqValidator.ControlToValidate = this.inputComboBox.ID;
							this.inputComboBox.AllowCustomText = false;
							break;
						case Zennotec.Common.Field.Type.WriteInChoice:
							this.inputComboBox.Visible = true;
							this.reqValidator.ControlToValidate = this.inputComboBox.ID;
							this.inputComboBox.AllowCustomText = true;
							break;
						case Zennotec.Common.Field.Type.MaskedTextBox:
							this.inputMaskedTextBox.Visible = true;
							this.reqValidator.ControlToValidate = this.inputMaskedTextBox.ID;
							break;
						case Zennotec.Common.Field.Type.CheckBox:
							this.inputCheckBox.Visible = true;
							this.reqValidator.Enabled = false;
							this.reqValidator.Visible = false;
							this.lblAsterisk.Visible = false;
							break;
						case Zennotec.Common.Field.Type.DatePicker:
							this.inputDatePicker.Visible = true;
							this.reqValidator.ControlToValidate = this.inputDatePicker.ID;
							break;
					}
				}
				else  // Read-Only mode
				{
					this.inputLabel.Visible = true;
					this.reqValidator.Enabled = false;
					this.reqValidator.Visible = false;

					// Read-only output depends on the control ID. "country" keeps Choice, so the
					// Value setter selects the matching item and copies its text into inputLabel.
					// "directreports" shows a locked five-row multi-line text box. Every other ID
					// becomes a plain Label.
					switch (this.ID)
					{
						case "country":
							this.ViewState["type"] = Zennotec.Common.Field.Type.Choice;
							break;
						case "directreports":
							this.ViewState["type"] = Zennotec.Common.Field.Type.TextBox;
							this.inputLabel.Visible = false;
							this.inputTextBox.Visible = true;
							this.inputTextBox.TextMode = InputMode.MultiLine;
							this.inputTextBox.Rows = 5;
							this.inputTextBox.ReadOnly = true;
							break;
						default:
							this.ViewState["type"] = Zennotec.Common.Field.Type.Label;
							break;
					}
				}
			}
		}

		/// <summary>
		/// Only true has an effect; false does not switch a text box back to single line.
		/// </summary>
		public bool MultiLine
		{
			set
			{
				if (value)
				{
					this.inputTextBox.TextMode = InputMode.MultiLine;
					this.inputTextBox.Rows = 4;
				}
			}
		}

		/// <summary>
		/// The table must have "text" and "value" columns. Binding happens at once, so
		/// InputComboBox_ItemDataBound runs here for each row.
		/// </summary>
		public DataTable DataSource
		{
			set
			{
				this.inputComboBox.DataSource = value;
				this.inputComboBox.DataTextField = "text";
				this.inputComboBox.DataValueField = "value";
				this.inputComboBox.DataBind();
			}
		}

		public string Example
		{
			set
			{
				// An empty string leaves the example panel hidden. A null value throws on Length.
				if (value.Length > 0)
				{
					this.lblExample.Text = value;
					this.examplePanel.Visible = true;
				}
			}
		}

		public string RegexValidation
		{
			set
			{
				// An empty expression switches the validator fully off, so the field accepts any
				// text.
				if (value.Length > 0)
				{
					this.regexValidator.Enabled = true;
					this.regexValidator.SetFocusOnError = true;
					this.regexValidator.Visible = true;
					this.regexValidator.ValidationExpression = value;
				}
				else
				{
					this.regexValidator.Enabled = false;
					this.regexValidator.SetFocusOnError = false;
					this.regexValidator.Visible = false;
					this.regexValidator.ValidationExpression = "";
				}
			}
		}

		public string RegexErrorMessage
		{
			set
			{
				this.regexValidator.ErrorMessage = value;
			}
		}

		public string Mask
		{
			set
			{
				this.inputMaskedTextBox.Mask = value;
			}
		}

		public int SelectedIndex
		{
			get
			{
				return this.inputComboBox.SelectedIndex;
			}
			set
			{
				this.inputComboBox.SelectedIndex = value;
			}
		}

		/// <summary>
		/// Kept in ViewState so it survives postbacks. It is used only when Value is set to blank
		/// or whitespace.
		/// </summary>
		public string DefaultValue
		{
			set
			{
				this.ViewState["defaultValue"] = value;
			}
		}

		/// <summary>
		/// Type must have been set on this or an earlier request, because ViewState["type"] is
		/// unboxed to the enum. The result is a string for text and combo kinds, a bool for
		/// CheckBox, and a DateTime or empty string for DatePicker.
		/// </summary>
		public object Value
		{
			get
			{
				object fieldValue = null;

				switch ((Zennotec.Common.Field.Type)this.ViewState["type"])
				{
					case Zennotec.Common.Field.Type.TextBox:
						// Trim, then drop every CR and turn each LF into CRLF. For example,
						// "a\r\nb" becomes "a\nb" and then "a\r\nb"; a lone "\n" also becomes
						// "\r\n".
						fieldValue = this.inputTextBox.Text.Trim().Replace("\r", "").Replace("\n", "\r\n");
						break;
					case Zennotec.Common.Field.Type.Label:
						// Undoes the "<br />" conversion and the encoding made by the setter so that
						// read-only values round-trip.
						fieldValue = HttpUtility.HtmlDecode(this.inputLabel.Text.Replace("<br />", "\r\n"));
						break;
					case Zennotec.Common.Field.Type.Choice:
					case Zennotec.Common.Field.Type.WriteInChoice:
						// A matching list item gives its value. Write-in text that matches no item
						// comes back as the typed text.
						if (this.inputComboBox.SelectedItem != null)
							fieldValue = this.inputComboBox.SelectedItem.Value;
						else
							fieldValue = this.inputComboBox.Text.Trim();
						break;
					case Zennotec.Common.Field.Type.MaskedTextBox:
						// TextWithLiterals adds the mask's fixed characters to what the user
						// typed.
						if (this.inputMaskedTextBox.Text.Trim().Length > 0)
							fieldValue = this.inputMaskedTextBox.TextWithLiterals.Trim();
						else  // User not finished entering masked field
							fieldValue = this.inputMaskedTextBox.Text.Trim();
						break;
					case Zennotec.Common.Field.Type.CheckBox:
						fieldValue = this.inputCheckBox.Checked;
						break;
					case Zennotec.Common.Field.Type.DatePicker:
						if (this.inputDatePicker.SelectedDate != null)
							fieldValue = (DateTime)this.inputDatePicker.SelectedDate;
						else  // User not finished entering date
							fieldValue = string.Empty;
						break;
				}

				return fieldValue;
			}
			set
			{
				// Throws on null. The raw value is stored before the default is applied, so
				// SubsetValue returns what the caller passed, even when it was blank. A blank value
				// with no default set becomes empty.
				string fieldValue = value.ToString();

				this.ViewState["value"] = fieldValue;

				if (fieldValue.Trim().Length == 0)
					fieldValue = (string)this.ViewState["defaultValue"] ?? "";

				switch ((Zennotec.Common.Field.Type)this.ViewState["type"])
				{
					case Zennotec.Common.Field.Type.TextBox:
						this.inputTextBox.Text = fieldValue;
						break;
					case Zennotec.Common.Field.Type.Label:
						// Encoding before inserting "<br />" keeps the line breaks as the only
						// markup. For example, "a<b\r\nc" becomes "a&lt;b<br />c".
						this.inputLabel.Text = HttpUtility.HtmlEncode(fieldValue).Replace("\r", "").Replace("\n", "<br />");
						break;
					case Zennotec.Common.Field.Type.Choice:
						// The first item whose value matches is selected and its text shown in the
						// label. If nothing matches, the text is cleared and the selection stays
						// as it was.
						this.inputComboBox.Text = "";
						for (int index = 0; index < this.inputComboBox.Items.Count; index++)
						{
							if (Utility.IsEqual(this.inputComboBox.Items[index].Value, fieldValue))
							{
								this.inputComboBox.SelectedIndex = index;
								this.inputLabel.Text = this.inputComboBox.SelectedItem.Text;
								break;
							}
						}
						break;
					case Zennotec.Common.Field.Type.WriteInChoice:
						// Text is set as well as SelectedValue, so a write-in value that matches
						// no item still shows.
						this.inputComboBox.Text = fieldValue;
						this.inputComboBox.SelectedValue = fieldValue;
						break;
					case Zennotec.Common.Field.Type.MaskedTextBox:
						this.inputMaskedTextBox.Text = fieldValue;
						break;
					case Zennotec.Common.Field.Type.CheckBox:
						// bool.ToString gives "True", so setting Value to true and reading it back
						// checks the box. Any other string unchecks it.
						if (Utility.IsEqual(fieldValue, Boolean.TrueString))
							this.inputCheckBox.Checked = true;
						else
							this.inputCheckBox.Checked = false;
						break;
					case Zennotec.Common.Field.Type.DatePicker:
						// A blank value leaves the picker as it is. Text that cannot be parsed
						// makes DateTime.Parse throw.
						if (fieldValue.Length > 0)
							this.inputDatePicker.SelectedDate = DateTime.Parse(fieldValue);
						break;
				}
			}
		}

		public string CountryName
		{
			get
			{
				return this.inputComboBox.SelectedItem.Text;
			}
		}

		/// <summary>
		/// Filled in by InputComboBox_ItemDataBound; stays unset when the bound table had no
		/// countryCode column.
		/// </summary>
		public string CountryCode
		{
			get
			{
				return this.inputComboBox.SelectedItem.Attributes["countryCode"];
			}
		}

		public bool SetPhoneValidation
		{
			get
			{
				// The value is unboxed from ViewState, so it must be set before it is read.
				return (bool)this.ViewState["setPhoneValidation"];
			}
			set
			{
				this.ViewState["setPhoneValidation"] = value;
			}
		}

		/* Setting this value to true will post the page back when the user selects a different value
		 * in the drop down control.
		 * **/
		public bool AutoPostBack
		{
			set
			{
				this.inputComboBox.AutoPostBack = value;
			}
		}

		public string SubsetValue
		{
			get
			{
				// The raw string from the last Value set, before any default was applied; null if
				// Value was never set.
				return (string)this.ViewState["value"];
			}
		}
		#endregion

		#region Methods
		protected void InputComboBox_SelectedIndexChanged(object o, Telerik.Web.UI.RadComboBoxSelectedIndexChangedEventArgs e)
		{
			this.EventHandler?.Invoke(o, e);
		}

		protected void InputComboBox_ItemDataBound(object o, RadComboBoxItemEventArgs e)
		{
			// DataItem is a DataRowView because DataSource binds a DataTable.
			DataRowView dataRow = (DataRowView)e.Item.DataItem;

			if (dataRow.Row.Table.Columns.Contains("countryCode"))
			{
				// Copies the code onto the item so CountryCode can read it after the selection
				// changes.
				e.Item.Attributes["countryCode"] = dataRow["countryCode"].ToString();
			}
		}
		#endregion
	}
}
