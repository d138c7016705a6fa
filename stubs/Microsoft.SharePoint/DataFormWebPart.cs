// A stand-in for the SharePoint host, not the real product: a list view web part that lists the
// items its list returns for the query in its data source, and offers them as a table connection.
using System;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    public class SPDataSource
    {
        /// <summary>The view, as &lt;View&gt;&lt;Query&gt;…&lt;/Query&gt;&lt;/View&gt;.</summary>
        public string SelectCommand { get; set; }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    public class DataFormWebPart : WebPart, IWebPartTable
    {
        public DataFormWebPart()
        {
            DataSource = new SPDataSource { SelectCommand = "<View><Query></Query></View>" };
        }

        public Guid ListId { get; set; }

        public SPDataSource DataSource { get; private set; }

        [ConnectionProvider("Table", "TableProvider")]
        public IWebPartTable TableProvider()
        {
            return this;
        }

        /// <summary>The list's items for the current query, one column per field.</summary>
        private DataTable Rows()
        {
            SPList list = SPContext.Current.Web.Lists[ListId];
            XElement query = XElement.Parse(DataSource.SelectCommand).Element("Query");
            DataTable table = new DataTable();
            table.Columns.Add("ID");
            SPField[] fields = list.Fields.Cast<SPField>().ToArray();
            foreach (SPField field in fields) table.Columns.Add(field.Title);
            foreach (SPListItem item in list.GetItems(new SPQuery { Query = query == null ? "" : String.Concat(query.Nodes()) }))
            {
                DataRow row = table.NewRow();
                row["ID"] = item.ID;
                foreach (SPField field in fields) row[field.Title] = Display(item[field.InternalName]);
                table.Rows.Add(row);
            }
            return table;
        }

        private static string Display(object value)
        {
            if (value is SPFieldLookupValue) return ((SPFieldLookupValue)value).LookupValue;
            if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            if (value is System.Collections.IEnumerable && !(value is string))
                return String.Join("; ", ((System.Collections.IEnumerable)value).Cast<object>().Select(Display).ToArray());
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public PropertyDescriptorCollection Schema
        {
            get { return ((ITypedList)Rows().DefaultView).GetItemProperties(null); }
        }

        public void GetTableData(TableCallback callback)
        {
            callback(Rows().DefaultView);
        }

        /// <summary>The items are read only now, after every part has had its PreRender.</summary>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            GridView grid = new GridView { DataSource = Rows() };
            grid.DataBind();
            grid.RenderControl(writer);
        }
    }
}
