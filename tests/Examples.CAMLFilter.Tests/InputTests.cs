/*
 * Builds the search form's input for a filter on the demo Orders list, renders it alone on a
 * TestPage through Host, and checks which input class each field type and condition gets, what
 * value comes back from posted fields, and whether validation passes. A postback is two requests:
 * a first render supplies view state, then a fresh FieldControl is rendered with that view state
 * plus the posted fields. Validation results travel through the static valid field, set on each
 * render's LoadComplete and read after Post returns. DemoSite.Build must run before Build, because
 * Build looks the field up on the Orders list.
 */
using System;
using Examples.CAMLFilter.Example;
using Xunit;

namespace Examples.CAMLFilter.Tests
{
    /// <summary>The search form's inputs, built and placed as CAMLFilterForm does.</summary>
    public class InputTests
    {
        /// <summary>
        /// Every filter uses the key "k" with a Request value source; only the field, type,
        /// condition and the multi and lookup-ID flags vary, and the condition defaults to Eq.
        /// </summary>
        private static Filter Make(string field, string type, Condition condition = Condition.Eq, bool isMulti = false, bool useLookupId = false)
        {
            return new Filter(field, type, condition, "k", ValueSource.Request, isMulti, null, false, useLookupId, false, true, null);
        }

        private static FieldControl Build(Filter filter)
        {
            // The width 150 passed here is what the first test reads back as the input's
            // TextBoxWidth.
            return new FieldControl(filter, DemoSite.Orders.Fields.GetFieldByInternalName(filter.FieldName), new Locale(), 150, 0);
        }

        /// <summary>Whether the validators passed the last postback, as a search button would check.</summary>
        private static bool valid;

        /// <summary>
        /// Holds only the last render's outcome, so a test must read it right after the Post it
        /// refers to.
        /// </summary>
        private static string Render(FieldControl control, string query = "", System.Collections.Specialized.NameValueCollection post = null)
        {
            TestPage page = new TestPage(form =>
            {
                // The input is added and its children made while the page runs OnInit, which comes
                // before the page loads view state and posted data.
                form.Controls.Add(control.Input);
                control.Input.EnsureControls();
            });
            // LoadComplete fires after posted data has been loaded, so the validators see the
            // postback's values.
            page.LoadComplete += delegate
            {
                page.Validate();
                valid = page.IsValid;
            };
            return Host.Run(page, query, post);
        }

        /// <summary>The filter's input after a first request and a postback of the given fields.</summary>
        private static FieldControl Post(Filter filter, params string[] namesAndValues)
        {
            DemoSite.Build();
            string html = Render(Build(filter));
            // A new control is built for the postback, as a new request would build one, and it is
            // returned so tests can read the value it loaded.
            FieldControl control = Build(filter);
            Render(control, "", Host.PostBack(html, namesAndValues));
            return control;
        }

        private static bool Valid(Filter filter, params string[] namesAndValues)
        {
            Post(filter, namesAndValues);
            return valid;
        }

        [Fact]
        public void EachFieldTypeAndConditionGetsItsInput()
        {
            DemoSite.Build();
            Assert.IsType<TextInputControl>(Build(Make("Title", "Text")).Input);
            Assert.IsType<TextBetweenInputControl>(Build(Make("Title", "Text", Condition.Between)).Input);
            Assert.IsType<NumberInputControl>(Build(Make("Amount", "Number")).Input);
            Assert.IsType<NumberBetweenInputControl>(Build(Make("Amount", "Number", Condition.NotBetween)).Input);
            Assert.IsType<DateInputControl>(Build(Make("Due", "DateTime")).Input);
            Assert.IsType<DateBetweenInputControl>(Build(Make("Due", "DateTime", Condition.Between)).Input);
            Assert.IsType<BooleanInputControl>(Build(Make("Paid", "Boolean")).Input);
            Assert.IsType<LookupInputControl>(Build(Make("Client", "Lookup")).Input);
            Assert.IsType<PeopleInputControl>(Build(Make("Owner", "User")).Input);
            FieldControl status = Build(Make("Status", "Choice"));
            Assert.IsType<ChoiceInputControl>(status.Input);
            Assert.Same(status, status.Input.FieldControl);
            Assert.Equal(150, status.Input.TextBoxWidth);
            // The title attribute comes out HTML-encoded, with the apostrophe written as &#39;.
            Assert.Contains("title=\"The order&#39;s state\"", Render(status));
        }

