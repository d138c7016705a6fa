using System;
using System.Collections.Generic;
using Microsoft.SharePoint.WebPartPages;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Examples.CAMLFilter.Tests
{
    public class CAMLFilterTests
    {
        private static Filter StatusFrom(string key)
        {
            return new Filter("Status", "Choice", Condition.Eq, key, ValueSource.Request, false, null, false, false, false, true, null);
        }

        /// <summary>The host's page: a list view of Orders connected to a CAMLFilter.</summary>
        private static string Render(CAMLFilter filter, string query)
        {
            Host.BuildSite();
            DataFormWebPart view = new DataFormWebPart { ID = "view", ListId = Host.Orders.ID };
            filter.ID = "filter";
            filter.ListViewConsumer(view);
            return Host.Run(new TestPage(form =>
            {
                Host.AddParts(form, filter, view);
            }), query);
        }

        [Fact]
        public void TheViewListsOnlyTheItemsMatchingTheRequest()
        {
            string html = Render(new CAMLFilter { Filters = new List<Filter> { StatusFrom("status") } }, "status=Active");
            Assert.Contains("Paper", html);
            Assert.Contains("Ink", html);
            Assert.DoesNotContain("Pens", html);
            Assert.DoesNotContain("Desk", html);
        }
    }
}
