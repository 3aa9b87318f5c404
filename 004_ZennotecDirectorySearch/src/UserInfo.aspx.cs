/*
 * Reads two XML settings files, loads a directory person from the userId and domainName query
 * values, and renders that person's details and org chart. On the first request it appends the tab
 * and button labels and decides whether the org chart tab appears. On every request, postbacks
 * included, it rebuilds one panel and list view per configured section and the org chart tree,
 * because these controls are created in code and ASP.NET needs dynamic controls re-added each
 * time. Any exception thrown during loading is caught and shown in an error panel that hides the
 * content.
 */
using System;
using System.Xml.Linq;
using System.Data;
using System.Collections.Generic;
using System.Web.UI.WebControls;

using Telerik.Web.UI;

using Zennotec.Common;
using static Zennotec.Common.Utility;

namespace Zennotec.DirectorySearch
{
    public partial class UserInfo : System.Web.UI.Page
    {
        /// <summary>
        /// Passed to ADPerson and to ErrorMessages when the photo attribute is rejected.
        /// </summary>
        Utility.Application application = Utility.Application.DirSearch;
        AppSettings _appSettings;
        DirectorySettings _dirSettings;
        /// <summary>
        /// These three are set in GetUserOrgChart before any org chart node is built, and every
        /// OrgChartTemplate reads them, so GetOrgChartNode and GetDirectReportNode must only run
        /// after that assignment.
        /// </summary>
        List<string> _fieldList;
        string _viewDetailText;
        bool _photoVisible;

        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                _appSettings = new AppSettings(Server.MapPath("~/Settings/AppSettings.xml"));
                _dirSettings = new DirectorySettings(Server.MapPath("~/Settings/DirectorySettings.xml"));

                // Only userId is HTML-decoded; domainName is passed to ADPerson and the templates
                // as it arrives.
                string userId = Server.HtmlDecode(Request.QueryString["userId"]);
                // The UserList element's useGlobalCatalog attribute becomes the last ADPerson
                // argument.
                ADPerson user = new ADPerson(application, Request.QueryString["domainName"], userId, IsTrue(_appSettings.UserList.Attribute("useGlobalCatalog").Value));

                if (!Page.IsPostBack)
                {
                    // Runs only on the first request; the labels are appended to the existing
                    // markup with +=.
                    InitializePage(user);
                }

