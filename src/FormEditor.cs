/*
 * Tool pane editor that copies five search form settings between input controls and the
 * CAMLFilterForm being edited. CreateChildControls builds a labelled panel for each setting.
 * SyncChanges loads the part's values into the inputs, and ApplyChanges writes them back. Both
 * call EnsureChildControls first, so either can run before the controls exist.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.Utilities;

namespace Examples.CAMLFilter
{
    /// <summary>
    /// Tool pane part for the search form's layout and behaviour settings.
    /// </summary>
    class FormEditor : EditorPart
    {
        private TextBox tbFormColumns;
        private TextBox tbTextWidth;
        private DropDownList ddlMethod;
        private CheckBox cbShowConditions;
        private CheckBox cbUseCookies;

        /// <summary>
        /// Converted to the LCID of the current UI culture at each GetLocalizedString call.
        /// </summary>
        private Locale locale = new Locale();

        /// <summary>
        /// The part being edited must be a CAMLFilterForm; for any other part this is null, and
        /// SyncChanges and ApplyChanges then fail on their first use of it.
        /// </summary>
        CAMLFilterForm camlFilterForm
        {
            get { return WebPartToEdit as CAMLFilterForm; }
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            tbFormColumns = new TextBox() { ID = "tbFormColumns", Columns = 5, CssClass = "UserInput" };
            addSetting("$Resources:WPFFormColumns", tbFormColumns);

            tbTextWidth = new TextBox() { ID = "tbTextWidth", Columns = 5, CssClass = "UserInput" };
            addSetting("$Resources:WPFTextWidth", tbTextWidth);

            // The values travel in the address or as a posted form; the other sources do not apply.
            ddlMethod = new DropDownList() { ID = "ddlMethod", CssClass = "UserInput" };
            // Each item's text comes from a resource key built from the enum name, e.g.
            // "$Resources:ValueSourceURL"; its value is the enum's integer as text.
            foreach (ValueSource vs in new[] { ValueSource.URL, ValueSource.Form })
                ddlMethod.Items.Add(new ListItem(SPUtility.GetLocalizedString("$Resources:ValueSource" + vs, "Examples.CAMLFilter", locale), ((Int32)vs).ToString()));
            addSetting("$Resources:WPFMethod", ddlMethod);

            cbShowConditions = new CheckBox() { ID = "cbShowConditions", CssClass = "UserInput", Text = SPUtility.GetLocalizedString("$Resources:WPFShowConditions", "Examples.CAMLFilter", locale) };
            // A null label adds no text line, because the check box shows its own Text.
            addSetting(null, cbShowConditions);

            cbUseCookies = new CheckBox() { ID = "cbUseCookies", CssClass = "UserInput", Text = SPUtility.GetLocalizedString("$Resources:WPFUseCookies", "Examples.CAMLFilter", locale) };
            addSetting(null, cbUseCookies);
        }

        private void addSetting(string label, WebControl input)
        {
            Panel panel = new Panel() { CssClass = "UserControlGroup" };
            // The localized label goes on its own line above the input, and each setting gets its
            // own panel in the order it was added.
            if (label != null) panel.Controls.Add(new LiteralControl(SPUtility.GetLocalizedString(label, "Examples.CAMLFilter", locale) + "<br/>"));
            panel.Controls.Add(input);
            Controls.Add(panel);
        }

        public override void SyncChanges()
        {
            EnsureChildControls();
            tbFormColumns.Text = camlFilterForm.FormColumns.ToString();
            tbTextWidth.Text = camlFilterForm.TextWidth.ToString();
            // Any source other than Form is shown as URL, so a part set to another source is saved
            // as URL if ApplyChanges runs.
            ddlMethod.SelectedValue = ((Int32)(camlFilterForm.Method == ValueSource.Form ? ValueSource.Form : ValueSource.URL)).ToString();
            cbShowConditions.Checked = camlFilterForm.ShowConditions;
            cbUseCookies.Checked = camlFilterForm.UseCookies;
        }

        public override bool ApplyChanges()
        {
            EnsureChildControls();
            int number;
            // A number that does not parse is stored as 0, which the form replaces with its default.
            camlFilterForm.FormColumns = Int32.TryParse(tbFormColumns.Text, out number) ? number : 0;
            camlFilterForm.TextWidth = Int32.TryParse(tbTextWidth.Text, out number) ? number : 0;
            // Parse gets one of the integer strings added in CreateChildControls, so it reads back
            // URL or Form.
            camlFilterForm.Method = (ValueSource)Int32.Parse(ddlMethod.SelectedValue);
            camlFilterForm.ShowConditions = cbShowConditions.Checked;
            camlFilterForm.UseCookies = cbUseCookies.Checked;
            return true;
        }
    }
}
