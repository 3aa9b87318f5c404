/*
 * A reusable form field that shows one value through the input suited to its field type: a text
 * box, a combo box, a masked text box, a check box, or a read-only label. The Type setter picks
 * the visible input and records the type in view state. Value reads and writes through the same
 * type switch, so Editable must be set before Type, and Type before Value. DataSource and
 * DefaultValue must also come before Value, because the setter searches the combo items and falls
 * back to the default. The other setters adjust layout classes, validators and the example text,
 * and combo selection changes are passed on through the public EventHandler event.
 */
using System;
using System.Data;
using System.Web;

using Zennotec.Common;
using Telerik.Web.UI;
using Field = Zennotec.Common.Field;
using Utility = Zennotec.Common.Utility;

namespace Zennotec.DirectoryUpdate
{
    public partial class CommonField : System.Web.UI.UserControl
    {
        /// <summary>
        /// Kept only so HorizontalForm can choose the wider 2/10 label and input split, so
        /// DoubleWide must be set before HorizontalForm for that split to apply.
        /// </summary>
        private bool _doubleWide = false;

        #region Properties

        /// <summary>
        /// Only true has an effect; false leaves the panel's current class in place.
        /// </summary>
        public bool OverWriteCssClass
        {
            set
            {
                if (value) controlPanel.CssClass = "col-sm-12";
            }
        }

        /// <summary>
        /// Setting false does nothing and cannot undo an earlier true.
        /// </summary>
        public bool DoubleWide
        {
            set
            {
                if (value)
                {
                    _doubleWide = true;
                    controlPanel.CssClass = "col-sm-12";
                }
            }
        }

        /// <summary>
        /// Appends "row" and "col-sm-12" to the existing panel classes rather than replacing them,
        /// so setting true twice appends them twice. For example, the label and input get col-sm-4
        /// and col-sm-8, or col-sm-2 and col-sm-10 when DoubleWide was set first.
        /// </summary>
        public bool HorizontalForm
        {
            set
            {
                if (value)
                {
                    formPanel.CssClass += " row";
                    labelColumn.CssClass = "col-sm-4";
                    inputColumn.CssClass = "col-sm-8";
                    examplePanel.CssClass += " col-sm-12";

                    if (_doubleWide)
                    {
                        labelColumn.CssClass = "col-sm-2";
                        inputColumn.CssClass = "col-sm-10";
                    }
                }
            }
        }

        public string Label { get { return lblLabel.InnerText; } set { lblLabel.InnerText = value; } }

        /// <summary>
        /// Applied to both text inputs, so the limit holds whichever one Type later shows.
        /// </summary>
        public int MaxLength
        {
            set
            {
                inputTextBox.MaxLength = value;
                inputMaskedTextBox.MaxLength = value;
            }
        }

        /// <summary>
        /// Shows the asterisk and switches the required validator together. For check boxes and
        /// read-only fields, Type turns these off again, so whichever of the two setters runs last
        /// decides the final state.
        /// </summary>
        public bool Required
        {
            set
            {
                lblAsterisk.Visible = value;
                reqValidator.Enabled = value;
                reqValidator.Visible = value;
            }
        }

        public string ReqErrorMessage
        {
            set { reqValidator.ErrorMessage = value; }
        }

        /// <summary>
        /// Read by the Type setter, so it must be set before Type. The default false gives the
        /// read-only layout.
        /// </summary>
        public bool Editable { get; set; }

