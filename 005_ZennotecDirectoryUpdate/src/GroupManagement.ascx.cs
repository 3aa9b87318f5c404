/*
 * Lets the signed-in user pick one of the groups returned for their distinguished name and edit
 * that group's membership in Active Directory. Page_Load re-reads the XML settings on every
 * request. On the first load only, and only when the tab is visible, it sets the captions, stores
 * an LDAP lookup filter in ViewState and binds the group grid. Selecting a group puts its members
 * in Session["memberList"] and a working copy in Session["newMemberList"]; Add and Remove change
 * only the copy. Update compares the two lists, writes the differences to the directory, logs them
 * and emails them, while Cancel rebinds the original list; both then call ResetModal, which clears
 * the working copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Xml.Linq;
using Zennotec.Common;
using static Zennotec.Common.Utility;
using Telerik.Web.UI;

namespace Zennotec.DirectoryUpdate
{
	public partial class GroupManagement : UserControl
	{
		/// <summary>
		/// Filled in Page_Load on every request, including postbacks, because fields do not survive
		/// between requests; the event handlers depend on Page_Load having run first.
		/// </summary>
		private AppSettings _appSettings;
        /// <summary>
        /// Attributes are read with .Value, so a missing attribute throws NullReferenceException,
        /// which the surrounding try blocks turn into the error panel.
        /// </summary>
        private XElement _groupMgmt;
        private XElement _groupMembers;
        private readonly Utility.Application _application = Utility.Application.DirectoryUpdate;
        /// <summary>
        /// App-relative path, resolved with Server.MapPath before it is handed to EmailGenerator.
        /// </summary>
        private const string _emailFolder = "~/EmailTemplates/";

        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                _appSettings = new AppSettings(Server.MapPath("~/Settings/AppSettings.xml"));
                _groupMgmt = _appSettings.GroupManagementTab;
                _groupMembers = _appSettings.GroupMembers;
                // Captions, ViewState and the grid are set up only on the first GET; on postbacks
                // the controls and ViewState carry those values forward.
                if (!IsPostBack)
                {
                    // When visible is false nothing is initialized, and the controls keep their
                    // markup defaults.
                    if (IsTrue(_groupMgmt.Attribute("visible").Value))
                    {
                        InitializePage();
                        InitializeLookupField();
                        PopulateGroupListGrid();
                    }
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
		}

        private void InitializePage()
        {
            lblGroupMgmtHeader.Text = _groupMgmt.Attribute("headerText").Value;
            lblGroupList.InnerHtml = _groupMgmt.Attribute("groupListText").Value;
            GridTableView gridTableView = groupListGrid.MasterTableView;
            gridTableView.GetColumn("displayName").HeaderText = _groupMgmt.Attribute("groupNameText").Value;
            gridTableView.GetColumn("description").HeaderText = _groupMgmt.Attribute("groupDescriptionText").Value;
            btnAddMember.Text = _groupMgmt.Attribute("addButtonText").Value;
            btnRemoveMember.Text = _groupMgmt.Attribute("removeButtonText").Value;
            btnUpdate.Text = _groupMgmt.Attribute("updateButtonText").Value;
            btnCancel.Text = _groupMgmt.Attribute("cancelButtonText").Value;
            lblConfirmationMessage.Text = _groupMgmt.Attribute("confirmationMessage").Value;
            // Kept in Session so that WriteToLogFile, which runs on a later postback, can pass the
            // same header to LogFileGenerator.
            Session["groupMgmtlogFileHeader"] = _appSettings.GetLogFileHeader(false);
            lblMemberList.Text = _groupMembers.Attribute("label").Value;
            lblAddMemberHeader.Text = _groupMembers.Attribute("addMemberHeaderText").Value;
        }

        private void InitializeLookupField()
        {
            XElement lookupField = _appSettings.LookupFields;
            // Stored in ViewState so the ItemsRequested callbacks can reuse it; int.Parse throws
            // if the attribute is not numeric.
            ViewState["maxResults"] = int.Parse(lookupField.Attribute("maxResults").Value);
            ViewState["useGlobalCatalog"] = IsTrue(lookupField.Attribute("useGlobalCatalog").Value);
            // A showContacts attribute on GroupMembers, when present, takes precedence over the
            // one on LookupFields. Member loading in GroupListGrid_SelectedIndexChanged uses the
            // same precedence, but defaults to true.
            bool showContacts = _appSettings.GroupMembers.Attribute("showContacts") != null ? (bool)_appSettings.GroupMembers.Attribute("showContacts") : IsTrue(lookupField.Attribute("showContacts").Value);
            // The key is spelled "lookupFiledFilter" and must match the read in
            // ObjectLookupField_ItemsRequested.
            ViewState["lookupFiledFilter"] = GetLookupFieldFilter(showContacts,
                                                                IsTrue(lookupField.Attribute("showDisabledUsers").Value),
                                                                IsTrue(lookupField.Attribute("showOnlyExchangeEnabledUsers").Value),
                                                                lookupField.Attribute("accountFilterAttribute").Value,
                                                                lookupField.Attribute("accountFilterValue").Value,
                                                                lookupField.Attribute("customLdapFilter").Value);
        }

        protected void ObjectLookupField_SelectedIndexChanged(object sender, RadComboBoxSelectedIndexChangedEventArgs e)
        {
            // Only enables the button; ValidateMemberAddition checks the text and the selected
            // value again when Add is clicked.
            if (objectLookupField.Text.Length > 0)
            {
                btnAddMember.Enabled = true;
            }
            else
            {
                btnAddMember.Enabled = false;
            }
        }

        protected void ObjectLookupField_ItemsRequested(object o, RadComboBoxItemsRequestedEventArgs e)
        {
            // Empty text and a lone "*" bind no data source, so there is no query for every
            // object.
            if ((e.Text.Length > 0) && !e.Text.Equals("*"))
            {
                string query = (string)ViewState["lookupFiledFilter"];
                // The typed text becomes a prefix match appended as the last term, e.g. "Smi(th"
                // gives "(displayName=Smi\28th*)".
                query += "(displayName=" + EscapeLdapFilterValue(e.Text) + "*)";

                ADUserList adUserList = new ADUserList(_application, (string)Session["domainName"], (int)ViewState["maxResults"]);
                objectLookupField.DataSource = adUserList.GetLookupFieldDataSource(query, (bool)ViewState["useGlobalCatalog"]);
                // With distinguishedName as the value field, SelectedValue is the DN that
                // validation compares and AddMemberButton_Click stores.
                objectLookupField.DataValueField = "distinguishedName";
                objectLookupField.DataBind();
            }
        }

        protected void GroupListGrid_SortCommand(object sender, GridSortCommandEventArgs e)
        {
            try
            {
                // Sorting re-queries the directory and rebinds the grid instead of reusing earlier
                // results.
                PopulateGroupListGrid();
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
        }

        protected void GroupListGrid_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // Throws if no row is selected; the catch shows the error panel.
                GridDataItem selectedItem = (GridDataItem)groupListGrid.SelectedItems[0];
                string groupDistinguishedName = selectedItem["distinguishedName"].Text;
                ADHelper adHelper = new ADHelper(_application, (string)Session["domainName"]);
                List<GroupMember> memberList = _appSettings.GroupMembers.Attribute("showContacts") != null
                    ? adHelper.GetGroupMembers(groupDistinguishedName, (bool)_appSettings.GroupMembers.Attribute("showContacts"))
                    : adHelper.GetGroupMembers(groupDistinguishedName, true);
                lblGroupName.Text = selectedItem["displayName"].Text;
                PopulateMemberListBox(memberList);
                btnRemoveMember.Enabled = false;

                // A separate list, so Add and RemoveAt on the working copy leave
                // Session["memberList"] as loaded for the later comparison and for Cancel.
                List<GroupMember> newMemberList = new List<GroupMember>(memberList);
                Session["memberList"] = memberList;
                Session["newMemberList"] = newMemberList;
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
        }

        #region Member Management
        protected void MemberListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            btnRemoveMember.Enabled = true;
        }

        protected void RemoveMemberButton_Click(object sender, EventArgs e)
        {
            // -1 means no entry is selected, so nothing is removed.
            if (memberListBox.SelectedIndex > -1)
            {
                try
                {
                    List<GroupMember> newMemberList = (List<GroupMember>)Session["newMemberList"];
                    // The list box index matches the list index because PopulateMemberListBox
                    // binds the box from this same list in the same order.
                    newMemberList.RemoveAt(memberListBox.SelectedIndex);
                    PopulateMemberListBox(newMemberList);
                    Session["newMemberList"] = newMemberList;
                }
                catch (Exception ex)
                {
                    ShowErrorMessage(ex, "");
                }
            }
        }

        /// <summary>
        /// Server validator that Page.IsValid reads in AddMemberButton_Click; it rejects the group
        /// itself and any DN already in the working list.
        /// </summary>
        protected void ValidateMemberAddition(object source, ServerValidateEventArgs args)
        {
            if (objectLookupField.Text.Length > 0 && objectLookupField.SelectedValue.Length > 0)
            {
                try
                {
                    GridDataItem selectedItem = (GridDataItem)groupListGrid.SelectedItems[0];
                    string selectedGroupDistinguishedName = selectedItem["distinguishedName"].Text;

                    // A group cannot be added as a member of itself.
                    if (objectLookupField.SelectedValue.Equals(selectedGroupDistinguishedName))
                    {
                        args.IsValid = false;
                        newMemberValidator.ErrorMessage = GetErrorIcon() + _groupMembers.Attribute("invalidNestedGroupErrorMessage").Value;
                    }
                    else if (((List<GroupMember>)Session["newMemberList"]).Any(m => IsEqual(m.DistinguishedName, objectLookupField.SelectedValue)))
                    {
                        // Duplicates are found by comparing distinguished names with IsEqual
                        // against the working list, so an entry that was removed and not yet saved
                        // can be added again.
                        args.IsValid = false;
                        newMemberValidator.ErrorMessage = GetErrorIcon() + _groupMembers.Attribute("invalidMemberErrorMessage").Value;
                    }
                    else
                    {
                        args.IsValid = true;
                    }
                }
                catch (Exception ex)
                {
                    args.IsValid = false;
                    ShowErrorMessage(ex, "");
                }
            }
            else
            {
                // With no text or no chosen item, the button is disabled and given the disabled
                // style as well as failing validation.
                btnAddMember.Enabled = false;
                btnAddMember.CssClass = "btn btn-sm btn-primary disabled";
                args.IsValid = false;
            }
        }

        protected void AddMemberButton_Click(object sender, EventArgs e)
        {
            // False when ValidateMemberAddition or another validator on the page rejected the
            // input, so nothing is added.
            if (Page.IsValid)
            {
                try
                {
                    List<GroupMember> newMemberList = (List<GroupMember>)Session["newMemberList"];
                    newMemberList.Add(new GroupMember() {
                        DistinguishedName = objectLookupField.SelectedValue,
                        DisplayName = objectLookupField.Text
                    });

                    // Sorting by DisplayName keeps the list box in alphabetical order, and storing
                    // the sorted list keeps list positions matching list box positions for
                    // RemoveAt.
                    List<GroupMember> orderedMemberList = newMemberList.OrderBy(m => m.DisplayName).ToList();
                    PopulateMemberListBox(orderedMemberList);
                    Session["newMemberList"] = orderedMemberList;
                    objectLookupField.Text = "";
                }
                catch (Exception ex)
                {
                    ShowErrorMessage(ex, "");
                }
            }
        }
        #endregion

        protected void UpdateButton_Click(object sender, EventArgs e)
        {
            try
            {
                // An empty diff skips the directory update, the log and the email, but the finally
                // block still resets the modal.
                List<GroupMember> updatedMemberList = GetUpdatedMemberList();
                if (updatedMemberList.Count > 0)
                {
                    GridDataItem selectedItem = (GridDataItem)groupListGrid.SelectedItems[0];
                    string groupDistinguishedName = selectedItem["distinguishedName"].Text;
                    string groupDisplayName = selectedItem["displayName"].Text;

                    ADHelper adHelper = new ADHelper(_application, (string)Session["domainName"]);
                    // The directory is updated before logging and email, so an exception here
                    // means neither the log entry nor the email is produced.
                    adHelper.UpdateGroupMembers(groupDistinguishedName, updatedMemberList);

                    WriteToLogFile(groupDisplayName, updatedMemberList);
                    SendEmailNotification(groupDisplayName, updatedMemberList);

                    // After sending the email and updating the audit log file, set the memberList session to newMemberList
                    Session["memberList"] = Session["newMemberList"];
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
            finally
            {
                // Runs even after an error, clearing Session["newMemberList"], so unsaved edits
                // are dropped either way.
                ResetModal();
            }
        }

        protected void CancelButton_Click(object sender, EventArgs e)
        {
            try
            {
                // A null working list means no edit is in progress, and there is nothing to
                // restore.
                if (Session["newMemberList"] != null)
                {
                    // Rebinds the list box from the untouched member list, which discards the Add
                    // and Remove changes on screen.
                    memberListBox.DataSource = (List<GroupMember>)Session["memberList"];
                    memberListBox.DataTextField = "DisplayName";
                    memberListBox.DataValueField = "DistinguishedName";
                    memberListBox.DataBind();
                    Session["newMemberList"] = null;
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
            finally
            {
                ResetModal();
            }
        }

        protected void ConfirmationTimer_Tick(object sender, EventArgs e)
        {
            // Hides the confirmation panel on the first tick and disables the timer so it fires no
            // more.
            confirmationPanel.Visible = false;
            confirmationTimer.Enabled = false;
        }

        #region Utility Methods
        private void PopulateGroupListGrid()
        {
            XElement groupLdapFilter = _appSettings.GroupCustomLdapFilter;
            string customLdapFilter = "";
            // The explicit bool conversion of XAttribute throws if the enabled attribute is
            // missing, and accepts "true", "false", "1" or "0".
            if ((bool)groupLdapFilter.Attribute("enabled"))
            {
                customLdapFilter = groupLdapFilter.Attribute("value").Value;
            }

            ADGroup adGroup = new ADGroup(_application, (string)Session["domainName"]);
            // Session["user"] must hold an ADUser; if it is absent, reading DistinguishedName
            // throws.
            List<ADGroup> groupList = adGroup.GetGroupsManagedByUser(((ADUser)Session["user"]).DistinguishedName, customLdapFilter);
            groupListGrid.DataSource = groupList;
            groupListGrid.DataBind();
        }

        private void PopulateMemberListBox(List<GroupMember> memberList)
        {
            memberListBox.DataSource = memberList;
            memberListBox.DataTextField = "DisplayName";
            memberListBox.DataValueField = "DistinguishedName";
            memberListBox.DataBind();
        }

        /// <summary>
        /// Concatenates filter terms with no outer operator, e.g. contacts off, disabled users
        /// hidden and no other options gives
        /// "(|(&amp;(objectCategory=Person)(objectClass=user))(objectCategory=Group))(!userAccountControl:1.2.840.113556.1.4.803:=2)".
        /// </summary>
        private string GetLookupFieldFilter(bool showContacts, bool showDisabledUsers, bool showOnlyExchangeEnabledUsers, string accountFilterAttribute, string accountFilterValue, string customLdapFilterValue)
        {
            StringBuilder lookupFilter = new StringBuilder();

            if (showContacts)
            {
                // objectCategory=Person also matches contact objects, so contacts are included
                // along with users and groups.
                lookupFilter.Append("(|(objectCategory=Person)(objectCategory=Group))");
            }
            else
            {
                // Adding objectClass=user narrows the Person branch to user accounts, which drops
                // contacts; groups still match.
                lookupFilter.Append("(|(&(objectCategory=Person)(objectClass=user))(objectCategory=Group))");
            }

            if (!showDisabledUsers)
            {
                // Uses the bitwise-AND matching rule on userAccountControl to exclude objects with
                // the ACCOUNTDISABLE bit (2) set.
                lookupFilter.Append("(!userAccountControl:1.2.840.113556.1.4.803:=2)");
            }

            if (showOnlyExchangeEnabledUsers)
            {
                // Keeps only objects with a mail nickname that are not hidden from address lists.
                lookupFilter.Append("(mailNickName=*)(!msExchHideFromAddressLists=TRUE)");
            }

            if (accountFilterAttribute.Length > 0 && accountFilterValue.Length > 0)
            {
                // Excludes objects whose attribute equals the configured value; both parts are
                // inserted exactly as configured.
                lookupFilter.Append("(!" + accountFilterAttribute + "=" + accountFilterValue + ")");
            }

            if (customLdapFilterValue.Length > 0)
            {
                // The custom filter text is appended exactly as configured.
                lookupFilter.Append(customLdapFilterValue);
            }

            return lookupFilter.ToString();
        }

        /// <summary>
        /// Escapes the backslash, parentheses and NUL as hex escapes, one character at a time, so a
        /// backslash is never escaped twice; "a\b" becomes "a\5cb". All other characters, including
        /// "*", are copied unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            StringBuilder escapedValue = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\':
                        escapedValue.Append(@"\5c");
                        break;
                    case '(':
                        escapedValue.Append(@"\28");
                        break;
                    case ')':
                        escapedValue.Append(@"\29");
                        break;
                    case '\0':
                        escapedValue.Append(@"\00");
                        break;
                    default:
                        escapedValue.Append(c);
                        break;
                }
            }
            return escapedValue.ToString();
        }

        /// <summary>
        /// Builds the change set: current members missing from the working list, marked Remove,
        /// then working-list members missing from the current list, marked Add. E.g. current {A,B}
        /// and new {B,C} gives [A Remove, C Add]. The Action and ActionText values are set on the
        /// member objects taken from the session lists.
        /// </summary>
        private List<GroupMember> GetUpdatedMemberList()
        {
            List<GroupMember> updatedMemberList = new List<GroupMember>();
            List<GroupMember> currentMemberList = (List<GroupMember>)Session["memberList"];
            List<GroupMember> newMemberList = (List<GroupMember>)Session["newMemberList"];

            if (currentMemberList != null && newMemberList != null)
            {
                // Compare the current list (i.e Session["memberList"]) and the new list (i.e Session["newMemberList"])
                // to determine if any member(s) in the current list have been removed from the group

                string removeMemberActionText = _groupMembers.Attribute("removeMemberActionText").Value;
                foreach (GroupMember member in currentMemberList)
                {
                    // Membership is matched by distinguished name through IsEqual, not by display
                    // name.
                    if (!newMemberList.Any(m => IsEqual(m.DistinguishedName, member.DistinguishedName)))
                    {
                        // The current member is removed
                        member.Action = GroupAction.Remove;
                        member.ActionText = removeMemberActionText;
                        updatedMemberList.Add(member);
                    }
                }
            }

            if (newMemberList != null)
            {
                // Compare the new list (i.e Session["newMemberList"]) and the current list (i.e Session["memberList"])
                // to determine if any member(s) have been added to the group

                string addMemberActionText = _groupMembers.Attribute("addMemberActionText").Value;
                foreach (GroupMember member in newMemberList)
                {
                    if (!currentMemberList.Any(m => IsEqual(m.DistinguishedName, member.DistinguishedName)))
                    {
                        // The current member is added
                        member.Action = GroupAction.Add;
                        member.ActionText = addMemberActionText;
                        updatedMemberList.Add(member);
                    }
                }
            }

            return updatedMemberList;
        }

        private void ResetModal()
        {
            // Clears any validator error, the lookup text, the selections and the working list so
            // the next group starts fresh.
            newMemberValidator.IsValid = true;
            objectLookupField.Text = "";
            memberListBox.SelectedIndex = -1;
            btnAddMember.Enabled = false;
            btnRemoveMember.Enabled = false;
            Session["newMemberList"] = null;
            // Deselects the grid row so no group remains selected after the modal closes.
            if (groupListGrid.SelectedItems.Count > 0) groupListGrid.SelectedItems[0].Selected = false;
        }

        private void WriteToLogFile(string groupName, List<GroupMember> updatedMembers)
        {
            if (IsTrue(_appSettings.AuditingLogFile.Attribute("enabled").Value))
            {
                string userName = Session["netBioName"] + @"\" + Session["userName"];
                // The client host and address come from the REMOTE_HOST and REMOTE_ADDR server
                // variables.
                LogFileGenerator logFile = new LogFileGenerator(_application, (string)Session["logFileFolder"], (string)Session["groupMgmtlogFileHeader"], userName, Request.ServerVariables["REMOTE_HOST"], Request.ServerVariables["REMOTE_ADDR"], "");
                logFile.CreateLogFile(groupName, updatedMembers);
            }
        }

        private void SendEmailNotification(string groupName, List<GroupMember> updatedMembers)
        {
            // Element returns null when the emailNotification child is missing, and the next line
            // then throws.
            XElement emailNotification = _groupMgmt.Element("emailNotification");
            if (IsTrue(emailNotification.Attribute("enabled").Value))
            {
                EmailGenerator sendMail = new EmailGenerator((ADPerson)Session["person"], _appSettings.EmailSmtp, emailNotification, Server.MapPath(_emailFolder), "", null);
                sendMail.SendEmail(groupName, updatedMembers);
            }
        }

        /// <summary>
        /// Hides the whole content panel and shows only the error panel, so the control stays
        /// unusable until it loads again.
        /// </summary>
        private void ShowErrorMessage(Exception ex, string message)
        {
            ErrorMessages errorMessages = new ErrorMessages();
            lblErrorMessage.Text = errorMessages.GetErrorMessage(ex, message);
            errorPanel.Visible = true;
            contentPanel.Visible = false;
        }
        #endregion
    }
}
