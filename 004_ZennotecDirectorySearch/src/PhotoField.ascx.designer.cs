namespace Zennotec.DirectorySearch
{
    public partial class PhotoField
    {
        protected global::System.Web.UI.WebControls.Panel photoFieldPanel;
        protected global::Telerik.Web.UI.RadBinaryImage imgPhoto;
    }
}
