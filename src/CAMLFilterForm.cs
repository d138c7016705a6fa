/*
 * Renders an input form for the filters of a connected CAMLFilter web part and sends the entered
 * values back to the same page. CreateChildControls finds the provider through the web part
 * connections, builds one FieldControl per active filter whose source is Request, and lays their
 * inputs out in a table inside an UpdatePanel. OnPreRender then fills the inputs, from cookies on
 * a first request and from request parameters whenever any filter's parameter is present. The
 * search and clear links both run btnSearch_Click, which writes optional cookies and then either
 * redirects with a query string or posts the values through a self-submitting hidden form, as
 * chosen by Method.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.WebControls;
using System.Collections;
using System.Collections.Generic;
using System.Resources;
using System.Text;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Examples.CAMLFilter
{
    [ToolboxItemAttribute(false)]
    public class CAMLFilterForm : WebPart
    {
        /// <summary>
        /// ID given to the clear link; btnSearch_Click compares the sender's ID with it to tell the
        /// two links apart, since both share one handler.
        /// </summary>
        private const string idClearAllFields = "btnClearAllFields";
        private Locale locale = new Locale();
        /// <summary>
        /// Filled by CreateChildControls in the provider's filter order; OnPreRender and
        /// btnSearch_Click read and write the inputs through it, so it stays empty when no
        /// provider, list or request-sourced filter was found.
        /// </summary>
        private List<FieldControl> controls = new List<FieldControl>();
        /// <summary>
        /// Provider part found through the connections; it stays null when there is none, which
        /// makes CreateChildControls show the not-connected error.
        /// </summary>
        private CAMLFilter camlFilter = null;

        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)]
        public int FormColumns { get; set; }

        /// <summary>
        /// Column count used for layout; a FormColumns of zero or less falls back to one column.
        /// </summary>
        private int columns
        {
            get
            {
                return (this.FormColumns <= 0) ? 1 : this.FormColumns;
            }
        }

        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)]
        public int TextWidth { get; set; }

        /// <summary>
        /// Width passed to every input; values outside the open range 50 to 1000 fall back to 150,
        /// so 40 and 1000 both give 150 while 300 is kept.
        /// </summary>
        private int textWidth
        {
            get
            {
		        return (TextWidth>50 && TextWidth<1000) ? TextWidth : 150;
            }
        }

        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)]
        public ValueSource Method { get; set; }

        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)]
        public bool ShowConditions { get; set; }

        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)]
        public bool UseCookies { get; set; }

        #region Event listeners
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // Outside browse mode, for example while the page is being edited, view state is
            // turned off for this part.
            if (WebPartManager != null && !WebPartManager.DisplayMode.Equals(WebPartManager.BrowseDisplayMode)) this.EnableViewState = false;
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // The inputs must exist before values are assigned to them below.
            EnsureChildControls();
            // On a first visit each input starts from its cookie; an absent cookie sets the value
            // to null.
            if (!Page.IsPostBack && UseCookies) {
                foreach (FieldControl control in controls) {
                    control.Input.Value = HttpContext.Current.Request.Cookies[control.CookieName] == null ? null : HttpContext.Current.Request.Cookies[control.CookieName].Value;
                }
            }
            // Request parameters override cookies, but only when at least one filter's parameter
            // name (Filter.Value) is present. In that case every input is set, and inputs whose
            // parameter is missing become null, so a URL carrying only one parameter clears the
            // others.
            bool IsRequestFound = false;
            foreach(FieldControl control in controls) {
                if(HttpContext.Current.Request.Params[control.Filter.Value]!=null) {
                    IsRequestFound = true;
                    break;
                }
            }
            if(IsRequestFound) {
                foreach(FieldControl control in controls) {
                    control.Input.Value = HttpContext.Current.Request.Params[control.Filter.Value];
                }
            }
        }
        #endregion Event listeners

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            Panel panRoot = new Panel();
            panRoot.Style.Add("padding", "5px;");
            this.Controls.Add(panRoot);
            UpdatePanel upWork = new UpdatePanel();
            upWork.ID = "upWork";
            // Conditional mode refreshes the panel only for postbacks from its own content or
            // explicit updates, not for every asynchronous postback on the page.
            upWork.UpdateMode = UpdatePanelUpdateMode.Conditional;
            panRoot.Controls.Add(upWork);
            try
            {
                if (WebPartManager != null)
                {
                    // The first connection whose consumer is this part and whose provider is a
                    // CAMLFilter supplies the filters; later matches are ignored.
                    foreach (WebPartConnection c in WebPartManager.Connections)
                    {
                        if (c.Consumer == this && WebPartManager.WebParts[c.ProviderID] is CAMLFilter)
                        {
                            camlFilter = WebPartManager.WebParts[c.ProviderID] as CAMLFilter;
                            break;
                        }
                    }
                }

                // Thrown so that the catch block below replaces everything with the localized
                // error text.
                if (camlFilter == null) throw new Exception(SPUtility.GetLocalizedString("$Resources:ErrFormNotConnected", "Examples.CAMLFilter", locale));

                // No list chosen on the provider yet: the part renders an empty panel without an
                // error.
                if (camlFilter.ListId == Guid.Empty) return;
                SPList list = SPContext.Current.Web.Lists[camlFilter.ListId];

                if (camlFilter.Filters != null)
                {
                    int cid = 0;
                    foreach (Filter f in camlFilter.Filters)
                    {
                        // Only active filters that read their value from request parameters get an
                        // input, because the form hands values back as request parameters; cid
                        // numbers them 0, 1, 2 in that order.
                        if (f.IsActive && f.Source == ValueSource.Request)
                        {
                            FieldControl fc = new FieldControl(f, list.Fields.GetFieldByInternalName(f.FieldName), locale, this.textWidth, cid);
                            controls.Add(fc);
                            cid++;
                        }
                    }
                }

                if (controls.Count > 0)
                {
                    Table tbl = new Table();
                    tbl.CellPadding = 0;
                    upWork.ContentTemplateContainer.Controls.Add(tbl);
                    // Ceiling division: 5 inputs in 2 columns give 5/2 + 1 = 3 rows, while 4
                    // inputs give exactly 2.
                    int rows = (controls.Count / columns) + (controls.Count % columns == 0 ? 0 : 1);
                    for (int r = 0; r < rows; r++)
                    {
                        TableRow tr = new TableRow();
                        tbl.Rows.Add(tr);
                        for (int c = 0; c < columns; c++)
                        {
                            TableCell tcValue = new TableCell();
                            tcValue.Style.Add("padding-top", "3px;");
                            tcValue.Style.Add("padding-left", "10px;");
                            tcValue.Style.Add("padding-right", "3px;");
                            tcValue.Style.Add("padding-bottom", "3px;");
                            tcValue.Style.Add("white-space", "nowrap;");

                            TableCell tcCond = new TableCell();
                            tcCond.Style.Add("padding-top", "3px;");
                            tcCond.Style.Add("padding-left", "3px;");
                            tcCond.Style.Add("padding-right", "3px;");
                            tcCond.Style.Add("padding-bottom", "3px;");
                            tcCond.Style.Add("white-space", "nowrap;");

                            TableCell tcInput = new TableCell();
                            tcInput.Style.Add("padding-top", "3px;");
                            tcInput.Style.Add("padding-left", "3px;");
                            tcInput.Style.Add("padding-right", "10px;");
                            tcInput.Style.Add("padding-bottom", "3px;");
                            tcInput.Style.Add("white-space", "nowrap;");

                            // Column-major fill: with 3 rows, column 0 holds inputs 0, 1 and 2,
                            // and column 1 holds 3 and 4, while index 5 at row 2, column 1 is past
                            // the end and gets placeholder cells.
                            int cellIndex = c * rows + r;
                            if(cellIndex < controls.Count)
                            {
                                Label lblTitle = new Label();
                                lblTitle.Text = controls[cellIndex].Title;
                                if (ShowConditions) lblTitle.Font.Bold = true;
                                tcValue.Controls.Add(lblTitle);
                                // The condition cell shows the localized name of the filter's
                                // condition in lower case, looked up by "Condition" plus the enum
                                // name.
                                if (ShowConditions)
                                    tcCond.Controls.Add(new LiteralControl(SPUtility.GetLocalizedString("$Resources:Condition" + controls[cellIndex].Filter.Condition.ToString(), "Examples.CAMLFilter", locale).ToLower())); 
                                tcInput.Controls.Add(controls[cellIndex].Input);
                            }
                            else
                            {
                                // Empty slots still get the same number of cells, so every row has
                                // the same width.
                                tcValue.Controls.Add(new LiteralControl("&nbsp;"));
                                if (ShowConditions) tcCond.Controls.Add(new LiteralControl("&nbsp;"));
                                tcInput.Controls.Add(new LiteralControl("&nbsp;"));
                            }
                            tr.Cells.Add(tcValue);
                            if (ShowConditions) tr.Cells.Add(tcCond);
                            tr.Cells.Add(tcInput);
                            // Runs after the input was added to its cell, so its child controls
                            // are created inside the page's control tree.
                            if (cellIndex < controls.Count) controls[cellIndex].Input.EnsureControls();
                        }
                    }

                    Panel panSearchFooter = new Panel();
                    panSearchFooter.Style.Add("padding-top", "3px;");
                    panSearchFooter.Style.Add("padding-left", "10px;");
                    panSearchFooter.Style.Add("padding-right", "3px;");
                    panSearchFooter.Style.Add("padding-bottom", "3px;");
                    panSearchFooter.Style.Add("white-space", "nowrap;");

                    LinkButton btnSearch = new LinkButton();
                    btnSearch.ID = "btnSearch";
                    btnSearch.Text = SPUtility.GetLocalizedString("$Resources:WPFSearch", "Examples.CAMLFilter", locale);
                    btnSearch.Click += new EventHandler(btnSearch_Click);
                    panSearchFooter.Controls.Add(btnSearch);
                    
                    panSearchFooter.Controls.Add(new LiteralControl() { Text = "&nbsp;&nbsp;|&nbsp;&nbsp;" });
                    
                    LinkButton btnClearAllFields = new LinkButton();
                    btnClearAllFields.ID = idClearAllFields;
                    btnClearAllFields.Text = SPUtility.GetLocalizedString("$Resources:WPFClearAllFields", "Examples.CAMLFilter", locale);
                    // Shares the search handler, which checks the sender's ID to clear all values
                    // first.
                    btnClearAllFields.Click += new EventHandler(btnSearch_Click);
                    panSearchFooter.Controls.Add(btnClearAllFields);

                    // With the Form method the footer sits outside the UpdatePanel, so its links
                    // cause a full postback; the handler replaces the whole response with its own
                    // HTML, which a partial postback could not carry.
                    if (Method == ValueSource.Form)
                    {
                        panRoot.Controls.Add(panSearchFooter);
                    }
                    else
                    {
                        upWork.ContentTemplateContainer.Controls.Add(panSearchFooter);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure above, including the not-connected case, drops the half-built panel
                // and shows only the formatted error message.
                panRoot.Controls.Clear();
                panRoot.Controls.Add(new LiteralControl(String.Format(SPUtility.GetLocalizedString("$Resources:ErrorPrompt", "Examples.CAMLFilter", locale), ex.Message) + "<br/>"));
            }
        }

        /// <summary>
        /// Connection endpoint through which the provider links to this form; it keeps nothing from
        /// the provider, which CreateChildControls finds again through WebPartManager.Connections.
        /// </summary>
        [ConnectionConsumer("CAML Filters", "CAMLFilterConsumer")]
        public void ICAMLFilterConsumer(ICAMLFilter provider)
        {
        }

        public override EditorPartCollection CreateEditorParts()
        {
            // Offers a single FormEditor whose ID is derived from this part's ID, so it differs
            // between part instances.
            return new EditorPartCollection(new System.Collections.ArrayList {  new FormEditor
            {
                Title = SPUtility.GetLocalizedString("$Resources:WPFormEditorTitle", "Examples.CAMLFilter", locale),
                ID = this.ID + "_FormEditor"
            } });
        }

        private void btnSearch_Click(object sender, EventArgs e)
        {
            bool btnClearAllFieldsClicked = (sender is LinkButton && idClearAllFields.Equals(((LinkButton) sender).ID));
            // Validation failures stop a search, but clearing goes ahead regardless.
            if (!Page.IsValid && !btnClearAllFieldsClicked) return;
            
            List<string> tokens = new List<string>();
            foreach (FieldControl control in controls)
            {
                if (btnClearAllFieldsClicked)
                {
                    // Clearing takes the same path below, so each emptied value also expires its
                    // cookie and adds no token.
                    control.Input.Value = null;
                }

                string value = control.Input.Value;
                if (UseCookies)
                {
                    HttpCookie cookie = new HttpCookie(control.CookieName, value);
                    // A non-empty value keeps its cookie for a year; an empty value gets
                    // DateTime.MinValue, an expiry in the past, which makes the browser drop the
                    // cookie.
                    cookie.Expires = String.IsNullOrEmpty(value) ? DateTime.MinValue : DateTime.Now.AddYears(1);
                    HttpContext.Current.Response.Cookies.Add(cookie);
                }
                // Empty inputs add no parameter, so the target page sees them as absent.
                if (!String.IsNullOrEmpty(value))
                {
                    if (Method == ValueSource.Form)
                    {
                        // Each value becomes a hidden input named after the filter's parameter
                        // name, with the value HTML-encoded for the attribute.
                        tokens.Add(String.Format("<input type='hidden' name='{0}' value='{1}'>", control.Filter.Value, SPEncode.HtmlEncode(value)));
                    }
                    else
                    {
                        // The value is escaped whole, so characters such as %, # and + arrive
                        // unchanged.
                        tokens.Add(String.Format("{0}={1}", control.Filter.Value, Uri.EscapeDataString(value)));
                    }
                }
            }

            if (Method == ValueSource.Form)
            {
                StringBuilder hsb = new StringBuilder();

                // Discards what has been buffered so that the response carries only the page built
                // below.
                HttpContext.Current.Response.Clear();

                hsb.Append("<html>");
                // The page submits its own form as soon as it loads, turning the values into a
                // POST to the current path without its query string.
                hsb.Append("<body onload='document.forms[0].submit()'>");
                hsb.AppendFormat("<form action='{0}' method='post'>", HttpContext.Current.Request.Url.AbsolutePath);
                hsb.Append(String.Join("", tokens.ToArray()));
                hsb.Append("</form>");
                hsb.Append("</body>");
                hsb.Append("</html>");

                HttpContext.Current.Response.Write(hsb.ToString());
                // Ends the request here so the normal page output is not appended.
                HttpContext.Current.Response.End();
            }
            else
            {
                StringBuilder sb = new StringBuilder();
                HttpContext.Current.Response.Clear();
                // Builds path?a=1&b=2; with no tokens the URL ends in a bare '?', so the next
                // request carries no filter parameters.
                sb.AppendFormat("{0}?", HttpContext.Current.Request.Url.AbsolutePath);
                sb.Append(String.Join("&", tokens.ToArray()));
                HttpContext.Current.Response.Redirect(sb.ToString());
            }
        }
    }
}
