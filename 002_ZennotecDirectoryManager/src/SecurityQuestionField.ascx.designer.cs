namespace Zennotec.DirectoryManager
{
    public partial class SecurityQuestionField
    {
        protected global::System.Web.UI.WebControls.Label lblQuestion;

        protected global::System.Web.UI.WebControls.TextBox txtAnswer;
    }
}
