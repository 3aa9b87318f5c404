namespace Zennotec.DirectoryManager
{
    public partial class NoteField
    {
        protected global::System.Web.UI.WebControls.Panel noteBox;
        protected global::System.Web.UI.WebControls.Label lblNote;
    }
}
