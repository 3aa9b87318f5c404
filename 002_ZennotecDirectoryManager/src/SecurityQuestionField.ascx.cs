using System;
using System.Web.UI;

namespace Zennotec.DirectoryManager
{
    public partial class SecurityQuestionField : UserControl
    {
        // Question & answer properties
        public string QuestionValue
        {
            set { lblQuestion.Text = value; }
        }
        
        public string AnswerValue
        {
            // The answer is trimmed when read, so leading and trailing spaces never reach the
            // caller.
            get { return txtAnswer.Text.Trim(); }
            set { txtAnswer.Text = value; }
        }

        // Wrapper method for setting focus on text field
        public void SetFocus()
        {
            // Lets the host page move focus to the answer box without direct access to the
            // protected control.
            txtAnswer.Focus();
        }
    }
}
