/*
 * Shows a person's photo with add and remove controls, and loads the image control from a default
 * image URL, any other URL or raw image bytes. GetPhoto reads the bytes from a file path and
 * SetPhoto displays them, sizing the image to a fixed 128 by 128. Removal goes back to the default
 * image and deletes the file whose path is kept in session state.
 */
using Zennotec.Common;
using System;
using System.IO;
using System.Web.UI;
using System.Web.UI.WebControls;
using Telerik.Web.UI;

namespace Zennotec.DirectoryUpdate
{
    public partial class PhotoField : UserControl
    {
        private const int _width = 128;
        private const int _height = 128;

        public string DefaultPhoto
        {
            get { return (string)ViewState["defaultPhoto"]; }
            set
            {
                // Stores the path app-relative, so "images/none.png" becomes "~/images/none.png",
                // and the getter returns the prefixed form.
                ViewState["defaultPhoto"] = "~/" + value;
                this.imgPhoto.ImageUrl = DefaultPhoto;
            }
        }

        public string Url
        {
            set
            {
                this.imgPhoto.ImageUrl = value;
            }
        }

        public string AddButtonText
        {
            set
            {
                this.lblAdd.Text = value;
            }
        }

        public string RemoveButtonText
        {
            set
            {
                this.btnRemove.Text = value;
            }
        }

        public bool ShowRemovePhotoButton
        {
            set
            {
                this.removePanel.Visible = value;
            }
        }

        public int Height
        {
            get { return (int)ViewState["height"]; }
            set
            {
                // The assigned value is kept for the getter, while the image itself is set to the
                // fixed 128 pixels.
                ViewState["height"] = value;
                imgPhoto.Height = PhotoField._height;
            }
        }

        public int Width
        {
            get { return (int)ViewState["width"]; }
            set
            {
                ViewState["width"] = value;
                this.imgPhoto.Width = PhotoField._width;
                // The panel gets a fixed 161 pixel width, whatever value is assigned.
                this.photoFieldPanel.Width = Unit.Pixel(161);
            }
        }

        public int Quality
        {
            get { return (int)ViewState["quality"]; }
            set
            {
                ViewState["quality"] = value;
            }
        }

        public bool Editable
        {
            set
            {
                if (value)
                {
                    this.addPanel.Visible = true;
                    // The link opens a modal dialog through the data-toggle attribute instead of
                    // navigating.
                    this.hlAddPhoto.NavigateUrl = "#";
                    this.hlAddPhoto.Attributes["data-toggle"] = "modal";
                }
                else
                {
                    this.removePanel.Visible = false;
                }
            }
        }

        public byte[] GetPhoto(string photoPath)
        {
            byte[] photoData = null;

            // A missing file yields null rather than an empty array.
            if (File.Exists(photoPath))
            {
                using (FileStream fs = new FileStream(photoPath, FileMode.Open, FileAccess.Read))
                {
                    // The whole file goes into one buffer sized from the stream length.
                    int fileSize = (int)fs.Length;

                    photoData = new byte[fileSize];
                    fs.Read(photoData, 0, photoData.Length);
                    fs.Close();
                }
            }
          
            return photoData;
        }

        public void SetPhoto(byte[] photoData)
        {
            try
            {
                // The bytes are rendered from the control's binary data, and the size is reset to
                // 128 by 128.
                this.imgPhoto.DataValue = photoData;
                this.imgPhoto.Height = PhotoField._height;
                this.imgPhoto.Width = PhotoField._width;
            }
            catch (Exception ex) 
            { 
                throw ex;
            }
        }

        protected void RemoveButton_Click(object sender, EventArgs e)
        {
            this.imgPhoto.ImageUrl = this.DefaultPhoto;
            // Deletes the file named by the session path, then blanks that session entry.
            Utility.DeletePhoto(Session["photoPath"]); 
            Session["photoPath"] = "";
        }
    }
}
