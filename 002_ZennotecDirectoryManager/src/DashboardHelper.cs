/*
 * Builds the controls of a Telerik RadListView in code. LayoutTemplate gives a full-width table
 * whose single cell holds the item placeholder. ItemTemplate lays out each item's fields as label
 * and value pairs, two pairs to a row. TableHelper makes the cells and the data-bound labels,
 * links, images, text boxes and command buttons. Each bound control attaches a DataBinding handler
 * that reads its field from the RadListViewDataItem naming it, so the controls must sit inside
 * such an item when DataBind runs.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using Telerik.Web.UI;

using Zennotec.Common;

namespace Zennotec.DirectoryManager
{
    // Layout template for custom content
    public class LayoutTemplate : ITemplate
    {
        #region ITemplate Members

        public LayoutTemplate()
        {
        }

        public void InstantiateIn(Control container)
        {
            // The table fills the container, and the cell of its only row holds the placeholder
            // "itemPlaceholder", which the list view replaces with the rendered items.
            Table table = new Table();
            table.Width = Unit.Percentage(100);

            // AddRow both creates the row and appends it to the table, so only the cell has to be
            // added here.
            TableRow row = TableHelper.AddRow(table);
            row.Width = Unit.Percentage(100);
            TableCell cell = new TableCell();
            row.Cells.Add(cell);
            cell.Controls.Add(new PlaceHolder { ID = "itemPlaceholder" });

            container.Controls.Add(table);
        }

        #endregion
    }

    // Item template for creating custom layout
    public class ItemTemplate : ITemplate
    {
        /// <summary>
        /// The order of this list decides where each field lands: consecutive fields share a row.
        /// </summary>
        private readonly List<Field> _fieldList;

        #region ITemplate Members

        public ItemTemplate(List<Field> fieldList)
        {
            _fieldList = fieldList;
        }

        /// <summary>
        /// Each field adds a 15% header cell and a 35% value cell, so two fields fill one 100% row.
        /// With an odd number of fields, the last row holds a single pair.
        /// </summary>
        public void InstantiateIn(Control container)
        {
            Table table = new Table();
            table.Width = Unit.Percentage(100);
            table.CssClass = "table table-sm table-bordered";

            TableRow row = new TableRow();
            TableRow newRow;

            int counter = 1;
            foreach (Field field in _fieldList)
            {
                // A new row starts on every odd counter. With four fields, fields 1 and 2 go into
                // "row_1" and fields 3 and 4 into "row_3".
                if (IsOdd(counter))
                {
                    newRow = new TableRow();
                    newRow.ID = "row_" + counter.ToString();
                    row = newRow;
                }

                TableHelper.AddHeaderCell(row, field.Label);
                TableHelper.AddLabelFor(TableHelper.AddValueCell(row), field.Attribute);
                
                counter++;
                table.Rows.Add(row);
            }

            container.Controls.Add(table);
        }

        private bool IsOdd (int value)
        {
            return value % 2 != 0;
        }

        #endregion
    }

    // Helper class to create table cells
    public static class TableHelper
    {
        public static TableRow AddRow(Table table)
        {
            TableRow row = new TableRow();

            table.Rows.Add(row);
            return row;
        }

        /// <summary>
        /// The 15% header width matches the 35% value width from AddValueCell, so two pairs make a
        /// full row.
        /// </summary>
        public static TableCell AddHeaderCell(TableRow row, string text)
        {
            TableCell cell = AddCell(row, text);
            cell.CssClass = "tableHeader";
            cell.Font.Bold = true;
            cell.Width = Unit.Percentage(15);
            return cell;
        }

        public static TableCell AddValueCell(TableRow row)
        {
            TableCell cell = AddCell(row, "");
            cell.Width = Unit.Percentage(35);
            return cell;
        }

        private static TableCell AddCell(TableRow row, string text)
        {
            TableCell cell = new TableCell();

            row.Cells.Add(cell);
            cell.Text = text;
            return cell;
        }

        /// <summary>
        /// The label's ID is "lbl" followed by the field name. Its text is set only when the label
        /// is data-bound, not when it is created.
        /// </summary>
        public static void AddLabelFor(TableCell cell, string fieldName)
        {
            Label label = new Label();
            label.ID = string.Format("lbl{0}", fieldName);
            label.DataBinding += new EventHandler((sender, args) =>
            {
                Label target = (Label)sender;
                // The cast needs the label's naming container to be a RadListViewDataItem. Any
                // other container makes the handler throw when binding.
                RadListViewDataItem dataItem = (RadListViewDataItem)target.NamingContainer;

                // A null value from the bound item makes ToString throw. DBNull, however, turns
                // into an empty string. The value is shown as text; only the line breaks the user
                // creation review puts into a street address stay breaks.
                string display = HttpUtility.HtmlEncode(DataBinder.Eval(dataItem.DataItem, fieldName).ToString()).Replace("&lt;br /&gt;", "<br />");

                // Display the direct reports on one line, separated by commas
                if (fieldName != "directreports")
                {
                    target.Text = display;
                }
                else
                {
                    // The text was HTML-encoded before this step, and encoding leaves CR LF
                    // untouched. So "A\r\nB\r\n" becomes "A, B, " and the trim leaves "A, B".
                    target.Text = display.Replace("\r\n", ", ").TrimEnd(new char[] { ',', ' ' });
                }
            });
            cell.Controls.Add(label);
        }

        /// <summary>
        /// With a format, the link becomes format plus ":" plus the value with its spaces removed.
        /// For example, "tel" and "12 34" give "tel:1234". Without a format, the value itself is
        /// the URL and opens in a new window.
        /// </summary>
        public static void AddHyperLinkFor(TableCell cell, string fieldName, string format = "")
        {
            HyperLink link = new HyperLink();
            link.ID = string.Format("link{0}", fieldName);
            link.DataBinding += new EventHandler((sender, args) =>
            {
                HyperLink target = (HyperLink)sender;
                RadListViewDataItem dataItem = (RadListViewDataItem)target.NamingContainer;

                string value = DataBinder.Eval(dataItem.DataItem, fieldName).ToString();
                // Only the shown text is HTML-encoded; NavigateUrl takes the value as read.
                target.Text = HttpUtility.HtmlEncode(value);

                if (format.Length > 0)
                {
                    target.NavigateUrl = format + ":" + value.Replace(" ", "");
                }
                else
                {
                    target.NavigateUrl = value;
                    target.Target = "_blank";
                }
            });
            cell.Controls.Add(link);
        }

        public static void AddPhotoFor(TableCell cell, string fieldName)
        {
            RadBinaryImage image = new RadBinaryImage();
            // Unlike the label and link helpers, the image's ID is the bare field name.
            image.ID = fieldName;
            image.DataBinding += new EventHandler((sender, args) =>
            {
                RadBinaryImage target = (RadBinaryImage)sender;
                RadListViewDataItem dataItem = (RadListViewDataItem)target.NamingContainer;

                // Only assign the photo when there is a thumbnailphoto value
                if (!DBNull.Value.Equals(DataBinder.Eval(dataItem.DataItem, fieldName)))
                {
                    target.DataValue = (byte[])DataBinder.Eval(dataItem.DataItem, fieldName);
                }

            });
            cell.Controls.Add(image);
        }

        /// <summary>
        /// The box takes the bound value as plain text. DBNull shows as an empty string, and its ID
        /// is the field name.
        /// </summary>
        public static void AddTextBoxFor(TableCell cell, string fieldName)
        {
            TextBox textBox = new TextBox();
            textBox.ID = fieldName;
            textBox.DataBinding += new EventHandler((sender, args) =>
            {
                TextBox target = (TextBox)sender;
                RadListViewDataItem dataItem = (RadListViewDataItem)target.NamingContainer;

                target.Text = DataBinder.Eval(dataItem.DataItem, fieldName).ToString();
            });
            cell.Controls.Add(textBox);
        }

        /// <summary>
        /// RadListView handles the command names Edit, Update and Cancel. Only Update runs page
        /// validation first.
        /// </summary>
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
        /// The button has a single-space caption, so its look is left to the given CSS class.
        /// </summary>
        private static void AddButton(TableCell cell, string commandName, bool causesValidation, string cssClass)
        {
            Button button = new Button();
            button.CssClass = cssClass;
            button.Text = " ";
            button.CommandName = commandName;
            button.CausesValidation = causesValidation;

            cell.Controls.Add(button);
        }
    }
}
