// A stand-in for the SharePoint host, not the real product: a date picker made of a text box for
// the date and, unless DateOnly, drop-down lists for hours and minutes, read from what is posted.
using System;
using System.Globalization;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    public class DateTimeControl : WebControl, INamingContainer
    {
        private TextBox date;
        private DropDownList hours;
        private DropDownList minutes;

        public string CssClassTextBox { get; set; }
        public bool DateOnly { get; set; }
        public SPCalendarType Calendar { get; set; }
        public int HijriAdjustment { get; set; }
        public int TimeZoneID { get; set; }
        public int FirstDayOfWeek { get; set; }
        public short FirstWeekOfYear { get; set; }
        public int LocaleId { get; set; }

        /// <summary>The children exist as soon as they are asked for, with the ID and DateOnly set by then.</summary>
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
            date = new TextBox { ID = ID + "Date", CssClass = CssClassTextBox };
            base.Controls.Add(date);
            if (!DateOnly)
            {
                hours = new DropDownList { ID = ID + "DateHours" };
                for (int h = 0; h < 24; h++) hours.Items.Add(new ListItem(h.ToString("00"), h.ToString()));
                minutes = new DropDownList { ID = ID + "DateMinutes" };
                for (int m = 0; m < 60; m++) minutes.Items.Add(new ListItem(m.ToString("00"), m.ToString()));
                base.Controls.Add(hours);
                base.Controls.Add(minutes);
            }
        }

        private CultureInfo Culture
        {
            get { return LocaleId > 0 ? CultureInfo.GetCultureInfo(LocaleId) : CultureInfo.CurrentCulture; }
        }

        /// <summary>False when the date box holds text that is not a date of the locale.</summary>
        public bool IsValid
        {
            get
            {
                EnsureChildControls();
                DateTime parsed;
                return String.IsNullOrEmpty(date.Text) || DateTime.TryParse(date.Text, Culture, DateTimeStyles.None, out parsed);
            }
        }

        public DateTime SelectedDate
        {
            get
            {
                EnsureChildControls();
                DateTime result = DateTime.Parse(date.Text, Culture, DateTimeStyles.None).Date;
                if (!DateOnly) result = result.AddHours(Int32.Parse(hours.SelectedValue)).AddMinutes(Int32.Parse(minutes.SelectedValue));
                return result;
            }
            set
            {
                EnsureChildControls();
                date.Text = value.ToString("d", Culture);
                if (!DateOnly)
                {
                    hours.SelectedValue = value.Hour.ToString();
                    minutes.SelectedValue = value.Minute.ToString();
                }
            }
        }

        public void ClearSelection()
        {
            EnsureChildControls();
            date.Text = String.Empty;
            if (!DateOnly)
            {
                hours.SelectedIndex = 0;
                minutes.SelectedIndex = 0;
            }
        }
    }
}
