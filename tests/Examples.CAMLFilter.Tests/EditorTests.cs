/*
 * Drives the tool-pane editors of CAMLFilter and CAMLFilterForm through simulated requests. A
 * first request renders the editor after SyncChanges has copied the part's settings into its
 * controls. A postback, built from that HTML plus the posted field values, then runs on a new
 * page. ApplyChanges finally writes the editor's state back to the part, and nothing reaches the
 * part before that call.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebPartPages;
using Examples.CAMLFilter.Example;
using Xunit;

namespace Examples.CAMLFilter.Tests
{
    public class EditorTests
    {
        /// <summary>
        /// The posted names of the filter editor's child controls begin with this prefix.
        /// </summary>
        private const string Prefix = "filter_FilterEditor$";

        /// <summary>A new page for a request: the connected filter and view, and the filter's tool pane open.</summary>
        private static TestPage ToolPane(CAMLFilter filter, out EditorPart editor)
        {
            DataFormWebPart view = new DataFormWebPart { ID = "view", ListId = DemoSite.Orders.ID };
            filter.ID = "filter";
            filter.ListViewConsumer(view);
            // Only the first editor the part offers is used.
            EditorPart part = editor = WebPartHost.OpenEditors(filter)[0];
            TestPage page = new TestPage(form =>
            {
                Host.AddParts(form, filter, view);
                form.Controls.Add(part);
            });
            // Settings are copied into the editor only on the first request, because on a postback
            // SyncChanges would overwrite the values just posted.
            page.Load += delegate { if (!page.IsPostBack) part.SyncChanges(); };
            return page;
        }

        /// <summary>
        /// Posts the add-filter form taken from the rendered html: the Status choice field,
        /// condition option 1 and value source option 2, which the assertions read back as Eq and
        /// Request, with the filter active, debug on and the Add button pressed.
        /// </summary>
        private static NameValueCollection NewFilter(string html, string value)
        {
            return Host.PostBack(html, Prefix + "lbFilter", "", Prefix + "ddlFields", "Status|Choice", Prefix + "ddlConditions", "1",
                Prefix + "ddlValueSources", "2", Prefix + "tbValue", value, Prefix + "cbIsActive", "on", Prefix + "cbDebug", "on",
                Prefix + "btnAddFilter", "Add");
        }

        [Fact]
        public void AFilterAddedInTheToolPaneIsAppliedToThePart()
        {
            DemoSite.Build();
            CAMLFilter filter = new CAMLFilter();
            EditorPart editor;
            // The first request renders the field choices, and Status appears with its type,
            // Choice.
            string html = Host.Run(ToolPane(filter, out editor));
            Assert.Contains("Status (Status: Choice)", html);
            // The postback goes to a new page, and the added filter shows in the editor's list,
            // titled from its field, condition and value source.
            html = Host.Run(ToolPane(filter, out editor), "", NewFilter(html, "status"));
            Assert.Contains(">Status Eq Request:status</option>", html);
            editor.ApplyChanges();
            Assert.Equal("Status Eq Request:status", Assert.Single(filter.Filters).Title);
            Assert.True(filter.Filters[0].IsActive);
            Assert.True(filter.ShowDebug);
            Assert.False(filter.UseOrConnections);
            // The list ID comes from the connected view, since no list was posted.
            Assert.Equal(DemoSite.Orders.ID, filter.ListId);
        }

        [Fact]
        public void AFilterWithoutValueIsRefused()
        {
            DemoSite.Build();
            CAMLFilter filter = new CAMLFilter();
            EditorPart editor;
            // Adding a filter with an empty value fails validation, so the message shows and no
            // filter is added.
            string html = Host.Run(ToolPane(filter, out editor), "", NewFilter(Host.Run(ToolPane(filter, out editor)), ""));
            Assert.Contains("Enter a value.", html);
            // A filter added with an empty key would be listed with a title ending in "Request:".
            Assert.DoesNotContain("Request:</option>", html);
        }

        [Fact]
        public void TheFormEditorSyncsAndAppliesTheFormSettings()
        {
            CAMLFilterForm form = new CAMLFilterForm { ID = "form", FormColumns = 3, TextWidth = 200, Method = ValueSource.Form, UseCookies = true };
            EditorPart editor = WebPartHost.OpenEditors(form)[0];
            TestPage page = new TestPage(f => f.Controls.Add(editor));
            // The form editor syncs on every load, which is harmless here because this page is
            // requested only once.
            page.Load += delegate { editor.SyncChanges(); };
            string html = Host.Run(page);
            Assert.Contains("value=\"3\"", html);
            Assert.Contains("value=\"200\"", html);
            // Method Form is rendered as the selected option, with value 4.
            Assert.Contains("<option selected=\"selected\" value=\"4\">", html);
            string prefix = "form_FormEditor$";
            // A new editor for the postback page.
            editor = WebPartHost.OpenEditors(form)[0];
            // Posts two columns, a width that is not a number, method option 3 and ShowConditions
            // checked; UseCookies is left out, as an unchecked box would be.
            Host.Run(new TestPage(f => f.Controls.Add(editor)), "", Host.PostBack(html, prefix + "tbFormColumns", "2", prefix + "tbTextWidth", "x", prefix + "ddlMethod", "3",
                prefix + "cbShowConditions", "on"));
            editor.ApplyChanges();
            Assert.Equal(2, form.FormColumns);
            // The unparsable width "x" becomes 0.
            Assert.Equal(0, form.TextWidth);
            // Method option 3 maps to ValueSource.URL.
            Assert.Equal(ValueSource.URL, form.Method);
            Assert.True(form.ShowConditions);
            // UseCookies was true before and is false after, because its box was not posted.
            Assert.False(form.UseCookies);
        }
    }
}
