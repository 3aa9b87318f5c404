/*
 * Builds, in code, the markup for a data-bound list view of directory entries. The layout template
 * supplies a full-width table whose placeholder row marks where items go. The item template turns
 * field definitions into header and value cells: two field pairs per bordered row in expanded
 * view, or one pair per borderless row in compact view. Value controls are created empty and fill
 * themselves in DataBinding handlers by evaluating a named property of their list view data item.
 * Because of this they work only directly inside a RadListView item. The field type picks a label,
 * a hyperlink, or a link button that opens a user detail window.
 */
using Zennotec.Common;
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Telerik.Web.UI;

namespace Zennotec.DirectorySearch
{
    public class LayoutTemplate : System.Web.UI.ITemplate
    {
        // Summary:
        //     Populates a supplied System.Web.UI.Control object that represents the immediate
        //     parent of the templated control with the server controls that comprise the
        //     template.
        // Parameters:
        //   container:
        //     The System.Web.UI.Control object used to contain the templated control.
        public void InstantiateIn(System.Web.UI.Control container)
        {
            // Create the outer table
            var outerTable = new System.Web.UI.WebControls.Table() { Width = System.Web.UI.WebControls.Unit.Percentage(100) };

            var row = TableHelper.AddRow(outerTable);
            // This ID is the placeholder that the list view's item output is tied to, so it must
            // stay in step with the list view's placeholder setting.
            row.ID = "itemPlaceholder";
            row.Width = System.Web.UI.WebControls.Unit.Percentage(100);

            container.Controls.Add(outerTable);
        }
    }
    public class ItemTemplate : System.Web.UI.ITemplate
    {
        private readonly string _domainName;
        private readonly List<Field> _fieldList;
        private readonly bool _expandView;
        private readonly bool _generalSection;

        /// <summary>
        /// Expanded view, the default, gives bordered tables with two fields per row.
        /// generalSection drops the fixed header width.
        /// </summary>
        public ItemTemplate(string domainName, List<Field> fieldList, bool expandView = true, bool generalSection = false)
        {
            _domainName = domainName;
            _fieldList = fieldList;
            _expandView = expandView;
            _generalSection = generalSection;
        }

        // Summary:
        //     Populates a supplied System.Web.UI.Control object that represents the immediate
        //     parent of the templated control with the server controls that comprise the
        //     template.
        // Parameters:
        //   container:
        //     The System.Web.UI.Control object used to contain the templated control.
        public void InstantiateIn(System.Web.UI.Control container)
        {
            // Create the outer table
            var table = new System.Web.UI.WebControls.Table() { Width = System.Web.UI.WebControls.Unit.Percentage(100) };
            if (_expandView)
            {
                table.CssClass = "table table-sm table-bordered";
            }
            else
            {
                table.CssClass = "table table-sm table-borderless";
            }

            var row = new TableRow();

            // Iterate the field Template list
            int counter = 1;
            foreach (Field field in _fieldList)
            {
                // In expanded view a new row starts only on odd counters. Fields 1 and 2 share
                // row_1 and fields 3 and 4 share row_3. An odd count leaves a single pair in the
                // last row.
                if (_expandView)
                {
                    if (IsOdd(counter))
                    {
                        row = new TableRow() { ID = "row_" + counter.ToString() };
                    }
                }
                else
                {
                    // In compact view each field gets its own row: row_1, row_2, and so on.
                    row = new TableRow() { ID = "row_" + counter.ToString() };
                }


                // Add the header and value cells
                _ = TableHelper.AddHeaderCell(row, field.Label, _expandView, _generalSection);

                // WEB fields become hyperlinks, URL fields become link buttons to another person's
                // window, and every other type becomes a plain label.
                switch (field.InternalType)
                {
                    case Field.Type.WEB:
                        // The hyperlink type is passed as the scheme prefix. Without one, the
                        // empty format makes the link use the value itself as its address.
                        if (field.HyperlinkType != null)
                        {
                            TableHelper.AddHyperLinkFor(TableHelper.AddValueCell(row), field.Attribute, field.HyperlinkType);
                        }
                        else
                        {
                            TableHelper.AddHyperLinkFor(TableHelper.AddValueCell(row), field.Attribute, "");
                        }
                        break;
                    case Field.Type.URL:
                        TableHelper.AddLinkButtonFor(TableHelper.AddValueCell(row), field.Attribute, _domainName, _expandView);
                        break;
                    default:
                        TableHelper.AddLabelFor(TableHelper.AddValueCell(row), field.Attribute);
                        break;
                }

                counter++;

                table.Rows.Add(row);
            }

            container.Controls.Add(table);
        }

