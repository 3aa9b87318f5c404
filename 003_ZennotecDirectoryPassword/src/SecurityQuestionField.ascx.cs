/*
 * Wraps one security question and its answer box as a reusable control, passing question text,
 * answer text, tab order and focus through to its two child controls.
 */
using System;
using System.Web;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace Zennotec.DirectoryPassword
{
	public class SecurityQuestionField : System.Web.UI.UserControl
	{

		protected System.Web.UI.HtmlControls.HtmlGenericControl lblQuestion;
		protected System.Web.UI.WebControls.TextBox txtAnswer;

		#region Properties

		public string QuestionValue
		{
			set { this.lblQuestion.InnerHtml = value; }
		}

		public string AnswerValue
		{
			// Leading and trailing spaces are dropped on read, so "  blue " comes back as "blue";
			// the setter stores its value untrimmed.
			get { return txtAnswer.Text.Trim(); }
			set { txtAnswer.Text = value; }
		}

		public short TabIndex
		{
			set { txtAnswer.TabIndex = value; }
		}

		public bool IsAnswerCorrect
		{
			set { _isAnswerCorrect = value; }
		}

		#endregion

		#region Public Methods

		public void SetFocus()
		{
			txtAnswer.Focus();
		}

		#endregion

		#region Private Fields

		private bool _isAnswerCorrect = false;

		#endregion
	}
}
