/*
 * A security-question picker made of a Telerik combo box for the question, a text box for the
 * answer, and required validators for both. Questions are bound from a DataTable or ArrayList
 * whose items expose "text" and "value", and the first bound item's value becomes the "nothing
 * chosen" value. QuestionValue returns the selected item's value, or the typed text when custom
 * questions allow no selection. Selection changes are passed on through the EventHandler event.
 */
using Zennotec.Common;
using System;
using System.Collections;
using System.Data;
using System.Web.UI;

namespace Zennotec.DirectoryUpdate
{
    public partial class SecurityQuestionField : UserControl
    {
        public event EventHandler EventHandler;

        public string Mode
        {
            set
            {
                // Only the exact string "edit" turns the question validator off, and any other
                // value turns it back on.
                if (value == "edit")
                {
                    reqQuestionValidator.Enabled = false;
                }
                else
                {
                    reqQuestionValidator.Enabled = true;
                }
            }
        }

        public bool AllowCustomQuestions
        {
            set
            {
                this.cbQuestion.AllowCustomText = value;
            }
        }

        public DataTable DataSource
        {
            set
            {
                // Clears leftover typed text before binding. Items[0] is read afterwards, so the
                // table must supply at least one row.
                cbQuestion.Text = "";
                this.cbQuestion.DataSource = value;
                this.cbQuestion.DataTextField = "text";
                this.cbQuestion.DataValueField = "value";
                this.cbQuestion.DataBind();

                // Setting InitialValue to the first item's value means leaving that first entry
                // selected fails the required check.
                reqQuestionValidator.InitialValue = this.cbQuestion.Items[0].Value;
            }
        }

        public ArrayList FilteredList
        {
            set
            {
                this.cbQuestion.DataSource = value;
                this.cbQuestion.DataTextField = "text";
                this.cbQuestion.DataValueField = "value";
                this.cbQuestion.DataBind();
                // Unlike DataSource, this also selects the first item, so the validator's initial
                // value is what is shown.
                cbQuestion.SelectedIndex = 0;

                reqQuestionValidator.InitialValue = this.cbQuestion.Items[0].Value;
            }
        }

        public string QuestionRequiredErrorMessage
        {
            set
            {
                this.reqQuestionValidator.ErrorMessage = value;
            }
        }

        public string AnswerRequiredErrorMessage
        {
            set
            {
                this.reqAnswerValidator.ErrorMessage = value;
            }
        }

        public string QuestionValue
        {
            get 
            {
                string value = "";
                
                // SelectedItem is null when the user typed a custom question, so the trimmed typed
                // text is returned instead.
                if (cbQuestion.SelectedItem != null)
                {
                    value = cbQuestion.SelectedItem.Value;
                }
                else
                {
                    value = cbQuestion.Text.Trim();
                }

                return value;
            }
        }

        public string AnswerValue
        {
            get { return this.txtAnswer.Text.Trim(); }
            set { this.txtAnswer.Text = value; }
        }

        public void ClearQuestions()
        {
            // When there are no items, neither the typed text nor the answer is cleared.
            if (this.cbQuestion.Items.Count > 0)
            {
                this.cbQuestion.Items.Clear();
                this.cbQuestion.Text = "";
                this.txtAnswer.Text = "";
            }
        }

        public void SetFocus()
        {
            this.txtAnswer.Focus();
        }


        protected void cbQuestion_SelectedIndexChanged(object o, Telerik.Web.UI.RadComboBoxSelectedIndexChangedEventArgs e)
        {
            if (EventHandler != null)
            {
                EventHandler(o, e);
            }
        }
    }
}
