/*
 * Renders a page in which a CAMLFilter web part is tied to a DataFormWebPart showing the demo
 * Orders list, and checks which order titles reach the HTML for a given query string and set of
 * filters. Each Render builds the demo site first, and test parallelization is off for the whole
 * assembly, since the pages share static state such as DemoSite.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint.WebPartPages;
using Examples.CAMLFilter.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Examples.CAMLFilter.Tests
{
    public class CAMLFilterTests
    {
        /// <summary>
        /// A live filter that keeps items whose Status choice equals the request parameter named by
        /// key; a key absent from the query string leaves the filter without a value, as the third
        /// test relies on.
        /// </summary>
        private static Filter StatusFrom(string key)
        {
            return new Filter("Status", "Choice", Condition.Eq, key, ValueSource.Request, false, null, false, false, false, true, null);
        }

        /// <summary>Would keep only Pens, were it active.</summary>
        private static readonly Filter inactive = new Filter("Title", "Text", Condition.Eq, "Pens", ValueSource.Constant, false, null, false, false, false, false, null);

        /// <summary>The host's page: a list view of Orders connected to a CAMLFilter.</summary>
        private static string Render(CAMLFilter filter, string query)
        {
            // Built before every page so DemoSite.Orders is set when the view reads its ID.
            DemoSite.Build();
            DataFormWebPart view = new DataFormWebPart { ID = "view", ListId = DemoSite.Orders.ID };
            filter.ID = "filter";
            // Ties the view to the filter so the items it lists are narrowed by the filter's
            // query, which every assertion below depends on.
            filter.ListViewConsumer(view);
            // Runs one request with the given query string through the page and returns the
            // rendered HTML.
            return Host.Run(new TestPage(form =>
            {
                Host.AddParts(form, filter, view);
            }), query);
        }

        [Fact]
        public void TheViewListsOnlyTheItemsMatchingTheRequest()
        {
            // With status=Active the assertions expect only Paper and Ink, so the query string
            // alone decides what the view shows.
            string html = Render(new CAMLFilter { Filters = new List<Filter> { StatusFrom("status") } }, "status=Active");
            Assert.Contains("Paper", html);
            Assert.Contains("Ink", html);
            Assert.DoesNotContain("Pens", html);
            Assert.DoesNotContain("Desk", html);
        }

        [Fact]
        public void FiltersJoinWithAndOrWithOr()
        {
            Filter paid = new Filter("Paid", "Boolean", Condition.Eq, "1", ValueSource.Constant, false, null, false, false, false, true, null);
            CAMLFilter filter = new CAMLFilter { Filters = new List<Filter> { StatusFrom("status"), paid } };
            // By default the two filters are joined with And: an item must be Closed and paid,
            // which the assertions expect of Desk but not of Pens.
            string html = Render(filter, "status=Closed");
            Assert.Contains("Desk", html);
            Assert.DoesNotContain("Pens", html);
            // With UseOrConnections either condition is enough, so Pens, which meets just one, now
            // shows, while Paper, Active per the first test and not paid, still fails both.
            filter = new CAMLFilter { Filters = new List<Filter> { StatusFrom("status"), paid }, UseOrConnections = true };
            html = Render(filter, "status=Closed");
            Assert.Contains("Desk", html);
            Assert.Contains("Pens", html);
            Assert.DoesNotContain("Paper", html);
        }

        [Fact]
        public void InactiveFiltersAndFiltersWithoutValueAreLeftOut()
        {
            // The inactive filter and the one whose parameter is absent both drop out, leaving no
            // condition at all, so all four titles show.
            string html = Render(new CAMLFilter { Filters = new List<Filter> { inactive, StatusFrom("missing") } }, "status=Active");
            foreach (string title in new[] { "Pens", "Paper", "Ink", "Desk" }) Assert.Contains(title, html);
        }

        [Fact]
        public void InfoAndDebugShowTheFiltersAndTheQueryEncoded()
        {
            string html = Render(new CAMLFilter { Filters = new List<Filter> { StatusFrom("status"), inactive }, ShowInfo = true, ShowDebug = true }, "status=Active");
            // The inactive filter is never resolved, so its info line shows <UNRESOLVED>,
            // HTML-encoded like all shown text.
            Assert.Contains("&#39;Title&#39; Eq &lt;UNRESOLVED&gt; (Constant)<br/>", html);
            Assert.Contains("&#39;Status&#39; Eq &#39;Active&#39; (Request:status)<br/>", html);
            // The debug output holds the CAML of the active filter alone, a bare Eq with no And
            // around it, since the inactive filter adds nothing.
            Assert.Contains("&lt;Eq&gt;&lt;FieldRef Name=&#39;Status&#39;/&gt;&lt;Value Type=&#39;Choice&#39;&gt;Active&lt;/Value&gt;&lt;/Eq&gt;<br/>", html);
        }

        [Fact]
        public void AnErrorShowsThePrompt()
        {
            // A multi-value Between with three values is an odd count, which the page reports as
            // an error line instead of failing the request.
            Filter between = new Filter("Amount", "Number", Condition.Between, "1;2;3", ValueSource.Constant, true, ";", false, false, false, true, null);
            string html = Render(new CAMLFilter { Filters = new List<Filter> { between } }, "");
            Assert.Contains("Error: Condition 'Between' requires even number of parameters<br/>", html);
        }
    }
}