        private bool IsOdd(int value)
        {
            return value % 2 != 0;
        }

    }

    public static class TableHelper
    {
        public static TableRow AddRow(Table table)
        {
            var row = new TableRow();
            table.Rows.Add(row);

            return row;
        }

        /// <summary>
        /// Header cells are always bold, but they carry the tableHeader class only in expanded
        /// view.
        /// </summary>
        public static TableCell AddHeaderCell(TableRow row, string text, bool expandView, bool generalSection)
        {
            var cell = AddCell(row, text);
            cell.Font.Bold = true;
            if (expandView)
                cell.CssClass = "tableHeader";

            // A 14 percent header plus a 35 percent value cell, twice over, totals 98 percent for
            // a two-pair row.
            if (!generalSection)
                cell.Width = System.Web.UI.WebControls.Unit.Percentage(14);

            return cell;
        }

        public static TableCell AddValueCell(TableRow row)
        {
            var cell = AddCell(row, "");
            cell.Width = System.Web.UI.WebControls.Unit.Percentage(35);

            return cell;
        }

        private static TableCell AddCell(TableRow row, string text)
        {
            var cell = new TableCell();
            row.Cells.Add(cell);
            cell.Text = text;

            return cell;
        }

        public static void AddLabelFor(TableCell cell, string fieldName)
        {
            var lbl = new System.Web.UI.WebControls.Label()
            {
                ID = string.Format("lbl{0}", fieldName)
            };

            // The cast requires the label's naming container to be a RadListViewDataItem; any
            // other container throws InvalidCastException. DataBinder.Eval then reads the property
            // named by fieldName, and a null result makes ToString throw.
            lbl.DataBinding += (sender, args) =>
            {
                var lblSender = (System.Web.UI.WebControls.Label)sender;
                var listViewItem = (RadListViewDataItem)lblSender.NamingContainer;
                var line = DataBinder.Eval(listViewItem.DataItem, fieldName).ToString();
                if ((fieldName != "directreports"))
                {
                    lblSender.Text = HttpUtility.HtmlEncode(line);
                }
                else
                {
                    // Direct reports arrive as CRLF-separated lines. For "A\r\nB\r\n" the replace
                    // gives "A, B, " and the trim strips the trailing separator, leaving "A, B".
                    lblSender.Text = HttpUtility.HtmlEncode(line.Replace("\r\n", ", ").TrimEnd(new char[] { ',', ' ' }));
                }

            };
            cell.Controls.Add(lbl);
        }

        public static void AddHyperLinkFor(TableCell cell, string fieldName, string format = "")
        {
            var link = new HyperLink()
            {
                ID = string.Format("link{0}", fieldName)
            };

            link.DataBinding += (sender, args) =>
            {
                var linkSender = (HyperLink)sender;
                var listViewItem = (RadListViewDataItem)linkSender.NamingContainer;

                var line = DataBinder.Eval(listViewItem.DataItem, fieldName).ToString();
                linkSender.Text = HttpUtility.HtmlEncode(line);

                // With a format such as tel, the value "12 34" becomes tel:1234. Spaces are
                // removed only from the address; the shown text keeps them.
                if (format.Length > 0)
                {
                    linkSender.NavigateUrl = format + ":" + line.Replace(" ", "");
                }
                else
                {
                    // Without a format, the value becomes the address only if IsWebAddress accepts
                    // it, and the link opens in a new window either way. A rejected value renders
                    // as text with no address.
                    if (IsWebAddress(line))
                    {
                        linkSender.NavigateUrl = line;
                    }
                    linkSender.Target = "_blank";
                }
            };
            cell.Controls.Add(link);
        }

