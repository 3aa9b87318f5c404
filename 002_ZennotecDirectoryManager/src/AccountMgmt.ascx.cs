/*
 * A web user control that shows and edits Active Directory account settings for one user: lockout,
 * enabled or disabled state, expiration, and a read-only grid of account details. On the first
 * load, if the host has switched it on, it labels its controls from an XML settings file. It then
 * fills each section whose "visible" setting is true, choosing an editable or a read-only panel
 * for it. Toolbar clicks on postback either close, rebind the details grid, or save. A save
 * compares each control with the user's current directory value, writes any difference back, and
 * records it as a Field, then passes the list to logging and email. The update methods depend on
 * the panel visibility and label text that the populate methods set on the first load, and any
 * failure is shown in an error panel instead of the content.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.DirectoryServices;
using System.Linq;
using System.Threading;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using Zennotec.Common;
using Telerik.Web.UI;

namespace Zennotec.DirectoryManager
{
    /// <summary>
    /// User control for the account management tab; every handler works on the ADUser held in
    /// session under "user".
    /// </summary>
    public class AccountMgmt : System.Web.UI.UserControl
    {
        /// <summary>
        /// Reloaded from the settings file on every request, including postbacks, so toolbar
        /// handlers (which run after Page_Load) can read it.
        /// </summary>
        AppSettings _appSettings;
        readonly Utility.Application _application = Utility.Application.DirectoryManager;
        /// <summary>
        /// Starts false and can only be set through Enabled; it must be set before Page_Load runs,
        /// or the first load fills nothing and the panels keep their markup defaults.
        /// </summary>
        bool _accountMgmtEnabled = false;
        public bool Enabled
        { set { _accountMgmtEnabled = value; } }
        /// <summary>
        /// Virtual path of the email template folder, mapped to a physical path when a notification
        /// is sent.
        /// </summary>
        const string _emailFolder = "~/EmailTemplates/";

        protected Panel toolBarPanel;
        protected LinkButton btnSave;
        protected LinkButton btnSaveAndClose;
        protected LinkButton btnRefresh;
        protected LinkButton btnClose;
        protected Panel accountMgmtPanel;
        protected Panel contentPanel;
        protected Panel confirmationPanel;
        protected Label lblConfirmationMessage;
        protected Label lblAccountMgmtHeader;
        protected Panel accountLockoutPanel;
        protected HtmlGenericControl lblAccountLockoutLabel;
        protected Label lblAccountLockoutStatus;
        protected Panel unlockAccountPanel;
        protected HtmlInputCheckBox cbUnlockAccount;
        protected Label lblUnlockAccount;
        protected Panel accountStatusPanel;
        protected HtmlGenericControl lblAccountStatusLabel;
        protected Panel editableAccountStatusPanel;
        protected RadioButton rbAccountEnabled;
        protected Label lblAccountEnabled;
        protected RadioButton rbAccountDisabled;
        protected Label lblAccountDisabled;
        protected Panel readOnlyAccountStatusPanel;
        protected Label lblAccountStatus;
        protected Panel accountExpiresPanel;
        protected HtmlGenericControl lblAccountExpiresLabel;
        protected Panel editableAccountExpiresPanel;
        protected RadioButton rbNeverExpires;
        protected Label lblNeverExpires;
        protected RadioButton rbExpirationDate;
        protected Label lblExpirationDate;
        protected RadDatePicker expirationDatePicker;
        protected Panel readOnlyAccountExpiresPanel;
        protected Label lblAccountExpires;
        protected Panel accountInfoPanel;
        protected DetailsView accountInfoView;
        protected Panel errorPanel;
        protected Label lblErrorMessage;
        protected RadAjaxManagerProxy accountMgmtAjaxManager;
        protected RadAjaxLoadingPanel loadingPanel;
        protected System.Web.UI.Timer confirmationTimer;

        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                // Settings are read before the postback check because both first-load population
                // and later save handlers need them.
                _appSettings = new AppSettings(Server.MapPath("~/Settings/AppSettings.xml"));
                if (!Page.IsPostBack)
                {
                    // Population happens only on the first load; after that the control state and
                    // labels carry the loaded values, which the update methods compare against.
                    if (_accountMgmtEnabled)
                    {
                        InitializePage();

                        // InitializePage runs first so the button and header text exist; the four
                        // sections are independent and each checks its own visibility setting.
                        ADUser user = (ADUser) Session["user"];
                        GetAccountLockout(user);
                        GetAccountStatus(user);
                        GetAccountExpires(user);
                        GetAccountInfo(user);
                    }
                }
            }
            catch (Exception ex)
            { ShowErrorMessage(ex, ""); }
        }

        #region Page Settings
        void InitializePage()
        {
            XElement tabSettings = _appSettings.AccountManagementTab;

            // Save, save-and-close and close texts come from the user info tab settings, while
            // refresh text comes from this tab; += appends to whatever text the markup already
            // gives the buttons.
            btnSave.Text += _appSettings.UserInfoTab.Attribute("saveButtonText").Value;
            btnSaveAndClose.Text += _appSettings.UserInfoTab.Attribute("saveAndCloseButtonText").Value;
            btnClose.Text += _appSettings.UserInfoTab.Attribute("closeButtonText").Value;
            btnRefresh.Text += tabSettings.Attribute("refreshButtonText").Value;

            accountMgmtPanel.GroupingText = tabSettings.Attribute("title").Value;
            lblAccountMgmtHeader.Text = tabSettings.Attribute("headerText").Value;
            lblConfirmationMessage.Text = tabSettings.Attribute("confirmationMessage").Value;
        }
        #endregion

        #region Populate Account Management Information
        /// <summary>
        /// Shows the lockout state, and the unlock checkbox only when the account is locked and the
        /// setting allows editing.
        /// </summary>
        void GetAccountLockout(ADUser user)
        {
            XElement accountLockout = _appSettings.AccountManagementTab.Element("accountLockoutStatus");
            if (Utility.IsTrue(accountLockout.Attribute("visible").Value))
            {
                accountLockoutPanel.Visible = true;
                lblAccountLockoutLabel.InnerText = accountLockout.Attribute("label").Value;
                DateTime? lockoutTime;
                // A locked account may come back without a lockout time; in that case the
                // indefinite lockout text is shown instead of a local timestamp.
                if (user.IsAccountLockedOut(out lockoutTime))
                {
                    if (lockoutTime.HasValue)
                        lblAccountLockoutStatus.Text = accountLockout.Attribute("lockedStatusText").Value + " " + Utility.GetLocalTime(lockoutTime.Value);
                    else
                        lblAccountLockoutStatus.Text = accountLockout.Attribute("indefiniteLockoutText").Value;

                    // The visibility of unlockAccountPanel is the gate that
                    // UpdateAccountLockoutStatus checks, so an account that was not locked at load
                    // can never be unlocked from here.
                    if (Utility.IsTrue(accountLockout.Attribute("editable").Value))
                    {
                        unlockAccountPanel.Visible = true;
                        lblUnlockAccount.Text = accountLockout.Attribute("unlockAccountLabel").Value;
                    }
                }
                else 
                    lblAccountLockoutStatus.Text = accountLockout.Attribute("notLockedStatusText").Value;
            }
        }

        /// <summary>
        /// Both status texts are always loaded because either the radio buttons or the read-only
        /// label may be shown, and the update step reuses these labels as old and new text.
        /// </summary>
        void GetAccountStatus(ADUser user)
        {
            XElement accountStatus = _appSettings.AccountEnabledDisabledStatus;
            if (Utility.IsTrue(accountStatus.Attribute("visible").Value))
            {
                accountStatusPanel.Visible = true;
                lblAccountStatusLabel.InnerText = accountStatus.Attribute("label").Value;
                lblAccountEnabled.Text = accountStatus.Attribute("enabledStatusText").Value;
                lblAccountDisabled.Text = accountStatus.Attribute("disabledStatusText").Value;

                if (user.AccountEnabled)
                {
                    rbAccountEnabled.Checked = true;
                    lblAccountStatus.Text = lblAccountEnabled.Text;
                }
                else
                {
                    rbAccountDisabled.Checked = true;
                    lblAccountStatus.Text = lblAccountDisabled.Text;
                }

                if (Utility.IsTrue(accountStatus.Attribute("editable").Value))
                {
                    editableAccountStatusPanel.Visible = true;
                }
                else
                {
                    readOnlyAccountStatusPanel.Visible = true;
                }
            }
        }

        /// <summary>
        /// Expiration is shown either as "never" or as a date in the picker, with the matching
        /// read-only text kept in sync.
        /// </summary>
        void GetAccountExpires(ADUser user)
        {
            XElement accountExpires = _appSettings.AccountExpires;
            if (Utility.IsTrue(accountExpires.Attribute("visible").Value))
            {
                accountExpiresPanel.Visible = true;
                lblAccountExpiresLabel.InnerText = accountExpires.Attribute("label").Value;
                lblNeverExpires.Text = accountExpires.Attribute("neverExpiresText").Value;
                lblExpirationDate.Text = accountExpires.Attribute("expirationDateText").Value;

                DateTime? accountExpirationDate = user.AccountExpirationDate;
                if (accountExpirationDate.HasValue)
                {
                    rbExpirationDate.Checked = true;
                    expirationDatePicker.Enabled = true;
                    // The stored expiration is displayed one day earlier; for example, a stored
                    // day N appears as day N-1, and UpdateAccountExpires adds the day back before
                    // writing.
                    DateTime displayDate = accountExpirationDate.Value.AddDays(-1.0);
                    expirationDatePicker.SelectedDate = displayDate;
                    lblAccountExpires.Text = displayDate.ToString();
                }
                else
                {
                    rbNeverExpires.Checked = true;
                    expirationDatePicker.Enabled = false;
                    // Gives the disabled picker a default 30 days ahead, so a date is present if
                    // the user switches to an expiration date; UpdateAccountExpires reads
                    // SelectedDate.Value without a null check.
                    expirationDatePicker.SelectedDate = DateTime.Now.AddDays(30.0);
                    lblAccountExpires.Text = lblNeverExpires.Text;
                }

                if (Utility.IsTrue(accountExpires.Attribute("editable").Value))
                {
                    editableAccountExpiresPanel.Visible = true;
                }
                else
                {
                    readOnlyAccountExpiresPanel.Visible = true;
                }
            }
        }

        /// <summary>
        /// Builds the details grid at run time from the field list in settings, binding each field
        /// to a column of the table from GetAccountInfoDataSource.
        /// </summary>
        void GetAccountInfo(ADUser user)
        {
            XElement accountInfo = _appSettings.AccountManagementTab.Element("accountInformation");
            if (Utility.IsTrue(accountInfo.Attribute("visible").Value))
            {
                accountInfoPanel.Visible = true;
                accountInfoPanel.GroupingText = accountInfo.Attribute("headerText").Value;

                Dictionary<string, string> accountInfoFields = _appSettings.GetAccountInfoFields();
                BoundField field;
                // Each settings entry maps a column name (key) to its header text (value); a key
                // with no matching column in the data table would make DataBind fail.
                foreach (var fieldInfo in accountInfoFields)
                {
                    field = new BoundField();
                    accountInfoView.Fields.Add(field);
                    field.DataField = fieldInfo.Key;
                    field.HeaderText = fieldInfo.Value;

                    // Group membership text is rendered without HTML encoding, so any markup in
                    // user.MemberOf is output as is.
                    if (fieldInfo.Key == "memberOf")
                        field.HtmlEncode = false;
                }
                accountInfoView.DataSource = GetAccountInfoDataSource(user);
                accountInfoView.DataBind();
            }
        }

        /// <summary>
        /// Returns a one-row table of string columns whose names are the data fields the grid's
        /// BoundFields can refer to; it is also called by the refresh button to show current
        /// values.
        /// </summary>
        DataTable GetAccountInfoDataSource(ADUser user)
        {
            DataTable tb = new DataTable();
            tb.Columns.Add(new DataColumn("createTimeStamp", typeof(string)));
            tb.Columns.Add(new DataColumn("modifyTimeStamp", typeof(string)));
            tb.Columns.Add(new DataColumn("lastLogon", typeof(string)));
            tb.Columns.Add(new DataColumn("pwdLastSet", typeof(string)));
            tb.Columns.Add(new DataColumn("objectSID", typeof(string)));
            tb.Columns.Add(new DataColumn("distinguishedName", typeof(string)));
            tb.Columns.Add(new DataColumn("legacyExchangeDn", typeof(string)));
            tb.Columns.Add(new DataColumn("memberOf", typeof(string)));
            
            DataRow row = tb.NewRow();
            // Creation and change times are read from whenCreated and whenChanged but stored under
            // the createTimeStamp and modifyTimeStamp columns that the settings refer to.
            row["createTimeStamp"] = user.GetDateTime("whenCreated");
            row["modifyTimeStamp"] = user.GetDateTime("whenChanged");
            row["lastLogon"] = user.LastLogon; 
            row["pwdLastSet"] = user.LastPasswordSet;
            row["objectSID"] = user.Sid.ToString();
            row["distinguishedname"] = user.DistinguishedName;
            row["legacyExchangeDn"] = user.GetProperty("legacyExchangeDn");
            row["memberOf"] = user.MemberOf;
            tb.Rows.Add(row);

            return tb;
        }
        #endregion

        /// <summary>
        /// Dispatches on the sender's ID: btnClose, btnRefresh, and any other button is treated as
        /// a save (btnSave or btnSaveAndClose).
        /// </summary>
        protected void ToolBar_OnClick(object sender, EventArgs e)
        {
            try
            {
                SingleUpdate su = new SingleUpdate();
                string id = ((LinkButton)sender).ID;
                if (id == "btnClose")
                {
                    // Close only clears the session variables; unlike save-and-close it registers
                    // no client script.
                    su.DeleteSessionVariables();
                }
                else if (id == "btnRefresh")
                {
                    ADUser user = (ADUser)Session["user"];
                    // Refresh rebinds only the details grid; the lockout, status and expiration
                    // sections keep the values from the first load.
                    accountInfoView.DataSource = GetAccountInfoDataSource(user);
                    accountInfoView.DataBind();
                    Thread.Sleep(500);
                }
                else
                {
                    // Collects one Field per change, holding its id, label, old text and new text,
                    // for the log and the email.
                    List<Field> updatedFields = new List<Field>();
                    if (Page.IsValid)
                    {
                        ADUser user = (ADUser)Session["user"];
                        // Each update step adds at most one Field, in the order lockout, status,
                        // expiration; logging is attempted even when nothing changed, while email
                        // requires at least one change.
                        UpdateAccountLockoutStatus(user, updatedFields);
                        UpdateAccountEnabledDisabledStatus(user, updatedFields);
                        UpdateAccountExpires(user, updatedFields);
                        WriteToLogFile(updatedFields);
                        SendEmailNotification(updatedFields);

                        // Save keeps the page open, shows the confirmation until the timer's first
                        // tick and calls the client Rebind script; save-and-close clears the
                        // session and calls RebindAndClose.
                        if (((LinkButton)sender).ID == "btnSave")
                        {
                            Thread.Sleep(500);
                            confirmationPanel.Visible = true;
                            confirmationTimer.Enabled = true;
                            ScriptManager.RegisterStartupScript(this.Page, this.Page.GetType(), "save", "Rebind('update');", true);
                        }
                        else
                        {
                            su.DeleteSessionVariables();
                            ScriptManager.RegisterStartupScript(this.Page, this.Page.GetType(), "saveAndClose", "RebindAndClose('update');", true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorMessages em = new ErrorMessages(_application);
                // Directory errors are told apart by substrings of the exception message, mapping
                // two known cases to friendly messages and showing anything else as the raw
                // exception.
                if (ex.Message.Contains("A value in the request is invalid"))
                {
                    ShowErrorMessage(null, em.GetInvalidPasswordRequestErrorMessage());
                }
                else if (ex.Message.Contains("The LDAP server is unavailable"))
                {
                    ShowErrorMessage(null, em.GetUnavailableLdapServerErrorMessage());
                }
                else
                {
                    ShowErrorMessage(ex, ""); 
                }
            }
        }

        #region Account Management
        /// <summary>
        /// Unlocks only when the checkbox was offered (locked and editable at load) and is checked;
        /// afterwards the label reads "not locked" and the panel is hidden, so the same unlock is
        /// not recorded on a later save.
        /// </summary>
        void UpdateAccountLockoutStatus(ADUser user, List<Field> updatedFields)
        {
            if (unlockAccountPanel.Visible && cbUnlockAccount.Checked)
            {
                user.UnlockAccount();

                // The old label text is captured before it is overwritten so the Field shows the
                // lockout state as it was.
                string oldText = lblAccountLockoutStatus.Text;

                XElement accountLockout = _appSettings.AccountManagementTab.Element("accountLockoutStatus");
                lblAccountLockoutStatus.Text = accountLockout.Attribute("notLockedStatusText").Value;
                unlockAccountPanel.Visible = false;

                Field field = new Field
                {
                    Id = "accountLockoutStatus",
                    Label = lblAccountLockoutLabel.InnerText,
                    OldText = oldText,
                    Text = lblAccountLockoutStatus.Text
                };
                updatedFields.Add(field);
            }
        }

        /// <summary>
        /// Writes the enabled flag only when the radio selection differs from the directory's
        /// current value; the Field's old and new text reuse the status labels loaded at first
        /// load.
        /// </summary>
        void UpdateAccountEnabledDisabledStatus(ADUser user, List<Field> updatedFields)
        {
            if (accountStatusPanel.Visible)
            {
                Field field = new Field
                {
                    Id = "accountEnabledDisabledStatus",
                    Label = lblAccountStatusLabel.InnerText
                };
                if (user.AccountEnabled)
                {
                    if (rbAccountDisabled.Checked)
                    {
                        user.AccountEnabled = false;
                        field.OldText = lblAccountEnabled.Text;
                        field.Text = lblAccountDisabled.Text;
                        updatedFields.Add(field);
                    }
                }
                else
                {
                    if (rbAccountEnabled.Checked)
                    {
                        user.AccountEnabled = true;
                        field.OldText = lblAccountDisabled.Text;
                        field.Text = lblAccountEnabled.Text; 
                        updatedFields.Add(field);
                    }
                }
            }
        }
        /// <summary>
        /// Compares the picker choice with the stored expiration in display terms (one day earlier)
        /// and writes the stored form (one day later) only when they differ.
        /// </summary>
        void UpdateAccountExpires(ADUser user, List<Field> updatedFields)
        {
            if (accountExpiresPanel.Visible)
            {
                Field field = new Field
                {
                    Id = "accountExpires",
                    Label = lblAccountExpiresLabel.InnerText
                };
                DateTime? accountExpirationDate = user.AccountExpirationDate;
                
                // SelectedDate must hold a value here, even when "never expires" is chosen; an
                // empty picker throws and the error is shown by the toolbar handler.
                DateTime displayDate = expirationDatePicker.SelectedDate.Value;
                // Converts the displayed date back to the stored form; for example, a picked day
                // N-1 is written as day N, matching the shift in GetAccountExpires.
                DateTime selectedDate = displayDate.AddDays(1.0);
                if (!accountExpirationDate.HasValue)
                {
                    if (rbExpirationDate.Checked)
                    {
                        user.AccountExpirationDate = selectedDate;
                        field.OldText = lblNeverExpires.Text;
                        field.Text = displayDate.ToShortDateString();
                        updatedFields.Add(field);
                    }
                }
                else
                {
                    // Shifting the stored date back a day puts it in the same terms as the picker,
                    // so an untouched picker compares equal and nothing is written.
                    accountExpirationDate = accountExpirationDate.Value.AddDays(-1.0);
                    if (rbNeverExpires.Checked)
                    {
                        user.AccountExpirationDate = null;
                        field.OldText = accountExpirationDate.Value.ToShortDateString();
                        field.Text = lblNeverExpires.Text;
                        updatedFields.Add(field);
                    }
                    else
                    {
                        // Equality is an exact DateTime comparison, including time of day, between
                        // the picked date and the shifted stored value.
                        if (!displayDate.Equals(accountExpirationDate))
                        {
                            user.AccountExpirationDate = selectedDate;
                            field.OldText = accountExpirationDate.Value.ToShortDateString();
                            field.Text = displayDate.ToShortDateString();
                            updatedFields.Add(field);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the picker usable only while the expiration date option is selected; the picker's
        /// value itself is left unchanged.
        /// </summary>
        protected void AccountExpires_CheckedChanged(object sender, EventArgs e)
        {
            if (rbNeverExpires.Checked)
            {
                expirationDatePicker.Enabled = false;
            }
            else
            {
                expirationDatePicker.Enabled = true;
            }
        }
        #endregion

        #region Confirmation Message
        /// <summary>
        /// Hides the save confirmation and stops the timer, so the message stays up for a single
        /// timer interval.
        /// </summary>
        protected void ConfirmationTimer_Tick(object sender, EventArgs e)
        {
            confirmationPanel.Visible = false;
            confirmationTimer.Enabled = false;
        }
        #endregion

        #region Logging
        /// <summary>
        /// Writes the audit log only when enabled in settings, using the signed-in user, folder,
        /// header and target account from session and the client host and address from the request.
        /// </summary>
        void WriteToLogFile(List<Field> updatedFields)
        {
            if (Utility.IsTrue(_appSettings.AuditingLogFile.Attribute("enabled").Value))
            {
                LogFileGenerator lg = new LogFileGenerator(_application, (string)Session["logFileFolder"], (string)Session["logFileHeader"],
                    (string)Session["loggedInUserId"], Request.ServerVariables["REMOTE_HOST"], Request.ServerVariables["REMOTE_ADDR"],
                    (string)Session["targetAccount"]);
                lg.CreateLogFile(updatedFields);
            }
        }
        #endregion

        #region Email Notification
        /// <summary>
        /// Sends a notification only when enabled for this tab and at least one field changed; the
        /// sender details come from the ADPerson in session under "person".
        /// </summary>
        void SendEmailNotification(List<Field> updatedFields)
        {
            XElement emailSettings = _appSettings.AccountManagementTab.Element("emailNotification");
            if (Utility.IsTrue(emailSettings.Attribute("enabled").Value) && updatedFields.Count > 0)
            {
                EmailGenerator eg = new EmailGenerator((ADPerson)Session["person"], _appSettings.EmailSmtp, emailSettings, Server.MapPath(_emailFolder),
                    (string)Session["loggedInUserName"], null);
                // The change list is passed with the "$updatesTable" token, which the
                // EmailGenerator receives as one of its SendEmail arguments.
                eg.SendEmail(updatedFields, "$updatesTable", true, true, true, null, "");
            }
        }
        #endregion

        #region Error Messages
        /// <summary>
        /// Either an exception or a ready message is passed, with the other left null or empty;
        /// showing the error hides the whole content panel, so the user sees the message alone.
        /// </summary>
        void ShowErrorMessage(Exception ex, string message)
        {
            ErrorMessages em = new ErrorMessages();
            lblErrorMessage.Text = em.GetErrorMessage(ex, message);
            errorPanel.Visible = true;
            contentPanel.Visible = false;
        }
        #endregion
    }
}
