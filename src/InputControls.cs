/*
 * Builds the input widgets for a list-filter form, one class per kind of field value: free text,
 * numbers, yes/no, choices, dates, lookups and people, plus two-box "from/till" variants for text,
 * numbers and dates. Each class overrides addInputControls to add its controls to a table cell and
 * to point the inherited btnClear at a browser script that empties those controls. Each also
 * overrides Value, which turns what the user entered into one string and writes such a string back
 * into the controls. Range and multi-value strings join their parts with
 * FieldControl.Filter.Delimiter. Some classes add a validator that checks the entry on the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

namespace Examples.CAMLFilter
{
    /// <summary>
    /// Single text box filter; Value is the box's raw text with no parsing.
    /// </summary>
    internal class TextInputControl : BaseInputControl
    {
        #region Layout
        protected TextBox iText;
        /// <summary>
        /// The box ID joins the field control's Id and the filter's Value, e.g. Id 3 and Value
        /// "Title" give "tic3_Title", so each filter gets its own ID.
        /// </summary>
        protected override void addInputControls(TableCell cell)
        {
            iText = new TextBox()
            {
                ID = String.Format("tic{0}_{1}", FieldControl.Id, FieldControl.Filter.Value),
                CssClass = "ms-input",
                Width = Unit.Pixel(TextBoxWidth),
                BorderStyle = BorderStyle.Solid,
                BorderWidth = Unit.Pixel(1)
            };
            cell.Controls.Add(iText);
            // The server-side clear handler is detached, so clearing relies on the client script
            // below, which blanks the box by its ClientID.
            btnClear.Click -= new ImageClickEventHandler(btnClear_Click);
            btnClear.OnClientClick = String.Format("javascript:document.getElementById('{0}').value='';", iText.ClientID);
        }
        #endregion

        #region Properties
        public override string Value
        {
            get
            {
                // Builds the child controls if they are not built yet, so iText is in place before
                // it is read or written.
                EnsureChildControls();
                return iText.Text;
            }
            set
            {
                EnsureChildControls();
                iText.Text = value;
            }
        }
        #endregion
    }

    /// <summary>
    /// Text box that also checks its input against a number pattern through a
    /// RegularExpressionValidator placed in the same cell.
    /// </summary>
    internal class NumberInputControl : TextInputControl
    {
        #region Layout
        protected override void addInputControls(TableCell cell)
        {
            // The base call must come first: it creates iText, whose ID the validator needs.
            base.addInputControls(cell);
            RegularExpressionValidator nVal = new RegularExpressionValidator();
            nVal.ControlToValidate = iText.ID;
            // Allows only digits, '.', '-' and '+', plus the escaped delimiter when the filter
            // takes several values. With delimiter ";" the pattern is ^([\d;\.\-\+])*$, which
            // accepts "1.5;-2" and the empty string, but rejects "12a".
            nVal.ValidationExpression = String.Format("^([\\d{0}\\.\\-\\+])*$", FieldControl.Filter.IsMulti ? Regex.Escape(FieldControl.Filter.Delimiter) : "");
            nVal.EnableClientScript = true;
            nVal.Display = ValidatorDisplay.Dynamic;
            nVal.ErrorMessage = "<br/>" + SPUtility.GetLocalizedString("$Resources:WPFErrBadNumber", "Examples.CAMLFilter", FieldControl.Locale);
            cell.Controls.Add(nVal);
        }
        #endregion
    }

    /// <summary>
    /// Two text boxes labelled "From" and "Till" for a range. Value joins them with the filter
    /// delimiter, and a CustomValidator requires both or neither.
    /// </summary>
    internal class TextBetweenInputControl : BaseInputControl
    {
        #region Layout
        protected TextBox sText;
        protected TextBox eText;
        protected CustomValidator cVal;
        protected override void addInputControls(TableCell cell)
        {
            cell.Controls.Add(new LiteralControl(SPUtility.GetLocalizedString("$Resources:From", "Examples.CAMLFilter", FieldControl.Locale) + "&nbsp;"));
            sText = new TextBox()
            {
                ID = String.Format("tbic{0}_s_{1}", FieldControl.Id, FieldControl.Filter.Value),
                Width = Unit.Pixel(TextBoxWidth / 2),
                BorderStyle = BorderStyle.Solid,
                BorderWidth = Unit.Pixel(1)
            };
            cell.Controls.Add(sText);

            cell.Controls.Add(new LiteralControl("&nbsp;" + SPUtility.GetLocalizedString("$Resources:Till", "Examples.CAMLFilter", FieldControl.Locale) + "&nbsp;"));
            eText = new TextBox()
            {
                ID = String.Format("tbic{0}_e_{1}", FieldControl.Id, FieldControl.Filter.Value),
                Width = Unit.Pixel(TextBoxWidth / 2),
                BorderStyle = BorderStyle.Solid,
                BorderWidth = Unit.Pixel(1)
            };
            cell.Controls.Add(eText);

            // Delete button cleanup
            btnClear.Click -= new ImageClickEventHandler(btnClear_Click);
            // One script blanks both boxes, because the server clear handler is detached just
            // above.
            btnClear.OnClientClick = String.Format("javascript:document.getElementById('{0}').value='';document.getElementById('{1}').value='';", sText.ClientID, eText.ClientID);

            // Validator
            cVal = new CustomValidator();
            cVal.EnableClientScript = true;
            cVal.ServerValidate += new ServerValidateEventHandler(ServerValidate);
            cVal.ErrorMessage = "<br/>" + SPUtility.GetLocalizedString("$Resources:WPFErrNeedBothValues", "Examples.CAMLFilter", FieldControl.Locale);
            cVal.Display = ValidatorDisplay.Dynamic;
            cell.Controls.Add(cVal);
        }
        #endregion

        #region Validation
        /// <summary>
        /// Valid when both boxes are empty (no filter) or both are filled. Exactly one filled value
        /// fails and shows the "need both values" message.
        /// </summary>
        protected virtual void ServerValidate(object source, ServerValidateEventArgs args)
        {
            args.IsValid =
                (String.IsNullOrEmpty(sText.Text) && String.IsNullOrEmpty(eText.Text)) ||
                (!String.IsNullOrEmpty(sText.Text) && !String.IsNullOrEmpty(eText.Text));
        }
        #endregion

        #region Properties
        public override string Value
        {
            get
            {
                EnsureChildControls();
                string val = sText.Text;
                // With "5" and "10" and delimiter ";" this gives "5;10". With the end box empty,
                // only the start text is returned.
                if (!String.IsNullOrEmpty(eText.Text)) val += FieldControl.Filter.Delimiter + eText.Text;
                return val;
            }
            set
            {
                EnsureChildControls();
                string[] vals = new string[0];
                // Empty parts are dropped by the split, so "5;10" puts "5" in the start box and
                // "10" in the end box. Null or empty input clears both boxes.
                if (!String.IsNullOrEmpty(value)) vals = value.Split(new[] { FieldControl.Filter.Delimiter }, StringSplitOptions.RemoveEmptyEntries);
                sText.Text = vals.Length > 0 ? vals[0] : null;
                eText.Text = vals.Length > 1 ? vals[1] : null;
            }
        }

        #endregion
    }

    /// <summary>
    /// Range of two numbers. It keeps the layout and Value handling of the text range and replaces
    /// only the server check.
    /// </summary>
    internal class NumberBetweenInputControl : TextBetweenInputControl
    {
        #region Private properties/methods

        /// <summary>
        /// Digits, the decimal point and signs; each box holds one number, so no delimiter.
        /// </summary>
        private static Regex validNumber = new Regex("^([\\d\\.\\-\\+])*$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        #endregion

        #region Validation
        /// <summary>
        /// Checks in two steps, each setting its own error text on cVal before failing. First it
        /// rejects a half-filled range, then it rejects any box holding characters other than
        /// digits, '.', '-' and '+'. If both checks pass, args.IsValid is left as it came in.
        /// </summary>
        protected override void ServerValidate(object source, ServerValidateEventArgs args)
        {
            if (!String.IsNullOrEmpty(sText.Text) || !String.IsNullOrEmpty(eText.Text))
            {
                if (String.IsNullOrEmpty(sText.Text) || String.IsNullOrEmpty(eText.Text))
                {
                    cVal.ErrorMessage = "<br/>" + SPUtility.GetLocalizedString("$Resources:WPFErrNeedBothValues", "Examples.CAMLFilter", FieldControl.Locale);
                    args.IsValid = false;
                    return;
                }
            }
            if (!validNumber.IsMatch(sText.Text) || !validNumber.IsMatch(eText.Text))
            {
                cVal.ErrorMessage = "<br/>" + SPUtility.GetLocalizedString("$Resources:WPFErrBadNumber", "Examples.CAMLFilter", FieldControl.Locale);
                args.IsValid = false;
                return;
            }
        }
        #endregion
    }

    /// <summary>
    /// Drop-down filter base. Subclasses call this first and then append their items after the
    /// blank entry.
    /// </summary>
    internal abstract class DropDownInputControl : BaseInputControl
    {
        #region Layout
        protected DropDownList iList;

        protected override void addInputControls(TableCell cell)
        {
            iList = new DropDownList()
            {
                ID = String.Format("ddic{0}_{1}", FieldControl.Id, FieldControl.Filter.Value),
                CssClass = "ms-input",
                BorderStyle = BorderStyle.Solid,
                BorderWidth = Unit.Pixel(1)
            };
            // The blank first item stands for "no filter". The clear script resets to it by
            // setting selectedIndex to 0.
            iList.Items.Add(new ListItem("", ""));

            cell.Controls.Add(iList);

            btnClear.Click -= new ImageClickEventHandler(btnClear_Click);
            btnClear.OnClientClick = String.Format("javascript:document.getElementById('{0}').selectedIndex = 0;", iList.ClientID);
        }
        #endregion

        #region Properties
        public override string Value
        {
            get
            {
                EnsureChildControls();
                // Only no selection at all gives null. Picking the blank item returns an empty
                // string.
                if (iList.SelectedIndex == -1) return null;
                return iList.SelectedValue;
            }
            set
            {
                EnsureChildControls();
                // A value that is not among the items resets the selection rather than adding the
                // value.
                if (iList.Items.FindByValue(value) != null) iList.SelectedValue = value;
                else iList.SelectedIndex = -1;
            }
        }
        #endregion
    }

    /// <summary>
    /// Yes/No drop-down whose values are "1" and "0", with localized display text.
    /// </summary>
    internal class BooleanInputControl : DropDownInputControl
    {
        protected override void addInputControls(TableCell cell)
        {
            base.addInputControls(cell);
            iList.Items.Add(new ListItem(SPUtility.GetLocalizedString("$Resources:Yes", "Examples.CAMLFilter", FieldControl.Locale), "1"));
            iList.Items.Add(new ListItem(SPUtility.GetLocalizedString("$Resources:No", "Examples.CAMLFilter", FieldControl.Locale), "0"));
        }
    }

    /// <summary>
    /// Lists the field's choices after the blank entry from the base class.
    /// </summary>
    internal class ChoiceInputControl : DropDownInputControl
    {
        /// <summary>
        /// Uses the Choices of SPFieldMultiChoice. SPFieldChoice derives from it, so single and
        /// multi choice fields both pass this cast; any other field type makes the cast throw.
        /// </summary>
        protected override void addInputControls(TableCell cell)
        {
            base.addInputControls(cell);
            // Each choice is used as both display text and value, so Value returns the choice text
            // itself.
            foreach (string choice in ((SPFieldMultiChoice)FieldControl.Field).Choices)
                iList.Items.Add(new ListItem(choice, choice));
        }
    }

    /// <summary>
    /// One SharePoint date picker. Value is an ISO 8601 string or null.
    /// </summary>
    internal class DateInputControl : BaseInputControl
    {
        #region Layout
        private DateTimeControl iDate;
        private TextBox tbDate;
        protected override void addInputControls(TableCell cell)
        {
            iDate = new DateTimeControl()
            {
                ID = String.Format("dic{0}_{1}", FieldControl.Id, FieldControl.Filter.Value),
                CssClassTextBox = "ms-dtinput"
            };
            // The hour and minute pickers are hidden unless the filter includes a time value. The
            // clear script below depends on this same flag.
            iDate.DateOnly = !FieldControl.Filter.IncludeTimeValue;
            // prepareDateControl returns a text box, which Value tests for emptiness before it
            // reads the picker's date.
            tbDate = prepareDateControl(iDate);

            cell.Controls.Add(iDate);

            // The script addresses the picker's inner controls found by the IDs ID+"Date",
            // ID+"DateHours" and ID+"DateMinutes". It blanks the date text and, when time is
            // shown, resets hour and minute to their first entry.
            btnClear.OnClientClick = FieldControl.Filter.IncludeTimeValue ?
                String.Format("javascript:document.getElementById('{0}').value='';document.getElementById('{1}').selectedIndex = 0;document.getElementById('{2}').selectedIndex = 0;", 
                    iDate.FindControl(iDate.ID + "Date").ClientID, 
                    iDate.FindControl(iDate.ID + "DateHours").ClientID,
                    iDate.FindControl(iDate.ID + "DateMinutes").ClientID) :
                String.Format("javascript:document.getElementById('{0}').value='';", iDate.FindControl(iDate.ID + "Date").ClientID);
        }
        #endregion

        #region Properties
        public override string Value
        {
            get
            {
                EnsureChildControls();
                string result = null;
                try
                {
                    // A date is returned only when text was entered and the picker reports it
                    // valid. Otherwise the selection is cleared, so a bad entry becomes "no
                    // filter".
                    if (!String.IsNullOrEmpty(tbDate.Text) && iDate.IsValid)
                        result = SPUtility.CreateISO8601DateTimeFromSystemDateTime(iDate.SelectedDate);
                    else iDate.ClearSelection();
                }
                catch (Exception) { }
                return result;
            }
            set
            {
                EnsureChildControls();
                try
                {
                    // Expects an ISO 8601 string such as the getter returns. Null or empty clears
                    // the picker, and an unparsable string leaves it unchanged because the
                    // exception is swallowed.
                    if (!String.IsNullOrEmpty(value)) iDate.SelectedDate = SPUtility.CreateDateTimeFromISO8601DateTimeString(value);
                    else iDate.ClearSelection();
                }
                catch (Exception) { }
            }
        }
        #endregion
    }

    /// <summary>
    /// Two date pickers for a range, laid out in a one-row table of four cells: "From" label, start
    /// picker, "Till" label, end picker. Value joins the two ISO dates with the filter delimiter.
    /// </summary>
    internal class DateBetweenInputControl : BaseInputControl
    {
        #region Layout
        private DateTimeControl sDate;
        private DateTimeControl eDate;
        private TextBox sText;
        private TextBox eText;
        protected CustomValidator cVal;
        protected override void addInputControls(TableCell cell)
        {
            // A nested table with zero padding and spacing keeps the labels and the pickers on one
            // line.
            Table tlb = new Table() { CellPadding = 0, CellSpacing = 0 };
            TableRow row = new TableRow();
            tlb.Rows.Add(row);
            cell.Controls.Add(tlb);

            TableCell cell1 = new TableCell();
            row.Cells.Add(cell1);
            cell1.Controls.Add(new LiteralControl(SPUtility.GetLocalizedString("$Resources:From", "Examples.CAMLFilter", FieldControl.Locale) + "&nbsp;"));

            TableCell cell2 = new TableCell();
            row.Cells.Add(cell2);
            sDate = new DateTimeControl()
            {
                ID = String.Format("dbic{0}_s_{1}", FieldControl.Id, FieldControl.Filter.Value),
                CssClassTextBox = "ms-dtinput"
            };
            // Both pickers take DateOnly from the same filter flag, so the clear script below can
            // pick the three-field or one-field form for both at once.
            sDate.DateOnly = !FieldControl.Filter.IncludeTimeValue;
            sText = prepareDateControl(sDate);

            cell2.Controls.Add(sDate);

            TableCell cell3 = new TableCell();
            row.Cells.Add(cell3);
            cell3.Controls.Add(new LiteralControl("&nbsp;" + SPUtility.GetLocalizedString("$Resources:Till", "Examples.CAMLFilter", FieldControl.Locale) + "&nbsp;"));

            eDate = new DateTimeControl()
            {
                ID = String.Format("dbic{0}_e_{1}", FieldControl.Id, FieldControl.Filter.Value),
                CssClassTextBox = "ms-dtinput"
            };

            TableCell cell4 = new TableCell();
            row.Cells.Add(cell4);
            eDate.DateOnly = !FieldControl.Filter.IncludeTimeValue;
            eText = prepareDateControl(eDate);

            cell4.Controls.Add(eDate);

            // Delete button cleanup
            btnClear.OnClientClick = FieldControl.Filter.IncludeTimeValue ?
                String.Format("javascript:document.getElementById('{0}').value='';document.getElementById('{1}').selectedIndex = 0;document.getElementById('{2}').selectedIndex = 0;document.getElementById('{3}').value='';document.getElementById('{4}').selectedIndex = 0;document.getElementById('{5}').selectedIndex = 0;", 
                    sDate.FindControl(sDate.ID + "Date").ClientID, 
                    sDate.FindControl(sDate.ID + "DateHours").ClientID, 
                    sDate.FindControl(sDate.ID + "DateMinutes").ClientID,
                    eDate.FindControl(eDate.ID + "Date").ClientID,
                    eDate.FindControl(eDate.ID + "DateHours").ClientID,
                    eDate.FindControl(eDate.ID + "DateMinutes").ClientID) :
                String.Format("javascript:document.getElementById('{0}').value='';document.getElementById('{1}').value='';",
                    sDate.FindControl(sDate.ID + "Date").ClientID,
                    eDate.FindControl(eDate.ID + "Date").ClientID);

            // Validator
            cVal = new CustomValidator();
            cVal.EnableClientScript = true;
            cVal.ServerValidate += new ServerValidateEventHandler(ServerValidate);
            cVal.ErrorMessage = SPUtility.GetLocalizedString("$Resources:WPFErrNeedBothValues", "Examples.CAMLFilter", FieldControl.Locale);
            cVal.Display = ValidatorDisplay.Dynamic;
            cell.Controls.Add(cVal);
        }
        #endregion

        #region Validation
        /// <summary>
        /// Uses sValue and eValue rather than the raw text, so an entered but unparsable date
        /// counts as empty. One good date plus one empty or bad date fails.
        /// </summary>
        protected virtual void ServerValidate(object source, ServerValidateEventArgs args)
        {
            args.IsValid =
                (String.IsNullOrEmpty(sValue) && String.IsNullOrEmpty(eValue)) ||
                (!String.IsNullOrEmpty(sValue) && !String.IsNullOrEmpty(eValue));
        }
        #endregion

        #region Properties
        /// <summary>
        /// Start date as an ISO 8601 string, or null when the box is empty, the picker is invalid
        /// or conversion throws. Reading it clears an invalid selection as a side effect.
        /// </summary>
        private string sValue
        {
            get
            {
                EnsureChildControls();
                string result = null;
                try
                {
                    if (!String.IsNullOrEmpty(sText.Text) && sDate.IsValid)
                        result = SPUtility.CreateISO8601DateTimeFromSystemDateTime(sDate.SelectedDate);
                    else sDate.ClearSelection();
                }
                catch (Exception) { }
                return result;
            }
            // Null or empty clears the start picker. An unparsable string is ignored through the
            // swallowed exception, leaving the previous date.
            set
            {
                EnsureChildControls();
                if (!String.IsNullOrEmpty(value))
                {
                    try
                    {
                        if (!String.IsNullOrEmpty(value)) sDate.SelectedDate = SPUtility.CreateDateTimeFromISO8601DateTimeString(value);
                        else sDate.ClearSelection();
                    }
                    catch (Exception) { }
                }
                else
                {
                    sDate.ClearSelection();
                }
            }
        }

        /// <summary>
        /// End date counterpart of sValue, with the same null, clearing and exception rules.
        /// </summary>
        private string eValue
        {
            get
            {
                EnsureChildControls();
                string result = null;
                try
                {
                    if (!String.IsNullOrEmpty(eText.Text) && eDate.IsValid)
                        result = SPUtility.CreateISO8601DateTimeFromSystemDateTime(eDate.SelectedDate);
                    else eDate.ClearSelection();
                }
                catch (Exception) { }
                return result;
            }
            set
            {
                EnsureChildControls();
                if (!String.IsNullOrEmpty(value))
                {
                    try
                    {
                        if (!String.IsNullOrEmpty(value)) eDate.SelectedDate = SPUtility.CreateDateTimeFromISO8601DateTimeString(value);
                        else eDate.ClearSelection();
                    }
                    catch (Exception) { }
                }
                else
                {
                    eDate.ClearSelection();
                }
            }
        }

        public override string Value
        {
            get
            {
                EnsureChildControls();
                string val = sValue;
                // eValue is read twice here, and each read converts the end date again and may
                // clear an invalid selection.
                if (!String.IsNullOrEmpty(eValue)) val += FieldControl.Filter.Delimiter + eValue;
                return val;
            }
            set
            {
                EnsureChildControls();
                string[] vals = new string[0];
                // A value like "<isoStart>;<isoEnd>" with delimiter ";" fills both pickers. A
                // single date fills only the start, and the end is cleared.
                if (!String.IsNullOrEmpty(value)) vals = value.Split(new[] { FieldControl.Filter.Delimiter }, StringSplitOptions.RemoveEmptyEntries);
                sValue = vals.Length > 0 ? vals[0] : null;
                eValue = vals.Length > 1 ? vals[1] : null;
            }
        }

        #endregion
    }

    /// <summary>
    /// Picker for items of the list behind a lookup field. Value returns item ids or display texts,
    /// joined with the filter delimiter.
    /// </summary>
    internal class LookupInputControl : BaseInputControl
    {
        #region Layout
        protected ListItemPicker iLookup;
        protected override void addInputControls(TableCell cell)
        {
            iLookup = new ListItemPicker()
            {
                ID = String.Format("lic{0}_{1}", FieldControl.Id, FieldControl.Filter.Value),
                CssClass = "ms-usereditor",
                ToolTip = ToolTip
            };
            // The picker is bound to the lookup's web, list and field, and allows several items
            // only for multi-value filters. new Guid throws if LookupList is not a GUID string.
            iLookup.PickerData = new ListItemPickerData(
                ((SPFieldLookup)FieldControl.Field).LookupWebId,
                new Guid(((SPFieldLookup)FieldControl.Field).LookupList),
                ((SPFieldLookup)FieldControl.Field).LookupField,
                FieldControl.Filter.IsMulti,
                FieldControl.Locale);
            cell.Controls.Add(iLookup);
            // Reaches into the picker's inner cell named "containerCell" to give it the same width
            // and border as the other inputs. The cast assumes that control is a TableCell.
            TableCell container = (TableCell)iLookup.FindControl("containerCell");
            container.Width = Unit.Pixel(TextBoxWidth);
            container.BorderStyle = BorderStyle.Solid;
            container.BorderWidth = Unit.Pixel(1);

            // Clearing empties the picker's "upLevelDiv" element in the browser, which holds the
            // entries the user typed or picked.
            btnClear.OnClientClick = String.Format("javascript:document.getElementById('{0}').innerHTML='';", iLookup.FindControl("upLevelDiv").ClientID);

            CustomValidator cVal = new CustomValidator();
            cVal.EnableClientScript = true;
            cVal.ServerValidate += new ServerValidateEventHandler(ServerValidate);
            // Display None: a failed check blocks the page's validity but shows no message of its
            // own.
            cVal.Display = ValidatorDisplay.None;
            cell.Controls.Add(cVal);
        }
        #endregion

        #region Validation
        protected virtual void ServerValidate(object source, ServerValidateEventArgs args)
        {
            // Valid only if every entered entry resolves to a list item.
            args.IsValid = iLookup.ResolveAllEntities();
        }
        #endregion

        #region Properties
        public override string Value
        {
            get
            {
                EnsureChildControls();
                List<string> vals = new List<string>();
                foreach (PickerEntity entity in iLookup.Entities)
                {
                    // UseLookupId chooses between entity Key and DisplayText. With keys "4" and
                    // "7" and delimiter ";" the result is "4;7".
                    vals.Add(FieldControl.Filter.UseLookupId ? entity.Key : entity.DisplayText);
                }
                // Falls back to the default delimiter when none is set; a single-value filter may
                // have none. No entries gives null, not an empty string.
                if (vals.Count > 0) return String.Join(String.IsNullOrEmpty(FieldControl.Filter.Delimiter) ? Filter.DefaultDelimiter : FieldControl.Filter.Delimiter, vals.ToArray());
                return null;
            }
            set
            {
                EnsureChildControls();
                iLookup.Entities.Clear();
                string[] vals = new string[] { };
                if (!String.IsNullOrEmpty(value))
                {
                    // A single-value filter takes the whole string as one entry, so a delimiter
                    // inside it is not split.
                    vals = FieldControl.Filter.IsMulti ? value.Split(new[] { FieldControl.Filter.Delimiter }, StringSplitOptions.RemoveEmptyEntries) : new[] { value };
                    foreach (string val in vals)
                    {
                        PickerEntity pe = new PickerEntity();
                        // Each part is used as both key and display text and then resolved by the
                        // picker. Parts that do not resolve are dropped, not shown as errors.
                        pe.Key = pe.DisplayText = val;
                        pe = iLookup.ValidateEntity(pe);
                        if (pe.IsResolved) iLookup.Entities.Add(pe);
                    }
                }
            }
        }
        #endregion
    }
    /// <summary>
    /// People picker. Value returns user ids or display names, joined with the filter delimiter.
    /// </summary>
    internal class PeopleInputControl : BaseInputControl
    {
        #region Layout
        protected PeopleEditor iLookup;
        protected override void addInputControls(TableCell cell)
        {
            iLookup = new PeopleEditor()
            {
                ID = String.Format("pic{0}_{1}", FieldControl.Id, FieldControl.Filter.Value),
                CssClass = "ms-usereditor",
                MultiSelect = FieldControl.Filter.IsMulti,
                ToolTip = ToolTip
            };
            cell.Controls.Add(iLookup);
            // Same styling of the inner "containerCell" as the lookup picker. The cast assumes
            // that control is a TableCell.
            TableCell container = (TableCell)iLookup.FindControl("containerCell");
            container.Width = Unit.Pixel(TextBoxWidth);
            container.BorderStyle = BorderStyle.Solid;
            container.BorderWidth = Unit.Pixel(1);

            btnClear.OnClientClick = String.Format("javascript:document.getElementById('{0}').innerHTML='';", iLookup.FindControl("upLevelDiv").ClientID);

            CustomValidator cVal = new CustomValidator();
            cVal.EnableClientScript = true;
            cVal.ServerValidate += new ServerValidateEventHandler(ServerValidate);
            cVal.Display = ValidatorDisplay.None;
            cell.Controls.Add(cVal);
        }
        #endregion

        #region Validation
        /// <summary>
        /// Fails as soon as any entered entity is unresolved. No entries at all is valid.
        /// </summary>
        protected virtual void ServerValidate(object source, ServerValidateEventArgs args)
        {
            foreach (PickerEntity entity in iLookup.Entities)
            {
                if (!entity.IsResolved)
                {
                    args.IsValid = false;
                    return;
                }
            }
            args.IsValid = true;
        }
        #endregion

        #region Properties
        public override string Value
        {
            get
            {
                EnsureChildControls();
                List<string> vals = new List<string>();
                SPUser user;
                foreach (PickerEntity entity in iLookup.Entities)
                {
                    if (FieldControl.Filter.UseLookupId)
                    {
                        user = null;
                        // With UseLookupId each entity's key is passed to EnsureUser on the list's
                        // web. If that throws, the entity is skipped, so Value can hold fewer ids
                        // than the picker shows.
                        try { user = FieldControl.Field.ParentList.ParentWeb.EnsureUser(entity.Key); }
                        catch (Exception) { }
                        if (user != null) vals.Add(user.ID.ToString());
                    }
                    else
                    {
                        vals.Add(entity.DisplayText);
                    }
                }
                // No usable entries gives null. When no delimiter is set, Filter.DefaultDelimiter
                // joins several entries.
                if (vals.Count > 0) return String.Join(String.IsNullOrEmpty(FieldControl.Filter.Delimiter) ? Filter.DefaultDelimiter : FieldControl.Filter.Delimiter, vals.ToArray());
                return null;
            }
            set
            {
                EnsureChildControls();
                iLookup.Entities.Clear();
                string[] vals = new string[] { };
                if (!String.IsNullOrEmpty(value))
                {
                    vals = FieldControl.Filter.IsMulti ? value.Split(new[] { FieldControl.Filter.Delimiter }, StringSplitOptions.RemoveEmptyEntries) : new[] { value };
                    SPUser user;
                    int id;
                    foreach (string val in vals)
                    {
                        user = null;
                        try
                        {
                            if (FieldControl.Filter.UseLookupId)
                            {
                                id = -1;
                                // Only a positive integer is looked up by id. "0", "-3" or "abc"
                                // leaves user null, so that part is skipped.
                                if (Int32.TryParse(val, out id) && id > 0)
                                    user = FieldControl.Field.ParentList.ParentWeb.AllUsers.GetByID(id);
                            }
                            else user = FieldControl.Field.ParentList.ParentWeb.AllUsers.Cast<SPUser>().Where(u => u.Name.Equals(val)).FirstOrDefault();
                        }
                        catch (Exception) { }
                        if (user != null)
                        {
                            PickerEntity pe = new PickerEntity();
                            // The entity is keyed by login name and shows the user's name. It is
                            // added only if the picker resolves it.
                            pe.Key = user.LoginName;
                            pe.DisplayText = user.Name;
                            pe = iLookup.ValidateEntity(pe);
                            if (pe.IsResolved)
                            {
                                iLookup.Entities.Add(pe);
                            }
                        }
                    }
                }
            }
        }
        #endregion
    }
}
