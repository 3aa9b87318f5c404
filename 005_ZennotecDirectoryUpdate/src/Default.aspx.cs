/*
 * Shows the signed-in Windows user a form of their own directory attributes, lets them edit the
 * allowed ones and writes the changes back. On the first request it reads four XML settings files,
 * resolves the user's domain, checks the license, and caches the user objects, the section and
 * field definitions and the editable-field baseline in session. It then builds the field controls
 * into sectionsPanel and fills them from the directory. Because those controls are created in
 * code, every postback rebuilds them from the session copies before any event handler runs. On
 * update, changed fields are diffed against the session baseline, written to the directory (and
 * optionally to an account-domain user), then logged, emailed and passed to a PowerShell script,
 * and a new photo is pushed to Microsoft 365 in an async page task. Subset, address-set, country
 * and assistant combos post back to refill dependent controls, and Telerik Ajax settings decide
 * which panels refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using System.DirectoryServices.AccountManagement;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.IO;
using Telerik.Web.UI;

using Zennotec.Common;

namespace Zennotec.DirectoryUpdate
{
    public partial class Default : System.Web.UI.Page
    {
        /// <summary>
        /// Passed to the registry, license, error-message and directory helpers, so each of them
        /// reads this product's configuration and wording.
        /// </summary>
        private readonly Utility.Application _application = Utility.Application.DirectoryUpdate;
        /// <summary>
        /// The four settings objects below are recreated from their XML files in Page_Load on every
        /// request, since a new page instance serves each request and these fields are not
        /// persisted.
        /// </summary>
        private AppSettings _appSettings;
        private DirectorySettings _dirSettings;
        private AddressSettings _addrSettings;
        private SubsetSettings _subsetSettings;

        /// <summary>
        /// Both the temporary uploads and the generated thumbnails live in this folder;
        /// GetPhotoFilePath refuses any name that would resolve outside it.
        /// </summary>
        private const string _photoFolder = "~/Photos/";
        /// <summary>
        /// Holds one copy per user, named userName.jpg and overwritten on each upload;
        /// UpdateM365PhotoAsync reads it back under the same name.
        /// </summary>
        private const string _m365PhotoFolder = "~/Photos/M365/";
        private const string _emailFolder = "~/EmailTemplates/";
        private const string _logFileFolder = "~/Logs/";
        /// <summary>
        /// Run by CallPowerShellScript after a successful update when PowerShell is enabled in
        /// AppSettings.
        /// </summary>
        private const string _psScript = "~/Scripts/PowerShell/UserUpdate.ps1";

        /// <summary>
        /// These three are filled only on the first request; on postbacks they stay null, so
        /// handlers read the ViewState and Session copies that InitializePage stores instead.
        /// </summary>
        private string _netBiosName;
        private string _userName;
        private string _domainName;
        /// <summary>
        /// Set only by InitializePage on the first request, and read only by GetUserProperties
        /// during that same request to choose which error is raised.
        /// </summary>
        private bool _resourceDomainEnabled = false;
        /// <summary>
        /// Appended to a field label to build its required-field message, e.g. label "Title"
        /// followed by this configured text.
        /// </summary>
        private string _requiredErrorMessage;

        protected void Page_Load(object sender, EventArgs e)
        {
            // A failure anywhere in the load sequence, including the license and connection
            // exceptions thrown by the helpers below, falls through to the catch, which swaps the
            // form for the error panel.
            try
            {
                //Load AppSettings.xml file   
                this._appSettings = new AppSettings(Server.MapPath("~/Settings/AppSettings.xml"));
                this._requiredErrorMessage = this._appSettings.RequiredFieldErrorMessage;
                //Load DirectorySettings.xml file        
                this._dirSettings = new DirectorySettings(Server.MapPath("~/Settings/DirectorySettings.xml"));
                //Load SubsetSettings.xml file if subset is enabled           
                this._subsetSettings = new SubsetSettings(Server.MapPath("~/Settings/SubsetSettings.xml"));
                //Load AddressSettings.xml file if address is enabled
                this._addrSettings = new AddressSettings(Server.MapPath("~/Settings/AddressSettings.xml"));

                if (!Page.IsPostBack)
                {   //Get netBIOS name and logged in user
                    var id = User.Identity.Name.Split('\\');
                    this._netBiosName = id[0];
                    this._userName = id[1];
                   
                    var regProvider = new RegistryHelper(this._application);
                    // The DNS domain name comes from the registry entry for the NetBIOS name; it
                    // must be known before the license check because the license is validated per
                    // domain.
                    this._domainName = regProvider.GetDomainName(this._netBiosName);
                    // Throws when the license is invalid or expired, so the user is never loaded
                    // and only the error panel is shown.
                    this.ValidateLicenseKey();
                    //InitializePage reads the session user that InitializeUser stores
                    this.InitializeUser();
                    this.InitializePage();
                    //Load Page

                    this.InitializePhotoUpload();
                    // Reads Session["user"], so it must come after InitializeUser.
                    this.ShowPasswordExpirationReminder();

                    List<Field> fieldList;
                    // Builds every field control; InitializeSubset and InitializeAddressSet look
                    // those controls up by ID, so they must run afterwards.
                    this.InitializeFields(out fieldList);
                    this.InitializeSubset();
                    this.InitializeAddressSet();
                    // Loads the directory values into the controls and stores the editable-field
                    // baseline, which reads Session["addressSetFields"] set by
                    // InitializeAddressSet just above.
                    this.GetUserProperties(fieldList);
                    // Child lists are filtered by the parent values that GetUserProperties has
                    // just loaded, so this has to follow it.
                    this.PopulateSubset();
                    
                    // Compares the loaded address fields against the address table, so it also
                    // needs the directory values in place.
                    this.ClearAddressOnNoMatch();
                    this.SetCountryPhoneValidation();

                }
                else
                {
                    // The controls are recreated with the same IDs from the session section list
                    // so that posted values and events reach them; values are not re-read from the
                    // directory on this path.
                    List<Field> fieldList;
                    this.InitializeFields(out fieldList);
                    this.InitializeSubset();
                    this.InitializeAddressSet();
                }
                
                // Runs on both paths, after every dynamic control exists, because it finds the
                // initiating and updated controls with FindControl.
                this.AddAjaxSettings();

            }
            catch (Exception ex)
            {
                // ShowErrorMessage hides contentPanel, so after any load failure the user sees
                // only the message.
                this.ShowErrorMessage(ex);
            }

        }

        private void ValidateLicenseKey()
        {
            int daysLeft;
            bool isTrial;

            //Check if Directory Update License Key is valid
            if (Utility.IsValidVersion(this._application, this._domainName, out isTrial, out daysLeft, out bool reset))
            {
                // A valid trial is shown with 0 days; a valid licensed copy passes its remaining
                // days to the master page.
                if (isTrial)
                {
                    //Trial version
                    this.Master.SetVersion(true, 0);
                }
                else
                {
                    this.Master.SetVersion(false, daysLeft);
                }
            }
            else
            {
                var errMsg = new ErrorMessages(this._application);
                // On failure isTrial picks the wording: a failed trial is reported as an invalid
                // key for this domain, anything else as an expired license. Throwing here stops
                // Page_Load.
                if (isTrial)
                {
                    throw new Exception(errMsg.GetInvalidKeyErrorMessage(this._domainName));
                }
                else
                {
                    throw new Exception(errMsg.GetExpirationErrorMessage());
                }
            }
        }

        private void InitializeUser()
        {
            try
            {
                // Two objects are made for the same sAMAccountName: the ADUser supplies display
                // name, SID, DN and password expiry, while the ADPerson reads and writes the
                // form's attributes.
                var user = new ADUser(this._application, this._domainName, this._userName, IdentityType.SamAccountName);
                var person = new ADPerson(this._application, this._domainName, this._userName, IdentityType.SamAccountName);
                this.Master.UserDisplayName = user.FullName;

                //Save user in session
                this.Session["user"] = user;
                // Both objects are kept in session so postbacks reuse them without querying the
                // directory again.
                this.Session["person"] = person;
            }
            catch (Exception ex)
            {
                var errMsg = new ErrorMessages(this._application);
                // Directory errors are classified by case-sensitive substrings of their message;
                // any other message is rethrown as a plain Exception carrying the same text.
                if (ex.Message.Contains("user name") || ex.Message.Contains("password"))
                {
                    throw new Exception(errMsg.GetInvalidServiceAccountErrorMessage());
                }
                else if (ex.Message.Contains("server is not operational"))
                {
                    throw new Exception(errMsg.GetServerNotOperationalErrorMessage());
                }
                else if (ex.Message.Contains("The server could not be contacted"))
                {
                    throw new Exception(errMsg.GetServerCouldNotBeContactedErrorMessage());
                }
                else
                {
                    throw new Exception(ex.Message);
                }
            }
        }

        private void InitializePage()
        {
            // ViewState keeps these values for postbacks of this page; UpdateAudit, WriteToLogFile
            // and other handlers read them because the matching fields are empty on postbacks.
            this.ViewState["netBioName"] = this._netBiosName;
            this.ViewState["loggedInUser"] = this._userName;

            var logOff = this._appSettings.LogOff;
            this.btnLogOff.Visible = Utility.IsTrue(logOff.Attribute("visible").Value);
            // += keeps whatever text the markup already gave the button and appends the configured
            // text after it.
            this.btnLogOff.Text += logOff.Attribute("text").Value;

            // In resource-domain mode the linked object is found by matching
            // msExchMasterAccountSid to the signed-in user's SID, and ViewState domainName and
            // userName switch to that domain; lookups, the assistant lookup, PowerShell and photo
            // file names use them.
            if (this.IsResourceDomainEnabled(out var resourceDomain))
            {
                this._resourceDomainEnabled = true;

                var userSid = ((ADUser)this.Session["user"]).Sid;
                var person = new ADPerson(this._application, resourceDomain, userSid, "msExchMasterAccountSid");
                this.ViewState["domainName"] = resourceDomain;

                if (person.ValidUser)
                {
                    this.ViewState["userName"] = person.SamAccountName;
                }
                else
                {
                    // No linked object leaves userName empty, so photo files created later start
                    // with the underscore, e.g. "_42.jpg".
                    this.ViewState["userName"] = "";
                }

                // When updateAccountDomain is true, ViewState accountDomain is set, and
                // UpdateButton_Click checks it to write the same changes a second time to the
                // account-domain user.
                if (Utility.IsTrue(this._appSettings.ResourceDomain.Attribute("updateAccountDomain").Value))
                {
                    this.ViewState["accountDomain"] = this._domainName;
                    this.ViewState["accountDomainUser"] = this._userName;
                }
            }
            else
            {
                this.ViewState["domainName"] = this._domainName;
                this.ViewState["userName"] = this._userName;
            }

            // The error icon markup is prepended to the configured header text of the validation
            // summary.
            this.validationSummary.HeaderText = Utility.GetErrorIcon() + this._appSettings.DefaultPage.Attribute("validationHeaderText").Value;

            //Page Text
            var userInfoTab = this._appSettings.UserInfoTab;
            this.lblUserInfoHeader.Text = userInfoTab.Attribute("headerText").Value;
            this.btnUpdate.Text = userInfoTab.Attribute("updateButtonText").Value;
            this.btnCancel.Text = userInfoTab.Attribute("cancelButtonText").Value;
            this.btnBack.Text += userInfoTab.Attribute("backButtonText").Value;
            // One configured message feeds both the alternate confirmation page and the inline
            // message, so the two modes of ShowConfirmation say the same thing.
            var confirmationMsg = userInfoTab.Attribute("confirmationMessage").Value;
            this.lblConfirmation.Text = confirmationMsg;
            this.lblConfirmationMessage.Text = confirmationMsg;

            //Prepare parameters for LogFileGenerator
            this.Session["domainName"] = this._domainName;
            this.Session["netBioName"] = this._netBiosName;
            this.Session["userName"] = this._userName;
            // The header is computed once on the first load and reused by WriteToLogFile on every
            // later update.
            this.Session["logFileHeader"] = this._appSettings.GetLogFileHeader(true);
            var filePath = this._appSettings.AuditingLogFileFolder;
            // An empty AuditingLogFileFolder setting falls back to the application's Logs folder,
            // mapped to a physical path.
            if (filePath.Length == 0)
            {
                this.Session["logFileFolder"] = this.Server.MapPath(_logFileFolder);
            }
            else
            {
                this.Session["logFileFolder"] = filePath;
            }
        }

        /// <summary>
        /// Returns true only when the enabled attribute is true, the registry names a resource
        /// domain, and either a stored key validates for ExchangeAdmin on that domain or, with no
        /// key, the evaluation period is still valid. resourceDomain can be set even when false is
        /// returned; callers use it only on true.
        /// </summary>
        private bool IsResourceDomainEnabled(out string resourceDomain)
        {
            var isEnabled = false;
            resourceDomain = "";
            //Check if ResourceDomain is enabled in AppSettings.xml
            if (Utility.IsTrue(this._appSettings.ResourceDomain.Attribute("enabled").Value))
            {
                // The helper is built while resourceDomain is still the empty string; the domain
                // name is then read from it.
                var registryHelper = new RegistryHelper(this._application, resourceDomain, false);

                resourceDomain = registryHelper.GetResourceDomain();

                if (resourceDomain.Length > 0)
                {
                    var key = registryHelper.LicenseKey;
                    //Check if resource domain license key is valid
                    if (key.Length > 0)
                    {
                        if (Utility.IsValidLicenseKey(Utility.Application.ExchangeAdmin, resourceDomain, key))
                        {
                            //Valid resource domain license key
                            isEnabled = true;
                        }
                    }
                    else
                    {
                        //Check if resource domain is in a trial period
                        if (Utility.IsValidEvaluation(Utility.Application.ExchangeAdmin, resourceDomain, out var daysLeft))
                        {
                            isEnabled = true;
                        }
                    }
                }
            }
            return isEnabled;
        }

        /// <summary>
        /// fieldList receives the fields in display order, including a synthetic photo field for
        /// the general section; only the first request's caller uses it to load values.
        /// </summary>
        private void InitializeFields(out List<Field> fieldList)
        {
            fieldList = new List<Field>();
            List<Section> sectionList;

            //Get list of sections and fields from DirectorySettings.xml file
            if (!Page.IsPostBack)
            {
                sectionList = this._dirSettings.GetSectionList();
                //Save sectionList in session
                this.Session["sectionList"] = sectionList;
            }
            else
            {
                //Retrieve sectionList in session
                sectionList = (List<Section>)this.Session["sectionList"];
            }

            foreach (var section in sectionList)
            {
                // Panel IDs are the section id plus "Panel", e.g. "telephones" gives
                // "telephonesPanel", which AddAjaxSettings looks up.
                var sectionPanel = new Panel { ID = section.Id + "Panel", GroupingText = section.Label, CssClass = "pb-3" };

                // Odd counts open a new row panel, so two single-width fields share a row;
                // panelRow is replaced whenever a new row starts.
                var fieldCount = 1;
                var panelRow = new Panel();

                //Add row panel to the rest of the fields in general section in two columns if photo is visible
                if (section.Id == "general")
                {
                    // The general section nests its fields inside one column of a row; when a
                    // photo is configured the column narrows to col-sm-6 and the photo column sits
                    // beside it.
                    var generalRow = new Panel { CssClass = "row" };
                    sectionPanel.Controls.Add(generalRow);

                    var generalPanelCol12 = new Panel { CssClass = "col-sm-12" };
                    generalRow.Controls.Add(generalPanelCol12);

                    //Display photo field
                    var photo = section.Photo;
                    // InitializePhotoField throws when the photo attribute is not valid, which
                    // aborts the whole page load through Page_Load's catch.
                    if (photo != null)
                    {
                        //Two columns in a row
                        generalPanelCol12.CssClass = "col-sm-6";

                        //Add photopanel to row
                        var photoPanel = new Panel { ID = "photoPanel", CssClass = "col-sm-2 offset-1" };
                        generalRow.Controls.Add(photoPanel);
                        //Add photo field and display
                        this.InitializePhotoField(photoPanel, photo);

                        //Add the fields to the fieldlist   
                        fieldList.Add(new Field
                        {
                            Id = photo.Id,
                            Attribute = photo.Attribute,
                            Label = photo.Label,
                            Editable = photo.Editable,
                            ExternalType = photo.Id
                        });
                    }

                    //Display other fields
                    foreach (var field in section.Fields)
                    {
                        //One column in first row
                        if (photo != null || Utility.IsOddNumber(fieldCount))
                        {
                            //Add row panel
                            panelRow = new Panel { ID = section.Id + fieldCount.ToString(), CssClass = "row" };
                            generalPanelCol12.Controls.Add(panelRow);
                        }

                        //Show the control with the specified settings
                        this.InitializeField(panelRow, field, (photo != null));

                        //Add the field to the fieldlist  
                        fieldList.Add(field);

                        fieldCount++;
                    }
                }
                else
                {
                    // Other sections place fields two per row, advancing the count with
                    // GetFieldCount so double-wide fields take a whole row.
                    foreach (var field in section.Fields)
                    {
                        //Add row panel starting with 1 field per row
                        if (Utility.IsOddNumber(fieldCount))
                        {
                            panelRow = new Panel { ID = section.Id + fieldCount.ToString(), CssClass = "row" };
                            sectionPanel.Controls.Add(panelRow);
                        }
                        //Add fields to panel

                        //Lookup field
                        if (field.InternalType == Field.Type.Lookup)
                        {
                            this.InitializeLookupField(panelRow, field);
                        }
                        else if (field.Attribute == "co")
                        {
                            //Country field
                            this.InitializeCountryField(panelRow, field);
                        }
                        else
                        {
                            //Regular controls
                            //Show the control with the specified settings
                            this.InitializeField(panelRow, field);
                        }

                        //Add the field to the fieldlist  
                        fieldList.Add(field);

                        //Increment fieldCount
                        fieldCount = this.GetFieldCount(field, fieldCount);

                    }
                }

                //Add note if any in section
                this.InitializeNoteField(sectionPanel, section);

                this.sectionsPanel.Controls.Add(sectionPanel);
            }


        }

        /// <summary>
        /// Keeps the result odd after a double-wide field so the next field always opens a new row.
        /// At count 1 it becomes 3; at count 2 the field shares the row opened at 1 and the count
        /// becomes 5. A single-width field adds one.
        /// </summary>
        private int GetFieldCount(Field field, int fieldCount)
        {
            if (field.DoubleWide)
            {
                if (Utility.IsOddNumber(fieldCount))
                {
                    fieldCount += 2;//Add two
                }
                else
                {
                    fieldCount += 3;//Skip one, then add two
                }
            }
            else
            {
                fieldCount++;//Add one
            }
            return fieldCount;
        }

        /// <summary>
        /// Field.Id becomes the control ID; all handlers find controls with
        /// sectionsPanel.FindControl, which searches the whole naming container, so field ids must
        /// be unique across sections.
        /// </summary>
        private void InitializeField(Panel sectionPanel, Field field, bool photoVisible = false)
        {
            var fieldObj = this.LoadControl("./UserControls/CommonField.ascx") as CommonField;

            fieldObj.ID = field.Id;
            // True only for general-section fields that sit beside the photo, which the control
            // uses to replace its normal CSS class.
            fieldObj.OverWriteCssClass = photoVisible;

            //Assign the properties  
            fieldObj.DoubleWide = field.DoubleWide;
            fieldObj.HorizontalForm = field.HorizontalForm;
            fieldObj.Label = field.Label;
            fieldObj.Editable = field.Editable;
            fieldObj.MaxLength = field.MaxLength;
            fieldObj.Type = field.InternalType;
            fieldObj.Required = field.Required;
            // The required message is the label followed by the configured text, e.g. "Department"
            // plus the AppSettings message.
            fieldObj.ReqErrorMessage = field.Label + this._requiredErrorMessage;
            fieldObj.Example = field.Example;
            fieldObj.DefaultValue = field.DefaultValue;

            //add type specific attributes
            switch (field.InternalType)
            {
                case Field.Type.TextArea:
                    fieldObj.MultiLine = field.MultiLine;
                    fieldObj.RegexValidation = field.RegexValidation;
                    // The regex message joins label, configured error text and the field's format
                    // example, in that order.
                    fieldObj.RegexErrorMessage = field.Label + this._appSettings.RegularExpressionErrorMessage + field.FormatExample;
                    break;
                case Field.Type.ComboBox:
                case Field.Type.MultiSelect:
                    //Get the value list
                    fieldObj.DataSource = this._dirSettings.GetValueList(field.Id);
                    break;
                case Field.Type.Mask:
                    fieldObj.Mask = field.Mask;
                    break;
            }

            //Add field to page
            sectionPanel.Controls.Add(fieldObj);
        }

        private void InitializeLookupField(Panel sectionPanel, Field field)
        {
            var fieldObj = this.LoadControl("./UserControls/LookupField.ascx") as LookupField;

            fieldObj.ID = field.Id;
            // Read from ViewState, so lookups search the resource domain when that mode is active.
            fieldObj.DomainName = (string)this.ViewState["domainName"];

            //Assign the properties  
            fieldObj.DoubleWide = field.DoubleWide;
            fieldObj.HorizontalForm = field.HorizontalForm;
            fieldObj.Label = field.Label;
            fieldObj.Required = field.Required;
            fieldObj.ReqErrorMessage = field.Label + this._requiredErrorMessage;
            fieldObj.Editable = field.Editable;
            fieldObj.Example = field.Example;

            //Get properties from appsetting.xml file
            var lookupElement = this._appSettings.LookupFields;
            // int.Parse throws on a missing or non-numeric maxResults, which surfaces through
            // Page_Load's catch.
            fieldObj.MaxResults = int.Parse(lookupElement.Attribute("maxResults").Value);
            fieldObj.UseGlobalCatalog = Utility.IsTrue(lookupElement.Attribute("useGlobalCatalog").Value);
            // The initial LDAP filter combines the contacts, disabled-user and Exchange-only flags
            // with the account filter pair and any custom filter.
            fieldObj.InitialFilter = Utility.GetInitialFilter(
                                             Utility.IsTrue(lookupElement.Attribute("showContacts").Value),
                                             Utility.IsTrue(lookupElement.Attribute("showDisabledUsers").Value),
                                             Utility.IsTrue(lookupElement.Attribute("showOnlyExchangeEnabledUsers").Value),
                                             lookupElement.Attribute("accountFilterAttribute").Value,
                                             lookupElement.Attribute("accountFilterValue").Value,
                                             lookupElement.Attribute("customLdapFilter").Value);

            fieldObj.SetAssistantPhone = field.SetAssistantPhone;
            // Only a lookup flagged to set the assistant phone posts back on change, so its
            // handler can copy the chosen person's office phone.
            if (field.SetAssistantPhone)
            {
                this.InitializeAssistantPhoneSet(fieldObj);
            }

            sectionPanel.Controls.Add(fieldObj);
        }

        /// <summary>
        /// Unlike InitializeField, no MaxLength, mask or regex is set; the combo is filled from the
        /// country list instead of the field's value list.
        /// </summary>
        private void InitializeCountryField(Panel sectionPanel, Field field)
        {
            var fieldObj = this.LoadControl("./UserControls/CommonField.ascx") as CommonField;

            fieldObj.ID = field.Id;

            //Assign the properties
            fieldObj.DoubleWide = field.DoubleWide;
            fieldObj.HorizontalForm = field.HorizontalForm;
            fieldObj.Label = field.Label;
            fieldObj.Editable = field.Editable;
            fieldObj.Type = field.InternalType;
            //Get the value list
            fieldObj.DataSource = this._dirSettings.GetCountryValueList(field.Id);
            fieldObj.DefaultValue = field.DefaultValue;
            fieldObj.Required = field.Required;
            fieldObj.ReqErrorMessage = field.Label + this._requiredErrorMessage;
            fieldObj.Example = field.Example;

            fieldObj.SetPhoneValidation = field.SetPhoneValidation;
            // When phone validation is on, changing the country posts back and
            // SetCountryPhoneValidation swaps the regex on the phone fields.
            if (field.SetPhoneValidation)
            {
                this.InitializeCountryPhoneValidation(fieldObj);
            }

            //Add field to page
            sectionPanel.Controls.Add(fieldObj);
        }

        private void InitializePhotoField(Panel photoPanel, Photo photo)
        {
            //Check if photo.Attribute exisits in AD
            if (Utility.IsPhotoAttributeValid(photo.Attribute))
            {
                var userInfoTab = this._appSettings.UserInfoTab;

                var fieldObj = this.LoadControl("./UserControls/PhotoField.ascx") as PhotoField;

                // Other methods find the photo control by the fixed ID "photo", while
                // GetUserProperties and ResetUserProperties use the field's Id, so both reach it
                // only when the configured photo id is "photo".
                fieldObj.ID = "photo";

                //Retrieve button config
                fieldObj.AddButtonText = userInfoTab.Attribute("addPhotoButtonText").Value;
                fieldObj.RemoveButtonText = userInfoTab.Attribute("removePhotoButtonText").Value;
                // Button texts and the remove-button switch come from UserInfoTab; size, quality
                // and the default image come from the photo settings.
                fieldObj.ShowRemovePhotoButton = Utility.IsTrue(userInfoTab.Attribute("showRemovePhotoButton").Value);

                //Retrieve photo attributes
                fieldObj.Height = photo.Height;
                fieldObj.Width = photo.Width;
                fieldObj.Quality = photo.Quality;
                fieldObj.Editable = photo.Editable;
                fieldObj.DefaultPhoto = photo.DefaultValue;

                photoPanel.Controls.Add(fieldObj);
            }
            else
            {
                var errMsg = new ErrorMessages(this._application);
                throw new Exception(errMsg.GetInvalidPhotoAttributeErrorMessage());
            }
        }

        private void InitializeNoteField(Panel sectionPanel, Section section)
        {
            var fieldObj = this.LoadControl("./UserControls/NoteField.ascx") as NoteField;
            // The note ID is section id plus "Note", e.g. "telephonesNote", which
            // SetCountryPhoneValidation writes phone format messages into.
            fieldObj.ID = section.Id + "Note";
            fieldObj.NoteVisible = section.Note.Visible;
            fieldObj.NoteMessage = section.Note.Message;

            sectionPanel.Controls.Add(fieldObj);
        }

        private void GetUserProperties(List<Field> fieldList)
        {
            try
            {
                //Get user from session
                var user = (ADPerson)this.Session["person"];

                // When the directory object was not found, an error is shown and no editable-field
                // baseline is stored.
                if (user.ValidUser)
                {
                    //Get properties for the fields currently in page
                    user.GetProperties(fieldList, (bool)this._appSettings.LookupFields.Attribute("useGlobalCatalog"));

                    //Populate controls in page with retrieved properties
                    foreach (var field in fieldList)
                    {
                        switch (field.InternalType)
                        {
                            case Field.Type.Photo:
                                // A null photo leaves the control showing its default image.
                                if (field.Value != null)
                                {                                    //Display photo

                                    var photoObj = (PhotoField)this.sectionsPanel.FindControl(field.Id);
                                    photoObj.SetPhoto((byte[])field.Value);
                                }
                                break;
                            case Field.Type.Lookup:
                                var lookupObj = (LookupField)this.sectionsPanel.FindControl(field.Id);
                                lookupObj.Value = field.Value.ToString();
                                lookupObj.Text = field.Text;
                                break;
                            default:
                                var fieldObj = (CommonField)this.sectionsPanel.FindControl(field.Id);
                                fieldObj.Value = field.Value;
                                break;
                        }
                    }

                    // The baseline list holds the same Field objects as fieldList; Cancel restores
                    // from it and Update diffs against it, and AddUpdatedField advances it after
                    // each change.
                    var editableFields = this.GetEditableFields(fieldList);
                    this.Session["editableFields"] = editableFields;

                    //Get last update if enabled in AppSettings
                    this.ShowLastUpdate(user);

                }
                else
                {
                    this.ShowErrorMessage(null, "Unable to retrieve your directory information!");
                }
            }
            catch (Exception ex)
            {
                // In resource-domain mode any failure here is replaced by the configured
                // noUserFoundErrorMessage and rethrown to Page_Load.
                if (this._resourceDomainEnabled)
                {
                    throw new Exception(this._appSettings.ResourceDomain.Attribute("noUserFoundErrorMessage").Value);
                }
                else
                {
                    this.ShowErrorMessage(ex);
                }
            }
        }

        private List<Field> GetEditableFields(List<Field> fieldList)
        {
            // Only fields marked editable are compared on update and restored on cancel.
            var editableFields = fieldList.Where(field => field.Editable).ToList();//Get editable fields
            if (this._addrSettings.Enabled)
            {
                //Include fields under addressSet
                var addressSetFields = (List<string>)this.Session["addressSetFields"];
                // Address-set child fields are added even when not editable, because the address
                // handler fills them from the parent choice and they must be saved.
                // Session["addressSetFields"] is filled by InitializeAddressSet on the first
                // request.
                editableFields.AddRange(fieldList.Where(field => !field.Editable && addressSetFields.Contains(field.Id)).ToList());
            }
            return editableFields;
        }
        private void ShowLastUpdate(ADPerson user)
        {
            var auditingNode = this._appSettings.AuditingAttribute;
            // Shown only when auditing is enabled and showUserLastUpdate is also true.
            if (Utility.IsTrue(auditingNode.Attribute("enabled").Value) && Utility.IsTrue(auditingNode.Attribute("showUserLastUpdate").Value))
            {
                var auditingAttribute = auditingNode.Attribute("attribute").Value;
                if (auditingAttribute.Length > 0)
                {
                    var auditingValue = user.GetProperty(auditingAttribute);
                    //Show value
                    if (auditingValue.Trim().Length > 0)
                    {
                        this.lastUpdatePanel.Visible = true;
                        // The attribute holds "timestamp;user;address" as UpdateAudit writes it;
                        // only the first segment is formatted and shown.
                        var arrDate = auditingValue.Split(';');
                        this.lblLastUpdate.Text = auditingNode.Attribute("text").Value + " " + Utility.GetFullDateTime(arrDate[0]);
                    }
                }
            }
        }

        private void ResetUserProperties()
        {
            //Get the editable fields from the fieldlist
            var editableFields = (List<Field>)this.Session["editableFields"];

            //Reset the fields in the page to it's previous values
            foreach (var field in editableFields)
            {
                // Each editable control gets back its baseline value; lookups restore both text
                // and value.
                switch (field.InternalType)
                {
                    case Field.Type.Photo:
                        // A photo is touched only while an upload is pending; the baseline image
                        // or the default is shown again, and the pending thumbnail is deleted and
                        // forgotten.
                        if (this.Session["photoPath"] != null)
                        {
                            var photoObj = (PhotoField)this.sectionsPanel.FindControl(field.Id);
                            if (field.Value != null)
                            {
                                photoObj.SetPhoto((byte[])field.Value);
                            }
                            else
                            {
                                photoObj.Url = photoObj.DefaultPhoto;
                            }

                            Utility.DeletePhoto(this.Session["photoPath"]);
                            this.Session["photoPath"] = null;
                        }
                        break;
                    case Field.Type.Lookup:
                        var lookupObj = (LookupField)this.sectionsPanel.FindControl(field.Id);
                        lookupObj.Text = field.Text;
                        lookupObj.Value = field.Value.ToString();
                        break;
                    default:
                        var fieldObj = (CommonField)this.sectionsPanel.FindControl(field.Id);
                        fieldObj.Value = field.Value;
                        break;
                }
            }
        }

        /// <summary>
        /// Walks the session baseline, reads each control's current value and returns one entry per
        /// changed field; AddUpdatedField also advances the baseline.
        /// </summary>
        private List<Field> GetUpdatedFields()
        {
            var updatedFields = new List<Field>();

            object newValue;
            string newText;
            // Declared outside the loop, so once the country field has changed, every changed
            // default-type field after it in the same pass also carries that country code.
            var countryCode = "";

            foreach (var field in (List<Field>)this.Session["editableFields"])
            {
                newValue = null;
                newText = "";

                switch (field.InternalType)
                {
                     case Field.Type.Photo:
                        // GetUpdatedPhoto returns new bytes, null for removal, or the old value,
                        // and the comparison decides whether the photo counts as changed.
                        newValue = this.GetUpdatedPhoto(field.Value);
                        //Compare if photo value has changed
                        if (!Utility.IsObjectEqual(field.Value, newValue))
                        {
                            this.AddUpdatedField(updatedFields, field, newValue, newText);
                        }
                        break;
                    case Field.Type.Lookup:
                        var lookupObj = (LookupField)this.sectionsPanel.FindControl(field.Id);
                        newValue = lookupObj.Value;
                        newText = lookupObj.Text;

                        //Compare if value has changed
                        if (!Utility.IsEqual(field.Value.ToString(), newValue.ToString()))
                        {
                            this.AddUpdatedField(updatedFields, field, newValue, newText);
                        }
                        break;
                    default:
                        var fieldObj = (CommonField)this.sectionsPanel.FindControl(field.Id);
                        newValue = fieldObj.Value;
                        // newText starts as the value's string form; for the country field it
                        // becomes the country name and the code is captured.
                        newText = newValue.ToString();

                        //Compare if value has changed
                        if (!Utility.IsEqual(field.Value.ToString(), newValue.ToString()))
                        {
                            //Check if field is country
                            if (field.Id == "country")
                            {
                                newText = fieldObj.CountryName;
                                countryCode = fieldObj.CountryCode;
                            }
                            this.AddUpdatedField(updatedFields, field, newValue, newText, countryCode);
                        }
                        break;
                }
            }
            return updatedFields;
        }

        /// <summary>
        /// The entry records old and new value and text for the log, email and directory write. The
        /// baseline field is then changed in place, so a second submit without edits finds nothing,
        /// even if the later write fails.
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

            //Update field in the list with the new value
            field.Value = newValue;
            field.Text = newText;

        }

        private object GetUpdatedPhoto(object value)
        {
            object newValue;

            // Three cases: a non-empty session path reads the new thumbnail and shows it, an empty
            // path means the photo is removed, and no entry means the photo is unchanged.
            if (this.Session["photoPath"] != null)
            {
                var photoPath = (string)this.Session["photoPath"];
                if (photoPath.Length > 0)
                {
                    var photoObj = (PhotoField)this.sectionsPanel.FindControl("photo");
                    var photoData = photoObj.GetPhoto(photoPath);
                    photoObj.SetPhoto(photoData);
                    newValue = photoData;
                    // The flag tells UpdateM365PhotoAsync later in this request whether a new
                    // photo has to be sent to Microsoft 365.
                    this.Session["photoUploaded"] = true;
                }
                else
                {
                    //Remove the photo
                    newValue = null;
                    this.Session["photoUploaded"] = false;
                }

            }
            else
            {
                newValue = value;
                this.Session["photoUploaded"] = false;
            }

            return newValue;
        }

        private void UpdateAudit(ADPerson user)
        {
            var auditingNode = this._appSettings.AuditingAttribute;
            // Runs on every valid submit, even when no field changed, so the attribute always
            // records the latest submit.
            if (Utility.IsTrue(auditingNode.Attribute("enabled").Value))
            {
                // The attribute name is lowercased before being written; the value is
                // "timestamp;loggedInUser;client address", split again by ShowLastUpdate.
                var auditingAttribute = auditingNode.Attribute("attribute").Value.ToLower();
                if (auditingAttribute.Length > 0)
                {
                    var sb = new StringBuilder();
                    sb.Append(Utility.GetSortableDateTime());
                    sb.Append(";");
                    sb.Append(this.ViewState["loggedInUser"]);
                    sb.Append(";");
                    sb.Append(this.Request.ServerVariables["REMOTE_ADDR"]);

                    user.SetProperty(auditingAttribute, sb.ToString());
                }
            }
        }

        /// <summary>
        /// Used only in resource-domain mode. Each lookup value found in the resource domain is
        /// mapped through msExchMasterAccountSID to the account-domain object with that objectSID,
        /// and its DN replaces the value; an empty string is used when either step finds nothing.
        /// </summary>
        public void UpdateAccountDomainLookupFields(List<Field> updatedFields)
        {
            var userColDic = new Dictionary<string, string>();
            foreach (var field in updatedFields)
            {
                //If field is lookup type, get the respective DN value for the field
                if (field.InternalType == Field.Type.Lookup && field.Value != null)
                {
                    var resourceUser = new ADPerson(this._application, (string)this.ViewState["domainName"], field.Value.ToString(), IdentityType.DistinguishedName);
                    var sid = resourceUser.GetSid("msExchMasterAccountSID");

                    if (sid != null)
                    {
                        var accountUser = new ADPerson(this._application, (string)this.ViewState["accountDomain"], sid, "objectSID");
                        if (accountUser.ValidUser)
                        {
                            // Dictionary.Add throws when two lookup fields share one attribute.
                            userColDic.Add(field.Attribute, accountUser.DistinguishedName);
                        }
                        else
                        {
                            userColDic.Add(field.Attribute, "");
                        }
                    }
                    else
                    {
                        userColDic.Add(field.Attribute, "");
                    }
                }
            }

            if (userColDic.Count > 0)
            {
                foreach (var lookupField in userColDic)
                {
                    // Find returns the first entry with that attribute; its value is overwritten
                    // in the shared list, after the resource-domain write has used the original
                    // DNs.
                    var updatedField = updatedFields.Find(x => x.Attribute == lookupField.Key);
                    updatedField.Value = lookupField.Value;
                }
            }
        }

        protected void UpdateButton_Click(object sender, EventArgs e)
        {
            // When validation fails nothing is written and the validators show their messages.
            if (this.Page.IsValid)
            {
                try
                {
                    // The diff must run first: it reads a pending photo and advances the session
                    // baseline.
                    var updatedFields = this.GetUpdatedFields();

                    //Get session user
                    var user = (ADPerson)this.Session["person"];

                    if (updatedFields.Count > 0)
                    {
                        user.SetProperties(updatedFields);

                        //Check if account domain is resource domain
                        if (this.ViewState["accountDomain"] != null)
                        {
                            var accountUser = new ADPerson(this._application, (string)this.ViewState["accountDomain"], (string)this.ViewState["accountDomainUser"], IdentityType.SamAccountName);

                            //Update lookup fields for account user object
                            this.UpdateAccountDomainLookupFields(updatedFields);

                            accountUser.SetProperties(updatedFields);

                        }

                        // Log, email, PowerShell and confirmation run only when something changed;
                        // an exception in any of them skips the steps after it and lands in the
                        // catch.
                        this.WriteToLogFile(updatedFields);
                        this.SendEmailNotification(user, updatedFields);
                        this.CallPowerShellScript();
                        this.ShowConfirmation();

                        System.Threading.Thread.Sleep(500);

                        // The Microsoft 365 photo upload is registered as an async page task: the
                        // begin delegate returns the Task as the IAsyncResult and calls back when
                        // it finishes, and the end delegate rethrows any fault.
                        this.RegisterAsyncTask(new PageAsyncTask((s, e, cb, st) => { var t = this.UpdateM365PhotoAsync(); t.ContinueWith(_ => cb(t)); return t; }, ar => ((System.Threading.Tasks.Task)ar).GetAwaiter().GetResult(), null, null));

                    }
                    //Update audit if enabled
                    this.UpdateAudit(user);

                    //Show last update if enabled
                    this.ShowLastUpdate(user);
                }
                catch (Exception ex)
                {
                    var errMsg = new ErrorMessages(this._application);
                    // Known directory failures are matched on message text to friendlier messages;
                    // anything else is shown as is.
                    if (ex.Message.Contains("General access denied error") || ex.Message.Contains("Access is denied"))
                    {
                        this.ShowErrorMessage(null, errMsg.GetServiceAccountAccessDeniedErrorMessage());
                    }
                    else if (ex.Message == "The specified directory service attribute or value does not exist")
                    {
                        this.ShowErrorMessage(null, errMsg.GetInvalidAttributeErrorMessage());
                    }
                    else
                    {
                        this.ShowErrorMessage(ex);
                    }
                }
                finally
                {
                    //Delete uploaded photo
                    Utility.DeletePhoto(this.Session["photoPath"]);
                    this.Session["photoPath"] = null;

                }
            }

        }

        protected void CancelButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Controls are restored first, then subset child lists are refiltered for the
                // restored parents, then phone validation follows the restored country.
                this.ResetUserProperties();
                this.PopulateSubset();
                this.SetCountryPhoneValidation();
                //Sleep in case loading panel doesn't close fast enough
                System.Threading.Thread.Sleep(500);
            }
            catch (Exception ex)
            {
                this.ShowErrorMessage(ex);
            }
        }

        protected void BackButton_Click(object sender, EventArgs e)
        {
            // Returns from the alternate confirmation page to the form.
            this.contentPanel.Visible = true;
            this.confirmationPanel.Visible = false;
        }

        protected void LogOffButton_Click(object sender, EventArgs e)
        {
            this.Master.LogOff();
        }

        private void ShowConfirmation()
        {
            // Either the whole form is replaced by the confirmation panel, or an inline message is
            // shown and a timer is started to hide it.
            var showConfirmationPage = Utility.IsTrue(this._appSettings.UserInfoTab.Attribute("showAlternateConfirmationPage").Value);

            if (showConfirmationPage)
            {
                this.contentPanel.Visible = false;
                this.confirmationPanel.Visible = true;
            }
            else
            {
                this.confirmationMessagePanel.Visible = true;
                this.confirmationMessageTimer.Enabled = true;
            }
        }

        protected void ConfirmationMessageTimer_Tick(object sender, EventArgs e)
        {
            // Disabling the timer makes the inline message hide once rather than tick again.
            this.confirmationMessagePanel.Visible = false;
            this.confirmationMessageTimer.Enabled = false;
        }

        private void ShowErrorMessage(Exception ex, string message = "")
        {
            // Built without the application value, unlike the other ErrorMessages uses; hiding
            // contentPanel means any error replaces the form.
            var errMsg = new ErrorMessages();
            this.lblErrorMessage.Text = errMsg.GetErrorMessage(ex, message);
            this.errorPanel.Visible = true;
            this.contentPanel.Visible = false;
        }

        private void InitializeSubset()
        {
            // Event handlers are attached on every request because subscriptions do not survive
            // between requests; data sources are set only on the first request.
            if (this._subsetSettings.Enabled)
            {
                NameValueCollection subsetList;
                if (!Page.IsPostBack)
                {
                    //Get list of parent,child value pairs from SubsetSettings.xml file
                    subsetList = this._subsetSettings.GetSubsetList();
                    //Save subsetList in session
                    this.Session["subsetList"] = subsetList;
                }
                else
                {
                    //Retrieve subsetList in session
                    subsetList = (NameValueCollection)this.Session["subsetList"];
                }

                CommonField parentFieldObj;
                // The collection maps each parent id to one or more child ids; parents not on the
                // page are skipped.
                foreach (var parentId in subsetList.AllKeys)
                {
                    parentFieldObj = (CommonField)this.sectionsPanel.FindControl(parentId);
                    if (parentFieldObj != null)
                    {
                        //Assign OnComboBoxSelectedIndexChanged event to parent control
                        parentFieldObj.AutoPostBack = true;
                        // foreach gives each iteration its own parentId, so every handler passes
                        // its own parent to SubsetField_eventHandler.
                        parentFieldObj.EventHandler += delegate (object sender, EventArgs e)
                        {
                            this.SubsetField_eventHandler(sender, e, parentId);
                        };

                        if (!Page.IsPostBack)
                        {
                            //Populate parent combobox
                            if (parentId != "country")
                            {
                                //Get the value list from SubsetSettings
                                parentFieldObj.DataSource = this._subsetSettings.GetParentDataSource(parentId);
                            }
                            else
                            {
                                //Get the value list from DirectorySettings
                                parentFieldObj.DataSource = this._dirSettings.GetCountryValueList(parentId);
                            }
                        }
                    }
                }
            }
        }

        private void PopulateSubset()
        {
            if (this._subsetSettings.Enabled)
            {
                var subsetList = (NameValueCollection)this.Session["subsetList"];

                foreach (var parentId in subsetList.AllKeys)
                {
                    var parentFieldObj = (CommonField)this.sectionsPanel.FindControl(parentId);
                    if (parentFieldObj != null)
                    {
                        //Loop through list to populate child(ren)'s select lists
                        foreach (var childId in subsetList.GetValues(parentId))
                        {
                            var childFieldObj = (CommonField)this.sectionsPanel.FindControl(childId);
                            // SelectedIndex 0 is the unselected entry, so only parents with a real
                            // choice filter their children; a matching child with a SubsetValue
                            // gets that value selected.
                            if (parentFieldObj.SelectedIndex > 0 && childFieldObj != null)
                            {
                                //Find childField source that matches the parentField selected Value
                                if (this._subsetSettings.FindMatchSubset(parentId, childId, parentFieldObj.Value.ToString(), out var dt))
                                {
                                    childFieldObj.DataSource = dt;
                                    if (childFieldObj.SubsetValue.Length > 0)
                                    {
                                        //Set default value
                                        childFieldObj.Value = childFieldObj.SubsetValue;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        protected void SubsetField_eventHandler(object sender, EventArgs e, string parentId)
        {
            try
            {
                var parentFieldObj = (CommonField)this.sectionsPanel.FindControl(parentId);

                //Retrieve subsetList in session    
                var subsetList = (NameValueCollection)this.Session["subsetList"];

                //Get children from subsetList
                var childIds = subsetList.GetValues(parentId);
                // GetValues returns null for a parent with no children listed, which skips the
                // loop.
                if (childIds != null)
                {
                    //Looping through any child(ren)
                    foreach (var childId in childIds)
                    {
                        var childFieldObj = (CommonField)this.sectionsPanel.FindControl(childId);
                        if (childFieldObj != null)
                        {
                            //Check if combo.SelectedValue is default value
                            if (parentFieldObj.SelectedIndex > 0)
                            {
                                //Find childField source that matches the parentField selected Value
                                if (this._subsetSettings.FindMatchSubset(parentId, childId, parentFieldObj.Value.ToString(), out var dt))
                                {
                                    childFieldObj.DataSource = dt;
                                    // With more than two rows the child is left on entry 0 for the
                                    // user to choose; with two or fewer, entry 1 is selected,
                                    // unless the child is itself a subset parent or the
                                    // address-set parent, which stay on entry 0.
                                    if (dt.Rows.Count > 2)
                                    {
                                        //Show select one item
                                        childFieldObj.SelectedIndex = 0;
                                    }
                                    else
                                    {
                                        //Set Child's current value or AddressSet to be the selected item      
                                        if (subsetList[childId] != null || (this._addrSettings.Enabled && Utility.IsEqual(this._addrSettings.ParentField, childId)))
                                        {
                                            //Show Select One if not in dt or AddressSet case
                                            childFieldObj.SelectedIndex = 0;
                                        }
                                        else
                                        {
                                            childFieldObj.SelectedIndex = 1;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                //Clear any values in child
                                childFieldObj.SelectedIndex = 0;
                            }

                            //Sleep in case loading panel doesn't close fast enough
                            System.Threading.Thread.Sleep(500);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.ShowErrorMessage(ex);
            }
        }

        private void InitializeAddressSet()
        {
            if (this._addrSettings.Enabled)
            {
                // A single configured parent combo drives the whole address set; nothing happens
                // when it is not on the page.
                var parentFieldObj = (CommonField)this.sectionsPanel.FindControl(this._addrSettings.ParentField);
                if (parentFieldObj != null)
                {
                    parentFieldObj.AutoPostBack = true;
                    parentFieldObj.EventHandler += this.AddressSetField_eventHandler;

                    if (!Page.IsPostBack)
                    {
                        parentFieldObj.DataSource = this._addrSettings.GetDataSource();
                        // The child field ids are stored once; GetEditableFields, the handler
                        // below and AddAjaxSettings read them from session.
                        this.Session["addressSetFields"] = this._addrSettings.GetChildFields();
                    }
                }
            }
        }

        protected void AddressSetField_eventHandler(object sender, EventArgs e)
        {
            try
            {
                var parentFieldObj = (CommonField)this.sectionsPanel.FindControl(this._addrSettings.ParentField);

                //Find childField source that matches the parentField selected Value
                if (this._addrSettings.FindMatchValue(parentFieldObj.Value.ToString(), out var columnDic))
                {
                    foreach (var item in columnDic)
                    {
                        this.SetFieldValue(item.Key, item.Value);
                    }
                }
                else
                {
                    //Clear any values in child
                    var addressSetFields = (List<string>)this.Session["addressSetFields"];
                    foreach (var item in addressSetFields)
                    {
                        this.SetFieldValue(item, "");
                    }
                }

                // The country may be one of the address columns, so phone validation is reapplied
                // after the values change.
                this.SetCountryPhoneValidation();

                //Sleep in case loading panel doesn't close fast enough
                System.Threading.Thread.Sleep(500);
            }
            catch (Exception ex)
            {
                this.ShowErrorMessage(ex);
            }
        }

        private void SetFieldValue(string id, string value)
        {
            CommonField fieldObj = (CommonField)this.sectionsPanel.FindControl(id);
            // Ids not on the page are ignored, so address columns need not all be shown.
            if (fieldObj != null)
            {
                fieldObj.Value = value;
            }
        }

        private void ClearAddressOnNoMatch()
        {
            if (this._addrSettings.Enabled)
            {
                // On the first load, if the stored address values disagree with the row matching
                // the selected parent, the parent and all matched children are cleared.
                if (this._addrSettings.ClearOnNoMatch)
                {
                    var parentFieldId = this._addrSettings.ParentField;
                    var parentFieldObj = (CommonField)this.sectionsPanel.FindControl(parentFieldId);
                    if (parentFieldObj != null)
                    {
                        if (parentFieldObj.SelectedIndex > 0)
                        {
                            //Find row that macthes the selected value in Parent Field
                            if (this._addrSettings.FindMatchValue(parentFieldObj.Value.ToString(), out var columnDic))
                            {
                                //match found
                                var isEqual = true;
                                //Compare each child value
                                foreach (var column in columnDic)
                                {
                                    // Children not on the page are skipped in the comparison, and
                                    // it stops at the first mismatch.
                                    var childFieldObj = (CommonField)this.sectionsPanel.FindControl(column.Key);
                                    if (childFieldObj != null)
                                    {
                                        if (!Utility.IsEqual(childFieldObj.Value.ToString(), column.Value))
                                        {
                                            isEqual = false;
                                            break;
                                        }
                                    }
                                }
                                if (!isEqual)
                                {
                                    //If children values are not part of an add address then clear all the fields 
                                    this.SetFieldValue(parentFieldId, "");
                                    foreach (var column in columnDic)
                                    {
                                        this.SetFieldValue(column.Key, "");
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private void InitializeCountryPhoneValidation(CommonField countryField)
        {
            //Assign AutoPostBack and event handler to combobox
            countryField.AutoPostBack = true;
            countryField.EventHandler += this.Country_eventHandler;
        }

        private void Country_eventHandler(object sender, EventArgs e)
        {
            this.SetCountryPhoneValidation();
        }

        private void SetCountryPhoneValidation()
        {
            // Does nothing unless a country field exists and has phone validation on.
            CommonField countryFieldObj = (CommonField)this.sectionsPanel.FindControl("country");
            if (countryFieldObj != null)
            {
                if (countryFieldObj.SetPhoneValidation)
                {
                    //Get phone validation attributes
                    var regexValidation = this._dirSettings.GetRegexValidation((string)countryFieldObj.Value, out var errMessage);
                    //Message placed under the telephone section.
                    var noteFieldObj = (NoteField)this.sectionsPanel.FindControl("telephonesNote");
                    noteFieldObj.NoteMessage = errMessage;

                    //Retrieve list of phone fields
                    var countryPhoneValidationList = this._dirSettings.GetCountryPhoneValidationList();
                    foreach (var id in countryPhoneValidationList)
                    {
                        //Set regex validation within each phone field
                        CommonField phoneFieldObj = (CommonField)this.sectionsPanel.FindControl(id);
                        if (phoneFieldObj != null)
                        {
                            // A country with no regex clears the pattern and message on every
                            // listed phone field, leaving them unchecked.
                            if (regexValidation.Length > 0)
                            {
                                phoneFieldObj.RegexValidation = regexValidation;
                                phoneFieldObj.RegexErrorMessage = phoneFieldObj.Label + this._appSettings.RegularExpressionErrorMessage + errMessage;
                            }
                            else
                            {
                                phoneFieldObj.RegexValidation = "";
                                phoneFieldObj.RegexErrorMessage = "";
                            }
                        }
                    }
                }
            }
        }

        private void InitializeAssistantPhoneSet(LookupField assistantField)
        {
            assistantField.AutoPostBack = true;
            assistantField.EventHandler += this.AssistantField_eventHandler;
        }

        private void AssistantField_eventHandler(object sender, EventArgs e)
        {
            try
            {
                // Uses the fixed ids "assistant" and "assistantphone"; the phone is copied only
                // when that field is on the page.
                var assistantFieldObj = (LookupField)this.sectionsPanel.FindControl("assistant");
                var phoneFieldObj = (CommonField)this.sectionsPanel.FindControl("assistantphone");

                if (phoneFieldObj != null)
                {
                    //If assistant is selected, get phone value
                    if (assistantFieldObj.Value.Length > 0)
                    {
                        // The chosen person is looked up in the ViewState domain with the lookup's
                        // global-catalog setting, and their office phone fills the phone field.
                        var assistant = new ADPerson(this._application, (string)this.ViewState["domainName"], assistantFieldObj.Value, assistantFieldObj.UseGlobalCatalog);
                        phoneFieldObj.Value = assistant.OfficePhone;
                    }
                    else
                    {
                        //Clear field if no assistant is selected
                        phoneFieldObj.Value = "";
                    }
                    //Sleep in case loading panel doesn't close fast enough
                    System.Threading.Thread.Sleep(500);
                }
            }
            catch (Exception ex)
            {
                this.ShowErrorMessage(ex);
            }
        }

        public MasterPage Master
        {
            // Casts the base master to the site's MasterPage so SetVersion, UserDisplayName and
            // LogOff are reachable; the cast throws if the page uses another master.
            get { return (MasterPage)base.Master; }
        }

        private void AddAjaxSettings()
        {
            var ajaxManager = RadAjaxManager.GetCurrent(this.Page);
            // Attached on every request; the handler does no work of its own.
            ajaxManager.AjaxRequest += this.AjaxManager_AjaxRequest;

            if (this._subsetSettings.Enabled)
            {
                //Get subset list
                var subsetList = (NameValueCollection)this.Session["subsetList"];

                foreach (var parentId in subsetList.AllKeys)
                {
                    var parentFieldObj = (CommonField)this.sectionsPanel.FindControl(parentId);
                    if (parentFieldObj != null)
                    {
                        //Get parent inputComboBox
                        var parentInputComboBox = (RadComboBox)parentFieldObj.FindControl("inputComboBox");

                        //Loop through list to attach childFieldObj's inputPanel to AjaxSettings of parentComboBox
                        foreach (var childId in subsetList.GetValues(parentId))
                        {
                            var childFieldObj = (CommonField)this.sectionsPanel.FindControl(childId);
                            if (childFieldObj != null)
                            {
                                var childInputComboBox = (RadComboBox)childFieldObj.FindControl("inputComboBox");
                                // Each subset parent combo is registered to refresh its children's
                                // combos through the proxy, showing the small loading panel.
                                this.AjaxManagerProxy.AjaxSettings.AddAjaxSetting(parentInputComboBox, childInputComboBox, this.smallLoadingPanel);
                            }
                        }
                    }
                }
            }

            if (this._addrSettings.Enabled)
            {
                var parentFieldObj = (CommonField)this.sectionsPanel.FindControl(this._addrSettings.ParentField);
                if (parentFieldObj != null)
                {
                    //Get parent inputComboBox
                    var parentInputComboBox = (RadComboBox)parentFieldObj.FindControl("inputComboBox");

                    //Loop through list to attach childFieldObj's inputPanel to AjaxSettings of parentComboBox
                    var addrSetFields = (List<string>)this.Session["addressSetFields"];
                    foreach (var childId in addrSetFields)
                    {
                        var childFieldObj = (CommonField)this.sectionsPanel.FindControl(childId);
                        if (childFieldObj != null)
                        {
                            var childInputPanel = (Panel)childFieldObj.FindControl("inputPanel");
                            // For address-set children the whole input panel is refreshed, since
                            // the handler sets values on fields of any type.
                            this.AjaxManagerProxy.AjaxSettings.AddAjaxSetting(parentInputComboBox, childInputPanel, this.smallLoadingPanel);
                        }
                    }

                    //Refresh phones if phone validation is enabled
                    var countryFieldObj = (CommonField)this.sectionsPanel.FindControl("country");
                    if (countryFieldObj != null)
                    {
                        if (countryFieldObj.SetPhoneValidation)
                        {
                            var telephonesSection = (Panel)this.sectionsPanel.FindControl("telephonesPanel");
                            // With phone validation on, a change of address parent also refreshes
                            // the telephones panel, because the country may change with it.
                            this.AjaxManagerProxy.AjaxSettings.AddAjaxSetting(parentInputComboBox, telephonesSection);

                        }
                    }
                }
            }

            //Add AjaxSetting for countryFieldObj
            CommonField countryField = (CommonField)this.sectionsPanel.FindControl("country");
            if (countryField != null)
            {
                //Refresh phones if phone validation is enabled
                if (countryField.SetPhoneValidation)
                {
                    var countryInputComboBox = (RadComboBox)countryField.FindControl("inputComboBox");
                    var telephonesSection = (Panel)this.sectionsPanel.FindControl("telephonesPanel");
                    // A country change refreshes the telephones panel so the new regex and note
                    // appear.
                    this.AjaxManagerProxy.AjaxSettings.AddAjaxSetting(countryInputComboBox, telephonesSection);
                }
            }

            //Add AjaxSetting for assistantFieldObj
            var assistantFieldObj = (LookupField)this.sectionsPanel.FindControl("assistant");
            var assistantPhoneFieldObj = (CommonField)this.sectionsPanel.FindControl("assistantphone");
            // Registered only when both assistant controls exist and the assistant lookup sets the
            // phone.
            if (assistantFieldObj != null && assistantFieldObj.SetAssistantPhone && assistantPhoneFieldObj != null)
            {
                var assistantInputComboBox = (RadComboBox)assistantFieldObj.FindControl("inputComboBox");
                var assistantInputPanel = (Panel)assistantPhoneFieldObj.FindControl("inputPanel");
                this.AjaxManagerProxy.AjaxSettings.AddAjaxSetting(assistantInputComboBox, assistantInputPanel, this.smallLoadingPanel);

            }
        }

        protected void AjaxManager_AjaxRequest(object sender, AjaxRequestEventArgs e)
        {
        }

        private void WriteToLogFile(List<Field> updatedFields)
        {
            var auditingNode = this._appSettings.AuditingLogFile;
            if (Utility.IsTrue(auditingNode.Attribute("enabled").Value))
            {
                var logFileGen = new LogFileGenerator(this._application, (string)this.Session["logFileFolder"], (string)this.Session["logFileHeader"], (this.ViewState["netBioName"] + @"\" + this.ViewState["loggedInUser"]), this.Request.ServerVariables["REMOTE_HOST"], this.Request.ServerVariables["REMOTE_ADDR"], "");
                logFileGen.CreateLogFile(updatedFields);
            }

        }

        private void SendEmailNotification(ADPerson user, List<Field> updatedFields)
        {
            // The settings come from the emailNotification child of UserInfoTab; templates are
            // read from the EmailTemplates folder, and the changes fill the $updatesTable
            // placeholder.
            var emailNode = this._appSettings.UserInfoTab.Element("emailNotification");
            if (Utility.IsTrue(emailNode.Attribute("enabled").Value))
            {
                var emailGen = new EmailGenerator(user, this._appSettings.EmailSmtp, emailNode, Server.MapPath(_emailFolder), "", null);
                emailGen.SendEmail(updatedFields, "$updatesTable", true, true, true, null, "");
            }
        }

        private void InitializePhotoUpload()
        {
            var photoUploadNode = this._appSettings.PhotoUpload;

            // Size limit, crop requirement, texts and error messages are copied from PhotoUpload
            // settings into the upload dialog; requireCrop is lowercased first.
            this.maxFileSize.Value = this._appSettings.PhotoUploadMaxFileSize.ToString();
            this.requireCrop.Value = photoUploadNode.Attribute("requireCrop").Value.ToLower();
            this.lblPhotoUploadTitle.Text = photoUploadNode.Attribute("title").Value;
            this.lblUploadInstruction.Text = photoUploadNode.Attribute("uploadInstruction").Value;

            this.btnBrowsePhoto.InnerHtml = photoUploadNode.Attribute("selectButtonText").Value;
            this.btnCancelPhoto.InnerHtml = photoUploadNode.Attribute("cancelButtonText").Value;
            this.btnSetPhoto.Text = photoUploadNode.Attribute("setPhotoButtonText").Value;
            this.invalidFileExtension.Value = photoUploadNode.Attribute("invalidFileExtensionErrorMessage").Value;
            this.invalidFileSize.Value = photoUploadNode.Attribute("invalidFileSizeErrorMessage").Value;
        }

        protected void SetPhotoButton_Click(object sender, EventArgs e)
        {
            //The upload is stored under a name of the server's choosing and removed whatever happens
            var fileName = Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                if (this.photoUpload.HasFile)
                {
                    // The GUID name is checked against the photo folder and the upload is saved
                    // there before any processing.
                    var filePath = this.GetPhotoFilePath(fileName);
                    this.photoUpload.SaveAs(filePath);

                    // Cropping happens only when both W and H carry values; otherwise the whole
                    // upload becomes the thumbnail.
                    if (this.W.Value.Length > 0 && this.H.Value.Length > 0)
                    {
                        this.SetPhoto(this.CropPhoto(filePath, fileName));
                    }
                    else
                    {
                        this.SetPhoto(filePath);
                    }

                    //Delete original photo file
                    Utility.DeleteFile(filePath);

                    //Close photo modal window
                    ScriptManager.RegisterStartupScript(this, GetType(), "ClosePhotoUploadModal",
                                                        "ClosePhotoUploadModal();", true);

                }
            }
            catch (Exception ex)
            {
                // The "Access to the path" text comes from file-permission exceptions and is
                // turned into the photo folder access message; errors show inside the upload
                // dialog rather than replacing the form.
                if (ex.Message.Contains("Access to the path"))
                {
                    var errMsg = new ErrorMessages(this._application);
                    this.ShowPhotoUploadErrorMessage(null, errMsg.GetPhotoFolderAccessDeniedErrorMessage());
                }
                else
                {
                    this.ShowPhotoUploadErrorMessage(ex);
                }
            }
            finally
            {
                // Both possible temporary names are removed whatever happened above; the cropped
                // name is built the same way CropPhoto builds it.
                Utility.DeleteFile(this.GetPhotoFilePath(fileName));
                Utility.DeleteFile(this.GetPhotoFilePath("Cropped_" + fileName));
            }
        }

        private void SetPhoto(string inputFile)
        {
            //Create thumbnail
            var photoFile = this.CreateThumbnailPhoto(inputFile);
            var photoPath = Server.MapPath(_photoFolder + photoFile);

            // The session path is set only when the thumbnail was actually written;
            // UpdateButton_Click reads it, and Cancel or Update delete it.
            if (File.Exists(photoPath))
            {
                //Save path to session      
                this.Session["photoPath"] = photoPath;

                //Display photo
                var photoObj = (PhotoField)this.sectionsPanel.FindControl("photo");

                //use new image link
                photoObj.Url = _photoFolder + photoFile;

            }
            //Delete original photo file
            Utility.DeleteFile(inputFile);
        }

        private string CropPhoto(string inputFile, string fileName)
        {
            //Create photo for cropping
            var outPutFile = this.GetPhotoFilePath("Cropped_" + fileName);

            // The four values are parsed as decimals with the current culture and truncated toward
            // zero, e.g. "120.7" becomes 120.
            var width = (int)Convert.ToDecimal(this.W.Value);
            var height = (int)Convert.ToDecimal(this.H.Value);
            var x = (int)Convert.ToDecimal(this.X.Value);
            var y = (int)Convert.ToDecimal(this.Y.Value);

            var photoInstance = new PhotoGenerator(inputFile, outPutFile, width, height);
            photoInstance.CropPhoto(x, y);

            return outPutFile;
        }

        private string GetPhotoFilePath(string fileName)
        {
            // Trailing separators are trimmed so the folder compares equal to what
            // Path.GetDirectoryName returns.
            var folder = Path.GetFullPath(Server.MapPath(_photoFolder)).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var filePath = Path.GetFullPath(Path.Combine(folder, fileName));
            // GetFullPath collapses ".." and a rooted name replaces the folder in Path.Combine, so
            // any name that does not resolve directly inside the photo folder throws; "a.tmp"
            // passes, "sub\a.tmp" does not.
            if (!string.Equals(Path.GetDirectoryName(filePath), folder, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("Invalid photo file name.");
            }
            return filePath;
        }

        private string CreateThumbnailPhoto(string inputFile)
        {
            var userName = (string)this.ViewState["userName"];
            var randomGen = new Random();
            // The name is userName, an underscore and a number from 0 to 9999, e.g. "user_42.jpg";
            // a new Random is made on each call.
            var photoFile = userName + "_" + randomGen.Next(10000).ToString() + ".jpg";
            var photoPath = Server.MapPath(_photoFolder + photoFile);

            //Get original photo attributes
            var photoObj = (PhotoField)this.sectionsPanel.FindControl("photo");

            //Create thumbnail
            var photoInstance = new PhotoGenerator(inputFile, photoPath, photoObj.Width, photoObj.Height, photoObj.Quality);
            photoInstance.CreateThumbnail();

            var office365PhotoElement = this._dirSettings.Office365Photo;
            // When the Microsoft 365 photo is enabled, a second copy is written at the configured
            // size and quality under userName.jpg; the explicit casts throw on a missing
            // attribute.
            if ((bool)office365PhotoElement.Attribute("enabled"))
            {
                photoPath = Server.MapPath(_m365PhotoFolder + userName + ".jpg");

                photoInstance = new PhotoGenerator(inputFile, photoPath,
                                                   (int)office365PhotoElement.Attribute("width"),
                                                   (int)office365PhotoElement.Attribute("height"),
                                                   (int)office365PhotoElement.Attribute("quality"));
                photoInstance.CreateThumbnail();
            }

            return photoFile;
        }

        private void ShowPhotoUploadErrorMessage(Exception ex, string message = "")
        {
            var errMsg = new ErrorMessages();
            this.lblPhotoUploadError.Text = errMsg.GetErrorMessage(ex, message);
            // Unlike ShowErrorMessage, only the upload dialog content is hidden, so the form stays
            // visible.
            this.photoUploadErrorPanel.Visible = true;
            this.photoUploadContentPanel.Visible = false;
        }

        private async Task UpdateM365PhotoAsync()
        {
            // Proceeds only when GetUpdatedPhoto marked a new upload during this request.
            if (this.Session["photoUploaded"] != null && (bool)this.Session["photoUploaded"])
            {
                var office365Photo = this._dirSettings.Office365Photo;
                //Enable if Office365 is enabled
                if ((bool)office365Photo.Attribute("enabled"))
                {
                    var regHelper = new RegistryHelper();
                    var errorMessages = new ErrorMessages(this._application);
                    //Check if Office365 connection exists
                    if (regHelper.GetM365Connection(out var tenantId, out var clientId, out var clientSecret))
                    {
                        //Get the photo's attribute in AD
                        var user = (ADPerson)this.Session["person"];
                        var attribute = office365Photo.Attribute("attribute").Value;
                        // The Graph user id is the value of the configured attribute on the
                        // signed-in user; a blank value stops the upload with a message.
                        var userId = user.GetProperty(attribute);

                        //Enable if emaila address exists
                        if (userId.Length > 0)
                        {
                            //Get the photo's local file path
                            var photoPath = Server.MapPath(_m365PhotoFolder + (string)this.ViewState["userName"] + ".jpg");
                            var photoField = (PhotoField)this.sectionsPanel.FindControl("photo");
                            // Reads the Microsoft 365 copy written at upload time, not the
                            // directory thumbnail.
                            var photoData = photoField.GetPhoto(photoPath);

                            try
                            {
                                //Update photo
                                await GraphHelper.UpdatePhotoAsync(tenantId, clientId, clientSecret, userId, photoData);
                            }
                            catch (Exception ex)
                            {
                                // Graph failures are shown through ShowErrorMessage, which hides
                                // the form even after a successful directory update.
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
            // Cleared on every path that returns normally, so a later submit does not upload the
            // same photo again.
            this.Session["photoUploaded"] = null;
        }

        private void ShowPasswordExpirationReminder()
        {
            var notificationElement = this._appSettings.PasswordExpirationReminder;
            var notificationEnabled = Utility.IsTrue(notificationElement.Attribute("enabled").Value);
            var passTabVisible = Utility.IsTrue(this._appSettings.PasswordChangeTab.Attribute("visible").Value);

            // The reminder needs both the reminder setting and a visible password-change tab.
            if (notificationEnabled && passTabVisible)
            {
                //Calculate days until password expires
                var user = (ADUser)this.Session["user"];
                // Convert.ToInt32 throws on a non-numeric daysToStart, which Page_Load's catch
                // reports.
                var daysToStart = System.Convert.ToInt32(notificationElement.Attribute("daysToStart").Value);

                var isReminderWithinPeriod = user.IsPasswordExpirationWithinPeriod(daysToStart, out var daysUntilExpiration);
                if (isReminderWithinPeriod)
                {
                    this.lblPasswodExpirationTitle.Text = notificationElement.Attribute("title").Value;
                    this.btnYes.InnerHtml = notificationElement.Attribute("yesButtonText").Value;
                    this.btnNo.InnerHtml = notificationElement.Attribute("noButtonText").Value;

                    var msg = notificationElement.Attribute("message").Value;
                    // "[days]" in the configured message becomes the bold day count, and the
                    // result is appended to the label's existing text.
                    this.lblPasswodExpirationMessage.Text += msg.Replace("[days]", "<strong>" + daysUntilExpiration.ToString() + "</strong>");

                    // The modal opens through a startup script once the page has loaded in the
                    // browser.
                    ScriptManager.RegisterStartupScript(this, GetType(), "passwodExpiration",
                                                        "OpenPasswodExpirationModal();", true);
                }
            }
        }

        private void CallPowerShellScript()
        {
            try
            {
                var psElement = this._appSettings.PowerShell;
                if ((bool)psElement.Attribute("enabled"))
                {
                    // The script runs against the ViewState domain with the user's DN and the
                    // literal object type "user"; includeCredentials comes from the same settings
                    // element.
                    var psHelper = new PowerShellHelper(this._application, (string)this.ViewState["domainName"]);
                    var includeCredentials = (bool)psElement.Attribute("includeCredentials");
                    psHelper.RunPowerShellScript(Server.MapPath(_psScript), ((ADUser)this.Session["user"]).DistinguishedName, "user", includeCredentials);
                }
            }
            catch (Exception ex)
            {
                // Rethrown with the same message so UpdateButton_Click can match it; a failure
                // here skips the confirmation and the Microsoft 365 photo task.
                throw new Exception(ex.Message);
            }
        }
    }
}
