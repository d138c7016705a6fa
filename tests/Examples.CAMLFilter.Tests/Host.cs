using System;
using System.Collections.Specialized;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace Examples.CAMLFilter.Tests
{
    /// <summary>
    /// Processes pages in this process, first requests and postbacks, as the example site's host
    /// would; the site and the editors come from the example's host code.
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

        /// <summary>Puts web parts on the form in a zone, which renders them.</summary>
        public static void AddParts(HtmlForm form, params Control[] parts)
        {
            Microsoft.SharePoint.WebPartPages.WebPartZone zone = new Microsoft.SharePoint.WebPartPages.WebPartZone { ID = "zone" };
            form.Controls.Add(zone);
            foreach (Control part in parts) zone.Controls.Add(part);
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
