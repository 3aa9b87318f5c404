namespace Zennotec.DirectoryManager
{
	public partial class PhotoField
	{
		protected global::System.Web.UI.WebControls.Panel photoFieldPanel;
		protected global::System.Web.UI.WebControls.HyperLink hlAddPhoto;
		protected global::Telerik.Web.UI.RadBinaryImage imgPhoto;
		protected global::System.Web.UI.WebControls.Panel addPanel;
		protected global::System.Web.UI.WebControls.Label lblAdd;
		protected global::System.Web.UI.WebControls.Panel removePanel;
		protected global::System.Web.UI.WebControls.LinkButton btnRemove;
	}
}
