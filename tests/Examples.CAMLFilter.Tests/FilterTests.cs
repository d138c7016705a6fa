/*
 * Tests Filter on its own. The tests cover how ResolveFilterValue reads a value from its source,
 * whether that is a constant, the query string, a form, a cookie or view state on a postback. They
 * also cover how it splits values and drops empty ones, and how Query turns the resolved values
 * into CAML for each condition. A filter must be resolved before FilterValue or Query is read.
 */
using System;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint.Utilities;
using Xunit;

namespace Examples.CAMLFilter.Tests
{
    public class FilterTests
    {
        /// <summary>
        /// Builds an active filter on the Title field; the two fixed false flags are the ones the
        /// last test sets to get LookupId and IncludeTimeValue.
        /// </summary>
        private static Filter Make(Condition condition, string value, ValueSource source = ValueSource.Constant, bool isMulti = false,
            string delimiter = null, bool allowEmpty = false, string fieldType = "Text", string caml = null)
        {
            return new Filter("Title", fieldType, condition, value, source, isMulti, delimiter, allowEmpty, false, false, true, caml);
        }

        /// <summary>
        /// Resolves against a request with the given query string and returns the values found, or
        /// null when there are none.
        /// </summary>
        private static string[] Resolve(Filter filter, string query = "", bool postBack = false, StateBag viewState = null)
        {
            filter.ResolveFilterValue(Host.Request(query), postBack, viewState ?? new StateBag());
            return filter.FilterValue;
        }

        [Fact]
        public void EachValueSourceReadsItsOwnPlace()
        {
            // A constant is the value itself, and the query string is ignored.
            Assert.Equal(new[] { "x" }, Resolve(Make(Condition.Eq, "x"), "k=y"));
            Assert.Equal(new[] { "y" }, Resolve(Make(Condition.Eq, "k", ValueSource.Request), "k=y"));
            Assert.Equal(new[] { "y" }, Resolve(Make(Condition.Eq, "k", ValueSource.URL), "k=y"));
            // A Form source does not read the query string, so nothing is found.
            Assert.Null(Resolve(Make(Condition.Eq, "k", ValueSource.Form), "k=y"));
            HttpRequest request = Host.Request("");
            request.Cookies.Add(new HttpCookie("c", "z"));
            Filter cookie = Make(Condition.Eq, "c", ValueSource.Cookie);
            // The cookie source needs neither a postback flag nor view state.
            cookie.ResolveFilterValue(request, null, null);
            Assert.Equal(new[] { "z" }, cookie.FilterValue);
            // A request-based source with no request throws; xUnit's Throws demands exactly
            // Exception, not a subclass.
            Assert.Throws<Exception>(() => Make(Condition.Eq, "k", ValueSource.Request).ResolveFilterValue(null, false, new StateBag()));
            // FilterValue throws when it is read before any resolve.
            Assert.Throws<Exception>(() => Make(Condition.Eq, "x").FilterValue);
        }

        [Fact]
        public void APostbackUsesTheValueOfTheFirstRequest()
        {
            StateBag viewState = new StateBag();
            Resolve(Make(Condition.Eq, "k", ValueSource.Request), "k=first", false, viewState);
            // On a postback, the value stored in view state by the first request wins over the new
            // query string.
            Assert.Equal(new[] { "first" }, Resolve(Make(Condition.Eq, "k", ValueSource.Request), "k=second", true, viewState));
            // With empty view state a postback finds nothing and does not fall back to the
            // request.
            Assert.Null(Resolve(Make(Condition.Eq, "k", ValueSource.Request), "k=second", true, new StateBag()));
        }

        [Fact]
        public void MultiValuesSplitAndEmptyValuesCountOnlyWhenAllowed()
        {
            // With no delimiter given, multi values split on ";", and the empty piece between the
            // two semicolons is dropped.
            Assert.Equal(new[] { "a", "b" }, Resolve(Make(Condition.Eq, "a;;b", isMulti: true)));
            // With allowEmpty the empty piece is kept.
            Assert.Equal(new[] { "a", "", "b" }, Resolve(Make(Condition.Eq, "a||b", isMulti: true, delimiter: "|", allowEmpty: true)));
            // When every piece is empty there is no value at all, so the result is null.
            Assert.Null(Resolve(Make(Condition.Eq, ";", isMulti: true)));
            Assert.Null(Resolve(Make(Condition.Eq, "")));
            Assert.Equal(new[] { "" }, Resolve(Make(Condition.Eq, "", allowEmpty: true)));
            // Without isMulti the delimiter is plain text.
            Assert.Equal(new[] { "a;b" }, Resolve(Make(Condition.Eq, "a;b")));
            Filter none = Make(Condition.Eq, "");
            Resolve(none);
            // A filter without a value writes no CAML.
            Assert.Null(none.Query());
        }

