/*
 * Pairs a filter with its list field and builds the input control that edits its value. The
 * constructor picks a BaseInputControl subclass by the field's mapped type and the filter's
 * condition. It then links the input back to the pair, so that the input can read the tooltip, the
 * field and its site's regional settings when its children are built. BaseInputControl lays each
 * input out as a one-row table holding the subclass's inputs and a clear image button.
 */
using System;
using System.Web.UI.WebControls;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Examples.CAMLFilter
{
    public class FieldControl
    {
        public BaseInputControl Input;
        public string ToolTip;
        public Filter Filter;
        public SPField Field;
        public Locale Locale;
        public int Id;

        public FieldControl(Filter filter, SPField field, Locale locale, int textWidth, int id)
        {
            this.Filter = filter;
            this.Field = field;
            this.Locale = locale;
            this.Id = id;
            // Shown later as the input table's tooltip when it is non-empty.
            this.ToolTip = field.Description;
            // The input follows the field's base type; Between and NotBetween take a pair of values.
            bool between = filter.Condition == Condition.Between || filter.Condition == Condition.NotBetween;
            // Custom types listed in CustomFieldTypes.SupportedTypes are mapped to the name stored
            // there, other types are matched as given, and any unmatched name, such as "Text" or
            // "Note", gets a text input.
            string type = CustomFieldTypes.SupportedTypes.ContainsKey(filter.FieldType) ? (string)CustomFieldTypes.SupportedTypes[filter.FieldType] : filter.FieldType;
            switch (type)
            {
                case "Number":
                case "Currency":
                case "Integer":
                case "Counter":
                    // For example, a "Currency" field with condition Between gets a
                    // NumberBetweenInputControl; the Boolean, choice, lookup and people inputs
                    // ignore the condition.
                    this.Input = between ? new NumberBetweenInputControl() : (BaseInputControl)new NumberInputControl();
                    break;
                case "DateTime":
                    this.Input = between ? new DateBetweenInputControl() : (BaseInputControl)new DateInputControl();
                    break;
                case "Boolean":
                    this.Input = new BooleanInputControl();
                    break;
                case "Choice":
                case "MultiChoice":
                    this.Input = new ChoiceInputControl();
                    break;
                case "Lookup":
                case "LookupMulti":
                    this.Input = new LookupInputControl();
                    break;
                case "User":
                case "UserMulti":
                    this.Input = new PeopleInputControl();
                    break;
                default:
                    this.Input = between ? new TextBetweenInputControl() : (BaseInputControl)new TextInputControl();
                    break;
            }
            // Must be set before the input's children are built, since CreateChildControls and
            // prepareDateControl dereference it.
            this.Input.FieldControl = this;
            this.Input.TextBoxWidth = textWidth;
        }

        public string Title
        {
            get
            {
                return Field.Title;
            }
        }

        public string CookieName
        {
            get
            {
                // "cf" plus the field's internal name, e.g. "cfStatus"; two filters on one field
                // therefore share a cookie.
                return "cf" + Filter.FieldName;
            }
        }
    }

    /// <summary>
    /// Subclasses supply addInputControls and the Value property, the single string that the form
    /// exchanges with cookies and request parameters.
    /// </summary>
    public abstract class BaseInputControl : Table
    {
        public int TextBoxWidth;
        public FieldControl FieldControl;
        protected ImageButton btnClear;

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            if (!String.IsNullOrEmpty(FieldControl.ToolTip))
            {
                this.ToolTip = FieldControl.ToolTip;
            }
            Style.Add("padding", "0px;");
            TableRow r = new TableRow();
            Rows.Add(r);
            TableCell tcInput = new TableCell();
            tcInput.Style.Add("white-space", "nowrap;");
            r.Cells.Add(tcInput);
            TableCell tcClear = new TableCell();
            r.Cells.Add(tcClear);
            // Created before addInputControls runs, so subclasses can use btnClear there; with
            // CausesValidation false the clear button posts back without validation.
            this.btnClear = new ImageButton()
            {
				ImageUrl = "/_layouts/images/filteroff.gif",
				CausesValidation = false
            };
            tcClear.Controls.Add(this.btnClear);
            addInputControls(tcInput);
        }

        protected abstract void addInputControls(TableCell cell);
        /// <summary>
        /// Public wrapper over the protected EnsureChildControls, so the form can build the
        /// children once the input has been placed.
        /// </summary>
        public void EnsureControls()
        {
            EnsureChildControls();
        }
        public abstract string Value { get; set; }
        /// <summary>
        /// Applies the calendar type, Hijri adjustment, time zone, week settings and locale of the
        /// list's site to the date control, then gives its text boxes and drop-downs a solid
        /// border. Returns the last TextBox whose ID ends in "Date", or null when none is among the
        /// control's current children.
        /// </summary>
        protected TextBox prepareDateControl(DateTimeControl dc)
        {
            dc.Calendar = (SPCalendarType)FieldControl.Field.ParentList.ParentWeb.RegionalSettings.CalendarType;
            dc.HijriAdjustment = (int)FieldControl.Field.ParentList.ParentWeb.RegionalSettings.AdjustHijriDays;
            dc.TimeZoneID = (int)FieldControl.Field.ParentList.ParentWeb.RegionalSettings.TimeZone.ID;
            dc.FirstDayOfWeek = (int)FieldControl.Field.ParentList.ParentWeb.RegionalSettings.FirstDayOfWeek;
            dc.FirstWeekOfYear = FieldControl.Field.ParentList.ParentWeb.RegionalSettings.FirstWeekOfYear;
            dc.LocaleId = FieldControl.Field.ParentList.ParentWeb.Locale.LCID;
            TextBox tbox = null;
            foreach (WebControl c in dc.Controls)
            {
                if (c is TextBox && c.ID.EndsWith("Date"))
                {
                    tbox = (TextBox)c;
                    tbox.Columns = 10;
                    c.BorderStyle = BorderStyle.Solid;
                    c.BorderWidth = 1;
                }
                else if (c is DropDownList)
                {
                    c.BorderStyle = BorderStyle.Solid;
                    c.BorderWidth = 1;
                }
            }
            return tbox;
        }
        /// <summary>
        /// Resets the input through the subclass's Value setter.
        /// </summary>
        protected void btnClear_Click(object sender, ImageClickEventArgs e)
        {
            this.Value = null;
        }
    }
}
