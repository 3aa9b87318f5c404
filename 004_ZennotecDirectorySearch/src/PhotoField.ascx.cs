using System;


namespace Zennotec.DirectorySearch
{
	public partial class PhotoField : System.Web.UI.UserControl
	{
		private const int _width = 128;
        private const int _height = 128;


        /// <summary>
        /// Adds an app-relative prefix, so "images/none.png" becomes "~/images/none.png". Url takes
        /// its value as is.
        /// </summary>
        public string DefaultPhoto
        {
            set { imgPhoto.ImageUrl = "~/" + value; }
        }

        
        public string Url
        {
            set { imgPhoto.ImageUrl = value; }
        }


        public int Height
        {
            set
            {
                ViewState["height"] = value;
                imgPhoto.Height = value;
            }

            get { return (int)ViewState["height"]; }
        }


        public int Width
        {
            set
            {
                ViewState["width"] = value;
                imgPhoto.Width = value;
                // A 128-pixel image gives a 161-pixel panel.
                photoFieldPanel.Width = value + 33;  /// Increase the size by 33 for pic border and margin
            }
            get { return (int)ViewState["width"]; }
        }


        public int Quality
        {
            set { ViewState["quality"] = value; }
            get { return (int)ViewState["quality"]; }
        }


        /// <summary>
        /// Every call sizes the image to the Height and Width set before, whatever the size of the data.
        /// </summary>
        public void SetPhoto(Byte[] photoData)
        {
            try
            {
                imgPhoto.DataValue = photoData;
                imgPhoto.Height = Height;
                imgPhoto.Width = Width;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
