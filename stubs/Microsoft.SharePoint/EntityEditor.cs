// A stand-in for the SharePoint host, not the real product: entity editors. Each is a naming
// container holding the cell "containerCell" with the editable div "upLevelDiv"; the browser posts
// the typed text in a hidden field, and each entry of it goes through ValidateEntity.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    public class PickerEntity
    {
        public string Key { get; set; }
        public string DisplayText { get; set; }
        public string Description { get; set; }
        public bool IsResolved { get; set; }
    }

    public class EntityEditor : WebControl, INamingContainer, IPostBackDataHandler
    {
        private readonly ArrayList entities = new ArrayList();
        private HtmlGenericControl upLevelDiv;

        public ArrayList Entities
        {
            get { return entities; }
        }

        public string CustomProperty { get; set; }
        public bool MultiSelect { get; set; }
        public bool AllowTypeIn { get; set; }

        public override ControlCollection Controls
        {
            get
            {
                EnsureChildControls();
                return base.Controls;
            }
        }

        protected override void CreateChildControls()
        {
            Table table = new Table();
            TableRow row = new TableRow();
            TableCell cell = new TableCell { ID = "containerCell" };
            upLevelDiv = new HtmlGenericControl("div") { ID = "upLevelDiv" };
            upLevelDiv.Attributes["contenteditable"] = "true";
            cell.Controls.Add(upLevelDiv);
            row.Cells.Add(cell);
            table.Rows.Add(row);
            base.Controls.Add(table);
        }

        public virtual PickerEntity ValidateEntity(PickerEntity needsValidation)
        {
            return needsValidation;
        }

        protected virtual PickerEntity[] ResolveErrorBySearch(string unresolvedText)
        {
            return null;
        }

        /// <summary>Entries are separated by ";" or line breaks.</summary>
        public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            entities.Clear();
            foreach (string text in (postCollection[postDataKey] ?? "").Split(';', '\n', '\r').Select(t => t.Trim()).Where(t => t.Length > 0))
            {
                entities.Add(ValidateEntity(new PickerEntity { Key = text, DisplayText = text }));
            }
            return false;
        }

        public void RaisePostDataChangedEvent() { }

        private string HiddenId
        {
            get { return ClientID + "_hiddenSpanData"; }
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            Page.ClientScript.RegisterOnSubmitStatement(typeof(EntityEditor), ClientID, String.Format(
                "document.getElementById('{0}').value = document.getElementById('{1}').innerText;", HiddenId, upLevelDiv.ClientID));
        }

        protected override void Render(HtmlTextWriter writer)
        {
            EnsureChildControls();
            string text = String.Join("; ", entities.Cast<PickerEntity>().Select(p => p.DisplayText).ToArray());
            upLevelDiv.InnerText = text;
            base.Render(writer);
            writer.Write("<input type='hidden' id='{0}' name='{1}' value='{2}' />", HiddenId, UniqueID, HttpUtility.HtmlAttributeEncode(text));
        }
    }

    public class EntityEditorWithPicker : EntityEditor
    {
        public Type PickerDialogType { get; set; }
    }

    /// <summary>Resolves users of the current web by login name or display name.</summary>
    public class PeopleEditor : EntityEditorWithPicker
    {
        /// <summary>
        /// This stub matches only users already in the current web's AllUsers, by exact login or
        /// display name with case ignored. SharePoint's PeopleEditor resolves through its people
        /// picker search, which can also find directory accounts that are not in the web.
        /// </summary>
        public override PickerEntity ValidateEntity(PickerEntity needsValidation)
        {
            if (needsValidation.IsResolved) return needsValidation;
            foreach (SPUser user in SPContext.Current.Web.AllUsers)
            {
                if (String.Equals(user.LoginName, needsValidation.Key, StringComparison.OrdinalIgnoreCase) ||
                    String.Equals(user.Name, needsValidation.Key, StringComparison.OrdinalIgnoreCase))
                {
                    return new PickerEntity { Key = user.LoginName, DisplayText = user.Name, IsResolved = true };
                }
            }
            needsValidation.Description = "No exact match was found.";
            return needsValidation;
        }
    }
}
