namespace Zennotec.DirectoryManager
{
	public partial class LookupField
	{
		protected global::System.Web.UI.WebControls.Panel controlPanel;
		protected global::System.Web.UI.WebControls.Panel formPanel;
		protected global::System.Web.UI.WebControls.Panel labelPanel;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl lblLabel;
		protected global::System.Web.UI.WebControls.Label lblAsterisk;
		protected global::System.Web.UI.WebControls.RequiredFieldValidator reqValidator;
		protected global::System.Web.UI.WebControls.Panel inputPanel;
		protected global::System.Web.UI.WebControls.Label inputLabel;
		protected global::Telerik.Web.UI.RadComboBox inputComboBox;
		protected global::System.Web.UI.WebControls.Panel examplePanel;
		protected global::System.Web.UI.WebControls.Label lblExample;
	}
}
