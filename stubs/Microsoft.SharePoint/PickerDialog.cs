// A stand-in for the SharePoint host, not the real product: the picker dialog, a search form
// (SimpleQueryControl) that calls IssueQuery, a table of its Results (TableResultControl), and the
// dialog's own editor, which takes the entity GetEntity makes of a chosen row.
using System;
using System.Collections;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    public class PickerDialog : WebControl, INamingContainer
    {
        public PickerDialog(SimpleQueryControl queryControl, TableResultControl resultControl, EntityEditorWithPicker editorControl)
        {
            QueryControl = queryControl;
            ResultControl = resultControl;
            EditorControl = editorControl;
            queryControl.PickerDialog = this;
            resultControl.PickerDialog = this;
        }

        public SimpleQueryControl QueryControl { get; private set; }
        public Control ResultControl { get; private set; }
        public EntityEditorWithPicker EditorControl { get; private set; }
        public string DialogTitle { get; set; }
        public string Description { get; set; }
        public DataTable Results { get; set; }

        /// <summary>The editor's settings come with the request that opens the dialog.</summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            EditorControl.CustomProperty = Page.Request.QueryString["CustomProperty"];
            EnsureChildControls();
        }

        protected override void CreateChildControls()
        {
            Controls.Add(QueryControl);
            Controls.Add(ResultControl);
            Controls.Add(EditorControl);
        }

        internal void Choose(int row)
        {
            QueryControl.Search();
            if (!EditorControl.MultiSelect) EditorControl.Entities.Clear();
            EditorControl.Entities.Add(QueryControl.GetEntity(Results.Rows[row]));
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write("<h3>{0}</h3><div>{1}</div>", HttpUtility.HtmlEncode(DialogTitle), HttpUtility.HtmlEncode(Description));
            base.RenderContents(writer);
        }
    }

    public class SimpleQueryControl : WebControl, INamingContainer
    {
        protected DropDownList mColumnList;
        private TextBox searchText;

        public PickerDialog PickerDialog { get; internal set; }

        protected override void CreateChildControls()
        {
            mColumnList = new DropDownList { ID = "queryColumn" };
            searchText = new TextBox { ID = "queryText" };
            Button search = new Button { ID = "queryButton", Text = "Search" };
            search.Click += delegate { Search(); };
            Controls.Add(mColumnList);
            Controls.Add(searchText);
            Controls.Add(search);
        }

        internal void Search()
        {
            EnsureChildControls();
            IssueQuery(searchText.Text, mColumnList.SelectedValue, 0, 100);
        }

        protected virtual int IssueQuery(string search, string groupName, int pageIndex, int pageSize)
        {
            return 0;
        }

        public virtual PickerEntity GetEntity(DataRow dr)
        {
            return null;
        }
    }

    /// <summary>Lists the dialog's Results; a click on a row posts back and chooses it.</summary>
    public class TableResultControl : WebControl, IPostBackEventHandler
    {
        public PickerDialog PickerDialog { get; internal set; }

        public ArrayList ColumnNames
        {
            get { return State("ColumnNames"); }
        }

        public ArrayList ColumnDisplayNames
        {
            get { return State("ColumnDisplayNames"); }
        }

        public ArrayList ColumnWidths
        {
            get { return State("ColumnWidths"); }
        }

        private ArrayList State(string key)
        {
            ArrayList list = ViewState[key] as ArrayList;
            if (list == null) ViewState[key] = list = new ArrayList();
            return list;
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            DataTable results = PickerDialog.Results;
            if (results == null) return;
            writer.Write("<table><tr>");
            for (int c = 0; c < ColumnNames.Count; c++)
            {
                writer.Write("<th style='width:{0}'>{1}</th>", ColumnWidths.Count > c ? ColumnWidths[c] : "", HttpUtility.HtmlEncode((string)ColumnDisplayNames[c]));
            }
            writer.Write("</tr>");
            for (int r = 0; r < results.Rows.Count; r++)
            {
                writer.Write("<tr>");
                foreach (string column in ColumnNames)
                {
                    writer.Write("<td><a href=\"{0}\">{1}</a></td>", Page.ClientScript.GetPostBackClientHyperlink(this, r.ToString()),
                        HttpUtility.HtmlEncode(Convert.ToString(results.Rows[r][column])));
                }
                writer.Write("</tr>");
            }
            writer.Write("</table>");
        }

        public void RaisePostBackEvent(string eventArgument)
        {
            PickerDialog.Choose(Int32.Parse(eventArgument));
        }
    }
}
