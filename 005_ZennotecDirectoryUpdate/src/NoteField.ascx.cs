/*
 * Lets a page show or hide a note panel and set the note's text.
 */
using System.Web.UI;

namespace Zennotec.DirectoryUpdate
{
    public partial class NoteField : UserControl
    {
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
    }
}
