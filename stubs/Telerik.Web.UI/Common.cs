// Stand-in for Telerik.Web.UI (a commercial control suite, not served by any package registry here).
// Written from the calls the Zennotec apps make (see /work/shared/notes/gaps-outside.md §1), not from
// the product's source. The controls render plain HTML and post back normally: AJAX partial updates
// become full postbacks, client-side APIs are not provided (except the small ajaxRequest helper of
// RadAjaxManager). Only the types and members the project uses (plus the plain markup shapes they
// need) exist. This file: shared helpers and the tag prefix.
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Web.UI;

[assembly: TagPrefix("Telerik.Web.UI", "telerik")]

namespace Telerik.Web.UI
{
    internal static class Util
    {
        public static T G<T>(this StateBag vs, string key, T def)
        {
            object o = vs[key];
            return o is T t ? t : def;
        }

        /// <summary>DataTable/DataSet/IListSource/IEnumerable -> rows.</summary>
        public static IEnumerable Rows(object ds)
        {
            if (ds == null) return new object[0];
            if (ds is DataTable t) return t.DefaultView;
            if (ds is DataSet s) return s.Tables.Count > 0 ? (IEnumerable)s.Tables[0].DefaultView : new object[0];
            if (ds is IListSource ls) return ls.GetList();
            if (ds is IEnumerable e) return e;
            throw new ArgumentException("Unsupported data source type " + ds.GetType());
        }

        public static object Eval(object item, string field)
        {
            if (string.IsNullOrEmpty(field)) return item;
            return DataBinder.GetPropertyValue(item, field);
        }

        public static string Str(object v) => v == null || v is DBNull ? "" : Convert.ToString(v);

        /// <summary>ListControl rules: text field empty -> value (or the item itself).</summary>
        public static void TextValue(object row, string textField, string valueField, out string text, out string value)
        {
            value = string.IsNullOrEmpty(valueField) ? null : Str(Eval(row, valueField));
            text = !string.IsNullOrEmpty(textField) ? Str(Eval(row, textField)) : value ?? Str(row);
            if (value == null) value = text;
        }

        public static string Js(string s) => (s ?? "").Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "").Replace("\n", "\\n");

        public static string PostBack(Control c, string arg) => c.Page != null
            ? c.Page.ClientScript.GetPostBackEventReference(c, arg)
            : "__doPostBack('" + Js(c.UniqueID) + "','" + Js(arg) + "')";

        public static object KeepableValue(object v)
        {
            if (v == null || v is DBNull) return null;
            if (v is string || v is byte[] || v.GetType().IsPrimitive || v is DateTime || v is Guid || v is decimal) return v;
            return v.ToString();
        }
    }
}