        private static bool IsWebAddress(string url)
        {
            if (url.IndexOf(':') < 0)
                return true;

            Uri uri;
            return Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        public static void AddLinkButtonFor(TableCell cell, string fieldName, string domainName, bool expandView)
        {
            var btn = new LinkButton()
            {
                ID = string.Format("btn{0}", fieldName)
            };

            btn.DataBinding += (sender, args) =>
            {
                var sbtn = (LinkButton)sender;
                var listViewItem = (RadListViewDataItem)sbtn.NamingContainer;

                var line = DataBinder.Eval(listViewItem.DataItem, fieldName).ToString();
                // The value must hold a display name and a distinguished name separated by '|'.
                // For "Name|CN=X,DC=Y" the text is Name and the second part is escaped for the
                // script. With no bar, index 1 is out of range and binding throws.
                var labelValue = line.Split('|');
                sbtn.Text = HttpUtility.HtmlEncode(labelValue[0]);
                var distinguishedName = Uri.EscapeDataString(labelValue[1]);
                // Expanded view calls OpenUserInfoWindow. Compact view calls
                // OpenChildUserInfoWindow, the same function the org chart nodes use.
                if (expandView)
                {
                    sbtn.OnClientClick = "OpenUserInfoWindow('" + domainName + "','" + distinguishedName + "'); return false;";
                }
                else
                {
                    sbtn.OnClientClick = "OpenChildUserInfoWindow('" + domainName + "','" + distinguishedName + "'); return false;";
                }
            };
            cell.Controls.Add(btn);
        }

        public static void AddPhotoFor(TableCell cell, string fieldName)
        {
            var photo = new Telerik.Web.UI.RadBinaryImage()
            {
                ID = fieldName
            };

            photo.DataBinding += (sender, args) =>
            {
                var sPhoto = (Telerik.Web.UI.RadBinaryImage)sender;
                var listViewItem = (RadListViewDataItem)sPhoto.NamingContainer;

                // A DBNull from the data item means there is no photo, so DataValue is left unset.
                if (!System.DBNull.Value.Equals(System.Web.UI.DataBinder.Eval(listViewItem.DataItem, fieldName)))
                {
                    sPhoto.DataValue = (Byte[])System.Web.UI.DataBinder.Eval(listViewItem.DataItem, fieldName);
                }
            };
            cell.Controls.Add(photo);
        }

        /// <summary>
        /// Unlike the label and link helpers, this one assigns the value unencoded, as the box's
        /// editable text.
        /// </summary>
        public static void AddTextBoxFor(TableCell cell, string fieldName)
        {
            var textBox = new System.Web.UI.WebControls.TextBox()
            {
                ID = fieldName
            };

            textBox.DataBinding += (sender, args) =>
            {
                var ctlSender = (System.Web.UI.WebControls.TextBox)sender;
                var listViewItem = (RadListViewDataItem)ctlSender.NamingContainer;
                ctlSender.Text = DataBinder.Eval(listViewItem.DataItem, fieldName).ToString();
            };
            cell.Controls.Add(textBox);
        }

        public static void AddEditButton(TableCell cell)
        {
            AddButton(cell, "Edit", false, "rlvBEdit");
        }

        public static void AddUpdateButton(TableCell cell)
        {
            AddButton(cell, "Update", true, "rlvBUpdate");
        }

        public static void AddCancelButton(TableCell cell)
        {
            AddButton(cell, "Cancel", false, "rlvBCancel");
        }

        /// <summary>
        /// These buttons show only a single space, so their look comes from the CSS class. The
        /// command name bubbles up to the containing list view, and only Update triggers page
        /// validation.
        /// </summary>
        private static void AddButton(TableCell cell, string commandName, bool causesValidation, string cssClass)
        {
            var btn = new System.Web.UI.WebControls.Button()
            {
                CssClass = cssClass,
                Text = " ",
                CommandName = commandName,
                CausesValidation = causesValidation
            };
            cell.Controls.Add(btn);
        }
    }
}
