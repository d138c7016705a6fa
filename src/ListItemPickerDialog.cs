/*
 * Builds the picker's browse dialog from a query control, a table of results and a ListItemPicker
 * editor, then titles and describes it in the locale stored in the editor's PickerData.
 */
using System.Web.UI;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace Examples.CAMLFilter
{
    class ListItemPickerDialog : PickerDialog
    {
        internal ListItemPicker ListItemPicker
        {
            get
            {
                return (ListItemPicker)this.EditorControl;
            }
        }

        public ListItemPickerDialog()
            : base(new ListItemPickerQueryControl(), new TableResultControl(), new ListItemPicker())
        {
        }

        /// <summary>
        /// Title and description are set before base.OnLoad runs, and both need the editor's
        /// PickerData to be present.
        /// </summary>
        protected override void OnLoad(System.EventArgs e)
        {
            this.DialogTitle = SPUtility.GetLocalizedString("$Resources:PCTitle", "Examples.CAMLFilter", this.ListItemPicker.PickerData.Locale);
            this.Description = SPUtility.GetLocalizedString("$Resources:PCDescription", "Examples.CAMLFilter", this.ListItemPicker.PickerData.Locale);
            base.OnLoad(e);
        }
    }
}
