/*
 * Tests ListItemPicker and its dialog against the demo Clients list. The checks cover how picker
 * data survives the CustomProperty string, how typed text resolves to an item, and how the dialog
 * page searches the list and returns a chosen row. Every Picker call runs DemoSite.Build first,
 * and an item added during a test gets ID 4. The dialog is driven through Host as a first request
 * followed by postbacks, and each postback is built from the previous response's HTML.
 */
using System;
using System.Text.RegularExpressions;
using System.Web;
using Microsoft.SharePoint.WebControls;
using Examples.CAMLFilter.Example;
using Xunit;

namespace Examples.CAMLFilter.Tests
{
    public class PickerTests
    {
        /// <summary>A picker over the Clients' titles, as the lookup input sets it up.</summary>
        private static ListItemPicker Picker()
        {
            DemoSite.Build();
            // The arguments map, in order, to WebID, ListID, FieldName, IsMulti and Locale, as the
            // next test reads them back.
            return new ListItemPicker { PickerData = new ListItemPickerData(DemoSite.Web.ID, DemoSite.Clients.ID, "Title", false, 1033) };
        }

        private static PickerEntity Typed(ListItemPicker picker, string text)
        {
            return picker.ValidateEntity(new PickerEntity { Key = text, DisplayText = text });
        }

        [Fact]
        public void PickerDataSurvivesTheCustomProperty()
        {
            // Only the CustomProperty string is handed over, so the new picker must rebuild its
            // PickerData from that string alone.
            ListItemPicker picker = new ListItemPicker { CustomProperty = Picker().CustomProperty };
            Assert.Equal(DemoSite.Web.ID, picker.PickerData.WebID);
            Assert.Equal(DemoSite.Clients.ID, picker.PickerData.ListID);
            Assert.Equal("Title", picker.PickerData.FieldName);
            Assert.False(picker.PickerData.IsMulti);
            Assert.Equal(1033u, picker.PickerData.Locale);
        }

        [Fact]
        public void TypedTextResolvesByIdOrByASingleMatch()
        {
            ListItemPicker picker = Picker();
            // "3" resolves as an item ID. "east" matches only Acme East, so it resolves to key 2.
            PickerEntity byId = Typed(picker, "3");
            Assert.True(byId.IsResolved);
            Assert.Equal("Globex", byId.DisplayText);
            PickerEntity byText = Typed(picker, "east");
            Assert.True(byText.IsResolved);
            Assert.Equal("2", byText.Key);
            PickerEntity none = Typed(picker, "Initech");
            Assert.False(none.IsResolved);
            Assert.Equal("No matching items were found.", none.Description);
            // "Acme" matches both Acme and Acme East. It stays unresolved, and unlike the no-match
            // case it gives no description.
            PickerEntity several = Typed(picker, "Acme");
            Assert.False(several.IsResolved);
            Assert.Null(several.Description);
            // An item with no title still resolves by its ID.
            DemoSite.Clients.AddItem();
            Assert.True(Typed(picker, "4").IsResolved);
        }

        [Fact]
        public void ResolveAllEntitiesReportsWhatDoesNotResolve()
        {
            ListItemPicker picker = Picker();
            picker.Entities.Add(new PickerEntity { Key = "glob", DisplayText = "glob" });
            // The result is true only when every entity resolves, and a resolved entity takes on
            // the item's title.
            Assert.True(picker.ResolveAllEntities());
            Assert.Equal("Globex", ((PickerEntity)picker.Entities[0]).DisplayText);
            picker.Entities.Add(new PickerEntity { Key = "Initech", DisplayText = "Initech" });
            Assert.False(picker.ResolveAllEntities());
        }

        [Fact]
        public void TheDialogSearchesTheListAndReturnsTheChosenItem()
        {
            // The dialog gets the picker's settings only from this query parameter, so every
            // request repeats it.
            string query = "CustomProperty=" + HttpUtility.UrlEncode(Picker().CustomProperty);
            ListItemPickerDialog dialog = null;
            // Each request gets a new page, as a server would build one, and dialog keeps the last
            // request's instance for the final asserts.
            Func<TestPage> page = () => new TestPage(form => form.Controls.Add(dialog = new ListItemPickerDialog { ID = "dlg" }));
            string html = Host.Run(page(), query);
            Assert.Contains("<h3>Select an item</h3>", html);
            Assert.Contains("<option selected=\"selected\" value=\"Title\">Title</option>", html);
            // Field names are read from the HTML because naming containers put prefixes on them.
            string text = Regex.Match(html, "name=\"([^\"]*queryText)\"").Groups[1].Value;
            string button = Regex.Match(html, "name=\"([^\"]*queryButton)\"").Groups[1].Value;
            html = Host.Run(page(), query, Host.PostBack(html, text, "acme", button, "Search"));
            Assert.Contains(">Title</th>", html);
            Assert.Contains(">Acme</a>", html);
            Assert.Contains(">Acme East</a>", html);
            Assert.DoesNotContain("Globex", html);
            // A row's link posts back with its zero-based position among the results. Argument 1
            // picks the second of Acme and Acme East, which is item 2.
            string row = Regex.Match(html, "__doPostBack\\('([^']*)','1'\\)").Groups[1].Value;
            Host.Run(page(), query, Host.PostBack(html, text, "acme", "__EVENTTARGET", row, "__EVENTARGUMENT", "1"));
            PickerEntity chosen = (PickerEntity)Assert.Single(dialog.EditorControl.Entities);
            Assert.Equal("2", chosen.Key);
            Assert.Equal("Acme East", chosen.DisplayText);
            // An empty search lists every item, one with no title too, and that one can be chosen.
            DemoSite.Clients.AddItem();
            html = Host.Run(page(), query, Host.PostBack(html, text, "", button, "Search"));
            Assert.Contains(">Globex</a>", html);
            // This reuses the row target from the earlier search. Position 3 in the full list is
            // the fourth item, the untitled one with ID 4.
            Host.Run(page(), query, Host.PostBack(html, text, "", "__EVENTTARGET", row, "__EVENTARGUMENT", "3"));
            Assert.Equal("4", ((PickerEntity)Assert.Single(dialog.EditorControl.Entities)).Key);
        }
    }
}
