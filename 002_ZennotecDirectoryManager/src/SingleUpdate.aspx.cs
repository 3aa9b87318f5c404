/*
 * Edits one directory object chosen by an encrypted query string. On first load the page decodes
 * that query into view state and session, creates the directory objects, and builds section panels
 * of field user controls from the directory settings. It then loads the object's current values
 * into those controls. On postback, SwitchRecord brings back this window's record in the session,
 * and the same control tree is rebuilt from the cached section list. Save compares the controls
 * with the Field objects held in Session["editableFields"] and writes only the changed values. It
 * then writes the audit attribute, the log file, email and PowerShell, and queues a Microsoft 365
 * photo update. Subset, address, country and assistant fields post back through handlers, and
 * AddAjaxSettings maps each trigger to the panels it refreshes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Zennotec.Common;
using System.DirectoryServices.AccountManagement;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Telerik.Web.UI;

namespace Zennotec.DirectoryManager
{

	public class SingleUpdate 
        : Page
	{
        /// <summary>
        /// The settings files are read again on every request. On first load the order matters.
        /// InitializeVariables fills the view state and session keys that the later steps read.
        /// InitializeFields creates the controls that the subset and address steps look up by ID.
        /// InitializeAddressSet stores Session["addressSetFields"], which GetEditableFields needs
        /// inside GetUserProperties. PopulateSubset needs the loaded parent values.
        /// </summary>
        protected void Page_Load(object sender, 
                                    EventArgs e)
		{
			try
			{
				_appSettings = new AppSettings(Server.MapPath("~/Settings/AppSettings.xml"));
				_dirSettings = new DirectorySettings(Server.MapPath("~/Settings/DirectorySettings.xml"));
				_subsetSettings = new SubsetSettings(Server.MapPath("~/Settings/SubsetSettings.xml"));
				_addrSettings = new AddressSettings(Server.MapPath("~/Settings/AddressSettings.xml"));
				_advancedModeSettings = new AdvancedModeSettings(Server.MapPath("~/AdvancedMode/Settings/AdvancedModeSettings.xml"));
				_requiredErrorMessage = _appSettings.RequiredFieldErrorMessage;
				List<Field> fieldList;

				if (!Page.IsPostBack)
				{
					InitializeVariables();
					InitializePage();
					InitializeUser();
					InitializeTabs();
					InitializePhotoUpload();
					InitializeFields(out fieldList);
					InitializeSubset();
					InitializeAddressSet();
					GetUserProperties(fieldList);
					PopulateSubset();
					ClearAddressOnNoMatch();
					SetCountryPhoneValidation();
				}
				else
				{
					// Dynamic controls have to be created again on each postback so that posted
					// values and events reach them. SwitchRecord runs first so the session keys
					// refer to this window's record. The fieldList built here is not used further.
					SwitchRecord((string)ViewState["userId"]);
					InitializeFields(out fieldList);
					InitializeSubset();
					InitializeAddressSet();
				}

				// Runs on both first load and postback, because Ajax settings are registered per
				// request and need the controls created above.
				AddAjaxSettings();
			}
			catch (Exception ex)
			{
				// Any failure here hides the form and shows the error panel.
				ShowErrorMessage(ex, "");
			}
		}

		private void InitializeVariables()
		{
			// Everything after the first '?' is one encrypted string, so it is split by hand
			// rather than read as name/value pairs.
			string[] urlParts = Request.RawUrl.Split('?');
			string queryString = urlParts.Length > 1 ? urlParts[1] : "";
			if (queryString.Length > 0)
			{
				var qsValue = Utility.GetDecryptedString(queryString, _qsKey);
				// The decrypted text is '&'-separated key=value pieces. pair[1] is the text
				// between the first and second '=', and a piece with no '=' throws, which
				// Page_Load reports as an error.
				var varArray = qsValue.Split('&');

				foreach (var variable in varArray)
				{
					var pair = variable.Split('=');
					var key = pair[0];
					var value = pair[1];

					// domainName and loggedInUserName go to the session, which all windows share.
					// userId and every other key, such as objectType, advancedMode and the tab
					// flags, go to view state and stay with this window's page across postbacks.
					// Only userId and loggedInUserName are URL-decoded.
					switch (key)
					{
						case "domainName":
							Session[key] = value;
							break;

						case "userId":
							ViewState[key] = Server.UrlDecode(value);
							break;

						case "loggedInUserName":
							Session[key] = Server.UrlDecode(value);
							break;

						default:
							ViewState[key] = value;
							break;
					}
				}

				// The logged-in id comes from the authenticated identity, not from the query
				// string.
				Session["loggedInUserId"] = User.Identity.Name;
			}
			else
			{
				// Without a query string there is no record to open. The one-argument redirect
				// ends the request here.
				Response.Redirect("Default.aspx");
			}
		}

		/// <summary>
		/// Button captions are appended to the text already in the markup, not put in its place.
		/// </summary>
		private void InitializePage()
		{
			XElement detailPageElem = _appSettings.UserInfoTab;

			// update necessary text
			btnSave.Text += detailPageElem.Attribute("saveButtonText").Value;
			btnSaveAndClose.Text += detailPageElem.Attribute("saveAndCloseButtonText").Value;
			btnReset.Text += detailPageElem.Attribute("resetButtonText").Value;
			btnPrint.InnerHtml += detailPageElem.Attribute("printButtonText").Value;
			btnClose.Text += detailPageElem.Attribute("closeButtonText").Value;
			validationSummary.HeaderText = Utility.GetErrorIcon() + _appSettings.DefaultPage.Attribute("validationHeaderText").Value;
			lblConfirmationMessage.Text = detailPageElem.Attribute("confirmationMessage").Value;

			// get log file folder
			string logFileFolder = _appSettings.AuditingLogFileFolder;
			// An empty configured folder falls back to ~/Logs/, mapped to a physical path.
			if (logFileFolder.Length == 0)
			{
				Session["logFileFolder"] = Server.MapPath(_logFileFolder);
			}
			else
			{
				Session["logFileFolder"] = logFileFolder;
			}

			// Folder and header are kept in the session for WriteToLogFile.
			Session["logFileHeader"] = _appSettings.GetLogFileHeader();
		}

		private void InitializeUser()
		{
			string domainName = (string)Session["domainName"];
			string userId = (string)ViewState["userId"];

			// keep the session's objects of a record opened in another window; release those of an
			// earlier opening of this record
			SwitchRecord(userId);
			((ADUser)Session["user"])?.Dispose();
			((ADGroup)Session["adGroup"])?.Dispose();

			// All three objects wrap the same distinguished name, and ADGroup also gets the object
			// type. They are stored under keys listed in _recordKeys, so SwitchRecord moves them
			// with the record.
			ADPerson user = new ADPerson(_application, domainName, userId, IdentityType.DistinguishedName);
			ADUser aduser = new ADUser(_application, domainName, userId, IdentityType.DistinguishedName);
			ADGroup adGroup = new ADGroup(_application, domainName, userId, IdentityType.DistinguishedName, (string)ViewState["objectType"]);
			Session["person"] = user;
			Session["user"] = aduser;
			Session["adGroup"] = adGroup;
			Master.PageTitle = user.GetDisplayName();

			// Example: NetBiosName "CORP" and account "jdoe" give "CORP\jdoe". An object with an
			// empty sAMAccountName is logged by its distinguished name instead.
			string accountName = user.GetProperty("sAMAccountName");
			if (accountName.Length > 0)
			{
				RegistryHelper registryHelper = new RegistryHelper(_application, domainName, false);
				Session["targetAccount"] = registryHelper.NetBiosName + "\\" + accountName;
			}
			else
			{
				Session["targetAccount"] = userId;
			}
		}

		/// <summary>
		/// The password, identity-verification and account tabs are enabled only for objectType
		/// "user". Deletion and group management are enabled only when advancedMode is set. Each
		/// flag goes both to the master page and to the tab control itself.
		/// </summary>
		private void InitializeTabs()
		{
			bool userInfo = Convert.ToBoolean(ViewState["userInfo"]);
			bool passwordMgmtEnabled = false;
			bool identityVerificationEnabled = false;
			bool accountMgmtEnabled = false;
			if ((string)ViewState["objectType"] == "user")
			{
				passwordMgmtEnabled = Convert.ToBoolean(ViewState["passwordMgmt"]);
				identityVerificationEnabled = Convert.ToBoolean(ViewState["identityVerification"]);
				accountMgmtEnabled = Convert.ToBoolean(ViewState["accountMgmt"]);
			}
			bool userDeletion = false;
			bool groupMgmtEnabled = false;
			if (Convert.ToBoolean(ViewState["advancedMode"]))
			{
				userDeletion = Convert.ToBoolean(ViewState["userDeletion"]);
				groupMgmtEnabled = Convert.ToBoolean(ViewState["groupMgmt"]);
			}

			Master.UserInfoEnabled = userInfo;
			Master.PasswordMgmtEnabled = passwordMgmt.Enabled = passwordMgmtEnabled;
			Master.IdentityVerificationEnabled = this.IdentityVerification.Enabled = identityVerificationEnabled;
			Master.AccountMgmtEnabled = accountMgmt.Enabled = accountMgmtEnabled;
			Master.GroupMgmtEnabled = groupMgmt.Enabled = groupMgmtEnabled;
			InitializeUserDeletion(userDeletion);
		}

		/// <summary>
		/// Fills fieldList in display order and adds one panel per section to sectionsPanel.
		/// Control IDs come from field and section IDs, and every later FindControl depends on
		/// them.
		/// </summary>
		private void InitializeFields(out List<Field> fieldList)
		{
			fieldList = new List<Field>();

			List<Section> sectionList;
			if (!Page.IsPostBack)
			{
				// Cached on first load so every postback rebuilds the same sections, with the same
				// IDs, without reading the settings again.
				sectionList = _dirSettings.GetSectionList();
				Session["sectionList"] = sectionList;
			}
			else
			{
				sectionList = (List<Section>)Session["sectionList"];
			}

			Panel sectionPanel;
			foreach (Section section in sectionList)
			{
				sectionPanel = new Panel
				{
					ID = section.Id + "Panel",
					GroupingText = section.Label,
					CssClass = "pb-3"
				};

				// fieldCount counts grid slots from 1. An odd count opens a new row panel, so two
				// normal fields share one row.
				int fieldCount = 1;
				Panel rowPanel = new Panel();
				// The general section is two columns: the fields, plus a photo panel when the
				// section defines a photo. With a photo every field gets its own row.
				if (section.Id == "general")
				{
					Panel generalRowPanel = new Panel { CssClass = "row" };
					sectionPanel.Controls.Add(generalRowPanel);

					Panel generalColPanel = new Panel { CssClass = "col-12" };
					generalRowPanel.Controls.Add(generalColPanel);

					Photo photo = section.Photo;
					bool photoVisible = photo != null;
					// The photo is also recorded as a Field, so GetUserProperties and the save
					// path handle it with the other fields.
					if (photoVisible)
					{
						generalColPanel.CssClass = "col-sm-6";
						Panel photoPanel = new Panel { ID = "photoPanel", CssClass = "col-sm-2 offset-1" };
						generalRowPanel.Controls.Add(photoPanel);
						InitializePhotoField(photoPanel, photo);

						// add field to fieldList
						fieldList.Add(new Field
						{
							Id = photo.Id,
							Attribute = photo.Attribute,
							Label = photo.Label,
							Editable = photo.Editable,
							ExternalType = photo.Id
						});
					}

					foreach (Field field in section.Fields)
					{
						if (photoVisible || Utility.IsOddNumber(fieldCount))
						{
							Panel fieldPanel = new Panel { ID = section.Id + fieldCount.ToString(), CssClass = "row" };
							rowPanel = fieldPanel;
							generalColPanel.Controls.Add(rowPanel);
						}

						// Fields in the general section always use InitializeField, so lookup and
						// country handling applies only in the other sections.
						InitializeField(rowPanel, field, photoVisible);
						fieldList.Add(field);
						fieldCount++;
					}
				}
				else
				{
					foreach (Field field in section.Fields)
					{
						if (Utility.IsOddNumber(fieldCount))
						{
							Panel fieldPanel = new Panel { ID = section.Id + fieldCount.ToString(), CssClass = "row" };
							rowPanel = fieldPanel;
							sectionPanel.Controls.Add(rowPanel);
						}
						// Lookup fields get LookupField. A field on the "co" attribute gets the
						// country list, and everything else gets CommonField.
						if (field.InternalType == Field.Type.lookup)
						{
							InitializeLookupField(rowPanel, field);
						}
						else
						{
							if (field.Attribute == "co")
							{
								InitializeCountryField(rowPanel, field);
							}
							else
							{
								InitializeField(rowPanel, field);
							}
						}
						fieldList.Add(field);
						// A double-wide field can use up two slots, which keeps the odd/even row
						// rule above in step.
						fieldCount = GetFieldCount(field, fieldCount);
					}
				}

                // initialize note field in a section
                InitializeNoteField(sectionPanel, section);

				// add section into the right tab panel
				sectionsPanel.Controls.Add(sectionPanel);
			}
		}

		/// <summary>
		/// Makes a double-wide field end its row. From count 1 it goes to 3, and from count 2 it
		/// goes to 5. Either way the result is odd, so the next field opens a new row. A
		/// double-wide field at an even count is placed in the row already opened by the field
		/// before it.
		/// </summary>
		private int GetFieldCount(Field field, int fieldCount)
		{
			if (field.DoubleWide)
			{
				if (Utility.IsOddNumber(fieldCount))
				{
					fieldCount += 2;
				}
				else
				{
					fieldCount += 3;
				}
			}
			else
			{
				fieldCount++;
			}
			return fieldCount;
		}

		/// <summary>
		/// ID is set to field.Id, which GetUserProperties, GetUpdatedFields and the handlers use to
		/// find the control. Regex settings apply only to single-line text boxes, a value list only
		/// to drop-down and radio lists, and a mask only to masked text boxes.
		/// </summary>
		private void InitializeField(Panel sectionPanel, Field field, bool photoVisible = false)
		{
			// create field
			CommonField control = LoadControl("./UserControls/CommonField.ascx") as CommonField;
			control.ID = field.Id;
			control.OverWriteCssClass = photoVisible;
			control.DoubleWide = field.DoubleWide;
			control.HorizontalForm = field.HorizontalForm;
			control.Label = field.Label;
			control.Editable = field.Editable;
			control.MaxLength = field.MaxLength;
			control.Type = field.InternalType;
			control.Required = field.Required;
			// Example: label "Title" plus the configured suffix gives the message shown when the
			// field is left empty.
			control.ReqErrorMessage = field.Label + _requiredErrorMessage;
			control.Example = field.Example;
			control.DefaultValue = field.DefaultValue;

			switch (field.InternalType)
			{
				case Field.Type.singleLineTextBox:
					control.MultiLine = field.MultiLine;
					control.RegexValidation = field.RegexValidation;
					control.RegexErrorMessage = field.Label + _appSettings.RegularExpressionErrorMessage + field.FormatExample;
					break;

				case Field.Type.dropDownList:
				case Field.Type.radioButtonList:
					control.DataSource = _dirSettings.GetValueList(field.Id);
					break;
			}

			if (field.InternalType == Field.Type.maskedTextBox)
			{
				control.Mask = field.Mask;
			}

			sectionPanel.Controls.Add(control);
		}

		/// <summary>
		/// The search limits come from the shared LookupFields settings element, not from the
		/// field. maxResults is read with int.Parse, so a non-numeric value throws and stops the
		/// page load.
		/// </summary>
		private void InitializeLookupField(Panel sectionPanel, Field field)
		{
			LookupField control = LoadControl("./UserControls/LookupField.ascx") as LookupField;
			control.ID = field.Id;
			control.DoubleWide = field.DoubleWide;
			control.HorizontalForm = field.HorizontalForm;
			control.Label = field.Label;
			control.Required = field.Required;
			control.ReqErrorMessage = field.Label + _requiredErrorMessage;
			control.Editable = field.Editable;
			control.Example = field.Example;

			// get filter properties
			var filterElem = _appSettings.LookupFields;
			control.MaxResults = int.Parse(filterElem.Attribute("maxResults").Value);
			control.UseGlobalCatalog = Utility.IsTrue(filterElem.Attribute("useGlobalCatalog").Value);
			control.InitialFilter = Utility.GetInitialFilter(Utility.IsTrue(filterElem.Attribute("showContacts").Value),
															 Utility.IsTrue(filterElem.Attribute("showDisabledUsers").Value),
															 Utility.IsTrue(filterElem.Attribute("showOnlyExchangeEnabledUsers").Value),
															 filterElem.Attribute("accountFilterAttribute").Value,
															 filterElem.Attribute("accountFilterValue").Value,
															 filterElem.Attribute("customLdapFilter").Value);

            // get whether it should set assistant phone
            control.SetAssistantPhone = field.SetAssistantPhone;
			// Only a lookup flagged SetAssistantPhone posts back to fill the assistant phone.
			if (field.SetAssistantPhone)
			{
				InitializeAssistantPhoneSet(control);
			}

			// add field into the right panel
			sectionPanel.Controls.Add(control);
		}

		/// <summary>
		/// Like InitializeField, but bound to the country value list. There are no regex, mask or
		/// length settings, and with SetPhoneValidation a change posts back to update the phone
		/// rules.
		/// </summary>
		private void InitializeCountryField(Panel sectionPanel, Field field)
		{
			CommonField control = LoadControl("./UserControls/CommonField.ascx") as CommonField;
			control.ID = field.Id;
			control.DoubleWide = field.DoubleWide;
			control.HorizontalForm = field.HorizontalForm;
			control.Label = field.Label;
			control.Editable = field.Editable;
			control.Type = field.InternalType;
			control.DataSource = _dirSettings.GetCountryValueList(field.Id);
			control.DefaultValue = field.DefaultValue;
			control.Required = field.Required;
			control.ReqErrorMessage = field.Label + _requiredErrorMessage;
			control.Example = field.Example;

            // get whether to set phone validation
            control.SetPhoneValidation = field.SetPhoneValidation;
			if (control.SetPhoneValidation)
			{
				InitializeCountryPhoneValidation(control);
			}

			// add field into the right panel
			sectionPanel.Controls.Add(control);
		}

		/// <summary>
		/// The control always gets the ID "photo", which GetUpdatedPhoto, SetPhoto and
		/// CreateThumbnailPhoto look up. An invalid photo attribute throws, and Page_Load shows the
		/// error.
		/// </summary>
		private void InitializePhotoField(Panel photoPanel, Photo photo)
		{
			if (Utility.IsPhotoAttributeValid(photo.Attribute))
			{
				PhotoField control = LoadControl("./UserControls/PhotoField.ascx") as PhotoField;
				XElement photoFieldElem = _appSettings.UserInfoTab;

				// other photo properties
				control.ID = "photo";
				control.AddButtonText = photoFieldElem.Attribute("addPhotoButtonText").Value;
				control.RemoveButtonText = photoFieldElem.Attribute("removePhotoButtonText").Value;
				control.ShowRemovePhotoButton = Utility.IsTrue(photoFieldElem.Attribute("showRemovePhotoButton").Value);
                control.Height = photo.Height;
                control.Width = photo.Width;
				control.Quality = photo.Quality;
				control.Editable = photo.Editable;
				control.DefaultPhoto = photo.DefaultValue;

				// add field into the right panel
				photoPanel.Controls.Add(control);
			}
			else
			{
				ErrorMessages errorMessages = new ErrorMessages(_application);
				throw new Exception(errorMessages.GetInvalidPhotoAttributeErrorMessage());
			}
		}

		/// <summary>
		/// ID is the section ID plus "Note". For example, section "telephones" gives
		/// "telephonesNote", which SetCountryPhoneValidation updates.
		/// </summary>
		private void InitializeNoteField(Panel sectionPanel, Section section)
		{
			NoteField control = LoadControl("./UserControls/NoteField.ascx") as NoteField;

			// update note field attributes
			control.ID = section.Id + "Note";
			control.NoteVisible = section.Note.Visible;
			control.NoteMessage = section.Note.Message;

			// add field into the right panel
			sectionPanel.Controls.Add(control);
		}

		/// <summary>
		/// GetProperties is given the Field objects, and each one's Value and Text are then copied
		/// into the control with the same ID. The same Field objects, kept in
		/// Session["editableFields"], are the baseline for Reset and for change detection on Save.
		/// </summary>
		private void GetUserProperties(List<Field> fieldList)
		{
			try
			{
				ADPerson user = (ADPerson)Session["person"];

				if (user.ValidUser)
				{
					// The explicit XAttribute conversion turns "true"/"false" into a bool.
					user.GetProperties(fieldList, (bool)_appSettings.LookupFields.Attribute("useGlobalCatalog"));

					// update controls in utility panel and subset, address panels
					foreach (Field field in fieldList)
					{
						switch (field.InternalType)
						{
							// A null photo value leaves the control as it is.
							case Field.Type.photo:
								if (field.Value != null)
								{
									PhotoField photoField = (PhotoField)sectionsPanel.FindControl(field.Id);
									photoField.SetPhoto((byte[])field.Value);
								}
								break;

							case Field.Type.lookup:
								LookupField lookupField = (LookupField)sectionsPanel.FindControl(field.Id);
								// The lookup's Value goes to the control as a string, and Text is
								// its shown name.
								lookupField.Value = field.Value.ToString();
								lookupField.Text = field.Text;
								break;

							default:
								CommonField control = (CommonField)sectionsPanel.FindControl(field.Id);
								control.Value = field.Value;
								break;
						}
					}

					// update editable fields in session
					Session["editableFields"] = GetEditableFields(fieldList);

					// show last update if attribute is not empty
					ShowLastUpdate(user);
				}
				else
				{
					// Shown when the ADPerson does not report a valid user. No values are loaded.
					ShowErrorMessage(null, "Unable to retrieve your directory information!");
				}
			}
			catch (Exception ex)
			{
				ShowErrorMessage(ex, "");
			}
		}

		/// <summary>
		/// Editable fields, plus read-only fields that the address set fills in. For example, a
		/// read-only "city" listed in addressSetFields is included, so an address change is still
		/// saved.
		/// </summary>
		private List<Field> GetEditableFields(List<Field> fieldList)
		{
			// get a list of editable fields
			List<Field> editableFields = fieldList.Where(field => field.Editable == true).ToList();

			// if address enabled, add auto updated address fields into list
			if (_addrSettings.Enabled)
			{
				List<string> addressSetFields = (List<string>)Session["addressSetFields"];
				editableFields.AddRange(fieldList.Where(field => field.Editable == false && addressSetFields.Contains(field.Id)).ToList());
			}

			return editableFields;
		}

		/// <summary>
		/// Shows the date part of the audit attribute. UpdateAudit writes it as
		/// "date;user;address", and only the text before the first ';' is shown. Both the enabled
		/// and the showUserLastUpdate switches must be on.
		/// </summary>
		private void ShowLastUpdate(ADPerson user)
		{
			XElement auditing = _appSettings.AuditingAttribute;
			bool auditingEnabled = Utility.IsTrue(auditing.Attribute("enabled").Value);
			bool showLastUpdate = Utility.IsTrue(auditing.Attribute("showUserLastUpdate").Value);
			if (auditingEnabled && showLastUpdate)
			{
				string attribute = auditing.Attribute("attribute").Value;
				if (attribute.Length > 0)
				{
					string lastUpdate = user.GetProperty(attribute);
					if (lastUpdate.Trim().Length > 0)
					{
						lastUpdatePanel.Visible = true;
						var tokens = lastUpdate.Split(';');
						var date = tokens[0];
						lblLastUpdate.Text = auditing.Attribute("text").Value + " " +
											 Utility.GetFullDateTime(date);
					}
				}
			}
		}

		/// <summary>
		/// Puts the controls back to the stored Field values. AddUpdatedField updates those after
		/// each save, so Reset returns to the last saved state, not to the first load. The photo is
		/// touched only when an upload is pending, and that temporary file is deleted.
		/// </summary>
		private void ResetUserProperties()
		{
			// reset previously saved value
			List<Field> editableFields = (List<Field>)Session["editableFields"];
			foreach (Field field in editableFields)
			{
				switch (field.InternalType)
				{
					case Field.Type.photo:
						if (Session["photoPath"] != null)
						{
							PhotoField photo = (PhotoField)sectionsPanel.FindControl(field.Id);

							if (field.Value != null)
							{
								// restore previous value
								photo.SetPhoto((byte[])field.Value);
							}
							else
							{
								// show the default photo
								photo.Url = photo.DefaultPhoto;
							}

							// remove the currently uploaded photo
							Utility.DeletePhoto(Session["photoPath"]);
							Session["photoPath"] = null;
						}
						break;

					case Field.Type.lookup:
						LookupField lookupField = (LookupField)sectionsPanel.FindControl(field.Id);
						lookupField.Text = field.Text;
						lookupField.Value = field.Value.ToString();
						break;

					default:
						CommonField control = (CommonField)sectionsPanel.FindControl(field.Id);
						control.Value = field.Value;
						break;
				}
			}
		}

		/// <summary>
		/// GetUpdatedFields also moves the stored baseline to the new values. When nothing changed,
		/// nothing is written, audited, logged or mailed. The steps after SetProperties run only if
		/// it returns normally.
		/// </summary>
		private void UpdateUserProperties()
		{
			try
			{
				// get updated fields
				List<Field> updatedFields = GetUpdatedFields();

				if (updatedFields.Count > 0)
				{
					ADPerson user = (ADPerson)Session["person"];

					// update properties
					user.SetProperties(updatedFields);

					// update audit
					UpdateAudit(user);

					// update last update if allowed
					ShowLastUpdate(user);

					// xml element: userInformationTab
					XElement detailPageElem = _appSettings.UserInfoTab;

					// write to log file
					WriteToLogFile(updatedFields);

					// send email notification
					SendEmailNotification(detailPageElem.Element("emailNotification"), updatedFields);

					// execute power shell command
					CallPowerShellScript(detailPageElem.Element("powerShell"), _userUpdateScript);

					// update M365 photo
					RegisterAsyncTask(new PageAsyncTask((s, e, cb, st) => { var t = UpdateM365PhotoAsync(); t.ContinueWith(_ => cb(t)); return t; }, ar => ((System.Threading.Tasks.Task)ar).GetAwaiter().GetResult(), null, null));
				}
			}
			catch (Exception ex)
			{
				ErrorMessages errorMessages = new ErrorMessages(_application);

				// Directory errors are turned into the configured messages by matching their text.
				// Any other error is thrown again with only its message, and ToolBar_OnClick shows
				// it.
				if (ex.Message.Contains("General access denied error") 
                    || ex.Message.Contains("Access is denied"))
				{
					throw new Exception(errorMessages.GetServiceAccountAccessDeniedErrorMessage());
				}
				
                if (ex.Message == "The specified directory service attribute or value does not exist")
				{
					throw new Exception(errorMessages.GetInvalidAttributeErrorMessage());
				}
				
                throw new Exception(ex.Message);
			}
			finally
			{
				// Runs whether or not the save worked, so the pending thumbnail is removed. The
				// Microsoft 365 copy in its own folder is not touched here.
				Utility.DeletePhoto(Session["photoPath"]);
				Session["photoPath"] = null;
			}
		}

		/// <summary>
		/// Compares each editable field's control with its stored value. Lookup and plain fields
		/// are compared as strings through Utility.IsEqual, and the photo through
		/// Utility.IsObjectEqual. Only differing fields are returned.
		/// </summary>
		private List<Field> GetUpdatedFields()
		{
			List<Field> updatedFields = new List<Field>();

			List<Field> editableFields = (List<Field>)Session["editableFields"];
			object newValue;
			string newText;
			string countryCode = "";
			foreach (Field field in editableFields)
			{
				newValue = null;
				newText = "";

				switch (field.InternalType)
				{
					case Field.Type.photo:
						// GetUpdatedPhoto returns the old value when nothing was uploaded or
						// removed, so no change is reported then.
						newValue = GetUpdatedPhoto(field.Value);
						if (!Utility.IsObjectEqual(field.Value, newValue))
						{
							AddUpdatedField(updatedFields, field, newValue, newText);
						}
                        break;

					case Field.Type.lookup:
						LookupField lookupField = (LookupField)sectionsPanel.FindControl(field.Id);
						newValue = lookupField.Value;
						newText = lookupField.Text;
						if (!Utility.IsEqual(field.Value.ToString(), newValue.ToString()))
						{
							AddUpdatedField(updatedFields, field, newValue, newText);
						}
						break;

					default:
						CommonField control = (CommonField)sectionsPanel.FindControl(field.Id);
						newValue = control.Value;
						newText = newValue.ToString();
						if (!Utility.IsEqual(field.Value.ToString(), newValue.ToString()))
						{
							// for country, get the current text and set it 
							if (field.Id == "country")
							{
								newText = control.CountryName;
                                countryCode = control.CountryCode;
							}

							AddUpdatedField(updatedFields, field, newValue, newText, countryCode);
						}
						break;
				}
			}

			return updatedFields;
		}

		/// <summary>
		/// The record keeps both the old and the new value and text for the log and the email. The
		/// stored Field is then changed, so the next Save or Reset compares with what was just
		/// written.
		/// </summary>
		private void AddUpdatedField(List<Field> updatedFields, Field field, object newValue, string newText, string countryCode = "")
		{
			updatedFields.Add(new Field
			{
				Id = field.Id,
				Attribute = field.Attribute,
				Label = field.Label,
				OldValue = field.Value,
				OldText = field.Text,
				Value = newValue,
				Text = newText,
				CountryCode = countryCode
			});

			// update field's value
			field.Value = newValue;
			field.Text = newText;
		}

		/// <summary>
		/// Session["photoPath"] has three states. Null means no change, and the old value is
		/// returned. An empty string is treated as removal and returns null. A path gives the bytes
		/// of that thumbnail. The photoUploaded flag tells UpdateM365PhotoAsync whether new bytes
		/// exist.
		/// </summary>
		private object GetUpdatedPhoto(object value)
		{
			object result;

            // check if user has uploaded a new photo. If so, update the photo.
            // if user cropped the current photo, update the photo
			if (Session["photoPath"] != null)
			{
                string photoPath = (string)Session["photoPath"];
                if (photoPath.Length > 0)
                {
                    // if new photo exists, get byte array
                    PhotoField photoField = (PhotoField)sectionsPanel.FindControl("photo");
                    byte[] newPhoto = photoField.GetPhoto(photoPath);
                    photoField.SetPhoto(newPhoto);
                    result = newPhoto;
					Session["photoUploaded"] = true;
				}
                else
                {
                    // if it is empty, photo was removed
                    result = null;
					Session["photoUploaded"] = false;
				}
			}
			else
			{
                // if session variable is null, photo was neither cropped nor removed
                result = value;
				Session["photoUploaded"] = false;
			}

			return result;
		}

		/// <summary>
		/// Writes "sortable date;logged-in id;remote address" into the configured attribute, whose
		/// name is lowercased first. ShowLastUpdate reads the first part back.
		/// </summary>
		private void UpdateAudit(ADPerson user)
		{
			XElement auditing = _appSettings.AuditingAttribute;
			bool auditingEnabled = Utility.IsTrue(auditing.Attribute("enabled").Value);
			if (auditingEnabled)
			{
				string attribute = auditing.Attribute("attribute").Value.ToLower();
				if (attribute.Length > 0)
				{
					StringBuilder lastModifiedByValue = new StringBuilder();
					lastModifiedByValue.Append(Utility.GetSortableDateTime());
					lastModifiedByValue.Append(";");
					lastModifiedByValue.Append((string)Session["loggedInUserId"]);
					lastModifiedByValue.Append(";");
					lastModifiedByValue.Append(Request.ServerVariables["REMOTE_ADDR"]);
					user.SetProperty(attribute, lastModifiedByValue.ToString());
				}
			}
		}

		/// <summary>
		/// Runs only after a new photo was read in this request, with Office365Photo enabled and a
		/// "user" object. The configured attribute maps the account to the Microsoft 365 user.
		/// Failures are shown on the page instead of thrown.
		/// </summary>
		private async Task UpdateM365PhotoAsync()
		{
			if (Session["photoUploaded"] != null && (bool)Session["photoUploaded"])
			{
				XElement office365Photo = _dirSettings.Office365Photo;
				if ((bool)office365Photo.Attribute("enabled")
					&& (string)ViewState["objectType"] == "user")
				{
					RegistryHelper registryHelper = new RegistryHelper();
					ErrorMessages errorMessages = new ErrorMessages(_application);
					string tenantId, clientId, clientSecret;
					if (registryHelper.GetM365Connection(out tenantId, out clientId, out clientSecret))
					{
						ADPerson user = (ADPerson)Session["person"];
						string attribute = office365Photo.Attribute("attribute").Value;
						string userId = user.GetProperty(attribute);
						if (userId.Length > 0)
						{
							// read uploaded photo
							string photoPath = Server.MapPath(_m365PhotoFolder + user.GetProperty("samAccountName") + ".jpg");
							PhotoField photoField = (PhotoField)sectionsPanel.FindControl("photo");
							byte[] photoData = photoField.GetPhoto(photoPath);

							// update M365 photo
							try
							{
								await GraphHelper.UpdatePhotoAsync(tenantId, clientId, clientSecret, userId, photoData);
							}
							catch (Exception ex)
							{
								ShowErrorMessage(null, ex.Message);
                            }
						}
						else
						{
							ShowErrorMessage(null, "The value of " + attribute + " attribute is blank. Cannot map your account to your Microsoft 365 to upload photo.");
						}
					}
					else
					{
						ShowErrorMessage(null, errorMessages.GetMissingM365ConnectionErrorMessage());
					}
				}
			}

			// not forget to reset photoUploaded session variable
			Session["photoUploaded"] = null;
		}

		/// <summary>
		/// Save and Save &amp; Close do nothing when validation fails. Save shows a confirmation
		/// that ConfirmationTimer_Tick hides later. Save &amp; Close and Close release the
		/// session's directory objects. Reset restores the values and then repopulates the subset
		/// lists and phone rules that depend on them.
		/// </summary>
		protected void ToolBar_OnClick(object sender, EventArgs e)
		{
			try
			{
				LinkButton button = (LinkButton)sender;
				string buttonID = button.ID;
				switch (buttonID)
				{
					case "btnSave":	
					case "btnSaveAndClose":
						if (Page.IsValid)
						{
							UpdateUserProperties();

							if (buttonID == "btnSave")
							{
								confirmationPanel.Visible = true;
								confirmationTimer.Enabled = true;
								// Calls the Rebind script with "update" when the response loads in
								// the browser.
								ScriptManager.RegisterStartupScript(this, GetType(), "save", "Rebind('update');", true);
								System.Threading.Thread.Sleep(500);
							}
							else
							{
								DeleteSessionVariables();
								ScriptManager.RegisterStartupScript(this, GetType(), "saveAndClose", "RebindAndClose('update');", true);
							}
						}
						break;

					case "btnReset":
						ResetUserProperties();
						PopulateSubset();
						SetCountryPhoneValidation();
						System.Threading.Thread.Sleep(500);
						break;

					case "btnClose":
						DeleteSessionVariables();
						break;
				}
			}
			catch (Exception ex)
			{
				ShowErrorMessage(ex, "");
			}
		}

		/// <summary>
		/// Delete all session variables
		/// </summary>
		public void DeleteSessionVariables()
		{
			// dispose ADUser object if it exists
			((ADUser)Session["user"])?.Dispose();

			// dispose ADGroup object if it exists
			((ADGroup)Session["adGroup"])?.Dispose();

			// set session variables to null
			Session["person"] = null;
			// Only these keys are cleared. editableFields, photoPath and the group and question
			// keys stay in the session.
			Session["user"] = null;
			Session["adGroup"] = null;
			Session["targetAccount"] = null;
			// With recordId null, the next SwitchRecord keeps nothing for this record before
			// loading another.
			Session["recordId"] = null;
		}

		/// <summary>
		/// The session holds the objects of one opened record at a time (the tabs read them by
		/// these names); those of the record whose window posts back now are put back in place,
		/// and those of the record they replace are kept for its own window.
		/// </summary>
		private void SwitchRecord(string userId)
		{
			string recordId = (string)Session["recordId"];
			// Already the current record, so the session keys are right.
			if (recordId == userId)
			{
				return;
			}

			// Example: window A has record a, and window B opens record b. The keys of a are saved
			// under "record:a" and b starts empty. When A posts back, b's keys go to "record:b"
			// and a's come back.
			if (recordId != null)
			{
				Hashtable record = new Hashtable();
				foreach (string key in _recordKeys)
				{
					record[key] = Session[key];
				}
				Session["record:" + recordId] = record;
			}

			// A record that was never stored gets an empty table, so all of its keys become null.
			Hashtable saved = (Hashtable)Session["record:" + userId] ?? new Hashtable();
			foreach (string key in _recordKeys)
			{
				Session[key] = saved[key];
			}
			// Removed once restored, so each record's objects are stored in only one place.
			Session.Remove("record:" + userId);
			Session["recordId"] = userId;
		}

		/// <summary>
		/// Hides the Save confirmation on the timer's first tick and stops the timer.
		/// </summary>
		protected void ConfirmationTimer_Tick(object sender, EventArgs e)
		{
			confirmationPanel.Visible = false;
			confirmationTimer.Enabled = false;
		}

		/// <summary>
		/// Puts the error panel in place of the whole form, so nothing can be edited until the page
		/// is opened again.
		/// </summary>
		private void ShowErrorMessage(Exception ex, string message)
		{
			// get error message
			ErrorMessages errorMessages = new ErrorMessages();
			lblErrorMessage.Text = errorMessages.GetErrorMessage(ex, message);

			// hide and show the right panel
			errorPanel.Visible = true;
			contentPanel.Visible = false;
		}

		/// <summary>
		/// The subset list maps each parent field ID to one or more child field IDs. Change
		/// handlers must be attached on every request, because event wiring is not kept between
		/// postbacks. Parent lists are bound only on first load. A parent not on the page is
		/// skipped.
		/// </summary>
		private void InitializeSubset()
		{
			if (_subsetSettings.Enabled)
			{
				NameValueCollection subsetList;
				if (!Page.IsPostBack)
				{
					subsetList = _subsetSettings.GetSubsetList();
					Session["subsetList"] = subsetList;
				}
				else
				{
					subsetList = (NameValueCollection)Session["subsetList"];
				}

				foreach (var parentId in subsetList.AllKeys)
				{
					// update parent field
					CommonField parentField = (CommonField)sectionsPanel.FindControl(parentId);

					if (parentField != null)
					{
						parentField.AutoPostBack = true;
						parentField.EventHandler += delegate (object sender, EventArgs e)
						{
							// The handler captures this iteration's parentId, so each parent
							// updates only its own children.
							SubsetField_eventHandler(sender, e, parentId);
						};

						// set values for parent field. The child field values will be set once the trigger event is fired
						if (!Page.IsPostBack)
						{
							// for country, get the value from directory settings
							if (parentId != "country")
							{
								parentField.DataSource = _subsetSettings.GetParentDataSource(parentId);
							}
							else
							{
								parentField.DataSource = _dirSettings.GetCountryValueList(parentId);
							}
						}
                    }
				}
			}
		}

		/// <summary>
		/// After values are loaded or reset, binds each child list to the rows that match the
		/// parent's current value, then reselects the child's SubsetValue. Index 0 is the empty
		/// entry, so SelectedIndex &gt; 0 means a parent value is chosen.
		/// </summary>
		private void PopulateSubset()
		{
			if (_subsetSettings.Enabled)
			{
				NameValueCollection subsetList = (NameValueCollection)Session["subsetList"];

				// for each subset, update child dropdownlist
				foreach (var parentId in subsetList.AllKeys)
				{
					// update parent field
					CommonField parentField = (CommonField)sectionsPanel.FindControl(parentId);
					if (parentField != null)
					{
						// update all child fields
						var childIds = subsetList.GetValues(parentId);
						foreach (var childId in childIds)
						{
							CommonField childField = (CommonField)sectionsPanel.FindControl(childId);
							if (parentField.SelectedIndex > 0 && childField != null)
							{
								// get match datatable
								if (_subsetSettings.FindMatchSubset(parentId, childId, parentField.Value.ToString(), out DataTable dtMatchSubset))
								{
									// bind child field with datasource
									childField.DataSource = dtMatchSubset;

									// set default selected value
									if (childField.SubsetValue.Length > 0)
									{
										childField.Value = childField.SubsetValue;
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Rebinds and reselects the children of the parent that changed. A cleared parent sets
		/// each child back to the empty entry.
		/// </summary>
		protected void SubsetField_eventHandler(object sender, EventArgs e, string parentId)
		{
			try
			{
				// declare variables
				CommonField parentField = (CommonField)sectionsPanel.FindControl(parentId);
				NameValueCollection subsetList = (NameValueCollection)Session["subsetList"];
				var childIds = subsetList.GetValues(parentId);

				if (childIds != null)
				{
					// update child dropdownlist
					foreach (var childId in childIds)
					{
						CommonField childField = (CommonField)sectionsPanel.FindControl(childId);
						if (childField != null)
						{
							if (parentField.SelectedIndex > 0)
							{
								// get match datatable
								if (_subsetSettings.FindMatchSubset(parentId, childId, parentField.Value.ToString(), out DataTable dtMatchSubset))
								{
									// bind child field with datasource
									childField.DataSource = dtMatchSubset;

									// if datatable has more than 2 rows, default to an empty selection
									if (dtMatchSubset.Rows.Count > 2)
									{
										childField.SelectedIndex = 0;
									}
									else
									{
										// if the child has its own subset or (with address enabled and childField is the address parent field), set selected index to 0 which is empty selection
										// otherwise set selected index to 1 which is the first value of the subset
										if (subsetList[childId] != null || (_addrSettings.Enabled && Utility.IsEqual(_addrSettings.ParentField, childId)))
										{
											childField.SelectedIndex = 0;
										}
										else
										{
											childField.SelectedIndex = 1;
										}
									}
								}
							}
							else
							{
								// select the first item
								childField.SelectedIndex = 0;
							}
							System.Threading.Thread.Sleep(500);
						}
					}
				}
			}
			catch (Exception ex)
			{
				ShowErrorMessage(ex, "");
			}
		}

		/// <summary>
		/// The address parent posts back and gets its handler on every request. Its list and the
		/// child field IDs are stored only on first load, and the handler, GetEditableFields and
		/// AddAjaxSettings read them.
		/// </summary>
		private void InitializeAddressSet()
		{
			if (_addrSettings.Enabled)
			{
				CommonField parentField = (CommonField)sectionsPanel.FindControl(_addrSettings.ParentField);
				if (parentField != null)
				{
					parentField.AutoPostBack = true;
					parentField.EventHandler += AddressSetField_eventHandler;

					// this is only at the initial page load, not postback
					if (!Page.IsPostBack)
					{
						// set values for parent field. The child field values will be set once the trigger event is fired
						parentField.DataSource = _addrSettings.GetDataSource();

						// get and store all the child fields associated with the parent field in a session variable
						Session["addressSetFields"] = _addrSettings.GetChildFields();
					}
				}
			}
		}

		/// <summary>
		/// A matched parent value writes each mapped child value. No match clears every address
		/// child. Phone rules are recomputed afterwards.
		/// </summary>
		protected void AddressSetField_eventHandler(object sender, EventArgs e)
		{
			try
			{
				// update child controls
				CommonField parentField = (CommonField)sectionsPanel.FindControl(_addrSettings.ParentField);
				if (_addrSettings.FindMatchValue(parentField.Value.ToString(), out Dictionary<string, string> dicValues))
				{
					foreach (KeyValuePair<string, string> dicValue in dicValues)
					{
						// update child field with mapped value
						SetFieldValue(dicValue.Key, dicValue.Value);
					}
				}
				else
				{
					// if no match, clear child field
					var addressSetFields = (List<string>)Session["addressSetFields"];
					foreach (var childId in addressSetFields)
					{
						SetFieldValue(childId, "");
					}
				}

				// update country phone validation
				SetCountryPhoneValidation();

				// add a delay to show the updates
				System.Threading.Thread.Sleep(500);
			}
			catch (Exception ex)
			{
				ShowErrorMessage(ex, "");
			}
		}

		/// <summary>
		/// An ID with no control on the page is ignored, so mappings may name fields that are not
		/// shown.
		/// </summary>
		private void SetFieldValue(string id, string value)
		{
			CommonField control = (CommonField)sectionsPanel.FindControl(id);
			if (control != null)
			{
				control.Value = value;
			}
		}

		/// <summary>
		/// On first load only. When the stored address children differ from what the selected
		/// parent maps to, the parent and its children are cleared so a consistent address has to
		/// be picked. Children missing from the page are not compared, and a parent value with no
		/// mapping is left as it is.
		/// </summary>
		private void ClearAddressOnNoMatch()
		{
			if (_addrSettings.Enabled && _addrSettings.ClearOnNoMatch)
			{
				// get parent id
				var parentId = _addrSettings.ParentField;

				CommonField parentField = (CommonField)sectionsPanel.FindControl(parentId);

				// inner values are bound
				if (parentField != null)
				{
					// inner values are bound and selected value is not empty
					if (parentField.SelectedIndex > 0)
					{
						if (_addrSettings.FindMatchValue(parentField.Value.ToString(), out Dictionary<string, string> dicValues))
						{
							// check if all child fields are matched with the expected values
							bool addressMatched = true;
							CommonField childField;
							foreach (KeyValuePair<string, string> dicValue in dicValues)
							{
								childField = (CommonField)sectionsPanel.FindControl(dicValue.Key);
								if (childField != null)
								{
									// child's value doesn't match the expected value
									if (!Utility.IsEqual(childField.Value.ToString(), dicValue.Value))
									{
										addressMatched = false;
										break;
									}
								}
							}
                             
							if (!addressMatched)
							{
								// clear parent and child fields
								SetFieldValue(parentId, "");
								foreach (KeyValuePair<string, string> dicValue in dicValues)
								{
									SetFieldValue(dicValue.Key, "");
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// The country field posts back on change, and Country_eventHandler recomputes the phone
		/// rules.
		/// </summary>
		private void InitializeCountryPhoneValidation(CommonField countryField)
		{
			// update the child controls
			countryField.AutoPostBack = true;
			countryField.EventHandler += Country_eventHandler;
		}

		private void Country_eventHandler(object sender, EventArgs e)
		{
			// update country phone validation
			SetCountryPhoneValidation();
		}

		/// <summary>
		/// Takes the selected country's regex and message from the directory settings. The message
		/// goes into the "telephonesNote" note, and the regex goes to every listed phone field on
		/// the page. An empty regex removes validation from those fields. Example error text: the
		/// field's label, the configured regex message, then the country message.
		/// </summary>
		private void SetCountryPhoneValidation()
		{
			// get regex, example, and message from directory settings
			CommonField countryField = (CommonField)sectionsPanel.FindControl("country");
			if (countryField != null && countryField.SetPhoneValidation)
			{
				string message;
				var regexValidation = _dirSettings.GetRegexValidation((string)countryField.Value, out message);

				// update note field
				NoteField telephoneNoteField = (NoteField)sectionsPanel.FindControl("telephonesNote");
				telephoneNoteField.NoteMessage = message;

				// update relatd telephone fields
				var phonefields = _dirSettings.GetCountryPhoneValidationList();
				foreach (var phoneField in phonefields)
				{
					CommonField control = (CommonField)sectionsPanel.FindControl(phoneField);
					if (control != null)
					{
						if (regexValidation.Length > 0)
						{
							control.RegexValidation = regexValidation;
							control.RegexErrorMessage = control.Label + _appSettings.RegularExpressionErrorMessage + message;
						}
						else
						{
							control.RegexValidation = "";
							control.RegexErrorMessage = "";
						}
					}
				}
			}
		}

		/// <summary>
		/// The assistant lookup posts back on change, and AssistantField_eventHandler fills the
		/// assistant phone.
		/// </summary>
		private void InitializeAssistantPhoneSet(LookupField assistantField)
		{
			assistantField.AutoPostBack = true;
			assistantField.EventHandler += AssistantField_eventHandler;
		}

		/// <summary>
		/// Looks the chosen assistant up in the directory, through the global catalog if the lookup
		/// uses it, and copies the assistant's office phone. An empty lookup clears the phone.
		/// Nothing happens when no "assistantphone" field is on the page.
		/// </summary>
		private void AssistantField_eventHandler(object sender, EventArgs e)
		{
			try
			{
				// update child controls
				LookupField assistant = (LookupField)sectionsPanel.FindControl("assistant");
				CommonField assistantPhone = (CommonField)sectionsPanel.FindControl("assistantphone");

				if (assistantPhone != null)
				{
					if (assistant.Value.Length > 0)
					{
						ADPerson assistantUser = new ADPerson(_application, (string)Session["domainName"], assistant.Value, assistant.UseGlobalCatalog);
						assistantPhone.Value = assistantUser.OfficePhone;
					}
					else
					{
						assistantPhone.Value = "";
					}
					// add a delay to show the updates
					System.Threading.Thread.Sleep(500);
				}
			}
			catch (Exception ex)
			{
				ShowErrorMessage(ex, "");
			}
		}

		/// <summary>
		/// Telerik Ajax settings say which controls a trigger's request redraws: subset parent to
		/// child combo boxes, address parent to child input panels (and the telephones panel under
		/// phone validation), country to the telephones panel, and assistant to the assistant phone
		/// panel. The mappings are added on every request.
		/// </summary>
		private void AddAjaxSettings()
		{
			RadAjaxManager radAjaxManager = RadAjaxManager.GetCurrent(Page);
			radAjaxManager.AjaxRequest += new RadAjaxControl.AjaxRequestDelegate(AjaxManager_AjaxRequest);

			if (_subsetSettings.Enabled)
			{
				NameValueCollection subsetList = (NameValueCollection)Session["subsetList"];
				foreach (var parentId in subsetList.AllKeys)
				{
					// update the child controls
					CommonField parentField = (CommonField)sectionsPanel.FindControl(parentId);
					if (parentField != null)
					{
						// The parent and child controls are assumed to render an "inputComboBox".
						RadComboBox parentComboBox = (RadComboBox)parentField.FindControl("inputComboBox");

						// update child controls associated with the trigger field
						var childIds = subsetList.GetValues(parentId);
						foreach (var childId in childIds)
						{
							CommonField childField = (CommonField)sectionsPanel.FindControl(childId);
							if (childField != null)
							{
								RadComboBox childComboBox = (RadComboBox)childField.FindControl("inputComboBox");
								ajaxManagerProxy.AjaxSettings.AddAjaxSetting(parentComboBox, childComboBox, smallLoadingPanel);
							}
						}
					}
				}
			}

			if (_addrSettings.Enabled)
			{
				// update the child controls
				CommonField parentField = (CommonField)sectionsPanel.FindControl(_addrSettings.ParentField);
				if (parentField != null)
				{
					RadComboBox parentComboBox = (RadComboBox)parentField.FindControl("inputComboBox");

					var addressSetFields = (List<string>)Session["addressSetFields"];
					Panel childInputPanel;
					foreach (var childId in addressSetFields)
					{
						CommonField childField = (CommonField)sectionsPanel.FindControl(childId);
						if (childField != null)
						{
							childInputPanel = (Panel)childField.FindControl("inputPanel");
							ajaxManagerProxy.AjaxSettings.AddAjaxSetting(parentComboBox, childInputPanel, smallLoadingPanel);
						}
					}

					CommonField countryField = (CommonField)sectionsPanel.FindControl("country");
					if (countryField != null && countryField.SetPhoneValidation)
					{
						Panel telephonesPanel = (Panel)sectionsPanel.FindControl("telephonesPanel");
						ajaxManagerProxy.AjaxSettings.AddAjaxSetting(parentComboBox, telephonesPanel);
					}
				}
			}

			CommonField phoneField = (CommonField)sectionsPanel.FindControl("country");
			if (phoneField != null && phoneField.SetPhoneValidation)
			{
				RadComboBox countryComboBox = (RadComboBox)phoneField.FindControl("inputComboBox");
				Panel telePhonesPanel = (Panel)sectionsPanel.FindControl("telephonesPanel");
				ajaxManagerProxy.AjaxSettings.AddAjaxSetting(countryComboBox, telePhonesPanel);
			}

			LookupField assistant = (LookupField)sectionsPanel.FindControl("assistant");
			CommonField assistantPhone = (CommonField)sectionsPanel.FindControl("assistantphone");
			if (assistant != null && assistant.SetAssistantPhone && assistantPhone != null)
			{
				RadComboBox assistantComboBox = (RadComboBox)assistant.FindControl("inputComboBox");
				Panel assistantPhonePanel = (Panel)assistantPhone.FindControl("inputPanel");
				ajaxManagerProxy.AjaxSettings.AddAjaxSetting(assistantComboBox, assistantPhonePanel, smallLoadingPanel);
			}
		}

		/// <summary>
		/// A list of changed fields gives a per-field log. A null list logs the single action in
		/// fieldName, as the deletion handler does.
		/// </summary>
		private void WriteToLogFile(List<Field> updatedFields, string fieldName = "")
		{
			XElement auditingLogFile = _appSettings.AuditingLogFile;
			if (Utility.IsTrue(auditingLogFile.Attribute("enabled").Value))
			{
				LogFileGenerator logFile = new LogFileGenerator(_application,
																(string)Session["logFileFolder"],
																(string)Session["logFileHeader"],
																(string)Session["loggedInUserId"],
																Request.ServerVariables["REMOTE_HOST"],
																Request.ServerVariables["REMOTE_ADDR"],
																(string)Session["targetAccount"]);
				if (updatedFields != null)
				{
					logFile.CreateLogFile(updatedFields);
				}
				else
				{
					// for user deletion || group deletion || password change
					logFile.CreateLogFile(fieldName);
				}
			}
		}

		/// <summary>
		/// The template folder follows the element's parent. userInformationTab uses
		/// ~/EmailTemplates/ and mails only when fields changed. userDeletion uses the
		/// advanced-mode folder and always mails.
		/// </summary>
		private void SendEmailNotification(XElement emailNotification, List<Field> updatedFields = null)
		{
			if (Utility.IsTrue(emailNotification.Attribute("enabled").Value))
			{
				ADPerson user = (ADPerson)Session["person"];
				if (emailNotification.Parent.Name == "userInformationTab") // user profile
				{
					if (updatedFields != null && updatedFields.Count > 0)
					{
						EmailGenerator emailGenerator = new EmailGenerator(user,
																		   _appSettings.EmailSmtp,
																		   emailNotification,
																		   Server.MapPath(_emailFolder),
																		   (string)Session["loggedInUserName"],
																		   null);
						emailGenerator.SendEmail(updatedFields, "$updatesTable", true, true, true, null, "");
					}
				}
				else if (emailNotification.Parent.Name == "userDeletion") // user deletion
				{
					EmailGenerator emailGenerator = new EmailGenerator(user,
																	   _appSettings.EmailSmtp,
																	   emailNotification,
																	   Server.MapPath(_advModeEmailFolder),
																	   (string)Session["loggedInUserName"],
																	   null);
					emailGenerator.SendEmail("");
				}
			}
		}

		#region Photo Upload Modal

		/// <summary>
		/// Hidden fields pass the size limit, crop switch and error texts to the browser.
		/// requireCrop is lowercased to "true" or "false".
		/// </summary>
		private void InitializePhotoUpload()
		{
			XElement photoUpload = _appSettings.PhotoUpload;

			// read values for photo upload
			maxFileSize.Value = _appSettings.PhotoUploadMaxFileSize.ToString();
			requireCrop.Value = photoUpload.Attribute("requireCrop").Value.ToLower();
			lblPhotoUploadTitle.Text = photoUpload.Attribute("title").Value;
			lblUploadInstruction.Text = photoUpload.Attribute("uploadInstruction").Value;

			// update button text
			btnBrowsePhoto.InnerHtml = photoUpload.Attribute("selectButtonText").Value;
			btnCancelPhoto.InnerHtml = photoUpload.Attribute("cancelButtonText").Value;
			btnSetPhoto.Text = photoUpload.Attribute("setPhotoButtonText").Value;

			// update error messages
			invalidFileExtension.Value = photoUpload.Attribute("invalidFileExtensionErrorMessage").Value;
			invalidFileSize.Value = photoUpload.Attribute("invalidFileSizeErrorMessage").Value;
		}

		/// <summary>
		/// Subscribed in AddAjaxSettings. It does nothing.
		/// </summary>
		protected void AjaxManager_AjaxRequest(object sender, AjaxRequestEventArgs e)
		{
		}

		/// <summary>
		/// The upload is saved under a new name. When the browser filled in W and H, it is cropped
		/// first, and then a thumbnail is made. The upload and the cropped file are deleted, and
		/// only the thumbnail stays pending until Save or Reset.
		/// </summary>
		protected void SetPhotoButton_Click(object sender, EventArgs e)
		{
			try
			{
				if (photoUpload.HasFile)
				{
					// get a server-generated name for the uploaded file
					var fileName = GetUploadFileName(photoUpload.PostedFile.FileName);
					string uploadedPhotoPath = Server.MapPath(_photoFolder + fileName);

					// save uploaded photo
					photoUpload.SaveAs(uploadedPhotoPath);

					// if crop was required and crop values were populated
					if (W.Value.Length > 0 && H.Value.Length > 0)
					{
						SetPhoto(CropPhoto(uploadedPhotoPath, fileName));
					}
					else
					{
						SetPhoto(uploadedPhotoPath);
					}

					// delete uploaded photo
					Utility.DeleteFile(uploadedPhotoPath);

					// close modal using JavaScript
					ScriptManager.RegisterStartupScript(this, GetType(), "ClosePhotoUploadModal", "ClosePhotoUploadModal();", true);
				}
			}
			catch(Exception ex)
			{
				// File access failures give messages starting "Access to the path", shown as the
				// photo-folder message.
				if(ex.Message.Contains("Access to the path"))
				{
					ErrorMessages errorMessages = new ErrorMessages(_application);
					ShowPhotoUploadErrorMessage(null, errorMessages.GetPhotoFolderAccessDeniedErrorMessage());
				}
				else
				{
					ShowPhotoUploadErrorMessage(ex, "");
				}
			}
		}

		/// <summary>
		/// Keeps only the extension of the posted name. Example: "C:\pics\me.png" gives 32 hex
		/// digits plus ".png".
		/// </summary>
		private static string GetUploadFileName(string postedFileName)
		{
			string extension = Path.GetExtension(Path.GetFileName(postedFileName) ?? "");
			return Guid.NewGuid().ToString("N") + extension;
		}

		/// <summary>
		/// Session["photoPath"] is set only when the thumbnail file exists, and GetUpdatedPhoto
		/// takes that as a new photo. The input file is deleted either way.
		/// </summary>
		private void SetPhoto(string inputFile)
		{
			// create thumbnail
			string thumbPhotoFile = CreateThumbnailPhoto(inputFile);
			string thumbPhotoPath = Server.MapPath(_photoFolder + thumbPhotoFile);

			if (File.Exists(thumbPhotoPath))
			{
				// save sessions
				Session["photoPath"] = thumbPhotoPath;

				// show thumbnail photo
				PhotoField photo = (PhotoField)sectionsPanel.FindControl("photo");
				photo.Url = _photoFolder + thumbPhotoFile;
			}

			// delete input file
			Utility.DeleteFile(inputFile);
		}

		/// <summary>
		/// The crop fields can hold decimals. Convert.ToDecimal reads them with the server culture,
		/// and the int cast cuts off the fraction, so "120.7" becomes 120.
		/// </summary>
		private string CropPhoto(string inputFile, string fileName)
		{
			// set crop values
			string croppedPhotoPath = Server.MapPath(_photoFolder + "Cropped_" + fileName);

			// cast strings to decimals first and then to integers
			int width = (int)Convert.ToDecimal(W.Value);
			int height = (int)Convert.ToDecimal(H.Value);
			int x = (int)Convert.ToDecimal(X.Value);
			int y = (int)Convert.ToDecimal(Y.Value);

			// create crop photo
			PhotoGenerator inputPhoto = new PhotoGenerator(inputFile, croppedPhotoPath, width, height);
			inputPhoto.CropPhoto(x, y);

			return croppedPhotoPath;
		}

		/// <summary>
		/// The name is the account name for users, or the distinguished name for other objects,
		/// plus a random number from 0 to 9999. For example, "jdoe_4821.jpg". Its size and quality
		/// come from the photo control.
		/// </summary>
		private string CreateThumbnailPhoto(string inputFile)
		{
			// get target user info
			string targetUser;
			bool isUser = (string)ViewState["objectType"] == "user";
			if (isUser)
			{
				ADUser user = (ADUser)Session["user"];
				targetUser = user.SamAccountName;
			}
			else
			{
				targetUser = (string)ViewState["userId"];
			}

			// get random number
			Random random = new Random();

			// create thumbnail photo with random name
			string thumbPhotoFile = targetUser + "_" + random.Next(10000).ToString() + ".jpg";
			string thumbPhotoPath = Server.MapPath(_photoFolder + thumbPhotoFile);
			PhotoField photo = (PhotoField)sectionsPanel.FindControl("photo");
			PhotoGenerator thumbPhoto = new PhotoGenerator(inputFile, thumbPhotoPath, photo.Width, photo.Height, photo.Quality);
			thumbPhoto.CreateThumbnail();

			// also create another photo for M365 profile photo
			XElement office365Photo = _dirSettings.Office365Photo;
			if ((bool)office365Photo.Attribute("enabled") && isUser)
			{
				// Written again on every upload under a fixed name, which UpdateM365PhotoAsync
				// reads, with its own size and quality settings.
				thumbPhotoPath = Server.MapPath(_m365PhotoFolder + targetUser + ".jpg");    // photo name should match user's samAccountName
				thumbPhoto = new PhotoGenerator(inputFile, thumbPhotoPath, (int)office365Photo.Attribute("width")
																		 , (int)office365Photo.Attribute("height")
																		 , (int)office365Photo.Attribute("quality"));
				thumbPhoto.CreateThumbnail();
			}

			return thumbPhotoFile;
		}

		/// <summary>
		/// Shows the error only inside the upload modal and leaves the main form alone.
		/// </summary>
		private void ShowPhotoUploadErrorMessage(Exception ex, string message)
		{
			// get error message
			ErrorMessages errorMessages = new ErrorMessages();
			lblPhotoUploadError.Text = errorMessages.GetErrorMessage(ex, message);

			// hide and show the right panel
			photoUploadErrorPanel.Visible = true;
			photoUploadContentPanel.Visible = false;
		}

		#endregion

		#region User Deletion Modal

		/// <summary>
		/// The Delete button shows only when InitializeTabs allowed deletion, and its caption is
		/// appended to the markup text.
		/// </summary>
		private void InitializeUserDeletion(bool enabled)
		{
			if (enabled)
			{
				var userDeletion = _advancedModeSettings.UserDeletion;
				btnDelete.Visible = true;
				btnDelete.InnerHtml += userDeletion.Attribute("deleteButtonText").Value;
				lblDeleteTitle.Text = userDeletion.Attribute("title").Value;
				lblDeleteMessage.Text = userDeletion.Attribute("deleteUserMessage").Value;
				btnConfirmDeletion.Text = userDeletion.Attribute("okButtonText").Value;
				btnCancelDeletion.InnerText = userDeletion.Attribute("cancelButtonText").Value;
			}
			else
			{
				btnDelete.Visible = false;
			}
		}

		/// <summary>
		/// The view state flags are checked again on the server. With soft deletion off the object
		/// is deleted. Otherwise each configured step runs in turn, and an earlier step is not
		/// undone when a later one throws. The log, email, script and session release follow either
		/// path.
		/// </summary>
		protected void ConfirmDeletionButton_Click(object sender, EventArgs e)
		{
			if (Convert.ToBoolean(ViewState["advancedMode"]))
			{
				if (Convert.ToBoolean(ViewState["userDeletion"]))
				{
					try
					{
						ADPerson user = (ADPerson)Session["person"];
						ADUser aduser = (ADUser)Session["user"];

						// start soft deletion
						XElement softDeletion = _advancedModeSettings.SoftDeletion;
						if (!(bool)softDeletion.Attribute("enabled"))
						{
							// actual deletion
							user.Delete();
						}
						else
						{
							// for user, disable user
							if ((string)ViewState["objectType"] == "user" 
                                && (bool)softDeletion.Attribute("disableUser"))
							{
								aduser.AccountEnabled = false;
							}

							// hide from Exchange GAL
							if ((bool)softDeletion.Attribute("hideFromExchangeGAL"))
							{
								user.SetProperty("msExchHideFromAddressLists", true);
							}

							// remove from groups
							if ((bool)softDeletion.Attribute("removeFromAllGroups"))
							{
								ADGroup adGroup = (ADGroup)Session["adGroup"];
								Dictionary<string, string> userGroups = adGroup.GetUserGroups(false);
								adGroup.RemoveGroups(userGroups);
							}

							// update note section
							XElement noteElem = softDeletion.Element("deletionNote");
							if ((bool)noteElem.Attribute("enabled"))
							{
								string noteText = noteElem.Attribute("text").Value;
								// $date becomes the server's local time in its default format, and
								// $user becomes the logged-in id.
								noteText = noteText.Replace("$date", DateTime.Now.ToString());
								noteText = noteText.Replace("$user", (string)Session["loggedInUserId"]);
								user.SetProperty(noteElem.Attribute("attribute").Value, noteText);
							}

							// update additional note section
							XElement additionalNoteElem = softDeletion.Element("additionalDeletionNote");
							if ((bool)additionalNoteElem.Attribute("enabled"))
							{
								user.SetProperty(additionalNoteElem.Attribute("attribute").Value, additionalNoteElem.Attribute("text").Value);
							}

							// move user object to another OU
							XElement moveToOu = softDeletion.Element("moveToOu");
							string ouName = moveToOu.Attribute("ouName").Value;
							// The move needs both the switch and a non-empty OU name, and an OU
							// that does not exist throws the configured message.
							if ((bool)moveToOu.Attribute("enabled") && ouName.Length > 0)
							{
								// check if specified OU exists
								string formattedOu = Utility.GetFormattedOu(ouName);
								ADHelper adHelper = new ADHelper(_application, (string)Session["domainName"]);
								if (adHelper.DoesOuExist(formattedOu))
								{
									user.MoveOu(formattedOu);
								}
								else
								{
									ErrorMessages errorMessages = new ErrorMessages();
									throw new Exception(errorMessages.GetInvalidOuNameErrorMessage(ouName));
								}
							}
						}

						XElement userDeletion = _advancedModeSettings.UserDeletion;

						// write to log file
						WriteToLogFile(null, userDeletion.Attribute("title").Value);

						// send email notification
						SendEmailNotification(userDeletion.Element("emailNotification"));

						// execute power shell command
						CallPowerShellScript(userDeletion.Element("powerShell"), _userDeletionScript);

						// release the session's directory objects, as Close does
						DeleteSessionVariables();

						// close modal
						ScriptManager.RegisterStartupScript(this, GetType(), "saveAndClose", "RebindAndClose('delete');", true);
					}
					catch (Exception ex)
					{
						ShowErrorMessage(ex, "");
					}
				}
			}
		}

		/// <summary>
		/// Runs the script at the mapped path with the object's distinguished name and type.
		/// includeCredentials is read from that attribute, or from "includeCredentails" when it is
		/// missing. Errors are thrown again with only their message.
		/// </summary>
		private void CallPowerShellScript(XElement powerShell, string psScript)
		{
			try
			{
				// only run if enabled
				if ((bool)powerShell.Attribute("enabled"))
				{
					PowerShellHelper powerShellHelper = new PowerShellHelper(_application, (string)Session["domainName"]);

					// check which name is being used on power shell script element
					bool includeCredentials;
					if (powerShell.Attribute("includeCredentials") != null)
					{
						includeCredentials = (bool)powerShell.Attribute("includeCredentials");
					}
					else
					{
						includeCredentials = (bool)powerShell.Attribute("includeCredentails");
					}

					powerShellHelper.RunPowerShellScript(Server.MapPath(psScript),
														 (string)ViewState["userId"],
														 (string)ViewState["objectType"],
														 includeCredentials);
				}
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message);
			}
        }
        #endregion
        #region Private members

        /// <summary>
        /// Passed to the helper classes.
        /// </summary>
        private readonly Utility.Application _application = Utility.Application.DirectoryManager;
        /// <summary>
        /// Decrypts the query string in InitializeVariables.
        /// </summary>
        private const string _qsKey = "QUERY_STRING_KEY_PLACEHOLDER";
        private AppSettings _appSettings;
        private DirectorySettings _dirSettings;
        private SubsetSettings _subsetSettings;
        private AddressSettings _addrSettings;
        private AdvancedModeSettings _advancedModeSettings;
        /// <summary>
        /// Virtual paths, mapped with Server.MapPath where they are used.
        /// </summary>
        private const string _photoFolder = "~/Photos/";
        private const string _m365PhotoFolder = "~/Photos/M365/";
        private const string _emailFolder = "~/EmailTemplates/";
        private const string _advModeEmailFolder = "~/AdvancedMode/EmailTemplates/";
        private const string _logFileFolder = "~/Logs/";
        private const string _userUpdateScript = "~/Scripts/PowerShell/UserUpdate.ps1";
        private const string _userDeletionScript = "~/AdvancedMode/PowerShell/UserDeletion.ps1";
        /// <summary>
        /// Session keys that belong to one opened record and that SwitchRecord moves together.
        /// originalGroups, availableGroups, securityQuestions and answerList are not set on this
        /// page but still travel with the record.
        /// </summary>
        private static readonly string[] _recordKeys = { "person", "user", "adGroup", "targetAccount", "editableFields", "photoPath",
                                                         "originalGroups", "availableGroups", "securityQuestions", "answerList" };

        /// <summary>
        /// Appended to a field label to build its required-field message.
        /// </summary>
        private string _requiredErrorMessage;

        #endregion

        #region Controls

        protected HtmlGenericControl photoUploadPanel;
        protected Label lblPhotoUploadTitle;
        protected Panel photoUploadContentPanel;
        protected HtmlButton btnBrowsePhoto;
        protected FileUpload photoUpload;
        protected Label lblUploadInstruction;
        protected Panel photoUploadErrorPanel;
        protected Label lblPhotoUploadError;
        protected Button btnSetPhoto;
        protected HtmlButton btnCancelPhoto;
        protected HiddenField maxFileSize;
        protected HiddenField requireCrop;
        protected HiddenField invalidFileExtension;
        protected HiddenField invalidFileSize;
        /// <summary>
        /// X, Y, W and H hold the crop rectangle from the browser. Empty W or H means no crop.
        /// </summary>
        protected HiddenField X;
        protected HiddenField Y;
        protected HiddenField W;
        protected HiddenField H;
        protected Label lblDeleteTitle;
        protected Label lblDeleteMessage;
        protected Button btnConfirmDeletion;
        protected HtmlButton btnCancelDeletion;
        protected Panel toolBarPanel;
        protected LinkButton btnSave;
        protected LinkButton btnSaveAndClose;
        protected LinkButton btnReset;
        protected HtmlButton btnPrint;
        protected HtmlButton btnDelete;
        protected LinkButton btnClose;
        protected Panel userInfoPanel;
        protected Panel contentPanel;
        protected ValidationSummary validationSummary;
        protected Panel confirmationPanel;
        protected Label lblConfirmationMessage;
        protected Panel sectionsPanel;
        protected Panel lastUpdatePanel;
        protected Label lblLastUpdate;
        protected Panel errorPanel;
        protected Label lblErrorMessage;
        protected RadAjaxManagerProxy ajaxManagerProxy;
        protected RadAjaxLoadingPanel loadingPanel;
        protected RadAjaxLoadingPanel smallLoadingPanel;
        protected System.Web.UI.WebControls.Image loadingImage;
        protected System.Web.UI.Timer confirmationTimer;
        protected RadCodeBlock userInfoCodeBlock;
        protected PasswordMgmt passwordMgmt;
        protected IdentityVerification IdentityVerification;
        protected AccountMgmt accountMgmt;
        protected GroupMgmt groupMgmt;

        #endregion

        #region Instance variables

        /// <summary>
        /// Typed access to the DetailPage master, used for the title and the tab flags.
        /// </summary>
        public DetailPage Master
        {
            get { return (DetailPage)base.Master; }
        }

        #endregion

    }
}
