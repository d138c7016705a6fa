using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections;
using System.Data;
using System.Security;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace Examples.CAMLFilter
{
    /// <summary>
    /// Dialog search panel that queries the same list and field as the editor, reading its settings
    /// through the owning dialog's editor.
    /// </summary>
    class ListItemPickerQueryControl : Microsoft.SharePoint.WebControls.SimpleQueryControl
    {
        /// <summary>
        /// These are the DataTable column names shared by IssueQuery, OnLoad, and GetEntity; they
        /// must stay the same across all three.
        /// </summary>
        private const string KeyColumnName = "Key__";
        private const string ValueColumnName = "Val__";

        /// <summary>
        /// Lazily resolves the lookup field that we're going to search
        /// </summary>
        SPField _lookupField = null;
        public SPField LookupField
        {
            get
            {
                if (_lookupField == null)
                {
                    // Settings are read through the dialog's editor, so this control depends on
                    // PickerDialog being set before first use.
                    _lookupField = this.List.Fields.GetFieldByInternalName(this.ListItemPickerDialog.ListItemPicker.PickerData.FieldName);
                }
                return _lookupField;
            }
        }

        /// <summary>
        /// Lazily resolves the SPWeb instance that contains the source list
        /// </summary>
        SPWeb _web = null;
        public SPWeb Web
        {
            get
            {
                if (_web == null)
                {
                    var site = SPContext.Current.Site;
                    // Opens its own SPWeb, separate from the editor's, and this control disposes
                    // it.
                    _web = site.OpenWeb(this.ListItemPickerDialog.ListItemPicker.PickerData.WebID);
                }
                return _web;
            }
        }

        /// <summary>
        /// Lazily resolves the source list
        /// </summary>
        SPList _list = null;
        public SPList List
        {
            get
            {
                if (_list == null)
                {
                    _list = this.Web.Lists[this.ListItemPickerDialog.ListItemPicker.PickerData.ListID];
                }
                return _list;
            }
        }

        /// <summary>
        /// Gets the ListItemPickerDialog instance that the control belongs to.
        /// </summary>
        private ListItemPickerDialog ListItemPickerDialog
        {
            get
            {
                // The cast assumes the control is hosted by a ListItemPickerDialog.
                return (ListItemPickerDialog)base.PickerDialog;
            }
        }

        /// <summary>
        /// Overrides SimpleQueryControl's data to populate a "Search in" style menu and 
        /// a TableResultControl based on constant settings.
        /// </summary>
        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
            // OnLoad gets called twice -- once on the initial query control instance, 
            // and a second time on a new instance in postback scenarios.  We only want 
            // to populate these members on that first (non-postback) load, otherwise these
            // values could be incorrect if the user made different selections in the two
            // iterations.
            if (!Page.IsPostBack)
            {
                // Ensure the base class's child controls are constructed
                this.EnsureChildControls();
                // Add a "Search In" dropdown option for the lookup field
                mColumnList.Items.Add(new ListItem(LookupField.Title, LookupField.InternalName));
                // Programmatically select the list option
                mColumnList.SelectedValue = LookupField.InternalName;
                // Get a reference to the result table control
                var resultTable = (TableResultControl)this.ListItemPickerDialog.ResultControl;
                // Reset its column headers
                ArrayList columnNames = resultTable.ColumnNames;
                // Clearing the default columns leaves just one visible column, the lookup value.
                // The Key__ column stays in the DataTable but is hidden.
                columnNames.Clear();
                ArrayList displayNames = resultTable.ColumnDisplayNames;
                displayNames.Clear();
                ArrayList widths = resultTable.ColumnWidths;
                widths.Clear();
                // ValueColumnName must match the DataTable column added in IssueQuery, or the
                // result table shows no data.
                columnNames.Add(ValueColumnName);
                displayNames.Add(this.LookupField.Title);
                widths.Add("100%");
            }
        }

        /// <summary>
        /// Called by SharePoint when it wants to updated the data in the TableResultControl.
        /// </summary>
        /// <param name="search">the search expression as typed by the user</param>
        /// <param name="column">the SPField InternalName corresponding with the "Search In" dropdown menu</param>
        /// <param name="pageIndex">specifies which "page" of results SharePoint wants.  In the 
        /// default TableResultControl, this always equals zero</param>
        /// <param name="pageSize">specifies the result size.  It's safe to ignore this.</param>
        /// <returns>
        /// Returns the number of results.
        /// </returns>
        protected override int IssueQuery(string search, string column, int pageIndex, int pageSize)
        {
            // Build an empty DataTable for the results  
            DataTable resultTable = new DataTable();
            resultTable.Columns.Add(ListItemPickerQueryControl.KeyColumnName, typeof(int));
            resultTable.Columns.Add(ListItemPickerQueryControl.ValueColumnName, typeof(string));
            // Query the list to get all items that match a given value
            SPQuery query = new SPQuery();
            // An empty search gives an empty Query, which returns every item in the list without
            // ordering.
            query.Query = String.IsNullOrEmpty(search) ? "" : String.Format(
                @"<Where>
                    <Contains>
                        <FieldRef Name='{0}'/>
                        <Value Type='{1}'>{2}</Value>
                    </Contains>
                </Where><OrderBy>
                    <FieldRef Name='{0}' Ascending='True' />
                </OrderBy>",
                    this.LookupField.InternalName, LookupField.Type, SecurityElement.Escape(search));
            // Scope='Recursive' includes items that sit in folders, not just the root folder.
            query.ViewAttributes = "Scope='Recursive'";
            foreach (SPListItem item in List.GetItems(query))
            {
                // for each item, add a new row to our data table
                DataRow row = resultTable.NewRow();
                // The Key__ column is typed int, so the ID string is converted on assignment;
                // GetEntity relies on that when it casts the value back to int.
                row[ListItemPickerQueryControl.KeyColumnName] = item.ID.ToString();
                row[ListItemPickerQueryControl.ValueColumnName] = Convert.ToString(item[this.LookupField.Id]);
                resultTable.Rows.Add(row);
            }
            // Update the query control's Results property with our new data table
            this.PickerDialog.Results = resultTable;
            // The row count is returned with no paging, so pageIndex and pageSize have no effect.
            return resultTable.Rows.Count;
        }

        /// <summary>
        /// Overrides SimpleQueryControl's function which returns a PickerEntity from the "current row".
        /// </summary>
        /// <param name="row">
        /// The result's datatable row which corresponds to the current selection in the result control
        /// </param>
        /// <returns>
        /// PickerEntity -- if the entity already exists in the EntityEditor, it will copy over any properties 
        /// set in the previous instance.
        /// </returns>
        public override PickerEntity GetEntity(DataRow row)
        {            
            // The result table's current row holds the ID of an item in the source list.
            // Get the associated list item based on that ID.
            var item = this.ListItemPickerDialog.ListItemPicker.List.GetItemById((int)row[ListItemPickerQueryControl.KeyColumnName]);
            // The item is fetched again so the display text reflects the current field value, not
            // the cached row.
            return new PickerEntity() { Key = item.ID.ToString(), DisplayText = Convert.ToString(item[this.LookupField.Id]), IsResolved = true };            
        }

        /// <summary>
        /// Overridden to dispose of any SPWeb object created through the Web property
        /// </summary>
        public override void Dispose()
        {
            if (_web != null)
            {
                _web.Dispose();
            }
            base.Dispose();
        }
    }
}
