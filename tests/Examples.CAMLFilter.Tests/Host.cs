using System;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;

namespace Examples.CAMLFilter.Tests
{
    /// <summary>
    /// Does the host's part for the tests: a small site in the SharePoint stand-in, and pages
    /// processed in this process, first requests and postbacks.
    /// </summary>
    public static class Host
    {
        static Host()
        {
            string appPath = Path.Combine(Path.GetTempPath(), "camlfilter-tests");
            Directory.CreateDirectory(appPath);
            AppDomain.CurrentDomain.SetData(".appPath", appPath);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".hostingVirtualPath", "/");
            AppDomain.CurrentDomain.SetData(".hostingInstallDir", "/usr/lib/mono/4.5");
        }

        public static SPWeb Web;
        public static SPList Clients;
        public static SPList Orders;

        /// <summary>A fresh site: Clients (Title) and Orders with a field of each kind.</summary>
        public static void BuildSite()
        {
            Web = new SPWeb(new SPSite(), "Demo");
            SPContext.Current = new SPContext(Web);
            SPUser ann = Web.AllUsers.Add("demo\\ann", "Ann Lee");
            SPUser bob = Web.AllUsers.Add("demo\\bob", "Bob Stone");
            Clients = Web.Lists.Add("Clients");
            Clients.Fields.Add(new SPField("Title", "Title", SPFieldType.Text));
            foreach (string name in new[] { "Acme", "Acme East", "Globex" }) Clients.AddItem()["Title"] = name;
            Orders = Web.Lists.Add("Orders");
            Orders.Fields.Add(new SPField("Title", "Title", SPFieldType.Text));
            Orders.Fields.Add(new SPField("Amount", "Amount", SPFieldType.Number));
            Orders.Fields.Add(new SPField("Due", "Due", SPFieldType.DateTime));
            Orders.Fields.Add(new SPField("Paid", "Paid", SPFieldType.Boolean));
            Orders.Fields.Add(new SPFieldChoice("Status", "Status", "New", "Active", "Closed")).Description = "The order's state";
            Orders.Fields.Add(new SPFieldLookup("Client", "Client", SPFieldType.Lookup, Clients, "Title"));
            Orders.Fields.Add(new SPFieldLookup("Owner", "Owner", SPFieldType.User, null, null));
            AddOrder("Pens", 10, new DateTime(2026, 1, 10), true, "New", 1, ann);
            AddOrder("Paper", 25.5, new DateTime(2026, 2, 1), false, "Active", 3, bob);
            AddOrder("Ink", 40, new DateTime(2026, 3, 5), false, "Active", 2, ann);
            AddOrder("Desk", 300, new DateTime(2026, 4, 20), true, "Closed", 1, bob);
        }

        private static void AddOrder(string title, double amount, DateTime due, bool paid, string status, int client, SPUser owner)
        {
            SPListItem item = Orders.AddItem();
            item["Title"] = title;
            item["Amount"] = amount;
            item["Due"] = due;
            item["Paid"] = paid;
            item["Status"] = status;
            item["Client"] = new SPFieldLookupValue(client, (string)Clients.GetItemById(client)["Title"]);
            item["Owner"] = new SPFieldLookupValue(owner.ID, owner.Name);
        }

        /// <summary>Puts web parts on the form in a zone, which renders them.</summary>
        public static void AddParts(HtmlForm form, params Control[] parts)
        {
            Microsoft.SharePoint.WebPartPages.WebPartZone zone = new Microsoft.SharePoint.WebPartPages.WebPartZone { ID = "zone" };
            form.Controls.Add(zone);
            foreach (Control part in parts) zone.Controls.Add(part);
        }

        /// <summary>
        /// Does the editor zone's part: the part's first editor, set to edit it. Mono's WebPart
        /// does not declare CreateEditorParts, so the part's own method is called by name.
        /// </summary>
        public static EditorPart OpenEditor(WebPart part)
        {
            EditorPartCollection parts = (EditorPartCollection)part.GetType().GetMethod("CreateEditorParts").Invoke(part, null);
            EditorPart editor = parts[0];
            typeof(EditorPart).GetField("webPartToEdit", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(editor, part);
            typeof(EditorPart).GetField("zone", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(editor, part);
            return editor;
        }

        /// <summary>
        /// Processes the page for a GET with the query, or a postback of the fields; a page takes
        /// a GET with view state in its address as a postback.
        /// </summary>
        public static string Run(TestPage page, string query = "", NameValueCollection post = null)
        {
            StringWriter writer = new StringWriter();
            if (post != null)
            {
                foreach (string name in post) query += (query.Length > 0 ? "&" : "") + HttpUtility.UrlEncode(name) + "=" + HttpUtility.UrlEncode(post[name]);
            }
            Request(query, writer);
            page.ProcessRequest(HttpContext.Current);
            return writer.ToString();
        }

        /// <summary>A GET request with the query, made the current one.</summary>
        public static HttpRequest Request(string query, TextWriter writer = null)
        {
            HttpRequest request = new HttpRequest("test.aspx", "http://localhost/test.aspx", query);
            HttpContext.Current = new HttpContext(request, new HttpResponse(writer ?? new StringWriter()));
            return request;
        }

        /// <summary>The fields of a postback of the rendered page: its view state and the given values.</summary>
        public static NameValueCollection PostBack(string html, params string[] namesAndValues)
        {
            NameValueCollection post = new NameValueCollection();
            post["__VIEWSTATE"] = HttpUtility.HtmlDecode(Regex.Match(html, "id=\"__VIEWSTATE\" value=\"([^\"]*)\"").Groups[1].Value);
            for (int i = 0; i < namesAndValues.Length; i += 2) post[namesAndValues[i]] = namesAndValues[i + 1];
            return post;
        }
    }

    /// <summary>A page with a form and a ScriptManager; the test adds its controls to the form.</summary>
    public class TestPage : Page
    {
        private readonly Action<HtmlForm> build;

        public TestPage(Action<HtmlForm> build)
        {
            this.build = build;
            EnableEventValidation = false;
        }

        protected override void OnInit(EventArgs e)
        {
            HtmlForm form = new HtmlForm { ID = "form1" };
            Controls.Add(form);
            form.Controls.Add(new ScriptManager { ID = "sm" });
            build(form);
            base.OnInit(e);
        }
    }
}