        public Field.Type Type
        {
            set
            {
                if (Editable)
                {
                    ViewState["type"] = value;

                    switch (value)
                    {
                        // The text box leaves the validator's ControlToValidate unchanged, while
                        // the other editable types point it at their own input.
                        case Field.Type.TEXT_BOX:
                            inputTextBox.Visible = true;
                            break;

                        case Field.Type.COMBO_BOX:
                            inputComboBox.Visible = true;
                            reqValidator.ControlToValidate = inputComboBox.ID;
                            // COMBO_BOX accepts only list items. COMBO_BOX_EX allows free text,
                            // which Value then reads from the combo's Text when no item is
                            // selected.
                            inputComboBox.AllowCustomText = false;
                            break;

                        case Field.Type.COMBO_BOX_EX:
                            inputComboBox.Visible = true;
                            reqValidator.ControlToValidate = inputComboBox.ID;
                            inputComboBox.AllowCustomText = true;
                            break;

                        case Field.Type.MASKED_TEXT_BOX:
                            inputMaskedTextBox.Visible = true;
                            reqValidator.ControlToValidate = inputMaskedTextBox.ID;
                            break;

                        // A check box always has a value, so the required marks and validation are
                        // removed whatever Required was set to.
                        case Field.Type.CHECK_BOX:
                            inputCheckBox.Visible = true;
                            reqValidator.Enabled = false;
                            reqValidator.Visible = false;
                            lblAsterisk.Visible = false;
                            break;
                    }
                }
                else
                {
                    // Read-only mode shows the label and disables required validation. The
                    // control's ID then decides which type Value will use to read and write.
                    inputLabel.Visible = true;

                    reqValidator.Enabled = false;
                    reqValidator.Visible = false;

                    switch (this.ID)
                    {
                        // "country" is stored as COMBO_BOX although only the label shows, so the
                        // Value setter still matches the stored value against the combo items and
                        // copies the matching item's text into the label.
                        case "country":
                            ViewState["type"] = Field.Type.COMBO_BOX;
                            break;

                        // "directreports" is shown as a read-only multi-line text box of 5 rows
                        // instead of a label, and is stored as TEXT_BOX so Value reads it back
                        // from the box.
                        case "directreports":
                            ViewState["type"] = Field.Type.TEXT_BOX;

                            inputLabel.Visible = false;
                            inputTextBox.Visible = true;
                            inputTextBox.TextMode = InputMode.MultiLine;
                            inputTextBox.Rows = 5;
                            inputTextBox.ReadOnly = true;
                            break;

                        default:
                            ViewState["type"] = Field.Type.LABEL;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Only turns multi-line on. If both this and the read-only directreports branch of Type
        /// apply, whichever runs last decides the row count, 4 or 5.
        /// </summary>
        public bool MultiLine
        {
            set
            {
                if (value)
                {
                    inputTextBox.TextMode = InputMode.MultiLine;
                    inputTextBox.Rows = 4;
                }
            }
        }

        /// <summary>
        /// The table must have "text" and "value" columns. DataBind raises
        /// InputComboBox_ItemDataBound for each row, which copies an optional countryCode column
        /// onto the item.
        /// </summary>
        public DataTable DataSource
        {
            set
            {
                inputComboBox.DataSource = value;
                inputComboBox.DataTextField = "text";
                inputComboBox.DataValueField = "value";

                inputComboBox.DataBind();
            }
        }

        public string Example
        {
            set
            {
                // An empty string leaves the example panel as it was.
                if (value.Length > 0)
                {
                    this.lblExample.Text = value;
                    examplePanel.Visible = true;
                }
            }
        }

        public string RegexValidation
        {
            set
            {
                // An empty pattern switches the regex validator off completely and clears its
                // expression, so no earlier pattern is left checking the field.
                if (value.Length > 0)
                {
                    regexValidator.Enabled = true;
                    regexValidator.SetFocusOnError = true;
                    regexValidator.Visible = true;
                    regexValidator.ValidationExpression = value;
                }
                else
                {
                    regexValidator.Enabled = false;
                    regexValidator.SetFocusOnError = false;
                    regexValidator.Visible = false;
                    regexValidator.ValidationExpression = "";
                }
            }
        }

        public string RegexErrorMessage
        {
            set { regexValidator.ErrorMessage = value; }
        }

        public string Mask
        {
            set { inputMaskedTextBox.Mask = value; }
        }

        public int SelectedIndex
        {
            get { return inputComboBox.SelectedIndex; }
            set { inputComboBox.SelectedIndex = value; }
        }

        /// <summary>
        /// Used by the Value setter only when the given value is blank, so it must be set before
        /// Value.
        /// </summary>
        public string DefaultValue
        {
            set { ViewState["defaultValue"] = value; }
        }

        public object Value
        {
            // Reads from whichever input the stored type names. The result is a string for every
            // type except CHECK_BOX, which gives a bool; an unmatched type gives null.
            get
            {
                object val = null;

                switch ((Field.Type)ViewState["type"])
                {
                    case Field.Type.TEXT_BOX:
                        // Trims, then normalizes line breaks: "a\r\nb" loses its "\r" to become
                        // "a\nb", and then every "\n" becomes "\r\n", giving "a\r\nb"; a plain
                        // "a\nb" ends the same way.
                        val = inputTextBox.Text.Trim().Replace("\r", "").Replace("\n", "\r\n");
                        break;

                    case Field.Type.LABEL:
                        // This reverses the setter's encoding and conversion of line breaks to <br />.
                        val = HttpUtility.HtmlDecode(inputLabel.Text.Replace("<br />", "\r\n"));
                        break;

                    case Field.Type.COMBO_BOX_EX:
                    case Field.Type.COMBO_BOX:

                        // When no item is selected, which is possible with free text in
                        // COMBO_BOX_EX, the typed text is returned instead.
                        if (inputComboBox.SelectedItem != null)
                            val = inputComboBox.SelectedItem.Value;
                        else
                            val = inputComboBox.Text.Trim();
                        break;

                    case Field.Type.MASKED_TEXT_BOX:

                        // Only a non-empty entry is returned with the mask's literals included; an
                        // empty entry returns the trimmed empty text.
                        if (inputMaskedTextBox.Text.Trim().Length > 0)
                            val = inputMaskedTextBox.TextWithLiterals.Trim();
                        else
                            val = inputMaskedTextBox.Text.Trim();
                        break;

                    case Field.Type.CHECK_BOX:
                        val = inputCheckBox.Checked;
                        break;
                }

                return val;
            }

            set
            {
                string val = value.ToString();
                // The caller's string is saved before any default is put in, so SubsetValue
                // reports what was passed and not the default.
                ViewState["value"] = val;

                // Blank or whitespace-only input is replaced by DefaultValue, which is null if it
                // was never set.
                if (val.Trim().Length == 0) val = (string)ViewState["defaultValue"];

                switch ((Field.Type)ViewState["type"])
                {
                    case Field.Type.TEXT_BOX:
                        inputTextBox.Text = val;
                        break;

                    case Field.Type.LABEL:
                        // Encoded so that markup in the value shows literally. For example, "A &
                        // B\r\nC" becomes "A &amp; B<br />C", and the getter turns it back into "A
                        // & B\r\nC".
                        inputLabel.Text = HttpUtility.HtmlEncode(val).Replace("\r", "").Replace("\n", "<br />");
                        break;

                    case Field.Type.COMBO_BOX:

                        // Clears any typed text first. If no item value matches, the earlier
                        // selected index is kept.
                        inputComboBox.Text = "";

                        for (int i = 0; i < inputComboBox.Items.Count; ++i)
                        {
                            if (Utility.IsEqual(inputComboBox.Items[i].Value, val))
                            {
                                inputComboBox.SelectedIndex = i;
                                // Copies the item's display text into the label, so a read-only
                                // country field shows the item text rather than the stored value.
                                inputLabel.Text = inputComboBox.SelectedItem.Text;

                                break;
                            }
                        }
                        break;

                    case Field.Type.COMBO_BOX_EX:
                        // Sets both the text and the selected value, so a value with no matching
                        // item is still shown as typed text.
                        inputComboBox.Text = val;
                        inputComboBox.SelectedValue = val;
                        break;

                    case Field.Type.MASKED_TEXT_BOX:
                        inputMaskedTextBox.Text = val;
                        break;

                    case Field.Type.CHECK_BOX:

                        // Only a value that Utility.IsEqual matches with bool.TrueString checks
                        // the box. The bool true passed to Value turns into "True" through
                        // ToString.
                        if (Utility.IsEqual(val, bool.TrueString))
                            inputCheckBox.Checked = true;
                        else
                            inputCheckBox.Checked = false;

                        break;
                }
            }
        }

        /// <summary>
        /// Both read the selected combo item; the countryCode attribute comes from
        /// InputComboBox_ItemDataBound.
        /// </summary>
        public string CountryName
        {
            get { return inputComboBox.SelectedItem.Text; }
        }

        public string CountryCode
        {
            get { return inputComboBox.SelectedItem.Attributes["countryCode"]; }
        }

        /// <summary>
        /// Must be set before it is read, since the getter unboxes the value stored in view state.
        /// </summary>
        public bool SetPhoneValidation
        {
            get { return (bool)ViewState["setPhoneValidation"]; }
            set { ViewState["setPhoneValidation"] = value; }
        }

        public bool AutoPostBack
        {
            set { inputComboBox.AutoPostBack = value; }
        }

        /// <summary>
        /// The raw string last given to the Value setter, before any default was put in, or null if
        /// Value was never set.
        /// </summary>
        public string SubsetValue
        {
            get { return (string)ViewState["value"]; }
        }

        /// <summary>
        /// Raised with the combo box's own sender and arguments each time its selection changes.
        /// </summary>
        public event EventHandler EventHandler;

        #endregion

        #region Event Handlers

        protected void InputComboBox_SelectedIndexChanged(object o, RadComboBoxSelectedIndexChangedEventArgs e)
        {
            EventHandler?.Invoke(o, e);
        }

        /// <summary>
        /// Runs for each item during the DataBind in the DataSource setter. DataItem is a
        /// DataRowView because the source is a DataTable, and tables without a countryCode column
        /// leave items without the attribute, so CountryCode then returns null.
        /// </summary>
        protected void InputComboBox_ItemDataBound(object o, RadComboBoxItemEventArgs e)
        {
            DataRowView row = (DataRowView)e.Item.DataItem;

            if (row.Row.Table.Columns.Contains("countryCode"))
                e.Item.Attributes["countryCode"] = row["countryCode"].ToString();
        }

        #endregion
    }
}