        /// <summary>
        /// {0} and {1} stand for the field reference and the opening Value tag. Several values
        /// under Eq, BeginsWith, Contains, Includes and NotIncludes are joined with Or, and under
        /// Neq, AllIncludes and AllNotIncludes with And. In lists all values inside one Values
        /// element. Between takes the values in pairs, so 1;2;5;6 gives 1..2 or 5..6, while
        /// NotBetween gives (below 1 or above 2) and (below 5 or above 6).
        /// </summary>
        [Theory]
        [InlineData(Condition.Eq, "a;b", "<Or><Eq>{0}{1}a</Value></Eq><Eq>{0}{1}b</Value></Eq></Or>")]
        [InlineData(Condition.Neq, "a;b", "<And><Neq>{0}{1}a</Value></Neq><Neq>{0}{1}b</Value></Neq></And>")]
        [InlineData(Condition.Gt, "a", "<Gt>{0}{1}a</Value></Gt>")]
        [InlineData(Condition.Geq, "a", "<Geq>{0}{1}a</Value></Geq>")]
        [InlineData(Condition.Lt, "a", "<Lt>{0}{1}a</Value></Lt>")]
        [InlineData(Condition.Leq, "a", "<Leq>{0}{1}a</Value></Leq>")]
        [InlineData(Condition.IsNull, "", "<IsNull>{0}</IsNull>")]
        [InlineData(Condition.IsNotNull, "", "<IsNotNull>{0}</IsNotNull>")]
        [InlineData(Condition.BeginsWith, "a;b", "<Or><BeginsWith>{0}{1}a</Value></BeginsWith><BeginsWith>{0}{1}b</Value></BeginsWith></Or>")]
        [InlineData(Condition.Contains, "a;b", "<Or><Contains>{0}{1}a</Value></Contains><Contains>{0}{1}b</Value></Contains></Or>")]
        [InlineData(Condition.In, "a;b", "<In>{0}<Values>{1}a</Value>{1}b</Value></Values></In>")]
        [InlineData(Condition.Includes, "a;b", "<Or><Includes>{0}{1}a</Value></Includes><Includes>{0}{1}b</Value></Includes></Or>")]
        [InlineData(Condition.NotIncludes, "a;b", "<Or><NotIncludes>{0}{1}a</Value></NotIncludes><NotIncludes>{0}{1}b</Value></NotIncludes></Or>")]
        [InlineData(Condition.AllIncludes, "a;b", "<And><Includes>{0}{1}a</Value></Includes><Includes>{0}{1}b</Value></Includes></And>")]
        [InlineData(Condition.AllNotIncludes, "a;b", "<And><NotIncludes>{0}{1}a</Value></NotIncludes><NotIncludes>{0}{1}b</Value></NotIncludes></And>")]
        [InlineData(Condition.Between, "1;2;5;6", "<Or><And><Geq>{0}{1}1</Value></Geq><Leq>{0}{1}2</Value></Leq></And><And><Geq>{0}{1}5</Value></Geq><Leq>{0}{1}6</Value></Leq></And></Or>")]
        [InlineData(Condition.NotBetween, "1;2;5;6", "<And><Or><Lt>{0}{1}1</Value></Lt><Gt>{0}{1}2</Value></Gt></Or><Or><Lt>{0}{1}5</Value></Lt><Gt>{0}{1}6</Value></Gt></Or></And>")]
        public void EachConditionWritesItsCAML(Condition condition, string value, string expected)
        {
            Filter filter = Make(condition, value, isMulti: true);
            Resolve(filter);
            Assert.Equal(String.Format(expected, "<FieldRef Name='Title'/>", "<Value Type='Text'>"), filter.Query());
        }

        [Fact]
        public void BetweenNeedsPairsOfValues()
        {
            // Whether it is read as one unsplit value or as three, the count is odd, so Query
            // throws rather than write half a pair.
            Filter filter = Make(Condition.Between, "1;2;3");
            Resolve(filter);
            Assert.Throws<Exception>(() => filter.Query());
        }

        [Fact]
        public void TheRawTemplateGetsFieldTypeAndEscapedValues()
        {
            // The raw template gets the field name as {0}, the field type as {1} and the values
            // from {2} on, each one XML-escaped.
            Filter filter = Make(Condition.CAML, "a&b;<c>", isMulti: true, caml: "<Eq><FieldRef Name='{0}'/><Value Type='{1}'>{2}</Value></Eq><X>{3}</X>");
            Resolve(filter);
            Assert.Equal("<Eq><FieldRef Name='Title'/><Value Type='Text'>a&amp;b</Value></Eq><X>&lt;c&gt;</X>", filter.Query());
            Filter single = Make(Condition.Eq, "'\"&<>");
            Resolve(single);
            // A single value escapes all five XML special characters.
            Assert.Contains(">&apos;&quot;&amp;&lt;&gt;</Value>", single.Query());
        }

        [Fact]
        public void EveryConditionAndValueSourceHasItsText()
        {
            // GetLocalizedString gives back its source unchanged when the key is missing, so a
            // leftover "$Resources" marks a Condition or ValueSource member without its text.
            foreach (Condition c in Enum.GetValues(typeof(Condition)))
                Assert.DoesNotContain("$Resources", SPUtility.GetLocalizedString("$Resources:Condition" + c, "Examples.CAMLFilter", new Locale()));
            foreach (ValueSource vs in Enum.GetValues(typeof(ValueSource)))
                Assert.DoesNotContain("$Resources", SPUtility.GetLocalizedString("$Resources:ValueSource" + vs, "Examples.CAMLFilter", new Locale()));
        }

        [Fact]
        public void LookupIdsAndTimesAreMarked()
        {
            Filter filter = new Filter("Due", "DateTime", Condition.Eq, "2026-01-01", ValueSource.Constant, false, null, false, true, true, true, null);
            Resolve(filter);
            // The two flags add LookupId='TRUE' to the FieldRef and IncludeTimeValue='TRUE' to the
            // Value.
            Assert.Equal("<Eq><FieldRef Name='Due' LookupId='TRUE' /><Value Type='DateTime' IncludeTimeValue='TRUE' >2026-01-01</Value></Eq>", filter.Query());
        }
    }
}
