/*
 * Shows or hides a note panel and sets its message text.
 */
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

namespace Zennotec.DirectoryManager
{
    public partial class NoteField : System.Web.UI.UserControl
    {
        #region Properties
        public bool NoteVisible
        {
            set
            {
                this.noteBox.Visible = value;
            }
        }

        public string NoteMessage
        {
            set
            {
                this.lblNote.Text = value;
            }
        }
        #endregion

    }
}
