/*
 * Builds an example page in code during OnInit: a form holding a web part zone with a CAMLFilter
 * and a DataFormWebPart for the Orders list. With ?edit=1 it also builds a tool pane holding the
 * filter's editors and OK, Apply and Cancel buttons. The filter's settings are restored from
 * WebPartHost before the part joins the zone, and written back after the editors apply their
 * changes. The site data comes from DemoSite, built once when the class is first used.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebPartPages;
using WebPartZone = Microsoft.SharePoint.WebPartPages.WebPartZone;

namespace Examples.CAMLFilter.Example
{
    /// <summary>
    /// The example page, doing the host's part: the Orders list view and a CAMLFilter connected
    /// to it, and, with ?edit=1, the filter's tool pane with OK, Apply and Cancel.
    /// </summary>
    public class DemoPage : Page
    {
        private CAMLFilter filter;
        /// <summary>
        /// Starts as an empty array, so OnLoad and Apply loop over nothing when the page is not in
        /// edit mode.
        /// </summary>
        private EditorPart[] editors = new EditorPart[0];

        /// <summary>
        /// Runs once, before the first DemoPage is created, so every later request shares the same
        /// in-memory site and its data.
        /// </summary>
        static DemoPage()
        {
            DemoSite.Build();
        }

        protected override void OnInit(EventArgs e)
        {
            HtmlForm form = new HtmlForm { ID = "form1" };
            // The page markup is made of controls: the form sits between the literal head and
            // closing tags, so it renders inside the body.
            Controls.Add(new LiteralControl("<!DOCTYPE html><html><head><title>CAML filter example</title></head><body>"));
            Controls.Add(form);
            Controls.Add(new LiteralControl("</body></html>"));
            form.Controls.Add(new ScriptManager { ID = "sm" });
            form.Controls.Add(new HyperLink { ID = "editVerb", Text = "Edit filters", NavigateUrl = Request.Path + "?edit=1" });

            filter = new CAMLFilter { ID = "filter", Title = "CAML filter" };
            // Restores the properties last saved for the part's ID, so the ID must already be set;
            // on the first request nothing is saved yet and the part keeps its defaults.
            WebPartHost.Load(filter);
            DataFormWebPart view = new DataFormWebPart { ID = "view", Title = DemoSite.Orders.Title, ListId = DemoSite.Orders.ID };
            filter.ListViewConsumer(view);
            WebPartZone zone = new WebPartZone { ID = "zone" };
            form.Controls.Add(zone);
            zone.Controls.Add(filter);
            zone.Controls.Add(view);

            // Edit mode only; other requests get just the link to it.
            if (Request.QueryString["edit"] == "1")
            {
                Panel pane = new Panel { ID = "toolPane" };
                form.Controls.Add(pane);
                // The editors are created and added here in OnInit so that on postback they exist
                // in time to receive their posted values and view state.
                editors = WebPartHost.OpenEditors(filter);
                foreach (EditorPart editor in editors)
                {
                    pane.Controls.Add(new LiteralControl("<h3>" + HttpUtility.HtmlEncode(editor.Title) + "</h3>"));
                    pane.Controls.Add(editor);
                }
                // OK applies, then redirects to the bare path, which drops ?edit=1 and closes the
                // pane; Cancel redirects without applying, so edits are discarded.
                pane.Controls.Add(Verb("btnOK", "OK", delegate { Apply(); Response.Redirect(Request.Path); }));
                pane.Controls.Add(Verb("btnApply", "Apply", delegate { Apply(); }));
                pane.Controls.Add(Verb("btnCancel", "Cancel", delegate { Response.Redirect(Request.Path); }));
            }
            // Called after the controls are added, so the base Init runs with the full tree in
            // place.
            base.OnInit(e);
        }

        private static Button Verb(string id, string text, EventHandler click)
        {
            // Validation is off, so the buttons post back even when a validator on the page fails.
            Button button = new Button { ID = id, Text = text, CausesValidation = false };
            button.Click += click;
            return button;
        }

        /// <summary>The tool pane opens with the part's current settings.</summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (!IsPostBack)
            {
                // Fills the editors from the part only on the first request; on postback this is
                // skipped, so the values just posted are kept and not overwritten.
                foreach (EditorPart editor in editors) editor.SyncChanges();
            }
        }

        private void Apply()
        {
            // The editors write into the filter first and only then is the filter saved, so the
            // next request's Load sees the new values; the result of ApplyChanges is not checked.
            foreach (EditorPart editor in editors) editor.ApplyChanges();
            WebPartHost.Save(filter);
        }
    }
}
