/*
 * Renders one person as an organization-chart node by building a one-row table inside the template
 * container. The row holds an optional 75-pixel photo cell and a text cell that stacks
 * HTML-encoded property values in field-list order. A primary node is added directly with a
 * highlight class. Every other node is wrapped in a link button. During data binding, that
 * button's client click opens a detail window for the person's escaped distinguished name and
 * returns false, so no postback occurs.
 */
using Zennotec.Common;
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Telerik.Web.UI;

namespace Zennotec.DirectorySearch
{
    public class OrgChartTemplate : ITemplate
    {
        private readonly ADPerson _person;
        private readonly string _domainName;
        private readonly List<string> _fieldList;
        private readonly string _viewDetailText;
        private readonly bool _photoVisible;
        private readonly bool _primaryNode;

        /// <summary>
        /// The field list holds the property names read from the person, one label each.
        /// primaryNode defaults to false, so callers get a clickable node unless they ask for the
        /// highlighted one.
        /// </summary>
        public OrgChartTemplate(ADPerson person, string domainName, List<string> fieldList, string viewDetailText, bool photoVisible, bool primaryNode = false)
        {
            _person = person;
            _domainName = domainName;
            _fieldList = fieldList;
            _viewDetailText = viewDetailText;
            _photoVisible = photoVisible;
            _primaryNode = primaryNode;
        }

        public void InstantiateIn(Control container)
        {
            InitializeTable(container);
        }

        public void InitializeTable(Control container)
        {
            var table = new Table() { Width = Unit.Percentage(100), Height = Unit.Percentage(100) };
            var row = new TableRow();

            if (_photoVisible)
            {
                AddPhotoCell(row);
            }
            else
            {
                // Without a photo the text cell is the only content, so the text is centred
                // instead.
                table.CssClass += " text-center";
            }

            AddFieldCell(row);

            table.Rows.Add(row);

            if (_primaryNode)
            {
                // This assignment replaces any earlier class, so the primary node drops
                // text-center even when no photo is shown.
                table.CssClass = "alert alert-primary";
                container.Controls.Add(table);
            }
            else
            {
                container.Controls.Add(GetLink(table));
            }
        }

        private LinkButton GetLink(Table table)
        {
            var btn = new LinkButton()
            {
                ID = string.Format("btn{0}", _person.SamAccountName),
                CssClass = "text-reset text-decoration-none",
                ToolTip = _viewDetailText
            };

            // OnClientClick is filled only when DataBind runs on this button or a parent. Until
            // then the node renders with no client script.
            btn.DataBinding += (sender, args) =>
            {
                var sbtn = (LinkButton)sender;
                // A distinguished name holds commas and equals signs, so it is percent-escaped
                // before it goes inside the quoted script argument.
                var distinguishedName = Uri.EscapeDataString(_person.DistinguishedName);
                sbtn.OnClientClick = "OpenChildUserInfoWindow('" + _domainName + "', '" + distinguishedName + "'); return false;";
            };

            btn.Controls.Add(table);

            return btn;
        }

        private void AddPhotoCell(TableRow row)
        {
            var photo = new RadBinaryImage()
            {
                ID = "thumbPhoto",
                AutoAdjustImageControlSize = true,
                Height = Unit.Pixel(75),
                Width = Unit.Pixel(75),
                ResizeMode = BinaryImageResizeMode.Fit,
                AlternateText = "",
                CssClass = "border-width: 0px",
                ImageUrl = "~/Images/noPhoto.jpg"
            };

            // The cast expects a byte array or null. When it is null, the no-photo image URL set
            // above stays in use.
            var photoProperty = (byte[])_person.GetPropertyObj("thumbnailPhoto");

            if (photoProperty != null)
            {
                photo.DataValue = photoProperty;
            }

            var cell = new TableCell() { CssClass = "align-top" };
            cell.Controls.Add(photo);

            row.Cells.Add(cell);
        }

        private void AddFieldCell(TableRow row)
        {
            var cell = new TableCell() { CssClass = "align-top" };
            row.Cells.Add(cell);

            foreach (string column in _fieldList)
            {
                var fieldLabel = new Label
                {
                    ID = column
                };

                if (column == "displayname")
                    fieldLabel.CssClass = "font-weight-bold";

                // Encoding shows any markup in a directory attribute as plain text.
                fieldLabel.Text = HttpUtility.HtmlEncode(_person.GetProperty(column));

                Panel panel = new Panel();
                panel.Controls.Add(fieldLabel);

                cell.Controls.Add(panel);
            }
        }

        /// <summary>
        /// Builds a text link with the same client script as the node link, added to a given cell.
        /// It uses the same btn-plus-account-name ID as GetLink.
        /// </summary>
        public void AddViewButton(TableCell cell)
        {
            var btn = new LinkButton()
            {
                ID = string.Format("btn{0}", _person.SamAccountName),
                CssClass = "btn btn-link btn-sm"
            };

            btn.DataBinding += (sender, args) =>
            {
                var sbtn = (LinkButton)sender;
                sbtn.Text = _viewDetailText;

                var distinguishedName = Uri.EscapeDataString(_person.DistinguishedName);
                sbtn.OnClientClick = "OpenChildUserInfoWindow('" + _domainName + "', '" + distinguishedName + "'); return false;";
            };
            cell.Controls.Add(btn);
        }
    }
}