                // Both builders run on every request, because the sections and org chart nodes
                // they add are not declared in the markup.
                this.GetUserProperties(user);
                this.GetUserOrgChart(user);
            }
            catch (Exception ex)
            {
                // An empty message is passed, so ErrorMessages builds the text from the exception.
                ShowErrorMessage(ex, "");
            }
        }

        private void InitializePage(ADPerson user)
        {
            // Get the tab settings from the settings file.
            XElement userInfoSettings = _appSettings.UserInfoTab;
            XElement orgChartSettings = _appSettings.OrgChartTab;

            // Change the labels of the controls based on the settings in the xml file.
            btnPrint.InnerHtml += userInfoSettings.Attribute("printButtonText").Value;
            btnClose.InnerHtml += userInfoSettings.Attribute("closeButtonText").Value;
            userInfoTab.InnerHtml += userInfoSettings.Attribute("title").Value;
            orgChartTab.InnerHtml += orgChartSettings.Attribute("title").Value;

            int tabCount = 1;
            // The org chart tab appears only when the settings enable it and the user was found
            // and has a manager or direct reports. tabCount counts that tab on top of the
            // always-present details tab.
            if (IsTrue(orgChartSettings.Attribute("visible").Value) && user.ValidUser)
            {
                if (user.HasManager || user.HasDirectReports)
                {
                    orgChartTab.Visible = true;
                    ++tabCount;
                }
            }

            // Display the tab strip only if there is more than one tab.
            tabStrip.Visible = (tabCount > 1);
        }

        /// <summary>
        /// Each section from the directory settings gets a Panel whose ID and list view ID are
        /// prefixed with the section id; the user's values for that section's fields are fetched
        /// and bound to the list view, and the panel is appended to sectionsPanel in section order.
        /// </summary>
        private void GetUserProperties(ADPerson user)
        {
            if (user.ValidUser)
            {
                tilte.Text = user.GetDisplayName();

                var sectionList = _dirSettings.GetSectionList();
                Panel panel;
                RadListView view;
                DataTable properties;

                // Declared outside the loop, so once the general section sets them they keep their
                // values for the sections that follow.
                Photo photo = null;
                PhotoField photoField = null;

                foreach (var section in sectionList)
                {
                    panel = new Panel
                    {
                        ID = section.Id + "Panel",
                        GroupingText = section.Label,
                        CssClass = "pb-2"
                    };

                    view = new RadListView { ID = section.Id + "View" };

                    // Only a section whose id is literally "general" gets the row layout and the
                    // optional photo column.
                    if (section.Id == "general")
                    {
                        InitializeListView(view, section.Fields, true);

                        Panel rowPanel = new Panel { CssClass = "row" };
                        panel.Controls.Add(rowPanel);

                        Panel col1Panel = new Panel { CssClass = "col-12" };
                        rowPanel.Controls.Add(col1Panel);
                        col1Panel.Controls.Add(view);

                        photo = section.Photo;
                        if (photo != null)
                        {
                            // With a photo, the text column narrows from col-12 to col-6 and the
                            // photo column takes col-5 plus offset-1, filling the 12 grid columns
                            // (6 + 5 + 1).
                            col1Panel.CssClass = "col-6";

                            Panel col2Panel = new Panel { ID = "photoPanel", CssClass = "col-5 offset-1" };
                            rowPanel.Controls.Add(col2Panel);

                            // Throws when the photo attribute is invalid; Page_Load catches it and
                            // shows the error panel.
                            InitializePhotoField(col2Panel, photo, out photoField);
                        }
                    }
                    else
                    {
                        InitializeListView(view, section.Fields, false);
                        panel.Controls.Add(view);
                    }

                    properties = user.GetProperties(section.Fields, photo);
                    // Only the first row is read; a DBNull photo leaves the control showing its
                    // DefaultPhoto.
                    if (photo != null && !DBNull.Value.Equals(properties.Rows[0]["photo"]))
                    {
                        photoField.SetPhoto((byte[]) properties.Rows[0]["photo"]);
                    }

                    view.DataSource = properties;
                    view.DataBind();

                    this.sectionsPanel.Controls.Add(panel);
                }
            }
            else
            {
                // Passing no exception makes ErrorMessages use this text, and ShowErrorMessage
                // hides the content panel.
                ShowErrorMessage(null, "Unable to retrieve your directory information!");
            }
        }

        /// <summary>
        /// The section's fields, the domain name from the query string and the general-section flag
        /// are handed to ItemTemplate, which renders each bound row.
        /// </summary>
        private void InitializeListView(RadListView listView, List<Field> fieldList, bool generalSection)
        {
            listView.LayoutTemplate = new LayoutTemplate();
            listView.ItemTemplate = new ItemTemplate(Request.QueryString["domainName"], fieldList, false, generalSection);
            listView.ItemPlaceholderID = "itemPlaceholder";
        }

        /// <summary>
        /// photoField starts as null and is only assigned when the attribute passes
        /// IsPhotoAttributeValid; otherwise an exception is thrown instead of returning.
        /// </summary>
        private void InitializePhotoField(Panel photoPanel, Photo photo, out PhotoField photoField)
        {
            photoField = null;
            if (IsPhotoAttributeValid(photo.Attribute))
            {
                // The user control is loaded by path and configured from the photo settings before
                // it is added to the panel.
                photoField = LoadControl("./UserControls/PhotoField.ascx") as PhotoField;

                photoField.ID = "photo";
                photoField.Height = photo.Height;
                photoField.Width = photo.Width;
                photoField.Quality = photo.Quality;
                photoField.DefaultPhoto = photo.DefaultValue;

                photoPanel.Controls.Add(photoField);
            }
            else
            {
                ErrorMessages message = new ErrorMessages(application);
                throw new Exception(message.GetInvalidPhotoAttributeErrorMessage());
            }
        }

        /// <summary>
        /// With a manager, the tree root is the manager node, its child is the user node, and the
        /// user node's child is one grouped node of direct reports; without a manager the user node
        /// is the root.
        /// </summary>
        private void GetUserOrgChart(ADPerson user)
        {
            XElement orgSettings = _appSettings.OrgChartTab;

            // A person who was not found has no chart; GetUserProperties shows the message.
            if (IsTrue(orgSettings.Attribute("visible").Value) && user.ValidUser)
            {
                _fieldList = GetFieldList();
                _viewDetailText = orgSettings.Attribute("viewDetailText").Value;
                // Unlike the other flags, which go through IsTrue, this one uses XAttribute's
                // explicit bool conversion.
                _photoVisible = (bool)_appSettings.OrgChartPhoto.Attribute("visible");

                orgChartPanel.GroupingText = orgSettings.Attribute("title").Value;

                // primaryNode true marks the viewed person's template; managers and direct reports
                // get false.
                OrgChartNode userNode = this.GetOrgChartNode(user, true);
                if (user.HasManager)
                {
                    ADPerson manager = user.GetManager();

                    // Get the manager org chart node based on user org chart node.
                    OrgChartNode managerNode = this.GetManagerNode(userNode, manager, orgSettings.Attribute("managerHeaderText").Value);

                    userOrgChart.Nodes.Add(managerNode);
                }
                else
                {
                    userOrgChart.Nodes.Add(userNode);
                }

                if (user.HasDirectReports)
                {
                    // Get the direct reports
                    List<ADPerson> directReports = user.GetDirectReports();

                    // Get the direct report node from direct reports.
                    OrgChartNode reportNode = this.GetDirectReportNode(directReports, orgSettings.Attribute("directReportHeaderText").Value);

                    userNode.Nodes.Add(reportNode);
                }
            }
        }

        /// <summary>
        /// The header text is added as a rendered field on the manager node, and the already built
        /// user node becomes its child, which keeps the user's direct reports below it.
        /// </summary>
        private OrgChartNode GetManagerNode(OrgChartNode userNode, ADPerson manager, string headerText)
        {
            OrgChartNode orgChartNode = this.GetOrgChartNode(manager);

            orgChartNode.RenderedFields.Add(this.GetRenderedField(headerText));
            orgChartNode.Nodes.Add(userNode);

            return orgChartNode;
        }

        /// <summary>
        /// All direct reports share one node as group items; with ColumnCount 3, seven reports fill
        /// rows of 3, 3 and 1.
        /// </summary>
        private OrgChartNode GetDirectReportNode(List<ADPerson> directReports, string headerText)
        {
            // Create a direct report org chart node.
            OrgChartNode reportNode = new OrgChartNode
            {
                ColumnCount = 3
            };

            // Add the rendered field to node.
            reportNode.RenderedFields.Add(this.GetRenderedField(headerText));

            OrgChartGroupItem groupItem;
            foreach (ADPerson user in directReports)
            {
                // Template for the group item.
                groupItem = new OrgChartGroupItem
                {
                    Template = new OrgChartTemplate(user, Request.QueryString["domainName"], _fieldList, _viewDetailText, _photoVisible, false)
                };

                // Add group item to node.
                reportNode.GroupItems.Add(groupItem);
            }

            // Return the node.
            return reportNode;
        }

        /// <summary>
        /// Each call builds a node holding a single group item whose template shows that person
        /// with the shared field list, detail text and photo flag.
        /// </summary>
        private OrgChartNode GetOrgChartNode(ADPerson user, bool primaryNode = false)
        {
            // Create an org chart node.
            OrgChartNode orgChartNode = new OrgChartNode();

            OrgChartGroupItem groupItem = new OrgChartGroupItem
            {
                Template = new OrgChartTemplate(user, Request.QueryString["domainName"], _fieldList, _viewDetailText, _photoVisible, primaryNode)
            };

            // Add group item to node.
            orgChartNode.GroupItems.Add(groupItem);

            // Return the node.
            return orgChartNode;
        }

        /// <summary>
        /// Each org chart field id is looked up in the directory settings; ids with no matching
        /// field are skipped, and the list holds each field's Attribute value rather than the id.
        /// </summary>
        private List<string> GetFieldList()
        {
            // Create a new field list.
            Field field;
            List<string> fieldList = new List<string>();
            foreach (XElement element in _appSettings.OrgChartFields) {
                field = _dirSettings.GetField(element.Attribute("id").Value);
                if (field != null)
                {
                    fieldList.Add(field.Attribute);
                }
            }

            // Return the field list.
            return fieldList;
        }

        /// <summary>
        /// Used for the manager and direct report headers.
        /// </summary>
        private OrgChartRenderedField GetRenderedField(string headerText)
        {
            return new OrgChartRenderedField
            {
                Text = headerText
            };
        }

        /// <summary>
        /// ex may be null, as when GetUserProperties reports an unknown user; the error panel
        /// replaces the content panel either way.
        /// </summary>
        private void ShowErrorMessage(Exception ex, string message)
        {
            ErrorMessages errorMessages = new ErrorMessages();
            lblErrorMessage.Text = errorMessages.GetErrorMessage(ex, message);
            errorPanel.Visible = true;
            contentPanel.Visible = false;
        }
    }
}
