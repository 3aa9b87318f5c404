/*
 * Lets a delegate edit a target account's directory group memberships by moving entries between an
 * available list and a current list. On the first non-postback request it reads the settings XML,
 * fills the labels, and loads the user's groups from the ADGroup held in Session. It then builds
 * the available list, either from configured permitted groups or from a directory search minus
 * exclusions, and removes the groups the user already has from it. The original and available sets
 * are kept in Session so later postbacks can check the posted list and work out additions and
 * removals. A save applies the changes, writes the audit log and email, and then makes the saved
 * set the new snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using Telerik.Web.UI;
using System.DirectoryServices.AccountManagement;
using Zennotec.Common;
using System.DirectoryServices;

namespace Zennotec.DirectoryManager
{
    public partial class GroupMgmt : System.Web.UI.UserControl
    {
        #region Private Variables

        private AppSettings _appSettings;
        /// <summary>
        /// Group management section of the advanced mode settings; labels, exclusions, permitted
        /// groups and email settings are all read from its attributes and child elements.
        /// </summary>
        private XElement _groupMgmt;
        private const string _emailFolder = "~/AdvancedMode/EmailTemplates/";
        /// <summary>
        /// Read only on the first, non-postback request, so Enabled must be set before Page_Load
        /// runs then; otherwise the lists and labels stay unfilled.
        /// </summary>
        private bool _groupMgmtEnabled = false;
        private readonly Utility.Application _application = Utility.Application.DirectoryManager;

        #endregion

        #region Properties

        public bool Enabled
        {
            set { _groupMgmtEnabled = value; }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Both settings files are reread on every request, including postbacks, because the fields
        /// are not kept between requests.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                _appSettings = new AppSettings(Server.MapPath("~/Settings/AppSettings.xml"));
                AdvancedModeSettings advancedModeSettings = new AdvancedModeSettings(Server.MapPath("~/AdvancedMode/Settings/AdvancedModeSettings.xml"));
                _groupMgmt = advancedModeSettings.GroupManagement;

                if (!Page.IsPostBack)
                {
                    if (_groupMgmtEnabled)
                    {
                        InitializePage();
                        InitializeGroupMgmt();
                    }
                }

                // Applied on every request and whatever Enabled is, so the list box transfer
                // buttons keep their text after postbacks.
                rlbAvailableGroups.Localization.ToRight = _groupMgmt.Attribute("addGroupButtonText").Value;
                rlbAvailableGroups.Localization.ToLeft = _groupMgmt.Attribute("removeGroupButtonText").Value;
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
        }

        private void InitializePage()
        {
            // The button texts are appended to whatever text the markup already gives them rather
            // than replacing it.
            btnSave.Text += _appSettings.UserInfoTab.Attribute("saveButtonText").Value;
            btnSaveAndClose.Text += _appSettings.UserInfoTab.Attribute("saveAndCloseButtonText").Value;
            btnClose.Text += _appSettings.UserInfoTab.Attribute("closeButtonText").Value;

            btnClearFilter.Text = _groupMgmt.Attribute("clearFilterButtonText").Value;

            groupListPanel.GroupingText = _groupMgmt.Attribute("headerText").Value;
            lblAvailableGroups.Text = _groupMgmt.Attribute("availableGroupsText").Value;
            lblCurrentGroups.Text = _groupMgmt.Attribute("currentGroupsText").Value;
            // The explicit bool cast throws when the attribute is absent, and Page_Load's handler
            // then shows the error panel.
            groupFilterPanel.Visible = (bool)_groupMgmt.Attribute("showAvailableGroupFilter");

            lblNote.Text = _groupMgmt.Attribute("noteText").Value;
            lblConfirmationMessage.Text = _groupMgmt.Attribute("confirmationMessage").Value;
        }

        private void InitializeGroupMgmt()
        {
            // Expects an ADGroup already stored under adGroup; if it is absent, the call below
            // fails and Page_Load reports the exception.
            ADGroup adGroup = (ADGroup)Session["adGroup"];

            // Get user groups
            XElement exclusions = _groupMgmt.Element("exclusions");
            Dictionary<string, string> groups = adGroup.GetUserGroups((bool)exclusions.Attribute("excludeSecurityGroups"));
            // Stored so a later postback can compare the saved list with what the user had when
            // the page opened, or at the last save; removals are worked out against this snapshot.
            Session["originalGroups"] = groups;
            PopulateListBox(rlbCurrentGroups, groups);

            // Get available groups
            Dictionary<string, string> availableGroups = GetAvailableGroups(adGroup);
            // Remove any user groups from the available groups list
            ExcludeGroups(availableGroups, groups);

            // This set has the user's own groups removed, and UpdateUserGroups later treats it as
            // the set of DNs that may be assigned.
            Session["availableGroups"] = availableGroups;
            PopulateListBox(rlbAvailableGroups, availableGroups);
        }

        /// <summary>
        /// Items take the DN as their value and the group name as their text, so posted item values
        /// can be looked up in the session dictionaries by key.
        /// </summary>
        private void PopulateListBox(RadListBox groupListBox, Dictionary<string, string> groupList)
        {
            groupListBox.DataSource = groupList;
            groupListBox.DataTextField = "Value";
            groupListBox.DataValueField = "Key";
            groupListBox.DataBind();
        }

        // Returned Dictionary<DN, Group Name>
        private Dictionary<string, string> GetAvailableGroups(ADGroup adGroup)
        {
            // Get the list of available groups for delegates to assign
            Dictionary<string, string> availableGroups;

            // Stays empty unless a group search base is enabled, and is passed to GetAllGroups in
            // either case.
            string ou = "";
            XElement permittedGroups = _groupMgmt.Element("permittedGroups");
            // When permitted groups are enabled, the search base and the excluded groups list are
            // not consulted at all.
            if ((bool)permittedGroups.Attribute("enabled")) // Only specified groups are available
            {
                availableGroups = GetGroupList(adGroup, permittedGroups.Elements("group"));
            }
            else // All groups in directory are available
            {
                XElement groupSearchBase = _groupMgmt.Element("groupSearchBase");
                if ((bool)groupSearchBase.Attribute("enabled")) // Search under specific ou
                {
                    string organizationalUnit = groupSearchBase.Attribute("organizationalUnit").Value;
                    ou = Utility.GetFormattedOu(organizationalUnit);
                }

                XElement exclusions = _groupMgmt.Element("exclusions");

                availableGroups = adGroup.GetAllGroups(ou, (bool)exclusions.Attribute("excludeCriticalSystemObject"),
                    (bool)exclusions.Attribute("excludeDomainLocal"), (bool)exclusions.Attribute("excludeSecurityGroups"));

                // Remove any excluded groups from the available groups list
                XElement excludedGroups = exclusions.Element("excludedGroups");
                // Excluded names are resolved through GetGroupList, so they are matched against
                // the search results by DN, not by name.
                if ((bool)excludedGroups.Attribute("enabled"))
                {
                    ExcludeGroups(availableGroups, GetGroupList(adGroup, excludedGroups.Elements("group")));
                }
            }

            return availableGroups;
        }

        // Returned Dictionary<DN, Group Name>
        private Dictionary<string, string> GetGroupList(ADGroup adGroup, IEnumerable<XElement> groupElements)
        {
            // Each configured name is looked up as a sAMAccountName, and names that do not resolve
            // are skipped without error. Two entries that resolve to the same DN make Add throw.
            Dictionary<string, string> groupList = new Dictionary<string, string>();

            foreach (XElement groupElement in groupElements)
            {
                string groupName = groupElement.Attribute("name").Value;
                GroupPrincipal group = adGroup.GetGroup(IdentityType.SamAccountName, groupName);
                if (group != null)
                {
                    // The stored value is the configured name, not a name read back from the
                    // directory.
                    groupList.Add(group.DistinguishedName, groupName);
                }
            }

            // Entries are re-inserted in name order, so configured Sales, Admins become Admins,
            // Sales.
            var sortedDictionary = from entry in groupList orderby entry.Value select entry;

            return sortedDictionary.ToDictionary(group => group.Key, group => group.Value);
        }

        /// <summary>
        /// Removes by DN key in place; exclusion keys not present in the target dictionary are
        /// ignored.
        /// </summary>
        private void ExcludeGroups(Dictionary<string, string> availableGroups, Dictionary<string, string> exclusionGroups)
        {
            foreach (KeyValuePair<string, string> group in exclusionGroups)
            {
                if (availableGroups.ContainsKey(group.Key))
                {
                    availableGroups.Remove(group.Key);
                }
            }
        }

        /// <summary>
        /// Re-sorts the available list alphabetically and clears its selection.
        /// </summary>
        protected void ClearFilterButton_OnClick(object sender, EventArgs e)
        {
            rlbAvailableGroups.Sort = RadListBoxSort.Ascending;
            rlbAvailableGroups.SortItems();
            rlbAvailableGroups.SelectedIndex = -1;
        }

        /// <summary>
        /// Shared by the Save, Save and Close, and Close buttons, which are told apart by the
        /// sender's control ID.
        /// </summary>
        protected void ToolBar_OnClick(object sender, EventArgs e)
        {
            try
            {
                SingleUpdate singleUpdate = new SingleUpdate();

                string item = ((LinkButton)sender).ID;
                if (item == "btnClose")
                {
                    // Close discards the session state without validating or saving anything.
                    singleUpdate.DeleteSessionVariables();
                    return;
                }

                if (!Page.IsValid) return;

                Dictionary<string, string> currentGroups;
                // The directory update runs first, so if it throws, the catch below shows the
                // error and no log entry or email is produced.
                UpdateUserGroups(out currentGroups);
                WriteToLogFile();
                SendEmailNotification(currentGroups);

                // The saved groups are the snapshot the next save in this window works from; the
                // groups taken away are on offer again.
                Dictionary<string, string> availableGroups = (Dictionary<string, string>)Session["availableGroups"];
                // With original {A, B} and saved {B, C}, A goes back into the available set and
                // the snapshot becomes {B, C}. C stays in the available dictionary, which only
                // serves as the set of assignable DNs.
                foreach (KeyValuePair<string, string> group in (Dictionary<string, string>)Session["originalGroups"])
                {
                    if (!currentGroups.ContainsKey(group.Key))
                    {
                        availableGroups[group.Key] = group.Value;
                    }
                }
                // Must follow SendEmailNotification, because GetUpdatedFields reads the old
                // snapshot from Session to fill the email's previous groups.
                Session["originalGroups"] = currentGroups;

                // A plain save keeps the window open, re-sorts both lists, clears their selections
                // and shows the confirmation panel until the timer ticks.
                if (item == "btnSave")
                {
                    rlbAvailableGroups.Sort = RadListBoxSort.Ascending;
                    rlbAvailableGroups.SortItems();
                    rlbCurrentGroups.Sort = RadListBoxSort.Ascending;
                    rlbCurrentGroups.SortItems();
                    rlbAvailableGroups.SelectedIndex = -1;
                    rlbCurrentGroups.SelectedIndex = -1;
                    confirmationPanel.Visible = true;
                    confirmationTimer.Enabled = true;
                    System.Threading.Thread.Sleep(500);
                }
                else
                {
                    // Save and Close registers a startup script that calls CloseRadWindow in the
                    // browser, then clears the session state.
                    ScriptManager.RegisterStartupScript(this.Page, Page.GetType(), "close", "CloseRadWindow();", true);
                    singleUpdate.DeleteSessionVariables();
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex, "");
            }
        }

        /// <summary>
        /// Hides the confirmation and turns the timer off, so each save produces a single tick.
        /// </summary>
        protected void ConfirmationTimer_Tick(object sender, EventArgs e)
        {
            confirmationPanel.Visible = false;
            confirmationTimer.Enabled = false;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Builds the kept set from the posted list box items, keeping only DNs found in the
        /// original or available snapshot. Any other posted value is dropped, and the name is taken
        /// from the snapshot, not from the item text. For example, items {B, X} with snapshots {A,
        /// B} and {C} give {B}.
        /// </summary>
        private void UpdateUserGroups(out Dictionary<string, string> currentGroups)
        {
            ADGroup adGroup = (ADGroup)Session["adGroup"];

            Dictionary<string, string> originalGroups = (Dictionary<string, string>)Session["originalGroups"];
            Dictionary<string, string> availableGroups = (Dictionary<string, string>)Session["availableGroups"];

            // Only groups the user already had or that were offered as available can be assigned
            currentGroups = new Dictionary<string, string>();
            foreach (RadListBoxItem item in rlbCurrentGroups.Items)
            {
                string groupName;
                if ((originalGroups != null && originalGroups.TryGetValue(item.Value, out groupName)) ||
                    (availableGroups != null && availableGroups.TryGetValue(item.Value, out groupName)))
                {
                    currentGroups.Add(item.Value, groupName);
                }
            }

            // AddGroups receives the full kept set, including groups the user already had.
            adGroup.AddGroups(currentGroups);
            // Removal compares the snapshot with the kept set, so only groups the user had and that
            // are no longer listed are taken away.
            adGroup.RemoveGroups(originalGroups, currentGroups);
        }

        private void WriteToLogFile()
        {
            // The setting is stored as text and read through Utility.IsTrue rather than with a
            // bool cast.
            if (Utility.IsTrue(_appSettings.AuditingLogFile.Attribute("enabled").Value)) // The is written only of this functionality is enabled
            {
                LogFileGenerator logFile = new LogFileGenerator(_application, (string)Session["logFileFolder"],
                    (string)Session["logFileHeader"], (string)Session["loggedInUserId"],
                    Request.ServerVariables["REMOTE_HOST"], Request.ServerVariables["REMOTE_ADDR"], (string)Session["targetAccount"]);

                // The log entry is labelled with the group management title, and the actor, remote
                // host and target account are taken from Session and the request.
                logFile.CreateLogFile(_groupMgmt.Attribute("title").Value);
            }
        }

        private void SendEmailNotification(Dictionary<string, string> currentGroups)
        {
            XElement emailNotification = _groupMgmt.Element("emailNotification");
            if (Utility.IsTrue(emailNotification.Attribute("enabled").Value)) // Only send email if this function is turned on
            {
                EmailGenerator emailGenerator = new EmailGenerator((ADPerson)Session["person"],
                    _appSettings.EmailSmtp, emailNotification, Server.MapPath(_emailFolder), (string)Session["loggedInUserName"], null);
                // The changed fields are rendered into the template at the $updatesTable
                // placeholder.
                emailGenerator.SendEmail(GetUpdatedFields(currentGroups), "$updatesTable", false, true, true, null, "");
            }
        }

        /// <summary>
        /// Produces a single groups field whose old and new texts are HTML lists of names, so {A,
        /// B} becomes "A&lt;br /&gt;B&lt;br /&gt;".
        /// </summary>
        private List<Field> GetUpdatedFields(Dictionary<string, string> currentGroups)
        {
            List<Field> updatedFields = new List<Field>();

            StringBuilder originalGroupsStringBuilder = new StringBuilder();
            foreach (KeyValuePair<string, string> group in ((Dictionary<string, string>)Session["originalGroups"]))
            {
                originalGroupsStringBuilder.Append(group.Value);
                originalGroupsStringBuilder.Append("<br />");
            }

            StringBuilder currentGroupsStringBuilder = new StringBuilder();
            foreach (KeyValuePair<string, string> group in currentGroups)
            {
                currentGroupsStringBuilder.Append(group.Value);
                currentGroupsStringBuilder.Append("<br />");
            }

            Field field = new Field() { Id = "groups", Label = "Groups", OldText = originalGroupsStringBuilder.ToString(), Text = currentGroupsStringBuilder.ToString() };
            updatedFields.Add(field);

            return updatedFields;
        }

        /// <summary>
        /// Hiding the content panel leaves only the error showing, so the form cannot be used after
        /// a failure in this request.
        /// </summary>
        private void ShowErrorMessage(Exception ex, string message)
        {
            // Display the error message
            ErrorMessages errorMessages = new ErrorMessages();
            lblErrorMessage.Text = errorMessages.GetErrorMessage(ex, message);

            errorPanel.Visible = true;
            contentPanel.Visible = false;
        }

        #endregion
    }
}
