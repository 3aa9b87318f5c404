/*
 * Shows a person's photo in a binary image control, falling back to a default image given relative
 * to the application root. Add and remove panels are toggled by Editable and
 * ShowRemovePhotoButton. GetPhoto reads a file into bytes, and SetPhoto displays bytes at a fixed
 * 128 by 128 size. Removing resets the image to the default and deletes the file named in
 * Session["photoPath"].
 */
using System;
using System.IO;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Telerik.Web.UI;
using Zennotec.Common;

namespace Zennotec.DirectoryManager
{
	public partial class PhotoField : System.Web.UI.UserControl
	{
		private const int _width = 128;
		private const int _height = 128;

		#region Properties
		public string DefaultPhoto
		{
			get
			{
				return (string)this.ViewState["defaultPhoto"];
			}
			set
			{
				// "~/" is prefixed, so pass an app-relative path: "images/none.png" is stored as
				// "~/images/none.png".
				this.ViewState["defaultPhoto"] = "~/" + value;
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
			get
			{
				return (int)this.ViewState["height"];
			}
			set
			{
				this.ViewState["height"] = value;
				// The given value is kept for the getter; the image itself is sized from the
				// 128-pixel constant.
				this.imgPhoto.Height = _height;
			}
		}

		public int Width
		{
			get
			{
				return (int)this.ViewState["width"];
			}
			set
			{
				this.ViewState["width"] = value;
				this.imgPhoto.Width = _width;
				// The panel is 33 pixels wider than the image: 128 + 33 = 161.
				this.photoFieldPanel.Width = _width + 33;
			}
		}

		public int Quality
		{
			get
			{
				return (int)this.ViewState["quality"];
			}
			set
			{
				this.ViewState["quality"] = value;
			}
		}

		public bool Editable
		{
			set
			{
				if (value)  // Edit mode
				{
					this.addPanel.Visible = true;
					this.hlAddPhoto.NavigateUrl = "#";
					// The hyperlink goes nowhere itself; the data-toggle attribute lets client
					// script open a modal dialog.
					this.hlAddPhoto.Attributes["data-toggle"] = "modal";
				}
				else  // Read Only mode
				{
					// Only the remove panel is hidden; addPanel keeps its markup visibility.
					this.removePanel.Visible = false;
				}
			}
		}
		#endregion

		#region Methods
		public byte[] GetPhoto(string photoPath)
		{
			// Stays null when the file does not exist.
			byte[] photoData = null;  // Sets value for Add/Modify Screens
			
			if (File.Exists(photoPath))
			{
				FileStream fileStream = new System.IO.FileStream(photoPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
				int photoLength = (int)fileStream.Length;
				photoData = new byte[photoLength];
				// The whole file is read into an array sized from the stream length, in one Read
				// call.
				fileStream.Read(photoData, 0, photoData.Length);
				fileStream.Close();
			}
			
			return photoData;
		}

		public void SetPhoto(byte[] photoData)
		{
			try
			{
				// Reapplies the fixed display size each time new bytes are shown.
				this.imgPhoto.DataValue = photoData;
				this.imgPhoto.Height = _height;
				this.imgPhoto.Width = _width;
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}
		#endregion

		#region Handlers
		protected void RemoveButton_Click(object sender, System.EventArgs e)
		{
			// Puts the default image back before the file is deleted, then clears the session path
			// to an empty string.
			this.imgPhoto.ImageUrl = DefaultPhoto;
			Utility.DeletePhoto(Session["photoPath"]);
			Session["photoPath"] = "";
		}
		#endregion
	}
}