        [Fact]
        public void PostedValuesAreReadBack()
        {
            // Text keeps its inner space. Boolean values pass through as posted.
            Assert.Equal("a b", Post(Make("Title", "Text"), "tic0_k", "a b").Input.Value);
            Assert.Equal("1", Post(Make("Paid", "Boolean"), "ddic0_k", "1").Input.Value);
            // A month/day/year date typed in the date box comes back as an ISO 8601 UTC string,
            // and text that is not a date gives null.
            Assert.Equal("2026-01-15T00:00:00Z", Post(Make("Due", "DateTime"), "dic0_k$dic0_kDate", "1/15/2026").Input.Value);
            Assert.Null(Post(Make("Due", "DateTime"), "dic0_k$dic0_kDate", "soon").Input.Value);
        }

        [Fact]
        public void TheChoiceInputListsTheFieldsChoices()
        {
            DemoSite.Build();
            Assert.Contains("<option value=\"Active\">Active</option>", Render(Build(Make("Status", "Choice"))));
            Assert.Equal("Closed", Post(Make("Status", "Choice"), "ddic0_k", "Closed").Input.Value);
        }

        [Fact]
        public void LookupsResolveTypedIdsAndText()
        {
            // With the lookup-ID flag the typed ID itself is the value. Otherwise text is resolved
            // to the item's title, so "glob" becomes Globex.
            Assert.Equal("2", Post(Make("Client", "Lookup", useLookupId: true), "lic0_k", "2").Input.Value);
            Assert.Equal("Globex", Post(Make("Client", "Lookup"), "lic0_k", "glob").Input.Value);
            // Multi-value IDs 1 and 3 resolve to titles joined by ';'.
            Assert.Equal("Acme;Globex", Post(Make("Client", "Lookup", isMulti: true), "lic0_k", "1;3").Input.Value);
            // "Acme" fails validation because it matches two titles, Acme and Acme East.
            Assert.False(Valid(Make("Client", "Lookup"), "lic0_k", "Acme"));
        }

        [Fact]
        public void PeopleResolveByNameAndGiveIdsWhenAsked()
        {
            // Names match without regard to case and return the display name. With the lookup-ID
            // flag, a name returns the user's ID instead.
            Assert.Equal("Ann Lee", Post(Make("Owner", "User"), "pic0_k", "ann lee").Input.Value);
            Assert.Equal("2", Post(Make("Owner", "User", useLookupId: true), "pic0_k", "Bob Stone").Input.Value);
            Assert.False(Valid(Make("Owner", "User"), "pic0_k", "Carl"));
        }

        [Fact]
        public void NumbersTakeTheDelimiterOnlyForMultiValues()
        {
            // A single number rejects both non-numeric text and the ';' delimiter, while a
            // multi-value number accepts ';'-separated negatives and decimals.
            Assert.False(Valid(Make("Amount", "Number"), "tic0_k", "12a"));
            Assert.False(Valid(Make("Amount", "Number"), "tic0_k", "1;2"));
            Assert.True(Valid(Make("Amount", "Number", isMulti: true), "tic0_k", "1;-2.5"));
        }

        [Fact]
        public void BetweenInputsNeedBothValuesAndJoinThem()
        {
            // A missing end value fails validation.
            Assert.False(Valid(Make("Title", "Text", Condition.Between), "tbic0_s_k", "a"));
            Assert.Equal("a;m", Post(Make("Title", "Text", Condition.Between), "tbic0_s_k", "a", "tbic0_e_k", "m").Input.Value);
            // This reads the valid flag left by the Post call on the line before.
            Assert.True(valid);
            // The end value "{0}" is not a number, so validation fails.
            Assert.False(Valid(Make("Amount", "Number", Condition.Between), "tbic0_s_k", "1", "tbic0_e_k", "{0}"));
            Assert.Equal("2026-01-01T00:00:00Z;2026-02-01T00:00:00Z", Post(Make("Due", "DateTime", Condition.Between),
                "dbic0_s_k$dbic0_s_kDate", "1/1/2026", "dbic0_e_k$dbic0_e_kDate", "2/1/2026").Input.Value);
        }
    }
}
