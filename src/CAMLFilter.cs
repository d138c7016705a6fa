/*
 * Filters a connected list view on each PreRender: each active filter is resolved against the
 * request, their queries are joined with And or Or, and the result becomes the Where of the view's
 * query. The view reads its items only when it renders, so the new Where applies on the same
 * request. With ShowInfo or ShowDebug, each filter's info and the joined Where are also written
 * out, HTML-encoded. Any exception is turned into a localized error line instead.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.Xml;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;

namespace Examples.CAMLFilter
{
    /// <summary>
    /// Filters the connected list view: the active filters' queries are joined and handed to the
    /// view before it reads its items.
    /// </summary>
    [ToolboxItemAttribute(false)]
    public class CAMLFilter : WebPart, ICAMLFilter
    {
        /// <summary>
        /// Converts to the current UI culture's LCID at each lookup, so resource strings follow the
        /// request's culture.
        /// </summary>
        private Locale locale = new Locale();

        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)]
        public List<Filter> Filters { get; set; }

        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)]
        public Guid ListId { get; set; }

        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)]
        public bool ShowDebug { get; set; }

        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)]
        public bool ShowInfo { get; set; }

        [WebBrowsable(false), Personalizable(PersonalizationScope.Shared)]
        public bool UseOrConnections { get; set; }

        /// <summary>
        /// The connected list view; null until the host makes the connection.
        /// </summary>
        public IWebPartTable ListView { get; private set; }

        /// <summary>
        /// The host calls this when it connects a list view; until then ListView stays null and no
        /// query is written.
        /// </summary>
        [ConnectionConsumer("List View", "ListViewConsumer")]
        public void ListViewConsumer(IWebPartTable provider)
        {
            ListView = provider;
        }

        [ConnectionProvider("CAML Filters", "CAMLFilterProvider")]
        public ICAMLFilter CAMLFilterProvider()
        {
            return this;
        }

        public override EditorPartCollection CreateEditorParts()
        {
            // The editor's ID comes from the part's, so a part "cf1" gets "cf1_FilterEditor" and
            // two filter parts on a page do not clash.
            return new EditorPartCollection(new System.Collections.ArrayList { new FilterEditor
            {
                Title = SPUtility.GetLocalizedString("$Resources:WPFilterEditorTitle", "Examples.CAMLFilter", locale),
                ID = this.ID + "_FilterEditor"
            } });
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            StringBuilder sb = new StringBuilder();
            try
            {
                List<string> queries = new List<string>();
                if (Filters != null)
                {
                    foreach (Filter f in Filters)
                    {
                        // An inactive filter is not resolved, and its info says so.
                        if (f.IsActive)
                        {
                            f.ResolveFilterValue(Page.Request, Page.IsPostBack, ViewState);
                            string query = f.Query();
                            // A null query is left out of the join.
                            if (query != null) queries.Add(query);
                        }
                        if (ShowInfo) sb.Append(SPEncode.HtmlEncode(f.Info()) + "<br/>");
                    }
                }
                string where = Filter.JoinQueries(queries, UseOrConnections ? "Or" : "And");
                if (ShowDebug) sb.Append(SPEncode.HtmlEncode(where) + "<br/>");
                // Only a DataFormWebPart has a query to rewrite; a null or other provider is left
                // unfiltered by this part.
                if (ListView is DataFormWebPart) setViewQuery((DataFormWebPart)ListView, where);
            }
            catch (Exception ex)
            {
                // Any failure, such as malformed filter XML, is shown as a line in the part rather
                // than breaking the page, and the view keeps its previous query.
                sb.Append(String.Format(SPUtility.GetLocalizedString("$Resources:ErrorPrompt", "Examples.CAMLFilter", locale), ex.Message) + "<br/>");
            }
            Controls.Add(new LiteralControl(sb.ToString()));
        }

        /// <summary>
        /// Replaces the Where of the view's query with the composed one; an empty one removes it,
        /// so the view lists all items. The rest of the view, such as its ordering, stays.
        /// </summary>
        private static void setViewQuery(DataFormWebPart view, string where)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(view.DataSource.SelectCommand);
            // A view without a Query element gets one, so the Where always has a parent.
            XmlNode query = doc.DocumentElement.SelectSingleNode("Query") ?? doc.DocumentElement.AppendChild(doc.CreateElement("Query"));
            XmlNode oldWhere = query.SelectSingleNode("Where");
            // The old Where is removed first, so each request replaces the conditions instead of
            // stacking them.
            if (oldWhere != null) query.RemoveChild(oldWhere);
            if (!String.IsNullOrEmpty(where))
            {
                XmlElement newWhere = doc.CreateElement("Where");
                // Malformed XML throws here, and OnPreRender reports it.
                newWhere.InnerXml = where;
                // Prepended so the Where comes before any OrderBy already in the query.
                query.PrependChild(newWhere);
            }
            view.DataSource.SelectCommand = doc.OuterXml;
        }
    }
}
