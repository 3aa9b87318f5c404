namespace Zennotec.DirectoryUpdate
{
    public partial class SecurityQuestionField
    {
        protected global::System.Web.UI.WebControls.Panel controlPanel;
        protected global::Telerik.Web.UI.RadComboBox cbQuestion;
        protected global::System.Web.UI.WebControls.RequiredFieldValidator reqQuestionValidator;
        protected global::Telerik.Web.UI.RadTextBox txtAnswer;
        protected global::System.Web.UI.WebControls.RequiredFieldValidator reqAnswerValidator;
    }
}
