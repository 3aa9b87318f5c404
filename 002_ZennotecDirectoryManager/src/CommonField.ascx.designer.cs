namespace Zennotec.DirectoryManager
{
	public partial class CommonField
	{
		protected global::System.Web.UI.WebControls.Panel controlPanel;
		protected global::System.Web.UI.WebControls.Panel formPanel;
		protected global::System.Web.UI.WebControls.Panel labelColumn;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl lblLabel;
		protected global::System.Web.UI.WebControls.Label lblAsterisk;
		protected global::System.Web.UI.WebControls.RequiredFieldValidator reqValidator;
		protected global::System.Web.UI.WebControls.RegularExpressionValidator regexValidator;
		protected global::System.Web.UI.WebControls.Panel inputColumn;
		protected global::System.Web.UI.WebControls.Panel inputPanel;
		protected global::System.Web.UI.WebControls.Label inputLabel;
		protected global::Telerik.Web.UI.RadTextBox inputTextBox;
		protected global::Telerik.Web.UI.RadMaskedTextBox inputMaskedTextBox;
		protected global::Telerik.Web.UI.RadComboBox inputComboBox;
		protected global::System.Web.UI.WebControls.CheckBox inputCheckBox;
		protected global::Telerik.Web.UI.RadDatePicker inputDatePicker;
		protected global::System.Web.UI.WebControls.Panel examplePanel;
		protected global::System.Web.UI.WebControls.Label lblExample;
	}
}
