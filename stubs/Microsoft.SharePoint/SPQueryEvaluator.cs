// A stand-in for the SharePoint host, not the real product: evaluates the Where, OrderBy and
// RowLimit of a CAML query over the items of an in-memory list.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Sort keys are always text compared ignoring case, so number fields sort as strings, "10"
    /// before "9", unlike SharePoint, which orders a field by its own type.
    /// </summary>
    internal static class SPQueryEvaluator
    {
        public static List<SPListItem> Run(SPList list, List<SPListItem> items, SPQuery query)
        {
            XElement root = XElement.Parse("<Query>" + (query.Query ?? "") + "</Query>");
            XElement where = root.Element("Where");
            IEnumerable<SPListItem> result = items.Where(i => where == null || Match(i, where.Elements().Single()));
            XElement orderBy = root.Element("OrderBy");
            if (orderBy != null)
            {
                IOrderedEnumerable<SPListItem> ordered = null;
                foreach (XElement fieldRef in orderBy.Elements("FieldRef"))
                {
                    string name = (string)fieldRef.Attribute("Name");
                    bool descending = String.Equals((string)fieldRef.Attribute("Ascending"), "FALSE", StringComparison.OrdinalIgnoreCase);
                    Func<SPListItem, string> key = i => String.Join(";", Entries(i[name]).Select(e => Text(e, false)).ToArray());
                    ordered = ordered == null
                        ? (descending ? result.OrderByDescending(key, StringComparer.OrdinalIgnoreCase) : result.OrderBy(key, StringComparer.OrdinalIgnoreCase))
                        : (descending ? ordered.ThenByDescending(key, StringComparer.OrdinalIgnoreCase) : ordered.ThenBy(key, StringComparer.OrdinalIgnoreCase));
                }
                if (ordered != null) result = ordered;
            }
            if (query.RowLimit > 0) result = result.Take((int)query.RowLimit);
            return result.ToList();
        }

        private static bool Match(SPListItem item, XElement node)
        {
            switch (node.Name.LocalName)
            {
                case "And":
                    return node.Elements().All(n => Match(item, n));
                case "Or":
                    return node.Elements().Any(n => Match(item, n));
            }
            XElement fieldRef = node.Element("FieldRef");
            bool lookupId = String.Equals((string)fieldRef.Attribute("LookupId"), "TRUE", StringComparison.OrdinalIgnoreCase);
            List<object> entries = Entries(item[(string)fieldRef.Attribute("Name")]).ToList();
            XElement value = node.Element("Value");
            switch (node.Name.LocalName)
            {
                case "IsNull":
                    return entries.Count == 0;
                case "IsNotNull":
                    return entries.Count > 0;
                case "Eq":
                case "Includes":
                    return entries.Any(e => Compare(e, value, lookupId) == 0);
                case "Neq":
                case "NotIncludes":
                    return !entries.Any(e => Compare(e, value, lookupId) == 0);
                case "Gt":
                    return entries.Any(e => Compare(e, value, lookupId) > 0);
                case "Geq":
                    return entries.Any(e => Compare(e, value, lookupId) >= 0);
                case "Lt":
                    return entries.Any(e => Compare(e, value, lookupId) < 0);
                case "Leq":
                    return entries.Any(e => Compare(e, value, lookupId) <= 0);
                case "BeginsWith":
                    return entries.Any(e => Text(e, lookupId).StartsWith(value.Value, StringComparison.OrdinalIgnoreCase));
                case "Contains":
                    return entries.Any(e => Text(e, lookupId).IndexOf(value.Value, StringComparison.OrdinalIgnoreCase) >= 0);
                case "In":
                    return node.Element("Values").Elements("Value").Any(v => entries.Any(e => Compare(e, v, lookupId) == 0));
                default:
                    // Any element besides those handled above throws in this stub, unlike
                    // SharePoint, whose CAML also has elements such as DateRangesOverlap and
                    // Membership.
                    throw new SPException("Unsupported CAML element: " + node.Name.LocalName);
            }
        }

        /// <summary>An item value as its single entries; null and empty text give none.</summary>
        private static IEnumerable<object> Entries(object value)
        {
            if (value == null || (value is string && (string)value == "")) return new object[0];
            if (value is IEnumerable && !(value is string)) return ((IEnumerable)value).Cast<object>();
            return new[] { value };
        }

        private static string Text(object entry, bool lookupId)
        {
            SPFieldLookupValue lookup = entry as SPFieldLookupValue;
            if (lookup != null) return lookupId ? lookup.LookupId.ToString(CultureInfo.InvariantCulture) : lookup.LookupValue;
            if (entry is DateTime) return ((DateTime)entry).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            if (entry is bool) return (bool)entry ? "1" : "0";
            return Convert.ToString(entry, CultureInfo.InvariantCulture);
        }

        /// <summary>Numbers and dates compare as such, anything else as text ignoring case; null when they don't parse.</summary>
        private static int? Compare(object entry, XElement value, bool lookupId)
        {
            string type = (string)value.Attribute("Type");
            string text = Text(entry, lookupId);
            if (lookupId || type == "Number" || type == "Integer" || type == "Counter" || type == "Currency")
            {
                double a, b;
                if (!Double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out a) ||
                    !Double.TryParse(value.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out b)) return null;
                return a.CompareTo(b);
            }
            if (type == "DateTime")
            {
                DateTime a, b;
                if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out a) ||
                    !DateTime.TryParse(value.Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out b)) return null;
                bool includeTime = String.Equals((string)value.Attribute("IncludeTimeValue"), "TRUE", StringComparison.OrdinalIgnoreCase);
                return includeTime ? a.CompareTo(b) : a.Date.CompareTo(b.Date);
            }
            if (type == "Boolean")
            {
                string b = value.Value == "1" || String.Equals(value.Value, "TRUE", StringComparison.OrdinalIgnoreCase) ? "1" : "0";
                return String.CompareOrdinal(text, b);
            }
            return String.Compare(text, value.Value, StringComparison.OrdinalIgnoreCase);
        }
    }
}
